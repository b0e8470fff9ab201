/*
 * Keeps one actor's view of the world as a numbered event stream. The constructor captures a
 * snapshot of the parties and towns in the actor's interest region, and the change methods then
 * turn world and private updates into events held in a replay list until they are acknowledged.
 * Each event takes the next value of last, and a group enqueued together forms one batch whose
 * Last is the highest number in it. Position-only moves can be merged into pending rows, which are
 * sealed into a batch before any other event is numbered. Delta hands out whole batches within a
 * byte budget, and Ack drops them. Expire or any size limit calls Invalidate, which sets Overflow
 * and discards the buffer.
 */
using System.Text;
using System.Text.Json;
namespace Zalvono.World.Protocol;

internal sealed class Subscription
{
    /// <summary>
    /// Unacknowledged batches in ascending Last order; Ack trims them from the front and Delta
    /// reads them from the front.
    /// </summary>
    private readonly LinkedList<Batch> replay = new();
    private readonly ProtocolOptions options;
    private readonly string actor;
    private readonly int version;
    private readonly bool positionBatches;
    private readonly bool shipHulls, shipModels;
    /// <summary>
    /// Holds the latest compact row per actor id until SealPositions runs; a second move by the
    /// same actor replaces its row instead of adding one.
    /// </summary>
    private readonly Dictionary<string, JsonElement> pendingPositions = new(StringComparer.Ordinal);
    /// <summary>
    /// Sum over the pending rows of serialized length plus one, so two 20-byte rows give 42;
    /// PositionBytes adds the envelope to this.
    /// </summary>
    private int rowsBytes;
    /// <summary>
    /// positionStarted is when the first pending row arrived and drives the age check in Expire;
    /// seq and tick are taken from the newest row.
    /// </summary>
    private long positionStarted, positionSeq, positionTick;
    /// <summary>
    /// Current count per (item, modifier) pair, seeded by OwnStacks and updated by ItemChanged; a
    /// count that reaches zero is removed.
    /// </summary>
    private readonly Dictionary<(string Item, string Modifier), int> stacks = [];
    private Dictionary<string, WorldParty> visibleParties;
    private Dictionary<string, WorldTown> visibleTowns;
    private Cell center;
    private string settlement;
    private int gold;
    internal bool HeroNames { get; }
    /// <summary>
    /// Masks the hero name, ship hull and ship model unless this subscription opted into each; it
    /// is applied to every party in the snapshot, in events and in Reconcile.
    /// </summary>
    private WorldParty Present(WorldParty p) => p with { HeroName = HeroNames ? p.HeroName : null, ShipHull = shipHulls ? p.ShipHull : null, ShipModel = shipModels ? p.ShipModel : null };
    internal Cell Center => center;
    internal NpcCursor Npcs { get; } = new();
    private int pendingBytes;
    /// <summary>
    /// last is the highest event number issued, offered is the highest through any Delta has
    /// returned, and acknowledged is the highest accepted Ack; generation starts at 1 and rises on
    /// each interest change.
    /// </summary>
    private long acknowledged, offered, last, generation = 1;
    internal readonly long Started;
    internal bool Overflow { get; private set; }
    internal readonly string Epoch, SnapshotId, Hash;
    internal readonly JsonElement Snapshot;
    internal bool Applied, Ready;

