using System.Collections.Concurrent;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

/// <summary>
/// One state snapshot per display ID. A single Api process serves every paired Display, and state is never shared between them.
/// </summary>
public sealed class DisplayRegistry
{
    private readonly ConcurrentDictionary<string, DisplayContext> _byDisplayId = new();
    private readonly ConcurrentDictionary<string, string> _secretToDisplayId = new();
    /// <summary>
    /// This is a cache from Remote token to display ID and may be stale. Hits are always rechecked
    /// against the owning context, and misses are rebuilt by scanning.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _tokenToDisplayId = new();
    /// <summary>
    /// One PairingService serves every display; every facade call scopes it by display ID.
    /// </summary>
    private readonly PairingService _pairingService = new(null);

    /// <summary>Gets the approved-device registry shared by every known Display.</summary>
    public PairingService Pairing => _pairingService;

    /// <summary>Creates or retrieves one Display's isolated state, media, and compatibility services.</summary>
    public DisplayContext GetOrCreate(string displayId)
    {
        // Trimming makes " tv " and "tv" the same context. Null, empty and whitespace all fall
        // back to "default", which is shared by every caller without an ID.
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        // Under contention ConcurrentDictionary may run this factory more than once, but only the
        // stored result is ever returned.
        return _byDisplayId.GetOrAdd(displayId, id =>
        {
            var store = new DisplayStateStore();
            // 1024L * 1024 * 1024 = 1,073,741,824, computed as a long.
            var images = new MediaFileStore(1024L * 1024 * 1024);
            return new DisplayContext(id, this, store, _pairingService, images);
        });
    }

    /// <summary>Enumerates currently initialized Display contexts.</summary>
    public IEnumerable<string> GetKnownDisplayIds() => _byDisplayId.Keys;

    /// <summary>Returns whether a Display has initialized runtime state without initializing one.</summary>
    public bool TryGetExisting(string displayId, out DisplayContext context)
    {
        // Unlike GetOrCreate, the ID is neither trimmed nor defaulted, so it must match the stored
        // key exactly. Nothing is created on a miss.
        return _byDisplayId.TryGetValue(displayId, out context!);
    }

    /// <summary>Resolves a Remote token to its Display, using the token index before scanning every Display context.</summary>
    public bool TryGetByToken(string token, out string displayId, out DisplayContext ctx)
    {
        displayId = "";
        ctx = null!;
        token = (token ?? "").Trim();
        if (string.IsNullOrWhiteSpace(token)) return false;

        // An index hit is trusted only after the owning context confirms the token. An entry left
        // behind by a re-pair or revoke falls through to the scan instead of resolving to the
        // wrong display.
        if (_tokenToDisplayId.TryGetValue(token, out var indexed)
            && !string.IsNullOrWhiteSpace(indexed)
            && _byDisplayId.TryGetValue(indexed, out var owner)
            && owner.Pairing.TokenEquals(token))
        {
            displayId = owner.DisplayId;
            ctx = owner;
            return true;
        }

        // Each context is asked in turn. The first one that accepts the token wins, and the index
        // is repaired for the next lookup.
        foreach (var kv in _byDisplayId)
        {
            var c = kv.Value;
            if (c.Pairing.TokenEquals(token))
            {
                displayId = c.DisplayId;
                ctx = c;
                _tokenToDisplayId[token] = displayId;
                return true;
            }
        }
        // No context accepts the token, so any stale index entry is dropped.
        _tokenToDisplayId.TryRemove(token, out _);
        return false;
    }

    /// <summary>Resolves an opaque image reference within the Display owning that reference.</summary>
    public bool TryGetImage(string streamId, out MediaFileStore.ImageItem? item)
    {
        item = null;
        if (string.IsNullOrWhiteSpace(streamId)) return false;
        // Image references are not keyed by display, so every display's store is searched. If two
        // stores held the same ID, whichever the dictionary enumerates first would win.
        foreach (var kv in _byDisplayId)
            if (kv.Value.Images.TryGet(streamId, out item)) return true;
        return false;
    }

