/*
 * Defines the records for admitting verified participants to private fields, the contract a field
 * host implements, and fleet receipt and NPC area snapshot records.
 */
namespace Zalvono.World.Protocol;

public sealed record FieldParticipant(
    Guid ActorId,
    Guid PartyId,
    long SessionEpoch,
    ulong VerifiedSteamId)
{
    /// <summary>
    /// Returns fixed text, so formatting a participant never prints its ids, epoch or Steam id.
    /// </summary>
    public override string ToString() => "Verified field participant";
}

public sealed record PrivateFieldJoin(
    Guid EncounterId,
    Guid ActorId,
    Guid PartyId,
    string Address,
    int Port,
    int PeerIndex,
    int SessionKey,
    string? SiegeTownId = null,
    bool BanditMission = false,
    string? FieldContentSha256 = null)
{
    /// <summary>
    /// Fixed text keeps the address, port and session key out of formatted output.
    /// </summary>
    public override string ToString() => "Private field admission";
}

public interface IDedicatedFields
{
    /// <summary>
    /// An implementer overriding none of these defaults reports no content hash, no siege or bandit
    /// support, and GetOrStartBandit returns null.
    /// </summary>
    string? FieldContentSha256 => null;
    bool SupportsSiege => false;
    bool SupportsBandits => false;
    PrivateFieldJoin GetOrStart(
        EncounterView encounter,
        FieldParticipant attacker,
        FieldParticipant defender,
        Guid requester);
    PrivateFieldJoin? GetOrStartBandit(EncounterView encounter, FieldParticipant attacker) => null;
}

public sealed record FleetCommandReceipt(
    long AppliedSeq,
    Guid ShipId,
    int Balance,
    int Bag,
    int X,
    int Y,
    string? CurrentSettlementId,
    bool Replayed);

public sealed record NativeNpc(
    string Key,
    string Kind,
    int X100,
    int Y100,
    bool AtSea);

public sealed record NpcArea(
    long Head,
    long Generation,
    bool Available,
    bool Limited,
    IReadOnlyList<NativeNpc> Parties);
