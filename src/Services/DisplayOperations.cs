/*
 * Tracks at most one operation per DisplayState, which asks a screen to show a photo or art item.
 * An operation starts in a pending phase and moves to displayed, failed, timeout or superseded.
 * Publish starts the loading phase and stamps the publish time. Reconcile expires or supersedes
 * pending operations, and Apply folds in progress reports that a paired display posts to the
 * endpoint mapped below. Reports change state only inside State.Update, after the authentication,
 * IP, plan and body checks.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

public static class DisplayOperations
{
    /// <summary>
    /// Body of a display report: DownloadProgress must lie in 0–1 and ElapsedMs in 0–300000, or
    /// Apply rejects the report.
    /// </summary>
    public sealed record Report(
        string TargetId,
        int Version,
        string Phase,
        double? DownloadProgress = null,
        double? ElapsedMs = null);

    /// <summary>
    /// Accepts 16 to 80 characters of ASCII letters, digits, '-' or '_', so "abc" fails on length.
    /// </summary>
    public static bool ValidId(string? id) =>
        id is { Length: >= 16 and <= 80 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Only these phases can still be advanced by Apply, failed by Fail or expired by Reconcile.
    /// </summary>
    public static bool Pending(DisplayOperationDto operation) =>
        operation.Phase is "accepted" or "loading" or "preview";

    /// <summary>
    /// Fingerprint of what is shown: mode, current image stream and version, first art item id and
    /// active art index. Reconcile compares it with PreviousVisual before publish.
    /// </summary>
    public static string VisualKey(DisplayState state) =>
        $"{state.Mode}|{state.Current.ImageStreamId}|{state.Current.ImageVersion}|{state.Art?.Items.FirstOrDefault()?.Id}|{state.Art?.ActiveIndex}";

    /// <summary>
    /// Returns false once pairing ends or the access revision changes. Without an enabled wall, the
    /// target must be the item at IndexAt(now). With an enabled art or photos wall, any listed item
    /// counts. Photos otherwise need media mode, and outside a slideshow gallery the current image
    /// stream and version must match.
    /// </summary>
    public static bool Active(DisplayState state, DisplayOperationDto operation, long now)
    {
        if (!state.Pair.Paired || state.Pair.AccessRevision != operation.PairRevision) return false;
        if (operation.Kind == "art" && state.Mode == "art" && state.Art is { Items.Count: > 0 } art)
        {
            if (!state.GalleryWalls.TryGetValue("art", out var wall) || !wall.Enabled)
                return art.Items[art.IndexAt(now)].Id == operation.TargetId;
            return art.Items.Any(work => work.Id == operation.TargetId);
        }
        if (operation.Kind != "photo" || state.Mode != "media") return false;
        if (state.Gallery is { Items.Count: > 0 } gallery && gallery.View == "slideshow")
        {
            if (state.GalleryWalls.TryGetValue("photos", out var wall) && wall.Enabled)
                return gallery.Items.Any(item => item.StreamId == operation.TargetId && item.Version == operation.Version);
            var visible = gallery.Items[gallery.IndexAt(now)];
            return visible.StreamId == operation.TargetId && visible.Version == operation.Version;
        }
        return state.Current.ImageStreamId == operation.TargetId && state.Current.ImageVersion == operation.Version;
    }

    public static void Reconcile(DisplayState state, long now)
    {
        var operation = state.DisplayOperation;
        if (operation is null) return;
        // A pairing change discards the operation entirely instead of marking a phase.
        if (!state.Pair.Paired || state.Pair.AccessRevision != operation.PairRevision)
        {
            state.DisplayOperation = null;
            return;
        }
        if (!Pending(operation)) return;
        // A pending operation times out 90 s after its request. For example, requested at 1000 and
        // checked at 91001 gives 90001 > 90000, so it times out.
        if (now - operation.RequestedAtMs > 90_000)
        { operation.Phase = "timeout"; operation.Error = "confirmation-timeout"; return; }
        // Before publish, the operation is superseded when the visual key differs from
        // PreviousVisual, and a null PreviousVisual never supersedes. After publish, it is
        // superseded when it is no longer Active.
        var superseded = operation.PublishedAtMs is null
            ? operation.PreviousVisual is { } previous && previous != VisualKey(state)
            : !Active(state, operation, now);
        if (superseded) { operation.Phase = "superseded"; operation.Error = "selection-changed"; }
    }

    /// <summary>
    /// Uses the wall clock rather than a caller-supplied time and replaces any operation already in
    /// the state.
    /// </summary>
    public static void Publish(DisplayState state, DisplayOperationDto operation, long apiMs = 0)
    {
        operation.Phase = "loading";
        operation.Progress = 0.2;
        operation.PublishedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        operation.ApiDurationMs = apiMs;
        state.DisplayOperation = operation;
    }

    public static void Fail(DisplayState state, string id, string reason)
    {
        var operation = state.DisplayOperation;
        // Only a still-pending operation with the same id can be failed.
        if (operation is not null && operation.Id == id && Pending(operation))
        {
            operation.Phase = "failed";
            operation.Error = reason;
        }
    }

    public static bool Apply(DisplayState state, string id, Report report, long now)
    {
        // Reconciling first means a timed-out or superseded operation rejects the report.
        Reconcile(state, now);
        var operation = state.DisplayOperation;
        if (operation is null || operation.Id != id || !Pending(operation) ||
            operation.PublishedAtMs is null || operation.TargetId != report.TargetId ||
            operation.Version != report.Version || !Active(state, operation, now))
            return false;
        // An invalid phase or an out-of-range or non-finite number rejects the whole report with
        // no change.
        if (report.Phase is not ("loading" or "preview" or "displayed" or "failed") ||
            (report.DownloadProgress is { } downloadProgress &&
             (!double.IsFinite(downloadProgress) || downloadProgress is < 0 or > 1)) ||
            (report.ElapsedMs is { } elapsedMs &&
             (!double.IsFinite(elapsedMs) || elapsedMs is < 0 or > 300_000)))
            return false;
        if (report.Phase == "failed")
        {
            operation.Phase = "failed";
            operation.Error = "image-load-failed";
            return true;
        }
        if (report.Phase == "displayed")
        {
            operation.Phase = "displayed";
            operation.Progress = 1;
            operation.DisplayedAtMs = now;
        }
        else
        {
            if (report.Phase == "preview") operation.Phase = "preview";
            // Progress never decreases. Download progress p maps to 0.25 + 0.6p, so 0.5 gives
            // 0.55. Without p, preview gives 0.55 and loading gives 0.25, each compared with the
            // stored value (0.2 after Publish).
            operation.Progress = Math.Max(operation.Progress,
                report.DownloadProgress is { } progress ? .25 + .6 * progress :
                report.Phase == "preview" ? .55 : .25);
        }
        // Overwritten on every accepted report, even when the report omits it.
        operation.DisplayElapsedMs = report.ElapsedMs;
        return true;
    }

    public static void MapDisplayOperations(this WebApplication app, string accessMode)
    {
        app.MapPost("/api/display/operations/{id}", async (
            HttpContext ctx,
            string id,
            DisplayRegistry registry,
            ScreenPlanStore plans) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            if (!DisplayDiscovery.TryAuthenticateDisplay(ctx, registry, out var display) ||
                !display.Pairing.IsPaired())
                return Error(401, "Paired Display authentication required");
            // EnforceTokenIp yields a ready response when the caller's IP is refused.
            if (RemoteAuthorization.EnforceTokenIp(
                    accessMode, display, RemoteAuthorization.GetClientIpKey(ctx)) is {} forbidden)
                return forbidden;
            if (!plans.Allows(display.DisplayId))
                return Error(402, "This screen's slot is inactive");
            if (!ValidId(id)) return Error(400, "Invalid operation ID");
            if (!ctx.Request.HasJsonContentType())
                return Error(415, "Display reports must use JSON");
            // Declared lengths over 4096 are refused up front. The server limit then caps bodies
            // without a length, and exceeding it surfaces as BadHttpRequestException with its own
            // status.
            if (ctx.Request.ContentLength is > 4096)
                return Error(413, "Display report is too large");
            if (ctx.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
                limit.MaxRequestBodySize = 4096;
            Report? report;
            try { report = await ctx.Request.ReadFromJsonAsync<Report>(ctx.RequestAborted); }
            catch (JsonException) { return Error(400, "Invalid display report"); }
            catch (BadHttpRequestException ex) { return Error(ex.StatusCode, "Invalid display report"); }
            if (report is null) return Error(400, "Display report required");
            var applied = false;
            // Pairing is checked again inside the update because it may have changed since
            // authentication. The flag carries Apply's result out of the lambda.
            display.State.Update(state =>
            {
                if (display.Pairing.IsPaired() &&
                    state.DisplayOperation?.PairRevision == display.Pairing.AccessRevision)
                    applied = Apply(state, id, report, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                return state;
            });
            // Every rejection inside the update, whatever its cause, is answered with 409.
            return applied ? Results.Json(new { ok = true }) :
                Error(409, "This operation is no longer active");
        });
    }

    static IResult Error(int status, string error) =>
        Results.Json(new { ok = false, error }, statusCode: status);
}
