/*
 * Immutable record types carry sync data: server state, per-note records, push results, pages of
 * records and device details. Only the two device-list records pin their JSON key names with
 * attributes.
 */
using System.Text.Json.Serialization;

namespace Privalix.Core.Sync;

public sealed record SyncState(long Sequence, int NoteCount);

/// <summary>One note's record as the server keeps it; Payload is the sealed <see cref="SyncPayload"/>.</summary>
public sealed record SyncRecord(string NoteId, long Sequence, int Version, bool Deleted, string Payload, DateTimeOffset UpdatedAt);

public enum PushOutcome { Stored, Conflict, Rejected }

/// <summary>
/// Current is nullable, so callers must check it before use.
/// </summary>
public sealed record PushResult(PushOutcome Outcome, SyncRecord? Current, string Message);

public sealed record RecordPage(long Sequence, IReadOnlyList<SyncRecord> Records, bool HasMore);

public sealed record DeviceIdentity(string Id, string Name, string Platform);

/// <summary>
/// The attributes fix the camelCase JSON keys regardless of the serializer's naming policy.
/// </summary>
public sealed record DeviceInfo([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("platform")] string Platform, [property: JsonPropertyName("firstSeen")] DateTimeOffset FirstSeen, [property: JsonPropertyName("lastSeen")] DateTimeOffset LastSeen);

/// <summary>
/// Limit and Current are nullable, so a null or absent JSON value deserializes without error.
/// </summary>
public sealed record DeviceList([property: JsonPropertyName("limit")] int? Limit, [property: JsonPropertyName("current")] string? Current, [property: JsonPropertyName("devices")] IReadOnlyList<DeviceInfo> Devices);
