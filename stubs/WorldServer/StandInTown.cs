// Stand-in for the Zalvono world server's data store, continued: the town economy and fleets of the world
// (town sales, house and special recruiters, the player auction, ships and harbours), plainly but for real.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvono.World.Protocol;

namespace Zalvono.WorldServer;

public sealed partial class StandInWorld : ITownSaleData, IHouseRecruitmentData, ISpecialRecruiters, IPlayerMarketData, IFleetWorldData
{
    sealed record Lot(Guid Id, long Seq, string TownId, string Seller, string ItemId, int UnitPrice)
    {
        public int Remaining;
    }

    sealed class Ship
    {
        public Guid Id;
        public required string Owner, Hull, Model;
        public string? MooredAt;
        public int Capacity;
        public Dictionary<string, int> Cargo = [];
    }

    readonly HashSet<(int, int)> sea = [];
    readonly List<Lot> lots = [];
    readonly List<Ship> ships = [];
    readonly Dictionary<(string Town, string Hull, string Model), int> sold = [];

    Ship? Afloat(Actor actor) => ships.FirstOrDefault(s => s.Owner == actor.Id && s.MooredAt is null);
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    static int SalePrice(int price) => Math.Max(1, price / 2);
    Town Here(Actor actor) => towns[actor.Settlement ?? throw new ProtocolFault("not_in_settlement")];

    JsonElement Sales(Actor actor, Town town) => Json(new
    {
        townGold = town.Gold,
        saleOffers = actor.Items.Where(i => prices.ContainsKey(i.Key))
            .Select(i => new { itemId = i.Key, modifierId = (string?)null, unitPrice = SalePrice(prices[i.Key]), available = i.Value })
    });

    HouseRecruitment? House(Town town) => town.Row.TryGetProperty("house", out var house)
        ? new HouseRecruitment(town.Id, house.GetProperty("npcId").GetString()!, house.GetProperty("troopId").GetString()!,
            house.GetProperty("unitPrice").GetInt32(), house.GetProperty("quantities").EnumerateArray().Select(q => q.GetInt32()).ToArray(),
            !house.TryGetProperty("reason", out var reason), reason.ValueKind == JsonValueKind.String ? reason.GetString()! : null!)
        : null;

