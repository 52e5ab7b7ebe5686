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
    }
}
