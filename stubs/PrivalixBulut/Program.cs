// A stand-in for the Privalix Bulut server, which can't be had here: it answers exactly the routes SyncClient calls.
// Its state lives in <--data>/state.json (accounts, records, devices, recovery envelopes, pairing boxes) and
// <--data>/blobs. Its licence check always refuses, so no route creates an account: tests and tries write the
// account into state.json themselves before the server starts (see README.md, "Stand-ins").
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrivalixBulut;

public static class BulutServer
{
    public const int DeviceLimit = 5;
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan DeviceIdle = TimeSpan.FromDays(30);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>Builds the server; `--urls` and `--data` come from the command line.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var data = Path.GetFullPath(builder.Configuration["data"] ?? "bulut-data");
        var app = builder.Build();
        var store = new Store(data);

        app.MapGet("/v1/ping", (HttpContext c) => store.Authenticated(c, _ => Results.Ok()));
        app.MapGet("/v1/account", (HttpContext c) => store.Authenticated(c, a => Results.Json(
            new { a.Plan, a.EntitledUntil, a.CanWrite, a.DeletesAt }, Json)));

        // The real server checks the licence key with the shop; this one always refuses it.
        app.MapPost("/v1/accounts", () => Results.Json(new { outcome = "Failed" }, Json));

        app.MapGet("/v1/records", (HttpContext c, long since, int limit) => store.Authenticated(c, a =>
        {
            var newer = a.Records.Values.Where(r => r.Sequence > since).OrderBy(r => r.Sequence).ToList();
            var page = newer.Take(Math.Max(1, limit)).ToList();
            return Results.Json(new { sequence = a.Sequence, records = page, hasMore = newer.Count > page.Count }, Json);
        }));
        app.MapPost("/v1/records/{noteId}", (HttpContext c, string noteId, PushRequest push) => store.Authenticated(c, a =>
        {
            if (!a.CanWrite)
            {
                return Results.Json(new { outcome = "Rejected", current = (Record?)null,
                    message = "Bu hesap artık değişiklik kabul etmiyor." }, Json, statusCode: 403);
            }
            var current = a.Records.GetValueOrDefault(noteId);
            if ((current?.Version ?? 0) != push.BaseVersion)
            {
                return Results.Json(new { outcome = "Conflict", current, message = "Sürüm çakışması." }, Json, statusCode: 409);
            }
            var stored = new Record(noteId, ++a.Sequence, push.NewVersion, push.Deleted, push.Payload, push.UpdatedAt);
            a.Records[noteId] = stored;
            store.Save();
            return Results.Json(new { outcome = "Stored", current = stored, message = "" }, Json);
        }));

