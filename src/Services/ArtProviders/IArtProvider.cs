/*
 * Contract for a disposable art source that searches page by page and fetches single works.
 */
namespace LansaZa.Api.Services.ArtProviders;

public interface IArtProvider : IDisposable
{
    string Id { get; }
    string Name { get; }
    Task<ProviderPage> SearchAsync(string query, int page, int pageSize, CancellationToken cancellation);
    Task<ArtWork> GetAsync(string itemId, CancellationToken cancellation);
}
