/*
 * Decides whether an artwork record may be used under its stated license, and supplies lenient
 * JSON readers that return empty defaults instead of throwing. Approved combines the license and
 * artwork-rights rules with LicenseLink, which checks the license URL, and BlockedArtist, which
 * screens the artist name. Every condition must hold for approval.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LansaZa.Api.Services.ArtProviders;

public static class ArtLicensing
{
    public const string Cc0 = "https://creativecommons.org/publicdomain/zero/1.0/";
    public const string PublicDomain = "https://creativecommons.org/publicdomain/mark/1.0/";

    public static bool Approved(ArtWork work, bool allowAttribution = false)
    {
        var r = work.Rights;
        // CC0 and PDM pass on their own. CC-BY-4.0 passes only when allowAttribution is set,
        // attribution is required and the attribution text is not blank.
        var ccLicense = r?.LicenseId is "CC0" or "PDM" ||
                        (allowAttribution && r?.LicenseId == "CC-BY-4.0" && r.AttributionRequired && !string.IsNullOrWhiteSpace(r.AttributionText));
        var ccArtwork = r?.ArtworkRights is "public-domain" or "CC0" ||
                        (allowAttribution && r?.LicenseId == "CC-BY-4.0" && r.ArtworkRights == "CC-BY-4.0");
        // A null Rights fails here, because the earlier r?. checks only yield false. ImageRights
        // must equal LicenseId. Both the rights statement and the source URL must be absolute
        // https, and the rights statement URL may carry no user info.
        return r is not null && r.ApprovalStatus == "approved" && r.RightsEvidence is { Length: > 0 } &&
               ccLicense && ccArtwork && r.ImageRights == r.LicenseId &&
               !string.IsNullOrWhiteSpace(work.Title) && !string.IsNullOrWhiteSpace(work.Artist) &&
               !BlockedArtist(work.Artist) && LicenseLink(r) && Uri.TryCreate(r.RightsStatementUrl, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 &&
               !string.IsNullOrWhiteSpace(r.ProviderItemId) && Uri.TryCreate(work.SourceUrl, UriKind.Absolute, out var source) && source.Scheme == "https";
    }

    private static bool LicenseLink(ArtRights rights)
    {
        // Trailing slashes are trimmed on both sides, so a license URL ending in "1.0/" and one
        // ending in "1.0" compare equal.
        var link = rights.LicenseUrl?.TrimEnd('/');
        var expected = rights.LicenseId switch
        {
            "CC0" => Cc0.TrimEnd('/'),
            "PDM" => PublicDomain.TrimEnd('/'),
            "CC-BY-4.0" => "https://creativecommons.org/licenses/by/4.0",
            _ => ""
        };
        return link == expected;
    }

    private static bool BlockedArtist(string artist)
    {
        // FormD splits accented letters into base letter plus combining mark, and dropping the
        // marks turns "Dalí" into "dali" before the lowercase match. Both "first last" and "last,
        // first" orders are matched.
        var folded = new string(artist.Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .ToArray()).ToLowerInvariant();
        return Regex.IsMatch(folded, @"\b(salvador\s+dali|dali,\s*salvador)\b");
    }

    public static string Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? "" : "";
    /// <summary>
    /// Reads a JSON integer within int range, or a string made only of digits, because
    /// NumberStyles.None rejects signs and whitespace. For example "42" gives 42, while "-3", " 7"
    /// and 3.5 all give 0.
    /// </summary>
    public static int Number(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item)
            ? item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number)
                ? number
                : item.ValueKind == JsonValueKind.String && int.TryParse(item.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out number)
                    ? number
                    : 0
            : 0;
    public static bool True(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing property yields a default JsonElement of kind Undefined, which the other helpers
    /// treat as absent, so calls can be chained.
    /// </summary>
    public static JsonElement Child(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) ? item : default;
    public static IEnumerable<JsonElement> Array(JsonElement value) => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
