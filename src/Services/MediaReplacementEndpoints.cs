/*
 * Registers a GET and a POST on one route that let a paired remote check whether a display photo
 * is its own and then swap that photo's bytes in place. Both handlers resolve the display from the
 * caller's token, apply the access-mode token/IP check and look up the stream. The POST also holds
 * an upload slot, matches the submitted version against the stored one, stores an optional
 * preview, calls ReplaceAsync, and then patches the shared display state so the current view and
 * gallery items show the new version. A preview stored before a failed replace is removed in the
 * finally block.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Primitives;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

/// <summary>Pairing-key replacement of the caller's own display photo in place.</summary>
public static class MediaReplacementEndpoints
{
    /// <summary>
    /// Every failure path of both handlers returns this JSON shape, with ok set to false, under the
    /// given status code.
    /// </summary>
    private static IResult Error(int status, string message) =>
        Results.Json(new { ok = false, error = message }, statusCode: status);

    public static WebApplication MapMediaReplacementEndpoints(
        this WebApplication app, string accessMode)
    {
        app.MapGet("/api/media/{streamId}/replace", (
            HttpContext ctx, string streamId,
            DisplayRegistry registry) =>
        {
            // Answers depend on the caller's token and the photo's current version, so caching is
            // disabled.
            ctx.Response.Headers.CacheControl = "no-store";
            // A missing token is passed on as an empty string so the registry lookup receives a
            // non-null value.
            var token = RemoteAuthorization.GetToken(ctx) ?? "";
            if (!registry.TryGetByToken(token, out _, out var display))
                return Error(401, "Pair with a Display first");
            var admission = RemoteAuthorization.EnforceTokenIp(
                accessMode, display, RemoteAuthorization.GetClientIpKey(ctx), token);
            // A non-null admission is an already-built rejection and is returned unchanged.
            if (admission is not null) return admission;
            if (!display.Images.TryGet(streamId, out var media))
                return Error(404, "Photo not found");
            // A null member only makes ownPhoto false here, whereas the POST handler answers 401
            // in the same case.
            var member = display.Pairing.Member(token);
            // The version is returned so the client can send it back in the POST form, where it
            // must still match.
            return Results.Json(new
            {
                ok = true,
                data = new
                {
                    ownPhoto = member is not null && media.UploadedByRemoteId == member.Id &&
                               media.ContentType.StartsWith("image/"),
                    version = media.Version
                }
            });
        });

        app.MapPost("/api/media/{streamId}/replace", async (
            HttpContext ctx, string streamId,
            DisplayRegistry registry, GalleryService gallery) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var token = RemoteAuthorization.GetToken(ctx) ?? "";
            if (!registry.TryGetByToken(token, out _, out var display))
                return Error(401, "Pair with a Display first");
            var admission = RemoteAuthorization.EnforceTokenIp(
                accessMode, display, RemoteAuthorization.GetClientIpKey(ctx), token);
            if (admission is not null) return admission;
            var member = display.Pairing.Member(token);
            // The display was found by token, but the pairing may no longer resolve to a member.
            if (member is null) return Error(401, "Pairing expired");
            if (!display.Images.TryGet(streamId, out var existing))
                return Error(404, "Photo not found");
            // Ownership is checked before the content type, so a foreign non-image gets 403, not
            // 400.
            if (existing.UploadedByRemoteId != member.Id)
                return Error(403, "You can only replace your own photos");
            if (!existing.ContentType.StartsWith("image/")) return Error(400, "Select a photo to replace");
            if (!ctx.Request.HasFormContentType) return Error(400, "Choose one replacement photo");
            // The using block disposes the admission on every exit path below, releasing the
            // upload slot.
            if (!display.Images.TryBeginUpload(out var uploadAdmission))
                return Error(429, "Wait for the current transfers, then try again");
            using (uploadAdmission)
            {
                // These two locals drive the finally cleanup: a stored preview is removed unless
                // the replace committed.
                string? thumbnailId = null;
                var committed = false;
                try
                {
                    var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
                    var file = form.Files.GetFile("file");
                    // GetFile returns only the first part named "file", so the count rejects
                    // requests carrying two.
                    if (file is null || form.Files.Count(f => f.Name == "file") != 1)
                        return Error(400, "Choose exactly one replacement photo");
                    if (file.Length > MediaFileStore.MaxFileBytes)
                        return Error(413, "Photo exceeds 256 MB");
                    // Optimistic concurrency: if the client read version 3 and another replace
                    // made it 4, the form's 3 fails and returns 409. The same number is also
                    // passed to ReplaceAsync.
                    if (!int.TryParse(form["version"], out var expectedVersion) ||
                        expectedVersion != existing.Version)
                        return Error(409, "This photo changed. Select it again and retry.");
                    var thumb = form.Files.GetFile("thumbnail");
                    // 2_097_152 bytes is 2 × 1024 × 1024.
                    if (thumb is not null && thumb.Length > 2_097_152L)
                        return Error(413, "Photo preview exceeds 2 MB");
                    // A preview that fits the 2 MB limit but not the store's free space is skipped
                    // instead of rejected.
                    if (thumb is not null && thumb.Length <= display.Images.AvailableBytes)
                    {
                        await using var preview = thumb.OpenReadStream();
                        // The callback re-checks the token while the stream is written.
                        thumbnailId = await display.Images.PutAsync(preview, thumb.ContentType, "preview.jpg",
                            ctx.RequestAborted, false, () => display.Pairing.TokenEquals(token),
                            true);
                        // The uploader is recorded on the preview only after ValidateThumbnail
                        // returns.
                        display.Images.ValidateThumbnail(thumbnailId);
                        display.Images.SetUploader(thumbnailId, member.Id);
                    }

                    // A failed parse leaves the value 0, which the range check below keeps at
                    // zero.
                    int.TryParse(form["width"], out var w);
                    int.TryParse(form["height"], out var h);
                    // Out-of-range sizes clear both values. For example, 12000 × 9000 has each
                    // side within range, but the area of 108,000,000 exceeds 100,000,000, so both
                    // become 0.
                    if (w < 1 || h < 1 || w > 20000 || h > 20000 || (long)w * h > 100_000_000) w = h = 0;
                    await using var source = file.OpenReadStream();
                    var replacement = await display.Images.ReplaceAsync(streamId, source, file.FileName,
                        w, h, thumbnailId, ctx.RequestAborted,
                        () => display.Pairing.TokenEquals(token), expectedVersion, true);
                    // Set only after ReplaceAsync returns, so the finally block keeps the preview
                    // now attached to the replacement.
                    committed = true;
                    display.State.Update(state =>
                    {
                        // The state is left untouched if the pairing ended or another replace
                        // already changed the version, so an older result cannot overwrite a newer
                        // one.
                        if (!display.Pairing.TokenEquals(token) ||
                            !display.Images.TryGet(streamId, out var current) ||
                            current.Version != replacement.Version) return state;
                        if (state.Current.ImageStreamId == streamId)
                            state.Current = new DisplayCurrent(streamId, replacement.Filename,
                                replacement.Version, replacement.ContentType);
                        if (state.Gallery is { } g)
                            foreach (var item in g.Items.Where(item => item.StreamId == streamId))
                            { item.Version = replacement.Version; item.ContentType = replacement.ContentType;
                              item.Filename = replacement.Filename; item.W = replacement.Width;
                              item.H = replacement.Height; }
                        // An open photo view of this stream is reset to a default PhotoViewDto.
                        if (state.Presentation.PhotoView.StreamId == streamId)
                            state.Presentation.PhotoView = new PhotoViewDto();
                        gallery.RenameStream(display.DisplayId, streamId, replacement.Filename);
                        state.LastCommand = new LastCommand("media.replace",
                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        // All three timestamps share the command's millisecond value.
                        state.LastUpdatedAt = state.UpdatedAtMs = state.LastCommand.AtMs;
                        return state;
                    });
                    // The replacement is already committed, but a caller whose pairing ended
                    // meanwhile gets 401 instead of the state.
                    if (!display.Pairing.TokenEquals(token)) return Error(401, "Pairing expired");
                    return Results.Json(new
                    {
                        ok = true,
                        data = new
                        {
                            streamId,
                            version = replacement.Version,
                            filename = replacement.Filename,
                            contentType = replacement.ContentType,
                            state = display.State.Get(),
                            at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        }
                    });
                }
                catch (VideoCompatibility.InterruptedException ex)
                {
                    // The caller gets 409 while its token is still valid, and 401 otherwise.
                    return Error(display.Pairing.TokenEquals(token) ? 409 : 401, ex.Message);
                }
                catch (KeyNotFoundException ex)
                {
                    // Uses the same 409/401 split as the interrupted case.
                    return Error(display.Pairing.TokenEquals(token) ? 409 : 401, ex.Message);
                }
                catch (InvalidDataException ex) { return Error(400, ex.Message); }
                finally { if (!committed && thumbnailId is not null) display.Images.Remove(thumbnailId); }
            }
        });
        // Returns the app so calls can be chained.
        return app;
    }
}
