using JalveTor.Core;

namespace JalveTor.Tests;

/// <summary>The client against the licence-server stand-in, at the address the shipped settings name.</summary>
public class ApiClientTests : IClassFixture<ApiClientTests.Server>
{
    public sealed class Server : IDisposable
    {
        public readonly AppConfig Config = AppConfig.Load();
        private readonly System.Net.HttpListener _listener;
        public Server() => _listener = LicenseServer.LicenseServerStub.Start(Config.ServerUrl);
        public void Dispose() => _listener.Close();
    }

    private readonly AppConfig _cfg;
    public ApiClientTests(Server server) => _cfg = server.Config;

    [Fact]
    public async Task Activation_is_refused_with_a_code_and_message()
    {
        using var api = new ApiClient(_cfg);
        var res = await api.ActivateAsync("OSSK-AB12-CD34-EF56-GH78", Fingerprint.MachineGuid(), Fingerprint.DeviceName(),
            new[] { "ABCD1234" }, "MT5", CancellationToken.None);
        Assert.False(res.Ok);
        Assert.Null(res.Token);
        Assert.Equal("license_metadata_unavailable", res.Code);
        Assert.Equal(res.Code, res.Error);
        Assert.False(res.OutcomeUnknown);
        Assert.Contains("stand-in", res.Message);
    }

    [Fact]
    public async Task Release_and_heartbeat_are_refused_with_a_known_outcome()
    {
        using var api = new ApiClient(_cfg);
        var release = await api.DeactivateAsync("OSSK-AB12-CD34-EF56-GH78", Fingerprint.MachineGuid(), CancellationToken.None, ApiClient.NewRequestId());
        var beat = await api.HeartbeatAsync("OSSK1.e30.c2ln", CancellationToken.None);
        Assert.All(new[] { release, beat }, r => Assert.False(r.Ok || r.OutcomeUnknown || r.Code is null));
    }

    [Fact]
    public async Task Ping_answers_only_where_a_server_listens()
    {
        using var api = new ApiClient(_cfg);
        Assert.True(await api.PingAsync(CancellationToken.None));
        using var nowhere = new ApiClient(new AppConfig { ServerUrl = "http://127.0.0.1:9/" });
        Assert.False(await nowhere.PingAsync(CancellationToken.None));
    }

    [Fact]
    public async Task No_server_gives_an_unknown_outcome_marked_offline()
    {
        using var api = new ApiClient(new AppConfig { ServerUrl = "http://127.0.0.1:9/" });
        var res = await api.DeactivateAsync("OSSK-AB12-CD34-EF56-GH78", "m", CancellationToken.None, ApiClient.NewRequestId());
        Assert.False(res.Ok);
        Assert.True(res.OutcomeUnknown);
        Assert.Equal("offline", res.Code);
    }
}
