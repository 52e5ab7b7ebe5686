/*
 * Holds mutable Spotify link state guarded by Gate. RefreshGate admits one refresh at a time, and
 * Clear resets the state while raising Generation.
 */
namespace LansaZa.Api.Services;

public sealed class SpotifyAccountSession
{
    internal readonly object Gate = new();
    internal readonly SemaphoreSlim RefreshGate = new(1, 1);
    internal SpotifyAccounts.PendingAuthorization? Pending;
    internal SpotifyAccounts.Credentials? Account;
    internal bool Failed;
    internal long Generation;

    public void Clear()
    {
        lock (Gate)
        {
            Generation++;
            Pending = null;
            Account = null;
            Failed = false;
        }
    }
}
