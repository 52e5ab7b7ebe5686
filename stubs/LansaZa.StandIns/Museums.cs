// Stands for the museum APIs (Met, Art Institute of Chicago, Cleveland, Smithsonian) and the image hosts their records name.
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace LansaZa.StandIns;

public sealed class Museums : StandIn
{
    readonly string _folder;
    readonly string? _smithsonianKey;
    readonly JsonObject _data;
    readonly Dictionary<string, string> _images;

    public Museums(string folder, string? smithsonianKey)
    {
        _folder = folder;
        _smithsonianKey = smithsonianKey;
        _data = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "museums.json")))!.AsObject();
        _images = _data["images"]!.AsObject().ToDictionary(pair => new Uri(pair.Key).AbsoluteUri, pair => (string)pair.Value!);
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var uri = request.RequestUri!;
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
        string Q(string name) => query.TryGetValue(name, out var value) ? value.ToString() : "";
        int N(string name, int fallback) => int.TryParse(Q(name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : fallback;
        var path = uri.AbsolutePath;
        string Rest(string prefix) => path.StartsWith(prefix, StringComparison.Ordinal) ? Uri.UnescapeDataString(path[prefix.Length..]) : "";
        if (request.Method != HttpMethod.Get) return Task.FromResult(Json(405, new { error = "Method not allowed" }));
        if (_images.TryGetValue(uri.AbsoluteUri, out var file))
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(File.ReadAllBytes(Path.Combine(_folder, "images", file))) { Headers = { ContentType = new MediaTypeHeaderValue("image/jpeg") } }
            });
        // This stub fails with HttpRequestException for an image address not listed in
        // museums.json, even on a museum image host, and for every other host. The real hosts
        // would answer those requests.
        var answer = uri.Host switch
        {
            // The Met answers every matching id at once and each object on its own.
            "collectionapi.metmuseum.org" when path == "/public/collection/v1/search" =>
                Ids(Find("met", Q("q")).Where(work => Q("hasImages") != "true" || (string?)work["primaryImage"] is { Length: > 0 })),
            "collectionapi.metmuseum.org" => One("met", "objectID", Rest("/public/collection/v1/objects/"), work => work, new { message = "ObjectID not found" }),
            // Chicago pages by page and limit, filters on is_public_domain and returns only the asked fields.
            "api.artic.edu" when path == "/api/v1/artworks/search" =>
                Page(Find("aic", Q("q")).Where(work => Q("query[term][is_public_domain]") != "true" || (bool?)work["is_public_domain"] == true),
                    (N("page", 1) - 1) * N("limit", 10), N("limit", 10), Q("fields"),
                    (data, total) => new { pagination = new { total, limit = N("limit", 10), current_page = N("page", 1) }, data }),
            "api.artic.edu" => One("aic", "id", Rest("/api/v1/artworks/"), work => new { data = Fields(work, Q("fields")) }, new { status = 404, error = "Not found" }),
            // Cleveland pages by skip and limit and filters on cc0 and has_image.
            "openaccess-api.clevelandart.org" when path is "/api/artworks/" or "/api/artworks" =>
                Page(Find("cma", Q("q")).Where(work => (Q("cc0") != "1" || (string?)work["share_license_status"] == "CC0") && (Q("has_image") != "1" || work["images"] is JsonObject)),
                    N("skip", 0), N("limit", 1000), Q("fields"), (data, total) => new { info = new { total }, data }),
            "openaccess-api.clevelandart.org" => One("cma", "id", Rest("/api/artworks/").TrimEnd('/'), work => new { data = Fields(work, Q("fields")) }, new { detail = "Not found" }),
            // The Smithsonian wants its api.data.gov key and wraps answers in "response".
            "api.si.edu" when string.IsNullOrEmpty(_smithsonianKey) || (request.Headers.TryGetValues("X-Api-Key", out var keys) ? keys.First() : Q("api_key")) != _smithsonianKey =>
                Json(403, new { error = new { code = "API_KEY_INVALID", message = "An invalid api_key was supplied." } }),
            "api.si.edu" when path == "/openaccess/api/v1.0/category/art_design/search" =>
                Page(Find("smithsonian", Q("q")), N("start", 0), N("rows", 10), "",
                    (rows, rowCount) => new { status = 200, responseCode = 1, response = new { rows, rowCount, message = "content found" } }),
            "api.si.edu" => One("smithsonian", "id", Rest("/openaccess/api/v1.0/content/"), work => new { status = 200, responseCode = 1, response = work },
                new { status = 404, responseCode = 0, response = new { message = "content not found" } }),
            _ => throw new HttpRequestException($"The stand-ins do not serve {uri.Host}.")
        };
        return Task.FromResult(answer);
    }

    /// <summary>Works of one museum whose text holds every word of the query, ignoring case and accents.</summary>
    IEnumerable<JsonObject> Find(string museum, string query) =>
        _data[museum]!.AsArray().Select(work => work!.AsObject()).Where(work =>
        {
            var text = string.Join(' ', Texts(work));
            return query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word =>
                CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
        });

    static IEnumerable<string> Texts(JsonNode? node) => node switch
    {
        JsonObject item => item.SelectMany(pair => Texts(pair.Value)),
        JsonArray items => items.SelectMany(Texts),
        JsonValue value when value.TryGetValue(out string? text) && !text.StartsWith("https://", StringComparison.Ordinal) => [text],
        _ => []
    };

    static HttpResponseMessage Ids(IEnumerable<JsonObject> works)
    {
        var ids = works.Select(work => (int)work["objectID"]!).ToArray();
        return Json(200, new { total = ids.Length, objectIDs = ids.Length == 0 ? null : ids });
    }

    static HttpResponseMessage Page(IEnumerable<JsonObject> works, int skip, int take, string fields, Func<JsonNode?[], int, object> shape)
    {
        var all = works.ToArray();
        return Json(200, shape(all.Skip(skip).Take(take).Select(work => Fields(work, fields)).ToArray(), all.Length));
    }

    HttpResponseMessage One(string museum, string key, string id, Func<JsonNode, object> shape, object missing) =>
        _data[museum]!.AsArray().FirstOrDefault(work => id.Length > 0 && work![key]!.ToString() == id) is { } work ? Json(200, shape(work)) : Json(404, missing);

    /// <summary>A copy holding only the comma-separated fields asked for, or every field when none are.</summary>
    static JsonNode? Fields(JsonNode work, string fields) => fields.Length == 0 ? work.DeepClone() :
        new JsonObject(fields.Split(',').Where(work.AsObject().ContainsKey).Select(name => KeyValuePair.Create(name, work[name]?.DeepClone())));
}
