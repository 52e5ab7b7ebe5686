/*
 * Records for a browsable catalogue page: categories, items pairing an artwork with categories,
 * description and tags, and paging totals.
 */
using System.Text.Json;

namespace LansaZa.Api.Services;

public sealed record ExploreCategory(string Id, string Name);

public sealed record ExploreItem(
    ArtWork Work,
    string[] Categories,
    string Description,
    string[] Tags);

public sealed record ExplorePage(
    IReadOnlyList<ExploreItem> Items,
    IReadOnlyList<ExploreCategory> Categories,
    int Page,
    int Total,
    bool HasMore);
