/*
 * Returns ad client and slot IDs only when both feature flags equal "1", no Spotify client ID is
 * configured, and both IDs match their formats. Otherwise it returns null.
 */
using System.Text.RegularExpressions;

namespace LansaZa.Api.Services;

/// <summary>Web AdSense settings, returned only when enabled and valid.</summary>
public static class GoogleAdsConfiguration
{
    public static WebAd? Read(IConfiguration config)
    {
        var enabled = config["LANSAZA_ADSENSE_ENABLED"] == "1";
        var cmpReady = config["LANSAZA_ADSENSE_CMP_READY"] == "1";
        if (!enabled || !cmpReady) return null;
        if (!string.IsNullOrWhiteSpace(config["LANSAZA_SPOTIFY_CLIENT_ID"])) return null;

        var clientId = config["LANSAZA_ADSENSE_CLIENT_ID"]?.Trim() ?? "";
        var slotId = config["LANSAZA_ADSENSE_SLOT_ID"]?.Trim() ?? "";
        // IDs are trimmed, and a missing value becomes empty and fails. The client ID needs
        // "ca-pub-" plus 16 digits, and the slot ID needs exactly 10 digits.
        if (!Regex.IsMatch(clientId, "^ca-pub-[0-9]{16}$") || !Regex.IsMatch(slotId, "^[0-9]{10}$")) return null;

        return new WebAd(clientId, slotId);
    }

    public sealed record WebAd(string ClientId, string SlotId);
}
