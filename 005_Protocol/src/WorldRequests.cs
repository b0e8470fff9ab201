/*
 * Immutable records that carry a world snapshot and the results of encounter, gold-transfer and
 * item commands; all but EncounterView carry an AppliedSeq value.
 */
namespace Zalvono.World.Protocol;

/// <summary>
/// The trailing members default to null, so callers may omit them and readers must null-check each
/// one.
/// </summary>
public sealed record WorldView(
    long AppliedSeq,
    long WriterEpoch,
    IReadOnlyList<WorldParty> Parties,
    IReadOnlyList<WorldTown> Towns,
    int Gold,
    IReadOnlyList<string> Inventory,
    IReadOnlyList<ItemStack>? ItemStacks = null,
    string? CurrentSettlementId = null,
    IReadOnlyList<TroopStack>? OwnTroops = null,
    IReadOnlyList<RecruitOffer>? RecruitOffers = null,
    EncounterView? OwnEncounter = null);

/// <summary>
/// Phase is a plain string and WinnerPartyId may be null, so neither is limited to a fixed set
/// here.
/// </summary>
public sealed record EncounterView(
    Guid EncounterId,
    Guid AttackerActorId,
    Guid DefenderActorId,
    Guid AttackerPartyId,
    Guid DefenderPartyId,
    string Phase,
    Guid? WinnerPartyId);

public sealed record EncounterCommandResult(
    long AppliedSeq,
    Guid EncounterId,
    bool Replay,
    EncounterView Encounter);

public sealed record TransferReceipt(long AppliedSeq, int SenderGold, bool Replay);
public sealed record ItemReceipt(
    long AppliedSeq,
    int SenderGold,
    int SenderQuantity,
    bool Replay);
