/*
 * Joins one client to a started world and sends it commands through WorldProtocol, checking the
 * immediate reply and the client's replica. Ok returns the reply body; changes reach Replica only
 * after Poll applies the streamed events, so each Replica assertion follows a Poll.
 */
namespace Zalvono.Tests.Protocol;

public class CommandTests
{
    [Fact]
    public void TownCommandsChangeGoldStockAndTroopsAndAReplayReturnsTheFirstReceipt()
    {
        var (protocol, options) = Worlds.Start();
        var client = WorldClient.Join(protocol, options, 5, ticket: "t11");
        var transferId = Guid.NewGuid();
        // Sending the same object twice reuses its commandId, which makes the second send a
        // replay.
        var transfer = new { op = "transfer", commandId = transferId, toActorId = Worlds.Second, amount = 100 };
        var first = client.Ok(transfer);
        // Sending 100 leaves a balance of 900.
        Assert.Equal(900, first.GetProperty("balance").GetInt32());
        var replay = client.Ok(transfer);
        Assert.True(replay.GetProperty("replay").GetBoolean());
        // The replay returns the first receipt, with the same appliedSeq, instead of applying the
        // transfer again.
        Assert.Equal(first.GetProperty("appliedSeq").GetInt64(), replay.GetProperty("appliedSeq").GetInt64());

        client.Ok(new { op = "enterSettlement", commandId = Guid.NewGuid(), townId = "lab_town" });
        client.Poll();
        Assert.Equal("lab_town", client.Replica.CurrentSettlementId);
        Assert.Equal(12, client.Replica.RecruitOffers["imperial_recruit"].Available);

        client.Ok(new { op = "buyItem", commandId = Guid.NewGuid(), townId = "lab_town", itemId = "grain", modifierId = (string?)null, quantity = 3 });
        client.Ok(new { op = "recruitTroop", commandId = Guid.NewGuid(), townId = "lab_town", troopId = "imperial_recruit", quantity = 2 });
        client.Poll();
        // Grain costs 10 and the recruit 30 here: 900 − 30 − 60 = 810, and the recruit offer falls
        // from 12 to 10.
        Assert.Equal(900 - 3 * 10 - 2 * 30, client.Replica.Gold);
        // Stacks are keyed by item and modifier, with a null modifier here; 3 bought grain bring
        // the stack to 8 and two recruits bring the troops to 6.
        Assert.Equal(8, client.Replica.ItemStacks[("grain", null!)].Quantity);
        Assert.Equal(6, client.Replica.OwnTroops["imperial_recruit"].Quantity);
        Assert.Equal(10, client.Replica.RecruitOffers["imperial_recruit"].Available);

        client.Ok(new { op = "transferItem", commandId = Guid.NewGuid(), toActorId = Worlds.Second, itemId = "grain", modifierId = (string?)null, quantity = 8 });
        client.Ok(new { op = "leaveSettlement", commandId = Guid.NewGuid() });
        client.Poll();
        // Handing all 8 grain to the second actor empties ItemStacks, and leaving clears the
        // current settlement.
        Assert.Empty(client.Replica.ItemStacks);
        Assert.Null(client.Replica.CurrentSettlementId);
    }

    [Fact]
    public void AnEncounterStartsAgainstAVisiblePartyAndEndsOnReturn()
    {
        var (protocol, options) = Worlds.Start();
        var client = WorldClient.Join(protocol, options, 5, ticket: "t11");
        // The defender is the second actor's party as the replica sees it; its string id is parsed
        // to compare with DefenderPartyId.
        var target = client.Replica.Parties[Worlds.Second].PartyId;
        var started = client.Ok(new { op = "startEncounter", commandId = Guid.NewGuid(), targetPartyId = target });
        client.Poll();
        Assert.Equal(started.GetProperty("encounterId").GetGuid(), client.Replica.OwnEncounter!.EncounterId);
        Assert.Equal(("active", Guid.Parse(target!)), (client.Replica.OwnEncounter.Phase, client.Replica.OwnEncounter.DefenderPartyId));

        // Returning with the encounter's id ends it, and after Poll OwnEncounter is null.
        client.Ok(new { op = "returnFromEncounter", commandId = Guid.NewGuid(), encounterId = client.Replica.OwnEncounter.EncounterId });
        client.Poll();
        Assert.Null(client.Replica.OwnEncounter);
    }
}
