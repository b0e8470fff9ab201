namespace Zalvono.Tests.Mod;

/// <summary>The views the game accepts, the test playing the bridge by writing them.</summary>
[Collection("game")]
public class ProjectionRuleTests
{
    static object View(string cycle, long revision, params (string Id, float X, float Y)[] parties) => new
    {
        cycle, streamEpoch = "epoch-1", revision, bindingMode = "fixture", self = "party-a", heroId = "hero-a",
        townVisible = true, townKey = "town_B2", currentSettlementId = (string?)null,
        parties = parties.Select(p => new { id = p.Id, actorId = "00000000-0000-0000-0000-000000000011", x = p.X, y = p.Y })
    };

    [Fact]
    public void TheLabScreenIgnoresAnotherCycleAndOlderRevisionsAndRefusesAWrongPartyGraph()
    {
        using var handoff = new HandoffFolder(scene: false);
        File.WriteAllText(Path.Combine(handoff.Path, "lab-screen"), "");
        using var game = new IsolatedGame(handoff.Path);
        game.FrameUntil(() => handoff.Exists("scene.json"));
        var cycle = handoff.WaitFor("scene.json", _ => true).GetProperty("cycle").GetString()!;
        handoff.Write("view.json", View("another-game", 5, ("party-a", 7, 7)));
        var frames = 0;
        game.FrameUntil(() => ++frames > 15);
        handoff.Write("view.json", View(cycle, 2, ("party-a", 1, 2)));
        game.FrameUntil(() => handoff.Exists("applied.json"));
        handoff.Write("view.json", View(cycle, 1, ("party-a", 5, 5)));
        frames = 0;
        game.FrameUntil(() => ++frames > 15);
        Assert.Contains("[entity] lab-party-party-a (1, 2)", game.Window.ToString());
        Assert.DoesNotContain("(7, 7)", game.Window.ToString());
        Assert.DoesNotContain("(5, 5)", game.Window.ToString());
        Assert.Equal(2, handoff.WaitFor("applied.json", _ => true).GetProperty("revision").GetInt64());
        handoff.Write("view.json", View(cycle, 3, ("party-a", 1, 2), ("party-b", 1, 3), ("party-c", 1, 4)));
        game.FrameUntil(() => handoff.Exists("fault.json"));
        Assert.Equal("projection", handoff.WaitFor("fault.json", _ => true).GetProperty("stage").GetString());
    }

    [Fact]
    public void TheCampaignMapRefusesAFixtureViewWithoutItsMarker()
    {
        using var handoff = new HandoffFolder(scene: false);
        using var game = new IsolatedGame(handoff.Path);
        game.BeginBehindTheSeedCheck();
        game.FrameUntil(() => handoff.Exists("scene.json"));
        handoff.Write("view.json", View(handoff.WaitFor("scene.json", _ => true).GetProperty("cycle").GetString()!, 1, ("party-a", 212, 318)));
        game.FrameUntil(() => handoff.Exists("fault.json"));
        Assert.Equal("A server-issued account view is required", handoff.WaitFor("fault.json", _ => true).GetProperty("message").GetString());
    }
}
