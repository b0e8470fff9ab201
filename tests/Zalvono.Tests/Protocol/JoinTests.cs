/*
 * Checks that a client's join leaves its replica holding the joined world's state. One test joins
 * over a real loopback TCP socket to a StandInServer. One test joins once at each protocol version
 * from 1 to 5 and expects the snapshot shape for that version. One test joins through a verified
 * Steam subject instead of a ticket. Every join runs the same order: hello, then auth, then
 * subscribe.
 */
using System.Net.Sockets;
using System.Text.Json;
using Zalvono.World.Protocol;

namespace Zalvono.Tests.Protocol;

public class JoinTests
{
    [Fact]
    public void AFixtureTicketJoinsOverLoopbackThroughTheStandInServer()
    {
        // The using disposes the server at the end of the test, after the TCP client declared
        // below is disposed.
        using var server = new StandInServer();
        var profile = server.ProfileJson;
        // The options come from the profile the server publishes, so the hello sends the world id
        // and the two hashes that this server holds.
        var options = new ProtocolOptions
        {
            WorldId = profile.GetProperty("worldId").GetString()!,
            BuildHash = profile.GetProperty("buildHash").GetString()!,
            ContentHash = profile.GetProperty("contentHash").GetString()!
        };
        using var tcp = new TcpClient("127.0.0.1", profile.GetProperty("port").GetInt32());
        var stream = tcp.GetStream();
        // The peer is null because the send delegate carries every request over the socket, so
        // Call never reaches Peer.Handle.
        var client = new WorldClient(null!, request => StandInServer.Call(stream, request));
        var hello = client.Hello(options, 1);
        Assert.Contains("ordered-delta", hello.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()));
        // The fixture ticket resolves to the first seeded actor, and Subscribe below needs that
        // actor id to pick its own party.
        Assert.Equal(Worlds.First, client.Ok(new { op = "auth", ticket = StandInServer.FixtureTicket }).GetProperty("actorId").GetString());
        // Version 1 without position batches: the snapshot, then snapshotApplied, then deltas
        // until ready, all over the socket.
        client.Subscribe(options, Worlds.First, 1);
        Assert.Equal(1000, client.Replica.Gold);
        Assert.Equal(["grain"], client.Replica.Inventory);
        Assert.Equal([Worlds.First, Worlds.Second], client.Replica.Parties.Keys.Order());
        Assert.True(client.Replica.Towns.ContainsKey("lab_town"));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    [InlineData(5)]
    public void EachVersionsSnapshotIsAppliedWithItsOwnShape(int version)
    {
        var (protocol, options) = Worlds.Start();
        var client = WorldClient.Join(protocol, options, version, ticket: "t11");
        Assert.Equal((500, 500), (client.Own.X, client.Own.Y));
        // At version 1 the replica is expected to hold no item stacks; from version 2 on it holds
        // one stack of 5 grain.
        Assert.Equal(version == 1 ? [] : new[] { ("grain", 5) }, client.Replica.ItemStacks.Values.Select(s => (s.ItemId, s.Quantity)));
        // Troops appear only from version 4 on, with 4 in total across the own troop entries.
        Assert.Equal(version >= 4 ? 4 : 0, client.Replica.OwnTroops.Values.Sum(t => t.Quantity));
    }

    [Fact]
    public void AVerifiedSteamSubjectJoinsAsItsActor()
    {
        var (protocol, options) = Worlds.Start();
        // The Steam path connects with a verifier and authenticates through AuthenticateVerified,
        // with no auth request on the wire.
        var client = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);
        Assert.Equal("00000000-0000-0000-0000-000000000013", client.ActorId);
        Assert.Equal(100, client.Replica.Gold);
        Assert.Equal(["town_B2", "village_B2_1"], client.Replica.Towns.Keys.Order());
        Assert.Equal(2, client.Replica.CellX);
    }
}