    internal Subscription(ProtocolOptions options, string actor, WorldView view, VisibilityIndex index, long tick, int version, bool positionBatches, bool heroNames, bool shipHulls = false, bool shipModels = false)
    {
        this.options = options;
        this.actor = actor;
        this.version = version;
        this.positionBatches = positionBatches;
        HeroNames = heroNames;
        this.shipHulls = shipHulls;
        this.shipModels = shipModels;
        // Started comes from the injected clock and is the reference for the join deadline in
        // Expire.
        Started = options.Clock.GetTimestamp();
        Epoch = Guid.NewGuid().ToString("N");
        SnapshotId = Guid.NewGuid().ToString("N");
        var owner = index.Owner(actor);
        center = index.At(owner.X, owner.Y);
        (visibleParties, visibleTowns) = index.Region(center, actor);
        // The entity cap is checked before anything is serialized, so an oversized region fails
        // early.
        if (visibleParties.Count + visibleTowns.Count > options.MaxSnapshotEntities) throw new ProtocolFault("snapshot_too_large");
        settlement = view.CurrentSettlementId;
        gold = view.Gold;
        // Ordinal ordering keeps the body bytes, and so the hash, the same for the same visible
        // set.
        var parties = visibleParties.Values.OrderBy(p => p.ActorId, StringComparer.Ordinal).Select(Present);
        var towns = visibleTowns.Values.OrderBy(t => t.Id, StringComparer.Ordinal);
        // Version 5 adds ownEncounter to the version 4 fields, and version 4 adds troops and
        // recruit offers. Version 2 omits the settlement, and version 1 sends raw inventory
        // instead of stacks. Any other value, such as 3, gets stacks plus the settlement. Only
        // version 1 skips OwnStacks, so its stacks map stays empty.
        var snapshot = version switch
        {
            5 => Wire.Json(new { actorId = actor, gold, itemStacks = OwnStacks(view), currentSettlementId = view.CurrentSettlementId, ownTroops = view.OwnTroops, recruitOffers = view.RecruitOffers, ownEncounter = view.OwnEncounter, cellX = center.X, cellY = center.Y, generation, parties, towns }),
            4 => Wire.Json(new { actorId = actor, gold, itemStacks = OwnStacks(view), currentSettlementId = view.CurrentSettlementId, ownTroops = view.OwnTroops, recruitOffers = view.RecruitOffers, cellX = center.X, cellY = center.Y, generation, parties, towns }),
            2 => Wire.Json(new { actorId = actor, gold, itemStacks = OwnStacks(view), cellX = center.X, cellY = center.Y, generation, parties, towns }),
            1 => Wire.Json(new { actorId = actor, gold, inventory = view.Inventory, cellX = center.X, cellY = center.Y, generation, parties, towns }),
            _ => Wire.Json(new { actorId = actor, gold, itemStacks = OwnStacks(view), currentSettlementId = view.CurrentSettlementId, cellX = center.X, cellY = center.Y, generation, parties, towns })
        };
        var snapshotBytes = Wire.Bytes(snapshot);
        if (snapshotBytes.Length > options.MaxSnapshotBytes) throw new ProtocolFault("snapshot_too_large");
        // Hash and snapshotBytes describe the body alone, not the envelope that carries them.
        Hash = Wire.Hash(snapshotBytes);
        Snapshot = Wire.Json(new { ok = true, type = "snapshot", snapshotId = SnapshotId, streamEpoch = Epoch, worldId = options.WorldId, buildHash = options.BuildHash, contentHash = options.ContentHash, schemaVersion = version, writerEpoch = view.WriterEpoch, appliedSeq = view.AppliedSeq, tick, hash = Hash, snapshotBytes = snapshotBytes.Length, body = snapshot });
    }

    /// <summary>
    /// Checks the private inventory and seeds stacks from it. A blank item id, a quantity that is
    /// not positive or a repeated (item, modifier) pair raises invalid_inventory. It returns a copy
    /// sorted by item and then by modifier.
    /// </summary>
    private IReadOnlyList<ItemStack> OwnStacks(WorldView view)
    {
        var source = view.ItemStacks ?? throw new ProtocolFault("inventory_unavailable");
        foreach (var item in source)
            if (string.IsNullOrWhiteSpace(item.ItemId) || item.Quantity <= 0 || !stacks.TryAdd((item.ItemId, item.ModifierId), item.Quantity)) throw new ProtocolFault("invalid_inventory");
        return source.OrderBy(v => v.ItemId, StringComparer.Ordinal).ThenBy(v => v.ModifierId, StringComparer.Ordinal).ToArray();
    }

    internal void Expire()
    {
        // Before Ready, only the age of the join counts. Once Ready, both the oldest
        // unacknowledged batch and the earliest pending position row must stay under MaxReplayAge.
        if ((!Ready && options.Clock.GetElapsedTime(Started) > options.MaxJoinAge) ||
            (Ready && replay.First is { } oldest && options.Clock.GetElapsedTime(oldest.Value.Created) > options.MaxReplayAge) ||
            (Ready && pendingPositions.Count != 0 && options.Clock.GetElapsedTime(positionStarted) > options.MaxReplayAge)) Invalidate();
    }

    internal void Invalidate()
    {
        // Sequence counters and visible sets are kept; only buffered output is dropped, and
        // Overflow stays set.
        Overflow = true; replay.Clear(); pendingPositions.Clear(); rowsBytes = 0; pendingBytes = 0;
    }

