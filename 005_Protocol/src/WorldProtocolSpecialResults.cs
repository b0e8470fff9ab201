/*
 * Declares three more standalone capability interfaces: special recruiter reads and commands,
 * house troop recruitment, and story status and start. Each takes an actor and a command Guid, and
 * returns JSON or a HouseHire.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvono.World.Protocol;

public interface ISpecialRecruiters
{
	JsonElement ReadSpecialRecruiter(ActorSession actor);
	/// <summary>
	/// SpecialRecruiterCommand and RecruitHouseTroop both return HouseHire and both take an
	/// accepted price argument.
	/// </summary>
	HouseHire SpecialRecruiterCommand(ActorSession actor,Guid command,string op,
		string town,string npc,string room,string troop,int quantity,int accepted);
}

public interface IHouseRecruitmentData
{HouseHire RecruitHouseTroop(string actor,long session,Guid command,string town,string npc,string troop,int count,int acceptedPrice);}

public interface IStoryControl
{
	JsonElement StoryStatus(ActorSession actor);
	JsonElement StartStory(ActorSession actor,Guid command,string id,bool allowRobbDeath);
}
