namespace Zalvono.Tests.Mod;

public class FixtureSessionTests
{
    [Fact]
    public void TheLabScreenProjectsTheFixtureViewAndItsArrowKeysMoveTheParty()
    {
        using var server = new StandInServer();
        using var handoff = new HandoffFolder(scene: false);
        // The empty lab-screen marker is written before the game starts, because
        // HandoffFolder(scene: false) leaves scene.json for the game to write.
        File.WriteAllText(Path.Combine(handoff.Path, "lab-screen"), "");
        using var game = new GameRunner(handoff.Path);
        // The cycle the game reports is kept so the closed.json written at the end can be checked
        // against it.
        var cycle = handoff.WaitFor("scene.json", _ => true).GetProperty("cycle").GetString();
        using var bridge = handoff.StartBridge(server);
        game.WaitFor(l => l == "[entity] lab-party-party-b (212.52, 318.02)");
        game.WaitFor(l => l == "[entity] lab-hero-hero-a (213.2, 318)");
        handoff.WaitFor("ready.json", r => r.TryGetProperty("streamEpoch", out _));
        Thread.Sleep(300);
        game.Send("key Right");
        // After Right the game reports party-a at (212.52, 318).
        game.WaitFor(l => l == "[entity] lab-party-party-a (212.52, 318)");
        game.Send("key T");
        game.WaitFor(l => l.StartsWith("[inquiry] Винтерфелл: "));
        game.Send("yes");
        game.Send("key Escape");
        // Escape ends the session; closed.json must carry the same cycle that scene.json reported.
        Assert.Equal(cycle, handoff.WaitFor("closed.json", _ => true).GetProperty("cycle").GetString());
        Assert.True(bridge.WaitForExit(20_000));
        Assert.True(handoff.Exists("transport.json"));
    }

    [Fact]
    public void TheCampaignMapProjectsTheFixtureViewOntoTheCataloguedPartiesBehindTheSeedCheck()
    {
        using var server = new StandInServer();
        using var handoff = new HandoffFolder(scene: false);
        // The fixture-projection marker makes the campaign map accept a fixture view;
        // ProjectionRuleTests shows the refusal when it is missing.
        File.WriteAllText(Path.Combine(handoff.Path, "fixture-projection"), "");
        using var game = new GameRunner(handoff.Path, host: true);
        game.Send("begin");
        game.Until(() => handoff.Exists("scene.json"));
        using var bridge = handoff.StartBridge(server);
        var binding = handoff.WaitFor("native-binding.json", _ => true);
        Assert.True(binding.GetProperty("party").GetBoolean() && binding.GetProperty("leader").GetBoolean());
        // The bound party and leader sit at (212.5, 318), winterfell's x and y in the import.json
        // catalog that HandoffFolder writes.
        Assert.Equal((212.5f, 318f), (binding.GetProperty("x").GetSingle(), binding.GetProperty("y").GetSingle()));
        handoff.WaitFor("applied.json", _ => true);
        handoff.WaitFor("ready.json", r => r.TryGetProperty("streamEpoch", out _));
        Thread.Sleep(300);
        // lord_party_a is party-a's nativeId in the catalog, so the key moves the catalogued
        // native party.
        game.Do("key Right", "lord_party_a (212.52, 318)");
        // Here the test writes closed.json itself with the game's cycle, which lets the bridge
        // finish and exit.
        handoff.Write("closed.json", new { cycle = handoff.WaitFor("scene.json", _ => true).GetProperty("cycle").GetString() });
        Assert.True(bridge.WaitForExit(20_000));
    }
}
