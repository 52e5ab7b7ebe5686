// Loads the stand-ins into the unchanged server: a .NET startup hook and an ASP.NET Core hosting startup.
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

[assembly: HostingStartup(typeof(LansaZa.StandIns.Startup))]

/// <summary>Named in DOTNET_STARTUP_HOOKS only so this assembly is loaded before the host looks for its hosting startup.</summary>
internal static class StartupHook
{
    public static void Initialize() { }
}

namespace LansaZa.StandIns
{
    public sealed class Startup : IHostingStartup
    {
        public void Configure(IWebHostBuilder builder) => builder.ConfigureServices((context, services) =>
        {
            var config = context.Configuration;
            // ArtCatalogService takes the constructor with an HttpMessageHandler once one is registered.
            services.AddSingleton<HttpMessageHandler>(new Museums(Path.GetDirectoryName(typeof(Startup).Assembly.Location)!, config["LANSAZA_SMITHSONIAN_API_KEY"]));
            Primary(services, "Spotify", new Spotify(config["LANSAZA_SPOTIFY_CLIENT_ID"]));
            Primary(services, "lansaza-stripe", new Stripe(config["LANSAZA_STRIPE_SECRET_KEY"], config["LANSAZA_STRIPE_SCREEN_PRICE"]));
        });

        // PostConfigure runs after the server's own ConfigurePrimaryHttpMessageHandler, so this handler wins.
        static void Primary(IServiceCollection services, string client, HttpMessageHandler handler) =>
            services.PostConfigure<HttpClientFactoryOptions>(client, options => options.HttpMessageHandlerBuilderActions.Add(builder => builder.PrimaryHandler = handler));
    }

    public abstract class StandIn : HttpMessageHandler
    {
        protected static HttpResponseMessage Json(int status, object? body) => new((HttpStatusCode)status) { Content = JsonContent.Create(body) };
        protected static async Task<Dictionary<string, string>> Form(HttpRequestMessage request, CancellationToken cancellation) =>
            request.Content is null ? [] : Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(await request.Content.ReadAsStringAsync(cancellation))
                .ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        protected static string Token(string prefix) => prefix + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }
}
