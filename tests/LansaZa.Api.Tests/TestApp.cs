using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace LansaZa.Api.Tests;

/// <summary>
/// The app as Program builds it. TestServer has no client address, so each request takes its own
/// from the X-Test-Ip header (192.168.1.20 when absent).
/// </summary>
internal sealed class TestApp(params (string Key, string? Value)[] settings) : WebApplicationFactory<Program>
{
    public readonly string Root = Directory.CreateTempSubdirectory("lansaza-test").FullName;
    /// <summary>Extra registrations, e.g. an HttpMessageHandler standing in for the museums.</summary>
    public Action<IWebHostBuilder>? Configure { get; init; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("LANSAZA_ART_CACHE", Path.Combine(Root, "art-cache"));
        builder.UseSetting("LANSAZA_ART_REVIEW_ROOT", Path.Combine(Root, "art-review"));
        foreach (var (key, value) in settings) builder.UseSetting(key, value);
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, ClientAddress>());
        Configure?.Invoke(builder);
    }

    public HttpClient Client(string ip = "192.168.1.20")
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Test-Ip", ip);
        return client;
    }

    /// <summary>Registers a display, reads its code, and pairs a remote with it as owner.</summary>
    public async Task<Paired> PairAsync(string ip = "192.168.1.20")
    {
        var display = Client(ip);
        var id = "display-" + Guid.NewGuid().ToString("N")[..8];
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", id);
        var secret = (await display.GetFromJsonAsync<JsonElement>("/api/display/secret")).GetProperty("secret").GetString()!;
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplaySecret", secret);
        var code = (await display.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("state").GetProperty("pair").GetProperty("code").GetString();
        var remote = Client(ip);
        var paired = await (await remote.PostAsJsonAsync("/api/pair", new { code })).Content.ReadFromJsonAsync<JsonElement>();
        var token = paired.GetProperty("token").GetString()!;
        remote.DefaultRequestHeaders.Add("X-LansaZa-Token", token);
        return new(id, secret, token, display, remote);
    }

    private sealed class ClientAddress : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((HttpContext context, Func<Task> call) =>
            {
                context.Connection.RemoteIpAddress = System.Net.IPAddress.Parse(context.Request.Headers["X-Test-Ip"].FirstOrDefault() ?? "192.168.1.20");
                return call();
            });
            next(app);
        };
    }
}

/// <summary>A paired display: its clients carry the display headers and the owner's token.</summary>
internal sealed record Paired(string DisplayId, string Secret, string Token, HttpClient Display, HttpClient Remote);

/// <summary>One app shared by a test class.</summary>
public sealed class TestAppFixture : IDisposable
{
    internal TestApp App { get; } = new();
    public void Dispose() => App.Dispose();
}

/// <summary>Status and JSON body (default when empty): GET without a body, else POST as JSON.</summary>
internal static class Http
{
    public static async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpClient client, string url, object? body = null)
    {
        using var response = body is null ? await client.GetAsync(url) : await client.PostAsJsonAsync(url, body);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public static Task<(HttpStatusCode Status, JsonElement Body)> Post(HttpClient client, string url, object? body = null) => Send(client, url, body ?? new { });
}