    /// <summary>
    /// compactRow is built at most once and written back through the ref, so a caller that passes
    /// the same variable to several subscriptions reuses one row.
    /// </summary>
    internal void PositionChanged(VisibilityIndex index, WorldParty moved, long seq, long tick, ref JsonElement compactRow)
    {
        var follows = actor == moved.ActorId;
        // Only the actor's own moves can shift the interest centre; moves by other parties are
        // judged against the current centre.
        var target = follows ? index.Follow(center, moved) : center; var destination = index.At(moved.X, moved.Y);
        if (center == target)
        {
            // A party is visible when it is the actor itself or its cell is within one cell of the
            // centre on both axes; the long casts keep the subtraction from overflowing. With
            // centre (10,10), a party at (11,9) stays visible and one at (12,10) is removed.
            if (follows || (Math.Abs((long)center.X - destination.X) <= 1 && Math.Abs((long)center.Y - destination.Y) <= 1))
            {
                    bool present = visibleParties.TryGetValue(moved.ActorId, out var previous);
                    if (present && moved == previous) return;
                    // A new entry at the cap invalidates the stream instead of growing past the
                    // snapshot limit.
                    if (!present && visibleParties.Count + visibleTowns.Count >= options.MaxSnapshotEntities) { Invalidate(); return; }
                    visibleParties[moved.ActorId] = moved;
                    // Compact [actorId, x, y] rows are used only for an already visible party
                    // whose identity, ownership and presented fields are unchanged, so only the
                    // coordinates differ. Every other case sends a full create or update event.
                    if (positionBatches && present && previous.PartyId == moved.PartyId &&
                        previous.PlayerOwned == moved.PlayerOwned && previous.HeroName == moved.HeroName &&
                        previous.ShipHull == moved.ShipHull && previous.ShipModel == moved.ShipModel)
                    { if (compactRow.ValueKind == JsonValueKind.Undefined) compactRow = Wire.Json(new object[] { moved.ActorId, moved.X, moved.Y }); QueuePosition(moved.ActorId, compactRow, seq, tick); }
                else Enqueue(new List<JsonElement> { Event(present ? "update" : "create", "party", moved.ActorId, Present(moved), seq, tick) });
            }
            else if (visibleParties.Remove(moved.ActorId)) Enqueue(new List<JsonElement> { Event("remove", "party", moved.ActorId, null, seq, tick) });
            return;
        }
        (Dictionary<string, WorldParty> p, Dictionary<string, WorldTown> t) = index.Region(target, actor);
        if (p.Count + t.Count > options.MaxSnapshotEntities) { Invalidate(); return; }
        var events = new List<JsonElement>();
        // Sealing before the generation changes sends pending rows with the old generation and a
        // lower seq than the interest event.
        SealPositions();
        center = target; generation++; events.Add(Event("change", "interest", actor, new { generation, cellX = center.X, cellY = center.Y }, seq, tick));
        // The interest change and all removals, creations and updates it causes go into one batch,
        // so Delta delivers them together or not at all.
        Reconcile("party", visibleParties, p, events, seq, tick); Reconcile("town", visibleTowns, t, events, seq, tick); visibleParties = p; visibleTowns = t; Enqueue(events);
    }

