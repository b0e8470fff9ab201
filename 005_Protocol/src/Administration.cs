/*
 * Declares a contract for world administration calls; each member takes the calling actor session
 * and returns a string, JSON element, Guid or bool.
 */
using System;
using System.Text.Json;
namespace Zalvono.World.Protocol;
public interface IWorldAdministration {
 /// <summary>
 /// The nullable targetSession and enabled parameters let callers pass no value for them.
 /// </summary>
 string AdminRole(ActorSession actor); JsonElement AdminStatus(ActorSession actor); JsonElement AdminGameplay(ActorSession actor,Guid command,string action,Guid target,long? targetSession,int quantity,string item,bool? enabled);
 JsonElement AdminRoster(ActorSession actor,Guid[] online,Guid? after); Guid AdminResolve(ActorSession actor,string steamId);
 bool AdminAction(ActorSession actor,Guid command,string action,Guid target,string reason,int minutes,long? onlineEpoch);
}
