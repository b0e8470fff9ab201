/*
 * Defines the per-connection peer handle that routes calls to a WorldProtocol, plus two write-only
 * JSON converters that emit already-parsed JsonElement values as raw JSON. Handle forwards a
 * request with a null subject, and AuthenticateVerified forwards a default request with the
 * verified subject. Dispose closes the peer through the same WorldProtocol.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvono.World.Protocol;

[JsonConverter(typeof(WireFragment.Writer))]
internal readonly record struct WireFragment(JsonElement Value)
{
    internal sealed class Writer : JsonConverter<WireFragment>
    {
        /// <summary>
        /// Write-only: deserializing a WireFragment always throws NotSupportedException.
        /// </summary>
        public override WireFragment Read(
            ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            throw new NotSupportedException();

        public override void Write(
            Utf8JsonWriter writer, WireFragment fragment, JsonSerializerOptions options) =>
            writer.WriteRawValue(Wire.Bytes(fragment.Value), true);
    }
}

[JsonConverter(typeof(WireEvents.Writer))]
internal readonly record struct WireEvents(IReadOnlyList<JsonElement> Values)
{
    internal sealed class Writer : JsonConverter<WireEvents>
    {
        public override WireEvents Read(
            ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            throw new NotSupportedException();

        public override void Write(
            Utf8JsonWriter writer, WireEvents events, JsonSerializerOptions options)
        {
            // Each event is embedded raw as one array element, in list order.
            writer.WriteStartArray();
            foreach (var value in events.Values)
                writer.WriteRawValue(Wire.Bytes(value), true);
            writer.WriteEndArray();
        }
    }
}

public sealed class WorldPeer : IDisposable
{
    private readonly WorldProtocol world;
    internal bool Closed, Negotiated, SiegeMissions;
    internal bool FieldContentReady;
    internal int Attempts;
    internal int LastX, LastY;
    internal int Version;
    internal long MoveSeq;
    internal ActorSession? Session;
    internal Subscription? Stream;
    internal JsonElement LastMove;
    internal readonly Func<bool> CurrentIdentity;
    internal ulong VerifiedSteamId;
    /// <summary>
    /// Any caller can set this, but it can only be read inside this assembly.
    /// </summary>
    public Action? OnEvicted { internal get; set; }

    internal WorldPeer(WorldProtocol world, Func<bool> currentIdentity)
    {
        this.world = world;
        CurrentIdentity = currentIdentity;
    }

    public JsonElement Handle(JsonElement request) => world.Handle(this, request, null);

    public JsonElement AuthenticateVerified(string subject) =>
        world.Handle(this, default, subject ?? throw new ArgumentNullException(nameof(subject)));

    public void Dispose() => world.Close(this);
}
