/*
 * Checks that live changes reach a joined replica in order. Two clients join the same world at
 * version 5, and only the first asks for position batches. The own move arrives as a delta in the
 * moveDelta reply, which the caller applies itself. The other client's moves reach the first
 * client only when it polls. A move across a cell border changes the cell and the generation, and
 * a disposed peer drops out of the replica.
 */
namespace Zalvono.Tests.Protocol;

public class LiveStreamTests
{
    [Fact]
    public void MovesPositionBatchesInterestChangesAndOtherPlayersReachTheReplicaInOrder()
    {
        var (protocol, options) = Worlds.Start();
        var own = WorldClient.Join(protocol, options, 5, ticket: "t11", batches: true);
        var other = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);

        // streamEpoch and through tell the server how far this replica has applied, so the
        // returned delta follows on from that point.
        var step = own.Ok(new { op = "moveDelta", x = 501, y = 500, commandSeq = 1, streamEpoch = own.Replica.StreamEpoch, through = own.Replica.Through });
        Assert.Equal(501, step.GetProperty("receipt").GetProperty("x").GetInt32());
        own.Replica.ApplyDelta(step.GetProperty("delta"));
        Assert.Equal(501, own.Own.X);

        other.Ok(new { op = "move", x = 1500, y = 540, commandSeq = 1 });
        own.Poll();
        Assert.Equal(1500, own.Replica.Parties[other.ActorId].X);

        other.Ok(new { op = "move", x = 1501, y = 541, commandSeq = 2 });
        // This is a raw poll rather than Poll, so the batch can be inspected before it is applied:
        // with batches on, the move arrives as a positions event.
        var batch = own.Ok(new { op = "poll", streamEpoch = own.Replica.StreamEpoch, through = own.Replica.Through });
        Assert.True(batch.GetProperty("events")[0].TryGetProperty("positions", out _));
        own.Replica.ApplyDelta(batch);
        Assert.Equal((1501, 541), (own.Replica.Parties[other.ActorId].X, own.Replica.Parties[other.ActorId].Y));

        own.Ok(new { op = "move", x = 1100, y = 500, commandSeq = 2 });
        own.Poll();
        // Moving to x 1100 puts the party in cell 1 and raises the interest generation to 2.
        Assert.Equal((1, 2L), (own.Replica.CellX, own.Replica.Generation));
        Assert.Equal(1100, own.Own.X);

        // Disposing the other peer alone is enough for the next poll to remove that party.
        other.Peer.Dispose();
        own.Poll();
        Assert.False(own.Replica.Parties.ContainsKey(other.ActorId));
    }
}
