/*
 * Decides which media batch id is current for each member and rejects stale or superseded
 * registrations. Every id is bound to the member that first registers it, and the call is
 * forwarded to that member's lane. Each lane keeps one active id and remembers recently retired
 * ids. It compares request orders from one shared increasing counter, so an older request cannot
 * displace a newer batch.
 */
using System.Collections.Concurrent;

namespace LansaZa.Api.Services;

internal sealed class MediaBatchLane
{
    private readonly object _gate = new();
    private readonly HashSet<string> _retired = [];
    private readonly Queue<string> _retiredOrder = [];
    private string? _active;
    private string? _member;
    private long _started;
    private long _minimumOrder;
    /// <summary>
    /// Shared by all lanes, so orders are comparable across members.
    /// </summary>
    private static long _requestOrder;

    public static long NextOrder() => Interlocked.Increment(ref _requestOrder);
    /// <summary>
    /// Example: with A active from order 10, B at order 7 is refused. B at order 12 retires A and
    /// starts at 12. A at order 15 is then refused because A is retired. Re-registering the active
    /// id needs the same member and keeps the earliest order.
    /// </summary>
    public bool Register(string id, long requestOrder, string? memberId = null, Func<bool>? mayRegister = null)
    {
        lock (_gate)
        {
            if (mayRegister is not null && !mayRegister()) return false;
            if (_retired.Contains(id) || requestOrder < _minimumOrder) return false;
            if (_active == id)
            {
                if (_member != memberId) return false;
                _started = Math.Min(_started, requestOrder);
                return true;
            }
            if (_active is not null && requestOrder < _started) return false;
            Retire();
            _active = id;
            _member = memberId;
            _started = requestOrder;
            return true;
        }
    }

    public bool IsActive(string id, string? memberId = null)
    {
        lock (_gate) return _active == id && (memberId is null || _member == memberId);
    }

    public void Cancel()
    {
        lock (_gate)
        {
            Retire();
            _active = null;
            _member = null;
            // Orders taken before this cancel are refused afterwards, even for ids never seen.
            _minimumOrder = NextOrder();
        }
    }

    public void CancelForMember(string memberId)
    {
        lock (_gate) if (_member == memberId) Cancel();
    }

    private void Retire()
    {
        if (_active is null || !_retired.Add(_active)) return;
        _retiredOrder.Enqueue(_active);
        // Only the last 64 retired ids are remembered; older ones drop out and could be registered
        // again.
        if (_retiredOrder.Count > 64) _retired.Remove(_retiredOrder.Dequeue());
    }
}

public sealed class MediaBatchSession
{
    private readonly ConcurrentDictionary<string, MediaBatchLane> _lanes = new();
    private readonly ConcurrentDictionary<string, string> _owners = new();

    public static long NextOrder() => MediaBatchLane.NextOrder();
    public bool Register(string id, long order, string? memberId = null, Func<bool>? mayRegister = null)
    {
        // A null member shares the lane and ownership keyed by an empty string.
        var member = memberId ?? "";
        // At most 4096 ids are tracked. An id is bound to the first member that registers it until
        // Cancel clears the owners, or until room is needed and no lane holds it active any more.
        if (_owners.Count >= 4096 && !_owners.ContainsKey(id))
            foreach (var owner in _owners) if (!IsActive(owner.Key)) _owners.TryRemove(owner);
        if (_owners.Count >= 4096 && !_owners.ContainsKey(id)) return false;
        if (_owners.GetOrAdd(id, member) != member) return false;
        return _lanes.GetOrAdd(member, _ => new()).Register(id, order, memberId, mayRegister);
    }

    /// <summary>
    /// Without a member, the id counts as active if any lane holds it active.
    /// </summary>
    public bool IsActive(string id, string? memberId = null) => memberId is null
        ? _lanes.Values.Any(l => l.IsActive(id))
        : _lanes.TryGetValue(memberId, out var lane) && lane.IsActive(id, memberId);

    /// <summary>
    /// Unlike CancelForMember, this also forgets every id's owner.
    /// </summary>
    public void Cancel()
    {
        foreach (var lane in _lanes.Values) lane.Cancel();
        _owners.Clear();
    }

    public void CancelForMember(string memberId)
    {
        if (_lanes.TryGetValue(memberId, out var lane)) lane.Cancel();
    }
}
