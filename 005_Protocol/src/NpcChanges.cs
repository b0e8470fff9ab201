/*
 * Turns NPC party snapshots into a numbered stream of JSON replies, full or incremental, one
 * stream per client. NpcImage indexes each row list once and caches diffs against older images.
 * NpcCursor remembers what it last sent and chooses a full reset or a diff from the client's
 * acknowledgement. A repeated request with the same ack and center gets the cached reply again.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace Zalvono.World.Protocol;

internal sealed class NpcImage(IReadOnlyList<NativeNpc> rows)
{
    /// <summary>
    /// Keyed by list reference, so a new list with equal content still builds a new image.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<NativeNpc>, NpcImage> images = new();
    private static readonly JsonElement noKeys = Wire.Json(Array.Empty<string>());
    internal static readonly Changes Empty = new(noKeys, noKeys);
    /// <summary>
    /// ToDictionary throws if two rows share a key.
    /// </summary>
    private readonly Dictionary<string, NativeNpc> indexed = rows.ToDictionary(p => p.Key, StringComparer.Ordinal);
    /// <summary>
    /// Changed is true only when there are rows to send.
    /// </summary>
    internal Changes Full { get; } = new(Wire.Json(rows), noKeys, rows.Count != 0);
    private readonly ConditionalWeakTable<NpcImage, Changes> diffs = new();

    internal static NpcImage From(IReadOnlyList<NativeNpc> rows) => images.GetValue(rows, x => new(x));
    internal bool VisibleBandit(string id) => indexed.TryGetValue(id, out var k) && k.Kind == "bandit" && !k.AtSea;
    /// <summary>
    /// Each diff is cached once per older image and compared by reference, so both identical and
    /// repeated calls cost nothing.
    /// </summary>
    internal Changes Since(NpcImage previous) => ReferenceEquals(this, previous) ? Empty : diffs.GetValue(previous, older =>
    {
        var changed = indexed.Values.Where(p => !older.indexed.TryGetValue(p.Key, out var k) || k != p).ToArray();
        // Sorted so the removed list is stable for equal inputs.
        var removed = older.indexed.Keys.Where(k => !indexed.ContainsKey(k)).Order(StringComparer.Ordinal).ToArray();
        return new(Wire.Json(changed), Wire.Json(removed), changed.Length + removed.Length > 0);
    });
    internal sealed record Changes(JsonElement Upserts, JsonElement Removed, bool Changed = false);
}
internal sealed class NpcCursor
{
    private long generation = -1, through, lastRequest = -1;
    private bool available, limited;
    private Cell? center;
    private NpcImage? known;
    private JsonElement pending;

    internal bool VisibleBandit(string id) { lock (this) return available && known?.VisibleBandit(id) == true; }
    internal JsonElement Reply(NpcArea area, Cell current, string epoch, long after, int budget)
    {
        // An ack ahead of through is rejected, since nothing past it was issued.
        if (after < 0 || after > through) throw new ProtocolFault("invalid_ack");
        var restart = generation != area.Generation || available != area.Available;
        if (!restart && current == center && lastRequest == after && through > after) return pending;
        var image = NpcImage.From(area.Parties);
        // Sends a full image whenever the ack isn't the latest through, e.g. ack 3 with through 5.
        var reset = known is null || restart || after == 0 || after != through;
        var delta = reset ? image.Full : image.Since(known);
        var responseThrough = through;
        JsonElement Encode() => Wire.Json(new { ok = true, type = "npcParties", streamEpoch = epoch, ack = after, through =
            responseThrough, reset, available = area.Available, limited = area.Limited,
            parties = new WireFragment(delta.Upserts), removed = new WireFragment(delta.Removed) });
        // Through advances only when content or limits differ, e.g. 4 becomes 5.
        if (reset || delta.Changed || area.Limited != limited) responseThrough = checked(through + 1);
        var encoded = Encode();
        // An oversized diff falls back to the full image once before failing.
        if (!reset && Wire.Bytes(encoded).Length > budget) { reset = true; delta = image.Full; encoded = Encode(); }
        if (Wire.Bytes(encoded).Length > budget) throw new ProtocolFault("npc_region_too_large");
        // Cursor state changes only after the budget checks pass, so a fault leaves it unchanged.
        known = image;
        through = responseThrough;
        generation = area.Generation;
        available = area.Available;
        limited = area.Limited;
        center = current;
        lastRequest = after;
        pending = encoded;
        return encoded;
    }
}
public sealed record CultureView(long WriterEpoch, long AppliedSeq, string CultureId, string[] Allowed);
public sealed record PlayerLotReceipt(long AppliedSeq, Guid LotId, string ItemId, string ModifierId,
    int Remaining, int UnitPrice, int Balance, int Bag, Guid Seller, int? SellerBalance, bool Replay);
