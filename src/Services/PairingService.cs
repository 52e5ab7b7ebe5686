/*
 * Tracks, per display id, which remote controls are paired with a display: at most one owner plus
 * guests, up to MaxRemotes members in total. An unowned display shows a six-digit code that the
 * first remote uses to claim ownership. The owner can then issue a hashed, expiring invite for a
 * guest, hand ownership over, or approve a takeover that a guest requests. All data for a display
 * lives in one PairingState, and methods that touch it lock that state's Gate. Guest removal,
 * ownership transfer, takeover changes and disconnect increment AccessRevision, which expires
 * short-lived handoff links created before the change.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

public sealed class PairingService(TimeProvider? clock = null)
{
    /// <summary>
    /// Keyed by the trimmed display id, with blank ids folded into "default". Nothing here ever
    /// removes an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PairingState> _byDisplayId = new();
    /// <summary>
    /// Every expiry check reads time through this, and it falls back to the system clock when none
    /// is injected.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    public const int FreeRemotes = 2;
    /// <summary>
    /// Unix milliseconds, the same unit as every *AtMs field.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Members is keyed by bearer token, so token lookups are direct while lookups by public Id
    /// scan the values. Handoffs is keyed by the hex SHA-256 of a link code. For invites, only a
    /// hash is kept as well.
    /// </summary>
    public sealed class PairingState
    {
        internal readonly object Gate = new();
        internal readonly Dictionary<string, RemoteMember> Members = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, RemoteHandoff> Handoffs = new(StringComparer.Ordinal);
        internal byte[]? InviteHash;
        internal long? InviteExpiresAtMs;
        internal TakeoverRequest? Takeover;
        /// <summary>
        /// Stamped onto each handoff when it is created; any later increment makes PruneHandoffs
        /// discard that handoff.
        /// </summary>
        internal long AccessRevision;
        public string? Code { get; internal set; }
        public long? CodeExpiresAtMs { get; internal set; }
    }

    /// <summary>
    /// Token and BoundIp are excluded from JSON, so serializing a member does not emit its bearer
    /// token or bound address.
    /// </summary>
    public sealed record RemoteMember(
        string Id,
        [property: System.Text.Json.Serialization.JsonIgnore] string Token,
        string Role,
        string Label,
        long JoinedAtMs,
        [property: System.Text.Json.Serialization.JsonIgnore] string? BoundIp);

    public sealed record TakeoverRequest(string Id, string MemberId, string Label, long ExpiresAtMs);
    internal sealed record RemoteHandoff(string Token, string Target, long Revision, long ExpiresAtMs);

    /// <summary>
    /// Creates state lazily, so even read-only calls such as IsPaired add an entry for an unknown
    /// display id.
    /// </summary>
    public PairingState GetOrCreate(string displayId) =>
        _byDisplayId.GetOrAdd(string.IsNullOrWhiteSpace(displayId) ? "default" : displayId.Trim(), _ => new PairingState());

    public string Tier => "free";
    public int MaxRemotes => FreeRemotes;
    /// <summary>
    /// The claim, reset and transfer paths keep at most one member with the "owner" role.
    /// </summary>
    private static RemoteMember? Owner(PairingState state) => state.Members.Values.FirstOrDefault(member => member.Role == "owner");
    private static bool IsOwner(PairingState state, string token) => state.Members.TryGetValue(token, out var member) && member.Role == "owner";
    /// <summary>
    /// Blank labels get a default based on role; other labels are trimmed and cut to 80 characters,
    /// so a 100-character label keeps its first 80. The Id is "remote_" followed by 32 hex digits.
    /// </summary>
    private static RemoteMember Member(string token, string role, string? label, string? ip, long now) =>
        new($"remote_{Guid.NewGuid():N}", token, role, string.IsNullOrWhiteSpace(label) ? (role == "owner" ? "Principal Remote" : "Guest Remote") : label.Trim()[..Math.Min(80, label.Trim().Length)], now, ip);
    private static byte[] HashInvite(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));
    private bool InvitationMatches(PairingState state, string value)
    {
        // Rejects empty or over-long values before hashing. The negated comparison is also false
        // when the expiry is null, so a missing expiry counts as expired.
        if (value.Length == 0 || value.Length > 128 || state.InviteHash is null || !(state.InviteExpiresAtMs > Now)) return false;
        // Compares the stored hash with the hash of the candidate without stopping at the first
        // differing byte.
        return CryptographicOperations.FixedTimeEquals(state.InviteHash, HashInvite(value));
    }
    private static void ClearInvitation(PairingState state) { state.InviteHash = null; state.InviteExpiresAtMs = null; }

    public void EnsureCode(string displayId)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            // Leaves an owned display without a new code and keeps an unexpired one. The null-safe
            // negation treats a code with no expiry as still valid.
            if (Owner(state) != null || (state.Code is not null && !(state.CodeExpiresAtMs <= Now))) return;
            // Range 0 to 999999, zero-padded, so 4217 becomes "004217"; it is valid for five
            // minutes.
            state.Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            state.CodeExpiresAtMs = Now + 5 * 60_000L;
        }
    }

    public bool IsPaired(string displayId)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate) return Owner(state) is not null;
    }

    public bool TryClaimOwner(string displayId, string code, string token, string? label, string? ip, out RemoteMember? member)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            member = null;
            // Claiming needs an unowned display, an exact code match and an unexpired code.
            // Dictionary.Add throws if the token is already a key.
            if (Owner(state) != null || state.Code != code || state.CodeExpiresAtMs is null || state.CodeExpiresAtMs <= Now) return false;
            member = Member(token, "owner", label, ip, Now);
            state.Members.Add(token, member);
            // Consuming the code prevents a second claim with it, and any leftover invite is
            // dropped.
            state.Code = null;
            state.CodeExpiresAtMs = null;
            ClearInvitation(state);
            return true;
        }
    }

    public void SetPaired(string displayId, string token, string? label)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            // Replaces every member with a single owner without checking a code. Clearing Handoffs
            // here drops outstanding links, even though AccessRevision is not incremented.
            state.Handoffs.Clear();
            state.Members.Clear();
            state.Members.Add(token, Member(token, "owner", label, null, Now));
            state.Code = null;
            state.CodeExpiresAtMs = null;
            ClearInvitation(state);
        }
    }

    public RemoteMember? GetMember(string displayId, string? token)
    {
        var state = GetOrCreate(displayId);
        // TokenEquals filters out null and blank tokens before reaching this lookup.
        lock (state.Gate) return state.Members.GetValueOrDefault(token!);
    }

    public RemoteMember[] Members(string displayId)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate) return state.Members.Values.ToArray();
    }

    public string? GetToken(string displayId)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate) return Owner(state)?.Token;
    }
    /// <summary>
    /// True for any member, owner or guest.
    /// </summary>
    public bool TokenEquals(string displayId, string? provided) => !string.IsNullOrWhiteSpace(provided) && GetMember(displayId, provided) != null;
    public bool IsOwner(string displayId, string? provided) { var state = GetOrCreate(displayId); lock (state.Gate) return IsOwner(state, provided!); }

    public bool TryCreateInvite(string displayId, string ownerToken, out string inviteCode, out long expiresAtMs)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            inviteCode = ""; expiresAtMs = 0;
            // Only the owner can invite, and only while there is room. With two slots that means
            // the owner is alone.
            if (!IsOwner(state, ownerToken) || state.Members.Count >= MaxRemotes) return false;
            // The code is "invite_" plus 48 hex digits. Only its hash is stored, and a new invite
            // overwrites the previous one, so at most one is active at a time.
            inviteCode = "invite_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            expiresAtMs = Now + 5 * 60_000L;
            state.InviteHash = HashInvite(inviteCode);
            state.InviteExpiresAtMs = expiresAtMs;
            return true;
        }
    }

    public bool InviteMatches(string displayId, string value)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate) return InvitationMatches(state, value);
    }

    public bool TryJoin(string displayId, string? inviteCode, string token, string? label, string? ip, out RemoteMember? member)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            member = null;
            // Joining needs an existing owner, a free slot and a matching live invite. A null code
            // becomes "", which InvitationMatches rejects.
            if (Owner(state) == null || state.Members.Count >= MaxRemotes || !InvitationMatches(state, inviteCode ?? "")) return false;
            member = Member(token, "guest", label, ip, Now);
            state.Members.Add(token, member);
            // Clearing the invite makes it single-use.
            ClearInvitation(state);
            return true;
        }
    }

    public bool RevokeInvite(string displayId, string ownerToken)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate) { if (!IsOwner(state, ownerToken)) return false; ClearInvitation(state); return true; }
    }

    public bool RevokeGuest(string displayId, string ownerToken, out RemoteMember? removed)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            removed = null;
            if (!IsOwner(state, ownerToken)) return false;
            // With two slots there is at most one guest. The call still returns true when there is
            // no guest, after clearing the invite and takeover.
            removed = state.Members.Values.FirstOrDefault(member => member.Role == "guest");
            if (removed != null) state.Members.Remove(removed.Token);
            ClearInvitation(state);
            state.Takeover = null;
            // The increment makes PruneHandoffs discard the removed guest's links, and every link
            // made before this revision.
            state.AccessRevision++;
            return true;
        }
    }

    public bool Leave(string displayId, string token, out RemoteMember? removed)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            removed = state.Members.GetValueOrDefault(token);
            // Only guests can leave; an owner token gets false and stays paired.
            if (removed?.Role != "guest") { removed = null; return false; }
            state.Members.Remove(token);
            state.Takeover = null;
            state.AccessRevision++;
            return true;
        }
    }

    private TakeoverRequest? Pending(PairingState state)
    {
        var request = state.Takeover;
        // An expired request is treated as absent but stays in the field until it is overwritten
        // or cleared.
        return request is null || request.ExpiresAtMs <= Now ? null : request;
    }

    private static void Transfer(PairingState state, RemoteMember owner, RemoteMember guest)
    {
        // The records are immutable, so `with` builds copies under the same token keys, swapping
        // roles while keeping Id, label and join time.
        state.Members[owner.Token] = owner with { Role = "guest" };
        state.Members[guest.Token] = guest with { Role = "owner" };
        ClearInvitation(state);
        state.Takeover = null;
        state.AccessRevision++;
    }

    public bool TransferOwnership(string displayId, string ownerToken, string guestId)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            if (!IsOwner(state, ownerToken)) return false;
            // The guest is chosen by public Id, not token, so this scans the members.
            var guest = state.Members.Values.FirstOrDefault(member => member.Role == "guest" && member.Id == guestId);
            if (guest is null) return false;
            Transfer(state, state.Members[ownerToken], guest);
            return true;
        }
    }

    public TakeoverRequest? RequestTakeover(string displayId, string guestToken)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            // Only a guest can ask, and only while an owner exists.
            if (!state.Members.TryGetValue(guestToken, out var guest) || guest.Role != "guest" || Owner(state) is null) return null;
            var existing = Pending(state);
            // A repeat request from the same guest returns the pending request unchanged, without
            // incrementing the revision.
            if (existing?.MemberId == guest.Id) return existing;
            // Replaces any other or expired request; the new one is valid for two minutes.
            state.Takeover = new(Guid.NewGuid().ToString("N"), guest.Id, guest.Label, Now + 120_000L);
            state.AccessRevision++;
            return state.Takeover;
        }
    }

    public bool CancelTakeover(string displayId, string token)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            // Any member, owner or guest, can cancel, and it returns true even when nothing is
            // pending.
            if (!state.Members.ContainsKey(token)) return false;
            state.Takeover = null;
            state.AccessRevision++;
            return true;
        }
    }

    public bool ResolveTakeover(string displayId, string requestId, bool approve)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            // Matched by request id alone, with no member token checked here; the request must
            // still be pending.
            if (Pending(state) is not { } request || request.Id != requestId) return false;
            var owner = Owner(state);
            // The requester must still be a guest with the recorded Id; a transfer in the meantime
            // makes this fail.
            var guest = state.Members.Values.FirstOrDefault(member => member.Role == "guest" && member.Id == request.MemberId);
            if (owner is null || guest is null) return false;
            if (approve) Transfer(state, owner, guest);
            else { state.Takeover = null; state.AccessRevision++; }
            return true;
        }
    }

    public void Disconnect(string displayId)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            state.Handoffs.Clear();
            // Returns the display to unpaired, so the next EnsureCode generates a fresh code.
            state.Members.Clear(); state.Code = null; state.CodeExpiresAtMs = null;
            ClearInvitation(state); state.Takeover = null; state.AccessRevision++;
        }
    }

    private void PruneHandoffs(PairingState state)
    {
        // Drops handoffs that have expired, carry an older revision, or belong to a token that is
        // no longer a member. Keys are copied with ToArray before removal because removing during
        // enumeration of the dictionary would throw.
        foreach (var key in state.Handoffs.Where(item => item.Value.ExpiresAtMs <= Now || item.Value.Revision != state.AccessRevision || !state.Members.ContainsKey(item.Value.Token)).Select(item => item.Key).ToArray())
            state.Handoffs.Remove(key);
    }

    public bool CreateRemoteHandoff(string displayId, string token, string target, out string code, out long expiresAtMs)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            code = ""; expiresAtMs = 0;
            // Only the "web" and "app" targets are accepted, and the caller must be a member.
            if (target is not ("web" or "app") || !state.Members.ContainsKey(token)) return false;
            PruneHandoffs(state);
            // Keep a small rolling window per remote so older consumable
            // links do not accumulate indefinitely.
            const int maxStoredHandoffs = 8;
            var stored = state.Handoffs.Where(item => item.Value.Token == token).OrderBy(item => item.Value.ExpiresAtMs).ToArray();
            // Keeps this token's newest seven so the new link makes at most eight. With 9 stored,
            // 9-7=2 oldest go; with 3 stored, Max(0,-4)=0.
            foreach (var old in stored.Take(Math.Max(0, stored.Length - (maxStoredHandoffs - 1))))
                state.Handoffs.Remove(old.Key);
            // "link_" plus 48 hex digits gives the 53 characters that ResolveRemoteHandoff
            // requires. Only the hash of the code is stored.
            code = "link_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            expiresAtMs = Now + 120_000L;
            state.Handoffs[Convert.ToHexString(HashInvite(code))] = new(token, target, state.AccessRevision, expiresAtMs);
            return true;
        }
    }

    public bool ResolveRemoteHandoff(string displayId, string code, string target, bool consume, out RemoteMember? member)
    {
        member = null;
        // Format checks run before taking the lock, and any malformed code fails without touching
        // state.
        if (code.Length != 53 || !code.StartsWith("link_", StringComparison.Ordinal) || target is not ("web" or "app")) return false;
        foreach (var c in code.AsSpan(5)) if (!char.IsAsciiHexDigit(c)) return false;
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            PruneHandoffs(state);
            var key = Convert.ToHexString(HashInvite(code));
            // The target must equal the one given at creation, and member is filled from the
            // current member record.
            if (!state.Handoffs.TryGetValue(key, out var handoff) || handoff.Target != target || !state.Members.TryGetValue(handoff.Token, out member)) return false;
            // With consume false the caller can check a link without spending it; with consume
            // true the link works once.
            if (consume) state.Handoffs.Remove(key);
            return true;
        }
    }

    public object? Session(string displayId, string token)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate)
        {
            if (!state.Members.TryGetValue(token, out var member)) return null;
            var owner = Owner(state);
            var guest = state.Members.Values.FirstOrDefault(value => value.Role == "guest");
            // Returns null for non-members. canInvite repeats TryCreateInvite's owner and capacity
            // checks, and the invite expiry is shown only to the owner.
            return new { displayId, id = member.Id, role = member.Role, label = member.Label, maxRemotes = MaxRemotes, connectedRemotes = state.Members.Count, ownerLabel = owner?.Label, guest = guest is null ? null : new { id = guest.Id, label = guest.Label, joinedAtMs = guest.JoinedAtMs }, inviteActive = state.InviteHash is not null && state.InviteExpiresAtMs > Now, takeover = Pending(state), accessRevision = state.AccessRevision, canInvite = member.Role == "owner" && state.Members.Count < MaxRemotes, inviteExpiresAtMs = member.Role == "owner" && state.InviteExpiresAtMs > Now ? state.InviteExpiresAtMs : null };
        }
    }

    public PairDto ToPairDto(string displayId)
    {
        var state = GetOrCreate(displayId);
        lock (state.Gate) {
            var owner = Owner(state);
            // The pairing code is exposed only while no owner exists, and a takeover only while it
            // is still pending.
            return new PairDto { Tier = Tier, MaxRemotes = MaxRemotes, ConnectedRemotes = state.Members.Count, AccessRevision = state.AccessRevision, Takeover = Pending(state), Code = owner is null ? state.Code : null, CodeExpiresAtMs = owner is null ? state.CodeExpiresAtMs : null, Paired = owner != null, PairedAtMs = owner?.JoinedAtMs, PairedToLabel = owner?.Label };
        }
    }
}
