// Stand-in for the Zalvono world server's data store (the game's server is not in this repository).
// The world lives in memory, seeded from world.json: gold, item stock, settlements, troops and
// encounters change for real; refusals use the codes the game already knows.
using System.Text.Json;
using Zalvono.World.Protocol;

namespace Zalvono.WorldServer;

public sealed partial class StandInWorld : IEncounterWorldData, ITownMarketData, IQuotedPurchaseData
{
    sealed class Town
    {
        public required string Id;
        public int X, Y, Gold;
        public Dictionary<string, int> Stock = [], Recruits = [];
        public JsonElement Row;
    }

    sealed class Actor
    {
        public required string Id, PartyId;
        public string? SteamId, Settlement;
        public int X, Y, Gold;
        public bool PlayerOwned = true;
        public long Session;
        public Dictionary<string, int> Items = [], Troops = [];
        public EncounterView? Encounter;
        public readonly HashSet<string> Met = [];
        public string? HeroName, Culture;
        public string Role = "player";
        public bool PersonalMode;
        public DateTimeOffset? BannedUntil;
        public Dictionary<string, int> Attributes = [], Focus = [], Skills = [];
        public Dictionary<string, float> SkillXp = [];
        public int Level = 1, AttributePoints, FocusPoints;
        public long AllocationRevision = 1;
    }

    const long Writer = 1;
    readonly Dictionary<string, int> prices = [], troopPrices = [];
    readonly Dictionary<string, Town> towns = new(StringComparer.Ordinal);
    readonly Dictionary<string, Actor> actors = new(StringComparer.Ordinal);
    readonly Dictionary<(string Actor, Guid Command), object> receipts = [];
    long seq;

    public string WorldId { get; }
    public string BuildHash { get; }
    public string ContentHash { get; }
    /// <summary>The fingerprint of the field content the dedicated fields play.</summary>
    public string FieldContentSha256 { get; }
    /// <summary>The world's difficulty profile, released to version 5 sessions.</summary>
    public JsonElement? Difficulty { get; }

    public StandInWorld(JsonElement seed)
    {
        WorldId = seed.GetProperty("worldId").GetString()!;
        BuildHash = seed.GetProperty("buildHash").GetString()!;
        ContentHash = seed.GetProperty("contentHash").GetString()!;
        FieldContentSha256 = seed.GetProperty("fieldContentSha256").GetString()!;
        Difficulty = seed.TryGetProperty("difficulty", out var difficulty) ? difficulty.Clone() : null;
        Fill(prices, seed.GetProperty("items"));
        Fill(troopPrices, seed.GetProperty("troops"));
        foreach (var row in seed.GetProperty("towns").EnumerateArray())
        {
            var town = new Town
            {
                Id = row.GetProperty("id").GetString()!, X = row.GetProperty("x").GetInt32(), Y = row.GetProperty("y").GetInt32(),
                Gold = row.TryGetProperty("gold", out var gold) ? gold.GetInt32() : 0, Row = row.Clone()
            };
            Fill(town.Stock, row.GetProperty("stock"));
            Fill(town.Recruits, row.GetProperty("recruits"));
            towns.Add(town.Id, town);
        }
        foreach (var row in seed.TryGetProperty("sea", out var sea) ? sea.EnumerateArray() : default)
            for (var x = row[0].GetInt32(); x < row[2].GetInt32(); x++)
                for (var y = row[1].GetInt32(); y < row[3].GetInt32(); y++) this.sea.Add((x, y));
        SeedNpcs(seed);
        SeedStories(seed);
        foreach (var row in seed.GetProperty("actors").EnumerateArray())
        {
            var actor = new Actor
            {
                Id = row.GetProperty("actorId").GetString()!,
                PartyId = row.GetProperty("partyId").GetString()!,
                SteamId = row.TryGetProperty("steamId", out var steam) ? steam.GetString() : null,
                X = row.GetProperty("x").GetInt32(),
                Y = row.GetProperty("y").GetInt32(),
                Gold = row.GetProperty("gold").GetInt32(),
                PlayerOwned = !row.TryGetProperty("playerOwned", out var owned) || owned.GetBoolean()
            };
            Fill(actor.Items, row.GetProperty("items"));
            Fill(actor.Troops, row.GetProperty("troops"));
            Develop(actor, row, seed.GetProperty("hero"));
            actor.Role = row.TryGetProperty("role", out var role) ? role.GetString()! : "player";
            actors.Add(actor.Id, actor);
        }
    }

    /// <summary>Each actor as the world holds it now, one JSON line each.</summary>
    public IEnumerable<string> Describe() => actors.Values.ToArray().Select(a => JsonSerializer.Serialize(new
    {
        actorId = a.Id, a.X, a.Y, gold = a.Gold, settlement = a.Settlement, items = a.Items, troops = a.Troops, encounter = a.Encounter?.EncounterId
    }));

    public static StandInWorld Load(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return new StandInWorld(document.RootElement);
    }