    /// <summary>Mints a bootstrap credential from the current time and a new GUID.</summary>
    public static string MintSecret() => $"sec_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}";

    /// <summary>Applies a pairing token index transition.</summary>
    private void RegisterToken(string displayId, string token, string? oldToken)
    {
        displayId = (displayId ?? "").Trim();
        token = (token ?? "").Trim();
        oldToken = (oldToken ?? "").Trim();
        // The old token is removed before the new one is added, so passing the same value as both
        // leaves it mapped. A blank token or display ID only removes.
        if (!string.IsNullOrWhiteSpace(oldToken)) _tokenToDisplayId.TryRemove(oldToken, out _);
        if (!string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(displayId))
            _tokenToDisplayId[token] = displayId;
    }

    /// <summary>Removes a token from the token index.</summary>
    private void UnregisterToken(string token)
    {
        token = (token ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(token)) _tokenToDisplayId.TryRemove(token, out _);
    }

    /// <summary>
    /// Aggregates one Display's state, media, pairing authority, and temporary network observations.
    /// </summary>
    public sealed class DisplayContext
    {
        private readonly string _displayId;
        private readonly DisplayRegistry _registry;
        private readonly DisplayStateStore _stateStore;
        private readonly PairingService _pairing;
        private string? _displaySeenIp;
        private string? _pairedClientIp;
        /// <summary>
        /// An empty value means no secret has been minted yet. In this code it is assigned only
        /// while blank.
        /// </summary>
        private string _secret = "";
        /// <summary>
        /// Serializes minting so two first requests cannot each mint a different secret.
        /// </summary>
        private readonly object _secretLock = new();

        /// <summary>Gets this Display's media batch session.</summary>
        public MediaBatchSession Batches { get; } = new();

        /// <summary>Gets the Display's local music file catalog.</summary>
        public MusicFileStore MusicFiles { get; } = new();

        /// <summary>Gets the live microphone/system-audio session.</summary>
        public LiveAudioSession LiveAudio { get; } = new();

        /// <summary>Gets the Display-owned collaborative drawing surface.</summary>
        public DrawingSession Drawing { get; } = new();

        /// <summary>Gets the art preparation session for this Display.</summary>
        public ArtPreparationSession ArtPreparation { get; } = new(null);

        /// <summary>Gets the private photo relay for this Display.</summary>
        public PrivatePhotoRelay PrivatePhotos { get; } = new();

        /// <summary>Exposes the paired Display's Spotify session without making it a public state/history field.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public SpotifyAccountSession Spotify { get; } = new();

        /// <summary>Records the presence the Display reports.</summary>
        public DisplayPresence Presence { get; } = new(null);

        /// <summary>Creates one context around its durable state, pairing slice, and isolated media directory.</summary>
        public DisplayContext(string displayId, DisplayRegistry reg, DisplayStateStore stateStore, PairingService pairing, MediaFileStore images)
        {
            _displayId = displayId;
            _registry = reg;
            _stateStore = stateStore;
            _pairing = pairing;
            // Both facades share this context's store and pairing slice. Pairing also gets the
            // registry so every pairing change keeps the token index in step.
            State = new StateFacade(_displayId, _stateStore, _pairing, LiveAudio, Presence);
            Pairing = new PairingFacade(_displayId, _pairing, _registry);
            Images = images;
        }

        /// <summary>Gets this context's immutable display identifier.</summary>
        public string DisplayId => _displayId;

        /// <summary>Gets the immutable bootstrap secret, or an empty string before lazy creation.</summary>
        public string DisplaySecret => _secret;

        /// <summary>Legacy name for the immutable bootstrap secret used by older Display builds.</summary>
        public string Secret => _secret;

        /// <summary>Durable state, command, and long-poll facade scoped to this Display.</summary>
        public StateFacade State { get; }

        /// <summary>Display-scoped pairing facade.</summary>
        public PairingFacade Pairing { get; }

        /// <summary>Image store scoped to this Display.</summary>
        public MediaFileStore Images { get; }

