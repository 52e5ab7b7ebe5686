using System.Collections.Concurrent;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

/// <summary>
/// DisplayStateStore — the single source of truth for the current state of each display.
/// 
/// This class keeps the `DisplayState` dictionary in memory and returns/updates it on request.
/// 
/// Key concepts:
/// 
/// 1. concurrent dictionary
///    We use a `ConcurrentDictionary` instead of a normal `Dictionary` because ASP.NET Core handles
///    HTTP requests from multiple threads at the same time. If two users click a button at once,
///    two threads could try to modify the dictionary simultaneously, which would corrupt it.
///    `ConcurrentDictionary` prevents this internally using fine-grained locking.
/// 
/// 2. one state per display ID
///    Every display instance gets its own entry in the dictionary, so multiple boxes (TVs, Pis,
///    browser windows) can each keep a separate state.
/// 
/// 3. lazy creation
///    If a display ID is requested that doesn't exist yet, we create it with a sane default
///    (mode "idle", empty current media, winamp visualizer, etc.). This means the frontend never
///    has to handle a "state not found" error — it always gets something valid back.
/// 
/// 4. pair injection
///    The `Pair` field is owned by `PairingService`, not by individual state updates. We overwrite
///    it every time we hand a state out so the client always sees the current pairing status.
/// 
/// 5. revision is managed here
///    We increment `Revision` inside `Update` rather than letting the caller do it, so there's a
///    single authoritative place that bumps the version number after every change.
/// </summary>
public sealed class DisplayStateStore
{
    /// <summary>
    /// The read-modify-write below is not atomic on its own; per-display ordering comes from
    /// StateFacade's gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, DisplayState> _state = new();

    /// <summary>Return the current state for a display (creates one if it doesn't exist yet).</summary>
    public DisplayState Get(string displayId, PairingService pairing)
    {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        // A not-yet-paired Display still needs a current code whose holder becomes its first owner.
        if (!pairing.IsPaired(displayId)) pairing.EnsureCode(displayId);
        // EnsureCode runs before GetOrAdd, so an unpaired display's default document already has a
        // code in its Pair.
        var state = _state.GetOrAdd(displayId, _ => CreateDefault(displayId, pairing));
        // PairingService owns pairing authority; this store's baseline/update documents cannot clear it.
        state.Pair = pairing.ToPairDto(displayId);
        return state;
    }

    /// <summary>
    /// Mutate the current state and assign it a new revision.
    /// Pairing is injected fresh each time so the pair summary is always up to date.
    /// </summary>
    public DisplayState Update(string displayId, PairingService pairing, Func<DisplayState, DisplayState> mut)
    {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        if (!pairing.IsPaired(displayId)) pairing.EnsureCode(displayId);
        var state = _state.GetOrAdd(displayId, _ => CreateDefault(displayId, pairing));

        // mut may edit the state in place or return a new object. Either way the revision comes
        // from the document read before it, so 41 becomes 42.
        var updated = mut(state);
        updated.Revision = state.Revision + 1;
        // Pair is set before Reconcile so reconciliation works on a document with current pairing.
        updated.Pair = pairing.ToPairDto(displayId);
        DisplayOperations.Reconcile(updated, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Store the mutated snapshot as the current state.
        _state[displayId] = updated;

        return updated;
    }

    /// <summary>
    /// Replace the Display's snapshot while preserving the ever-increasing revision needed by long polls.
    /// </summary>
    public DisplayState Reset(string displayId, PairingService pairing)
    {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        if (!pairing.IsPaired(displayId)) pairing.EnsureCode(displayId);

        var fresh = CreateDefault(displayId, pairing);
        // A missing entry starts at 1; otherwise the revision is one past the old one, so long
        // polls never see a revision repeat. Unlike Update, the fresh document is not reconciled
        // here.
        fresh.Revision = _state.TryGetValue(displayId, out var old) ? old.Revision + 1 : 1;
        _state[displayId] = fresh;
        return fresh;
    }

    private static DisplayState CreateDefault(string displayId, PairingService pairing)
    {
        // Both timestamps share one clock read.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new DisplayState
        {
            Mode = "idle",
            Pair = pairing.ToPairDto(displayId),
            Current = new DisplayCurrent(null, null, 1, null),
            Visualizer = new VisualizerDto("winamp"),
            Fullscreen = new FullscreenDto(false, null),
            Gallery = null,
            UpdatedAtMs = now,
            LastUpdatedAt = now,
            LastCommand = null
        };
    }
}