    static void Fill(Dictionary<string, int> target, JsonElement rows)
    {
        foreach (var row in rows.EnumerateObject()) target[row.Name] = row.Value.GetInt32();
    }

    static void Refuse(bool refused, string code)
    {
        if (refused) throw new ProtocolFault(code);
    }

    Actor Live(string actorId, long sessionEpoch)
    {
        var actor = actors.GetValueOrDefault(actorId) ?? throw new ProtocolFault("unknown_actor");
        Refuse(actor.Session != sessionEpoch, "stale_session");
        return actor;
    }

    /// <summary>Returns the first receipt of a replayed command, or runs the command once.</summary>
    T Once<T>(string actor, Guid command, Func<T, T> replayed, Func<T> run) where T : class
    {
        if (receipts.TryGetValue((actor, command), out var first))
            return first is T receipt ? replayed(receipt) : throw new ProtocolFault("command_conflict");
        var result = run();
        receipts[(actor, command)] = result;
        return result;
    }

    static int Cost(int unitPrice, int quantity)
    {
        try { return checked(unitPrice * quantity); }
        catch (OverflowException) { throw new ProtocolFault("numeric_overflow"); }
    }

    static bool Near(int ax, int ay, int bx, int by) => Math.Abs((long)ax - bx) <= 1 && Math.Abs((long)ay - by) <= 1;

    public ActorSession OpenSession(string identity)
    {
        var actor = actors.GetValueOrDefault(identity) ?? actors.Values.FirstOrDefault(a => a.SteamId == identity)
            ?? throw new ProtocolFault("auth_failed");
        Refuse(actor.BannedUntil > DateTimeOffset.UtcNow, "banned");
        return new ActorSession(actor.Id, ++actor.Session);
    }

    public WorldView Read(string actorId, long sessionEpoch)
    {
        var actor = Live(actorId, sessionEpoch);
        var offers = actor.Settlement is { } here
            ? towns[here].Recruits.Select(r => new RecruitOffer(here, r.Key, troopPrices[r.Key], r.Value)).ToArray()
            : [];
        return new WorldView(seq, Writer,
            actors.Values.Select(a => new WorldParty(a.Id, a.X, a.Y, a.PartyId)
            {
                PlayerOwned = a.PlayerOwned, ShipHull = Afloat(a)?.Hull, ShipModel = Afloat(a)?.Model, HeroName = a.HeroName
            }).ToArray(),
            towns.Values.Select(t => new WorldTown(t.Id, t.X, t.Y)).ToArray(),
            actor.Gold,
            actor.Items.Keys.ToArray(),
            actor.Items.Select(i => new ItemStack(i.Key, null, i.Value)).ToArray(),
            actor.Settlement,
            actor.Troops.Select(t => new TroopStack(t.Key, t.Value)).ToArray(),
            offers,
            actor.Encounter);
    }

    public long Move(string actorId, long sessionEpoch, int x, int y)
    {
        var actor = Live(actorId, sessionEpoch);
        Refuse(actor.Settlement is not null, "in_settlement");
        Refuse(Afloat(actor) is not null != sea.Contains((x, y)), "sea_step_blocked");
        Refuse(actor.Encounter is not null, "party_in_encounter");
        (actor.X, actor.Y) = (x, y);
        return ++seq;
    }

