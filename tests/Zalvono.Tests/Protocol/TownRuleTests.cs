namespace Zalvono.Tests.Protocol;

/// <summary>The town and fleet rules behind the settlement menu, through WorldProtocol over the stand-in world.</summary>
public class TownRuleTests
{
    const string Other = "76561197960265742";

    static (WorldClient Buyer, WorldClient Seller) InWinterfell()
    {
        var (protocol, options) = Worlds.Start();
        var buyer = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);
        var seller = WorldClient.Join(protocol, options, 5, steam: Other);
        foreach (var client in new[] { buyer, seller })
            client.Ok(new { op = "enterSettlement", commandId = Guid.NewGuid(), townId = "town_B2" });
        return (buyer, seller);
    }

    [Fact]
    public void SalesAndRecruitersRefuseAChangedPriceAQuantityNotOfferedAndAnUnmetTrader()
    {
        var (buyer, _) = InWinterfell();
        Assert.Equal("price_changed", buyer.Refused(new { op = "sellItem", commandId = Guid.NewGuid(), townId = "town_B2", itemId = "grain", modifierId = (string?)null, quantity = 1, acceptedUnitPrice = 4 }));
        Assert.Equal("invalid_recruit_quantity", buyer.Refused(new { op = "recruitHouseTroop", commandId = Guid.NewGuid(), townId = "town_B2", npcId = "castellan_b2", troopId = "vlandian_footman", quantity = 2, acceptedUnitPrice = 20 }));
        var trader = new { op = "recruitSpecialTroop", commandId = Guid.NewGuid(), townId = "town_B2", npcId = "trader_b2", locationId = "tavern", troopId = "imperial_recruit", quantity = 1, acceptedUnitPrice = 15 };
        Assert.Equal("recruiter_not_met", buyer.Refused(trader));
        buyer.Ok(new { op = "meetSpecialRecruiter", commandId = Guid.NewGuid(), townId = "town_B2", npcId = "trader_b2", locationId = "tavern" });
        buyer.Ok(new { op = "recruitSpecialTroop", commandId = Guid.NewGuid(), townId = "town_B2", npcId = "trader_b2", locationId = "tavern", troopId = "imperial_recruit", quantity = 1, acceptedUnitPrice = 15 });
    }

    [Fact]
    public void ALotBoughtUpCannotBeBoughtAgainAndItsSellerIsPaid()
    {
        var (buyer, seller) = InWinterfell();
        var lot = seller.Ok(new { op = "listMarketLot", commandId = Guid.NewGuid(), itemId = "linen", modifierId = (string?)null, quantity = 2, unitPrice = 5 }).GetProperty("lotId").GetGuid();
        object Buy(int quantity) => new { op = "buyMarketLot", commandId = Guid.NewGuid(), lotId = lot, quantity, acceptedUnitPrice = 5 };
        Assert.Equal("own_lot", seller.Refused(Buy(1)));
        buyer.Ok(Buy(1));
        Assert.Equal("lot_quantity_changed", buyer.Refused(Buy(2)));
        buyer.Ok(Buy(1));
        Assert.Equal("lot_unavailable", buyer.Refused(Buy(1)));
        seller.Poll();
        Assert.Equal(610, seller.Replica.Gold);
    }

    [Fact]
    public void AShipHoldsTenthOfItsCapacityAndSailsOnlyOverWater()
    {
        var (_, captain) = InWinterfell();
        var offer = captain.Ok(new { op = "fleetStatus" }).GetProperty("ship").GetProperty("shipyard").GetProperty("offers")[0];
        var ship = captain.Ok(new { op = "buyShip", commandId = Guid.NewGuid(), portId = "town_B2", hullId = "cog", acceptedPrice = 40, offerId = offer.GetProperty("offerId").GetString() }).GetProperty("shipId").GetGuid();
        captain.Ok(new { op = "buyItem", commandId = Guid.NewGuid(), townId = "town_B2", itemId = "grain", modifierId = (string?)null, quantity = 11 });
        Assert.Equal("hold_full", captain.Refused(new { op = "loadShip", commandId = Guid.NewGuid(), shipId = ship, itemId = "grain", quantity = 11 }));
        captain.Ok(new { op = "loadShip", commandId = Guid.NewGuid(), shipId = ship, itemId = "grain", quantity = 10 });
        captain.Ok(new { op = "departPort", commandId = Guid.NewGuid(), shipId = ship });
        captain.Poll();
        Assert.Equal((2597, 540), (captain.Own.X, captain.Own.Y));
        Assert.Equal("sea_step_blocked", captain.Refused(new { op = "move", x = 2598, y = 540, commandSeq = 1 }));
        captain.Ok(new { op = "move", x = 2596, y = 540, commandSeq = 1 });
    }
}
