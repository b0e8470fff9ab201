/*
 * Checks the codes WorldProtocol refuses with on wrong paths: requests out of phase order,
 * malformed or stale requests on a ready stream, moves without tickets, a siege against a party
 * not inside, and a stream whose replay overflowed. It also checks snapshots and deltas that the
 * client-side WorldReplica must reject. Refused returns the error code and Ok the reply. A
 * rejected snapshot or delta throws ProtocolFault with invalid_projection and leaves the replica
 * as it was.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvono.World.Protocol;

namespace Zalvono.Tests.Protocol;

public class ErrorPathTests
{
    [Fact]
    public void RequestsOutOfPhaseAreRefused()
    {
        var (protocol, options) = Worlds.Start();
        var client = new WorldClient(protocol.Connect());
        // On a fresh connection the order is hello, auth, subscribe, snapshotApplied, then
        // commands; each step taken too early gets its own code.
        Assert.Equal("hello_required", client.Refused(new { op = "auth", ticket = "t11" }));
        // An unknown extra field (debug) is refused as invalid_fields; a foreign worldId is
        // refused as incompatible.
        Assert.Equal("invalid_fields", client.Refused(new { op = "hello", version = 5, worldId = options.WorldId, buildHash = options.BuildHash, contentHash = options.ContentHash, debug = true }));
        Assert.Equal("incompatible", client.Refused(new { op = "hello", version = 5, worldId = "other", buildHash = options.BuildHash, contentHash = options.ContentHash }));
        client.Hello(options, 5);
        // A second hello after a successful one is wrong_phase, and so is a second auth after
        // authenticating.
        Assert.Equal("wrong_phase", client.Refused(new { op = "hello", version = 5, worldId = options.WorldId, buildHash = options.BuildHash, contentHash = options.ContentHash }));
        Assert.Equal("auth_required", client.Refused(new { op = "subscribe" }));
        Assert.Equal("auth_failed", client.Refused(new { op = "auth", ticket = "forged" }));
        client.Ok(new { op = "auth", ticket = "t11" });
        Assert.Equal("wrong_phase", client.Refused(new { op = "auth", ticket = "t11" }));
        Assert.Equal("subscribe_required", client.Refused(new { op = "poll", streamEpoch = "none" }));
        var snapshot = client.Ok(new { op = "subscribe" });
        // After subscribe but before snapshotApplied the stream is not ready, so commands are
        // refused.
        Assert.Equal("not_ready", client.Refused(new { op = "transfer", commandId = Guid.NewGuid(), toActorId = Worlds.Second, amount = 1 }));
        // A hash other than the snapshot's own gives snapshot_mismatch.
        Assert.Equal("snapshot_mismatch", client.Refused(new { op = "snapshotApplied", snapshotId = snapshot.GetProperty("snapshotId").GetString(), streamEpoch = snapshot.GetProperty("streamEpoch").GetString(), hash = "0" }));
    }

    /// <summary>
    /// Each case runs on a freshly joined client, with $id, $second and $epoch filled with a new
    /// Guid, the second actor and the current epoch. Extra fields (memo, speed, compressed) are
    /// invalid_fields, a foreign epoch is stale_stream, commandSeq 2 as the first move is
    /// move_sequence, and an ack through 5 just after joining is invalid_ack.
    /// </summary>
    [Theory]
    [InlineData("""{"op":"transfer","commandId":"$id","toActorId":"$second","amount":5,"memo":"x"}""", "invalid_fields")]
    [InlineData("""{"op":"move","x":501,"y":500,"commandSeq":1,"speed":2}""", "invalid_fields")]
    [InlineData("""{"op":"subscribe","positionBatches":true,"compressed":true}""", "invalid_fields")]
    [InlineData("""{"op":"transfer","commandId":"not-a-guid","toActorId":"$second","amount":5}""", "invalid_command_id")]
    [InlineData("""{"op":"transfer","commandId":"$id","toActorId":"$second","amount":0}""", "invalid_transfer")]
    [InlineData("""{"op":"teleport"}""", "unknown_operation")]
    [InlineData("""{"op":"poll","streamEpoch":"0123"}""", "stale_stream")]
    [InlineData("""{"op":"moveDelta","x":501,"y":500,"commandSeq":1,"streamEpoch":"0123","through":0}""", "stale_stream")]
    [InlineData("""{"op":"move","x":501,"y":500,"commandSeq":2}""", "move_sequence")]
    [InlineData("""{"op":"ack","streamEpoch":"$epoch","through":5}""", "invalid_ack")]
    public void AReadyStreamRefusesMalformedOrStaleRequests(string request, string code)
    {
        var (protocol, options) = Worlds.Start();
        var client = WorldClient.Join(protocol, options, 5, ticket: "t11");
        var text = request.Replace("$id", Guid.NewGuid().ToString("D")).Replace("$second", Worlds.Second)
            .Replace("$epoch", client.Replica.StreamEpoch);
        Assert.Equal(code, client.Refused(JsonDocument.Parse(text).RootElement));
    }

    [Fact]
    public void WithoutTicketsAMoveIsOneStepAtMost()
    {
        // Without tickets the client authenticates by Steam id, and moves are limited to one step:
        // (2602, 540) is move_too_far while (2601, 541) passes.
        var (protocol, options) = Worlds.Start(tickets: false);
        var client = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);
        Assert.Equal("move_too_far", client.Refused(new { op = "move", x = 2602, y = 540, commandSeq = 1 }));
        client.Ok(new { op = "move", x = 2601, y = 541, commandSeq = 1 });
        var ticketed = new WorldClient(protocol.Connect());
        ticketed.Hello(options, 5);
        // On this world, a ticket alone gets auth refused with proof_required.
        Assert.Equal("proof_required", ticketed.Refused(new { op = "auth", ticket = "t11" }));
    }

    [Fact]
    public void ASiegeOfAPartyOutOfSightIsRefused()
    {
        var world = Worlds.Seed();
        var options = Worlds.Options(world);
        var client = new WorldClient(new WorldProtocol(world, options, new Zalvono.WorldServer.FieldServers(world, "127.0.0.1")).Connect(() => true));
        client.Hello(options, 5);
        client.Peer.AuthenticateVerified(Worlds.Steam);
        // Subscribes with siegeMissions and the world's field content hash; readyIfCurrent in
        // snapshotApplied makes the stream ready.
        var snapshot = client.Ok(new { op = "subscribe", siegeMissions = true, fieldContentSha256 = world.FieldContentSha256 });
        client.Ok(new { op = "snapshotApplied", snapshotId = snapshot.GetProperty("snapshotId").GetString(), streamEpoch = snapshot.GetProperty("streamEpoch").GetString(), hash = snapshot.GetProperty("hash").GetString(), readyIfCurrent = true });
        // A fresh random party id is not inside town_B2, so startSiege is refused.
        Assert.Equal("defender_not_inside", client.Refused(new { op = "startSiege", commandId = Guid.NewGuid(), targetPartyId = Guid.NewGuid(), townId = "town_B2" }));
    }

    [Fact]
    public void AnOverflowedStreamAsksForResyncAndAFreshSnapshotCatchesUp()
    {
        var world = Worlds.Seed();
        // MaxReplayBytes 3000 caps how much replay a stream may hold; 30 moves by the other client
        // overflow the own client's unpolled backlog.
        var options = Worlds.Options(world) with { MaxReplayBytes = 3000 };
        var (protocol, _) = Worlds.Start(options: options);
        var own = WorldClient.Join(protocol, options, 5, ticket: "t11");
        var other = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);
        for (var seq = 1; seq <= 30; seq++)
        {
            other.Ok(new { op = "move", x = 1500 + seq, y = 540, commandSeq = seq });
            other.Poll();
        }
        var stale = own.Replica.StreamEpoch;
        // The own client never polled, so its old epoch now answers resync_required.
        Assert.Equal("resync_required", own.Refused(new { op = "poll", streamEpoch = stale, through = own.Replica.Through }));
        // Subscribing again gives a new epoch and a snapshot that already holds the other party's
        // last x, 1500 + 30.
        own.Subscribe(options, Worlds.First, 5);
        Assert.NotEqual(stale, own.Replica.StreamEpoch);
        Assert.Equal(1530, own.Replica.Parties[other.ActorId].X);
    }

    [Fact]
    public void TheReplicaRefusesAForeignOrTamperedSnapshotAndKeepsItsStateOnAGap()
    {
        var (protocol, options) = Worlds.Start();
        var own = WorldClient.Join(protocol, options, 5, ticket: "t11");
        // A second WorldClient over the same peer fetches the raw snapshot without applying it to
        // own's replica.
        var snapshot = new WorldClient(own.Peer).Ok(new { op = "subscribe" });
        void Refused(Action apply) => Assert.Equal("invalid_projection", Assert.Throws<ProtocolFault>(apply).Code);
        // A replica built for Worlds.Second refuses a snapshot made for the first actor.
        Refused(() => new WorldReplica(Worlds.Second, options, 5).ApplySnapshot(snapshot));
        var tampered = JsonNode.Parse(snapshot.GetRawText())!;
        // Editing gold to 1001 while keeping the rest of the snapshot makes it refused.
        tampered["body"]!["gold"] = 1001;
        Refused(() => new WorldReplica(Worlds.First, options, 5).ApplySnapshot(JsonSerializer.SerializeToElement(tampered)));

        own.Subscribe(options, Worlds.First, 5);
        own.Ok(new { op = "move", x = 501, y = 500, commandSeq = 1 });
        var delta = own.Ok(new { op = "poll", streamEpoch = own.Replica.StreamEpoch });
        var gap = JsonNode.Parse(delta.GetRawText())!;
        // Renumbering the only event to seq 2, with through 2, leaves a gap where seq 1 should be.
        gap["events"]![0]!["seq"] = 2;
        gap["through"] = 2;
        Refused(() => own.Replica.ApplyDelta(JsonSerializer.SerializeToElement(gap)));
        // The refused delta leaves through at 0 and x at 500; the untouched delta then applies,
        // giving 1 and 501.
        Assert.Equal((0L, 500), (own.Replica.Through, own.Own.X));
        own.Replica.ApplyDelta(delta);
        Assert.Equal((1L, 501), (own.Replica.Through, own.Own.X));
    }
}
