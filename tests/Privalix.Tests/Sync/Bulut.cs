using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Privalix.Core.Crypto;
using Privalix.Core.Sync;
using Privalix.Core.Vault;
using Privalix.Tests.Core;
using PrivalixBulut;

namespace Privalix.Tests.Sync;

/// <summary>
/// The stand-in server on a free loopback port. Its accounts are written into state.json before it
/// starts, as the licence check lets no test create one.
/// </summary>
internal sealed class Bulut : IAsyncDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "privalix-bulut-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public string Url { get; private set; } = "http://127.0.0.1:0";

    public static async Task<Bulut> StartAsync(params (byte[] Master, bool CanWrite)[] accounts)
    {
        var bulut = new Bulut();
        Directory.CreateDirectory(bulut._data);
        File.WriteAllText(Path.Combine(bulut._data, "state.json"), JsonSerializer.Serialize(new
        {
            accounts = accounts.Select(a => new { authTokenHash = SyncProtocol.AuthTokenHash(a.Master), plan = "owner", canWrite = a.CanWrite }),
        }));
        await bulut.RunAsync();
        return bulut;
    }

    /// <summary>Stops the server, lets the test edit its saved state, and starts it again at the same address.</summary>
    public async Task RestartAsync(Action<JsonNode> edit)
    {
        await _app!.DisposeAsync();
        var file = Path.Combine(_data, "state.json");
        var state = JsonNode.Parse(File.ReadAllText(file))!;
        edit(state);
        File.WriteAllText(file, state.ToJsonString());
        await RunAsync();
    }

    private async Task RunAsync()
    {
        _app = BulutServer.Build(["--urls", Url, "--data", _data, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public SyncClient Client(byte[] master) => new(Url, SyncProtocol.AuthToken(master));

    /// <summary>One pass, as SyncScheduler runs it.</summary>
    public async Task<SyncReport> SyncAsync(PrivalixVault vault)
    {
        using var client = Client(vault.Keys.MasterKey);
        return await new SyncAgent(vault, client, Url).SynchroniseAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null) { await _app.DisposeAsync(); }
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Two vaults with one master key: the second made with existingMasterKey, as a joining device does.</summary>
internal sealed class VaultPair : IDisposable
{
    private readonly TestVault _first = new(), _second = new();

    public VaultPair()
    {
        A = _first.CreateOpen();
        B = PrivalixVault.Create(_second.Paths, TestVault.Pin, out _, A.Keys.MasterKey, Argon2Params.Fast).Vault!;
    }

    public PrivalixVault A { get; }
    public PrivalixVault B { get; }
    public byte[] Master => A.Keys.MasterKey;

    public void Dispose()
    {
        A.Dispose();
        B.Dispose();
        _first.Dispose();
        _second.Dispose();
    }
}