        /// <summary>Stops a revoked remote's microphone without disturbing another guest's active session.</summary>
        public void EndLiveAudioForRemote(string token)
        {
            // The ownership check and the stop run inside State.Update, so they are ordered with
            // other state writes and the revision bump wakes long polls. Update advances the
            // revision even when nothing here changes.
            State.Update(state =>
            {
                // Only a session owned by this token is stopped; another guest's live audio keeps
                // running.
                if (!LiveAudio.IsOwnedBy(token)) return state;
                LiveAudio.Stop();
                if (state.Music.Live is not null)
                {
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Music is rebuilt keeping only Volume, so every other field, including Live,
                    // returns to its default. SeekRevision still moves forward, for example from 4
                    // to 5.
                    state.Music = new MusicState { Volume = state.Music.Volume, UpdatedAtMs = now, SeekRevision = state.Music.SeekRevision + 1 };
                    state.LastUpdatedAt = state.UpdatedAtMs = now;
                }
                return state;
            });
        }

        /// <summary>Gets the source IP of the Display's most recent probe (ephemeral, volatile, never persisted).</summary>
        public string? DisplaySeenIp => _displaySeenIp;

        /// <summary>Gets the source IP of the Remote that paired this Display (ephemeral, volatile, never persisted).</summary>
        public string? PairedClientIp => _pairedClientIp;

        /// <summary>Records the Display's latest source IP and marks its presence as seen.</summary>
        public void UpdateDisplaySeenIp(string ip)
        {
            // A null ip is stored as "" rather than null.
            _displaySeenIp = (ip ?? "").Trim();
            Presence.Seen(_displaySeenIp);
        }

        /// <summary>Records the Remote's source IP captured at pairing (volatile, never persisted).</summary>
        public void SetPairedClientIp(string ip) => _pairedClientIp = (ip ?? "").Trim();

        /// <summary>Clear the volatile IP bindings after one Display is removed.</summary>
        public void ClearNetworkBindings()
        {
            _displaySeenIp = null;
            _pairedClientIp = null;
        }

        /// <summary>Atomically creates a missing secret or verifies a supplied one within this display's lock.</summary>
        public bool TryGetOrCreateSecret(string provided, out string secret)
        {
            lock (_secretLock)
            {
                secret = "";
                // The first caller receives the newly minted secret without presenting one; every
                // later caller must present it.
                if (string.IsNullOrWhiteSpace(_secret))
                {
                    _secret = MintSecret();
                    _registry._secretToDisplayId[_secret] = _displayId;
                }
                else if (!SecretEquals(provided ?? ""))
                    return false;

                secret = _secret;
                return true;
            }
        }

