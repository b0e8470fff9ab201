using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalvono.Tests.Bridge;

public class BridgeProjectionTests
{
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void NpcRowsResetUpsertAndRemoveWithinTheirStream()
    {
        var npcs = new BridgeNpcParties();
        Assert.True(npcs.Apply(Json("""{"streamEpoch":"s1","through":1,"reset":true,"parties":[{"key":"looters_1","x100":10},{"key":"looters_2","x100":20}],"removed":[]}"""), "s1"));
        Assert.True(npcs.Apply(Json("""{"streamEpoch":"s1","through":2,"reset":false,"parties":[{"key":"looters_1","x100":11}],"removed":["looters_2"]}"""), "s1"));
        Assert.False(npcs.Apply(Json("""{"streamEpoch":"s1","through":2,"reset":false,"parties":[],"removed":[]}"""), "s1"));
        Assert.Equal(["""{"key":"looters_1","x100":11}"""], npcs.Rows.Select(r => r.GetRawText()));
        Assert.True(npcs.Apply(Json("""{"streamEpoch":"s1","through":3,"reset":true,"parties":[{"key":"sea_raiders_1","x100":5}],"removed":[]}"""), "s1"));
        Assert.Equal(["sea_raiders_1"], npcs.Rows.Select(r => r.GetProperty("key").GetString()));
        Assert.Equal(3, npcs.Through);
        Assert.Throws<InvalidDataException>(() => npcs.Apply(Json("""{"streamEpoch":"s0","through":4,"reset":true,"parties":[],"removed":[]}"""), "s1"));
    }

    [Fact]
    public void TheFleetProjectionKeepsTheGamesShapeAndSendsOnlyServerFields()
    {
        var fleet = new BridgeFleet();
        var status = Json("""{"ok":true,"type":"fleetStatus","ship":{"writerEpoch":1,"appliedSeq":7,"shipyard":{"portId":"town_B2","offers":[]},"ships":[],"harbours":[{"portId":"town_B2","x":3,"y":4}]}}""");
        Assert.True(fleet.Load(status, "town_B2", 1000));
        Assert.Equal("""{"shipyard":{"portId":"town_B2","offers":[]},"ships":[],"harbours":[{"portId":"town_B2","x":3,"y":4}]}""", fleet.View!.Value.GetRawText());
        Assert.Equal(6000, fleet.RefreshAfter);
        Assert.False(fleet.Load(status, "town_B2", 2000));
        Assert.True(fleet.Load(status, null, 3000));
        var command = Guid.NewGuid();
        var buy = JsonSerializer.Serialize(BridgeFleet.Command("buyShip", command, Json("""{"op":"buyShip","cycle":"c","portId":"town_B2","hullId":"cog","acceptedPrice":900}""")));
        Assert.Equal($$"""{"op":"buyShip","commandId":"{{command}}","portId":"town_B2","hullId":"cog","acceptedPrice":900}""", buy);
    }

    [Fact]
    public void TheBridgesFieldContractIsTheFingerprintOfTheModsFieldContent()
    {
        string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
        var files = new[] { "campaign.xml", "multiplayer.xml", "classes.xml", "assets.json" }
            .Select(n => Hash(File.ReadAllBytes(Path.Combine(Repo.Root, "003_Native", "FieldContent", "rot-field-" + n))));
        using var contract = typeof(BridgeFleet).Assembly.GetManifestResourceStream("rot-field-contract.sha256")!;
        Assert.Equal(Hash(Encoding.ASCII.GetBytes("wrp-field-content-v1\n" + string.Join("\n", files) + "\n")), new StreamReader(contract).ReadToEnd().Trim());
    }
}
