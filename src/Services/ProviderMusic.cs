/*
 * Handles Spotify music that the display plays in its embedded player. HandleCommand checks a
 * music.provider.* command sent with a pairing token and applies it inside one
 * display.State.Update. Expiry or a conflict becomes an error only after the update returns. The
 * status endpoint takes the display's own reports on that player. It applies a report only while
 * the embedded entry the report names by id is still the current one.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

/// <summary>
/// Music played by the Display's embedded provider player (Spotify links), driven by
/// music.provider.* commands and the Display's status reports.
/// </summary>
public static class ProviderMusic
{
    /// <summary>
    /// Accepts an open.spotify.com address or a spotify: URI for a track, album or playlist whose
    /// id is 22 letters or digits, with an optional query or fragment. For example, spotify:album:
    /// followed by such an id gives kind album.
    /// </summary>
    private static readonly Regex SpotifyLink = new("^(?:https://open\\.spotify\\.com/|spotify:)(track|album|playlist)[/:]([A-Za-z0-9]{22})(?:[?#].*)?$");

    public static IResult? HandleCommand(HttpContext ctx, DisplayRegistry.DisplayContext display, string token, string type, JsonElement payload)
    {
        if (type is not ("music.provider.open" or "music.provider.play" or "music.provider.pause" or "music.provider.stop")) return null;
        EmbeddedMusic? opened = null;
        if (type == "music.provider.open")
        {
            var link = payload.ValueKind == JsonValueKind.Object ? Program.FindStringProperty(payload, "url")?.Trim() : null;
            var match = SpotifyLink.Match(link ?? "");
            if (!match.Success) return Program.Error(400, "Paste a Spotify track, album or playlist link");
            // Url is rebuilt from the two groups, so a pasted ?si= query and the spotify: form
            // both end up as the same open.spotify.com address.
            opened = new EmbeddedMusic
            {
                Provider = "spotify", Kind = match.Groups[1].Value, EntityId = match.Groups[2].Value,
                Url = $"https://open.spotify.com/{match.Groups[1].Value}/{match.Groups[2].Value}",
                Title = Program.FindStringProperty(payload, "title")?.Trim()
            };
        }
        string? failure = null;
        var expired = false;
        display.State.Update(state =>
        {
            if (!display.Pairing.TokenEquals(token)) { expired = true; return state; }
            var now = Program.NowMs();
            if (type is "music.provider.play" or "music.provider.pause")
            {
                if (state.Music.Embedded is not { } embedded) { failure = "Open provider music first"; return state; }
                embedded.Intent = type == "music.provider.play" ? "play" : "pause";
                // The revision rises on every play or pause, even one that repeats the current
                // intent, so two pauses in a row count as two commands.
                embedded.CommandRevision++;
            }
            else
            {
                // Opening replaces and stopping ends the local track and live audio. Both keep the
                // volume and advance SeekRevision.
                display.MusicFiles.ClearAll();
                display.LiveAudio.Stop();
                // For stop, opened is still null, so Embedded is cleared. MusicState fields not
                // copied here take whatever a new MusicState holds.
                state.Music = new MusicState { Embedded = opened, Volume = state.Music.Volume, UpdatedAtMs = now, SeekRevision = state.Music.SeekRevision + 1 };
            }
            state.LastCommand = new LastCommand { Type = type, AtMs = now };
            state.LastUpdatedAt = state.UpdatedAtMs = now;
            return state;
        });
        if (expired) return Program.Error(401, "Pairing expired");
        if (failure is not null) return Program.Error(409, failure);
        return Program.Data(new { type, ts = Program.NowMs(), state = display.State.Get(), serverNowMs = Program.NowMs() });
    }

    public static void MapLansaZaProviderMusic(this WebApplication app)
    {
        var mode = (app.Configuration["LANSAZA_ACCESS_MODE"] ?? "router").Trim().ToLowerInvariant();
        app.MapPost("/api/music/provider/{id}/status", async (HttpContext context, string id, DisplayRegistry registry) =>
        {
            var auth = LiveAudioEndpoints.Display(context, registry, mode);
            if (auth.Response is not null) return auth.Response;
            ProviderStatus? report;
            try { report = await context.Request.ReadFromJsonAsync<ProviderStatus>(context.RequestAborted); }
            catch (JsonException) { return Program.Error(400, "Invalid provider status"); }
            // A null body, a missing status or any value outside these five is refused with 400.
            if (report?.Status is not ("loading" or "ready" or "playing" or "paused" or "error")) return Program.Error(400, "Unknown provider status");
            var applied = false;
            auth.Display!.State.Update(state =>
            {
                if (state.Music.Embedded is not { } embedded || embedded.Id != id) return state;
                embedded.Status = report.Status;
                // An error text is kept only with the error status, and any later report clears
                // it.
                embedded.Error = report.Status == "error" ? report.Error : null;
                state.Music.Playing = report.Status == "playing";
                state.Music.UpdatedAtMs = state.LastUpdatedAt = state.UpdatedAtMs = Program.NowMs();
                applied = true;
                return state;
            });
            return applied ? Program.Data(auth.Display.State.Get().Music) : Program.Error(409, "Provider music was replaced");
        });
    }

    private sealed record ProviderStatus(string? Status, string? Error);
}