        /// <summary>Compares a supplied bootstrap secret with this Display's immutable credential.</summary>
        public bool SecretEquals(string provided)
        {
            // A blank on either side never matches. The comparison is ordinal, so case differences
            // fail.
            if (string.IsNullOrWhiteSpace(_secret) || string.IsNullOrWhiteSpace(provided)) return false;
            return string.Equals(_secret, provided, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Gives each route one state object while serializing update/read transitions and waking long polls.
    /// The store remains the durable snapshot; this gate provides single-process ordering around it.
    /// </summary>
    public sealed class StateFacade
    {
        private readonly object _gate = new();
        /// <summary>
        /// Completed once per Update and then replaced. Long-pollers await whichever instance was
        /// current when they checked the revision.
        /// </summary>
        private TaskCompletionSource<bool> _changed = NewSignal();
        private string _displayId;
        private DisplayStateStore _store;
        private PairingService _pairing;
        private LiveAudioSession _liveAudio;
        private DisplayPresence _presence;

        /// <summary>Creates a serialized facade that contains its Display identity and its backing durable services.</summary>
        public StateFacade(string displayId, DisplayStateStore store, PairingService pairing, LiveAudioSession liveAudio, DisplayPresence presence)
        {
            _displayId = displayId;
            _store = store;
            _pairing = pairing;
            _liveAudio = liveAudio;
            _presence = presence;
        }

        /// <summary>
        /// RunContinuationsAsynchronously stops woken waiters from running their continuations
        /// inline on the thread completing the signal, which holds _gate at that moment.
        /// </summary>
        private static TaskCompletionSource<bool> NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Reads a reconciled deep copy of the state so read-only adjustments never reach the stored document.
        /// </summary>
        public DisplayState Get()
        {
            lock (_gate)
            {
                // _store.Get refreshes the stored Pair before copying, so the copy carries current
                // pairing.
                var snapshot = _store.Get(_displayId, _pairing);
                // The JSON round-trip gives a deep copy, and everything below edits only that
                // copy. Only members System.Text.Json serializes survive; anything it skips reads
                // back as its default.
                var state = System.Text.Json.JsonSerializer.Deserialize<DisplayState>(
                    System.Text.Json.JsonSerializer.Serialize(snapshot));
                var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                DisplayOperations.Reconcile(state!, now);
                state!.ScreenName = _presence.Name;
                // Public state is the volatile read path for visible art; keep licensing evidence on the server.
                var art = state.Art;
                if (art is not null)
                {
                    // Works without Rights pass through unchanged. The rest keep their rights, but
                    // with empty RightsEvidence and null Images.
                    art.Items = art.Items.Select(work =>
                    {
                        var rights = work.Rights;
                        return rights is null ? work : work with
                        {
                            Rights = rights with { RightsEvidence = [], Images = null },
                        };
                    }).ToList();
                }
                // Null while unpaired; otherwise built from the display ID and the current
                // AccessRevision.
                state.ArtAccess = state.Pair.Paired
                    ? ArtProviders.ArtImageAccess.Create(_displayId, state.Pair.AccessRevision)
                    : null;
                // Expose only the current slide descriptor and active stream ID. The full photo catalog stays in Gallery.Items.
                if (state.Mode == "media" && state.Gallery is { Layout: "slideshow", Items.Count: > 0 } gallery)
                {
                    var item = gallery.Items[gallery.IndexAt(now)];
                    gallery.ActiveStreamId = item.StreamId;
                    // Reconcile the wire-only current descriptor for response without writing it back.
                    state.Current = new DisplayCurrent(item.StreamId, item.Filename, item.Version, item.ContentType);
                }
                return state;
            }
        }

        /// <summary>Mutates durable state once, returns that snapshot, and signals waiting long-poll readers.</summary>
        public DisplayState Update(Func<DisplayState, DisplayState> f)
        {
            lock (_gate)
            {
                // _store.Update bumps Revision and refreshes Pair. This lock is what makes its
                // read-modify-write atomic per display.
                var state = _store.Update(_displayId, _pairing, f);
                // Aligns the live-audio session with the stored Live ID, which is null when no
                // live music is set.
                _liveAudio.Reconcile(state.Music.Live?.Id);
                // Swapping in a fresh signal and completing the old one both happen under _gate,
                // so no waiter can ever capture a signal that has already completed.
                var next = NewSignal();
                var completed = _changed;
                _changed = next;
                completed.TrySetResult(true);
                return state;
            }
        }

        /// <summary>Replaces the Display's operational state with a fresh default document.</summary>
        public DisplayState Reset()
        {
            // Going through Update means a reset also refreshes Pair, reconciles and wakes
            // pollers. The revision ends one past the old value either way: 7 becomes 8, because
            // Update recomputes it from the state it read before the reset.
            return Update(_ => _store.Reset(_displayId, _pairing));
        }

        /// <summary>Returns at once when the revision has moved on; otherwise waits for the next update, the timeout, or cancellation.</summary>
        public async Task WaitForChangeAsync(long revision, int waitMs, CancellationToken cancellation)
        {
            Task wait;
            lock (_gate)
            {
                // The revision check and the signal capture share one lock, so an update cannot
                // land between them and be missed.
                if (_store.Get(_displayId, _pairing).Revision != revision) return;
                wait = _changed.Task;
            }
            try
            {
                // A timeout is swallowed and the caller simply re-reads. Cancellation is not
                // caught and surfaces as OperationCanceledException. A waitMs of 0 returns at once
                // unless the signal already completed.
                await wait.WaitAsync(TimeSpan.FromMilliseconds(waitMs), cancellation);
            }
            catch (TimeoutException)
            {
            }
        }
    }

    /// <summary>
    /// Adapts concurrent PairingService authorization methods into a single-Display API surface.
    /// Token index updates to the registry are made here alongside each pairing change.
    /// </summary>
    public sealed class PairingFacade
    {
        private readonly string _displayId;
        private readonly PairingService _pairing;
        private readonly DisplayRegistry _registry;

        /// <summary>Captures the PairingService and token index for one concrete Display.</summary>
        public PairingFacade(string displayId, PairingService pairing, DisplayRegistry registry)
        {
            _displayId = displayId;
            _pairing = pairing;
            _registry = registry;
        }

        /// <summary>Gets the current pairing tier.</summary>
        public string Tier => _pairing.Tier;

        /// <summary>Gets the Remote limit.</summary>
        public int MaxRemotes => _pairing.MaxRemotes;

        /// <summary>Returns the Display's transfer code, generating one when absent.</summary>
        public string Code { get { _pairing.EnsureCode(_displayId); return _pairing.GetOrCreate(_displayId).Code; } }

        /// <summary>Returns the active transfer code's expiry time, generating one when absent.</summary>
        public long? CodeExpiresAtMs { get { _pairing.EnsureCode(_displayId); return _pairing.GetOrCreate(_displayId).CodeExpiresAtMs; } }
        /// <summary>Exposes the Display's current authority revision.</summary>
        public long AccessRevision => _pairing.ToPairDto(_displayId).AccessRevision;

        /// <summary>Exposes the latest paired instant for health reporting.</summary>
        public long? PairedAtMs => _pairing.ToPairDto(_displayId).PairedAtMs;

        /// <summary>Exposes the latest paired label for health reporting.</summary>
        public string? PairedToLabel => _pairing.ToPairDto(_displayId).PairedToLabel;
        /// <summary>Reports how many remotes are currently paired.</summary>
        public int ConnectedCount => _pairing.Members(_displayId).Count();

        /// <summary>Returns whether this Display has a live Remote owner.</summary>
        public bool IsPaired() => _pairing.IsPaired(_displayId);

        /// <summary>Creates or retrieves this Display's transfer code.</summary>
        public void EnsureCode() => _pairing.EnsureCode(_displayId);

        /// <summary>
        /// Replaces the Display pairing record and updates lookup indexes.
        /// Spotify, drawing, and live audio are reset with the old pairing.
        /// </summary>
        public void SetPaired(string token, string label)
        {
            // The previous room is requested before SetPaired replaces it; those are the tokens
            // dropped from the index below.
            var old = _pairing.Members(_displayId);
            var context = _registry.GetOrCreate(_displayId);
            _pairing.SetPaired(_displayId, token, label);
            // The new pairing starts with no Spotify session, a reset canvas and no live audio.
            context.Spotify.Clear();
            context.Drawing.Reset();
            context.LiveAudio.Stop();
            // Old tokens are unindexed before the new one is registered, so a token that was also
            // in the old room still ends up mapped.
            foreach (var member in old) _registry.UnregisterToken(member.Token);
            _registry.RegisterToken(_displayId, token, null);
        }

        /// <summary>Removes this Display's paired room and all cross-context token bindings.</summary>
        public void Reset()
        {
            // Unlike SetPaired, the canvas is left as it is; only Spotify and live audio are
            // cleared.
            var old = _pairing.Members(_displayId);
            _pairing.Disconnect(_displayId);
            var context = _registry.GetOrCreate(_displayId);
            context.Spotify.Clear();
            context.LiveAudio.Stop();
            // Nothing is registered here, so after a reset this display has no indexed Remote.
            foreach (var member in old) _registry.UnregisterToken(member.Token);
        }

        /// <summary>Claims the missing owner role and immediately adds its opaque token to the registry index.</summary>
        public bool TryClaimOwner(string code, string token, string label, string ip)
        {
            // The index changes only on success, so a failed claim leaves no entry.
            if (!_pairing.TryClaimOwner(_displayId, code, token, label, ip, out _)) return false;
            _registry.RegisterToken(_displayId, token, null);
            return true;
        }

        /// <summary>Issues an invitation for the supplied active remote token.</summary>
        public bool TryCreateInvite(string token, out string inviteCode, out long expiresAtMs) => _pairing.TryCreateInvite(_displayId, token, out inviteCode, out expiresAtMs);

        /// <summary>Returns whether the invite code matches this Display's current invite.</summary>
        public bool InviteMatches(string inviteCode) => _pairing.InviteMatches(_displayId, inviteCode);

        /// <summary>Adds a guest and indexes its opaque token within this Display only.</summary>
        public bool TryJoin(string inviteCode, string token, string label, string ip)
        {
            if (!_pairing.TryJoin(_displayId, inviteCode, token, label, ip, out _)) return false;
            _registry.RegisterToken(_displayId, token, null);
            return true;
        }

        /// <summary>Clears an invite code that matches the calling token.</summary>
        public bool RevokeInvite(string token) => _pairing.RevokeInvite(_displayId, token);

        /// <summary>Revokes another remote and removes its Display-scoped token index entry.</summary>
        public bool RevokeGuest(string token, out PairingService.RemoteMember? removed)
        {
            // The removed guest's token is unindexed, not the caller's, and its live audio ends
            // only if that guest owns the session.
            bool ok = _pairing.RevokeGuest(_displayId, token, out removed);
            if (ok && removed is not null)
            {
                _registry.UnregisterToken(removed.Token);
                _registry.GetOrCreate(_displayId).EndLiveAudioForRemote(removed.Token);
            }
            return ok;
        }

        /// <summary>Removes the caller and its Display-scoped token index entry.</summary>
        public bool Leave(string token, out PairingService.RemoteMember? removed)
        {
            // Here the caller is the one removed, so its own token is unindexed.
            bool ok = _pairing.Leave(_displayId, token, out removed);
            if (ok)
            {
                _registry.UnregisterToken(token);
                _registry.GetOrCreate(_displayId).EndLiveAudioForRemote(token);
            }
            return ok;
        }

        /// <summary>Resolves one of this Display's remote records by opaque token.</summary>
        public PairingService.RemoteMember? Member(string token) => _pairing.GetMember(_displayId, token);

        /// <summary>Returns whether the calling token is this Display's owner.</summary>
        public bool IsOwner(string token) => _pairing.IsOwner(_displayId, token);

        /// <summary>Builds the dashboard's owner/member list plus any pending request.</summary>
        public object Session(string token) => _pairing.Session(_displayId, token);

        /// <summary>Promotes another current remote in this Display's room.</summary>
        public bool TransferOwnership(string token, string guestId) => _pairing.TransferOwnership(_displayId, token, guestId);

        /// <summary>Opens the owner-takeover approval handshake in this Display only.</summary>
        public PairingService.TakeoverRequest RequestTakeover(string token) => _pairing.RequestTakeover(_displayId, token);

        /// <summary>Cancels this Display's pending owner-claim request.</summary>
        public bool CancelTakeover(string token) => _pairing.CancelTakeover(_displayId, token);

        /// <summary>Approves or rejects a request bound to this Display.</summary>
        public bool ResolveTakeover(string requestId, bool approve) => _pairing.ResolveTakeover(_displayId, requestId, approve);

        /// <summary>Returns this Display's current token.</summary>
        public string Token() => _pairing.GetToken(_displayId);

        /// <summary>Compares a provided bearer with only this Display's current token.</summary>
        public bool TokenEquals(string provided) => _pairing.TokenEquals(_displayId, provided);

        /// <summary>Projects this Display's pairing summary for its state document.</summary>
        public PairDto ToPairDto() => _pairing.ToPairDto(_displayId);
    }
}
