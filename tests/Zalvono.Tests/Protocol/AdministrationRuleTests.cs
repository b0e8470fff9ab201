namespace Zalvono.Tests.Protocol;

/// <summary>The administration rule that WorldProtocol itself decides behind the admin menu.</summary>
public class AdministrationRuleTests
{
    [Fact]
    public void APlayerIsRefusedTheRoster()
    {
        var (protocol, options) = Worlds.Start();
        // This Steam subject is not Worlds.Steam. A verified player who is not the admin gets no
        // roster.
        var player = WorldClient.Join(protocol, options, 5, steam: "76561197960265743");
        Assert.Equal("forbidden", player.Refused(new { op = "adminRoster" }));
    }
}
