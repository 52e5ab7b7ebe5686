/*
 * One page of provider results, with a more-pages flag and optional total.
 */
namespace LansaZa.Api.Services.ArtProviders;
public sealed record ProviderPage(IReadOnlyList<ArtWork> Items,bool HasMore,int? Total=null);