    public TransferReceipt Transfer(string actorId, long sessionEpoch, Guid commandId, string toActorId, int amount)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, commandId, r => r with { Replay = true }, () =>
        {
            var recipient = actors.GetValueOrDefault(toActorId) ?? throw new ProtocolFault("unknown_actor");
            Refuse(actor.Gold < amount, "insufficient_gold");
            actor.Gold -= amount;
            recipient.Gold += amount;
            return new TransferReceipt(++seq, actor.Gold, false);
        });
    }

    public ItemReceipt BuyItem(string actorId, long sessionEpoch, Guid commandId, string townId,
        string itemId, string? modifierId, int quantity) =>
        Buy(actorId, sessionEpoch, commandId, townId, itemId, modifierId, quantity, null);

    public ItemReceipt BuyItemQuoted(string actorId, long sessionEpoch, Guid commandId, string townId,
        string itemId, string? modifierId, int quantity, int acceptedUnitPrice) =>
        Buy(actorId, sessionEpoch, commandId, townId, itemId, modifierId, quantity, acceptedUnitPrice);

    ItemReceipt Buy(string actorId, long sessionEpoch, Guid commandId, string townId,
        string itemId, string? modifierId, int quantity, int? acceptedUnitPrice)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, commandId, r => r with { Replay = true }, () =>
        {
            Refuse(actor.Settlement != townId, "not_in_settlement");
            var town = towns[townId];
            Refuse(modifierId is not null || !town.Stock.ContainsKey(itemId), "offer_unavailable");
            Refuse(acceptedUnitPrice is { } accepted && accepted != prices[itemId], "price_changed");
            Refuse(town.Stock[itemId] < quantity, "insufficient_stock");
            var cost = Cost(prices[itemId], quantity);
            Refuse(actor.Gold < cost, "insufficient_gold");
            actor.Gold -= cost;
            town.Stock[itemId] -= quantity;
            var held = actor.Items[itemId] = actor.Items.GetValueOrDefault(itemId) + quantity;
            return new ItemReceipt(++seq, actor.Gold, held, false);
        });
    }

    public TownMarket ReadTownOffers(string actorId, long sessionEpoch)
    {
        var actor = Live(actorId, sessionEpoch);
        var town = towns[actor.Settlement ?? throw new ProtocolFault("not_in_settlement")];
        return new TownMarket(Writer, seq, town.Id,
            town.Stock.Select(s => new MarketItem(s.Key, null!, prices[s.Key], s.Value)).ToArray(),
            town.Recruits.Select(r => new RecruitOffer(town.Id, r.Key, troopPrices[r.Key], r.Value)).ToArray(),
            House(town)) { Sales = Sales(actor, town) };
    }

    public ItemReceipt TransferItem(string actorId, long sessionEpoch, Guid commandId,
        string toActorId, string itemId, string? modifierId, int quantity)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, commandId, r => r with { Replay = true }, () =>
        {
            var recipient = actors.GetValueOrDefault(toActorId) ?? throw new ProtocolFault("unknown_actor");
            Refuse(modifierId is not null || actor.Items.GetValueOrDefault(itemId) < quantity, "insufficient_items");
            var left = actor.Items[itemId] -= quantity;
            if (left == 0) actor.Items.Remove(itemId);
            recipient.Items[itemId] = recipient.Items.GetValueOrDefault(itemId) + quantity;
            return new ItemReceipt(++seq, actor.Gold, left, false);
        });
    }

    public SettlementReceipt EnterSettlement(string actorId, long sessionEpoch, Guid commandId, string townId)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, commandId, r => r with { Replay = true }, () =>
        {
            var town = towns.GetValueOrDefault(townId) ?? throw new ProtocolFault("offer_unavailable");
            Refuse(actor.Settlement is not null, "in_settlement");
            Refuse(actor.Encounter is not null, "party_in_encounter");
            Refuse(Afloat(actor) is not null, "party_at_sea");
            Refuse(!Near(actor.X, actor.Y, town.X, town.Y), "party_not_nearby");
            actor.Settlement = townId;
            return new SettlementReceipt(++seq, townId, false);
        });
    }

    public SettlementReceipt LeaveSettlement(string actorId, long sessionEpoch, Guid commandId)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, commandId, r => r with { Replay = true }, () =>
        {
            Refuse(actor.Settlement is null, "not_in_settlement");
            actor.Settlement = null;
            return new SettlementReceipt(++seq, null!, false);
        });
    }

    public RecruitReceipt RecruitTroop(string actorId, long sessionEpoch, Guid commandId,
        string townId, string troopId, int quantity)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, commandId, r => r with { Replay = true }, () =>
        {
            Refuse(actor.Settlement != townId, "not_in_settlement");
            var town = towns[townId];
            Refuse(!town.Recruits.TryGetValue(troopId, out var available), "offer_unavailable");
            Refuse(available < quantity, "insufficient_stock");
            var cost = Cost(troopPrices[troopId], quantity);
            Refuse(actor.Gold < cost, "insufficient_gold");
            actor.Gold -= cost;
            town.Recruits[troopId] = available - quantity;
            var owned = actor.Troops[troopId] = actor.Troops.GetValueOrDefault(troopId) + quantity;
            return new RecruitReceipt(++seq, actor.Gold, owned, available - quantity, false);
        });
    }

    public EncounterCommandResult StartEncounter(string actorId, long sessionEpoch, Guid command,
        Guid targetPartyId, bool targetVisible)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, command, r => r with { Replay = true }, () =>
        {
            var target = actors.Values.FirstOrDefault(a => a.PartyId == targetPartyId.ToString("D"));
            Refuse(target is null || target == actor || !targetVisible, "target_not_visible");
            Refuse(actor.Settlement is not null || target!.Settlement is not null, "in_settlement");
            Refuse(actor.Encounter is not null || target.Encounter is not null, "party_in_encounter");
            Refuse(!Near(actor.X, actor.Y, target.X, target.Y), "party_not_nearby");
            var encounter = new EncounterView(Guid.NewGuid(), Guid.Parse(actor.Id), Guid.Parse(target.Id),
                Guid.Parse(actor.PartyId), targetPartyId, "active", null);
            actor.Encounter = target.Encounter = encounter;
            return new EncounterCommandResult(++seq, encounter.EncounterId, false, encounter);
        });
    }

    public EncounterCommandResult ReturnFromEncounter(string actorId, long sessionEpoch, Guid command, Guid encounterId)
    {
        var actor = Live(actorId, sessionEpoch);
        return Once(actorId, command, r => r with { Replay = true }, () =>
        {
            var encounter = actor.Encounter;
            Refuse(encounter?.EncounterId != encounterId, "not_in_encounter");
            actor.Encounter = null;
            return new EncounterCommandResult(++seq, encounterId, false, encounter!);
        });
    }
}
