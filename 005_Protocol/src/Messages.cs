/*
 * Immutable records that carry world protocol data, such as sessions, fences, parties, towns and
 * item, troop and recruit stacks, through System.Text.Json, with attributes deciding which members
 * reach the JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zalvono.World.Protocol;

public sealed record ActorSession(string ActorId, long SessionEpoch, long? CreatedAtSeq = null);
public sealed record AuthorityFence(long WriterEpoch, long AppliedSeq);
public sealed record WorldParty(
    string ActorId, int X, int Y,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PartyId = null)
{
    /// <summary>
    /// Always ignored, so JSON never sets or shows it and deserialized parties read false.
    /// </summary>
    [JsonIgnore] public bool PlayerOwned { get; init; }
    /// <summary>
    /// Null hero or ship values are omitted from output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? HeroName { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ShipHull { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ShipModel { get; init; }
}
public sealed record WorldTown(string Id, int X, int Y);
public sealed record ItemStack(string ItemId, string? ModifierId, int Quantity);
public sealed record TroopStack(string TroopId, int Quantity);
public sealed record RecruitOffer(string TownId, string TroopId, int UnitPrice, int Available);
