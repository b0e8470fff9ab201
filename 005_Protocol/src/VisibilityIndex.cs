/*
 * Keeps a spatial index of world parties and towns, bucketed into square cells of options.CellSize
 * units. Load rebuilds everything from a WorldView. Put and RemovePlayer keep the party buckets in
 * step with the parties map. Region collects whatever lies in the 3x3 block of cells around a
 * center. The parties map and partyCells must agree: each stored id sits in the bucket for its
 * stored coordinates, and empty buckets are removed.
 */
namespace Zalvono.World.Protocol;

/// <summary>
/// Value equality of the record struct lets a Cell serve directly as a dictionary key.
/// </summary>
internal readonly record struct Cell(int X, int Y);

internal sealed class VisibilityIndex
{
    private ProtocolOptions options;
    private readonly Dictionary<string, WorldParty> parties =
        new(StringComparer.Ordinal);
    private readonly Dictionary<Cell, HashSet<string>> partyCells = [];
    private readonly Dictionary<Cell, List<WorldTown>> townCells = [];

    public VisibilityIndex(ProtocolOptions options) { this.options = options; }

    /// <summary>
    /// DivRem truncates toward zero, so a negative remainder is corrected down by one; with
    /// CellSize 10, -3 gives 0 remainder -3 and so cell -1, while -10 gives exactly -1.
    /// </summary>
    private int Axis(int coordinate)
    {
        int remainder;
        int floor = Math.DivRem(coordinate, options.CellSize, out remainder);

        // Cell membership uses Euclidean division.
        return floor - (remainder < 0 ? 1 : 0);
    }

    internal Cell At(int x, int y) => new(Axis(x), Axis(y));

    /// <summary>
    /// Keeps the previous cell on each axis until the coordinate leaves that cell widened by
    /// Hysteresis on both sides; with CellSize 10, Hysteresis 2 and previous 0, x=11 stays in cell
    /// 0 but x=12 moves to cell 1. The bounds are computed in long so they cannot overflow int.
    /// </summary>
    internal Cell Follow(Cell previous, WorldParty party)
    {
        int WithMargin(int before, int coordinate)
        {
            long low = (long) before * options.CellSize,
                high = low + options.CellSize;
            return coordinate < low - options.Hysteresis ||
                coordinate >= high + options.Hysteresis
                ? Axis(coordinate)
                : before;
        }
        return new Cell(
            WithMargin(previous.X, party.X),
            WithMargin(previous.Y, party.Y));
    }

    internal void Load(WorldView view, Func<string, bool> connected)
    {
        parties.Clear(); partyCells.Clear(); townCells.Clear();
        foreach (var party in view.Parties)
            if (!party.PlayerOwned || connected(party.ActorId)) Put(party);
        foreach (var town in view.Towns)
        {
            Cell cell = At(town.X, town.Y);
            if (!townCells.TryGetValue(cell, out var owned))
                townCells[cell] = owned = [];
            owned.Add(town);
        }
    }

    internal void Put(WorldParty party)
    {
        Cell cell = At(party.X, party.Y);
        if (parties.TryGetValue(party.ActorId, out var stale))
        {
            Cell before = At(stale.X, stale.Y);
            // If the cell is unchanged, only the record is replaced and the bucket is left as it
            // is.
            if (before == cell) { parties[party.ActorId] = party; return; }
            partyCells[before].Remove(party.ActorId);
            // Empty buckets are dropped so that Region never walks empty sets.
            if (partyCells[before].Count == 0) partyCells.Remove(before);
        }
        parties[party.ActorId] = party;
        if (!partyCells.TryGetValue(cell, out var sameCell))
            partyCells[cell] = sameCell = [];
        sameCell.Add(party.ActorId);
    }

    internal WorldParty Owner(string actor) =>
        parties.TryGetValue(actor, out var party) ? party
            : throw new ProtocolFault("missing_own_party");

    internal bool HasParty(string actor) => parties.ContainsKey(actor);

    /// <summary>
    /// Returns false for unknown or non-player parties and leaves them indexed.
    /// </summary>
    internal bool RemovePlayer(string actor)
    {
        if (!parties.TryGetValue(actor, out var party) || !party.PlayerOwned)
            return false;
        parties.Remove(actor);
        Cell cell = At(party.X, party.Y);
        partyCells[cell].Remove(actor);
        if (partyCells[cell].Count == 0) partyCells.Remove(cell);
        return true;
    }

    internal (Dictionary<string, WorldParty>, Dictionary<string, WorldTown>)
        Region(Cell center, string actor)
    {
        // The caller's own party is seeded first, so Owner throws ProtocolFault when it is
        // missing, and the actor is included even when outside the nine cells.
        Dictionary<string, WorldParty> parties =
            new(StringComparer.Ordinal) { [actor] = Owner(actor) };
        Dictionary<string, WorldTown> towns =
            new(StringComparer.Ordinal);

        // The server query radius is one cell exactly. Keys are compared
        // in 64-bit arithmetic so the extent of an int spatial lattice can
        // neither overflow nor wrap.
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        {
            long nx = (long) center.X + dx, ny = (long) center.Y + dy;
            if (nx is < int.MinValue or > int.MaxValue ||
                ny is < int.MinValue or > int.MaxValue) continue;
            Cell cell = new((int) nx, (int) ny);
            if (partyCells.TryGetValue(cell, out var members))
                foreach (string id in members) parties[id] = this.parties[id];
            if (townCells.TryGetValue(cell, out var settlements))
                foreach (var town in settlements) towns.Add(town.Id, town);
        }
        return (parties, towns);
    }
}
