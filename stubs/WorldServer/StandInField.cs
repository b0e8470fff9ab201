// Stand-in for the Zalvono world server's data store, continued: encounters fought on dedicated fields, the
// siege of a town's defenders and attacks on bandit NPC parties, plainly but for real.
using System.Security.Cryptography;
using System.Text;
using Zalvono.World.Protocol;

namespace Zalvono.WorldServer;

public sealed partial class StandInWorld : ISiegeWorldData, IBanditWorldData
{
    readonly HashSet<Guid> dedicated = [];
    readonly Dictionary<Guid, string> sieges = [], bandits = [];
    readonly HashSet<Guid> closed = [];

    static Guid Npc(string key, string part) => new(MD5.HashData(Encoding.UTF8.GetBytes(part + ":" + key)));

    EncounterCommandResult Begin(Actor actor, Guid command, Func<EncounterView> start) =>
        Once(actor.Id, command, r => r with { Replay = true }, () =>
        {
            Refuse(actor.Settlement is not null, "in_settlement");
            Refuse(actor.Encounter is not null, "party_in_encounter");
            var encounter = start();
            dedicated.Add(encounter.EncounterId);
            return new EncounterCommandResult(++seq, encounter.EncounterId, false, encounter);
        });

    public EncounterCommandResult StartDedicatedField(string actorId, long sessionEpoch, Guid command, Guid targetPartyId, bool targetVisible)
    {
        var result = StartEncounter(actorId, sessionEpoch, command, targetPartyId, targetVisible);
        dedicated.Add(result.EncounterId);
        return result;
    }

    public bool IsDedicatedField(Guid encounterId) => dedicated.Contains(encounterId);

    public string? SiegeTown(Guid encounterId) => sieges.GetValueOrDefault(encounterId);

    public SiegeTarget[] SiegeTargets(string actorId, long session, string town, Guid[] candidates)
    {
        Live(actorId, session);
        return actors.Values.Where(a => a.Settlement == town && a.Encounter is null && candidates.Contains(Guid.Parse(a.PartyId)))
            .Select(a => new SiegeTarget(Guid.Parse(a.PartyId), a.HeroName!)).ToArray();
    }

    public EncounterCommandResult StartSiege(string actorId, long session, Guid command, Guid target, string town, bool visible)
    {
        var actor = Live(actorId, session);
        return Begin(actor, command, () =>
        {
            var place = towns.GetValueOrDefault(town) ?? throw new ProtocolFault("siege_unavailable");
            Refuse(!Near(actor.X, actor.Y, place.X, place.Y), "party_not_nearby");
            var defender = actors.Values.FirstOrDefault(a => a.PartyId == target.ToString("D"));
            Refuse(defender is null || defender.Settlement != town || defender.Encounter is not null, "defender_not_inside");
            var encounter = new EncounterView(Guid.NewGuid(), Guid.Parse(actor.Id), Guid.Parse(defender!.Id),
                Guid.Parse(actor.PartyId), target, "active", null);
            actor.Encounter = defender.Encounter = encounter;
            sieges[encounter.EncounterId] = town;
            return encounter;
        });
    }

    public string BanditStage(Guid id) => bandits.ContainsKey(id) ? closed.Contains(id) ? "closed" : "held" : null!;

    public EncounterCommandResult StartBandit(string actor, long session, Guid command, string nativeKey, bool visible)
    {
        var attacker = Live(actor, session);
        return Begin(attacker, command, () =>
        {
            var npc = npcs.FirstOrDefault(n => n.Key == nativeKey && n.Kind == "bandit");
            Refuse(npc is null || !visible, "target_not_visible");
            Refuse(!Near(attacker.X, attacker.Y, npc!.X100 / 100, npc.Y100 / 100), "party_not_nearby");
            var encounter = new EncounterView(Guid.NewGuid(), Guid.Parse(attacker.Id), Npc(nativeKey, "actor"),
                Guid.Parse(attacker.PartyId), Npc(nativeKey, "party"), "active", null);
            attacker.Encounter = encounter;
            bandits[encounter.EncounterId] = nativeKey;
            return encounter;
        });
    }

    /// <summary>A field reported closed: its encounter has a result, won by the attacker.</summary>
    public void FinishField(Guid encounterId)
    {
        closed.Add(encounterId);
        foreach (var actor in actors.Values.Where(a => a.Encounter?.EncounterId == encounterId))
            actor.Encounter = actor.Encounter! with { Phase = "result", WinnerPartyId = actor.Encounter.AttackerPartyId };
        seq++;
    }
}

/// <summary>Stand-in for the dedicated field servers the world server commands (machines not in this
/// repository): it grants each encounter's admission on this machine (address, port, peer index, session key,
/// the field content fingerprint) and reports a field closed once asked to close it.</summary>
public sealed class FieldServers(StandInWorld world, string address) : IDedicatedFields
{
    readonly Dictionary<Guid, (int Port, int SessionKey)> open = [];
    int nextPort = 7210;

    public string? FieldContentSha256 => world.FieldContentSha256;
    public bool SupportsSiege => true;
    public bool SupportsBandits => true;

    PrivateFieldJoin? Grant(EncounterView encounter, FieldParticipant participant, int peerIndex, bool bandit)
    {
        lock (open)
        {
            if (world.BanditStage(encounter.EncounterId) == "closed" || encounter.Phase != "active") return null;
            if (!open.TryGetValue(encounter.EncounterId, out var field))
                open[encounter.EncounterId] = field = (nextPort++, RandomNumberGenerator.GetInt32(1, int.MaxValue));
            return new PrivateFieldJoin(encounter.EncounterId, participant.ActorId, participant.PartyId, address, field.Port, peerIndex,
                field.SessionKey, world.SiegeTown(encounter.EncounterId), bandit, world.FieldContentSha256);
        }
    }

    public PrivateFieldJoin GetOrStart(EncounterView encounter, FieldParticipant attacker, FieldParticipant defender, Guid requester) =>
        Grant(encounter, requester == attacker.ActorId ? attacker : defender, requester == attacker.ActorId ? 0 : 1, false)!;

    public PrivateFieldJoin? GetOrStartBandit(EncounterView encounter, FieldParticipant attacker) => Grant(encounter, attacker, 0, true);

    /// <summary>Closes every open field; each reports its encounter's result to the world.</summary>
    public void CloseAll()
    {
        lock (open)
        {
            foreach (var id in open.Keys) world.FinishField(id);
            open.Clear();
        }
    }
}