    internal void GoldChanged(long seq, long tick, int value, bool increment)
    {
        // checked throws OverflowException instead of wrapping; when increment is false, value
        // becomes the new balance.
        gold = increment ? checked(gold + value) : value;
        Enqueue(new() { Event("update", "private", actor, new { gold }, seq, tick) });
    }
    internal void PartyLeft(string id, long seq, long tick) { if (visibleParties.Remove(id)) Enqueue(new() { Event("remove", "party", id, null, seq, tick) }); }
    internal WorldParty VisibleParty(Guid id) => visibleParties.Values.FirstOrDefault(p => p.PartyId == id.ToString("D"));
    internal IEnumerable<WorldParty> VisibleParties => visibleParties.Values;
    internal Guid[] VisiblePartyIds() => visibleParties.Values.Select(p => Guid.TryParse(p.PartyId, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToArray();

    internal void EncounterChanged(long seq, long tick, EncounterView ownEncounter)
    {
        if (version == 5) Enqueue(new() { Event("update", "private", actor, new { ownEncounter }, seq, tick) });
    }

    internal void ItemChanged(long seq, long tick, string item, string modifier, int quantity, int? wallet)
    {
        // Version 1 clients get no stack events, only a gold update, and only when the wallet
        // differs from the known gold.
        if (version == 1) { if (wallet is not null && gold != wallet.Value) GoldChanged(seq, tick, wallet.Value, false); return; }
        // Without a wallet, quantity is a change to the held count; with a wallet, it is the new
        // count. Holding 3 with quantity -3 and no wallet gives 0, which removes the key and sends
        // a stack with quantity 0.
        var key = (item, modifier); int value = wallet is null ? checked(stacks.GetValueOrDefault(key) + quantity) : quantity;
        if (value == 0) stacks.Remove(key); else stacks[key] = value; gold = wallet ?? gold;
        Enqueue(new() { Event("update", "private", actor, new { gold, stack = new ItemStack(item, modifier, value) }, seq, tick) });
    }
    internal void SettlementChanged(long seq, long tick, string? currentSettlementId, IReadOnlyList<RecruitOffer> offers)
    {
        settlement = currentSettlementId;
        object value = version < 4 ? new { currentSettlementId } : new { currentSettlementId, recruitOffers = offers };
        Enqueue(new() { Event("update", "private", actor, value, seq, tick) });
    }
    internal void RecruitChanged(long seq, long tick, string townId, string troopId, RecruitReceipt receipt, bool buyer)
    {
        // Recruit updates go only to version 4 and later clients in that town; the buyer also gets
        // the quantity bought and its new gold.
        if (version < 4 || settlement != townId) return;
        if (buyer) gold = receipt.Balance;
        Enqueue(new() { Event("update", "private", actor, buyer ? new { townId, troopId, available = receipt.Available, quantity = receipt.Quantity, gold } : new { townId, troopId, available = receipt.Available }, seq, tick) });
    }
    internal void HouseRecruited(long seq, long tick, string troopId, HouseHire result)
    {
        gold = result.Balance; Enqueue(new() { Event("update", "private", actor, new { houseTroop = new TroopStack(troopId, result.Quantity), gold }, seq, tick) });
    }

    /// <summary>
    /// Sealing first gives pending positions a lower seq than this event, so seq order matches
    /// queue order.
    /// </summary>
    private JsonElement Event(string kind, string entity, string id, object? value, long appliedSeq, long tick)
    {
        SealPositions();
        return Wire.Json(new { seq = ++last, tick, appliedSeq, generation, kind, entity, id, value });
    }
    /// <summary>
    /// Counts the decimal digits of a non-negative number: 0 and 9 give 1, 12345 gives 5.
    /// </summary>
    private static int Digits(long number) { int n = 1; while (number >= 10) { number /= 10; n++; } return n; }
    /// <summary>
    /// Predicts the size of the batch SealPositions would write, using last + 1 as the seq it would
    /// take, without serializing it.
    /// </summary>
    private int PositionBytes(int rowBytes, long seq, long tick) => Encoding.UTF8.GetByteCount("{\"seq\":,\"tick\":,\"appliedSeq\":,\"generation\":,\"positions\":[]}") + Digits(last + 1) + Digits(tick) + Digits(seq) + Digits(generation) + rowBytes;
    private void QueuePosition(string id, JsonElement row, long seq, long tick)
    {
        // Each row costs its bytes plus one for a separator; a pending row for the same id is
        // subtracted because it will be overwritten. With 42 pending bytes, a 20-byte row gives
        // 63, or 42 if that actor already had a 20-byte row.
        int delta = Wire.Bytes(row).Length + 1, next = rowsBytes + delta;
        if (pendingPositions.TryGetValue(id, out var previous)) next -= Wire.Bytes(previous).Length + 1;
        // If adding the row would push a non-empty batch past MaxDeltaBytes, the current rows are
        // sealed and the new row starts a fresh batch.
        if (pendingPositions.Count != 0 && PositionBytes(next, seq, tick) > options.MaxDeltaBytes) { SealPositions(); next = delta; }
        int reserved = PositionBytes(next, seq, tick);
        // A row that still cannot fit in one delta, or in what is left of the replay budget,
        // invalidates the stream.
        if (reserved > options.MaxDeltaBytes || reserved > options.MaxReplayBytes - pendingBytes) { Invalidate(); return; }
        if (pendingPositions.Count == 0) positionStarted = options.Clock.GetTimestamp();
        pendingPositions[id] = row; rowsBytes = next; positionTick = tick; positionSeq = seq;
    }
    internal void SealPositions()
    {
        if (pendingPositions.Count == 0) return;
        var value = Wire.Json(new { seq = ++last, tick = positionTick, appliedSeq = positionSeq, generation, positions = pendingPositions.Values });
        var bytes = Wire.Bytes(value).Length + 1;
        // The batch keeps the time of its first row, so replay age reflects the oldest move in it.
        replay.AddLast(new Batch([value], last, positionStarted, bytes)); pendingBytes += bytes; pendingPositions.Clear(); rowsBytes = 0;
    }
    private void Enqueue(List<JsonElement> events)
    {
        if (events.Count == 0) return;
        var bytes = events.Sum(item => Wire.Bytes(item).Length + 1);
        // A batch is never split, so one over the delta limit or the remaining replay budget
        // invalidates the stream.
        if (bytes > options.MaxDeltaBytes || bytes > options.MaxReplayBytes - pendingBytes) { Invalidate(); return; }
        replay.AddLast(new Batch([.. events], last, options.Clock.GetTimestamp(), bytes)); pendingBytes += bytes;
    }
    /// <summary>
    /// Sealing first makes the returned value cover every change recorded so far; passing it to
    /// Delta caps that response at this point.
    /// </summary>
    internal long CaptureWatermark()
    {
        SealPositions();
        return last;
    }

    internal JsonElement Delta(long? watermark = null, JsonElement? npcs = null)
    {
        // With no watermark, pending rows are sealed so they can be included; a null watermark
        // makes the comparison below false, so no cap applies.
        if (watermark is null) SealPositions();
        var events = new List<JsonElement>();
        int used = 0;
        long through = acknowledged;
        foreach (var batch in replay)
        {
            if (batch.Last > watermark) break;
            // Only whole batches are sent, and the scan stops at the first one that does not fit
            // the remaining budget; if none fit, through stays at acknowledged.
            if (batch.Bytes > options.MaxDeltaBytes - used) break;
            events.AddRange(batch.Events);
            used += batch.Bytes;
            through = batch.Last;
        }
        // offered never decreases, so an ack for an earlier, larger delta stays valid after a
        // smaller one.
        offered = Math.Max(offered, through);
        // There are three reply shapes: with npcs it carries a pre-serialized fragment plus world
        // age, version 4 and later carry world age, and older versions carry neither.
        if (npcs is not null)
            return Wire.Json(new { ok = true, type = "delta", streamEpoch = Epoch, through, events = new WireEvents(events), worldAgeMs = options.WorldTime.AgeMs, npcs = new WireFragment(npcs.Value) });
        if (version >= 4) return Wire.Json(new { ok = true, type = "delta", streamEpoch = Epoch, through, events, worldAgeMs = options.WorldTime.AgeMs });
        return Wire.Json(new { ok = true, type = "delta", streamEpoch = Epoch, through, events });
    }
    internal void ValidateAck(long through)
    {
        // An ack that moves forward must land on the end of a retained batch and be no higher than
        // offered; equal or older values pass, and Ack ignores them. With acknowledged 4, batches
        // ending at 6 and 9 and offered 9, an ack of 9 is accepted, 7 is rejected and 3 does
        // nothing.
        if (through < 0 || through > offered || (through > acknowledged && !replay.Any(batch => batch.Last == through))) throw new ProtocolFault("invalid_ack");
    }

    internal void Ack(long through)
    {
        ValidateAck(through);
        if (through <= acknowledged) return;
        // Frees replay budget for each batch the ack covers.
        while (replay.First is { Value.Last: var last } && last <= through) { pendingBytes -= replay.First.Value.Bytes; replay.RemoveFirst(); }
        acknowledged = through;
    }
    /// <summary>
    /// True only when every issued number is acknowledged and no position rows are still waiting.
    /// </summary>
    internal bool CaughtUp => acknowledged == last && pendingPositions.Count == 0;
    internal long Through => acknowledged;
    /// <summary>
    /// Emits removals before creations and updates, each in ordinal id order; unchanged entries
    /// produce nothing. Values are compared unmasked, and parties are masked by Present only when
    /// sent.
    /// </summary>
    private void Reconcile<T>(string entity, Dictionary<string, T> before, Dictionary<string, T> after, List<JsonElement> events, long seq, long tick)
    {
        foreach (var id in before.Keys.Except(after.Keys).Order(StringComparer.Ordinal)) events.Add(Event("remove", entity, id, null, seq, tick));
        foreach (var (id, value) in after.OrderBy(row => row.Key, StringComparer.Ordinal))
            if (!before.TryGetValue(id, out var previous) || !EqualityComparer<T>.Default.Equals(value, previous)) events.Add(Event(before.ContainsKey(id) ? "update" : "create", entity, id, value is WorldParty p ? Present(p) : value, seq, tick));
    }
    private sealed record Batch(JsonElement[] Events, long Last, long Created, int Bytes);
}
