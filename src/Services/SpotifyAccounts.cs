/*
 * Connects one display to a Spotify account through the authorization-code flow with PKCE. An
 * owner Remote starts sign-in, Spotify calls back with a state and a code, and the code is
 * exchanged for access and refresh tokens that are stored on that display's session. Each session
 * has three shared guards: a Gate lock for its fields, a RefreshGate semaphore that lets only one
 * token renewal run at a time, and a Generation counter that lets a late callback see that a newer
 * sign-in has started. Pending sign-ins and stored credentials are bound to the owner token and
 * member id that created them, and they are dropped or rejected once that member is no longer the
 * owner. TokenAsync renews the access token through ExchangeAsync, PlayAsync uses that token to
 * start or transfer playback, and failures are raised as SpotifyException carrying the HTTP status
 * to return.
 */
namespace LansaZa.Api.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using LansaZa.Api.Models;

/// <summary>Owns one-time authorization and the display's revocable Spotify user session.</summary>
public sealed class SpotifyAccounts
{
    /// <summary>
    /// ValidRedirect only accepts a configured redirect URI whose path is exactly this value.
    /// </summary>
    public const string CallbackPath = "/api/music/spotify/callback";
    public const string HttpClientName = "Spotify";
    public const string Scopes = "streaming user-read-email user-read-private user-read-playback-state user-modify-playback-state";
    private const string TokenUrl = "https://accounts.spotify.com/api/token";
    private readonly IHttpClientFactory _clients;
    private readonly DisplayRegistry _registry;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Both stay null unless the constructor's checks pass, and Configured requires both to be set.
    /// </summary>
    private readonly string? _clientId;
    private readonly string? _redirectUri;

    public bool Configured => _clientId is not null && _redirectUri is not null;
    /// <summary>
    /// This is Unix time in milliseconds from the injected TimeProvider. Every ExpiresAtMs value is
    /// compared against it.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    public SpotifyAccounts(IConfiguration configuration, IHttpClientFactory clients, DisplayRegistry registry, TimeProvider? clock = null)
    {
        _clients = clients;
        _registry = registry;
        _clock = clock ?? TimeProvider.System;
        // If either setting is missing or invalid, both fields stay null. The service then reports
        // not_configured instead of throwing during construction.
        var id = configuration["LANSAZA_SPOTIFY_CLIENT_ID"]?.Trim();
        var redirect = configuration["LANSAZA_SPOTIFY_REDIRECT_URI"]?.Trim();
        // The client id must be exactly 32 ASCII letters or digits.
        if (id is not null && Regex.IsMatch(id, "^[A-Za-z0-9]{32}$", RegexOptions.CultureInvariant) && ValidRedirect(redirect))
        {
            _clientId = id;
            _redirectUri = redirect;
        }
    }

