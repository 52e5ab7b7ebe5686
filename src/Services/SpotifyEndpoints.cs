/*
 * Registers the HTTP endpoints that let a paired Remote link, inspect or unlink a Spotify account
 * for its Display, that receive the Spotify authorization callback, and that let the Display fetch
 * access tokens and start or transfer playback. Remote-facing routes authenticate by pairing token
 * through Remote, and Display-facing routes authenticate by an id and secret header pair through
 * Display. Both paths apply the same access-mode IP check. Every handler first calls NoStore, and
 * the JSON replies share the envelope built by Ok and Error. Handlers that await Spotify on the
 * Display's behalf check StillDisplay again afterwards, so a Display that was unpaired or re-keyed
 * mid-call gets 401 instead of the result.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Builder;

namespace LansaZa.Api.Services;
using LansaZa.Api.Models;

public static class SpotifyEndpoints
{
    public static void MapLansaZaSpotify(this WebApplication app)
    {
        // The mode is read once when the routes are mapped, so handlers never see later
        // configuration changes; an absent value means "router", and trimming plus lower-casing
        // makes " Router " equal "router".
        var mode = (app.Configuration["LANSAZA_ACCESS_MODE"] ?? "router").Trim().ToLowerInvariant();
        app.MapGet("/api/music/spotify/account", (HttpContext context, DisplayRegistry registry, SpotifyAccounts spotify) =>
        {
            NoStore(context);
            // Reading the account needs any paired Remote, not only the owner, so owner is false
            // here.
            var remote = Remote(context, registry, mode, false);
            return remote.Failure ?? Ok(spotify.Account(remote.Display!));
        });
        app.MapPost("/api/music/spotify/authorize", (HttpContext context, DisplayRegistry registry, SpotifyAccounts spotify) =>
        {
            NoStore(context);
            var remote = Remote(context, registry, mode, true);
            if (remote.Failure is not null) return remote.Failure;
            var platform = context.Request.Headers["X-LansaZa-Remote-Platform"].ToString();
            // Only an empty value, "web" or "android" is accepted, and anything else is rejected
            // before Spotify is involved.
            if (platform is not ("" or "web" or "android")) return Error(400, "Unsupported Spotify return platform.");
            // The custom origin header takes precedence over the standard Origin header.
            var origin = context.Request.Headers["X-LansaZa-Remote-Origin"].FirstOrDefault() ?? context.Request.Headers.Origin.FirstOrDefault();
            // The or-patterns bind inside is, so this reads platform == "" && (origin is one of
            // the three localhost forms); only then is the origin dropped and null passed on.
            if (platform == "" && origin is "http://localhost" or "https://localhost" or "capacitor://localhost") origin = null;
            try { return Ok(new { url = spotify.Authorize(remote.Display!, remote.Token!, origin, platform == "android") }); }
            catch (SpotifyAccounts.SpotifyException ex) { return Error(ex.Status, ex.Message); }
        });
        app.MapPost("/api/music/spotify/disconnect", (HttpContext context, DisplayRegistry registry, SpotifyAccounts spotify) =>
        {
            NoStore(context);
            var remote = Remote(context, registry, mode, true);
            if (remote.Failure is not null) return remote.Failure;
            var expired = false;
            remote.Display!.State.Update(state =>
            {
                // Ownership is checked again inside Update because the earlier check in Remote ran
                // outside it; a Remote that is no longer owner leaves state unchanged and gets
                // 401.
                if (!remote.Display.Pairing.IsOwner(remote.Token!)) { expired = true; return state; }
                remote.Display.Spotify.Clear();
                // Music state is reset only when the embedded provider is Spotify; volume is kept
                // and SeekRevision is bumped by one, for example from 7 to 8.
                if (state.Music.Embedded?.Provider == "spotify") state.Music = new MusicState { Volume = state.Music.Volume, SeekRevision = state.Music.SeekRevision + 1 };
                return state;
            });
            return expired ? Error(401, "Pairing expired.") : Ok(spotify.Account(remote.Display));
        });
        app.MapGet("/api/music/spotify/callback", async (HttpContext context, SpotifyAccounts spotify) =>
        {
            NoStore(context);
            // This policy allows no loads, framing, base changes or form posts; the reply pages
            // rely only on inline markup and links.
            context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
            // The rebuilt URI has no query string, so it can be compared with the configured
            // redirect URI.
            var callbackUri = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{context.Request.Path}";
            if (!spotify.CallbackMatches(callbackUri)) return Callback("Spotify callback does not match this server's configured redirect URI.", 400);
            // Exactly one state value is required, while code and error may be missing but never
            // repeated.
            if (context.Request.Query["state"].Count != 1 || context.Request.Query["code"].Count > 1 || context.Request.Query["error"].Count > 1)
                return Callback("Spotify authorization is invalid. Start again from the principal Remote.", 400);
            try
            {
                // Only the presence of an error parameter is forwarded, not its value.
                var result = await spotify.CompleteAuthorizationAsync(context.Request.Query["state"].ToString(), context.Request.Query["code"].FirstOrDefault(), context.Request.Query.ContainsKey("error"), context.RequestAborted);
                // Web returns get a temporary (302) redirect.
                if (!result.Android) return Results.Redirect(result.WebUrl, permanent: false);
                // Both URLs go into HTML attributes, so they are encoded; the meta refresh tries
                // the intent at once and the links act as fallbacks.
                var intent = WebUtility.HtmlEncode(result.AndroidIntent);
                var web = WebUtility.HtmlEncode(result.WebUrl);
                return Results.Content($$"""
                    <!doctype html><html lang="en"><meta charset="utf-8"><meta name="viewport" content="width=device-width"><meta http-equiv="refresh" content="0;url={{intent}}"><title>Returning to LansaZa</title><body><h1>Spotify connected</h1><p>Returning to your Remote…</p><p><a href="{{intent}}">Return to Android Remote</a></p><p>If your browser blocks opening the app, tap the button above or <a href="{{web}}">open the Web Remote</a>.</p></body></html>
                    """, "text/html; charset=utf-8");
            }
            catch (SpotifyAccounts.SpotifyException ex) { return Callback(ex.Message, ex.Status); }
        });
        app.MapPost("/api/music/spotify/token", async (HttpContext context, DisplayRegistry registry, SpotifyAccounts spotify) =>
        {
            NoStore(context);
            var auth = Display(context, registry, mode);
            if (auth.Failure is not null) return auth.Failure;
            // Tokens leave only over HTTPS, or when both the client address and the Host header
            // are loopback.
            if (!SecureTokenTransport(context))
                return Error(403, "Spotify on the Display requires HTTPS, or a local PC loopback address. A plain HTTP LAN connection cannot receive Spotify credentials.");
            try
            {
                var result = await spotify.TokenAsync(auth.Display!, context.RequestAborted);
                // The token is returned only if the Display is still paired with the same secret
                // and TokenCurrent accepts the result; otherwise the reply is 401.
                return StillDisplay(auth.Display!, auth.Secret!) && spotify.TokenCurrent(auth.Display!, result) ? Ok(result) : Error(401, "Display or Spotify authorization expired.");
            }
            catch (SpotifyAccounts.SpotifyException ex) { return Error(ex.Status, ex.Message); }
        });
        app.MapPost("/api/music/spotify/play", (HttpContext context, DisplayRegistry registry, SpotifyAccounts spotify) =>
            Playback(context, registry, spotify, mode, false));
        app.MapPost("/api/music/spotify/transfer", (HttpContext context, DisplayRegistry registry, SpotifyAccounts spotify) =>
            Playback(context, registry, spotify, mode, true));
    }

    /// <summary>
    /// DeviceId is required and Uri is optional; both are limited to 128 characters in Playback.
    /// </summary>
    private sealed record PlaybackRequest(string DeviceId, string? Uri = null);

    /// <summary>
    /// Shared by the play and transfer routes, which differ only in the transfer flag passed to
    /// PlayAsync.
    /// </summary>
    private static async Task<IResult> Playback(HttpContext context, DisplayRegistry registry, SpotifyAccounts spotify, string mode, bool transfer)
    {
        NoStore(context);
        var auth = Display(context, registry, mode);
        if (auth.Failure is not null) return auth.Failure;
        // The declared length is checked here, but a chunked body declares none, so the body-size
        // feature below also caps the read at 4096 bytes.
        if (!context.Request.HasJsonContentType() || context.Request.ContentLength > 4096)
            return Error(400, "Invalid Spotify playback request.");
        var bodySize = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The limit can be set only while the feature is still writable.
        if (bodySize is { IsReadOnly: false }) bodySize.MaxRequestBodySize = 4096;
        PlaybackRequest? request;
        try { request = await context.Request.ReadFromJsonAsync<PlaybackRequest>(context.RequestAborted); }
        catch (JsonException) { return Error(400, "Invalid Spotify playback request."); }
        catch (BadHttpRequestException) { return Error(400, "Invalid Spotify playback request."); }
        // A JSON body of null yields a null request, which this check rejects along with oversize
        // fields.
        if (request?.DeviceId is null || request.DeviceId.Length > 128 || request.Uri?.Length > 128)
            return Error(400, "Invalid Spotify playback request.");
        // Checked before the Spotify call so that a Display revoked while the body was being read
        // does not reach it.
        if (!StillDisplay(auth.Display!, auth.Secret!)) return Error(401, "Display authorization expired.");
        try
        {
            await spotify.PlayAsync(auth.Display!, request.DeviceId, request.Uri, transfer, context.RequestAborted);
            // Checked again because pairing may have ended while PlayAsync was awaited.
            if (!StillDisplay(auth.Display!, auth.Secret!)) return Error(401, "Display authorization expired.");
            return Ok(new { });
        }
        catch (SpotifyAccounts.SpotifyException ex) { return Error(ex.Status, ex.Message); }
    }

    /// <summary>
    /// Returns either a failure result or the display and token; owner additionally requires the
    /// principal Remote.
    /// </summary>
    private static (DisplayRegistry.DisplayContext? Display, string? Token, IResult? Failure) Remote(HttpContext context, DisplayRegistry registry, string mode, bool owner)
    {
        var token = RemoteAuthorization.GetToken(context);
        // A missing or unknown token is treated as not paired.
        if (string.IsNullOrEmpty(token) || !registry.TryGetByToken(token, out _, out var display)) return (null, null, Error(401, "Pair with a Display first."));
        var ipFailure = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), token);
        if (ipFailure is not null) return (null, null, ipFailure);
        if (owner && !display.Pairing.IsOwner(token)) return (null, null, Error(403, "Only the principal Remote can connect or disconnect Spotify."));
        return (display, token, null);
    }

    private static (DisplayRegistry.DisplayContext? Display, string? Secret, IResult? Failure) Display(HttpContext context, DisplayRegistry registry, string mode)
    {
        var id = context.Request.Headers["X-LansaZa-DisplayId"].ToString().Trim();
        var secret = context.Request.Headers["X-LansaZa-DisplaySecret"].ToString().Trim();
        // Both header spellings are accepted, with the spelling without a hyphen tried first.
        if (string.IsNullOrEmpty(secret)) secret = context.Request.Headers["X-LansaZa-Display-Secret"].ToString().Trim();
        // The id must already be a known display id before GetOrCreate is called with it.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret) || !registry.GetKnownDisplayIds().Contains(id))
            return (null, null, Error(401, "Display authorization required."));
        var display = registry.GetOrCreate(id);
        if (!StillDisplay(display, secret)) return (null, null, Error(401, "Display authorization expired."));
        // A null token is passed because Display callers authenticate by secret, not by pairing
        // token.
        var ipFailure = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), null);
        return ipFailure is null ? (display, secret, null) : (null, null, ipFailure);
    }

    /// <summary>
    /// Both a matching secret and a live pairing are needed; either alone fails.
    /// </summary>
    private static bool StillDisplay(DisplayRegistry.DisplayContext display, string secret) =>
        display.SecretEquals(secret) && display.Pairing.IsPaired();

    private static bool SecureTokenTransport(HttpContext context)
    {
        if (context.Request.IsHttps) return true;
        var client = RemoteAuthorization.GetClientIpKey(context);
        // Brackets are stripped so an IPv6 host such as [::1] parses; a name like "localhost" does
        // not parse and so does not count as loopback.
        var host = context.Request.Host.Host.Trim('[', ']');
        return client != null && IPAddress.IsLoopback(client) && IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);
    }

    private static void NoStore(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
    }

    /// <summary>
    /// The message is HTML-encoded before insertion; status defaults to 200.
    /// </summary>
    private static IResult Callback(string message, int status = 200) =>
        Results.Content($$"""
            <!doctype html><html lang="en"><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>LansaZa Spotify</title><body><h1>LansaZa Spotify</h1><p>{{WebUtility.HtmlEncode(message)}}</p><p><a href="https://remote.example/#spotify=return">Return to Remote</a></p></body></html>
            """, "text/html; charset=utf-8", statusCode: status);

    /// <summary>
    /// Successful replies wrap the payload as success true plus data.
    /// </summary>
    private static IResult Ok(object data) => Results.Json(new { success = true, data });
    /// <summary>
    /// Failures carry success false and a message with the given HTTP status.
    /// </summary>
    private static IResult Error(int status, string message) => Results.Json(new { success = false, message }, statusCode: status);
}
