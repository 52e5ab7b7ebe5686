// Stands for Spotify: the accounts service's token endpoint and the Web API player calls.
namespace LansaZa.StandIns;

public sealed class Spotify(string? clientId) : StandIn
{
    readonly object _gate = new();
    readonly HashSet<string> _spentCodes = [];
    readonly HashSet<string> _refreshTokens = [];
    readonly Dictionary<string, DateTimeOffset> _accessTokens = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var uri = request.RequestUri!;
        if (uri.Host == "accounts.spotify.com" && uri.AbsolutePath == "/api/token" && request.Method == HttpMethod.Post)
        {
            var form = await Form(request, cancellation);
            string F(string name) => form.GetValueOrDefault(name, "");
            lock (_gate)
            {
                // This stub accepts any non-empty code once and only checks the verifier's length.
                // Spotify also requires the code to have been issued to this client and redirect
                // URI, and the verifier to match its challenge.
                if (string.IsNullOrEmpty(clientId) || F("client_id") != clientId)
                    return Json(400, new { error = "invalid_client", error_description = "Invalid client" });
                // A code is good once, with a PKCE verifier (43-128 characters); a refresh token is good once and is replaced.
                var granted = F("grant_type") switch
                {
                    "authorization_code" => F("code").Length > 0 && F("redirect_uri").Length > 0 && F("code_verifier").Length is >= 43 and <= 128 && _spentCodes.Add(F("code")),
                    "refresh_token" => _refreshTokens.Remove(F("refresh_token")),
                    _ => false
                };
                if (!granted) return Json(400, new { error = "invalid_grant", error_description = "Invalid authorization code or refresh token" });
                string access = Token("BQ"), refresh = Token("AQ");
                _accessTokens[access] = DateTimeOffset.UtcNow.AddHours(1);
                _refreshTokens.Add(refresh);
                return Json(200, new { access_token = access, token_type = "Bearer", scope = "streaming user-read-email user-read-private user-read-playback-state user-modify-playback-state", expires_in = 3600, refresh_token = refresh });
            }
        }
        if (uri.Host == "api.spotify.com" && request.Method == HttpMethod.Put && uri.AbsolutePath is "/v1/me/player/play" or "/v1/me/player")
        {
            lock (_gate)
                return request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } token } && _accessTokens.TryGetValue(token, out var until) && until > DateTimeOffset.UtcNow
                    ? new HttpResponseMessage(System.Net.HttpStatusCode.NoContent)
                    : Json(401, new { error = new { status = 401, message = "Invalid access token" } });
        }
        return Json(404, new { error = new { status = 404, message = "Service not found" } });
    }
}
