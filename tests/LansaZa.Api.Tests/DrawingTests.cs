/*
 * Drives the drawing and display-operation endpoints end to end through paired Remote and Display
 * clients, and checks what the server accepts, refuses and returns. Each drawing request is a JSON
 * POST to /api/drawing that carries an op and a requestId. Draw sends it and returns the status
 * with the parsed body, Stroke builds one chunk of a stroke, and Opened pairs a session and opens
 * its canvas. Each class shares one app through its fixture, so each test pairs its own Remote and
 * Display to keep its state apart. The operation tests start a tracked gallery command, then post
 * Display progress reports against its id.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LansaZa.Api.Tests;

/// <summary>
/// The app comes from MediaFixture and lives for the whole class, so each test starts from a fresh
/// pairing rather than a fresh server.
/// </summary>
public sealed class MediaDrawingTests(MediaFixture fixture) : IClassFixture<MediaFixture>
{
    private readonly TestApp app = fixture.App;

    /// <summary>
    /// The offset is the index, within the whole stroke, of this chunk's first point. After a first
    /// chunk of two points, the next chunk starts at offset 2. Width and tool are fixed here, so
    /// color is the only brush setting a test can vary between chunks.
    /// </summary>
    private static object Stroke(string requestId, string? canvasId, string strokeId, int offset, double[][] points, string color = "#aa0000") =>
        new { op = "stroke", requestId, canvasId, strokeId, offset, points, color, width = 4, tool = "pen" };

    /// <summary>
    /// The body is the JSON reply, or a default element when the reply is empty; reading a property
    /// from that default element throws.
    /// </summary>
    private static Task<(int Status, JsonElement Json)> Draw(HttpClient client, object update) => client.PostAsJsonAsync("/api/drawing", update).Json();

    /// <summary>
    /// Every stroke after this must name the returned canvas id.
    /// </summary>
    private async Task<(Paired, string Canvas)> Opened()
    {
        var p = await app.PairAsync();
        var (status, opened) = await Draw(p.Remote, new { op = "open", requestId = "open" });
        Assert.Equal(200, status);
        return (p, opened.Str("drawing.canvasId")!);
    }

    [Fact] // Job 18: open the canvas, draw a stroke in chunks, the Display follows, stop.
    public async Task RemoteDrawsAndDisplayFollowsTheCanvas()
    {
        var p = await app.PairAsync();
        var (status, opened) = await Draw(p.Remote, new { op = "open", requestId = "r0" });
        Assert.Equal(200, status);
        Assert.Equal("drawing", opened.Str("display.mode"));
        var canvas = opened.Str("drawing.canvasId")!;
        // The color is sent in upper case and one coordinate is 30.04. The full read below expects
        // lower case and 30, so what the server stores differs from what was sent.
        var (_, first) = await Draw(p.Remote, Stroke("r1", canvas, "s1", 0, [[10, 20], [30.04, 40]], "#AA0000"));

        // The long poll starts before the next chunk is sent. Because after is the first stroke's
        // revision, only later events come back, and waitMs lets the request wait up to five
        // seconds for them.
        var wait = p.Display.GetAsync($"/api/drawing?canvasId={canvas}&after={first.At("drawing.revision")}&waitMs=5000").Json();
        Assert.Equal(200, (await Draw(p.Remote, Stroke("r2", canvas, "s1", 2, [[50, 60]]))).Status);
        // The second chunk shows up as exactly one points event for s1 at offset 2, not as a whole
        // new stroke.
        var change = Assert.Single((await wait).Json.At("drawing.events").EnumerateArray());
        Assert.Equal(("points", "s1", 2), (change.Str("op"), change.Str("strokeId"), change.GetProperty("offset").GetInt32()));

        // Without canvasId the GET returns the whole canvas: both chunks merged into a single
        // stroke of three points.
        var (_, full) = await p.Display.GetAsync("/api/drawing").Json();
        var stroke = Assert.Single(full.At("drawing.strokes").EnumerateArray());
        Assert.Equal("#aa0000", stroke.Str("color"));
        Assert.Equal([10, 20, 30, 40, 50, 60], stroke.GetProperty("points").EnumerateArray().SelectMany(pt => pt.EnumerateArray()).Select(v => v.GetDouble()));

        var (_, stopped) = await Draw(p.Remote, new { op = "stop", requestId = "r3" });
        // Stopping the drawing returns the Display to idle.
        Assert.Equal("idle", stopped.Str("display.mode"));
    }

    [Fact] // Drawing offsets: chunks apply in order, strokes stay their author's, retries are idempotent.
    public async Task StrokeChunksMustFollowInOrderFromTheirAuthor()
    {
        var fresh = await app.PairAsync();
        // A fresh pairing has no open canvas, so any stroke gets 409, even one with a null
        // canvasId.
        Assert.Equal(409, (await Draw(fresh.Remote, Stroke("r", null, "s", 0, [[1, 1]]))).Status); // canvas not open

        var (p, canvas) = await Opened();
        var guest = await app.Guest(p);
        var (_, first) = await Draw(p.Remote, Stroke("r1", canvas, "s1", 0, [[1, 1], [2, 2]]));
        // s1 already holds points at offsets 0 and 1, so the next chunk must start at 2; a chunk
        // at 1 would overlap.
        Assert.Equal(409, (await Draw(p.Remote, Stroke("r2", canvas, "s1", 1, [[3, 3]]))).Status); // gap/overlap
        // The offset is right this time, but the color differs from the first chunk, so the brush
        // of a stroke cannot change partway through.
        Assert.Equal(409, (await Draw(p.Remote, Stroke("r3", canvas, "s1", 2, [[3, 3]], "#00ff00"))).Status); // brush changed
        // The guest is paired but does not own s1, so it gets 403.
        Assert.Equal(403, (await Draw(guest, Stroke("g1", canvas, "s1", 2, [[3, 3]]))).Status);
        // One chunk of 65 points is refused as a bad request.
        Assert.Equal(400, (await Draw(p.Remote, Stroke("r4", canvas, "s2", 0, [.. Enumerable.Repeat(new double[] { 1, 1 }, 65)]))).Status);
        // A coordinate of 1601 is refused as a bad request.
        Assert.Equal(400, (await Draw(p.Remote, Stroke("r5", canvas, "s2", 0, [[1601, 1]]))).Status);
        // Reusing requestId r1 with different points returns the first reply's revision, so a
        // repeated id replays the stored reply and does not draw again.
        var (retry, again) = await Draw(p.Remote, Stroke("r1", canvas, "s1", 0, [[9, 9]]));
        Assert.Equal((200, first.At("drawing.revision").GetInt64()), (retry, again.At("drawing.revision").GetInt64()));

        Assert.Equal(403, (await Draw(guest, new { op = "clear", requestId = "g2", canvasId = canvas })).Status);
        Assert.Equal(200, (await Draw(p.Remote, new { op = "clear", requestId = "r6", canvasId = canvas })).Status);
        // After a clear the old canvas id is refused, so a clear gives the canvas a new id.
        Assert.Equal(409, (await Draw(p.Remote, Stroke("r7", canvas, "s3", 0, [[1, 1]]))).Status); // old canvas id
        // A client that never paired gets 401.
        Assert.Equal(401, (await Draw(app.Client(), Stroke("x", canvas, "s4", 0, [[1, 1]]))).Status);
        // A form-encoded body is refused with 415, before the op is even read.
        Assert.Equal(415, (await p.Remote.PostAsync("/api/drawing", new StringContent("op=stroke")).Json()).Status);
        // A JSON body of about 33 KiB gets 413, because the size limit applies before any field is
        // checked.
        Assert.Equal(413, (await Draw(p.Remote, new { op = "stroke", requestId = "big", pad = new string('x', 33 * 1024) })).Status);
    }

    [Fact] // Drawing limits: 300 strokes per canvas; appends still fit; undo frees a place.
    public async Task CanvasRefusesTheStrokeAfterThreeHundred()
    {
        var (p, canvas) = await Opened();
        // 300 strokes with distinct ids fill the canvas.
        for (var i = 0; i < 300; i++)
            Assert.Equal(200, (await Draw(p.Remote, Stroke($"r{i}", canvas, $"s{i}", 0, [[i, i]]))).Status);
        var (full, body) = await Draw(p.Remote, Stroke("over", canvas, "s300", 0, [[1, 1]]));
        Assert.Equal((409, "This canvas is full. Undo some strokes or ask the principal Remote to clear it."), (full, body.Str("error")));
        // Adding points to an existing stroke still works on a full canvas, because the limit
        // counts strokes, not points.
        Assert.Equal(200, (await Draw(p.Remote, Stroke("append", canvas, "s0", 1, [[5, 5]]))).Status);
        Assert.Equal(200, (await Draw(p.Remote, new { op = "undo", requestId = "undo", canvasId = canvas })).Status);
        Assert.Equal(200, (await Draw(p.Remote, Stroke("after-undo", canvas, "s300", 0, [[1, 1]]))).Status);

        // Past the 512 replies kept for retries, a retried undo still removes only one stroke.
        for (var i = 0; i < 210; i++) await Draw(p.Remote, new { op = "background", requestId = $"b{i}", canvasId = canvas, color = "#ffffff" });
        Assert.Equal(200, (await Draw(p.Remote, new { op = "undo", requestId = "late-undo", canvasId = canvas })).Status);
        Assert.Equal(200, (await Draw(p.Remote, new { op = "undo", requestId = "late-undo", canvasId = canvas })).Status);
        // Worked count: 300 strokes, an undo leaves 299, after-undo brings it back to 300, and
        // late-undo leaves 299. The retried late-undo leaves it at 299.
        Assert.Equal(299, (await p.Display.GetAsync("/api/drawing").Json()).Json.At("drawing.strokes").GetArrayLength());
    }
}

/// <summary>
/// Operation reports come from the Display, are tied to one operation id, and name the target and
/// version they refer to.
/// </summary>
public sealed class MediaOperationTests(MediaFixture fixture) : IClassFixture<MediaFixture>
{
    private readonly TestApp app = fixture.App;
    /// <summary>
    /// This id has the shape the server accepts; the refusal of "short" below shows that ids are
    /// checked for form.
    /// </summary>
    private const string OperationId = "op-0123456789abcdef";

    /// <summary>Two uploads, then the Remote opens the first with a tracked operation.</summary>
    private async Task<(Paired, string Target)> Opening()
    {
        var p = await app.PairAsync();
        var target = await p.Remote.Upload(MediaHelp.Jpeg(seed: 2), "a.jpg");
        await p.Remote.Upload(MediaHelp.Jpeg(seed: 3), "b.jpg");
        // gallery.openStream with an operationId starts an operation that the Display is expected
        // to report on.
        var (status, _) = await p.Remote.PostAsJsonAsync("/api/command", new { type = "gallery.openStream", operationId = OperationId, payload = new { streamId = target } }).Json();
        Assert.Equal(200, status);
        return (p, target);
    }

    /// <summary>
    /// Posts the report as JSON to the operation's id and returns the status with the body.
    /// </summary>
    private static Task<(int Status, JsonElement Json)> Report(HttpClient display, string id, object report) =>
        display.PostAsJsonAsync($"/api/display/operations/{id}", report).Json();

    [Fact] // Job 19: the Display reports loading progress, then that the photo is showing.
    public async Task DisplayReportsOperationProgressUntilDisplayed()
    {
        var (p, target) = await Opening();
        // Before any report arrives, the operation is already loading.
        Assert.Equal("loading", (await p.State()).Str("displayOperation.phase"));
        var (status, body) = await Report(p.Display, OperationId, new { targetId = target, version = 1, phase = "preview", downloadProgress = 0.5 });
        Assert.Equal(200, status);
        Assert.True(body.GetProperty("ok").GetBoolean());
        var operation = (await p.State()).GetProperty("displayOperation");
        // A download fraction of 0.5 in the preview phase shows as overall progress 0.55, so the
        // state combines the phase with the download fraction instead of copying it.
        Assert.Equal(("preview", 0.55), (operation.Str("phase"), Math.Round(operation.GetProperty("progress").GetDouble(), 2)));

        Assert.Equal(200, (await Report(p.Display, OperationId, new { targetId = target, version = 1, phase = "displayed" })).Status);
        operation = (await p.State()).GetProperty("displayOperation");
        Assert.Equal(("displayed", 1.0), (operation.Str("phase"), operation.GetProperty("progress").GetDouble()));
    }

    [Fact] // Operation reports: unknown ids, other displays, mismatched targets and bad reports are refused.
    public async Task ReportsForOtherOperationsOrDisplaysAreRefused()
    {
        var (p, target) = await Opening();
        var other = await app.PairAsync();
        var displayed = new { targetId = target, version = 1, phase = "displayed" };
        // A report from another paired Display gets 409, not 403.
        Assert.Equal(409, (await Report(other.Display, OperationId, displayed)).Status);
        Assert.Equal(409, (await Report(p.Display, "op-ffffffffffffffff", displayed)).Status);
        Assert.Equal(409, (await Report(p.Display, OperationId, new { targetId = "media_other", version = 1, phase = "displayed" })).Status);
        // The target matches, but version 2 does not, and the report is refused.
        Assert.Equal(409, (await Report(p.Display, OperationId, new { targetId = target, version = 2, phase = "displayed" })).Status);
        // A downloadProgress of 2 is refused.
        Assert.Equal(409, (await Report(p.Display, OperationId, new { targetId = target, version = 1, phase = "loading", downloadProgress = 2 })).Status);
        // An id that does not have the accepted shape gets 400, not 409.
        Assert.Equal(400, (await Report(p.Display, "short", displayed)).Status);
        Assert.Equal(415, (await p.Display.PostAsync($"/api/display/operations/{OperationId}", new StringContent("phase=displayed")).Json()).Status);
        var impostor = app.Client();
        // This client sends a real display id with a wrong secret.
        impostor.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", p.DisplayId);
        impostor.DefaultRequestHeaders.Add("X-LansaZa-DisplaySecret", "wrong");
        Assert.Equal(401, (await Report(impostor, OperationId, displayed)).Status);
        // None of the refused reports moved the operation out of loading.
        Assert.Equal("loading", (await p.State()).Str("displayOperation.phase"));

        Assert.Equal(200, (await Report(p.Display, OperationId, displayed)).Status);
        // Once displayed, the operation takes no further phase, so failed is refused.
        Assert.Equal(409, (await Report(p.Display, OperationId, new { targetId = target, version = 1, phase = "failed" })).Status);
    }
}
