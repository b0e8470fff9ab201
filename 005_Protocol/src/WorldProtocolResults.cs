/*
 * Declares the capability interfaces that a world data store can implement, each adding a group of
 * actor commands or reads. Inventory, settlement, recruit, encounter and dedicated-field form one
 * chain, with each interface extending the one before it. The bandit and siege interfaces both
 * branch from the dedicated-field level. The market, fleet, hero, culture and native-party
 * interfaces stand alone. Commands take the acting actor, a session value and a command Guid,
 * either as separate arguments or bundled in an ActorSession, and return a receipt, a result, JSON
 * or a sequence and replay pair.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvono.World.Protocol;

public interface IInventoryWorldData:IWorldData
{
	/// <summary>
	/// BuyItem and TransferItem both return an ItemReceipt; TransferItem names a receiving actor
	/// where BuyItem names a town.
	/// </summary>
	ItemReceipt BuyItem(string actorId,long sessionEpoch,Guid commandId,string townId,
		string itemId,string? modifierId,int quantity);
	ItemReceipt TransferItem(string actorId,long sessionEpoch,Guid commandId,
		string toActorId,string itemId,string? modifierId,int quantity);
}

/// <summary>Marks a data store whose authority reads may run outside the gate.</summary>
public interface IConcurrentAuthorityReads{}

public interface ITownMarketData
{TownMarket ReadTownOffers(string actorId,long sessionEpoch);}

public interface ISettlementWorldData:IInventoryWorldData
{
	SettlementReceipt EnterSettlement(string actorId,long sessionEpoch,
		Guid commandId,string townId);
	SettlementReceipt LeaveSettlement(string actorId,long sessionEpoch,Guid commandId);
}

public interface INativeNpcData
{NpcArea ReadNativeParties(ActorSession actor,int cellX,int cellY);}

public interface IEncounterWorldData:IRecruitWorldData
{
	EncounterCommandResult StartEncounter(string actorId,long sessionEpoch,
		Guid command,Guid targetPartyId,bool targetVisible);
	EncounterCommandResult ReturnFromEncounter(string actorId,long sessionEpoch,
		Guid command,Guid encounterId);
}

public interface IFleetWorldData
{
	JsonElement ReadFleet(string actorId,long session,Guid[] visiblePartyIds);
	/// <summary>
	/// One entry point serves every fleet operation: the operation string selects the action, and
	/// its JSON arguments are passed through as a JsonElement.
	/// </summary>
	FleetCommandReceipt FleetCommand(string actorId,long session,Guid command,
		string operation,JsonElement arguments);
}

public interface IDedicatedFieldWorldData:IEncounterWorldData
{
	EncounterCommandResult StartDedicatedField(string actorId,long sessionEpoch,
		Guid command,Guid targetPartyId,bool targetVisible);
	bool IsDedicatedField(Guid encounterId);
}

public interface IBanditWorldData:IDedicatedFieldWorldData
{
	string BanditStage(Guid id);
	EncounterCommandResult StartBandit(string actor,long session,Guid command,
		string nativeKey,bool visible);
}

public interface ISiegeWorldData:IDedicatedFieldWorldData
{
	string? SiegeTown(Guid encounterId);
	SiegeTarget[] SiegeTargets(
		string actor,long session,string town,Guid[] candidates);
	EncounterCommandResult StartSiege(
		string actor,long session,Guid command,Guid target,string town,bool visible);
}

public interface IRecruitWorldData:ISettlementWorldData
{
	RecruitReceipt RecruitTroop(string actorId,long sessionEpoch,
		Guid commandId,string townId,string troopId,int quantity);
}

public interface IQuotedPurchaseData
{
	/// <summary>
	/// Takes the same arguments as BuyItem plus the unit price the caller accepted, which BuyItem
	/// does not take.
	/// </summary>
	ItemReceipt BuyItemQuoted(string actorId,long sessionEpoch,
		Guid commandId,string townId,string itemId,string? modifierId,
		int quantity,int acceptedUnitPrice);
}

public interface ITownSaleData
{
	/// <summary>
	/// Has the same argument list as BuyItemQuoted and also returns an ItemReceipt.
	/// </summary>
	ItemReceipt SellItemQuoted(string actorId,long sessionEpoch,Guid commandId,
		string townId,string itemId,string? modifierId,int quantity,int acceptedUnitPrice);
}

public interface IPlayerMarketData
{
	JsonElement PlayerLots(ActorSession actor,long after,int limit,bool mine);
	PlayerLotReceipt PlayerLotCommand(ActorSession actor,Guid command,string op,JsonElement args);
}

public interface IHeroProgress
{
	JsonElement ReadHeroProgress(ActorSession actor);
	(long seq,bool replay) AdminGrantSkillXp(ActorSession actor,Guid command,
		Guid target,long? targetSession,string skill,int rawXp);
}

public interface IHeroNames
{
	(long seq,bool replay) ChooseHeroName(
		ActorSession actor,Guid command,string name);
}

/// <summary>
/// Extends IHeroProgress, so an implementer must also provide the progress read and the skill
/// experience grant.
/// </summary>
public interface IHeroAllocation:IHeroProgress
{
	(long seq,bool replay) AllocateHeroPoints(
		ActorSession actor,Guid command,long revision,JsonElement attributes,JsonElement focus);
}

public interface IPlayerCulture
{
	/// <summary>
	/// ChoosePlayerCulture returns the same kind of sequence and replay pair as the hero commands.
	/// </summary>
	CultureView ReadPlayerCulture(ActorSession actor);
	(long AppliedSeq,bool Replay) ChoosePlayerCulture(ActorSession actor,Guid command,string culture);
}
