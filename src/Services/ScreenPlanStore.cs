/*
 * Keeps screen-plan accounts in memory and stores them as one JSON file under LANSAZA_PLAN_ROOT,
 * which is loaded once at construction. Every read and change takes _gate. Each change goes
 * through Save, which rewrites the whole file and then swaps in the dictionary. A screen's
 * position in its account, compared with Limit, decides whether it may run. Callbacks passed in by
 * callers also run inside the lock.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LansaZa.Api.Services;

public sealed class ScreenPlanStore : IDisposable
{
    public const int FreeScreens = 1;
    public const int ExtraScreenPrice = 199;
    public const int MaxPaidScreens = 9;

    internal const string Header = "X-LansaZa-Account";

    private readonly string? _path;
    private readonly FileStream? _writer;
    private readonly object _gate = new();
    private Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);

    public ScreenPlanStore(IConfiguration configuration, IHostEnvironment environment)
    {
        var root = configuration["LANSAZA_PLAN_ROOT"]?.Trim();
        // Without a root the store stays disabled: Enabled is false, nothing is loaded, and
        // Preview stays false because its assignment is never reached.
        if (string.IsNullOrEmpty(root)) return;
        if (!Path.IsPathFullyQualified(root)) throw new InvalidOperationException("LANSAZA_PLAN_ROOT must be an absolute directory.");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "accounts.json");
        // The lock file is held open with FileShare.None until Dispose, so a second process that
        // opens the same root fails here.
        _writer = new FileStream(Path.Combine(root, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (File.Exists(_path))
            _accounts = JsonSerializer.Deserialize<Dictionary<string, Account>>(File.ReadAllBytes(_path))
                ?? throw new InvalidDataException("The screen plan database could not be read.");
        Preview = environment.IsDevelopment() && configuration.GetValue<bool>("LANSAZA_PLAN_PREVIEW");
    }

    public bool Enabled => _path is not null;
    public bool Preview { get; }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Paid screens count only while PaidUntil lies in the future, and they are clamped to
    /// 0..MaxPaidScreens. For example, Paid 12 that has not expired gives 9, so Limit is 10; once
    /// it expires, Limit falls back to 1.
    /// </summary>
    private static int PaidCount(Account account) => account.PaidUntil > Now ? Math.Clamp(account.Paid, 0, MaxPaidScreens) : 0;
    internal static int Limit(Account account) => FreeScreens + PaidCount(account);

    internal Account? Authenticate(string key)
    {
        var parts = key.Split('.');
        // Anything not shaped like SMP1.<32-hex id>.<64 chars> is rejected before the lock is
        // taken, and the middle part is the account id used for lookup.
        if (parts is not { Length: 3 } || parts[0] != "SMP1" || !Guid.TryParseExact(parts[1], "N", out _) || parts[2].Length != 64) return null;
        lock (_gate)
        {
            if (!_accounts.TryGetValue(parts[1], out var account)) return null;
            var actual = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            // Only the SHA-256 hash of the whole key is stored, and the fixed-time comparison
            // keeps the check's duration from depending on how many bytes match.
            return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(account.KeyHash)) ? account : null;
        }
    }

    internal Account? Get(string id)
    {
        lock (_gate) return _accounts.GetValueOrDefault(id);
    }

    internal Account? GetByCustomer(string customer)
    {
        lock (_gate) return _accounts.Values.FirstOrDefault(account => account.Customer == customer);
    }

    internal (Account Account, string Key)? Create(string displayId, string name, Func<bool> isPrincipal)
    {
        lock (_gate)
        {
            // isPrincipal runs inside the lock, so no other call can register the display between
            // this check and Save. A display already owned by any account yields null.
            if (!isPrincipal() || OwnerOf(displayId) is not null) return null;
            var accountId = Guid.NewGuid().ToString("N");
            // The 32 random bytes become 64 hex characters, the length Authenticate requires. The
            // key is returned only here, and only its hash is saved.
            var key = "SMP1." + accountId + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var account = new Account(
                accountId,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))),
                [new Screen(displayId, name)]);
            Save(account);
            return (account, key);
        }
    }

    internal string? RegisteredName(string displayId)
    {
        // First cannot fail here, because OwnerOf only returns an account that lists this display.
        lock (_gate) return OwnerOf(displayId)?.Screens.First(screen => screen.Id == displayId).Name;
    }

    internal void Rename(string displayId, string name)
    {
        lock (_gate)
        {
            if (OwnerOf(displayId) is not { } account) return;
            Save(account with
            {
                Screens = account.Screens
                    .Select(screen => screen.Id == displayId ? screen with { Name = name } : screen)
                    .ToArray()
            });
        }
    }

    internal bool Allows(string displayId)
    {
        lock (_gate)
        {
            // An unowned display is allowed, while an owned one must sit below the limit. For
            // example, with Limit 1 and screens [A, B], A (index 0) runs and B (index 1) does not.
            return OwnerOf(displayId) is not { } account || Array.FindIndex(account.Screens, screen => screen.Id == displayId) < Limit(account);
        }
    }

    internal int Claim(string? accountId, string displayId, string name, Func<bool> claim)
    {
        lock (_gate)
        {
            if (OwnerOf(displayId) is { } owner && owner.Id != accountId) return 403;
            if (accountId is null) return claim() ? 200 : 404;
            if (!_accounts.TryGetValue(accountId, out var account)) return 401;
            var index = Array.FindIndex(account.Screens, screen => screen.Id == displayId);
            var added = index < 0;
            // A new screen needs the current count to be below Limit, and an existing one needs
            // its index to be below Limit. For example, with Limit 2 and two screens, adding a
            // third gives 402, while reclaiming the second (index 1) passes.
            if ((added ? account.Screens.Length : index) >= Limit(account)) return 402;
            if (!added) return claim() ? 200 : 404;
            var updated = account with
            {
                Screens = [.. account.Screens, new(displayId, name)]
            };
            // The screen is saved before claim runs, and if claim fails the original account is
            // saved back so the registration is undone.
            Save(updated);
            if (claim()) return 200;
            Save(account);
            return 404;
        }
    }

    internal bool Remove(string accountId, string displayId, Action endSession)
    {
        lock (_gate)
        {
            if (!_accounts.TryGetValue(accountId, out var account) || !account.Screens.Any(screen => screen.Id == displayId))
                return false;
            endSession();
            Save(account with
            {
                Screens = account.Screens
                    .Where(screen => screen.Id != displayId)
                    .ToArray()
            });
            return true;
        }
    }

    internal Account Update(string id, Func<Account, Account> update)
    {
        lock (_gate)
        {
            var original = _accounts[id];
            var updated = update(original);
            // Record equality compares Screens by array reference, so Save is skipped only when
            // the callback returns equal values and the same Screens array.
            if (updated != original) Save(updated);
            return updated;
        }
    }

    private Account? OwnerOf(string displayId)
    {
        return _accounts.Values.FirstOrDefault(account => account.Screens.Any(screen => screen.Id == displayId));
    }

    private void Save(Account account)
    {
        // Save works on a copy, so _accounts changes only after the file is replaced, and if
        // writing or moving throws, the previous state stays in memory.
        var accounts = new Dictionary<string, Account>(_accounts, StringComparer.Ordinal) { [account.Id] = account };
        var path = _path + ".new";
        using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(file, accounts);
            file.Flush(true);
        }
        File.Move(path, _path!, true);
        _accounts = accounts;
    }

    public void Dispose() => _writer?.Dispose();

    internal sealed record Screen(string Id, string Name);
    internal sealed record Checkout(string Key, int Quantity, long ExpiresAt);
    internal sealed record Account(
        string Id,
        string KeyHash,
        Screen[] Screens,
        string? Customer = null,
        int Paid = 0,
        long PaidUntil = 0,
        Checkout? PendingCheckout = null);
}
