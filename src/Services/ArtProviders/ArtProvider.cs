/*
 * Records holding an artwork's image variants and its rights metadata, which ArtLicensing.Approved
 * inspects field by field.
 */
namespace LansaZa.Api.Services.ArtProviders;

public sealed record ArtImageAsset(
    string Url,
    int Width,
    int Height,
    string Purpose,
    string? ContentHash = null);

/// <summary>
/// ImageRights defaults to "CC0", and Approved requires ImageRights to equal LicenseId. A record
/// licensed as PDM or CC-BY-4.0 must therefore set ImageRights explicitly, or it is rejected.
/// </summary>
public sealed record ArtRights(
    string Provider,
    string ProviderItemId,
    string LicenseId,
    string LicenseUrl,
    string RightsStatementUrl,
    string AttributionText,
    bool AttributionRequired,
    DateTimeOffset LastCheckedUtc,
    string[] RightsEvidence,
    string ApprovalStatus = "approved",
    string ArtworkRights = "public-domain",
    string ImageRights = "CC0",
    string MetadataRights = "CC0",
    string HostingPolicy = "on-demand-cache",
    string? ContentHash = null,
    ArtImageAsset[]? Images = null,
    int? CreationYear = null,
    int SourceWidth = 0,
    int SourceHeight = 0,
    string RightsJurisdiction = "Publisher declaration; United States review context");
