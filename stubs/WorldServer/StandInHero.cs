// Stand-in for the Zalvono world server's data store, continued: heroes (names, cultures, development) and
// the native NPC parties of the living map, plainly but for real.
using System.Text.Json;
using System.Text.RegularExpressions;
using Zalvono.World.Protocol;

namespace Zalvono.WorldServer;

public sealed partial class StandInWorld : IHeroNames, IPlayerCulture, IHeroAllocation, INativeNpcData
{
    string[] cultures = [];
    readonly List<NativeNpc> npcs = [];

    void Develop(Actor actor, JsonElement row, JsonElement hero)
    {
        cultures = [.. hero.GetProperty("cultures").EnumerateArray().Select(c => c.GetString()!)];
        actor.HeroName = row.TryGetProperty("heroName", out var name) ? name.GetString() : null;
        actor.Culture = row.TryGetProperty("culture", out var culture) ? culture.GetString() : null;
        Fill(actor.Attributes, hero.GetProperty("attributes"));
        Fill(actor.Skills, hero.GetProperty("skills"));
        actor.AttributePoints = hero.GetProperty("attributePoints").GetInt32();
        actor.FocusPoints = hero.GetProperty("focusPoints").GetInt32();
    }

    void SeedNpcs(JsonElement seed)
    {
        foreach (var row in seed.TryGetProperty("npcs", out var rows) ? rows.EnumerateArray() : default)
            npcs.Add(new NativeNpc(row.GetProperty("key").GetString()!, row.GetProperty("kind").GetString()!,
                row.GetProperty("x").GetInt32() * 100, row.GetProperty("y").GetInt32() * 100, row.GetProperty("atSea").GetBoolean()));
    }

    public (long seq, bool replay) ChooseHeroName(ActorSession session, Guid command, string name)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Once(actor.Id, command, r => new Applied(r.Seq, true), () =>
        {
            Refuse(!Regex.IsMatch(name, @"\A[A-Za-zА-Яа-яЁё]+(?:[ '-][A-Za-zА-Яа-яЁё]+)*\z") || name.Length is < 2 or > 32, "invalid_hero_name");
            Refuse(actor.HeroName is not null, "hero_already_named");
            actor.HeroName = name;
            return new Applied(++seq, false);
        }).Tuple;
    }

    public CultureView ReadPlayerCulture(ActorSession session)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return new CultureView(Writer, seq, actor.Culture!, actor.Culture is null ? cultures : []);
    }

    public (long AppliedSeq, bool Replay) ChoosePlayerCulture(ActorSession session, Guid command, string culture)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Once(actor.Id, command, r => new Applied(r.Seq, true), () =>
        {
            Refuse(actor.Culture is not null, "culture_already_chosen");
            Refuse(!cultures.Contains(culture), "culture_unavailable");
            actor.Culture = culture;
            return new Applied(++seq, false);
        }).Tuple;
    }

    public JsonElement ReadHeroProgress(ActorSession session)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Json(new
        {
            writerEpoch = Writer, appliedSeq = seq, level = actor.Level, totalXp = (int)actor.SkillXp.Values.Sum(),
            focusPoints = actor.FocusPoints, attributePoints = actor.AttributePoints, allocationRevision = actor.AllocationRevision,
            attributes = actor.Attributes.Select(a => new { id = a.Key, value = a.Value }),
            skills = actor.Skills.Select(s => new { skillId = s.Key, level = s.Value, xp = actor.SkillXp.GetValueOrDefault(s.Key), focus = actor.Focus.GetValueOrDefault(s.Key) })
        });
    }

    public (long seq, bool replay) AllocateHeroPoints(ActorSession session, Guid command, long revision, JsonElement attributes, JsonElement focus)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Once(actor.Id, command, r => new Applied(r.Seq, true), () =>
        {
            Refuse(revision != actor.AllocationRevision, "stale_allocation");
            var raised = attributes.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
            var focused = focus.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
            Refuse(raised.Keys.Any(k => !actor.Attributes.ContainsKey(k)) || focused.Keys.Any(k => !actor.Skills.ContainsKey(k)), "invalid_allocation");
            Refuse(raised.Values.Sum() > actor.AttributePoints || focused.Values.Sum() > actor.FocusPoints, "insufficient_points");
            foreach (var (id, points) in raised) actor.Attributes[id] += points;
            foreach (var (id, points) in focused) actor.Focus[id] = actor.Focus.GetValueOrDefault(id) + points;
            actor.AttributePoints -= raised.Values.Sum();
            actor.FocusPoints -= focused.Values.Sum();
            actor.AllocationRevision++;
            return new Applied(++seq, false);
        }).Tuple;
    }

    public (long seq, bool replay) AdminGrantSkillXp(ActorSession session, Guid command, Guid target, long? targetSession, string skill, int rawXp)
    {
        var issuer = Live(session.ActorId, session.SessionEpoch);
        return Once(issuer.Id, command, r => new Applied(r.Seq, true), () =>
        {
            var subject = actors.GetValueOrDefault(target.ToString("D")) ?? throw new ProtocolFault("unknown_actor");
            Refuse(!subject.Skills.ContainsKey(skill) || rawXp <= 0, "invalid_message");
            subject.SkillXp[skill] = subject.SkillXp.GetValueOrDefault(skill) + rawXp;
            return new Applied(++seq, false);
        }).Tuple;
    }

    public NpcArea ReadNativeParties(ActorSession session, int cellX, int cellY) =>
        new(seq, 1, true, false, npcs.Where(n =>
            Math.Abs(Math.Floor(n.X100 / 100_000.0) - cellX) <= 1 && Math.Abs(Math.Floor(n.Y100 / 100_000.0) - cellY) <= 1).ToArray());

    sealed record Applied(long Seq, bool Replay)
    {
        public (long, bool) Tuple => (Seq, Replay);
    }
}