    public ItemReceipt SellItemQuoted(string actorId, long sessionEpoch, Guid commandId, string townId,
        string itemId, string? modifierId, int quantity, int acceptedUnitPrice)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, commandId, r => r with { Replay = true }, () =>
        {
            Refuse(actor.Settlement != townId, "not_in_settlement");
            var town = towns[townId];
            Refuse(modifierId is not null || !prices.TryGetValue(itemId, out _), "offer_unavailable");
            Refuse(acceptedUnitPrice != SalePrice(prices[itemId]), "price_changed");
            Refuse(actor.Items.GetValueOrDefault(itemId) < quantity, "insufficient_items");
            var total = Cost(acceptedUnitPrice, quantity);
            Refuse(town.Gold < total, "town_funds_low");
            town.Gold -= total;
            actor.Gold += total;
            town.Stock[itemId] = town.Stock.GetValueOrDefault(itemId) + quantity;
            var left = actor.Items[itemId] -= quantity;
            if (left == 0) actor.Items.Remove(itemId);
            return new ItemReceipt(++seq, actor.Gold, left, false);
        });
    }

    public HouseHire RecruitHouseTroop(string actorId, long session, Guid command, string townId, string npc, string troop, int count, int acceptedPrice)
    {
        var actor = Live(actorId, session);
        return Once(actorId, command, r => r with { Replay = true }, () =>
        {
            Refuse(actor.Settlement != townId, "not_in_settlement");
            var house = House(towns[townId]) ?? throw new ProtocolFault("house_recruit_unavailable");
            Refuse(house.NpcId != npc || house.TroopId != troop, "house_recruit_unavailable");
            Refuse(!house.Eligible, house.Reason);
            Refuse(!house.Quantities.Contains(count), "invalid_recruit_quantity");
            Refuse(acceptedPrice != house.UnitPrice, "price_changed");
            return Hire(actor, troop, count, house.UnitPrice);
        });
    }

    HouseHire Hire(Actor actor, string troop, int count, int unitPrice)
    {
        var cost = Cost(unitPrice, count);
        Refuse(actor.Gold < cost, "insufficient_gold");
        actor.Gold -= cost;
        var owned = actor.Troops[troop] = actor.Troops.GetValueOrDefault(troop) + count;
        return new HouseHire(++seq, actor.Gold, owned, false);
    }

    JsonElement? Special(Actor actor, Town town) => town.Row.TryGetProperty("special", out var special) ? Json(new
    {
        townId = town.Id,
        npcId = special.GetProperty("npcId").GetString(),
        locationId = special.GetProperty("locationId").GetString(),
        name = special.GetProperty("name").GetString(),
        met = actor.Met.Contains(town.Id + "/" + special.GetProperty("npcId").GetString()),
        troopId = special.GetProperty("troopId").GetString(),
        unitPrice = special.GetProperty("unitPrice").GetInt32(),
        quantities = special.GetProperty("quantities")
    }) : null;

    public JsonElement ReadSpecialRecruiter(ActorSession session)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        var town = Here(actor);
        return Json(new { writerEpoch = Writer, appliedSeq = seq, townId = town.Id, offer = Special(actor, town) });
    }

    public HouseHire SpecialRecruiterCommand(ActorSession session, Guid command, string op, string townId, string npc, string room, string troop, int quantity, int accepted)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Once(actor.Id, command, r => r with { Replay = true }, () =>
        {
            Refuse(actor.Settlement != townId, "not_in_settlement");
            var offer = Special(actor, towns[townId]);
            Refuse(offer is not { } o || o.GetProperty("npcId").GetString() != npc || o.GetProperty("locationId").GetString() != room, "special_unavailable");
            if (op == "meet")
            {
                actor.Met.Add(townId + "/" + npc);
                return new HouseHire(++seq, actor.Gold, actor.Troops.GetValueOrDefault(troop ?? ""), false);
            }
            Refuse(!offer!.Value.GetProperty("met").GetBoolean(), "recruiter_not_met");
            Refuse(offer.Value.GetProperty("troopId").GetString() != troop || !offer.Value.GetProperty("quantities").EnumerateArray().Any(q => q.GetInt32() == quantity), "invalid_recruit_quantity");
            Refuse(accepted != offer.Value.GetProperty("unitPrice").GetInt32(), "price_changed");
            return Hire(actor, troop, quantity, accepted);
        });
    }

    public JsonElement PlayerLots(ActorSession session, long after, int limit, bool mine)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        var town = Here(actor);
        Refuse(!town.Id.StartsWith("town", StringComparison.Ordinal), "market_town_required");
        var page = lots.Where(l => l.TownId == town.Id && l.Remaining > 0 && l.Seq > after && (!mine || l.Seller == actor.Id))
            .OrderBy(l => l.Seq).Take(limit + 1).ToArray();
        return Json(new
        {
            writerEpoch = Writer, appliedSeq = seq, townId = town.Id,
            lots = page.Take(limit).Select(l => new { lotId = l.Id, itemId = l.ItemId, modifierId = (string?)null, remaining = l.Remaining, unitPrice = l.UnitPrice, mine = l.Seller == actor.Id }),
            nextAfterSeq = page.Length > limit ? page[limit - 1].Seq : (long?)null
        });
    }

    public PlayerLotReceipt PlayerLotCommand(ActorSession session, Guid command, string op, JsonElement args)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Once(actor.Id, command, r => r with { Replay = true }, () =>
        {
            var town = Here(actor);
            Refuse(!town.Id.StartsWith("town", StringComparison.Ordinal), "market_town_required");
            if (op == "list")
            {
                var item = args.GetProperty("itemId").GetString()!;
                var quantity = args.GetProperty("quantity").GetInt32();
                var unitPrice = args.GetProperty("unitPrice").GetInt32();
                Refuse(args.GetProperty("modifierId").ValueKind != JsonValueKind.Null || quantity <= 0 || unitPrice <= 0, "invalid_quantity");
                Refuse(actor.Items.GetValueOrDefault(item) < quantity, "insufficient_items");
                var listed = new Lot(Guid.NewGuid(), ++seq, town.Id, actor.Id, item, unitPrice) { Remaining = quantity };
                lots.Add(listed);
                return Receipt(listed, actor, Take(actor, item, quantity), null);
            }
            var lot = lots.FirstOrDefault(l => l.Id == args.GetProperty("lotId").GetGuid() && l.TownId == town.Id && l.Remaining > 0)
                ?? throw new ProtocolFault("lot_unavailable");
            if (op == "cancel")
            {
                Refuse(lot.Seller != actor.Id, "not_lot_owner");
                var back = actor.Items[lot.ItemId] = actor.Items.GetValueOrDefault(lot.ItemId) + lot.Remaining;
                lot.Remaining = 0;
                seq++;
                return Receipt(lot, actor, back, null);
            }
            var wanted = args.GetProperty("quantity").GetInt32();
            Refuse(lot.Seller == actor.Id, "own_lot");
            Refuse(wanted <= 0 || wanted > lot.Remaining, "lot_quantity_changed");
            Refuse(args.GetProperty("acceptedUnitPrice").GetInt32() != lot.UnitPrice, "price_changed");
            var cost = Cost(lot.UnitPrice, wanted);
            Refuse(actor.Gold < cost, "insufficient_gold");
            var seller = actors[lot.Seller];
            actor.Gold -= cost;
            seller.Gold += cost;
            lot.Remaining -= wanted;
            seq++;
            return Receipt(lot, actor, actor.Items[lot.ItemId] = actor.Items.GetValueOrDefault(lot.ItemId) + wanted, seller.Gold);
        });
    }

    int Take(Actor actor, string item, int quantity)
    {
        var left = actor.Items[item] -= quantity;
        if (left == 0) actor.Items.Remove(item);
        return left;
    }

    PlayerLotReceipt Receipt(Lot lot, Actor actor, int bag, int? sellerBalance) =>
        new(seq, lot.Id, lot.ItemId, null!, lot.Remaining, lot.UnitPrice, actor.Gold, bag, Guid.Parse(lot.Seller), sellerBalance, false);

    (int X, int Y)? Harbour(Town town) => town.Row.TryGetProperty("harbour", out var at) ? (at[0].GetInt32(), at[1].GetInt32()) : null;

    static string OfferId(string port, JsonElement offer) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        port + "/" + offer.GetProperty("hullId").GetString() + "/" + offer.GetProperty("model").GetString())));

    IEnumerable<(string OfferId, JsonElement Offer, int Available)> Offers(Town town) =>
        town.Row.TryGetProperty("shipyard", out var yard)
            ? yard.EnumerateArray().Select(o => (OfferId(town.Id, o), o, o.GetProperty("available").GetInt32()
                - sold.GetValueOrDefault((town.Id, o.GetProperty("hullId").GetString()!, o.GetProperty("model").GetString()!))))
            : [];

    public JsonElement ReadFleet(string actorId, long session, Guid[] visiblePartyIds)
    {
        var actor = Live(actorId, session);
        var port = actor.Settlement is { } here && Harbour(towns[here]) is not null ? towns[here] : null;
        return Json(new
        {
            writerEpoch = Writer, appliedSeq = seq,
            shipyard = port is null ? null : new
            {
                portId = port.Id,
                offers = Offers(port).Select(o => new
                {
                    offerId = o.OfferId, hullId = o.Offer.GetProperty("hullId").GetString(), model = o.Offer.GetProperty("model").GetString(),
                    price = o.Offer.GetProperty("price").GetInt32(), capacity = o.Offer.GetProperty("capacity").GetInt32(), available = o.Available
                })
            },
            ships = ships.Where(s => s.Owner == actor.Id).Select(s => new
            {
                shipId = s.Id, hullId = s.Hull, mooredAt = s.MooredAt, atSea = s.MooredAt is null,
                cargo = s.Cargo.Select(c => new { itemId = c.Key, quantity = c.Value }), capacity = s.Capacity
            }),
            harbours = towns.Values.Where(t => Harbour(t) is not null).Select(t => new { portId = t.Id, x = Harbour(t)!.Value.X, y = Harbour(t)!.Value.Y })
        });
    }

    public FleetCommandReceipt FleetCommand(string actorId, long session, Guid command, string operation, JsonElement arguments)
    {
        var actor = Live(actorId, session);
        return Once(actorId, command, r => r with { Replayed = true }, () =>
        {
            Ship Own() => ships.FirstOrDefault(s => s.Owner == actor.Id && s.Id == arguments.GetProperty("shipId").GetGuid())
                ?? throw new ProtocolFault("ship_unavailable");
            Ship Moored()
            {
                var ship = Own();
                Refuse(ship.MooredAt is null, "ship_unavailable");
                Refuse(actor.Settlement != ship.MooredAt, "not_in_port");
                return ship;
            }
            FleetCommandReceipt Done(Ship ship, int bag = 0) => new(++seq, ship.Id, actor.Gold, bag, actor.X, actor.Y, actor.Settlement, false);
            switch (operation)
            {
                case "buyShip":
                {
                    var port = towns.GetValueOrDefault(arguments.GetProperty("portId").GetString()!);
                    Refuse(port is null || actor.Settlement != port.Id || Harbour(port) is null, "not_in_port");
                    var offers = Offers(port!).Where(o => o.Offer.GetProperty("hullId").GetString() == arguments.GetProperty("hullId").GetString()).ToArray();
                    Refuse(offers.Length == 0, "hull_not_offered");
                    var offer = arguments.TryGetProperty("offerId", out var id) ? offers.FirstOrDefault(o => o.OfferId == id.GetString()) : offers[0];
                    Refuse(offer.OfferId is null, "invalid_offer");
                    Refuse(offer.Available <= 0, "out_of_stock");
                    var price = offer.Offer.GetProperty("price").GetInt32();
                    Refuse(arguments.GetProperty("acceptedPrice").GetInt32() != price, "price_changed");
                    Refuse(actor.Gold < price, "insufficient_funds");
                    actor.Gold -= price;
                    var hull = offer.Offer.GetProperty("hullId").GetString()!;
                    var model = offer.Offer.GetProperty("model").GetString()!;
                    sold[(port!.Id, hull, model)] = sold.GetValueOrDefault((port.Id, hull, model)) + 1;
                    var bought = new Ship { Id = Guid.NewGuid(), Owner = actor.Id, Hull = hull, Model = model, MooredAt = port.Id, Capacity = offer.Offer.GetProperty("capacity").GetInt32() };
                    ships.Add(bought);
                    return Done(bought);
                }
                case "loadShip" or "unloadShip":
                {
                    var ship = Moored();
                    var item = arguments.GetProperty("itemId").GetString()!;
                    var quantity = arguments.GetProperty("quantity").GetInt32();
                    if (operation == "loadShip")
                    {
                        Refuse(actor.Items.GetValueOrDefault(item) < quantity, "insufficient_items");
                        Refuse(ship.Cargo.Values.Sum() + quantity > ship.Capacity / 10, "hold_full");
                        ship.Cargo[item] = ship.Cargo.GetValueOrDefault(item) + quantity;
                        return Done(ship, Take(actor, item, quantity));
                    }
                    Refuse(ship.Cargo.GetValueOrDefault(item) < quantity, "insufficient_cargo");
                    if ((ship.Cargo[item] -= quantity) == 0) ship.Cargo.Remove(item);
                    return Done(ship, actor.Items[item] = actor.Items.GetValueOrDefault(item) + quantity);
                }
                case "departPort":
                {
                    var ship = Moored();
                    Refuse(Afloat(actor) is not null, "party_at_sea");
                    (actor.X, actor.Y) = Harbour(towns[ship.MooredAt!])!.Value;
                    ship.MooredAt = null;
                    actor.Settlement = null;
                    return Done(ship);
                }
                case "dockShip":
                {
                    var ship = Own();
                    Refuse(ship.MooredAt is not null, "ship_not_at_sea");
                    var port = towns.GetValueOrDefault(arguments.GetProperty("portId").GetString()!);
                    Refuse(port is null || Harbour(port) is null, "wrong_port");
                    Refuse(Harbour(port!) != (actor.X, actor.Y), "not_at_quay");
                    ship.MooredAt = port!.Id;
                    (actor.X, actor.Y) = (port.X, port.Y);
                    actor.Settlement = port.Id;
                    return Done(ship);
                }
                default: throw new ProtocolFault("unknown_operation");
            }
        });
    }
}
