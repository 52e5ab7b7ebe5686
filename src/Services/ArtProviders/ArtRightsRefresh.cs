/*
 * Wakes hourly, starting one hour after launch, to recheck the rights of up to 20 stored artworks
 * per tick from the listed museum providers whose last check is more than a day old and which are
 * still available. When a recheck returns null, the artwork is removed from displays, and failures
 * are logged so the work is left for a later tick.
 */
using Microsoft.Extensions.Hosting;

namespace LansaZa.Api.Services.ArtProviders;

public sealed class ArtRightsRefresh(IServiceProvider services, ILogger<ArtRightsRefresh> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            var art = services.GetRequiredService<ArtCatalogService>();
            var displays = services.GetRequiredService<DisplayRegistry>();
            // Only currently available works are rechecked, so quarantined or withdrawn items and
            // works from disabled providers are skipped.
            foreach (var work in art.Reviews.Records().Where(work =>
                work.Rights is { Provider: "cma" or "met" or "aic" or "smithsonian" or "nga" } &&
                work.Rights.LastCheckedUtc < DateTimeOffset.UtcNow.AddDays(-1) &&
                art.Reviews.Available(work)).Take(20))
            {
                try
                {
                    var revalidated = await art.RecheckAsync(work.Id, stoppingToken);
                    if (revalidated is null) ArtReviewEndpoints.RemoveFromDisplays(displays, item => item.Id == work.Id);
                }
                catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or ArgumentException or OperationCanceledException)
                {
                    // Only the exception type name is logged, and the loop moves on to the next
                    // artwork.
                    logger.LogWarning("Artwork rights recheck deferred for {Provider}/{Artwork}: {Failure}",
                        work.Rights.Provider, work.Id, ex.GetType().Name);
                }
            }
        }
    }
}
