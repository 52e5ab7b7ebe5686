/*
 * Builds the set of art sources the API can query, and reports why each listed source is on or
 * off. The registry reads configuration once in its constructor. Live sources register when their
 * flag allows it. Manifest-backed sources register only when they pass a review check, their flag
 * is on and their manifest yields at least one approved work. The status list also includes
 * entries that never become providers. Callers look providers up by id through Find. The
 * Smithsonian provider maps each remote record to an ArtWork only when it finds a CC0 image on the
 * approved image host and a source link on the institution's domain.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;

namespace LansaZa.Api.Services.ArtProviders;

/// <summary>
/// Serves search and lookup from a JSON manifest held in memory, reloading it when the file's write
/// time changes.
/// </summary>
public sealed class ReviewedArtProvider : IArtProvider, IDisposable
{
    private readonly string _id;
    private readonly string _name;
    private readonly string? _manifestPath;
    private readonly bool _allowAttribution;
    /// <summary>
    /// Replaced as a whole on reload rather than edited in place.
    /// </summary>
    private IReadOnlyList<ArtWork> _works;
    /// <summary>
    /// Starts at the default DateTime, so the first read of Current usually reloads from the
    /// manifest path instead of using the works passed to the constructor.
    /// </summary>
    private DateTime _stamp;

    public ReviewedArtProvider(
        string id,
        string name,
        IReadOnlyList<ArtWork> works,
        string? manifestPath = null,
        bool allowAttribution = false)
    {
        _id = id;
        _name = name;
        _manifestPath = manifestPath;
        _allowAttribution = allowAttribution;
        _works = works;
    }

    private IReadOnlyList<ArtWork> Current
    {
        get
        {
            // Without a manifest path, the constructor's list is served unchanged forever.
            if (_manifestPath is not null)
            {
                var stamp = File.GetLastWriteTimeUtc(_manifestPath);
                if (stamp != _stamp)
                {
                    // Load applies the same provider, licensing and eligibility filters used at
                    // startup. A manifest that now throws propagates out of the search or lookup.
                    _works = Load(_manifestPath, _id, _allowAttribution);
                    _stamp = stamp;
                }
            }
            return _works;
        }
    }

    public string Id => _id;
    public string Name => _name;

    public Task<ProviderPage> SearchAsync(string query, int page, int pageSize, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The filter accepts every work, so only the query terms restrict results.
        return Task.FromResult(SearchFiltered(query, page, pageSize, _ => true));
    }

    public ProviderPage SearchFiltered(string query, int page, int pageSize, Func<ArtWork, bool> filter)
    {
        // Each space-separated term must appear, case-insensitively, somewhere in the combined
        // title, artist and region. An empty or blank query has no terms, so every filtered work
        // matches.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var matches = Current.Where(work =>
            filter(work) &&
            terms.All(term => $"{work.Title} {work.Artist} {work.Region}".Contains(term, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Page is 1-based. With 25 matches, page 2 and size 10 skip 10 and take 10. More pages are
        // reported because 25 > 20, and the total is 25.
        return new ProviderPage(matches.Skip((page - 1) * pageSize).Take(pageSize).ToList(), matches.Count > page * pageSize, matches.Count);
    }

    /// <summary>
    /// Matches on the rights record's provider item id, not on the work's own Id.
    /// </summary>
    public Task<ArtWork?> GetAsync(string itemId, CancellationToken cancellation) =>
        Task.FromResult(Current.FirstOrDefault(work => work.Rights?.ProviderItemId == itemId));

    public void Dispose()
    {
        // Local file-backed provider; no external client.
    }

    /// <summary>
    /// Returns an empty list for a missing file, so a missing manifest is not an error.
    /// </summary>
    public static IReadOnlyList<ArtWork> Load(string path, string provider, bool allowAttribution)
    {
        if (!File.Exists(path)) return Array.Empty<ArtWork>();
        // Keep a startup manifest operation bounded.
        if (new FileInfo(path).Length > 16 * 1024 * 1024)
            throw new InvalidDataException("Reviewed art manifest is too large.");
        // Web defaults give camelCase, case-insensitive property matching. A literal JSON null
        // yields an empty list.
        var items = JsonSerializer.Deserialize<List<ArtWork>>(File.ReadAllBytes(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? [];
        // Keeps only works tagged with this provider that pass the license check, honouring the
        // attribution setting, and the catalogue's eligibility rule.
        return items
            .Where(work => work.Rights?.Provider == provider && ArtLicensing.Approved(work, allowAttribution) &&
                ArtCatalogService.Eligible(work))
            .DistinctBy(work => (work.Rights!.Provider, work.Rights.ProviderItemId))
            .ToList();
    }
}

public sealed record ArtProviderStatus(
    string Id,
    string Name,
    string Priority,
    string Mode,
    bool Enabled,
    string Notice,
    string PolicyUrl);

/// <summary>
/// Owns every provider it creates and disposes them together; Status is fixed after construction.
/// </summary>
public sealed class ArtProviderRegistry : IDisposable
{
    /// <summary>
    /// Ordinal comparison makes lookups by id case-sensitive.
    /// </summary>
    private readonly Dictionary<string, IArtProvider> _providers = new(StringComparer.Ordinal);
    public bool AllowAttribution { get; }
    public IReadOnlyList<ArtProviderStatus> Status { get; }

    public ArtProviderRegistry(IConfiguration config, HttpMessageHandler? handler = null)
    {
        // Controls whether attribution-required licenses pass the approval filter for every
        // manifest source.
        AllowAttribution = config.GetValue<bool>("LANSAZA_ART_ALLOW_CC_BY");
        var status = new List<ArtProviderStatus>();

        // Each source's flag defaults to on, but ready can force it off. The status notice uses
        // the given reason, or "Disabled by operator." when none is given.
        void Register(string id, string name, string policy, Func<IArtProvider> create, bool ready = true, string reason = "")
        {
            var on = config.GetValue($"LANSAZA_ART_PROVIDER_{id.ToUpperInvariant()}", true) && ready;
            // create runs only when the source is on, so a disabled source is never constructed.
            if (on) _providers.Add(id, create());
            status.Add(new ArtProviderStatus(id, name, "P1", "live", on,
                on ? "Individual image rights checked on each record." : reason.Length > 0 ? reason : "Disabled by operator.", policy));
        }

        Register("cma", "Cleveland Museum of Art", "https://www.clevelandart.org/open-access",
            () => new ClevelandArtProvider(handler));
        Register("met", "The Metropolitan Museum of Art", "https://www.metmuseum.org/hubs/open-access",
            () => new MetArtProvider(handler));
        Register("aic", "Art Institute of Chicago", "https://api.artic.edu/docs/",
            () => new ChicagoArtProvider(handler));

        // Official Open Access is broadly useful, but keep it opt-in until the
        // server owns a real api.data.gov key.
        var key = config["LANSAZA_SMITHSONIAN_API_KEY"];
        // Ready only with a non-blank key. The null-forgiving key is dereferenced only inside
        // create, which runs only then.
        Register("smithsonian", "Smithsonian Open Access",
            "https://www.si.edu/openaccess/faq",
            () => new SmithsonianArtProvider(key!, handler), !string.IsNullOrWhiteSpace(key),
            "Requires a server-side Smithsonian/api.data.gov API key.");

        // Reviewed catalogues are separate imports backed by a rights manifest.
        var artRoot = config["LANSAZA_ART_MANIFEST_ROOT"];
        var installedArtRoot = Path.Combine(
            AppContext.BaseDirectory,
            "Data",
            "art-providers");
        // A configured root replaces the installed data folder for every manifest source.
        var defaultArtRoot = artRoot ?? installedArtRoot;
        foreach ((string Id, string Name, string Priority, string PolicyUrl) source in new[] {
            ("nga", "National Gallery of Art", "P1", "https://www.nga.gov/artworks/free-images-and-open-access"),
            ("getty", "Getty Open Content", "P2", "https://www.getty.edu/projects/open-content-program/"),
            ("rijksmuseum", "Rijksmuseum", "P2", "https://data.rijksmuseum.nl/policy"),
            ("smk", "SMK National Gallery of Denmark", "P2", "https://open.smk.dk/en/"),
            ("paris", "Paris Musees", "P2", "https://parismuseescollections.paris.fr/"),
            ("walters", "Walters Art Museum", "P2", "https://thewalters.org/about/policies/rights-reproductions/"),
            ("yale", "Yale Center for British Art", "P2", "https://britishart.yale.edu/using-images"),
            ("mia", "Minneapolis Institute of Art", "P2", "https://collections.artsmia.org/"),
            ("commons", "Wikimedia Commons", "P2", "https://commons.wikimedia.org/wiki/Commons:Reusing_content_outside_Wikimedia"),
            ("openverse", "Openverse", "P2", "https://api.openverse.org/v1/"),
            ("europeana", "Europeana", "P2", "https://pro.europeana.eu/"),
            ("wellcome", "Wellcome Collection", "P2", "https://api.wellcomecollection.org/"),
            ("loc", "Library of Congress", "P2", "https://wwws.loc.gov/rr/print/res/482_high.html")
        })
        {
            // Manifests resolve against an explicit operator root or the
            // installed data folder.
            var globallyReviewed = config.GetValue<bool>($"LANSAZA_ART_RULES_REVIEWED_{source.Id.ToUpperInvariant()}");
            var manifest = Path.Combine(defaultArtRoot, $"{source.Id}.json");
            // The conservative manifest exists to preserve startup when an
            // operator enables a source without an explicit reviewed root or
            // policy confirmation; it does not suppress a configured manifest.
            var missingUnreviewedSource =
                source.Id == "loc" &&
                (artRoot is null || !globallyReviewed || !File.Exists(manifest));
            if (missingUnreviewedSource)
                manifest = Path.Combine(installedArtRoot, "loc.json");
            // P1 sources, and the loc fallback, count as reviewed and default to on. P2 sources
            // need both the review flag and the provider flag.
            var p1 = source.Priority == "P1" || missingUnreviewedSource;
            var reviewed = p1 || globallyReviewed;
            // The same per-source flag used by Register, but its default depends on priority here.
            var on = config.GetValue($"LANSAZA_ART_PROVIDER_{source.Id.ToUpperInvariant()}", p1);
            IReadOnlyList<ArtWork> works = Array.Empty<ArtWork>();
            if (reviewed && on)
            {
                try
                {
                    works = ReviewedArtProvider.Load(manifest, source.Id, AllowAttribution);
                }
                catch (Exception error) when (error is IOException or JsonException or InvalidDataException)
                {
                    works = Array.Empty<ArtWork>();
                }
            }
            // An approved manifest with zero works leaves the source off.
            var ready = reviewed && on && works.Count > 0;
            // Passing the manifest path lets the provider reload when the file changes after
            // startup.
            if (ready) _providers.Add(source.Id, new ReviewedArtProvider(source.Id, source.Name, works, manifest, AllowAttribution));
            status.Add(new ArtProviderStatus(source.Id, source.Name, source.Priority, "reviewed-import", ready,
                ready ? "Reviewed item-level rights and approved delivery hosts only." : "Requires reviewed source policy, approved item manifest and provider flag. No retired or unverified API is called.", source.PolicyUrl));
        }
        // These sources appear only in Status and never get a provider, so Find returns null for
        // them.
        foreach ((string Id, string Name) source in new[] {
            ("nypl", "New York Public Library"),
            ("dpla", "Digital Public Library of America"),
            ("finna", "Finna"),
            ("cooperhewitt", "Cooper Hewitt")
        })
        {
            // Keep them discoverable but off until a reviewer confirms their
            // item rights and delivery metadata.
            status.Add(new ArtProviderStatus(source.Id, source.Name, "P3", "unvalidated",
                false, "Off until rights and supported image delivery are explicitly validated. Metadata permission is not image permission.", ""));
        }
        // Status-only entry that is always disabled, with no configuration path to enable it.
        status.Add(new ArtProviderStatus("dali", "Gala-Salvador Dali Foundation", "BLOCKED", "license-required",
            false, "Written app-distribution and display license required. Never included by default.",
            "https://www.salvador-dali.org/en/dali-foundation/services/rights-and-image/"));
        Status = status;
    }

    /// <summary>
    /// Returns null for unknown ids and for every source that was listed but not registered.
    /// </summary>
    public IArtProvider? Find(string id) => _providers.GetValueOrDefault(id);

    public void Dispose()
    {
        foreach (var provider in _providers.Values)
            provider.Dispose();
    }
}

public sealed class SmithsonianArtProvider : IArtProvider, IDisposable
{
    private readonly string _apiKey;
    private readonly ArtProviderHttp _http;

    public SmithsonianArtProvider(string apiKey, HttpMessageHandler? handler = null)
    {
        _apiKey = apiKey;
        // The HTTP helper receives only the API host and a 3800 ms timespan.
        _http = new ArtProviderHttp(["api.si.edu"], TimeSpan.FromMilliseconds(3800), handler);
    }

    public string Id => "smithsonian";
    public string Name => "Smithsonian Open Access";

    public async Task<ProviderPage> SearchAsync(string query, int page, int pageSize, CancellationToken cancellation)
    {
        // A blank query falls back to "painting". The offset is (page - 1) * pageSize: page 3 with
        // 20 rows starts at 40.
        var url = "https://api.si.edu/openaccess/api/v1.0/category/art_design/search?" +
            "q=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(query) ? "painting" : query) +
            "&start=" + (page - 1) * pageSize + "&rows=" + pageSize + "&sort=relevancy";
        using var document = await _http.JsonAsync(url, cancellation, _apiKey);
        var response = ArtLicensing.Child(document.RootElement, "response");
        var rows = ArtLicensing.Array(ArtLicensing.Child(response, "rows"));
        // Records that fail Map are dropped, so a page can hold fewer than pageSize works.
        // Duplicate ids keep their first occurrence.
        var candidates = rows.Select(Map).OfType<ArtWork>().DistinctBy(work => work.Id).ToList();
        var total = ArtLicensing.Number(response, "rowCount");
        // More pages are reported from the remote row count; no total is passed here.
        return new ProviderPage(candidates, total > page * pageSize);
    }

    public async Task<ArtWork?> GetAsync(string itemId, CancellationToken cancellation)
    {
        // Rejects blank ids, ids over 256 characters and any character outside ASCII letters,
        // digits and - . : _ before making a request, returning null.
        if (string.IsNullOrWhiteSpace(itemId) || itemId.Length > 256 || itemId.Any(c =>
            !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not ':' and not '_'))
            return null;
        var url = "https://api.si.edu/openaccess/api/v1.0/content/" +
            Uri.EscapeDataString(itemId);
        using var document = await _http.JsonAsync(url, cancellation, _apiKey);
        if (!document.RootElement.TryGetProperty("response", out var response) ||
            response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("content", out var content) ||
            content.ValueKind != JsonValueKind.Object)
            return null;
        // Map reads "content" from the element it is given, so passing the response object lines
        // up with the search rows' shape.
        return Map(response);
    }

    public static ArtWork? Map(JsonElement record)
    {
        var content = ArtLicensing.Child(record, "content");
        var descriptive = ArtLicensing.Child(content, "descriptiveNonRepeating");
        var media = ArtLicensing.Array(ArtLicensing.Child(ArtLicensing.Child(descriptive, "online_media"), "media"));
        // Takes the first media entry that is both an image and marked CC0; later qualifying
        // entries are ignored.
        var chosen = media.FirstOrDefault(item =>
            ArtLicensing.Text(ArtLicensing.Child(item, "usage"), "access") == "CC0" &&
            ArtLicensing.Text(item, "type") == "Images");
        // FirstOrDefault on a JsonElement yields the default struct, whose kind is Undefined, when
        // nothing qualifies.
        if (chosen.ValueKind == JsonValueKind.Undefined) return null;
        var image = ArtLicensing.Text(chosen, "content");
        var preview = ArtLicensing.Text(chosen, "thumbnail");
        if (preview.Length == 0) preview = image;
        // Both URLs must be absolute https on port 443 with no user info and the exact image host,
        // or the whole record is rejected.
        if (!Allowed(image) || !Allowed(preview)) return null;
        var id = ArtLicensing.Text(record, "id");
        if (id.Length == 0) return null;
        var source = ArtLicensing.Text(descriptive, "record_link");
        // Without a record link, the source falls back to an object URL built from the escaped id.
        if (source.Length == 0) source = "https://www.si.edu/object/" + Uri.EscapeDataString(id);
        // Accepts https links on si.edu or any of its subdomains. Any other host rejects the
        // record.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) || sourceUri.Scheme != "https" ||
            (sourceUri.IdnHost != "si.edu" && !sourceUri.IdnHost.EndsWith(".si.edu", StringComparison.Ordinal)))
            return null;
        var title = ArtLicensing.Text(record, "title");
        var freetext = ArtLicensing.Child(content, "freetext");
        var artist = Label("name");
        // Label joins every freetext "name" entry with "; ", so several makers become one string.
        if (artist.Length == 0) artist = "Unknown artist";
        var now = DateTimeOffset.UtcNow;
        var assets = new[] { new ArtImageAsset(image, 0, 0, "display"), new ArtImageAsset(preview, 0, 0, "thumbnail") };
        var rights = new ArtRights(
            "smithsonian",
            id,
            "CC0",
            "https://creativecommons.org/publicdomain/zero/1.0/",
            "https://www.si.edu/openaccess/faq",
            $"{title} — {artist}. Smithsonian Institution. CC0.",
            false,
            now,
            [$"Official object {id}: selected online_media.media asset usage.access=CC0; asset={image}. Metadata rights checked independently."],
            "approved",
            "public-domain",
            "CC0",
            ArtLicensing.Text(ArtLicensing.Child(descriptive, "metadata_usage"), "access") == "CC0" ? "CC0" : "Factual identity fields only; publisher terms apply",
            "on-demand-cache",
            null,
            assets,
            null,
            0,
            0,
            "Publisher declaration; United States review context");
        // The work id is prefixed with "smithsonian-"; the raw id stays in the rights record for
        // GetAsync lookups.
        return new ArtWork(
            "smithsonian-" + id,
            title,
            artist,
            Label("date"),
            "",
            "Smithsonian Open Access",
            source,
            "CC0",
            "https://creativecommons.org/publicdomain/zero/1.0/",
            image,
            preview,
            0,
            0,
            now.ToString("yyyy-MM-dd"),
            rights,
            "Historical art");

        // Local function over the freetext element captured above; each array entry contributes
        // its "content" text.
        string Label(string key) => string.Join("; ", ArtLicensing.Array(ArtLicensing.Child(freetext, key))
            .Select(value => ArtLicensing.Text(value, "content")));
    }

    private static bool Allowed(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" &&
        uri.Port == 443 && uri.UserInfo.Length == 0 && uri.IdnHost == "ids.si.edu";

    public void Dispose() => _http.Dispose();
}
