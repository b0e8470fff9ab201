/*
 * Builds a world server in the way the host builds it, and drives one connection through it with
 * JSON requests. Worlds loads the world from world.json in the test output folder and wraps it in
 * a WorldProtocol. That protocol either has a ticket verifier for t11 and t12 or has no ticket
 * verifier at all. WorldClient serializes anonymous request objects into JsonElements and sends
 * them. Join runs hello, auth and Subscribe in that order. Replica and ActorId are unset until
 * Subscribe runs.
 */
using System.Text.Json;
using Zalvono.World.Protocol;
using Zalvono.WorldServer;

namespace Zalvono.Tests.Protocol;

/// <summary>A world server as the host builds it: the project's WorldProtocol over the stand-in world.</summary>
static class Worlds
{
    /// <summary>
    /// The actor ids that tickets t11 and t12 resolve to.
    /// </summary>
    public const string First = "00000000-0000-0000-0000-000000000011", Second = "00000000-0000-0000-0000-000000000012";
    public const string Steam = "76561197960265741";

    public static StandInWorld Seed() => StandInWorld.Load(Path.Combine(AppContext.BaseDirectory, "world.json"));

    public static ProtocolOptions Options(StandInWorld world) =>
        new() { WorldId = world.WorldId, BuildHash = world.BuildHash, ContentHash = world.ContentHash };

    /// <summary>Fixture tickets "t11" and "t12"; pass tickets: false for a Steam-only world.</summary>
    public static (WorldProtocol Protocol, ProtocolOptions Options) Start(bool tickets = true, ProtocolOptions? options = null)
    {
        var world = Seed();
        options ??= Options(world);
        var verify = new Dictionary<string, string> { ["t11"] = First, ["t12"] = Second };
        // An unknown ticket makes the verifier return null. With tickets set to false, the
        // protocol is built without any verifier.
        return (tickets ? new WorldProtocol(world, t => verify.GetValueOrDefault(t)!, options) : new WorldProtocol(world, options), options);
    }
}

/// <summary>One connection, driven as the bridge drives it.</summary>
sealed class WorldClient(WorldPeer peer, Func<JsonElement, JsonElement>? send = null)
{
    public WorldPeer Peer { get; } = peer;
    /// <summary>
    /// This is null until Subscribe, so Poll and Own throw if they are called before it.
    /// </summary>
    public WorldReplica Replica { get; private set; } = null!;

    /// <summary>
    /// A given send delegate takes precedence over the peer, which lets a socket carry the
    /// requests.
    /// </summary>
    public JsonElement Call(object request) =>
        (send ?? Peer.Handle)(JsonSerializer.SerializeToElement(request));

    public JsonElement Ok(object request)
    {
        var reply = Call(request);
        // A failing assertion shows the whole raw reply as its message.
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetRawText());
        return reply;
    }

    public string Refused(object request)
    {
        var reply = Call(request);
        Assert.False(reply.GetProperty("ok").GetBoolean(), reply.GetRawText());
        // A refusal is expected to carry a code string, and the method returns that code.
        return reply.GetProperty("code").GetString()!;
    }

    public static WorldClient Join(WorldProtocol protocol, ProtocolOptions options, int version,
        string? ticket = null, string? steam = null, bool batches = false)
    {
        var client = new WorldClient(steam is null ? protocol.Connect() : protocol.Connect(() => true));
        client.Hello(options, version);
        // The Steam path skips the auth request, but its reply must still carry actorId.
        var auth = steam is null ? client.Ok(new { op = "auth", ticket }) : client.Peer.AuthenticateVerified(steam);
        client.Subscribe(options, auth.GetProperty("actorId").GetString()!, version, batches);
        return client;
    }

    public JsonElement Hello(ProtocolOptions options, int version) => Ok(new
    {
        op = "hello", version, worldId = options.WorldId, buildHash = options.BuildHash, contentHash = options.ContentHash
    });

    /// <summary>subscribe, apply the snapshot, snapshotApplied, then deltas until ready.</summary>
    public void Subscribe(ProtocolOptions options, string actor, int version, bool batches = false)
    {
        // ActorId is set first so that Own resolves against the new replica.
        ActorId = actor;
        Replica = new WorldReplica(actor, options, version, batches);
        Replica.ApplySnapshot(batches ? Ok(new { op = "subscribe", positionBatches = true }) : Ok(new { op = "subscribe" }));
        // Only version 5 sends readyIfCurrent.
        var ready = version == 5
            ? Ok(new { op = "snapshotApplied", snapshotId = Replica.SnapshotId, streamEpoch = Replica.StreamEpoch, hash = Replica.Hash, readyIfCurrent = true })
            : Ok(new { op = "snapshotApplied", snapshotId = Replica.SnapshotId, streamEpoch = Replica.StreamEpoch, hash = Replica.Hash });
        // Each delta reply is applied, and then ready is sent with the new epoch and through. The
        // loop ends at the first reply that is not a delta, and that reply must be ready.
        while (ready.GetProperty("type").GetString() == "delta")
        {
            Replica.ApplyDelta(ready);
            ready = Ok(new { op = "ready", streamEpoch = Replica.StreamEpoch, through = Replica.Through });
        }
        Assert.Equal("ready", ready.GetProperty("type").GetString());
    }

    /// <summary>poll with ack (version 5) and apply what arrived.</summary>
    public void Poll() => Replica.ApplyDelta(Ok(new { op = "poll", streamEpoch = Replica.StreamEpoch, through = Replica.Through }));

    /// <summary>
    /// This is the replica's party entry for the joined actor.
    /// </summary>
    public WorldParty Own => Replica.Parties[ActorId];
    public string ActorId { get; private set; } = "";
}
