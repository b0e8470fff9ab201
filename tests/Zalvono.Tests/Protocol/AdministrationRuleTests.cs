namespace Zalvono.Tests.Protocol;

/// <summary>The administration rules behind the admin menu, through WorldProtocol over the stand-in world.</summary>
public class AdministrationRuleTests
{
    const string Admin = "76561197960265742", Player = "76561197960265743";
    const string AdminActor = "00000000-0000-0000-0000-000000000014", PlayerActor = "00000000-0000-0000-0000-000000000015";

    [Fact]
    public void RolesDecideWhoMayActAndABannedAccountCannotSignInUntilUnbanned()
    {
        var (protocol, options) = Worlds.Start();
        var owner = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);
        var admin = WorldClient.Join(protocol, options, 5, steam: Admin);
        var player = WorldClient.Join(protocol, options, 5, steam: Player);
        object Act(string action, string target) => new { op = "adminAction", commandId = Guid.NewGuid(), action, targetActorId = target };
        Assert.Equal("forbidden", player.Refused(new { op = "adminRoster" }));
        Assert.Equal("forbidden", admin.Refused(Act("grant", PlayerActor)));
        Assert.Equal("forbidden", admin.Refused(Act("kick", "00000000-0000-0000-0000-000000000013")));
        admin.Ok(Act("ban", PlayerActor));
        var banned = new WorldClient(protocol.Connect(() => true));
        banned.Hello(options, 5);
        Assert.Equal("banned", banned.Peer.AuthenticateVerified(Player).GetProperty("code").GetString());
        owner.Ok(Act("unban", PlayerActor));
        WorldClient.Join(protocol, options, 5, steam: Player);
    }

    [Fact]
    public void TheRosterPagesItsRestrictions()
    {
        var (protocol, options) = Worlds.Start();
        var owner = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);
        foreach (var target in new[] { AdminActor, PlayerActor, Worlds.First })
            owner.Ok(new { op = "adminAction", commandId = Guid.NewGuid(), action = "ban", targetActorId = target, reason = "", durationMinutes = 5 });
        var first = owner.Ok(new { op = "adminRoster" });
        Assert.Equal(2, first.GetProperty("restrictions").GetArrayLength());
        var next = first.GetProperty("nextAfter").GetString();
        var second = owner.Ok(new { op = "adminRoster", afterActorId = next });
        Assert.Equal(PlayerActor, Assert.Single(second.GetProperty("restrictions").EnumerateArray()).GetProperty("actorId").GetString());
    }
}

public class DevelopmentRuleTests
{
    [Fact]
    public void AnAllocationAgainstAnOlderRevisionIsRefused()
    {
        var (protocol, options) = Worlds.Start();
        var hero = WorldClient.Join(protocol, options, 5, steam: Worlds.Steam);
        Assert.Equal("stale_allocation", hero.Refused(new { op = "allocateHeroPoints", commandId = Guid.NewGuid(), expectedRevision = 5, attributes = new { vigor = 1 }, focus = new { } }));
        hero.Ok(new { op = "allocateHeroPoints", commandId = Guid.NewGuid(), expectedRevision = 1, attributes = new { vigor = 1 }, focus = new { } });
    }
}
