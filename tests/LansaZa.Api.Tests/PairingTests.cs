using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace LansaZa.Api.Tests;

public sealed class PairingTests : IClassFixture<TestAppFixture>
{
    private readonly TestApp app;
    public PairingTests(TestAppFixture fixture) => app = fixture.App;

    [Fact]
    public async Task RemotePairsByCodeAndReadsPairedState()
    {
        var paired = await app.PairAsync();
        var state = await paired.Remote.GetFromJsonAsync<JsonElement>("/api/state?token=" + paired.Token);
        Assert.True(state.GetProperty("state").GetProperty("pair").GetProperty("paired").GetBoolean());
        // A code sent as a number, or a body that is no object, is a bad code, not a server error.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.Post(app.Client(), "/api/pair", new { code = 1234567 })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.Post(app.Client(), "/api/pair", new[] { 1 })).Status);
    }
}
