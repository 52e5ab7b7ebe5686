/*
 * Registers the service's HTTP routes on a WebApplication: a health check, an IP diagnostic,
 * display bootstrap and polling, pairing, commands, image upload and image streaming. Per-display
 * data lives in a DisplayRegistry that each route receives by injection. The disconnect, command
 * and upload routes, and /api/state when given a token, resolve a display from X-LansaZa-Token and
 * then pass it, the caller's IP key and accessMode to ApiHelpers.EnforceTokenIp before touching
 * anything. State changes go through display.State.Update with a lambda that edits and returns the
 * state, and displays read that state back by polling /api/state.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using LansaZa.Api.Models;
using LansaZa.Api.Services;
using System.Net;

namespace LansaZa.Api;

public static class Endpoints
{
    /// <summary>
    /// Extension method whose accessMode string is captured by the route lambdas below; this file
    /// compares it only against "open", and otherwise hands it to EnforceTokenIp and HandlePair.
    /// Returns the same app so calls can be chained.
    /// </summary>
    public static WebApplication MapEndpoints(this WebApplication app, string accessMode)
    {
        // Health
        app.MapGet("/health", () => Results.Json(new { ok = true, build = "accessmode-router-1" }));

        // Debug: shows what IP the API sees (useful behind Cloudflare / NPM)
        app.MapGet("/api/debug/ip", (HttpContext ctx) =>
        {
            // The key may be null. It is reported next to the raw socket address so a mismatch
            // between the two can be seen; the same key drives the IP checks in the other routes.
            var key = RemoteAuthorization.GetClientIpKey(ctx);
            var remote = ctx.Connection.RemoteIpAddress;
            return Results.Json(new
            {
                ok = true,
                accessMode,
                clientIpKey = key?.ToString(),
                remoteIpAddress = remote?.ToString(),
                headers = new
                {
                    cfRay = ctx.Request.Headers["CF-Ray"].ToString(),
                    cfConnectingIp = ctx.Request.Headers["CF-Connecting-IP"].ToString(),
                    xRealIp = ctx.Request.Headers["X-Real-IP"].ToString(),
                    xForwardedFor = ctx.Request.Headers["X-Forwarded-For"].ToString()
                }
            });
        });

        // Display bootstrap: returns the display id and display secret for the hidden display id.
        app.MapGet("/api/display/secret", (HttpContext ctx, DisplayRegistry reg) =>
        {
            // The response carries a display secret, so caches are told not to keep it.
            ctx.Response.Headers.CacheControl = "no-store";

            // A missing or invalid display id in the headers ends the request with 400 and the
            // helper's error text.
            if (!ApiHelpers.TryGetDisplayIdFromHeaders(ctx, out var displayId, out var error))
                return ApiHelpers.JsonErr(400, error!);

            // GetOrCreate means the first request with an unseen id creates that display.
            var display = reg.GetOrCreate(displayId!);

            // Both header spellings are accepted, and the unhyphenated one wins if both are sent.
            var incomingSecret = RemoteAuthorization.TryGetHeader(ctx, "X-LansaZa-DisplaySecret") ??
                                 RemoteAuthorization.TryGetHeader(ctx, "X-LansaZa-Display-Secret");

            // A false result means the supplied secret was not accepted for this display, so 401
            // is returned and no secret leaves the server.
            if (!display.TryGetOrCreateSecret(incomingSecret, out var secret))
                return ApiHelpers.JsonErr(401, "Existing display requires its X-LansaZa-DisplaySecret");

            // The seen IP is recorded only after the secret check passes and only when a key can
            // be resolved. The image stream route falls back to this value when the display has no
            // paired IP.
            var clientIpKey = RemoteAuthorization.GetClientIpKey(ctx);
            if (clientIpKey is not null)
                display.UpdateDisplaySeenIp(clientIpKey.ToString());

            return Results.Json(new
            {
                ok = true,
                displayId = display.DisplayId,
                displaySecret = secret
            });
        });

        // Display/Remote poll state
        app.MapGet("/api/state", (HttpContext ctx, DisplayRegistry reg) =>
        {
            // Two ways in: a Remote sends a token, while a display identifies itself through
            // headers.
            var clientIpKey = RemoteAuthorization.GetClientIpKey(ctx);
            var token = RemoteAuthorization.GetToken(ctx);

            if (!string.IsNullOrWhiteSpace(token))
            {
                // An unknown token is rejected with 401 rather than falling back to the header
                // path.
                if (!reg.TryGetByToken(token, out _, out var display))
                    return ApiHelpers.JsonErr(401, "Invalid X-LansaZa-Token");

                // A non-null result is a ready-made error response and is returned as is. The
                // token path does not update the display's seen IP.
                var denied = ApiHelpers.EnforceTokenIp(accessMode, display, clientIpKey, token);
                if (denied is not null) return denied;

                var state = display.State.Get();
                return Results.Json(new { ok = true, state });
            }

            // The header path has no token, so failure here is a 400 about the headers, not a 401.
            if (!ApiHelpers.TryGetDisplayFromHeaders(ctx, reg, out _, out var displayCtx, out var error))
                return ApiHelpers.JsonErr(400, error!);

            // Each display poll refreshes DisplaySeenIp, which keeps the fallback binding for
            // image streaming current.
            if (clientIpKey is not null)
                displayCtx.UpdateDisplaySeenIp(clientIpKey.ToString());

            var stateByDisplay = displayCtx.State.Get();
            return Results.Json(new { ok = true, state = stateByDisplay });
        });

        // PAIR / CLAIM
        app.MapPost("/api/pair", (HttpContext ctx, DisplayRegistry reg) => ApiHelpers.HandlePair(ctx, reg, accessMode));
        // The claim path is an alias that shares the handler and accessMode with /api/pair.
        app.MapPost("/api/pair/claim", (HttpContext ctx, DisplayRegistry reg) => ApiHelpers.HandlePair(ctx, reg, accessMode));

        // Disconnect/reset active pairing (requires token)
        app.MapPost("/api/pair/disconnect", (HttpContext ctx, DisplayRegistry reg) =>
        {
            // Checks run in order: token present, token known, IP allowed, caller is the owner.
            // Each failure returns before any state changes.
            var token = RemoteAuthorization.GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return ApiHelpers.JsonErr(401, "Missing X-LansaZa-Token");

            if (!reg.TryGetByToken(token, out _, out var display))
                return ApiHelpers.JsonErr(401, "Invalid X-LansaZa-Token");

            var clientIpKey = RemoteAuthorization.GetClientIpKey(ctx);
            var denied = ApiHelpers.EnforceTokenIp(accessMode, display, clientIpKey, token);
            if (denied is not null) return denied;

            // Any token that passes the IP check can reach this point, but only the owning token
            // may tear down the pairing.
            if (!display.Pairing.IsOwner(token))
                return ApiHelpers.JsonErr(403, "Only the principal Remote can disconnect the screen");

            // The pairing, pending batches, stored images and music, and network bindings are all
            // dropped before the state is reset. After this, the image stream route finds no
            // images for this display.
            display.Pairing.Reset();
            display.Batches.Cancel();
            display.Images.ClearAll();
            display.MusicFiles.ClearAll();
            display.ClearNetworkBindings();

            // This reset matches the pair.disconnect case of /api/command. Here LastUpdatedAt is
            // set to the same value as UpdatedAtMs.
            display.State.Update(st =>
            {
                st.LastCommand = new LastCommand { Type = "pair.disconnect", AtMs = ApiHelpers.NowMs() };
                st.Mode = "idle";
                // This four-argument value with nulls is the "nothing shown" current item used
                // throughout this file.
                st.Current = new DisplayCurrent(null, null, 1, null);
                st.Gallery = null;
                st.Music = new MusicState();
                st.Fullscreen = new FullscreenDto(false, null);
                st.UpdatedAtMs = ApiHelpers.NowMs();
                st.LastUpdatedAt = st.UpdatedAtMs;
                return st;
            });

            return ApiHelpers.JsonOk();
        });

        // Commands (requires token)
        app.MapPost("/api/command", async (HttpContext ctx, DisplayRegistry reg) =>
        {
            var token = RemoteAuthorization.GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return ApiHelpers.JsonErr(401, "Missing X-LansaZa-Token");

            if (!reg.TryGetByToken(token, out _, out var display))
                return ApiHelpers.JsonErr(401, "Invalid X-LansaZa-Token");

            var clientIpKey = RemoteAuthorization.GetClientIpKey(ctx);
            var denied = ApiHelpers.EnforceTokenIp(accessMode, display, clientIpKey, token);
            if (denied is not null) return denied;

            // The body is parsed only after authorization. A body that is not valid JSON makes
            // ParseAsync throw a JsonException, which is not caught here. The using declaration
            // keeps the document alive until the handler ends, and that matters because the
            // payload JsonElement is read inside the Update lambda below.
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = doc.RootElement;

            var type = root.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
            // A numeric ts from the client is kept as sent, and any other form falls back to
            // server time. A number that does not fit a long, such as 1.5, makes GetInt64 throw.
            var ts = root.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind == JsonValueKind.Number
                ? tsEl.GetInt64()
                : ApiHelpers.NowMs();

            // Matching is exact and case-sensitive after trimming, so " image.set " matches but
            // "Image.Set" does not.
            type = (type ?? "").Trim();
            if (string.IsNullOrWhiteSpace(type)) return ApiHelpers.JsonErr(400, "Missing command type");

            // These types are restricted to the owning token. Every other type is accepted from
            // any token that passed the IP check.
            if (type is "pair.disconnect" or "display.clear" or "image.clear" or "gallery.clear")
            {
                if (!display.Pairing.IsOwner(token))
                    return ApiHelpers.JsonErr(403, "Only the principal Remote can clear or disconnect the screen");
            }

            // When there is no payload property, payload stays default and hasPayload is false.
            // Every case checks hasPayload before reading payload.
            var payload = default(JsonElement);
            var hasPayload = root.TryGetProperty("payload", out payload);
            // The lambda has to return the state, so a rejection is recorded here and turned into
            // a 400 after Update returns.
            string? badRequestMessage = null;

            display.State.Update(st =>
            {
                // LastCommand and LastUpdatedAt are written before the switch, so they change even
                // when a case later sets badRequestMessage or no case matches the type.
                st.LastCommand = new LastCommand { Type = type, AtMs = ts };
                st.LastUpdatedAt = ApiHelpers.NowMs();

                switch (type)
                {
                    // The stream id is taken from the first non-null of streamId, imageStreamId,
                    // imageStreamID, imageId and id, and the filename from filename, imageFilename
                    // or name.
                    case "image.set":
                        // Use the last uploaded image if no explicit streamId was provided.
                        string? streamId = null;
                        string? filename = null;

                        if (hasPayload && payload.ValueKind == JsonValueKind.Object)
                        {
                            streamId = ApiHelpers.TryGetString(payload, "streamId")
                                       ?? ApiHelpers.TryGetString(payload, "imageStreamId")
                                       ?? ApiHelpers.TryGetString(payload, "imageStreamID")
                                       ?? ApiHelpers.TryGetString(payload, "imageId")
                                       ?? ApiHelpers.TryGetString(payload, "id");

                            filename = ApiHelpers.TryGetString(payload, "filename")
                                       ?? ApiHelpers.TryGetString(payload, "imageFilename")
                                       ?? ApiHelpers.TryGetString(payload, "name");
                        }

                        // Without an id, the last upload is used. Its stored filename is filled in
                        // only when the payload gave none, so {"filename":"a.jpg"} keeps "a.jpg"
                        // and shows the last upload.
                        if (string.IsNullOrWhiteSpace(streamId))
                        {
                            streamId = display.Images.LastId;

                            if (!string.IsNullOrWhiteSpace(streamId) && string.IsNullOrWhiteSpace(filename) && display.Images.TryGet(streamId!, out var li))
                                filename = li.Filename;
                        }

                        if (string.IsNullOrWhiteSpace(streamId))
                        {
                            badRequestMessage = "image.set has no streamId and no prior upload exists for this display";
                            break;
                        }

                        // Showing a single image drops any gallery.
                        st.Mode = "media";
                        st.Current = new DisplayCurrent(streamId, filename, 1, null);
                        st.Gallery = null;
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        break;

                    case "image.clear":
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        // Unlike gallery.clear, this case also deletes the stored images and
                        // clears network bindings. It is owner-only.
                        display.Images.ClearAll();
                        display.ClearNetworkBindings();
                        break;

                    case "gallery.show":
                        // payload can include items[] (array) and activeIndex (number)
                        var items = new List<GalleryItem>();
                        // Items with no usable id are skipped, so [{"name":"x"}] adds nothing and
                        // falls through to the upload fallback.
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var it in itemsEl.EnumerateArray())
                            {
                                var sid = ApiHelpers.TryGetString(it, "streamId")
                                          ?? ApiHelpers.TryGetString(it, "imageStreamId")
                                          ?? ApiHelpers.TryGetString(it, "imageId")
                                          ?? ApiHelpers.TryGetString(it, "id");

                                var fn = ApiHelpers.TryGetString(it, "filename")
                                         ?? ApiHelpers.TryGetString(it, "imageFilename")
                                         ?? ApiHelpers.TryGetString(it, "name");

                                if (!string.IsNullOrWhiteSpace(sid))
                                    items.Add(new GalleryItem { StreamId = sid!, Filename = fn });
                            }
                        }

                        if (items.Count == 0)
                        {
                            // Fallback: use the most recent uploaded image(s) for this display.
                            foreach (var sid in display.Images.GetRecentIds(20))
                            {
                                string? fn = null;
                                // An id that can no longer be found keeps a null filename but is
                                // still listed.
                                if (display.Images.TryGet(sid, out var li)) fn = li.Filename;
                                items.Add(new GalleryItem { StreamId = sid, Filename = fn });
                            }
                        }

                        if (items.Count == 0)
                        {
                            badRequestMessage = "gallery.show has no items and no prior uploads exist for this display";
                            break;
                        }

                        var idx = 0;
                        // GetInt32 throws on a non-integer number or one outside the int range.
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("activeIndex", out var aiEl) && aiEl.ValueKind == JsonValueKind.Number)
                            idx = aiEl.GetInt32();

                        // Worked example: with 3 items, an activeIndex of 7 becomes 2 and -1
                        // becomes 0. Items is non-empty here, so idx always indexes a real item.
                        idx = Math.Clamp(idx, 0, Math.Max(0, items.Count - 1));
                        var active = items[idx].StreamId;

                        st.Mode = "media";
                        // In gallery mode Current is emptied, and the active image is tracked in
                        // Gallery.ActiveStreamId instead.
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = new GalleryState
                        {
                            Mode = "collage",
                            View = "collage",
                            Layout = "collage",
                            Items = items,
                            ActiveIndex = idx,
                            ActiveStreamId = active
                        };
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        break;

                    case "gallery.openStream":
                        // This case only moves within an existing gallery. It never builds one.
                        if (st.Gallery is null || st.Gallery.Items.Count == 0)
                        {
                            badRequestMessage = "gallery.openStream but there is no active gallery";
                            break;
                        }

                        // Precedence: a streamId wins over any index. When both index and
                        // activeIndex are numbers, activeIndex overrides because it is read
                        // second.
                        var openSid = (string?)null;
                        int? openIdx = null;
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object)
                        {
                            openSid = ApiHelpers.TryGetString(payload, "streamId")
                                      ?? ApiHelpers.TryGetString(payload, "imageStreamId")
                                      ?? ApiHelpers.TryGetString(payload, "id");

                            if (payload.TryGetProperty("index", out var idxEl) && idxEl.ValueKind == JsonValueKind.Number)
                                openIdx = idxEl.GetInt32();

                            if (payload.TryGetProperty("activeIndex", out var activeIdxEl) && activeIdxEl.ValueKind == JsonValueKind.Number)
                                openIdx = activeIdxEl.GetInt32();
                        }

                        int nextIdx;
                        if (!string.IsNullOrWhiteSpace(openSid))
                        {
                            // The id must match exactly (ordinal comparison). An unknown id opens
                            // the first item rather than failing.
                            nextIdx = st.Gallery.Items.FindIndex(x => string.Equals(x.StreamId, openSid, StringComparison.Ordinal));
                            if (nextIdx < 0) nextIdx = 0;
                        }
                        else if (openIdx.HasValue)
                        {
                            nextIdx = openIdx.Value;
                        }
                        else
                        {
                            // With neither an id nor an index, the currently active item is
                            // reopened.
                            nextIdx = st.Gallery.ActiveIndex;
                        }

                        // Clamped as in gallery.show, so index 9 in a 4-item gallery opens item 3.
                        nextIdx = Math.Clamp(nextIdx, 0, Math.Max(0, st.Gallery.Items.Count - 1));
                        var chosen = st.Gallery.Items[nextIdx];

                        st.Gallery.ActiveIndex = nextIdx;
                        st.Gallery.ActiveStreamId = chosen.StreamId;

                        // Ensure we're in media mode for the newly opened image
                        st.Mode = "media";
                        // Unlike gallery.show, the gallery is kept and Current also names the
                        // chosen image, so both are set at once.
                        st.Current = new DisplayCurrent(chosen.StreamId, chosen.Filename, 1, null);
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        break;

                    case "gallery.clear":
                        // Stored images are left in place, so a later gallery.show with no items
                        // can rebuild the gallery from uploads.
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        break;
                    case "fullscreen.request":
                        // Fullscreen is a separate flag with its own timestamp. It leaves Mode and
                        // Current as they are.
                        st.Fullscreen = new FullscreenDto(true, ApiHelpers.NowMs());
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        break;

                    case "fullscreen.clear":
                        st.Fullscreen = new FullscreenDto(false, null);
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        break;

                    case "pair.disconnect":
                        // The teardown side effects run inside the Update lambda, in the same
                        // order as in the /api/pair/disconnect route.
                        display.Pairing.Reset();
                        display.Batches.Cancel();
                        display.Images.ClearAll();
                        display.MusicFiles.ClearAll();
                        display.ClearNetworkBindings();
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.Music = new MusicState();
                        st.Fullscreen = new FullscreenDto(false, null);
                        st.UpdatedAtMs = ApiHelpers.NowMs();
                        break;
                }

                return st;
            });

            // At this point a rejected command has already updated LastCommand and LastUpdatedAt.
            if (!string.IsNullOrWhiteSpace(badRequestMessage))
                return ApiHelpers.JsonErr(400, badRequestMessage);
            // The response echoes the trimmed type and the timestamp that was actually used.
            return ApiHelpers.JsonOk(new { type, ts });
        });

        // Image upload (requires token)
        app.MapPost("/api/upload/image", async (HttpContext ctx, DisplayRegistry reg) =>
        {
            var token = RemoteAuthorization.GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return ApiHelpers.JsonErr(401, "Missing X-LansaZa-Token");

            if (!reg.TryGetByToken(token, out _, out var display))
                return ApiHelpers.JsonErr(401, "Invalid X-LansaZa-Token");

            var clientIpKey = RemoteAuthorization.GetClientIpKey(ctx);
            var denied = ApiHelpers.EnforceTokenIp(accessMode, display, clientIpKey, token);
            if (denied is not null) return denied;

            string filename;
            string contentType;
            byte[] bytes;

            // Multipart uploads take the first file in the form. Any other body is treated as the
            // raw image, with metadata taken from headers.
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                var file = form.Files.FirstOrDefault();
                if (file is null) return ApiHelpers.JsonErr(400, "multipart/form-data but no file was provided");

                // An empty name or content type from the form part is replaced with a generic
                // default.
                filename = string.IsNullOrWhiteSpace(file.FileName) ? "upload.bin" : file.FileName;
                contentType = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType;

                // The whole file is buffered in memory before it is stored.
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            else
            {
                // Raw upload mode
                filename = RemoteAuthorization.TryGetHeader(ctx, "X-Filename") ?? "upload.bin";
                // The X-Content-Type header wins over the request's own Content-Type, and
                // application/octet-stream is the last resort.
                contentType = RemoteAuthorization.TryGetHeader(ctx, "X-Content-Type") ?? ctx.Request.ContentType ?? "application/octet-stream";

                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                bytes = ms.ToArray();
            }

            // An empty body or file is rejected before anything is stored or any state changes.
            if (bytes.Length == 0) return ApiHelpers.JsonErr(400, "Empty image");

            // Put returns the id that the stream route and the image.set and gallery commands use
            // to refer to this image.
            var streamId = display.Images.Put(bytes, contentType, filename);

            display.State.Update(st =>
            {
                // This is treated as a media command so a gallery can be driven by repeated uploads.
                st.LastCommand = new LastCommand { Type = "upload.image", AtMs = ApiHelpers.NowMs() };
                st.LastUpdatedAt = ApiHelpers.NowMs();

                // The displayed state is rebuilt from the recent-id list rather than from the
                // single upload: zero ids makes the display idle, one id shows that image, and two
                // or more build a collage.
                var recent = display.Images.GetRecentIds(20);
                if (recent.Count <= 0)
                {
                    st.Mode = "idle";
                    st.Current = new DisplayCurrent(null, null, 1, null);
                    st.Gallery = null;
                    st.UpdatedAtMs = ApiHelpers.NowMs();
                    return st;
                }

                if (recent.Count == 1)
                {
                    var onlyId = recent[0];
                    string? onlyFilename = null;
                    if (display.Images.TryGet(onlyId, out var onlyItem)) onlyFilename = onlyItem.Filename;

                    st.Mode = "media";
                    st.Current = new DisplayCurrent(onlyId, onlyFilename, 1, null);
                    st.Gallery = null;
                    st.UpdatedAtMs = ApiHelpers.NowMs();
                    return st;
                }

                // Worked example: after a third upload the list has 3 ids, so a 3-item collage
                // opens at index 0. Any earlier single-image Current is cleared.
                var items = new List<GalleryItem>();
                foreach (var sid in recent)
                {
                    string? fn = null;
                    if (display.Images.TryGet(sid, out var li)) fn = li.Filename;
                    items.Add(new GalleryItem { StreamId = sid, Filename = fn });
                }

                st.Mode = "media";
                st.Gallery = new GalleryState
                {
                    Mode = "collage",
                    View = "collage",
                    Layout = "collage",
                    Items = items,
                    ActiveIndex = 0,
                    ActiveStreamId = items[0].StreamId
                };
                st.Current = new DisplayCurrent(null, null, 1, null);
                st.UpdatedAtMs = ApiHelpers.NowMs();
                return st;
            });

            // The response returns the filename after defaults were applied, so an unnamed upload
            // reports "upload.bin".
            return ApiHelpers.JsonOk(new { streamId, filename });
        });

        // Stream image bytes (NO TOKEN)
        // The Display fetches this via an img element that cannot set custom headers, so access is
        // restricted to clients whose IP matches the display's paired or last seen network.

        app.MapGet("/api/stream/image/{streamId}", (HttpContext ctx, string streamId, DisplayRegistry reg) =>
        {
            // An empty id gets the same 404 as an id that was never stored.
            if (string.IsNullOrWhiteSpace(streamId))
                return Results.NotFound();

            var clientIpKey = RemoteAuthorization.GetClientIpKey(ctx);

            // Search across known displays (so we don't rely on client-provided keys)
            foreach (var dispId in ApiHelpers.GetKnownDisplayIds(reg))
            {
                // Every known display is searched, and the first one that holds the id decides
                // access. GetOrCreate here only touches ids that GetKnownDisplayIds returns.
                var display = reg.GetOrCreate(dispId);
                if (display.Images.TryGet(streamId, out var item))
                {
                    // In "open" mode the image is served without any IP check.
                    if (accessMode == "open")
                        return MediaFileStore.Serve(item, ctx);

                    if (clientIpKey is null)
                        return Results.Json(new { ok = false, error = "Cannot determine client IP" }, statusCode: 403);

                    IPAddress? desiredKey = null;
                    // The paired IP is preferred. The display's last seen IP is used only when the
                    // paired value is empty or does not parse.
                    if (!string.IsNullOrWhiteSpace(display.PairedClientIp) && IPAddress.TryParse(display.PairedClientIp, out var pairedIp))
                        desiredKey = pairedIp;
                    else if (!string.IsNullOrWhiteSpace(display.DisplaySeenIp) && IPAddress.TryParse(display.DisplaySeenIp, out var seenIp))
                        desiredKey = seenIp;

                    if (desiredKey is null)
                        return Results.Json(new { ok = false, error = "Display has not checked in yet (binding missing)" }, statusCode: 403);

                    // The caller's key has to satisfy MatchesBinding against the chosen address,
                    // otherwise the response is 403.
                    if (!RemoteAuthorization.MatchesBinding(desiredKey, clientIpKey))
                        return Results.Json(new { ok = false, error = "LAN-only: image stream restricted to the Display's network/router" }, statusCode: 403);

                    return MediaFileStore.Serve(item, ctx);
                }
            }

            // No display holds this id, for example after a disconnect or image.clear removed it.
            return Results.NotFound();
        });

        // Returned so calls on the app can be chained.
        return app;
    }
}
