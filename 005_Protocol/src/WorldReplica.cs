/*
 * Keeps one actor's client-side copy of the world, built from a single snapshot packet and then
 * advanced by delta packets of numbered events. ApplySnapshot must run first and only once. It
 * checks the packet against the configured world, build, content hash and schema version, verifies
 * the body against its declared size and hash, and fills the state properties. ApplyDelta then
 * requires the same stream epoch and applies events to copies of the current state. It writes the
 * properties back only after the final check passes. The schema version, from 1 to 5, decides
 * which body fields and event shapes are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvono.World.Protocol;

public sealed class WorldReplica
{
	/// <summary>
	/// The replica's own actor: the snapshot body, the required own party, interest and private
	/// events, and one side of any encounter must all name it.
	/// </summary>
	string actorId;
	/// <summary>
	/// positionBatches opts in to compact position events, which are also limited to schema version
	/// 5.
	/// </summary>
	ProtocolOptions options; int schemaVersion; bool positionBatches;
	public WorldReplica(string actorId,ProtocolOptions options,int schemaVersion=1,bool positionBatches=false)
	=>(this.actorId,this.options,this.schemaVersion,this.positionBatches)=(actorId,options,schemaVersion,positionBatches);
	/// <summary>
	/// Null until a snapshot is applied; ApplySnapshot requires it to be null, and ApplyDelta
	/// requires it to be set and equal to each packet's streamEpoch.
	/// </summary>
	public string? StreamEpoch{get;private set;}
	public string? SnapshotId{get;private set;}
	public string? Hash{get;private set;}
	/// <summary>
	/// Only ApplyDelta sets this, so after the snapshot it keeps its prior value, zero on a new
	/// replica, and the first new event must then carry seq 1.
	/// </summary>
	public long Through{get;private set;}
	public long AppliedSeq{get;private set;}
	public long Tick{get;private set;}
	/// <summary>
	/// Stays null until a delta at schema 4 or later carries worldAgeMs, and afterwards never
	/// decreases.
	/// </summary>
	public long? WorldAgeMs{get;private set;}
	/// <summary>
	/// Set to 1 by the snapshot and raised by exactly one for each interest change event.
	/// </summary>
	public long Generation{get;private set;}
	public int CellX{get;private set;}
	public int CellY{get;private set;}
	public int Gold{get;private set;}
	public string? CurrentSettlementId{get;private set;}
	public EncounterView? OwnEncounter{get;private set;}
	/// <summary>
	/// These collections are swapped as whole objects on commit; deltas edit copies, so a reader
	/// holding an old reference sees no partial update.
	/// </summary>
	public IReadOnlyDictionary<string,TroopStack> OwnTroops{get;private set;}=new Dictionary<string,TroopStack>();
	public IReadOnlyDictionary<string,RecruitOffer> RecruitOffers{get;private set;}=new Dictionary<string,RecruitOffer>();
	public IReadOnlyList<string> Inventory{get;private set;}=[];
	public IReadOnlyDictionary<(string,string),ItemStack> ItemStacks{get;private set;}=new Dictionary<(string,string),ItemStack>();
	public IReadOnlyDictionary<string,WorldParty> Parties{get;private set;}=new Dictionary<string,WorldParty>();
	public IReadOnlyDictionary<string,WorldTown> Towns{get;private set;}=new Dictionary<string,WorldTown>();
	/// <summary>
	/// Every failed check throws the same invalid_projection fault code.
	/// </summary>
	static void Require(bool condition)
	{
		if(!condition)throw new ProtocolFault("invalid_projection");
	}
	/// <summary>
	/// The optional partyId, heroName, shipHull and shipModel become null when their property is
	/// absent.
	/// </summary>
	static WorldParty Party(JsonElement row)
	{
		Wire.Fields(row,"actorId","x","y","partyId","heroName","shipHull","shipModel");
		return new WorldParty(Wire.Str(row,"actorId"),Wire.Int(row,"x"),Wire.Int(row,"y"),
			row.TryGetProperty("partyId",out _)?Wire.Str(row,"partyId"):null)
		{HeroName=row.TryGetProperty("heroName",out _)?Wire.Str(row,"heroName",32):null,
		ShipHull=row.TryGetProperty("shipHull",out _)?Wire.Str(row,"shipHull"):null,
		ShipModel=row.TryGetProperty("shipModel",out _)?Wire.Str(row,"shipModel",64):null};
	}
	static WorldTown Town(JsonElement row)
	{
		Wire.Fields(row,"id","x","y");return new(Wire.Str(row,"id"),Wire.Int(row,"x"),Wire.Int(row,"y"));
	}
	/// <summary>
	/// Fails the projection unless the property is a JSON array.
	/// </summary>
	static JsonElement.ArrayEnumerator Array(JsonElement row,string key)
	{
		var value=Wire.Get(row,key);Require(value.ValueKind==JsonValueKind.Array);return value.EnumerateArray();
	}
	public void ApplySnapshot(JsonElement packet)
	{
		// A protocol fault aborts the caller's command without mutating this
		// replica.
		Require(StreamEpoch is null&&Wire.Get(packet,"ok").ValueKind==JsonValueKind.True&&Wire.Str(packet,"type")=="snapshot"&&
			Wire.Str(packet,"worldId")==options.WorldId&&Wire.Str(packet,"buildHash")==options.BuildHash&&
			Wire.Str(packet,"contentHash")==options.ContentHash&&schemaVersion is>=1 and<=5&&
			Wire.Int(packet,"schemaVersion")==schemaVersion&&Wire.Number(packet,"writerEpoch")>0);
		var state=Wire.Get(packet,"body");
		var body=Wire.Bytes(state);
		var hash=Wire.Str(packet,"hash");
		// The body bytes must be within MaxSnapshotBytes, match the declared snapshotBytes and
		// hash to the packet hash, and the body must name this actor, before any state field is
		// parsed.
		Require(body.Length<=options.MaxSnapshotBytes&&body.Length==Wire.Int(packet,"snapshotBytes")&&
			Wire.Hash(body)==hash&&Wire.Str(state,"actorId")==actorId);
		// Town, encounter, troops and offers stay empty for schemas that do not carry them.
		string? town=null;
		EncounterView? encounter=null;
		var troops=new Dictionary<string,TroopStack>();
		var offers=new Dictionary<string,RecruitOffer>();
		// Each schema extends the field set of the one before: 2 swaps inventory for itemStacks, 3
		// adds currentSettlementId, 4 adds ownTroops and recruitOffers, and 5 adds ownEncounter.
		if(schemaVersion>=4)
		{
			Wire.Fields(state,schemaVersion==5?["actorId","gold","itemStacks","parties","towns","generation",
				"cellX","cellY","currentSettlementId","ownTroops","recruitOffers","ownEncounter"]
			:["actorId","gold","itemStacks","parties","towns","generation","cellX","cellY",
			"currentSettlementId","ownTroops","recruitOffers"]);
			if(schemaVersion==5)encounter=ReadEncounter(state);
			// The settlement is read first because every recruit offer must name it.
			town=Settlement(state);offers=ReadOffers(state,town);
			foreach(var row in Array(state,"ownTroops")){Wire.Fields(row,"troopId","quantity");
			var troopStack=new TroopStack(Wire.Str(row,"troopId"),Wire.Int(row,"quantity"));
			// Troop quantities must be positive, and troop ids must be unique.
			Require(troopStack.Quantity>0&&troops.TryAdd(troopStack.TroopId,troopStack));}
		}
		else if(schemaVersion==3)
		{
			Wire.Fields(state,"actorId","gold","itemStacks","parties","towns","generation","cellX","cellY","currentSettlementId");
			town=Settlement(state);
		}
		else Wire.Fields(state,"actorId","gold",schemaVersion==1?"inventory":"itemStacks","parties","towns","generation","cellX","cellY");
		var parties=new Dictionary<string,WorldParty>(StringComparer.Ordinal);
		foreach(var row in Array(state,"parties"))
		{
			var entity=Party(row);Require(parties.TryAdd(entity.ActorId,entity));
		}
		var towns=new Dictionary<string,WorldTown>(StringComparer.Ordinal);
		foreach(var row in Array(state,"towns"))
		{
			var entity=Town(row);Require(towns.TryAdd(entity.Id,entity));
		}
		// The actor's own party must be present, and parties plus towns together may not exceed
		// MaxSnapshotEntities; for example, 90 parties and 20 towns fail a limit of 100.
		Require(parties.ContainsKey(actorId)&&parties.Count+towns.Count<=options.MaxSnapshotEntities);
		var inventory=new List<string>();var stacks=new Dictionary<(string,string),ItemStack>();
		// Schema 1 carries plain item id strings; later schemas carry stacks keyed by item and
		// modifier, each with a positive quantity.
		if(schemaVersion==1)foreach(var item in Array(state,"inventory"))
		{
			Require(item.ValueKind==JsonValueKind.String);inventory.Add(item.GetString()!);
		}
		else foreach(var row in Array(state,"itemStacks"))
		{
			var stack=Stack(row);Require(stack.Quantity>0&&stacks.TryAdd((stack.ItemId,stack.ModifierId),stack));
		}
		var epoch=Wire.Str(packet,"streamEpoch");var snapshotId=Wire.Str(packet,"snapshotId");
		var appliedSeq=Wire.Number(packet,"appliedSeq");
		var tick=Wire.Number(packet,"tick");
		var generation=Wire.Number(state,"generation");
		var gold=Wire.Int(state,"gold");
		var cellX=Wire.Int(state,"cellX");
		var cellY=Wire.Int(state,"cellY");
		// A snapshot always starts at generation 1, so the first interest change in a later delta
		// must carry generation 2.
		Require(appliedSeq>=0&&tick>=0&&generation==1&&gold>=0);
		// Through and WorldAgeMs are left untouched by a snapshot.
		StreamEpoch=epoch;SnapshotId=snapshotId;Hash=hash;OwnEncounter=encounter;AppliedSeq=appliedSeq;Tick=tick;
		Generation=generation;OwnTroops=troops;RecruitOffers=offers;CellX=cellX;CellY=cellY;Gold=gold;
		CurrentSettlementId=town;Parties=parties;Towns=towns;Inventory=inventory.AsReadOnly();ItemStacks=stacks;
	}
	/// <summary>
	/// Builds offers keyed by troop id; every row must name the given settlement, have a positive
	/// price and non-negative availability, and appear only once per troop.
	/// </summary>
	static Dictionary<string,RecruitOffer> ReadOffers(JsonElement view,string? town)
	{
		var result=new Dictionary<string,RecruitOffer>();
		foreach(var row in Array(view,"recruitOffers"))
		{
			Wire.Fields(row,"townId","troopId","unitPrice","available");
			var offer=new RecruitOffer(Wire.Str(row,"townId"),Wire.Str(row,"troopId"),
				Wire.Int(row,"unitPrice"),Wire.Int(row,"available"));
			Require(offer.TownId==town&&offer.UnitPrice>0&&offer.Available>=0&&result.TryAdd(offer.TroopId,offer));
		}
		return result;
	}
	public void ApplyDelta(JsonElement packet)
	{
		// Local exception aborts preserve the prior state; no partial object reaches
		// the actor-bound projection contract.
		Require(StreamEpoch is not null&&Wire.Get(packet,"ok").ValueKind==JsonValueKind.True&&Wire.Str(packet,"type")=="delta"&&
			Wire.Str(packet,"streamEpoch")==StreamEpoch);
		// through is checked only at the end: against the last event seq, or, when there are no
		// events, against the current Through.
		var through=Wire.Number(packet,"through");
		long? age=WorldAgeMs;
		// The incoming age is kept only if it is not lower than the stored one; a stored 500 with
		// an incoming 300 stays 500, and an absent value keeps the previous age.
		if(schemaVersion>=4&&packet.TryGetProperty("worldAgeMs",out _))
		{
			var incoming=Wire.Number(packet,"worldAgeMs");Require(incoming>=0);
			age=Math.Max(incoming,WorldAgeMs??0);
		}
		var events=Wire.Get(packet,"events");
		// An empty event list only refreshes the world age, and it may not claim a through beyond
		// what is already applied.
		if(events.ValueKind==JsonValueKind.Array&&events.GetArrayLength()==0)
		{
			Require(through>=0&&through<=Through);WorldAgeMs=age;return;
		}
		var entries=Array(packet,"events");
		// These working copies are written back to the properties only after the final check.
		var nextThrough=Through;var tick=Tick;var appliedSeq=AppliedSeq;var generation=Generation;
		long lastSeq=-1;var cellX=CellX;var cellY=CellY;var gold=Gold;var town=CurrentSettlementId;
		var encounter=OwnEncounter;
		var troops=new Dictionary<string,TroopStack>(OwnTroops);
		var offers=new Dictionary<string,RecruitOffer>(RecruitOffers);
		var parties=new Dictionary<string,WorldParty>(Parties,StringComparer.Ordinal);
		var towns=new Dictionary<string,WorldTown>(Towns,StringComparer.Ordinal);
		// Item stacks are copied only when a stack event arrives; otherwise ItemStacks keeps its
		// reference.
		Dictionary<(string ItemId,string ModifierId),ItemStack>? stacks=null;
		foreach(var entry in entries)
		{
			// Seqs within a packet must be consecutive, and those already covered by Through are
			// skipped after that check, so overlapping packets are accepted; with Through at 10,
			// seqs 9 to 12 skip 9 and 10 and apply 11 and 12.
			var seq=Wire.Number(entry,"seq");Require(seq>0&&(lastSeq==-1||seq==lastSeq+1));
			lastSeq=seq;if(seq<=Through)continue;Require(seq==nextThrough+1);nextThrough=seq;
			var entryTick=Wire.Number(entry,"tick");var entryAppliedSeq=Wire.Number(entry,"appliedSeq");
			// Tick and appliedSeq may repeat between events but never move backwards.
			Require(entryTick>=tick&&entryAppliedSeq>=appliedSeq);
			tick=entryTick;appliedSeq=entryAppliedSeq;
			// A position batch only moves parties that already exist; it cannot create or remove
			// them or change other fields.
			if(entry.TryGetProperty("positions",out var batch))
			{
				// Needs schema 5, the positionBatches option and the generation currently in
				// force.
				Require(schemaVersion==5&&positionBatches&&Wire.Number(entry,"generation")==generation);
				Wire.Fields(entry,"seq","tick","appliedSeq","generation","positions");
				// The batch must be non-empty and no longer than the known party count.
				Require(!entry.TryGetProperty("op",out _)&&batch.ValueKind==JsonValueKind.Array&&
					batch.GetArrayLength()>0&&batch.GetArrayLength()<=parties.Count);
				var seen=new HashSet<string>(StringComparer.Ordinal);
				foreach(var pair in batch.EnumerateArray())
				{
					// Each element is an [actorId, x, y] triple, and x and y must fit in 32-bit
					// integers.
					Require(pair.ValueKind==JsonValueKind.Array&&pair.GetArrayLength()==3&&
						pair[0].ValueKind==JsonValueKind.String&&pair[1].ValueKind==JsonValueKind.Number&&
						pair[2].ValueKind==JsonValueKind.Number);
					var partyActorId=pair[0].GetString()!;
					// A party listed twice, or one not currently known, fails the whole packet.
					if(!seen.Add(partyActorId)||!parties.TryGetValue(partyActorId,out var current)||
						!pair[1].TryGetInt32(out var x)||!pair[2].TryGetInt32(out var y))
						throw new ProtocolFault("invalid_projection");
					parties[partyActorId]=current with{X=x,Y=y};
				}
				continue;
			}
			var entity=Wire.Str(entry,"entity");var kind=Wire.Str(entry,"kind");var id=Wire.Str(entry,"id");
			var value=Wire.Get(entry,"value");
			if(entity=="interest")
			{
				// A room move begins a new visibility envelope.
				Require(kind=="change"&&id==actorId&&Wire.Number(value,"generation")==generation+1);
				// The generation is raised before the general generation check below, so the
				// interest entry itself must carry the new value.
				generation++;
				cellX=Wire.Int(value,"cellX");cellY=Wire.Int(value,"cellY");
			}
			// Every non-position event must match the generation in force, so events stamped with
			// an older generation are rejected once an interest change is applied.
			Require(Wire.Number(entry,"generation")==generation);
			switch(entity)
			{
				case "interest":
					continue;
				// Private updates concern only this actor, and the first matching property picks
				// the branch: encounter, settlement, house troop, troop offer, item stack, then
				// plain gold.
				case "private":
					Require(kind=="update"&&id==actorId);
					if(schemaVersion==5&&value.TryGetProperty("ownEncounter",out _))
					{
						Wire.Fields(value,"ownEncounter");encounter=ReadEncounter(value);continue;
					}
					// From schema 4 on, a settlement change replaces the whole offer table with
					// offers for the new settlement.
					if(schemaVersion>=3&&value.TryGetProperty("currentSettlementId",out _))
					{
						if(schemaVersion>=4)Wire.Fields(value,"currentSettlementId","recruitOffers");
						else Wire.Fields(value,"currentSettlementId");
						town=Settlement(value);
						if(schemaVersion<4)continue;
						offers=ReadOffers(value,town);continue;
					}
					// House troops set the stack to the given quantity rather than adding to it,
					// and they require a current settlement.
					if(schemaVersion==5&&value.TryGetProperty("houseTroop",out var house))
					{
						Wire.Fields(value,"houseTroop","gold");Wire.Fields(house,"troopId","quantity");
						var troopId=Wire.Str(house,"troopId");var quantity=Wire.Int(house,"quantity");
						gold=Wire.Int(value,"gold");Require(quantity>0&&gold>=0&&town is not null);
						troops[troopId]=new TroopStack(troopId,quantity);continue;
					}
					// Updates one offer's availability; when gold is also present, the troop stack
					// and gold are set as well.
					if(schemaVersion>=4&&value.TryGetProperty("troopId",out _))
					{
						var hasTroop=value.TryGetProperty("gold",out _);
						if(hasTroop)Wire.Fields(value,"townId","troopId","available","gold","quantity");
						else Wire.Fields(value,"townId","troopId","available");
						var troopId=Wire.Str(value,"troopId");var available=Wire.Int(value,"available");
						Require(Wire.Str(value,"townId")==town&&available>=0&&offers.ContainsKey(troopId));
						offers[troopId]=offers[troopId] with{Available=available};
						if(!hasTroop)continue;
						gold=Wire.Int(value,"gold");var quantity=Wire.Int(value,"quantity");
						Require(gold>=0&&quantity>0);troops[troopId]=new TroopStack(troopId,quantity);continue;
					}
					// A stack with quantity 0 removes that item and modifier pair; any other
					// quantity replaces the stored stack.
					if(schemaVersion>=2&&value.TryGetProperty("stack",out var stackValue))
					{
						Wire.Fields(value,"gold","stack");
						var stack=Stack(stackValue);var key=(stack.ItemId,stack.ModifierId);
						Require(stack.Quantity>=0);stacks??=new Dictionary<(string,string),ItemStack>(ItemStacks);
						if(stack.Quantity==0)stacks.Remove(key);else stacks[key]=stack;
					}
					else Wire.Fields(value,"gold");
					// The stack branch and the gold-only branch both end by setting gold, which
					// may not be negative.
					gold=Wire.Int(value,"gold");Require(gold>=0);
					continue;
				case "party":
					ApplyEntity(parties,kind,id,value,Party,party=>party.ActorId);
					continue;
				case "town":
					ApplyEntity(towns,kind,id,value,Town,item=>item.Id);
					continue;
				default:throw new ProtocolFault("invalid_projection");
			}
		}
		// When there are events, through must equal the last seq in the packet; the own party must
		// still exist, and the entity limit still applies.
		Require(through>=0&&(lastSeq==-1?through<=Through:through==lastSeq)&&
			parties.ContainsKey(actorId)&&parties.Count+towns.Count<=options.MaxSnapshotEntities);
		OwnTroops=troops;RecruitOffers=offers;Parties=parties;Towns=towns;Gold=gold;
		// Deltas never change Inventory, and ItemStacks changes only if a stack event was applied.
		if(stacks is not null)ItemStacks=stacks;
		CurrentSettlementId=town;CellX=cellX;CellY=cellY;Generation=generation;Through=nextThrough;
		Tick=tick;AppliedSeq=appliedSeq;WorldAgeMs=age;OwnEncounter=encounter;
	}
	/// <summary>
	/// Returns null when ownEncounter is JSON null; otherwise every id must be a non-empty Guid in
	/// the hyphenated D form.
	/// </summary>
	EncounterView? ReadEncounter(JsonElement container)
	{
		var row=Wire.Get(container,"ownEncounter");
		Guid Id(string name){Require(Guid.TryParseExact(Wire.Str(row,name),"D",out var id)&&id!=Guid.Empty);return id;}
		if(row.ValueKind==JsonValueKind.Null)return null;
		Wire.Fields(row,"encounterId","attackerActorId","defenderActorId","attackerPartyId",
			"defenderPartyId","phase","winnerPartyId");
		var encounterId=Id("encounterId");var attacker=Id("attackerActorId");var defender=Id("defenderActorId");
		var attackerParty=Id("attackerPartyId");var defenderParty=Id("defenderPartyId");var phase=Wire.Str(row,"phase");
		Guid? winner=Wire.Get(row,"winnerPartyId")is{ValueKind:not JsonValueKind.Null}
			?Id("winnerPartyId")
			:null;
		var encounter=new EncounterView(encounterId,attacker,defender,attackerParty,defenderParty,phase,winner);
		// The two sides must differ, and this actor must be one of them, compared through the
		// lowercase D form of the Guid.
		Require(encounter.AttackerActorId!=encounter.DefenderActorId&&
			encounter.AttackerPartyId!=encounter.DefenderPartyId&&
			(encounter.AttackerActorId.ToString("D")==actorId||
			encounter.DefenderActorId.ToString("D")==actorId));
		// An active encounter has no winner, a result must name one of the two parties, and any
		// other phase is rejected.
		Require(encounter.Phase switch
		{
			"active"=>!encounter.WinnerPartyId.HasValue,
			"result"=>encounter.WinnerPartyId==encounter.AttackerPartyId||
				encounter.WinnerPartyId==encounter.DefenderPartyId,
			_=>false
		});
		return encounter;
	}
	static string? Settlement(JsonElement value)=>Wire.Get(value,"currentSettlementId")is{ValueKind:not JsonValueKind.Null}entity?Wire.Str(value,"currentSettlementId"):null;
	static ItemStack Stack(JsonElement entry)
	{
		Wire.Fields(entry,"itemId","modifierId","quantity");
		return new(Wire.Str(entry,"itemId"),Wire.Modifier(entry),Wire.Int(entry,"quantity"));
	}
	/// <summary>
	/// A remove needs a null value and an existing id, a create needs an absent id, and an update
	/// needs an existing one; the parsed entity's key must also equal the event id.
	/// </summary>
	static void ApplyEntity<T>(Dictionary<string,T> target,string kind,string id,JsonElement value,
		Func<JsonElement,T> read,Func<T,string> key)
	{
		if(kind=="remove"){Require(value.ValueKind==JsonValueKind.Null&&target.Remove(id));return;}
		var entity=read(value);Require(key(entity)==id&&(kind=="update"&&target.ContainsKey(id)||
			kind=="create"&&!target.ContainsKey(id)));target[id]=entity;
	}
}