    public static bool ValidRedirect(string? value)
    {
        // Rejects null, values over 2048 characters, any whitespace or control character,
        // backslashes and strings that are not absolute URIs.
        if (value is null || value.Length > 2048 || value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)) || value.Contains('\\') || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }
        return (uri.Scheme == "https" || (uri.Scheme == "http" && uri.Host == "127.0.0.1"))
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment)
            && uri.AbsolutePath == CallbackPath
            && uri.IdnHost is not ("localhost") && !uri.IdnHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
    }

    public sealed record AccountSummary(bool Configured, bool Connected, string Status);

    /// <summary>
    /// Under the gate, clears a stale account or pending sign-in before reporting, so the summary
    /// never shows a connection whose owner has been unpaired.
    /// </summary>
    public AccountSummary Account(DisplayRegistry.DisplayContext display)
    {
        var session = display.Spotify;
        lock (session.Gate)
        {
            if (session.Account is not null && !AccountCurrent(display, session.Account))
            {
                session.Account = null;
            }
            // A pending sign-in is discarded once its five-minute window has passed or its owner
            // is no longer current.
            if (session.Pending is not null && (session.Pending.ExpiresAtMs <= Now || !OwnerCurrent(display, session.Pending.OwnerToken, session.Pending.OwnerId)))
            {
                session.Pending = null;
            }
            // The first matching status wins. authorization_failed appears only when there is no
            // account and no pending sign-in.
            return new AccountSummary(Configured,
                session.Account is not null,
                !Configured ? "not_configured"
                : session.Account is not null ? "connected"
                : session.Pending is not null ? "authorization_pending"
                : session.Failed ? "authorization_failed"
                : "disconnected");
        }
    }

    public sealed record AccessTokenResult(string AccessToken, long ExpiresAtMs);

    /// <summary>
    /// Compares the access token string with the one stored, so any refresh or reconnect makes an
    /// earlier AccessTokenResult stale.
    /// </summary>
    public bool TokenCurrent(DisplayRegistry.DisplayContext display, AccessTokenResult token)
    {
        lock (display.Spotify.Gate)
        {
            return display.Spotify.Account is { } account &&
                account.AccessToken == token.AccessToken &&
                AccountCurrent(display, account);
        }
    }

    /// <summary>
    /// One sign-in attempt: the random state, the PKCE verifier, the owner it is bound to, the
    /// redirect used and where to send the browser afterwards. Generation records the session
    /// counter at creation.
    /// </summary>
    internal sealed class PendingAuthorization
    {
        internal required string State;
        internal required string Verifier;
        internal required string OwnerToken;
        internal required string OwnerId;
        internal required string RedirectUri;
        internal required AuthorizationReturn Return;
        internal long ExpiresAtMs;
        internal long Generation;
    }

    /// <summary>
    /// Mutable on purpose. TokenAsync updates it in place, so ReferenceEquals checks elsewhere can
    /// tell a refreshed account from one that was replaced.
    /// </summary>
    internal sealed class Credentials
    {
        internal required string AccessToken;
        internal required string RefreshToken;
        internal required string OwnerToken;
        internal required string OwnerId;
        internal long ExpiresAtMs;
    }

    public sealed record AuthorizationReturn(string WebUrl, bool Android)
    {
        /// <summary>
        /// Wraps WebUrl, escaped, as the browser fallback inside an Android intent URI.
        /// </summary>
        public string AndroidIntent =>
            "intent://spotify-return#Intent;scheme=lansaza;package=com.lansaza.remote;S.browser_fallback_url=" +
            Uri.EscapeDataString(WebUrl) + ";end";
    }

    /// <summary>
    /// Status is the HTTP status code the caller should answer with.
    /// </summary>
    public sealed class SpotifyException(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    /// <summary>
    /// The token must resolve to a pairing member with role owner and the same id. A token that now
    /// belongs to a different member fails.
    /// </summary>
    private static bool OwnerCurrent(DisplayRegistry.DisplayContext display, string token, string memberId)
    {
        var member = display.Pairing.Member(token);
        return member is not null && member.Role == "owner" && member.Id == memberId;
    }

    private static bool AccountCurrent(DisplayRegistry.DisplayContext display, Credentials account) =>
        OwnerCurrent(display, account.OwnerToken, account.OwnerId);

    private void RequireConfiguration()
    {
        if (!Configured)
        {
            throw new SpotifyException(StatusCodes.Status503ServiceUnavailable, "Spotify is not configured on this LansaZa server.");
        }
    }

    /// <summary>
    /// Builds the URL the browser is sent to after the callback. Android ignores the supplied
    /// origin. Otherwise the origin must be a bare http or https origin with path "/" that either
    /// equals the default authority or shares the redirect's scheme and host, or both are loopback.
    /// </summary>
    private AuthorizationReturn RemoteReturn(string? origin, bool android)
    {
        var redirect = new Uri(_redirectUri!);
        var authority = "https://remote.lansaza.example";
        if (!android && !string.IsNullOrEmpty(origin))
        {
            if (origin.Length > 256 || origin.Any(char.IsWhiteSpace) || origin.Any(char.IsControl) || origin.Contains('\\') ||
                !Uri.TryCreate(origin, UriKind.Absolute, out var candidate) || candidate.Scheme is not ("http" or "https") ||
                candidate.UserInfo.Length > 0 || candidate.AbsolutePath != "/" || candidate.Query.Length > 0 || candidate.Fragment.Length > 0 ||
                (candidate.GetLeftPart(UriPartial.Authority) != authority &&
                 (candidate.Scheme != redirect.Scheme || (candidate.IdnHost != redirect.IdnHost && (!redirect.IsLoopback || !candidate.IsLoopback)))))
            {
                throw new SpotifyException(StatusCodes.Status400BadRequest, "Start Spotify sign-in from your LansaZa Remote.");
            }
            // GetLeftPart keeps the port, so a Remote served on another port of the same host
            // returns there.
            authority = candidate.GetLeftPart(UriPartial.Authority);
        }
        var baseUrl = redirect.GetLeftPart(UriPartial.Authority);
        return new AuthorizationReturn(authority + "/?base=" + Uri.EscapeDataString(baseUrl) + "#spotify=connected", android);
    }

    /// <summary>
    /// Checks the owner before building anything. RemoteReturn can throw a 400 before any session
    /// state changes. Only the newest call's pending sign-in can complete, because each call
    /// replaces the earlier one.
    /// </summary>
    public string Authorize(DisplayRegistry.DisplayContext display, string ownerToken, string? remoteOrigin = null, bool android = false)
    {
        RequireConfiguration();
        var member = display.Pairing.Member(ownerToken) ?? throw new SpotifyException(StatusCodes.Status403Forbidden, "Only the principal Remote can connect Spotify.");
        if (member.Role != "owner")
        {
            throw new SpotifyException(StatusCodes.Status403Forbidden, "Only the principal Remote can connect Spotify.");
        }
        // State and Verifier are each 43 characters, which fits the 32 to 128 length check in
        // CompleteAuthorizationAsync. The window is 300,000 ms, which is five minutes.
        var pending = new PendingAuthorization { State = Random(), Verifier = Random(), OwnerToken = ownerToken, OwnerId = member.Id, RedirectUri = _redirectUri!, Return = RemoteReturn(remoteOrigin, android), ExpiresAtMs = Now + 300_000 };
        lock (display.Spotify.Gate)
        {
            // Checked again under the gate because the pairing may have changed since the lookup
            // above.
            if (!OwnerCurrent(display, ownerToken, member.Id))
            {
                throw new SpotifyException(StatusCodes.Status401Unauthorized, "Pairing expired.");
            }
            // Bumping Generation makes any callback still in flight from an earlier attempt fail
            // its generation check.
            pending.Generation = display.Spotify.Generation += 1;
            display.Spotify.Pending = pending;
            display.Spotify.Failed = false;
        }
        // The PKCE S256 challenge is the base64url-encoded SHA-256 of the ASCII verifier. The
        // verifier itself is sent only in the token exchange.
        var challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(pending.Verifier)));
        return QueryHelpers.AddQueryString("https://accounts.spotify.com/authorize", new Dictionary<string, string>
        {
            ["client_id"] = _clientId!,
            ["response_type"] = "code",
            ["redirect_uri"] = pending.RedirectUri,
            ["scope"] = Scopes,
            ["state"] = pending.State,
            ["show_dialog"] = "true",
            ["code_challenge_method"] = "S256",
            ["code_challenge"] = challenge
        });
    }

    /// <summary>
    /// Compares the normalized absolute forms, so scheme, host, port and path must match the
    /// configured redirect. Returns false when the service is unconfigured or the input does not
    /// parse.
    /// </summary>
    public bool CallbackMatches(string actualUri) =>
        Configured && Uri.TryCreate(actualUri, UriKind.Absolute, out var actual) && actual.AbsoluteUri == new Uri(_redirectUri!).AbsoluteUri;

    public async Task<AuthorizationReturn> CompleteAuthorizationAsync(string state, string? code, bool denied, CancellationToken cancellation)
    {
        RequireConfiguration();
        // Rejects implausible lengths before scanning every display.
        if (state.Length is < 32 or > 128)
        {
            throw new SpotifyException(StatusCodes.Status400BadRequest, "Spotify authorization expired. Start again from the principal Remote.");
        }
        DisplayRegistry.DisplayContext? display = null;
        PendingAuthorization? pending = null;
        // Searches each known display for the pending state and removes it under that display's
        // gate before using it. A state can therefore complete at most once, and a replayed
        // callback finds nothing.
        foreach (var id in _registry.GetKnownDisplayIds())
        {
            var context = _registry.GetOrCreate(id);
            lock (context.Spotify.Gate)
            {
                if (context.Spotify.Pending is { } current && StateEquals(current.State, state))
                {
                    context.Spotify.Pending = null;
                    display = context;
                    pending = current;
                    break;
                }
            }
        }
        // A single message covers not found, expired, redirect changed and owner changed, so the
        // response does not reveal which check failed.
        if (display is null || pending is null || pending.ExpiresAtMs <= Now || pending.RedirectUri != _redirectUri || !OwnerCurrent(display, pending.OwnerToken, pending.OwnerId))
        {
            throw new SpotifyException(StatusCodes.Status400BadRequest, "Spotify authorization expired. Start again from the principal Remote.");
        }
        // The pending entry is already consumed, so a denial or a malformed code ends this attempt
        // and records the failure.
        if (denied || string.IsNullOrEmpty(code) || code.Length > 2048 || code.Any(char.IsControl))
        {
            MarkFailed(display, pending);
            throw new SpotifyException(StatusCodes.Status400BadRequest, "Spotify connection was not approved. You can try again from the principal Remote.");
        }
        TokenResponse result;
        try
        {
            result = await ExchangeAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = _clientId!,
                ["code"] = code,
                ["redirect_uri"] = pending.RedirectUri,
                ["code_verifier"] = pending.Verifier
            }, cancellation);
            // A refresh token is required because TokenAsync cannot renew without one.
            if (result.RefreshToken is null)
            {
                throw new SpotifyException(StatusCodes.Status502BadGateway, "Spotify did not supply a renewable session. Connect again.");
            }
            // The account is stored inside the state update, so the music reset and the new
            // credentials are applied in the same step.
            display.State.Update(current =>
            {
                lock (display.Spotify.Gate)
                {
                    // A non-null Pending means Authorize ran again during the exchange. That newer
                    // attempt wins.
                    if (!OwnerCurrent(display, pending.OwnerToken, pending.OwnerId) || display.Spotify.Pending is not null)
                    {
                        throw new SpotifyException(StatusCodes.Status401Unauthorized, "Pairing changed during Spotify authorization. Start again.");
                    }
                    // A generation mismatch means a later sign-in started, even if it has since
                    // been consumed or cleared.
                    if (display.Spotify.Generation != pending.Generation)
                    {
                        throw new SpotifyException(StatusCodes.Status401Unauthorized, "Spotify connection was cancelled. Start again.");
                    }
                    display.Spotify.Account = new Credentials { AccessToken = result.AccessToken, RefreshToken = result.RefreshToken!, OwnerToken = pending.OwnerToken, OwnerId = pending.OwnerId, ExpiresAtMs = result.ExpiresAtMs };
                    display.Spotify.Failed = false;
                    // If Spotify was the embedded player, music state is reset. Volume is kept and
                    // SeekRevision is incremented.
                    if (current.Music.Embedded is { Provider: "spotify" })
                    {
                        current.Music = new MusicState { Volume = current.Music.Volume, SeekRevision = current.Music.SeekRevision + 1 };
                    }
                }
                return current;
            });
        }
        catch (SpotifyException)
        {
            // Only SpotifyException marks a failure. A cancellation from the caller propagates
            // without changing Failed.
            MarkFailed(display, pending);
            throw;
        }
        return pending.Return;
    }

    /// <summary>
    /// Sets Failed only if this attempt is still the latest, meaning the same owner, the same
    /// generation and no newer pending sign-in. A stale callback therefore cannot flag a newer one.
    /// </summary>
    private static void MarkFailed(DisplayRegistry.DisplayContext display, PendingAuthorization pending)
    {
        lock (display.Spotify.Gate)
        {
            if (OwnerCurrent(display, pending.OwnerToken, pending.OwnerId) && display.Spotify.Generation == pending.Generation && display.Spotify.Pending is null)
            {
                display.Spotify.Failed = true;
            }
        }
    }

    /// <summary>
    /// RefreshGate lets only one renewal run per display. Waiting callers then find the refreshed
    /// expiry and return the cached token.
    /// </summary>
    public async Task<AccessTokenResult> TokenAsync(DisplayRegistry.DisplayContext display, CancellationToken cancellation)
    {
        RequireConfiguration();
        var session = display.Spotify;
        await session.RefreshGate.WaitAsync(cancellation);
        try
        {
            Credentials account;
            lock (session.Gate)
            {
                account = session.Account ?? throw new SpotifyException(StatusCodes.Status409Conflict, "Connect Spotify from the principal Remote first.");
                if (!AccountCurrent(display, account))
                {
                    // An account whose owner is gone is cleared, not just rejected.
                    session.Clear();
                    throw new SpotifyException(StatusCodes.Status401Unauthorized, "Spotify pairing expired.");
                }
                // Reuses the token while more than a minute remains. For example, an expiry at Now
                // + 90,000 is reused, while Now + 30,000 triggers a refresh.
                if (account.ExpiresAtMs > Now + 60_000)
                {
                    return new AccessTokenResult(account.AccessToken, account.ExpiresAtMs);
                }
            }
            // The network call runs outside Gate, so Account and TokenCurrent are not blocked.
            // Only RefreshGate is held.
            TokenResponse refreshed;
            try
            {
                refreshed = await ExchangeAsync(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = _clientId!,
                    ["refresh_token"] = account.RefreshToken
                }, cancellation);
            }
            catch (SpotifyException exception) when (exception.Status == StatusCodes.Status401Unauthorized)
            {
                lock (session.Gate)
                {
                    if (ReferenceEquals(session.Account, account))
                    {
                        session.Clear();
                    }
                }
                throw;
            }
            lock (session.Gate)
            {
                // During the await a new sign-in may have replaced the account or the owner may
                // have changed. The refreshed tokens are then discarded.
                if (!ReferenceEquals(session.Account, account) || !AccountCurrent(display, account))
                {
                    throw new SpotifyException(StatusCodes.Status401Unauthorized, "Spotify connection changed. Connect again.");
                }
                account.AccessToken = refreshed.AccessToken;
                // Spotify may omit a new refresh token, in which case the old one is kept.
                account.RefreshToken = refreshed.RefreshToken ?? account.RefreshToken;
                account.ExpiresAtMs = refreshed.ExpiresAtMs;
                return new AccessTokenResult(account.AccessToken, account.ExpiresAtMs);
            }
        }
        finally
        {
            session.RefreshGate.Release();
        }
    }

    /// <summary>
    /// Validates the device and builds the body before fetching a token. With transfer, playback
    /// moves to the device paused. With a null uri, playback resumes. A track is sent in uris, and
    /// an album or playlist as context_uri.
    /// </summary>
    public async Task PlayAsync(DisplayRegistry.DisplayContext display, string deviceId, string? uri, bool transfer, CancellationToken cancellation)
    {
        if (!Regex.IsMatch(deviceId, "^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant))
        {
            throw new SpotifyException(StatusCodes.Status400BadRequest, "Invalid Spotify playback device.");
        }
        object body;
        if (transfer)
        {
            body = new { device_ids = new[] { deviceId }, play = false };
        }
        else if (uri is null)
        {
            body = new { };
        }
        else
        {
            // Accepts only a track, album or playlist URI with a 22-character alphanumeric id.
            var match = Regex.Match(uri, "^spotify:(track|album|playlist):([A-Za-z0-9]{22})$", RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                throw new SpotifyException(StatusCodes.Status400BadRequest, "Choose a Spotify track, album or playlist.");
            }
            body = match.Groups[1].Value == "track" ? new { uris = new[] { uri } } : new { context_uri = uri };
        }
        var token = await TokenAsync(display, cancellation);
        Credentials account;
        lock (display.Spotify.Gate)
        {
            account = display.Spotify.Account ?? throw new SpotifyException(StatusCodes.Status401Unauthorized, "Spotify connection changed.");
            // The token may have been refreshed or the account replaced between TokenAsync and
            // this check.
            if (account.AccessToken != token.AccessToken || !AccountCurrent(display, account))
            {
                throw new SpotifyException(StatusCodes.Status401Unauthorized, "Spotify connection changed.");
            }
        }
        using var request = new HttpRequestMessage(HttpMethod.Put, transfer
            ? "https://api.spotify.com/v1/me/player"
            : "https://api.spotify.com/v1/me/player/play?device_id=" + Uri.EscapeDataString(deviceId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        request.Content = JsonContent.Create(body);
        try
        {
            // After the response arrives, the account is checked again. A disconnect during the
            // request yields 401 even if Spotify accepted the playback call.
            using var response = await _clients.CreateClient(HttpClientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            lock (display.Spotify.Gate)
            {
                if (!ReferenceEquals(display.Spotify.Account, account) || !AccountCurrent(display, account))
                {
                    throw new SpotifyException(StatusCodes.Status401Unauthorized, "Spotify connection changed during playback.");
                }
            }
            if (!response.IsSuccessStatusCode)
            {
                throw PlaybackError(response.StatusCode);
            }
        }
        catch (HttpRequestException)
        {
            throw new SpotifyException(StatusCodes.Status502BadGateway, "Spotify is unavailable. Try again shortly.");
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new SpotifyException(StatusCodes.Status504GatewayTimeout, "Spotify did not respond. Try again shortly.");
        }
    }

    /// <summary>
    /// Spotify's 404 means no player device was found, so it is reported as 409. Statuses not
    /// listed become 502.
    /// </summary>
    private static SpotifyException PlaybackError(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Forbidden => new SpotifyException(StatusCodes.Status403Forbidden, "Spotify rejected playback. Premium, app access and an eligible account are required."),
        HttpStatusCode.NotFound => new SpotifyException(StatusCodes.Status409Conflict, "Spotify could not find the Display player. Enable Spotify on the Display and try again."),
        HttpStatusCode.Unauthorized => new SpotifyException(StatusCodes.Status401Unauthorized, "Spotify authorization expired. Reconnect Spotify from the principal Remote."),
        HttpStatusCode.TooManyRequests => new SpotifyException(StatusCodes.Status429TooManyRequests, "Spotify is busy. Wait before trying again."),
        _ => new SpotifyException(StatusCodes.Status502BadGateway, "Spotify could not start playback. Try again shortly.")
    };

    /// <summary>
    /// ExpiresAtMs is absolute Unix milliseconds, not a duration.
    /// </summary>
    private sealed record TokenResponse(string AccessToken, string? RefreshToken, long ExpiresAtMs);

    /// <summary>
    /// Posts the form with client_id and no client secret. Status 400 or 401 becomes 401 so callers
    /// treat the session as rejected, and every other error status becomes 502.
    /// </summary>
    private async Task<TokenResponse> ExchangeAsync(Dictionary<string, string> form, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl)
        {
            Content = new FormUrlEncodedContent(form)
        };
        try
        {
            using var response = await _clients.CreateClient(HttpClientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (!response.IsSuccessStatusCode)
            {
                throw new SpotifyException(response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized ? StatusCodes.Status401Unauthorized : StatusCodes.Status502BadGateway,
                    "Spotify authorization failed. Connect again from the principal Remote.");
            }
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            // The buffer is one byte larger than the 32 KiB limit. Reading stops when it is full,
            // so a length of 32,769 flags an oversized body without reading the rest.
            var buffer = new byte[32 * 1024 + 1];
            var length = 0;
            while (length < buffer.Length)
            {
                var read = await input.ReadAsync(buffer.AsMemory(length), cancellation);
                if (read == 0)
                {
                    break;
                }
                length += read;
            }
            if (length > 32 * 1024)
            {
                throw new SpotifyException(StatusCodes.Status502BadGateway, "Spotify returned an invalid authorization response.");
            }
            using var json = JsonDocument.Parse(buffer.AsMemory(0, length));
            var root = json.RootElement;
            // Requires a valid access_token, a token_type of Bearer in any case, and an integer
            // expires_in from 1 to 86,400 seconds.
            if (!TryGetString(root, "access_token", out var access) || !TryGetString(root, "token_type", out var type) ||
                !string.Equals(type, "Bearer", StringComparison.OrdinalIgnoreCase) ||
                !root.TryGetProperty("expires_in", out var expires) || expires.ValueKind != JsonValueKind.Number || !expires.TryGetInt32(out var seconds) ||
                seconds is < 1 or > 86400)
            {
                throw new SpotifyException(StatusCodes.Status502BadGateway, "Spotify returned an invalid authorization response.");
            }
            string? refresh = null;
            // refresh_token is optional, but if it is present it must pass the same string checks.
            if (root.TryGetProperty("refresh_token", out _) && !TryGetString(root, "refresh_token", out refresh))
            {
                throw new SpotifyException(StatusCodes.Status502BadGateway, "Spotify returned an invalid authorization response.");
            }
            // For example, expires_in 3600 gives Now + 3,600,000 ms.
            return new TokenResponse(access!, refresh, Now + seconds * 1000L);
        }
        catch (JsonException)
        {
            throw new SpotifyException(StatusCodes.Status502BadGateway, "Spotify returned an invalid authorization response.");
        }
        catch (HttpRequestException)
        {
            throw new SpotifyException(StatusCodes.Status502BadGateway, "Spotify is unavailable. Try again shortly.");
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new SpotifyException(StatusCodes.Status504GatewayTimeout, "Spotify did not respond. Try again shortly.");
        }
    }

    /// <summary>
    /// Requires an object root and a string property of 1 to 8192 characters with no control
    /// characters. value can be set even when the result is false.
    /// </summary>
    private static bool TryGetString(JsonElement root, string name, out string? value)
    {
        value = null;
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String &&
            (value = element.GetString()) is { Length: > 0 and <= 8192 } && !value.Any(char.IsControl);
    }

    /// <summary>
    /// 32 random bytes, base64url-encoded without padding, which gives 43 characters.
    /// </summary>
    private static string Random() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// A fixed-time comparison, so timing does not depend on how many leading bytes match. Inputs
    /// of different lengths return false.
    /// </summary>
    private static bool StateEquals(string first, string second) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(first), Encoding.ASCII.GetBytes(second));
}
