/*
 * Keeps one shared drawing canvas in memory: its strokes, background colour, a revision counter
 * and a bounded log of change events, all guarded by one lock. Apply checks and performs a request
 * (adding stroke points, undo, background change or clear), bumps the revision, publishes an event
 * and caches the reply under the author and request ID, so a repeated request gets the same reply
 * back. Clients poll with Read, which returns either the events after their revision or a full
 * stroke snapshot when they are out of step. Wait holds a client until the next Publish completes
 * the shared signal or the timeout passes.
 */
using System.Linq;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

public sealed class DrawingSession
{
    public const int MaxStrokes = 300;
    public const int MaxPoints = 20000;
    private readonly object _gate = new();
    private readonly List<DrawingStroke> _strokes = [];
    private readonly List<DrawingEvent> _events = [];
    private readonly OrderedDictionary<string, DrawingReply> _requests = [];
    /// <summary>
    /// Replaced on every Publish, so waiters hold the old task and are released by the next change;
    /// continuations run asynchronously so awaiting code does not run while the lock is held.
    /// </summary>
    private TaskCompletionSource<bool> _changed = Signal();
    private string _canvasId = Guid.NewGuid().ToString("N");
    private string _background = "#f4f2ed";
    private string _returnMode = "idle";
    /// <summary>
    /// Goes up by one for each published event, clears included, and is never reset, so it keeps
    /// rising across canvas IDs.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Running total of stored points across all strokes, checked against MaxPoints and reduced by
    /// undo.
    /// </summary>
    private int _points;

    private static TaskCompletionSource<bool> Signal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DrawingDto Metadata()
    {
        lock (_gate)
        {
            return new DrawingDto { CanvasId = _canvasId, BackgroundColor = _background };
        }
    }

    public void Open(string mode)
    {
        lock (_gate)
        {
            // Opening with "drawing" leaves the stored mode unchanged, so ReturnMode still reports
            // the mode that was set before drawing began.
            if (mode != "drawing")
            {
                _returnMode = mode;
            }
        }
    }

    public string ReturnMode { get { lock (_gate) return _returnMode; } }
    public DrawingReply Reply()
    {
        lock (_gate)
        {
            return new DrawingReply(_canvasId, _revision);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _background = "#f4f2ed";
            _returnMode = "idle";
            Clear();
        }
    }

    /// <summary>
    /// Callers must already hold _gate. The new canvas ID forces every client's next Read to resync
    /// and makes Apply reject requests that still name the old ID with 409.
    /// </summary>
    private void Clear()
    {
        _canvasId = Guid.NewGuid().ToString("N");
        _strokes.Clear();
        _events.Clear();
        _requests.Clear();
        _points = 0;
        Publish(new DrawingEvent(++_revision, "clear"));
    }

    private void Publish(DrawingEvent change)
    {
        _events.Add(change);
        // Only the latest 256 events are kept; Read resyncs any client whose revision falls before
        // the oldest one kept.
        if (_events.Count > 256) _events.RemoveAt(0);
        var changed = _changed;
        _changed = Signal();
        // The signal is swapped before completing the old one, so a woken waiter that calls Wait
        // again picks up the new task.
        changed.TrySetResult(true);
    }

    private static bool ValidId(string? id)
    {
        return id is { Length: > 0 and <= 80 } && id.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }

