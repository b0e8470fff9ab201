/*
 * Defines the contract for reading and changing world state per actor and session, plus the shared
 * pieces the protocol layer uses around it: a fault carrying a short code, a world-age clock,
 * tunable limits, JSON helpers and result records. Callers get a session from OpenSession and pass
 * its epoch on every later read or write. Wire helpers check incoming JSON messages field by field
 * and throw ProtocolFault on any shape mismatch. Receipt records carry the outcomes of writes back
 * to the caller.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvono.World.Protocol;

public interface IWorldData
{
    ActorSession OpenSession(string identity);
    WorldView Read(string actorId, long sessionEpoch);
    long Move(string actorId, long sessionEpoch, int x, int y);
    TransferReceipt Transfer(string actorId, long sessionEpoch, Guid commandId, string toActorId, int amount);
    /// <summary>
    /// The default builds a full view just to return its offers; an implementer can override this
    /// with a cheaper query.
    /// </summary>
    IReadOnlyList<RecruitOffer> ReadRecruitOffers(string actorId, long sessionEpoch) => Read(actorId, sessionEpoch).RecruitOffers;
    /// <summary>
    /// The default pairs the view's writer epoch with its applied sequence, so any fault raised by
    /// Read propagates unchanged.
    /// </summary>
    AuthorityFence CheckAuthority(string actorId, long sessionEpoch)
    {
        var view = Read(actorId, sessionEpoch);
        return new AuthorityFence(view.WriterEpoch, view.AppliedSeq);
    }
}

/// <summary>
/// Message and Code hold the same string, so callers can match on Code.
/// </summary>
public sealed class ProtocolFault(string code) : Exception(code)
{
    public string Code { get; } = code;
}

public sealed class WorldClock
{
    private readonly TimeProvider time;
    private readonly long started;
    private readonly long initialAgeMs;

    public WorldClock(DateTimeOffset createdUtc, TimeProvider time)
    {
        this.time = time;
        this.started = time.GetTimestamp();
        // Clamped to zero, so a creation time later than the clock's current time yields age 0
        // rather than a negative value.
        this.initialAgeMs = Math.Max(0L, (long)(time.GetUtcNow() - createdUtc).TotalMilliseconds);
    }

    /// <summary>
    /// Wall-clock age at construction plus monotonic elapsed time, so later wall-clock jumps don't
    /// move it; for example, created 5,000 ms before construction with 250 ms elapsed gives 5,250.
    /// </summary>
    public long AgeMs => initialAgeMs + (long)time.GetElapsedTime(started).TotalMilliseconds;
}

public sealed record ProtocolOptions
{
    public const int NativeCellSize = 64;
    public const int NativeHysteresis = 4;
    public static readonly TimeSpan DefaultJoinWindow = TimeSpan.FromMinutes(2);
    public bool CapturePollWatermark { get; init; } = true;
    public JsonElement? ReleaseDifficulty { get; init; }
    public WorldClock WorldTime { get; init; } = new(DateTimeOffset.UtcNow, TimeProvider.System);
    public string WorldId { get; init; } = "lab";
    public string BuildHash { get; init; } = "lab-build-v1";
    public string ContentHash { get; init; } = "lab-content-v1";
    public int MaxReplayBytes { get; init; } = 2 * 1024 * 1024;
    public int MaxDeltaBytes { get; init; } = 192 * 1024;
    public TimeSpan MaxReplayAge { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan MaxJoinAge { get; init; } = DefaultJoinWindow;
    public int MaxSnapshotBytes { get; init; } = 512 * 1024;
    public int MaxSnapshotEntities { get; init; } = 512;
    public int MaxConcurrentJoins { get; init; } = 8;
    public int MaxSnapshotAttempts { get; init; } = 8;
    public int CellSize { get; init; } = 1_000;
    public int Hysteresis { get; init; } = 50;
    public TimeProvider Clock { get; init; } = TimeProvider.System;
}

internal static class Wire
{
    private static readonly JsonSerializerOptions Serializer = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    internal static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value, Serializer);

    internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// These are the raw bytes as originally written, so a hash over them depends on the sender's
    /// exact formatting.
    /// </summary>
    internal static ReadOnlySpan<byte> Bytes(JsonElement value) => JsonMarshal.GetRawUtf8Value(value);

    /// <summary>
    /// Rejects non-objects, unlisted names and repeated names; "op" is accepted beyond the allowed
    /// list, and rejecting duplicates keeps later name lookups unambiguous.
    /// </summary>
    internal static void Fields(JsonElement element, params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new ProtocolFault("invalid_message");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if ((!allowed.Contains(property.Name) && property.Name != "op") || !seen.Add(property.Name))
                throw new ProtocolFault("invalid_fields");
        }
    }

    internal static JsonElement Get(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var value))
            throw new ProtocolFault("invalid_message");
        return value;
    }

    internal static string Str(JsonElement obj, string name, int maxLength = 128)
    {
        var value = Get(obj, name);
        // Only non-empty strings up to maxLength characters pass; null, empty, overlong or
        // non-string values all fault.
        if (value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } s && s.Length <= maxLength)
            return s;
        throw new ProtocolFault("invalid_message");
    }

    internal static long Number(JsonElement obj, string name)
    {
        var value = Get(obj, name);
        // TryGetInt64 fails for fractional values and values outside the long range, so both
        // fault.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n)) return n;
        throw new ProtocolFault("invalid_message");
    }

    internal static int Int(JsonElement obj, string name)
    {
        var n = Number(obj, name);
        // For example, 3000000000 passes Number but exceeds int.MaxValue, so it faults here.
        if (n is < int.MinValue or > int.MaxValue) throw new ProtocolFault("invalid_message");
        return (int)n;
    }

    /// <summary>
    /// A missing or null modifierId yields null; any other value must pass Str or the call throws.
    /// </summary>
    internal static string? Modifier(JsonElement row) =>
        row.TryGetProperty("modifierId", out var value) && value.ValueKind != JsonValueKind.Null
            ? Str(row, "modifierId") : null;
}

public sealed record RecruitReceipt(long AppliedSeq, int Balance, int Quantity, int Available, bool Replay);

public sealed record SettlementReceipt(long AppliedSeq, string CurrentSettlementId, bool Replay);

public sealed record SiegeTarget(Guid PartyId, string HeroName);
