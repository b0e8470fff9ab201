/*
 * The test writes view.json itself in place of the bridge, then reads the game's answer through
 * the entity lines, applied.json and fault.json. View builds one view for a given cycle and
 * revision. The stream epoch, self, hero and town are fixed, and there is one entry per given
 * party.
 */
namespace Zalvono.Tests.Mod;

/// <summary>The views the game accepts, the test playing the bridge by writing them.</summary>
public class ProjectionRuleTests
{
    /// <summary>
    /// Every party entry shares one actorId.
    /// </summary>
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
        using var game = new GameRunner(handoff.Path);
        var cycle = handoff.WaitFor("scene.json", _ => true).GetProperty("cycle").GetString()!;
        // A view tagged with another cycle is ignored: its (7, 7) position never shows in the
        // window.
        handoff.Write("view.json", View("another-game", 5, ("party-a", 7, 7)));
        Thread.Sleep(500);
        handoff.Write("view.json", View(cycle, 2, ("party-a", 1, 2)));
        game.WaitFor(l => l == "[entity] lab-party-party-a (1, 2)");
        handoff.WaitFor("applied.json", _ => true);
        // Revision 1 is older than the applied revision 2, so it is dropped and applied.json still
        // reports 2.
        handoff.Write("view.json", View(cycle, 1, ("party-a", 5, 5)));
        Thread.Sleep(500);
        Assert.DoesNotContain("(7, 7)", game.Window);
        Assert.DoesNotContain("(5, 5)", game.Window);
        Assert.Equal(2, handoff.WaitFor("applied.json", _ => true).GetProperty("revision").GetInt64());
        // Three parties, while import.json catalogues only party-a and party-b; the game answers
        // with a fault at the projection stage.
        handoff.Write("view.json", View(cycle, 3, ("party-a", 1, 2), ("party-b", 1, 3), ("party-c", 1, 4)));
        Assert.Equal("projection", handoff.WaitFor("fault.json", _ => true).GetProperty("stage").GetString());
    }

    [Fact]
    public void TheCampaignMapRefusesAFixtureViewWithoutItsMarker()
    {
        using var handoff = new HandoffFolder(scene: false);
        using var game = new GameRunner(handoff.Path, host: true);
        game.Send("begin");
        var cycle = handoff.WaitFor("scene.json", _ => true).GetProperty("cycle").GetString()!;
        // Without the fixture-projection marker, the campaign map refuses this view and asks for a
        // server-issued account view.
        handoff.Write("view.json", View(cycle, 1, ("party-a", 212, 318)));
        Assert.Equal("A server-issued account view is required", handoff.WaitFor("fault.json", _ => true).GetProperty("message").GetString());
    }
}