    public DrawingReply Apply(DrawingRequest request, string authorId, bool owner)
    {
        lock (_gate)
        {
            if (!ValidId(request.RequestId)) throw new DrawingError(400, "Invalid drawing request ID.");
            // The key includes the author, so two authors may use the same request ID without
            // clashing.
            var key = $"{authorId}:{request.RequestId}";
            if (_requests.TryGetValue(key, out var previous)) return previous;

            if (request.CanvasId != _canvasId)
                throw new DrawingError(409, "The canvas changed. Wait for it to reconnect before drawing.");

            switch (request.Op)
            {
                case "stroke":
                    if (!ValidId(request.StrokeId) || request.Points is not { Length: > 0 and <= 64 } points ||
                        points.Any(p => p is not { Length: 2 } || !double.IsFinite(p[0]) || !double.IsFinite(p[1]) ||
                            p[0] is < 0 or > 1600 || p[1] is < 0 or > 900) ||
                        !PresentationDto.ValidBackgroundColor(request.Color) ||
                        !double.IsFinite(request.Width) || request.Width is < 1 or > 64 ||
                        request.Tool is not ("pen" or "eraser"))
                    {
                        throw new DrawingError(400, "Invalid brush or drawing points.");
                    }
                    var existingIndex = _strokes.FindIndex(s => s.Id == request.StrokeId);
                    var existing = existingIndex >= 0 ? _strokes[existingIndex] : null;
                    if (existing is not null && existing.AuthorId != authorId)
                        throw new DrawingError(403, "This stroke belongs to another Remote.");
                    // Offset must equal the points already stored for this stroke (0 for a new
                    // one), so chunks append strictly in order; a stroke holding 64 points accepts
                    // only Offset 64 next. Colour is compared lowercased because it is stored that
                    // way.
                    if (request.Offset != (existing?.Points.Length ?? 0) || existing is not null &&
                        (existing.Color != request.Color.ToLowerInvariant() ||
                         existing.Width != request.Width || existing.Tool != request.Tool))
                    {
                        throw new DrawingError(409, "Stroke order changed. Reconnect before drawing.");
                    }
                    // Only new strokes count against MaxStrokes; appending to an existing stroke
                    // is limited by MaxPoints alone.
                    if (_points + points.Length > MaxPoints || existing is null && _strokes.Count >= MaxStrokes)
                        throw new DrawingError(409, "This canvas is full. Undo some strokes or ask the principal Remote to clear it.");

                    // Coordinates are rounded to one decimal place, so 12.34 is stored as 12.3.
                    var rounded = points.Select(p => new[] { Math.Round(p[0], 1), Math.Round(p[1], 1) }).ToArray();
                    var replacement = new DrawingStroke(request.StrokeId, authorId, request.Color.ToLowerInvariant(),
                        request.Width, request.Tool, existing is null
                            ? rounded
                            : [.. existing.Points, .. rounded]);
                    if (existing is null) _strokes.Add(replacement); else _strokes[existingIndex] = replacement;
                    _points += rounded.Length;
                    // The first chunk publishes the whole stroke; later chunks publish only the
                    // new points and their offset.
                    Publish(existing is null
                        ? new DrawingEvent(++_revision, "stroke", replacement)
                        : new DrawingEvent(++_revision, "points",
                            StrokeId: replacement.Id, Points: rounded, Offset: request.Offset));
                    break;
                case "undo":
                    // A stroke replaced in place keeps its position, so this finds the author's
                    // most recently started stroke.
                    var lastIndex = _strokes.FindLastIndex(s => s.AuthorId == authorId);
                    if (lastIndex < 0) throw new DrawingError(409, "There are no strokes from this Remote to undo.");
                    var removed = _strokes[lastIndex];
                    _points -= removed.Points.Length;
                    _strokes.RemoveAt(lastIndex);
                    Publish(new DrawingEvent(++_revision, "undo", StrokeId: removed.Id));
                    break;
                case "background":
                    if (!PresentationDto.ValidBackgroundColor(request.Color))
                        throw new DrawingError(400, "Choose a valid background color.");
                    _background = request.Color.ToLowerInvariant();
                    Publish(new DrawingEvent(++_revision, "background", BackgroundColor: _background));
                    break;
                case "clear":
                    if (!owner)
                        throw new DrawingError(403, "Only the principal Remote can clear everyone's drawing.");
                    Clear();
                    break;
                default:
                    throw new DrawingError(400, "Unsupported drawing action.");
            }
            // After a clear this reply carries the new canvas ID and is the first entry in the
            // emptied cache; the cache drops its oldest entry past 512.
            var reply = new DrawingReply(_canvasId, _revision);
            _requests[key] = reply;
            if (_requests.Count > 512) _requests.RemoveAt(0);
            return reply;
        }
    }

    public DrawingUpdate Read(string? canvasId, long after)
    {
        lock (_gate)
        {
            // With kept events at revisions 100 to 355, after = 99 still gets events from 100
            // onward, but after = 98 resyncs and receives all strokes with an empty event list.
            var resync = canvasId != _canvasId || after < 0 || after > _revision ||
                _events.Count > 0 && after < _events[0].Revision - 1;
            return new DrawingUpdate(_canvasId, _revision, _background,
                resync ? _strokes.ToArray() : null,
                resync ? [] : _events.Where(e => e.Revision > after).ToArray());
        }
    }

    public async Task Wait(string? canvasId, long after, int waitMs, CancellationToken cancellation)
    {
        Task task;
        lock (_gate)
        {
            // A caller on another canvas or not at the current revision returns at once so it can
            // Read straight away.
            if (canvasId != _canvasId || after != _revision) return;
            task = _changed.Task;
        }
        // A timeout ends the wait quietly, while cancellation is raised to the caller.
        try { await task.WaitAsync(TimeSpan.FromMilliseconds(waitMs), cancellation); }
        catch (TimeoutException) { }
    }
}
