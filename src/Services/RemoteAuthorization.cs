using System.Net;
using System.Net.Sockets;

namespace LansaZa.Api.Services;

/// <summary>
/// Client address, token and per-token IP binding checks shared by every remote and display endpoint.
/// </summary>
internal static class RemoteAuthorization
{
    /// <summary>
    /// Null when allowed. The bound address is the token member's own, else the paired remote's or
    /// the display's; pairing and plans are the caller's to check.
    /// </summary>
    internal static IResult? EnforceTokenIp(string accessMode, DisplayRegistry.DisplayContext display, IPAddress? clientIp, string? token = null)
    {
        if (accessMode == "open") return null;
        if (clientIp is null) return Error("Cannot determine client IP");
        var bound = (token == null ? null : display.Pairing.Member(token)?.BoundIp) ?? display.PairedClientIp ?? display.DisplaySeenIp;
        if (!IPAddress.TryParse(bound, out var boundIp)) return Error("Display has not checked in yet (binding missing)");
        return MatchesBinding(boundIp, clientIp) ? null : Error("LAN-only: remote must be on the Display's network/router");
    }

    private static IResult Error(string message) => Results.Json(new { ok = false, error = message }, statusCode: 403);

    internal static IPAddress? GetClientIpKey(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip is null) return null;
        // Mapped addresses are unwrapped so a dual-stack client gets the same key as a plain IPv4
        // client.
        return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
    }

    internal static bool IsPrivateIp(IPAddress ip)
    {
        // IPv4-mapped IPv6 (::ffff:192.168.x.x) must be recognised as private BEFORE the
        // IPv6 branch otherwise the address family switch below falls through to false and
        // the "LAN binding" check becomes effectively Open-mode.
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10) return true; // 10.0.0.0/8
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
            if (b[0] == 192 && b[1] == 168) return true; // 192.168.0.0/16
            if (b[0] == 169 && b[1] == 254) return true; // 169.254.0.0/16 (APIPA / link-local)
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true; // 100.64.0.0/10 (CGNAT / Tailscale default)
            return false;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal) return true; // fe80::/10 — the classic LAN IPv6 case
            // Masking the low bit lets first bytes 0xFC and 0xFD both match, e.g. 0xFD & 0xFE =
            // 0xFC.
            var b = ip.GetAddressBytes();
            // fd00::/8 (fc00::/7 ULA) — private IPv6.
            return (b[0] & 0xFE) == 0xFC;
        }
        return false;
    }

    internal static bool MatchesBinding(IPAddress displaySeenIp, IPAddress remoteIp)
    {
        if (IsPrivateIp(displaySeenIp))
        {
            return Program.SameOrAdjacentLanBlock(displaySeenIp, remoteIp);
        }
        // Public addresses must match exactly by their text form.
        return string.Equals(displaySeenIp.ToString(), remoteIp.ToString(), StringComparison.Ordinal);
    }

    internal static string? TryGetHeader(HttpContext ctx, string name)
    {
        // Whitespace-only values count as missing, and the result is trimmed.
        if (ctx.Request.Headers.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace((string?)v)) return v.ToString().Trim();
        return null;
    }

    internal static string? GetToken(HttpContext ctx)
    {
        // Preferred
        var hdr = TryGetHeader(ctx, "X-LansaZa-Token");
        // A blank header falls through to the query string rather than failing.
        if (!string.IsNullOrWhiteSpace(hdr)) return hdr;
        // Query (fallback)
        if (ctx.Request.Query.TryGetValue("token", out var q) && !string.IsNullOrWhiteSpace((string?)q)) return q.ToString().Trim();
        return null;
    }
}
