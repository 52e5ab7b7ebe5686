/*
 * Builds the sponsor block as an anonymous object, or returns null. When LANSAZA_SPONSOR_DEMO is
 * "1" it returns a fixed placeholder; otherwise it returns a real sponsor only when the name,
 * message and both URLs are present and valid.
 */
using Microsoft.Extensions.Configuration;

namespace LansaZa.Api.Services;

public static class SponsorConfiguration
{
    public static object? Read(IConfiguration config) =>
        config["LANSAZA_SPONSOR_DEMO"] == "1"
            ? new
            {
                sponsorName = "Your sponsor could appear here",
                sponsorMessage = "A small, clearly labeled placement that keeps LansaZa free.",
                sponsorUrl = (string?)null,
                sponsorReportUrl = (string?)null,
                sponsorPlaceholder = true
            }
            : config["LANSAZA_SPONSOR_NAME"] is { } name
                && config["LANSAZA_SPONSOR_MESSAGE"] is { } message
                && SafeUrl(config["LANSAZA_SPONSOR_URL"])
                && SafeUrl(config["LANSAZA_SPONSOR_REPORT_URL"])
                && !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(message)
                ? new
                {
                    sponsorName = name,
                    sponsorMessage = message,
                    sponsorUrl = config["LANSAZA_SPONSOR_URL"],
                    sponsorReportUrl = config["LANSAZA_SPONSOR_REPORT_URL"],
                    sponsorPlaceholder = false
                }
                : null;

    /// <summary>
    /// Only absolute https URLs without user info pass, so null, relative, http or user@host values
    /// fail. A failing URL hides the whole sponsor.
    /// </summary>
    private static bool SafeUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == "https"
        && string.IsNullOrEmpty(uri.UserInfo);
}
