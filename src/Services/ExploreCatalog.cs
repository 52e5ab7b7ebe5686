/*
 * Loads a JSON manifest of collections and artwork items once, at construction, from the Data
 * folder under the app's base directory, and rejects the whole file if any item is invalid. Works
 * are indexed by ID for direct lookup. Search runs filters in order: collection, favorite IDs, the
 * caller's availability callback, orientation, then text terms. It then returns one page of
 * matches with the total count and whether more pages follow.
 */
using System.Globalization;
using System.Text.Json;

namespace LansaZa.Api.Services;

internal sealed class ExploreCatalog {
    private readonly IReadOnlyList<ExploreCategory> _categories;
    private readonly ExploreItem[] _items;
    private readonly Dictionary<string, ArtWork> _works;

    public ExploreCatalog() {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "explore-catalog.json");
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Explore catalog is missing.");
        _categories = Array.AsReadOnly(manifest.Categories);
        // Ordinal set of collection IDs; if its count is lower than the list's, two collections
        // share an ID.
        var categoryIds = _categories.Select(static category => category.Id).ToHashSet(StringComparer.Ordinal);
        _items = manifest.Items;
        if (categoryIds.Count != _categories.Count
            || _items.Any(item => !Eligible(item.Work) || item.Categories.Length == 0 || item.Categories.Any(category => !categoryIds.Contains(category)))) {
            throw new InvalidDataException("Explore catalog contains an invalid category or an unverified asset.");
        }
        // ToDictionary throws if two items carry the same work ID, so the constructor also fails
        // on duplicate works.
        _works = _items.ToDictionary(item => item.Work.Id, item => item.Work, StringComparer.Ordinal);
    }

    public IEnumerable<ArtWork> Works => _works.Values;
    public IEnumerable<ExploreItem> Items => _items;
    public ArtWork? Get(string id) => _works.GetValueOrDefault(id);
    /// <summary>
    /// A null Rights fails the license check, so the work is ineligible; the work must also pass
    /// ArtCatalogService.Eligible.
    /// </summary>
    public static bool Eligible(ArtWork work) => work.Rights?.LicenseId == "CC0" && work.Width > 0 && work.Height > 0 && ArtCatalogService.Eligible(work);

    public ExplorePage Search(string query, string category, string orientation, string? favoriteIds, int page, int pageSize,
        Func<ArtWork, ArtWork?> available, CancellationToken cancellation) {
        if (query.Length > 80) throw new ArgumentException("Search must be 80 characters or fewer.");
        // The collection ID must match a declared one exactly; "all" skips this check.
        if (category is not "all" && !_categories.Any(value => value.Id == category)) throw new ArgumentException("Choose a valid collection.");
        if (orientation is not ("all" or "landscape" or "portrait" or "square")) throw new ArgumentException("Choose a valid orientation.");
        // The raw length is checked before splitting, so an oversized string is rejected without
        // being split.
        if (favoriteIds?.Length > 5000) throw new ArgumentException("Too many favorite IDs.");
        // A null favoriteIds means no favorite filter, but an empty string yields an empty set,
        // which excludes every item.
        var favorites = favoriteIds?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        if (favorites?.Count > 200) throw new ArgumentException("Too many favorite IDs.");
        // Out-of-range values are clamped rather than rejected: page 0 becomes 1 and page 500
        // becomes 100.
        page = Math.Clamp(page, 1, 100);
        pageSize = Math.Clamp(pageSize, 1, 24);
        // An empty or all-space query gives no terms, and All on no terms is true, so every item
        // passing the other filters matches.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var matches = new List<ExploreItem>();
        foreach (var item in _items) {
            cancellation.ThrowIfCancellationRequested();
            if (category != "all" && !item.Categories.Contains(category)) continue;
            if (favorites is not null && !favorites.Contains(item.Work.Id)) continue;
            // The callback may return a different version of the work or null to drop it; the
            // returned version is used for orientation, text matching and the result.
            if (available(item.Work) is not { } work || !MatchesOrientation(work, orientation)) continue;
            var searchText = string.Join(' ', work.Title, work.Artist, work.Region, item.Description, string.Join(' ', item.Tags));
            // Every term must appear somewhere in the combined text, ignoring case and diacritics.
            if (terms.All(term => CultureInfo.InvariantCulture.CompareInfo.IndexOf(searchText, term,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)) {
                matches.Add(item with { Work = work });
            }
        }
        // Example: 50 matches, page 2, size 24 skips 24 and returns items 25 to 48; more pages is
        // true because 50 is greater than 48.
        var visible = matches.Skip((page - 1) * pageSize).Take(pageSize).ToArray();
        return new(visible, _categories, page, matches.Count, matches.Count > page * pageSize);
    }

    /// <summary>
    /// Ratios within 10 percent count as square: 120x100 is landscape because 120 is greater than
    /// 110, while 105x100 is square.
    /// </summary>
    private static bool MatchesOrientation(ArtWork work, string orientation) => orientation switch {
        "landscape" => work.Width > work.Height * 1.1,
        "portrait" => work.Height > work.Width * 1.1,
        "square" => work.Width <= work.Height * 1.1 && work.Height <= work.Width * 1.1,
        _ => true,
    };

    /// <summary>
    /// Manifest is read with the web JSON defaults, which use camelCase, case-insensitive property
    /// names.
    /// </summary>
    private sealed record Manifest(ExploreCategory[] Categories, ExploreItem[] Items);
}
