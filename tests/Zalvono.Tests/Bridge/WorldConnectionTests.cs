using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvono.Tests.Bridge;

public class WorldConnectionTests
{
    /// <summary>
    /// Returns null when the stream opens and is disposed, and otherwise returns the exception, so
    /// tests can assert either outcome.
    /// </summary>
    static async Task<Exception?> Open(JsonNode profile)
    {
        try
        {
            using var client = new TcpClient();
            await using var stream = await WorldConnection.Open(client, JsonSerializer.SerializeToElement(profile), true, CancellationToken.None);
            return null;
        }
        catch (Exception exception) { return exception; }
    }

    [Fact]
    public async Task ATlsProfileConnectsOnlyWithItsPinAndHostName()
    {
        using var server = new StandInServer(null, "--tls");
        var profile = JsonNode.Parse(server.Profile)!;
        Assert.Null(await Open(profile));
        // A copy of the profile with a replaced certificateSha256 must fail against the same
        // server.
        var badPin = profile.DeepClone();
        badPin["certificateSha256"] = new string('0', 64);
        Assert.NotNull(await Open(badPin));
        var otherHost = profile.DeepClone();
        // Naming the host by address instead of the profile's host name must also fail.
        otherHost["host"] = "127.0.0.1";
        Assert.NotNull(await Open(otherHost));
    }

    [Fact]
    public async Task APlainProfileIsRefusedOffLoopback()
    {
        // A profile with only port and host, and no TLS fields, is refused with
        // InvalidDataException.
        Assert.IsType<InvalidDataException>(await Open(new JsonObject { ["port"] = 17000, ["host"] = "localhost" }));
    }
}
