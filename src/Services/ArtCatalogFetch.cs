/*
 * Downloads an artwork image and checks every address, the first one and each redirect target,
 * against AllowedUri before requesting it, so a redirect cannot take the fetch past that check.
 */
namespace LansaZa.Api.Services;

public sealed partial class ArtCatalogService
{
    /// <summary>
    /// Follows at most three redirects by hand so every hop passes AllowedUri. The caller disposes
    /// the response.
    /// </summary>
    private async Task<HttpResponseMessage> FetchAsync(Uri uri, CancellationToken cancellation)
    {
        // The variable hop counts requests: 0 is the original request and 1 to 3 follow redirects.
        // A redirect answer on hop 3 leaves the loop and throws.
        for (var hop = 0; hop < 4; hop++)
        {
            if (!AllowedUri(uri)) throw new InvalidDataException("Artwork image origin is not allowed.");
            var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                response.Dispose();
                // A relative Location is resolved against the current hop's address.
                uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                continue;
            }
            if (response.IsSuccessStatusCode) return response;
            response.Dispose();
            throw new HttpRequestException("Artwork image could not be loaded.", null, response.StatusCode);
        }
        throw new HttpRequestException("Artwork image redirected too many times.");
    }
}
