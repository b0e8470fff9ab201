using System.Text.Json;

namespace Zalvono.Tests.Bridge;

public class BridgeSessionTests
{
    /// <summary>
    /// Finds the party whose id equals the view's self field and returns its x; Single throws if no
    /// party or several parties match.
    /// </summary>
    static float X(JsonElement view) => view.GetProperty("parties").EnumerateArray()
        .Single(p => p.GetProperty("id").GetString() == view.GetProperty("self").GetString()).GetProperty("x").GetSingle();

    /// <summary>Plays the renderer: acknowledges every view of this cycle until one matches.</summary>
    static JsonElement Render(HandoffFolder handoff, Func<JsonElement, bool> until)
    {
        // Starts at zero, so the first view of this cycle with any positive revision is taken.
        long acknowledged = 0;
        while (true)
        {
            // Only a view of this cycle that is newer than the last acknowledgement is taken.
            // After acknowledging revision 3, a view.json still at 3 is skipped until revision 4
            // or later appears.
            var view = handoff.WaitFor("view.json", v => v.GetProperty("cycle").GetString() == handoff.Cycle && v.GetProperty("revision").GetInt64() > acknowledged);
            acknowledged = view.GetProperty("revision").GetInt64();
            // Every view passed on the way is acknowledged with its cycle, streamEpoch and
            // revision, not only the one that satisfies until.
            handoff.Write("applied.json", new { cycle = handoff.Cycle, streamEpoch = view.GetProperty("streamEpoch").GetString(), revision = acknowledged });
            if (until(view)) return view;
        }
    }

    [Fact]
    public void TheSelfTestJoinsMovesOneStepAndPrintsPass()
    {
        using var server = new StandInServer();
        using var handoff = new HandoffFolder();
        using var bridge = handoff.StartBridge(server, selftest: true);
        // ReadToEnd returns only once the bridge closes its output, so the self-test must finish
        // on its own; the last output line is the JSON verdict.
        var output = bridge.StandardOutput.ReadToEnd();
        Assert.True(bridge.WaitForExit(30_000));
        using var pass = JsonDocument.Parse(output.Trim().Split('\n')[^1]);
        Assert.Equal("PASS", pass.RootElement.GetProperty("result").GetString());
        // The self-test's single step is expected as dx 1, dy 0.
        Assert.Equal((1, 0), (pass.RootElement.GetProperty("dx").GetInt32(), pass.RootElement.GetProperty("dy").GetInt32()));
        Assert.Equal(handoff.Cycle, handoff.WaitFor("ready.json", _ => true).GetProperty("cycle").GetString());
        Assert.Equal("fixture", handoff.WaitFor("view.json", _ => true).GetProperty("bindingMode").GetString());
    }

    [Fact]
    public void ARendererSessionMovesThePartyAndEndsOnClosed()
    {
        using var server = new StandInServer();
        using var handoff = new HandoffFolder();
        using var bridge = handoff.StartBridge(server);
        var first = Render(handoff, _ => true);
        var epoch = first.GetProperty("streamEpoch").GetString();
        // Waits for ready.json to carry the first view's streamEpoch, so the move is written for
        // the stream the bridge is on.
        handoff.WaitFor("ready.json", r => r.TryGetProperty("streamEpoch", out var e) && e.GetString() == epoch);
        handoff.Write("move.json", new { cycle = handoff.Cycle, streamEpoch = epoch, dx = 1, dy = 0 });
        var moved = Render(handoff, v => X(v) != X(first));
        // One step of dx 1 is expected to move x by 0.02, compared to three decimal places.
        Assert.Equal(X(first) + 0.02f, X(moved), 3);
        handoff.Write("closed.json", new { cycle = handoff.Cycle });
        Assert.True(bridge.WaitForExit(20_000));
        Assert.Equal(0, bridge.ExitCode);
        // After closed.json the bridge exits with code 0, and its transport.json reports one
        // subscription for the whole session.
        Assert.Equal(1, handoff.WaitFor("transport.json", _ => true).GetProperty("subscriptions").GetInt32());
    }

    [Fact]
    public void WithWaitOrderTheOrderIsReadFromItsFile()
    {
        using var server = new StandInServer();
        using var handoff = new HandoffFolder();
        var order = Path.Combine(handoff.Path, "order.json");
        // The wait order names party-b, so the first view's self must be that party.
        File.WriteAllText(order, """{"targetId":"party-b"}""");
        using var bridge = handoff.StartBridge(server, orderFile: order);
        Assert.Equal("party-b", Render(handoff, _ => true).GetProperty("self").GetString());
        handoff.Write("closed.json", new { cycle = handoff.Cycle });
        Assert.True(bridge.WaitForExit(20_000));
    }

    [Fact]
    public void MovesOfAnotherCycleOrFromAnotherPositionAreNotSent()
    {
        using var server = new StandInServer();
        using var handoff = new HandoffFolder();
        using var bridge = handoff.StartBridge(server);
        var first = Render(handoff, _ => true);
        var epoch = first.GetProperty("streamEpoch").GetString();
        handoff.WaitFor("ready.json", r => r.TryGetProperty("streamEpoch", out var e) && e.GetString() == epoch);
        // A closed.json tagged with another cycle must not end the bridge; HasExited is checked
        // below.
        handoff.Write("closed.json", new { cycle = "another-game" });
        handoff.Write("move.json", new { cycle = "another-game", streamEpoch = epoch, dx = 1, dy = 0 });
        // Waits up to 10 seconds for move.json to disappear before the next move is written, so
        // each move is read on its own.
        SpinWait.SpinUntil(() => !handoff.Exists("move.json"), 10_000);
        // This move gives a starting position of 400, 400 and, like the previous one, must leave
        // the party's x unchanged.
        handoff.Write("move.json", new { cycle = handoff.Cycle, streamEpoch = epoch, dx = 1, dy = 0, fromX = 400, fromY = 400 });
        SpinWait.SpinUntil(() => !handoff.Exists("move.json"), 10_000);
        handoff.Write("move.json", new { cycle = handoff.Cycle, streamEpoch = epoch, dx = 0, dy = 1, fromX = 500, fromY = 500 });
        // Renders until x changes or the view's through rises above zero; x must then still equal
        // the first view's.
        var moved = Render(handoff, v => X(v) != X(first) || v.GetProperty("through").GetInt64() > 0);
        Assert.Equal(X(first), X(moved));
        Assert.False(bridge.HasExited);
        handoff.Write("closed.json", new { cycle = handoff.Cycle });
        Assert.True(bridge.WaitForExit(20_000));
    }
}
