/*
 * Immutable record types describe a town's market snapshot (item listings, recruit offers and
 * optional house recruitment) plus the result of a house hire.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Zalvono.World.Protocol;

public sealed record MarketItem(string ItemId, string ModifierId, int UnitPrice, int Available);

public sealed record HouseRecruitment(
    string TownId, string NpcId, string TroopId, int UnitPrice,
    int[] Quantities, bool Eligible, string Reason);

public sealed record HouseHire(long AppliedSeq, int Balance, int Quantity, bool Replay);

/// <summary>
/// HouseRecruitment defaults to null when the caller omits it.
/// </summary>
public sealed record TownMarket(
    long WriterEpoch, long AppliedSeq,
    string TownId,
    IReadOnlyList<MarketItem> Items,
    IReadOnlyList<RecruitOffer> RecruitOffers,
    HouseRecruitment? HouseRecruitment = null)
{
    /// <summary>
    /// Sales is kept as raw JSON and is set only through an initializer.
    /// </summary>
    public JsonElement? Sales { get; init; }
}
