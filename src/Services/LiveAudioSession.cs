/*
 * Keeps at most one live audio Source per session and passes raw PCM chunks from its single
 * uploader to a listener through a small bounded channel. The session lock guards which Source is
 * current and stops that Source whenever it is replaced, reconciled away or cleared; Find never
 * returns a stopped Source. A Source's flags are ints changed with Interlocked, so requests claim
 * them without that lock.
 */
using LansaZa.Api.Models;
using System.Buffers.Binary;
using System.Threading.Channels;

namespace LansaZa.Api.Services;

public sealed class LiveAudioSession
{
    private readonly object _gate = new();
    private Source? _current;

    public Source Start(string ownerToken, string ownerMemberId)
    {
        lock (_gate)
        {
            _current?.Stop();
            return _current = new Source(ownerToken, ownerMemberId);
        }
    }

    public Source? Find(string id)
    {
        lock (_gate)
        {
            var source = _current;
            return source is not null && !source.IsStopped && source.Id == id ? source : null;
        }
    }

    public bool IsOwnedBy(string token)
    {
        lock (_gate) return _current?.IsOwnedBy(token) == true;
    }

    /// <summary>
    /// Drops the current Source unless its id equals liveId; a null liveId always drops it.
    /// </summary>
    public void Reconcile(string? liveId)
    {
        lock (_gate)
        {
            if (_current is null || _current.Id == liveId) return;
            _current.Stop();
            _current = null;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _current?.Stop();
            _current = null;
        }
    }

    public sealed class Source
    {
        /// <summary>
        /// The largest chunk an upload pass reads. At 48 kHz stereo PCM16 that is 960 four-byte
        /// frames, or 20 ms.
        /// </summary>
        public const int FrameBytes = 3840;
        private readonly string _ownerToken;
        private readonly string _ownerMemberId;
        /// <summary>
        /// These are 0/1 flags. Only _listener is ever reset, so the upload, the first frame and
        /// the first signal each happen once per Source.
        /// </summary>
        private int _uploader;
        private int _listener;
        private int _firstFrame;
        private int _hasSignal;
        private readonly CancellationTokenSource _stopped = new();
        /// <summary>
        /// When 8 chunks are waiting, the oldest is dropped, so a slow or absent listener never
        /// blocks the uploader.
        /// </summary>
        private readonly Channel<byte[]> _frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        });

        public Source(string ownerToken, string ownerMemberId)
        {
            _ownerToken = ownerToken;
            _ownerMemberId = ownerMemberId;
        }
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public CancellationToken Stopped => _stopped.Token;
        public bool IsStopped => _stopped.IsCancellationRequested;
        public bool HasSignal => Volatile.Read(ref _hasSignal) == 1;
        public bool ReceiverConnected => Volatile.Read(ref _listener) == 1;
        public bool IsOwnedBy(string token) => string.Equals(_ownerToken, token, StringComparison.Ordinal);
        public LiveMusic Describe() => new() { Id = Id, OwnerMemberId = _ownerMemberId };
        public bool TryUpload() => !IsStopped && Interlocked.CompareExchange(ref _uploader, 1, 0) == 0;

        public bool TryListen() => !IsStopped && Interlocked.CompareExchange(ref _listener, 1, 0) == 0;

        public void ReleaseListener() => Interlocked.Exchange(ref _listener, 0);

        /// <summary>
        /// Copies the chunk because the caller reuses its buffer. Until a signal is seen, it scans
        /// 16-bit little-endian samples for one outside -16..16. Returns true only for the first
        /// chunk and for the chunk in which a signal is first found.
        /// </summary>
        public bool Publish(ReadOnlySpan<byte> bytes)
        {
            if (bytes.IsEmpty || IsStopped) return false;
            var firstSignal = false;
            if (!HasSignal)
            {
                for (var index = 0; index + 1 < bytes.Length; index += 2)
                {
                    var sample = BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(index, 2));
                    if (sample > 16 || sample < -16)
                    {
                        firstSignal = Interlocked.CompareExchange(ref _hasSignal, 1, 0) == 0;
                        break;
                    }
                }
            }
            _frames.Writer.TryWrite(bytes.ToArray());
            return Interlocked.CompareExchange(ref _firstFrame, 1, 0) == 0 || firstSignal;
        }

        public ValueTask<byte[]> ReadAsync(CancellationToken cancellation) => _frames.Reader.ReadAsync(cancellation);

        /// <summary>
        /// Also discards queued chunks, so a waiting listener sees the channel close at once
        /// instead of playing stale audio.
        /// </summary>
        public void Stop()
        {
            if (_stopped.IsCancellationRequested) return;
            _stopped.CancelAsync();
            _frames.Writer.TryComplete();
            while (_frames.Reader.TryRead(out _)) { }
        }
    }
}
