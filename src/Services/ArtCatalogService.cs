/*
 * Serves an art catalog drawn from a bundled curated list, an explore catalog and live museum
 * providers. Every result is filtered by rights eligibility, review-store availability and
 * per-provider disable switches. Search and browse merge these sources and cache both pages and
 * single works in a memory cache limited by entry count, and record what they return in the review
 * store. Image requests turn a work into a URL and look it up in a disk cache: a reference file
 * named by the URL's SHA-256 points to an image file named by its content hash. On a miss, one
 * shared download per URL runs under concurrency gates, and the cache is then trimmed to a byte
 * budget.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using Microsoft.Extensions.Caching.Memory;
using LansaZa.Api.Services.ArtProviders;

namespace LansaZa.Api.Services;

public sealed partial class ArtCatalogService : IDisposable
{
    private readonly HttpClient _http;
    private readonly ArtProviderRegistry _providers;
    private readonly ArtReviewStore _reviews;
    /// <summary>
    /// Provider ids switched off by a configuration key LANSAZA_ART_PROVIDER_&lt;ID&gt; set to
    /// "false" in any letter case. Available rejects any work whose rights name one of these
    /// providers.
    /// </summary>
    private readonly HashSet<string> _disabledProviders;
    private readonly IReadOnlyList<ArtWork> _featured;
    private readonly ExploreCatalog _explore;
    private readonly string _cacheDirectory;
    /// <summary>
    /// Each entry is stored with Size = 1, so the limit of 500 caps how many pages and works are
    /// cached together, not how many bytes.
    /// </summary>
    private readonly MemoryCache _memory = new(new MemoryCacheOptions { SizeLimit = 500 });
    /// <summary>
    /// Full images and thumbnails have separate pools of three concurrent downloads each, so
    /// thumbnail traffic cannot starve full-image downloads.
    /// </summary>
    private readonly SemaphoreSlim _downloadSlots = new(3);
    private readonly SemaphoreSlim _previewSlots = new(3);
    /// <summary>
    /// Works from the "aic" provider must also pass this one-slot gate. Such downloads therefore
    /// run one at a time, and each holds the gate for an extra second.
    /// </summary>
    private readonly SemaphoreSlim _chicagoImageSlot = new(1);
    /// <summary>
    /// Holds one lazy download task per URL, so concurrent requests for the same image await a
    /// single task. DownloadImageAsync removes its entry when it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _downloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled by Dispose. Download tokens link to this source rather than to any caller's token,
    /// so one caller giving up does not abort a download that others share.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _trimLock = new();
    /// <summary>
    /// Limit for a single downloaded image (32 MiB). CacheBytes is the total size of .image files
    /// that TrimCache keeps (512 MiB).
    /// </summary>
    private const long MaxImageBytes = 32 * 1024 * 1024;
    private const long CacheBytes = 512L * 1024 * 1024;
    public ArtProviderRegistry Providers => _providers;
    public ArtReviewStore Reviews => _reviews;
    /// <summary>
    /// Passes no handler, so the registry receives null and the image client falls back to the
    /// public handler.
    /// </summary>
    public ArtCatalogService(
        Microsoft.Extensions.Configuration.IConfiguration configuration) : this(
        configuration,
        null)
    {
    }

    /// <summary>
    /// The optional handler is shared by the provider registry and the image HttpClient. The
    /// registry must be built first, because the disable list below reads its Status.
    /// </summary>
    public ArtCatalogService(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        HttpMessageHandler? handler)
    {
        _providers = new(configuration, handler);
        _reviews = new(configuration);
        // Example: provider id "met" is controlled by the key LANSAZA_ART_PROVIDER_MET. "FALSE"
        // disables it; a missing or different value leaves it enabled.
        _disabledProviders = _providers.Status
            .Where(provider => string.Equals(
                configuration["LANSAZA_ART_PROVIDER_" + provider.Id.ToUpperInvariant()],
                "false",
                StringComparison.OrdinalIgnoreCase))
            .Select(provider => provider.Id)
            .ToHashSet(StringComparer.Ordinal);
        _http = new HttpClient(
            handler ?? ArtProviderHttp.PublicHandler())
        {
            Timeout = TimeSpan.FromSeconds(90)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "LansaZa/1.2 (+https://art-display.example)");
        // Falls back to a fixed folder under the system temp path. The folder is created later by
        // ImageAsync, not here.
        _cacheDirectory = configuration["LANSAZA_ART_CACHE"] ??
            Path.Combine(Path.GetTempPath(), "lansaza-art-cache");
        var catalogPath = Path.Combine(
            AppContext.BaseDirectory,
            "Data",
            "art-catalog.json");
        // The bundled catalog is read synchronously, so a missing or unreadable file makes the
        // constructor throw, while a JSON null becomes an empty list. LegacyRights runs before
        // Eligible so that entries without a rights record are judged on the record it builds.
        // DistinctBy keeps the first entry for each id.
        _featured = (JsonSerializer.Deserialize<List<ArtWork>>(
                File.ReadAllText(catalogPath),
                new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [])
            .Select(LegacyRights)
            .Where(Eligible)
            .DistinctBy(work => work.Id)
            .ToList();
        _explore = new ExploreCatalog();
        // Seeding needs both lists, so it runs only after the explore catalog and the featured
        // list exist.
        _reviews.Seed(_explore.Works.Concat(_featured));
    }

    /// <summary>
    /// Host allowlist for every artwork and image URL. It is matched case-insensitively against the
    /// IDN host, the ASCII form of the name.
    /// </summary>
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "collectionapi.metmuseum.org", "images.metmuseum.org",
        "upload.wikimedia.org", "thumb.wikimedia.org",
        "openaccess-cdn.clevelandart.org", "openaccess-api.clevelandart.org",
        "www.artic.edu", "api.artic.edu", "ids.si.edu", "api.nga.gov", "media.getty.edu",
        "iiif.micr.io", "api.smk.dk", "open.smk.dk",
        "apicollections.parismusees.paris.fr", "art.thewalters.org",
        "collections.britishart.yale.edu", "images.collections.yale.edu",
        "cdn.collections.artsmia.org", "ids.lib.harvard.edu", "iiif.wellcomecollection.org",
        "tile.loc.gov", "www.loc.gov"
    };

    /// <summary>
    /// Relative or unparseable strings return false before any host check.
    /// </summary>
    public static bool AllowedUriString(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && AllowedUri(uri);

    /// <summary>
    /// Port 443 must hold explicitly, so a listed host on another port is rejected. URLs carrying
    /// user info are refused as well.
    /// </summary>
    public static bool AllowedUri(Uri uri)
        => uri.Scheme == "https" && uri.Port == 443 &&
            string.IsNullOrEmpty(uri.UserInfo) && Hosts.Contains(uri.IdnHost);

    /// <summary>
    /// A work with no rights record passes only when its License is exactly "Public domain" or
    /// "CC0". A work with a record defers to ArtLicensing.Approved with true as its second
    /// argument. In both cases the image and thumbnail URLs must be absolute and allowed.
    /// </summary>
    public static bool Eligible(ArtWork work)
        => (work.Rights is null
            ? work.License is "Public domain" or "CC0"
            : ArtLicensing.Approved(work, true)) &&
           Uri.TryCreate(work.ImageUrl, UriKind.Absolute, out var image) && AllowedUri(image) &&
           Uri.TryCreate(work.ThumbnailUrl, UriKind.Absolute, out var thumbnail) &&
           AllowedUri(thumbnail);

    /// <summary>
    /// For a work with no rights record the provider looks up "", so only the review store decides.
    /// </summary>
    private bool Available(ArtWork work)
        => _reviews.Available(work) &&
            !_disabledProviders.Contains(work.Rights?.Provider ?? "");

    /// <summary>
    /// Counts only available featured works per artist and returns anonymous objects with lowercase
    /// name and count properties.
    /// </summary>
    public IReadOnlyList<object> Artists()
        => _featured.Where(Available).GroupBy(work => work.Artist).OrderBy(group => group.Key)
            .Select(group => new { name = group.Key, count = group.Count() }).ToList<object>();

    /// <summary>
    /// The explore catalog does the searching, and ReviewedExploreWork is passed in so each hit is
    /// replaced by its reviewed copy or dropped.
    /// </summary>
    public ExplorePage Explore(
        string query,
        string category,
        string orientation,
        string favorites,
        int page,
        int pageSize,
        CancellationToken cancellation)
        => _explore.Search(
            query,
            category,
            orientation,
            favorites,
            page,
            pageSize,
            ReviewedExploreWork,
            cancellation);

    /// <summary>
    /// Uses the review-store copy only when it has a rights record checked no earlier than the
    /// bundled one, and assumes the bundled work has rights. Returning null removes the work from
    /// explore results.
    /// </summary>
    private ArtWork? ReviewedExploreWork(ArtWork bundled)
    {
        var reviewed = _reviews.Get(bundled.Id);
        var work = reviewed?.Rights is { } rights &&
            rights.LastCheckedUtc >= bundled.Rights!.LastCheckedUtc
            ? reviewed
            : bundled;
        return ExploreCatalog.Eligible(work) && Available(work)
            ? work
            : null;
    }

    /// <summary>
    /// Validates and normalizes the inputs, then sends the request to one of three paths: browse,
    /// the in-memory featured list, or a single live provider.
    /// </summary>
    public async Task<ArtPage> SearchAsync(
        string? query,
        string? source,
        int page,
        CancellationToken cancellation,
        string? artists = null,
        int pageSize = 24,
        ArtScreenFilter? screenFilter = null,
        string category = "all",
        string? creator = null)
    {
        // Example: page 0 becomes 1 and page 500 becomes 100; a pageSize of 50 becomes 24.
        page = Math.Clamp(page, 1, 100);
        query = (query ?? "").Trim();
        pageSize = Math.Clamp(pageSize, 1, 24);
        if ((artists ?? "").Length > 3000) throw new ArgumentException("Choose fewer artists.");
        if (query.Length > 80) throw new ArgumentException("Search must be 80 characters or fewer.");
        // Browse is dispatched before the category check below, because browse categories such as
        // "animals" are missing from that list and are validated against BrowseCategories instead.
        if (source == "browse")
            return await BrowseAsync(
                query,
                category,
                creator,
                screenFilter ?? new ArtScreenFilter("all", "any"),
                page,
                pageSize,
                cancellation);
        if (category is not ("all" or "painting" or "drawing" or "print" or "photograph"))
            throw new ArgumentException("Choose a valid art category.");
        creator = (creator ?? "").Trim();
        if (creator.Length > 80) throw new ArgumentException("Creator filter must be 80 characters or fewer.");
        screenFilter ??= new ArtScreenFilter("all", "any");
        if (!screenFilter.Valid) throw new ArgumentException("Choose a valid screen shape and image quality.");
        // A null or empty source, "classics" or "personal" all search the featured list in memory,
        // and these pages are not cached.
        if (string.IsNullOrEmpty(source) || source is "classics" or "personal")
        {
            // Terms are accent-folded and lowercased, and every term must occur in the folded
            // title, artist and region. Example: "Monet Étretat" becomes the terms "monet" and
            // "etretat".
            var terms = Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The artists value is pipe-separated. Each entry is trimmed and folded, then compared
            // by exact match with the folded artist name, unlike the substring match used for
            // creator.
            var selected = (artists ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Fold).ToHashSet();
            var catalog = _featured
                .Select(work => _reviews.Get(work.Id) ?? work)
                .Where(work => Eligible(work) && Available(work) && screenFilter.Matches(work) &&
                    (category == "all" || (work.Category ?? "")
                        .Contains(category, StringComparison.OrdinalIgnoreCase)) &&
                    (creator.Length == 0 || Fold(work.Artist).Contains(Fold(creator))) &&
                    (selected.Count == 0 || selected.Contains(Fold(work.Artist))) &&
                    terms.All(term => Fold($"{work.Title} {work.Artist} {work.Region}")
                        .Contains(term))).ToList();
            // Example: with 30 matches, page 2 and pageSize 24, items 25–30 are returned and
            // HasMore is false, because 30 > 48 is false.
            return new ArtPage(
                catalog.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
                catalog.Count > page * pageSize,
                catalog.Count);
        }

        // Any other source names a provider. The registry must know it and the review store must
        // enable it.
        var provider = _providers.Find(source);
        if (provider is null || !_reviews.ProviderEnabled(source))
            throw new ArgumentException("This art source is not enabled or configured. Choose an available museum.");
        // The key covers every normalized input on this path. The artists list is not part of it
        // because this path does not use it.
        var key = $"search:{source}:{query}:{page}:{pageSize}:{screenFilter.Screen}:{screenFilter.Quality}:{category}:{creator}";
        // Cached pages pass through Available again, so a withdrawal or provider switch made after
        // caching still takes effect. Total and HasMore stay as they were cached.
        if (_memory.TryGetValue(key, out ArtPage? cached) && cached is not null)
        {
            return cached with
            {
                Items = cached.Items.Where(Available).ToList()
            };
        }
        // Example: query "sunflowers" and creator "van gogh" become "sunflowers van gogh"; empty
        // parts are dropped.
        var providerQuery = string.Join(" ", new[] { query, creator }
            .Where(value => value.Length > 0));
        ProviderPage search;
        // Reviewed providers apply the filter inside their own search, so paging counts only
        // matching works. Other providers return a raw page that is filtered afterwards, which can
        // leave fewer than pageSize items.
        if (provider is ReviewedArtProvider reviewed)
        {
            search = reviewed.SearchFiltered(
                providerQuery,
                page,
                pageSize,
                work => Available(work) && screenFilter.Matches(work) &&
                    (category == "all" || (work.Category ?? "")
                        .Contains(category, StringComparison.OrdinalIgnoreCase)) &&
                    (creator.Length == 0 || Fold(work.Artist)
                        .Contains(Fold(creator), StringComparison.Ordinal)));
        }
        else
        {
            search = await provider.SearchAsync(
                providerQuery,
                page,
                pageSize,
                cancellation);
        }
        // Canonical runs first so that items matching a featured entry take its id. Duplicates of
        // the same provider item are then collapsed, keeping the first.
        var candidates = search.Items
            .Select(Canonical)
            .Where(work => Eligible(work) && ArtLicensing.Approved(work, _providers.AllowAttribution) && Available(work) &&
                screenFilter.Matches(work) &&
                (category == "all" || (work.Category ?? "")
                    .Contains(category, StringComparison.OrdinalIgnoreCase)) &&
                (creator.Length == 0 || Fold(work.Artist)
                    .Contains(Fold(creator), StringComparison.Ordinal)))
            .DistinctBy(work => (work.Rights!.Provider, work.Rights.ProviderItemId))
            .ToList();
        // Each accepted work is cached by id for six hours, so a later GetAsync for it needs no
        // provider call.
        _reviews.Observe(candidates);
        foreach (var work in candidates)
            _memory.Set(work.Id, work, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(6),
                Size = 1
            });
        // HasMore and Total come from the provider's own page, not from the filtered list.
        var result = new ArtPage(
            candidates.Where(work => screenFilter.Matches(work)).ToList(),
            search.HasMore,
            search.Total,
            "Only item-level approved images are included. Pixel quality refers to the available display image, without upscaling. Museums do not endorse LansaZa.");
        _memory.Set(key, result, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10),
            Size = 1
        });
        return result;
    }

    /// <summary>
    /// Merges explore, featured and provider works for one browse category, interleaves them by
    /// provider, caches the merged list without paging and then returns one page of it.
    /// </summary>
    private async Task<ArtPage> BrowseAsync(
        string? query,
        string category,
        string? creator,
        ArtScreenFilter screen,
        int page,
        int pageSize,
        CancellationToken cancellation)
    {
        if (!BrowseCategories.TryGetValue(category, out var filter))
            throw new ArgumentException("Choose a valid art category.");
        creator = (creator ?? "").Trim();
        if (creator.Length > 80)
            throw new ArgumentException("Creator filter must be 80 characters or fewer.");
        if (!screen.Valid)
            throw new ArgumentException("Choose a valid screen shape and image quality.");
        var foldedCreator = Fold(creator);
        var terms = Fold(query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Explore items tagged with a matching explore category count as matches even when the
        // category's title or type test fails. Categories outside this switch add no ids.
        var reviewedIds = _explore.Items
            .Where(item => category switch
            {
                "animals" => item.Categories.Contains("wildlife"),
                "animal-photography" => item.Categories.Contains("wildlife") && IsType(item.Work, "photograph"),
                "architecture" => item.Categories.Contains("architecture"),
                "ocean" => item.Categories.Contains("ocean"),
                _ => false
            })
            .Select(item => item.Work.Id)
            .ToHashSet(StringComparer.Ordinal);
        // The same predicate filters the bundled works and is passed to every provider. A work
        // must pass the category test or the tagged ids, the screen filter, the creator substring,
        // and every query term within its folded title, artist, region, category and browse tags.
        bool Matches(ArtWork work) => (filter.Matches(work) || reviewedIds.Contains(work.Id)) && screen.Matches(work) &&
            (foldedCreator.Length == 0 || Fold(work.Artist).Contains(foldedCreator, StringComparison.Ordinal)) &&
            (terms.Length == 0 || terms.All(
                term => Fold($"{work.Title} {work.Artist} {work.Region} {work.Category} {string.Join(' ', work.BrowseTags ?? [])}")
                    .Contains(term, StringComparison.Ordinal)));
        // The key leaves out page and pageSize, so all pages of one browse request share one
        // merged list.
        var key = ("browse", category, query, creator, screen.Screen, screen.Quality);
        if (!_memory.TryGetValue(key, out BrowseResults? cached) || cached is null)
        {
            // This query is lazy and runs only when the merge below enumerates it, after the
            // provider searches have finished.
            var catalog = _explore.Works
                .Select(ReviewedExploreWork)
                .OfType<ArtWork>()
                .Concat(_featured.Select(work => _reviews.Get(work.Id) ?? work))
                .Where(work => Eligible(work) && Available(work) && Matches(work));
            var providerQuery = string.Join(' ', new[] { query, creator }
                .Where(value => value.Length > 0));
            // With neither query nor creator, the category's own provider query is used. Example:
            // "animals" sends "animals", and "all" sends "".
            if (providerQuery.Length == 0) providerQuery = filter.ProviderQuery ?? "";
            // A category with a null provider query, such as "modern-architecture", queries only
            // providers in "reviewed-import" mode.
            var providerTasks = _providers.Status
                .Where(provider => provider.Enabled && _reviews.ProviderEnabled(provider.Id))
                .Where(provider => filter.ProviderQuery is not null || provider.Mode == "reviewed-import")
                .Select(provider => BrowseProviderAsync(provider, providerQuery, Matches, cancellation))
                .ToArray();
            // BrowseProviderAsync turns provider timeouts and I/O-type failures into empty
            // batches, so one failing source does not fail the whole browse.
            var providers = await Task.WhenAll(providerTasks);
            cancellation.ThrowIfCancellationRequested();
            // Explore and featured works come first, so they win both deduplications: first by
            // provider item, then by id.
            var all = catalog.Concat(providers.SelectMany(batch => batch.Works))
                .DistinctBy(work => (work.Provider, work.ProviderItemId))
                .DistinctBy(work => work.Id)
                .ToList();
            // OrderByDescending on a bool puts the preferred provider's group first. The other
            // groups keep their order of first appearance.
            var sources = all.GroupBy(work => work.Provider)
                .OrderByDescending(group => group.Key == filter.PreferredProvider)
                .Select(group => group.ToArray())
                .ToArray();
            // Round-robin merge. Example: groups A = [a1, a2, a3] and B = [b1] give a1, b1, a2,
            // a3.
            var works = new List<ArtWork>();
            var width = sources.Length == 0 ? 0 : sources.Max(group => group.Length);
            for (var index = 0; index < width; index++)
                foreach (var group in sources)
                    if (index < group.Length) works.Add(group[index]);
            var unavailable = providers.Select(batch => batch.Unavailable).OfType<string>().ToArray();
            // Throws only when nothing matched and every queried provider failed. When no provider
            // was queried, the lengths are both zero and an empty page is returned instead.
            if (works.Count == 0 && unavailable.Length > 0 && unavailable.Length == providers.Length)
                throw new HttpRequestException("Art sources are unavailable.");
            var notice = unavailable.Length == 0
                ? null
                : "Some sources are temporarily unavailable: " + string.Join(", ", unavailable) +
                  ". Available results are shown.";
            cached = new BrowseResults(works.ToArray(), notice);
            // Results with failed sources are cached for only 30 seconds, so recovered sources are
            // retried soon. Complete results are cached for five minutes.
            _memory.Set(key, cached, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = unavailable.Length == 0
                    ? TimeSpan.FromMinutes(5)
                    : TimeSpan.FromSeconds(30),
                Size = 1
            });
        }
        // Availability is applied again at read time, and paging works as in SearchAsync.
        var items = cached.Works.Where(Available).ToArray();
        return new(
            items.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
            items.Length > page * pageSize,
            items.Length,
            cached.Notice);
    }

    /// <summary>
    /// Searches one provider for browse within a five-second budget linked to the caller's token.
    /// It reports the provider's display name instead of throwing when the provider times out or
    /// fails.
    /// </summary>
    private async Task<BrowseProvider> BrowseProviderAsync(
        ArtProviderStatus status,
        string query,
        Func<ArtWork, bool> matches,
        CancellationToken cancellation)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        budget.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            var provider = _providers.Find(status.Id);
            // Reviewed providers filter their whole set with an empty query and up to 1200 items.
            // Others get the text query, with 6 results for "met" and 24 for the rest. A status
            // with no registered provider yields nothing.
            var works = provider switch
            {
                ReviewedArtProvider reviewed => reviewed.SearchFiltered(
                    "",
                    1,
                    1200,
                    work => Available(work) && matches(work)).Items,
                null => (IReadOnlyList<ArtWork>)[],
                _ => (await provider.SearchAsync(
                    query,
                    1,
                    status.Id == "met" ? 6 : 24,
                    budget.Token)).Items
            };
            var eligible = works
                .Select(Canonical)
                .Where(work => Eligible(work) && Available(work) && matches(work) &&
                    ArtLicensing.Approved(work, _providers.AllowAttribution))
                .ToArray();
            // Accepted works are recorded and cached by id for six hours, as in SearchAsync.
            _reviews.Observe(eligible);
            foreach (var work in eligible)
                _memory.Set(work.Id, work, new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(6),
                    Size = 1
                });
            return new BrowseProvider(eligible);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new BrowseProvider([], status.Name);
        }
        catch (Exception exception)
            when (exception is HttpRequestException or JsonException or IOException or InvalidDataException)
        {
            // Rethrows as cancellation when the caller has given up. Otherwise the failure is
            // reported as an unavailable source.
            cancellation.ThrowIfCancellationRequested();
            return new BrowseProvider([], status.Name);
        }
    }

    /// <summary>
    /// Looks the id up in the explore catalog, then the featured list, then the memory cache, and
    /// finally asks the provider named by the id prefix.
    /// </summary>
    public async Task<ArtWork?> GetAsync(string id, CancellationToken cancellation)
    {
        // Explore ids resolve without awaiting anything, so cancellation is checked explicitly.
        if (_explore.Get(id) is { } exploreOnly)
        {
            cancellation.ThrowIfCancellationRequested();
            var reviewed = ReviewedExploreWork(exploreOnly);
            if (reviewed is not null) _reviews.Observe([reviewed]);
            return reviewed;
        }
        if (_featured.FirstOrDefault(work => work.Id == id) is { } curated)
        {
            var reviewed = _reviews.Get(id) ?? curated;
            if (!Eligible(reviewed) || !Available(reviewed)) return null;
            _reviews.Observe([reviewed]);
            return reviewed;
        }
        // A remembered work is not observed again; the review copy is preferred when one exists.
        if (_memory.TryGetValue(id, out ArtWork? remembered) && remembered is not null)
        {
            var work = _reviews.Get(id) ?? remembered;
            return Eligible(work) && Available(work) ? work : null;
        }
        // Ids take the form provider-item, split at the first dash. Example: "cma-12345" gives
        // provider "cma" and item "12345". An id with no dash, or one that starts with a dash,
        // returns null.
        var separator = id.IndexOf('-');
        if (separator < 1) return null;
        var providerId = id[..separator];
        var provider = _providers.Find(providerId);
        if (provider is null || !_reviews.ProviderEnabled(providerId)) return null;
        var recheckedWork = await provider.GetAsync(id[(separator + 1)..], cancellation);
        recheckedWork = recheckedWork is null
            ? null
            : Canonical(recheckedWork);
        if (recheckedWork is null || !Eligible(recheckedWork) ||
            !ArtLicensing.Approved(recheckedWork, _providers.AllowAttribution) ||
            !Available(recheckedWork))
            return null;
        _reviews.Observe([recheckedWork]);
        // The work is cached under the requested id, even if Canonical gave it a featured id.
        _memory.Set(
            id,
            recheckedWork,
            new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(6),
                Size = 1
            });
        return recheckedWork;
    }

    /// <summary>
    /// Scans the featured list for an entry with the same provider and provider item id. On a match
    /// it returns a copy carrying the featured id, so one artwork keeps one id across sources.
    /// </summary>
    private ArtWork Canonical(ArtWork work)
    {
        var curated = _featured.FirstOrDefault(featured =>
            featured.Rights?.Provider == work.Rights?.Provider &&
            featured.Rights?.ProviderItemId == work.Rights?.ProviderItemId);
        return curated is null ? work : work with { Id = curated.Id };
    }

    /// <summary>
    /// Fetches the work again from its provider. If it is no longer eligible and approved, it is
    /// withdrawn in the review store; otherwise the refreshed copy is recorded under the same id.
    /// </summary>
    public async Task<ArtWork?> RecheckAsync(string id, CancellationToken cancellation)
    {
        var previous = _reviews.Get(id) ??
            _featured.FirstOrDefault(work => work.Id == id);
        // The previous copy comes from the review store or, failing that, the featured list.
        // Without one, or without rights, an ArgumentException is thrown.
        var rights = previous?.Rights ??
            throw new ArgumentException("Artwork has no rights record.");
        var provider = _providers.Find(rights.Provider) ??
            throw new ArgumentException(
                "Refresh the reviewed source manifest before rechecking this provider.");
        var refreshed = await provider.GetAsync(rights.ProviderItemId, cancellation);
        // Clears every cached page and work, so results built on the old review state are rebuilt.
        _memory.Clear();
        if (refreshed is null || !Eligible(refreshed) ||
            !ArtLicensing.Approved(refreshed, _providers.AllowAttribution))
        {
            // A missing or no-longer-eligible item is recorded as withdrawn with a reason, and its
            // cached files are removed.
            _reviews.Decide(
                id,
                "withdrawn",
                "Provider no longer supplies an eligible, reusable image.");
            Invalidate(previous);
            return null;
        }
        // Keeps the requested id rather than the provider's id, so the review record stays keyed
        // the same way.
        refreshed = refreshed with { Id = id };
        Invalidate(previous);
        _reviews.Observe([refreshed]);
        return refreshed;
    }

    /// <summary>
    /// Clears the memory cache and deletes disk-cache files for the work. It removes files named by
    /// the SHA-256 of each of its URLs, then image files named by each recorded content hash.
    /// </summary>
    public void Invalidate(ArtWork work)
    {
        _memory.Clear();
        var files = new[] { work.ImageUrl, work.ThumbnailUrl }
            .Concat(work.Rights?.Images?.Select(asset => asset.Url) ?? [])
            .Distinct();
        foreach (var url in files)
        {
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))
                .ToLowerInvariant();
            foreach (var path in new[]
            {
                Path.Combine(_cacheDirectory, key + ".image"),
                Path.Combine(_cacheDirectory, key + ".ref")
            })
                if (File.Exists(path)) File.Delete(path);
        }
        foreach (var hash in new[] { work.Rights?.ContentHash }
            .Concat(work.Rights?.Images?.Select(asset => asset.ContentHash) ?? [])
            .OfType<string>().Distinct())
        {
            // Skips any hash that is not 64 hex characters, so only well-formed names are combined
            // into cache paths.
            if (hash.Length != 64 || !hash.All(char.IsAsciiHexDigit)) continue;
            var path = Path.Combine(
                _cacheDirectory, hash.ToLowerInvariant() + ".image");
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Builds a rights record for bundled entries that lack one and leaves entries that already
    /// have rights unchanged.
    /// </summary>
    private static ArtWork LegacyRights(ArtWork work)
    {
        if (work.Rights is not null) return work;
        // The provider is "cma" for one source name and "commons" otherwise. The item id is the id
        // without its "cma-" prefix, a fixed value for one specific id, or else the source URL.
        var provider = work.Source == "Cleveland Museum of Art" ? "cma" : "commons";
        var item = work.Id.StartsWith("cma-", StringComparison.Ordinal)
            ? work.Id[4..]
            : work.Id == "classic-441a18a8fdedf1ec"
                ? "136510"
                : work.SourceUrl;
        // Only a License of exactly "CC0" maps to CC0; every other license becomes PDM.
        var rights = work.License == "CC0" ? "CC0" : "PDM";
        // A missing or unparseable audit date becomes the Unix epoch, the earliest possible check
        // time.
        var checkedAt = DateTimeOffset.TryParse(
            work.RightsCheckedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsedCheckedAt)
            ? parsedCheckedAt
            : DateTimeOffset.UnixEpoch;
        // Overwrites Category with "Painting" for "cma" and null otherwise. The thumbnail asset
        // records 0 × 0 dimensions.
        return work with
        {
            Category = provider == "cma" ? "Painting" : null,
            Rights = new ArtRights(provider, item, rights,
            rights == "CC0"
                ? "https://creativecommons.org/publicdomain/zero/1.0/"
                : "https://creativecommons.org/publicdomain/mark/1.0/",
            work.LicenseUrl, $"{work.Title} — {work.Artist}. {work.Source}. {work.License}.",
            false, checkedAt,
            RightsEvidence: [
"Reviewed bundled manifest: item source " + work.SourceUrl + "; image rights " + work.License + "; audit date " + work.RightsCheckedAt + ". See the catalog import audit; metadata permission is not used as image permission."
            ],
            ApprovalStatus: "approved", ArtworkRights: "public-domain",
            ImageRights: rights,
            MetadataRights: provider == "cma" ? "CC0" : "Factual identity fields only; Commons terms apply",
            HostingPolicy: "on-demand-cache",
            ContentHash: null,
            Images: [new ArtImageAsset(work.ImageUrl, work.Width, work.Height, "display"),
                     new ArtImageAsset(work.ThumbnailUrl, 0, 0, "thumbnail")],
            RightsJurisdiction: "Publisher declaration; United States review context")
        };
    }

    /// <summary>
    /// Returns the path of a cached image file for the work, downloading it if needed. Eligibility
    /// is checked before any disk or network work, and availability again after a download.
    /// </summary>
    public async Task<string> ImageAsync(
        ArtWork work,
        bool thumbnail,
        CancellationToken cancellation,
        int requestedEdge = 7680)
    {
        if (!Eligible(work) || !Available(work)) throw new InvalidDataException("Artwork image is not verified for reuse.");
        var url = thumbnail ? work.ThumbnailUrl : work.ImageUrl;
        var assets = work.Rights?.Images;
        // Chooses the smallest "display-" asset whose longer edge reaches requestedEdge, or the
        // largest one if none does. Example: edges 1200, 3000 and 8000 with a request of 2500
        // choose 3000; a request of 9000 chooses 8000. A chosen URL that is not allowed keeps the
        // default.
        if (!thumbnail && assets is not null)
        {
            var candidates = assets.Where(asset => asset.Purpose.StartsWith("display-", StringComparison.Ordinal) &&
                asset.Width > 0 && asset.Height > 0)
                .OrderBy(asset => Math.Max(asset.Width, asset.Height)).ToArray();
            var asset = candidates.FirstOrDefault(candidate =>
                Math.Max(candidate.Width, candidate.Height) >= requestedEdge) ??
                candidates.LastOrDefault();
            if (asset is not null && AllowedUriString(asset.Url)) url = asset.Url;
        }
        // The reference file is named by the URL's hash and holds the content hash of the stored
        // image.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        Directory.CreateDirectory(_cacheDirectory);
        var reference = Path.Combine(_cacheDirectory, key + ".ref");
        if (File.Exists(reference))
        {
            var stored = await File.ReadAllTextAsync(reference, cancellation);
            // Only a 64-character hex reference is used to build a path. Anything else falls
            // through to a fresh download.
            if (stored.Length == 64 && stored.All(char.IsAsciiHexDigit))
            {
                var hash = stored;
                var cached = Path.Combine(_cacheDirectory, hash + ".image");
                if (File.Exists(cached))
                {
                    var metadataPath = Path.Combine(_cacheDirectory, hash + ".info.json");
                    ArtImageInfo? candidateInfo = null;
                    if (File.Exists(metadataPath))
                    {
                        try
                        {
                            var metadata = await File.ReadAllTextAsync(metadataPath, cancellation);
                            candidateInfo = JsonSerializer.Deserialize<ArtImageInfo>(metadata);
                        }
                        catch (JsonException) { }
                    }
                    // Saved metadata is reused only when it names the same hash and plausible
                    // dimensions: each edge from 1 to 20000 and at most 80 million pixels.
                    // Otherwise the file is inspected again. Example: 10000 × 9000 is 90 million
                    // pixels, so it is revalidated.
                    var info = candidateInfo is null ||
                        candidateInfo.ContentHash != hash || candidateInfo.Width < 1 ||
                        candidateInfo.Height < 1 || candidateInfo.Width > 20000 ||
                        candidateInfo.Height > 20000 ||
                        (long)candidateInfo.Width * candidateInfo.Height > 80_000_000
                            ? await ArtImageInspector.ValidateAsync(cached, cancellation)
                            : candidateInfo;
                    // A hash mismatch after inspection throws instead of downloading again.
                    if (info.ContentHash != hash)
                        throw new InvalidDataException("Cached artwork checksum is invalid.");
                    // On a dimension mismatch the reference is deleted, and control falls through
                    // to a new download.
                    if (MatchingDimensions(work, url, info, thumbnail))
                    {
                        return _reviews.CommitIfAvailable(work, () =>
                        {
                            _reviews.Cached(
                                work,
                                hash,
                                info.Width,
                                info.Height,
                                thumbnail,
                                url);
                            // Bumping the access time keeps images that were just served out of
                            // TrimCache's oldest-first eviction.
                            File.SetLastAccessTimeUtc(cached, DateTime.UtcNow);
                            return cached;
                        });
                    }
                    File.Delete(reference);
                }
            }
        }

        // Lazy makes sure only one download starts per URL even if GetOrAdd runs its factory twice
        // under contention. Callers sharing a URL share the first caller's work and thumbnail
        // flag.
        var download = _downloads.GetOrAdd(url, _ => new(
            () => DownloadImageAsync(work, url, key, thumbnail)));
        // WaitAsync lets this caller stop waiting without cancelling the shared download.
        var result = await download.Value.WaitAsync(cancellation);
        // Checked again because rights may have been withdrawn while the download ran.
        if (!Available(work))
            throw new InvalidDataException("Artwork rights were withdrawn.");
        return result;
    }

    private async Task<string> DownloadImageAsync(
        ArtWork work,
        string url,
        string key,
        bool thumbnail)
    {
        // The slot waits use only the shutdown token, because the download is shared and must not
        // stop when one caller cancels.
        var slots = thumbnail ? _previewSlots : _downloadSlots;
        var chicago = work.Rights?.Provider == "aic";
        await slots.WaitAsync(_shutdown.Token);
        // Tracks whether the "aic" gate was acquired, so the outer finally releases it only in
        // that case.
        var chicagoAdmitted = false;
        try
        {
            if (chicago)
            {
                await _chicagoImageSlot.WaitAsync(_shutdown.Token);
                chicagoAdmitted = true;
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            // Timeouts are 35 seconds for thumbnails and 60 for full images, combined with
            // shutdown.
            timeout.CancelAfter(TimeSpan.FromSeconds(thumbnail ? 35 : 60));
            var cancellation = timeout.Token;
            // A random suffix gives each attempt its own temporary file. CreateNew fails rather
            // than overwrite an existing one.
            var temporary = Path.Combine(_cacheDirectory, key + "." + Guid.NewGuid().ToString("N") + ".part");
            try
            {
                using var response = await FetchAsync(new Uri(url), cancellation);
                // The declared length is rejected early. The byte count is also enforced while
                // copying, because the header may be absent or understated.
                if (response.Content.Headers.ContentLength > MaxImageBytes)
                    throw new InvalidDataException("The source image is too large for this display.");
                var mime = response.Content.Headers.ContentType?.MediaType;
                // "application/octet-stream" is accepted; the real format is then decided by
                // sniffing the bytes.
                if (mime is not ("image/jpeg" or "image/png" or "image/webp" or "application/octet-stream"))
                    throw new InvalidDataException("The source did not return a supported image MIME type.");
                await using (var input = await response.Content.ReadAsStreamAsync(cancellation))
                await using (var output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                {
                    var buffer = new byte[65536];
                    long length = 0;
                    int count;
                    while ((count = await input.ReadAsync(buffer, cancellation)) > 0)
                    {
                        length += count;
                        if (length > MaxImageBytes)
                            throw new InvalidDataException("The source image exceeds 32 MB.");
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                    }
                }
                // Sniffing throws for unknown formats. A specific declared type must equal the
                // sniffed one.
                var detected = ImageMime(temporary);
                if (mime is not null && mime != "application/octet-stream" && mime != detected)
                    throw new InvalidDataException("Artwork MIME type does not match the image bytes.");
                var info = await ArtImageInspector.ValidateAsync(temporary, cancellation);
                if (!MatchingDimensions(work, url, info, thumbnail))
                    throw new InvalidDataException("Source image size differs from its verified metadata. Recheck this artwork.");
                // The image is moved to its content-hash name, then its metadata is written, then
                // the URL reference. After this ordering a completed commit never leaves a
                // reference to an image that was not moved. The new file is passed to TrimCache so
                // it is not evicted.
                return _reviews.CommitIfAvailable(work, () =>
                {
                    var storage = Path.Combine(_cacheDirectory, info.ContentHash + ".image");
                    File.Move(temporary, storage, true);
                    File.WriteAllText(
                        Path.Combine(_cacheDirectory, info.ContentHash + ".info.json"),
                        JsonSerializer.Serialize(info));
                    File.WriteAllText(
                        Path.Combine(_cacheDirectory, key + ".ref"),
                        info.ContentHash);
                    _reviews.Cached(work, info.ContentHash, info.Width, info.Height,
                        thumbnail, url);
                    TrimCache(storage);
                    return storage;
                });
            }
            finally
            {
                // Removes the partial file after any failure. After a successful move the file no
                // longer exists, so this does nothing.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        finally
        {
            if (chicagoAdmitted)
            {
                // Holds the "aic" gate for an extra second after each download, with no token, so
                // the pause also happens during shutdown.
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                _chicagoImageSlot.Release();
            }
            slots.Release();
            // The entry is removed only at the end, so a failed download is not reused and the
            // next request starts a fresh one.
            _downloads.TryRemove(url, out _);
        }
    }

    /// <summary>
    /// Checks downloaded dimensions only for full images from "cma", "aic" or "nga". Expected
    /// values come from the asset with the same URL, or else from the work, and any non-positive
    /// expected value passes. Tolerance is max(2, 1%): for an expected 4000, 4035 passes and 4041
    /// fails; for an expected 150 the tolerance is 2.
    /// </summary>
    private static bool MatchingDimensions(ArtWork work, string url, ArtImageInfo info, bool thumbnail)
    {
        if (thumbnail || work.Rights?.Provider is not ("cma" or "aic" or "nga")) return true;
        var asset = work.Rights?.Images?.FirstOrDefault(candidate => candidate.Url == url);
        var expectedWidth = asset?.Width ?? work.Width;
        var expectedHeight = asset?.Height ?? work.Height;
        if (expectedWidth <= 0 || expectedHeight <= 0) return true;
        // Pixel rendering and preferred-format transformations can round the
        // immutable source dimensions by a fraction of a pixel. Reject only
        // substantial mismatches.
        return Math.Abs(info.Width - expectedWidth) <= Math.Max(2, expectedWidth * 0.01) &&
            Math.Abs(info.Height - expectedHeight) <= Math.Max(2, expectedHeight * 0.01);
    }

    /// <summary>
    /// Reads up to 12 leading bytes and compares them with a fixed signature for each supported
    /// format. Each check first confirms enough bytes were read, and unknown content throws.
    /// </summary>
    public static string ImageMime(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        Span<byte> h = stackalloc byte[12];
        var count = file.Read(h);
        if (count >= 3 && h[0] == 0xff && h[1] == 0xd8 && h[2] == 0xff) return "image/jpeg";
        if (count >= 8 && h[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return "image/png";
        if (count >= 12 && h[..4].SequenceEqual("RIFF"u8) && h[8..12].SequenceEqual("WEBP"u8)) return "image/webp";
        throw new InvalidDataException("The source did not return a supported artwork image.");
    }

    /// <summary>
    /// Under a lock, sums every cache image with a 64-lowercase-hex name and deletes the least
    /// recently accessed ones, with their metadata, until the total fits CacheBytes. The file just
    /// stored is skipped. Example: 600 MiB with oldest files of 50 and 40 MiB deletes both and
    /// stops at 510. Files that cannot be deleted are skipped, and leftover references are handled
    /// by ImageAsync downloading again.
    /// </summary>
    private void TrimCache(string current)
    {
        lock (_trimLock)
        {
            var files = new DirectoryInfo(_cacheDirectory).GetFiles("*.image")
                .Where(file => Regex.IsMatch(file.Name, "^[a-f0-9]{64}\\.image$")).ToArray();
            var total = files.Sum(file => file.Length);
            foreach (var file in files.OrderBy(file => file.LastAccessTimeUtc))
            {
                if (total <= CacheBytes) return;
                if (file.FullName == current) continue;
                try
                {
                    var length = file.Length;
                    file.Delete();
                    var metadata = Path.ChangeExtension(file.FullName, ".info.json");
                    if (File.Exists(metadata)) File.Delete(metadata);
                    total -= length;
                }
                catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Decomposes characters, drops combining marks and lowercases invariantly. Example: "Étretat"
    /// becomes "etretat". Both sides of each text comparison pass through it.
    /// </summary>
    private static string Fold(string value)
        => new string(value.Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .ToArray()).ToLowerInvariant();

    /// <summary>
    /// A null provider query limits the category to "reviewed-import" providers. A preferred
    /// provider's results come first in the interleave.
    /// </summary>
    private sealed record BrowseCategory(
        string? ProviderQuery,
        Func<ArtWork, bool> Matches,
        string? PreferredProvider = null);

    /// <summary>
    /// These patterns match whole words in titles only, case-insensitively.
    /// </summary>
    private static readonly Regex AnimalTitle = new(
        @"\b(animals?|wildlife|dogs?|cats?|horses?|birds?|deer|stags?|tigers?|lions?|buffalo|elephants?|rabbits?|hares?|sheep|cattle|fox(?:es)?|ducks?|fish|monkeys?|wolves|wolf|bears?|eagles?|elk|bison|alligators?|penguins?|turtles?|whales?|dolphins?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex BuildingTitle = new(
        @"\b(architectur\w*|buildings?|cathedrals?|church(?:es)?|palaces?|temples?|castles?|bridges?|towers?|chapels?|mosques?|houses?|facades?|façades?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OceanTitle = new(
        @"\b(oceans?|seas?|coasts?|coastline|seascapes?|seashores?|beaches?|harbou?rs?|coral reefs?|tidal pools?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Its keys are the only valid browse categories. "all" matches every work and sends an empty
    /// provider query.
    /// </summary>
    private static readonly Dictionary<string, BrowseCategory> BrowseCategories = new(StringComparer.Ordinal)
    {
        ["all"] = new("", _ => true),
        // Watercolor records count as paintings in this browse category.
        ["classic-paintings"] = new("painting", work => IsType(work, "painting") || IsType(work, "watercolor")),
        ["photography"] = new("photograph", work => IsType(work, "photograph")),
        ["animals"] = new("animals", work => AnimalTitle.IsMatch(work.Title)),
        // Library of Congress results lead for this subject.
        ["animal-photography"] = new("wildlife photography", work => IsType(work, "photograph") && AnimalTitle.IsMatch(work.Title), "loc"),
        ["architecture"] = new("architecture", work => BuildingTitle.IsMatch(work.Title)),
        ["modern-architecture"] = new(null, work => IsType(work, "photograph") && work.BrowseTags?.Contains("modern-architecture", StringComparer.Ordinal) == true),
        ["ocean"] = new("seascape", work => OceanTitle.IsMatch(work.Title), "loc"),
        ["drawing"] = new("drawing", work => IsType(work, "drawing")),
        ["print"] = new("print", work => IsType(work, "print"))
    };
    /// <summary>
    /// Unavailable carries the provider's display name when it timed out or failed.
    /// </summary>
    private sealed record BrowseProvider(
        IReadOnlyList<ArtWork> Works,
        string? Unavailable = null);
    /// <summary>
    /// A case-insensitive substring test, so "Watercolor painting" counts as both watercolor and
    /// painting.
    /// </summary>
    private static bool IsType(ArtWork work, string type) => (work.Category ?? "").Contains(type, StringComparison.OrdinalIgnoreCase);

    private sealed record BrowseResults(ArtWork[] Works, string? Notice);

    /// <summary>
    /// Cancels shutdown first so running downloads stop, then disposes the HTTP client and memory
    /// cache at once. The semaphores, review store and token source are disposed only after every
    /// started download ends, and reading the exception observes any faults. Dispose returns
    /// without waiting for them.
    /// </summary>
    public void Dispose()
    {
        _shutdown.Cancel();
        _providers.Dispose();
        _http.Dispose(); _memory.Dispose();
        var downloads = _downloads.Values.Where(value => value.IsValueCreated)
            .Select(value => value.Value).ToArray();
        Task.WhenAll(downloads).ContinueWith(completed =>
        {
            _ = completed.Exception;
            _downloadSlots.Dispose();
            _previewSlots.Dispose();
            _chicagoImageSlot.Dispose();
            _reviews.Dispose();
            _shutdown.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