        app.MapMethods("/v1/blobs/{address}", ["HEAD"], (HttpContext c, string address) => store.Authenticated(c, a =>
            File.Exists(store.BlobPath(a, address)) ? Results.Ok() : Results.NotFound()));
        app.MapGet("/v1/blobs/{address}", (HttpContext c, string address) => store.Authenticated(c, a =>
            File.Exists(store.BlobPath(a, address))
                ? Results.Bytes(File.ReadAllBytes(store.BlobPath(a, address)), "application/octet-stream")
                : Results.NotFound()));
        app.MapPut("/v1/blobs/{address}", async (HttpContext c, string address) =>
        {
            var body = await ReadBytes(c);
            return store.Authenticated(c, a =>
            {
                if (!a.CanWrite) { return Results.StatusCode(403); }
                var path = store.BlobPath(a, address);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, body);
                return Results.NoContent();
            });
        });

        // One envelope per account: a new recovery code replaces the previous one.
        app.MapPut("/v1/recovery/{lookup}", async (HttpContext c, string lookup) =>
        {
            var envelope = Encoding.UTF8.GetString(await ReadBytes(c));
            return store.Authenticated(c, a =>
            {
                (a.RecoveryLookup, a.RecoveryEnvelope) = (lookup, envelope);
                store.Save();
                return Results.NoContent();
            });
        });
        app.MapGet("/v1/recovery/{lookup}", (string lookup) =>
        {
            lock (store)
            {
                var owner = store.State.Accounts.FirstOrDefault(a => a.RecoveryLookup == lookup);
                return owner?.RecoveryEnvelope is { } envelope ? Results.Text(envelope) : Results.NotFound();
            }
        });

        app.MapPut("/v1/pairing/{slot}", async (HttpContext c, string slot) =>
        {
            var box = Encoding.UTF8.GetString(await ReadBytes(c));
            return store.Authenticated(c, _ =>
            {
                store.State.Pairing[slot] = new PairingBox(box, DateTimeOffset.UtcNow + PairingLifetime);
                store.Save();
                return Results.NoContent();
            });
        });
        // Single use: the box is gone once fetched, and unreadable after its lifetime.
        app.MapGet("/v1/pairing/{slot}", (string slot) =>
        {
            lock (store)
            {
                var found = store.State.Pairing.Remove(slot, out var box);
                store.State.Pairing = store.State.Pairing.Where(p => p.Value.ExpiresAt > DateTimeOffset.UtcNow)
                    .ToDictionary();
                store.Save();
                return found && box!.ExpiresAt > DateTimeOffset.UtcNow ? Results.Text(box.Box) : Results.NotFound();
            }
        });

        app.MapGet("/v1/devices", (HttpContext c) => store.Authenticated(c, a => Results.Json(new
        {
            limit = DeviceLimit,
            current = DeviceId(c),
            devices = a.Devices,
        }, Json)));
        app.MapDelete("/v1/devices/{id}", (HttpContext c, string id) => store.Authenticated(c, a =>
        {
            if (a.Devices.RemoveAll(d => d.Id == id) == 0) { return Results.NotFound(); }
            store.Save();
            return Results.NoContent();
        }));
        return app;
    }

    private static async Task<byte[]> ReadBytes(HttpContext c)
    {
        using var buffer = new MemoryStream();
        await c.Request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static string? DeviceId(HttpContext c) =>
        c.Request.Headers["X-Device-Id"].FirstOrDefault() is { Length: > 0 } id ? id : null;

    private sealed class Store(string folder)
    {
        private readonly string _file = Path.Combine(folder, "state.json");
        public State State { get; } = File.Exists(Path.Combine(folder, "state.json"))
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(folder, "state.json")), Json) ?? new State()
            : new State();

        public void Save()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(State, Json));
            File.Move(_file + ".tmp", _file, overwrite: true);
        }

        /// <summary>Blobs are filed per account under their 64-hex address; any other address is refused.</summary>
        public string BlobPath(Account account, string address) =>
            address.Length == 64 && address.All(char.IsAsciiHexDigit)
                ? Path.Combine(folder, "blobs", account.AuthTokenHash, address.ToLowerInvariant())
                : throw new BadHttpRequestException("Geçersiz adres.");

        /// <summary>
        /// Finds the account by the hash of the bearer token and records the calling device; a device
        /// beyond the limit is refused with "device-limit". Devices idle for 30 days drop off the list.
        /// </summary>
        public IResult Authenticated(HttpContext c, Func<Account, IResult> handle)
        {
            var header = c.Request.Headers.Authorization.FirstOrDefault() ?? "";
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
            lock (this)
            {
                var account = State.Accounts.FirstOrDefault(a => token.Length > 0
                    && string.Equals(a.AuthTokenHash, hash, StringComparison.OrdinalIgnoreCase));
                if (account == null) { return Results.Json(new { error = "unknown-account" }, Json, statusCode: 401); }
                var now = DateTimeOffset.UtcNow;
                account.Devices.RemoveAll(d => now - d.LastSeen > DeviceIdle);
                if (DeviceId(c) is { } id)
                {
                    var device = account.Devices.FirstOrDefault(d => d.Id == id);
                    if (device == null)
                    {
                        if (account.Devices.Count >= DeviceLimit)
                        {
                            return Results.Json(new { error = "device-limit" }, Json, statusCode: 403);
                        }
                        device = new Device { Id = id, FirstSeen = now };
                        account.Devices.Add(device);
                    }
                    device.Name = Uri.UnescapeDataString(c.Request.Headers["X-Device-Name"].FirstOrDefault() ?? "");
                    device.Platform = c.Request.Headers["X-Device-Platform"].FirstOrDefault() ?? "";
                    device.LastSeen = now;
                    Save();
                }
                return handle(account);
            }
        }
    }
}

public sealed class State
{
    public List<Account> Accounts { get; set; } = [];
    public Dictionary<string, PairingBox> Pairing { get; set; } = [];
}

/// <summary>An account as seeded: AuthTokenHash, Plan, CanWrite and the optional dates; the rest is kept by the server.</summary>
public sealed class Account
{
    public string AuthTokenHash { get; set; } = "";
    public string Plan { get; set; } = "owner";
    public bool CanWrite { get; set; } = true;
    public DateTimeOffset? EntitledUntil { get; set; }
    public DateTimeOffset? DeletesAt { get; set; }
    public long Sequence { get; set; }
    public Dictionary<string, Record> Records { get; set; } = [];
    public List<Device> Devices { get; set; } = [];
    public string? RecoveryLookup { get; set; }
    public string? RecoveryEnvelope { get; set; }
}

public sealed record Record(string NoteId, long Sequence, int Version, bool Deleted, string Payload, DateTimeOffset UpdatedAt);

public sealed record PushRequest(int BaseVersion, int NewVersion, DateTimeOffset UpdatedAt, bool Deleted, string Payload);

public sealed record PairingBox(string Box, DateTimeOffset ExpiresAt);

public sealed class Device
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTimeOffset FirstSeen { get; set; }
    public DateTimeOffset LastSeen { get; set; }
}
