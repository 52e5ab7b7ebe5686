namespace LansaZa.Api.Services;

/// <summary>
/// Authenticated encrypted-packet relay for the rollout-only private-photo flow.
///
/// The server never sees plaintext, keys, file names, or local paths. Every method
/// is scoped by a high-entropy opaque channel code; callers supply their current
/// authenticated pairing principal for access and clearing.
///
/// This is a last-item relay, not a durable inbox. A newly opened/shared item
/// supersedes stale pending packets; displayed or expired pixels are immutable.
/// </summary>
public sealed class PrivatePhotoRelay
{
    public const int MaxPacketBytes = 25_174_016; // frame + ≤24 MiB photo payload
    public const int MaxReceiptBytes = 2048;
    internal sealed class Delivery
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Reserved { get; set; }
        /// <summary>
        /// Continuations run asynchronously, so setting or cancelling these under _gate never runs
        /// an awaiting handler inside the lock.
        /// </summary>
        public TaskCompletionSource<byte[]> Packet { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<byte[]> Receipt { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>
    /// Each Display holds one pending channel and one visible item at a time.
    /// </summary>
    private string? _channel, _sender;
    private DateTimeOffset _expires;
    private Delivery? _delivery;
    private bool _showing;
    // Bounded by channel, token principal, and a non-sliding deadline; no packet/file state.
    private (string Channel, string Sender, DateTimeOffset Expires)? _visible;
    private readonly object _gate = new();

    internal void Open(string channel)
    {
        lock (_gate)
        {
            // Opening a code supersedes any pending delivery and sender. It does not clear a
            // visible item.
            ClosePending();
            _channel = channel;
            _expires = DateTimeOffset.UtcNow.AddMinutes(3);
        }
    }

    internal bool IsActive(string channel, Func<string, bool> paired)
    {
        lock (_gate)
        {
            // A visible item is checked first. Once its 12-hour deadline passes or its sender is
            // unpaired, both the item and the channel are closed.
            if (_visible is var visible && visible?.Channel == channel)
            {
                if (visible.Value.Expires > DateTimeOffset.UtcNow && paired(visible.Value.Sender)) return true;
                Close(channel);
                return false;
            }
            if (_channel != channel) return false;
            // Before any sender reserves, the channel needs only its 3-minute deadline. After
            // that, the sender must also stay paired.
            if (_expires > DateTimeOffset.UtcNow && (_sender is null || paired(_sender))) return true;
            ClosePending();
            return false;
        }
    }

    internal Delivery? Listen(string channel, Func<string, bool> paired)
    {
        lock (_gate)
        {
            // A new delivery opens only when none exists or the previous receipt has arrived, and
            // never while a photo is showing.
            if (_channel != channel || !IsActive(channel, paired) || _showing ||
                (_delivery is not null && !_delivery.Receipt.Task.IsCompletedSuccessfully)) return null;
            return _delivery = new Delivery();
        }
    }

    internal Delivery? Reserve(string channel, string token, Func<string, bool> paired, out bool waiting)
    {
        lock (_gate)
        {
            waiting = false;
            // The first token to reserve owns the channel until it is closed.
            if (_channel != channel || !IsActive(channel, paired) || _showing ||
                (_sender is not null && _sender != token)) return null;
            // A concurrent loser is transient, not a channel failure. Its handler
            // releases only its own token, so the winner cannot be cancelled.
            if (_delivery is not { Reserved: false } delivery) { waiting = true; return null; }

            _sender = token;
            delivery.Reserved = true;
            return delivery;
        }
    }

    internal bool Acknowledge(string channel, Guid id, byte[] receipt, bool showing, Func<string, bool> paired)
    {
        lock (_gate)
        {
            // A receipt is accepted only for the current reserved delivery whose packet has
            // arrived, and only once.
            if (_channel != channel || !IsActive(channel, paired) || _delivery is not { Reserved: true } delivery ||
                delivery.Id != id || !delivery.Packet.Task.IsCompletedSuccessfully ||
                !delivery.Receipt.TrySetResult(receipt)) return false;
            // Showing blocks further Listen and Reserve calls until the item is cleared or
            // expires.
            if (showing) { _showing = true; _visible = (channel, _sender!, DateTimeOffset.UtcNow.AddHours(12)); }
            return true;
        }
    }

    internal void Release(Delivery delivery)
    {
        lock (_gate)
        {
            // A stale handler must not drop a newer delivery that has since taken the slot.
            if (ReferenceEquals(_delivery, delivery)) _delivery = null;
            delivery.Packet.TrySetCanceled();
            delivery.Receipt.TrySetCanceled();
        }
    }

    internal bool ClearBy(string token, bool isPrincipal)
    {
        lock (_gate)
        {
            if (isPrincipal) { Close(); return true; }
            // This is computed before ClosePending, which sets _sender to null.
            var authorized = _sender == token || _visible?.Sender == token;
            if (_sender == token) ClosePending();
            if (_visible?.Sender == token) _visible = null;
            return authorized;
        }
    }

    internal void Close(string? channel = null)
    {
        lock (_gate)
        {
            // Targeted close must not erase the displayed item of a different channel.
            if (channel is null || _visible?.Channel == channel) _visible = null;
            if (channel is null || _channel == channel) ClosePending();
        }
    }

    /// <summary>
    /// Callers must hold _gate. Release takes the same lock again, which Monitor allows.
    /// </summary>
    private void ClosePending()
    {
        if (_delivery is { } delivery) Release(delivery);
        _channel = null; _sender = null; _showing = false;
    }
}
