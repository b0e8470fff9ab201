// Stand-in for the Zalvono world server's data store, continued: world administration (roles, roster, kick
// and ban, personal mode and grants) and the story events, plainly but for real.
using System.Text.Json;
using Zalvono.World.Protocol;

namespace Zalvono.WorldServer;

public sealed partial class StandInWorld : IWorldAdministration, IStoryControl
{
    const int RosterPage = 2;
    readonly List<Dictionary<string, object?>> stories = [];

    void SeedStories(JsonElement seed)
    {
        foreach (var row in seed.TryGetProperty("stories", out var rows) ? rows.EnumerateArray() : default)
            stories.Add(row.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone()));
    }

    Actor Staff(ActorSession session)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        Refuse(actor.Role == "player", "forbidden");
        return actor;
    }

    object Entry(Actor actor) => new { actorId = actor.Id, heroName = actor.HeroName, role = actor.Role };

    object Restriction(Actor actor) => new
    {
        actorId = actor.Id, heroName = actor.HeroName, expiresUtc = actor.BannedUntil == DateTimeOffset.MaxValue ? null : actor.BannedUntil?.ToString("O")
    };

    public string AdminRole(ActorSession session) => Live(session.ActorId, session.SessionEpoch).Role;

    public JsonElement AdminStatus(ActorSession session)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Json(new { ok = true, type = "adminStatus", role = actor.Role, personalMode = actor.PersonalMode, adminItemIds = prices.Keys });
    }

    public JsonElement AdminRoster(ActorSession session, Guid[] online, Guid? after)
    {
        Staff(session);
        var banned = actors.Values.Where(a => a.BannedUntil > DateTimeOffset.UtcNow).OrderBy(a => a.Id, StringComparer.Ordinal)
            .Where(a => after is null || string.CompareOrdinal(a.Id, after.Value.ToString("D")) > 0).ToArray();
        return Json(new
        {
            ok = true, type = "adminRoster",
            online = online.Select(id => actors.GetValueOrDefault(id.ToString("D"))).OfType<Actor>().Select(Entry),
            restrictions = banned.Take(RosterPage).Select(Restriction),
            nextAfter = banned.Length > RosterPage ? banned[RosterPage - 1].Id : null
        });
    }

    public Guid AdminResolve(ActorSession session, string steamId)
    {
        Refuse(Staff(session).Role != "owner", "forbidden");
        return Guid.Parse(actors.Values.FirstOrDefault(a => a.SteamId == steamId)?.Id ?? throw new ProtocolFault("unknown_actor"));
    }

    public bool AdminAction(ActorSession session, Guid command, string action, Guid target, string reason, int minutes, long? onlineEpoch)
    {
        var issuer = Staff(session);
        return Once(issuer.Id, command, r => new Applied(r.Seq, true), () =>
        {
            var subject = actors.GetValueOrDefault(target.ToString("D")) ?? throw new ProtocolFault("unknown_actor");
            Refuse(subject == issuer || issuer.Role != "owner" && (subject.Role != "player" || action is "grant" or "revoke"), "forbidden");
            switch (action)
            {
                case "kick": Refuse(onlineEpoch is null, "target_offline"); break;
                case "ban": subject.BannedUntil = minutes > 0 ? DateTimeOffset.UtcNow.AddMinutes(minutes) : DateTimeOffset.MaxValue; break;
                case "unban": subject.BannedUntil = null; break;
                case "grant": subject.Role = "admin"; break;
                case "revoke": subject.Role = "player"; break;
            }
            return new Applied(0, false);
        }).Replay;
    }

    public JsonElement AdminGameplay(ActorSession session, Guid command, string action, Guid target, long? targetSession, int quantity, string item, bool? enabled)
    {
        var issuer = Staff(session);
        return Once(issuer.Id, command, r => r.Replayed(), () =>
        {
            var subject = actors.GetValueOrDefault(target.ToString("D")) ?? throw new ProtocolFault("unknown_actor");
            Refuse(action is "personalGold" or "personalItem" && !issuer.PersonalMode, "personal_mode_disabled");
            Refuse(action is "teleportTo" or "bring" or "grantGold" or "grantItem" && targetSession is null, "target_offline");
            Refuse(action is "grantGold" or "grantItem" or "personalGold" or "personalItem" && quantity <= 0, "invalid_quantity");
            Refuse(item.Length > 0 && !prices.ContainsKey(item), "unknown_item");
            var moved = action == "teleportTo" ? issuer : action == "bring" ? subject : null;
            if (moved is not null)
            {
                var to = moved == issuer ? subject : issuer;
                Refuse(moved.Settlement is not null || to.Settlement is not null, "in_settlement");
                Refuse(Afloat(moved) is not null || Afloat(to) is not null, "party_at_sea");
                (moved.X, moved.Y) = (to.X, to.Y);
            }
            if (action == "setPersonalMode") issuer.PersonalMode = enabled == true;
            if (action is "grantGold" or "personalGold") subject.Gold = checked(subject.Gold + quantity);
            if (action is "grantItem" or "personalItem") subject.Items[item] = subject.Items.GetValueOrDefault(item) + quantity;
            return new StoredReply(Json(new
            {
                appliedSeq = ++seq, replay = false, personalMode = issuer.PersonalMode,
                landing = moved is null ? null : new { x = moved.X, y = moved.Y },
                movedActor = moved?.Id, x = moved?.X, y = moved?.Y,
                stack = subject.Items.GetValueOrDefault(item), balance = subject.Gold, issuerBalance = issuer.Gold
            }));
        }).Reply;
    }

    sealed record StoredReply(JsonElement Reply)
    {
        public StoredReply Replayed()
        {
            var row = Reply.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
            row["replay"] = true;
            return new StoredReply(JsonSerializer.SerializeToElement(row));
        }
    }

    public JsonElement StoryStatus(ActorSession session)
    {
        var actor = Live(session.ActorId, session.SessionEpoch);
        return Json(new { ok = true, type = "storyStatus", stories, canStart = actor.Role != "player" });
    }

    public JsonElement StartStory(ActorSession session, Guid command, string id, bool allowRobbDeath)
    {
        var actor = Staff(session);
        return Once(actor.Id, command, r => r, () =>
        {
            var story = stories.FirstOrDefault(s => s["id"]?.ToString() == id) ?? throw new ProtocolFault("story_unavailable");
            Refuse(story["status"]?.ToString() != "waiting" || story["eligible"]?.ToString() != "True", "story_unavailable");
            story["status"] = "pending";
            story["allowRobbDeath"] = allowRobbDeath;
            return new StoredReply(Json(new { ok = true, type = "startStory", storyId = id, commandId = command }));
        }).Reply;
    }
}
