/*
 * Supplies the shared pieces of the HTTP API: reading a display's id and secret from request
 * headers, building JSON response envelopes, and handling remote pairing. HandlePair parses the
 * request body and normalizes the submitted code. It then walks every known display, "default"
 * first, looking for one whose current pair code matches. Outside "open" access mode it checks the
 * caller's IP against the IP the display last checked in from. It then claims ownership with a
 * fresh token and resets the display state to idle.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using LansaZa.Api.Models;
using LansaZa.Api.Services;
using static LansaZa.Api.Services.RemoteAuthorization;

namespace LansaZa.Api;

internal static class ApiHelpers
{
    /// <summary>
    /// Unix epoch milliseconds in UTC, used for the command and state timestamps written during
    /// pairing.
    /// </summary>
    internal static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Per-token IP binding for any remote action.
    /// </summary>
    internal static IResult? EnforceTokenIp(string accessMode, DisplayRegistry.DisplayContext d, IPAddress clientIp, string? token = null)
        => RemoteAuthorization.EnforceTokenIp(accessMode, d, clientIp, token);

    internal static string? TryGetString(JsonElement obj, string name)
    {
        // Arrays, null and other non-object values give null instead of throwing from
        // TryGetProperty.
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var p)) return null;
        // Non-string values come back as their JSON text, so a numeric code such as 123456 still
        // yields "123456".
        return p.ValueKind == JsonValueKind.String ? p.GetString() : p.ToString();
    }

    internal static bool TryGetDisplayIdFromHeaders(HttpContext ctx, out string displayId, out string err)
    {
        displayId = "";
        err = "";
        var did = TryGetHeader(ctx, "X-LansaZa-DisplayId");
        if (string.IsNullOrWhiteSpace(did)) { err = "Missing X-LansaZa-DisplayId"; return false; }
        displayId = did.Trim();
        return true;
    }

    internal static bool TryGetDisplaySecretFromHeaders(HttpContext ctx, out string secret, out string err)
    {
        secret = "";
        err = "";
        // Both header spellings are accepted, but the error message names only the first.
        var sec = TryGetHeader(ctx, "X-LansaZa-DisplaySecret") ?? TryGetHeader(ctx, "X-LansaZa-Display-Secret");
        if (string.IsNullOrWhiteSpace(sec)) { err = "Missing X-LansaZa-DisplaySecret"; return false; }
        secret = sec.Trim();
        return true;
    }

    internal static bool TryGetDisplayFromHeaders(HttpContext ctx, DisplayRegistry reg, out string displayId, out DisplayRegistry.DisplayContext? display, out string err)
    {
        displayId = "";
        display = null;
        err = "";

        // The id is checked before the secret, so err reports whichever check fails first.
        if (!TryGetDisplayIdFromHeaders(ctx, out displayId, out err)) return false;
        if (!TryGetDisplaySecretFromHeaders(ctx, out var sec, out err)) return false;

        // The display is fetched or created before the secret comparison, but it is returned to
        // the caller only when SecretEquals passes.
        var d = reg.GetOrCreate(displayId);
        if (!d.SecretEquals(sec))
        {
            err = "Invalid X-LansaZa-DisplaySecret";
            return false;
        }

        display = d;
        return true;
    }

    internal static IEnumerable<string> GetKnownDisplayIds(DisplayRegistry reg)
    {
        // "default" is always yielded first and skipped in the registry list, so it appears
        // exactly once.
        yield return "default";
        foreach (var d in reg.GetKnownDisplayIds())
        {
            if (!string.Equals(d, "default", StringComparison.Ordinal)) yield return d;
        }
    }

    internal static IResult JsonOk(object? data = null) => Results.Json(new { ok = true, data });
    internal static IResult JsonErr(int status, string message) => Results.Json(new { ok = false, error = message }, statusCode: status);

    internal static async Task<IResult> HandlePair(HttpContext ctx, DisplayRegistry reg, string accessMode)
    {
        using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
        var root = doc.RootElement;
        var codeRaw = TryGetString(root, "code");
        var label = TryGetString(root, "label");

        // Only digits are kept, so "123 456" or "123-456" becomes "123456", while "12345" fails
        // the length check.
        var code = new string((codeRaw ?? "").Trim().Where(char.IsDigit).ToArray());
        if (code.Length != 6) return JsonErr(400, "Invalid code (must be 6 digits)");

        var ip = GetClientIpKey(ctx);
        // Without a client IP, no binding can be checked or recorded, so the request is refused.
        if (ip is null) return JsonErr(403, "Cannot determine client IP");

        // Search all known displays (including default). Code is unique-ish; multi-display safe as long as codes differ.
        foreach (var id in GetKnownDisplayIds(reg))
        {
            var d = reg.GetOrCreate(id);
            var s = d.State.Get();
            var stored = s.Pair?.Code?.Trim() ?? "";
            // The stored code is normalized the same way, and displays with no pair code are
            // skipped.
            var storedCode = new string(stored.Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(storedCode) || storedCode != code) continue;

            // The first display whose code matches but fails the check-in or binding check ends
            // the search with a 403, even if other displays remain.
            if (accessMode != "open")
            {
                var seen = d.DisplaySeenIp;
                if (string.IsNullOrWhiteSpace(seen) || !IPAddress.TryParse(seen, out var displayIp))
                    return JsonErr(403, "Display has not checked in yet (open Display and refresh)");

                if (!MatchesBinding(displayIp, ip))
                    return JsonErr(403, "LAN-only: Remote must be on the same network/router as the Display");
            }

            var tok = $"tok_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}";
            // If the claim fails, the loop moves on to the remaining displays and may end with a
            // 404.
            if (d.Pairing.TryClaimOwner(code, tok, label, ip.ToString()))
            {
                d.SetPairedClientIp(ip.ToString());
                d.State.Update(st =>
                {
                    st.LastCommand = new LastCommand { Type = "pair.set", AtMs = NowMs() };
                    // IMPORTANT:
                    // pair.set triggers DisplayPage to reset to server's mode (usually "drm").
                    // If we don't touch timestamps, WatchLoop's few-ticks-later output_diag
                    // check would consider itself "fresh" and undo the Remote's UI click.
                    st.Mode = "idle";
                    // Both timestamp fields get the same value so every reader sees the reset as
                    // the newest change.
                    st.UpdatedAtMs = NowMs();
                    st.LastUpdatedAt = st.UpdatedAtMs;
                    return st;
                });
                // The success reply carries the token at top level rather than inside JsonOk's
                // data envelope.
                return Results.Json(new { ok = true, token = tok, displayId = d.DisplayId });
            }
        }

        // Reached when no display matched the code or every matching claim was refused.
        return JsonErr(404, "Code not found (make sure Display is open and code is visible)");
    }
}
