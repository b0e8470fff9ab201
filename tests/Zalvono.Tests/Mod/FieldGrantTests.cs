/*
 * Exercises the local hand-over of a field grant from the bridge's pipe server to the game's pipe
 * client, both keyed by the WRP_NATIVE_FIELD_CHANNEL environment variable. The first test shows
 * three things: a client without the key is cut off while the grant stays on offer, the keyed
 * client receives the grant bytes unchanged, and an impostor server without the current key is
 * rejected. The second test runs the game and offers grants for three encounters in turn. Only the
 * grant with the view's actor and the content's fingerprint opens a mission.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvono.Field;

namespace Zalvono.Tests.Mod;

/// <summary>The local field grant: the bridge's pipe server (LocalFieldDelivery) and the game's client
/// (FieldLocal, NativeEncounterMission). The channel key is a process-wide setting.</summary>
[Collection("environment")]
public class FieldGrantTests
{
    /// <summary>
    /// Makes a fresh random 32-byte key as lowercase hex.
    /// </summary>
    static string Key() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Builds a grant as JSON; only the encounter, actor, party and content fingerprint vary
    /// between calls.
    /// </summary>
    static JsonElement Grant(Guid encounter, string actor, string party, string fingerprint) => JsonSerializer.SerializeToElement(new
    {
        encounterId = encounter, actorId = actor, partyId = party, address = "127.0.0.1", port = 7300, peerIndex = 0, sessionKey = 9,
        siegeTownId = (string?)null, banditMission = false, weddingPhase = (string?)null, fieldContentSha256 = fingerprint
    });

    [Fact]
    public void BothEndsOfThePipeProveTheKeyBeforeTheGrantIsTaken()
    {
        Environment.SetEnvironmentVariable("WRP_NATIVE_FIELD_CHANNEL", Key());
        var encounter = Guid.NewGuid();
        var grant = Grant(encounter, Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), "00");
        // The delivery is made for this test process's id, and NeedsOffer stays true until a
        // client takes the grant.
        var delivery = new LocalFieldDelivery(Environment.ProcessId, CancellationToken.None);
        delivery.Offer(grant);
        var client = FieldLocal.FromEnvironment()!;
        using (var forged = new NamedPipeClientStream(".", client.PipeName, PipeDirection.InOut))
        {
            forged.Connect(20_000);
            // A client that does not prove the key writes 64 bytes, and the pipe is closed without
            // a reply, as Read returning 0 shows.
            forged.Write(new byte[64]);
            Assert.Equal(0, forged.Read(new byte[4]));
        }
        // The grant must still be on offer after the failed client.
        Assert.True(delivery.NeedsOffer(encounter));
        byte[] Receive()
        {
            // Retries on timeouts and I/O errors for up to ten attempts, and the tenth attempt's
            // exception passes through. An InvalidDataException is never caught here.
            for (var attempt = 1; ; attempt++)
                try { return client.Receive(CancellationToken.None); }
                catch (Exception e) when (e is TimeoutException or IOException && attempt < 10) { }
        }
        // The received bytes must be exactly the grant's JSON text.
        Assert.Equal(grant.GetRawText(), System.Text.Encoding.UTF8.GetString(Receive()));
        // Taking the grant ends its offer within two seconds.
        SpinWait.SpinUntil(() => !delivery.NeedsOffer(encounter), 2000);
        Assert.False(delivery.NeedsOffer(encounter));
        delivery.Dispose();

        // With a new key the delivery is gone, and an impostor serves the client's pipe name. It
        // reads the client's 64 bytes and replies without using the key, and Receive must throw
        // InvalidDataException.
        Environment.SetEnvironmentVariable("WRP_NATIVE_FIELD_CHANNEL", Key());
        client = FieldLocal.FromEnvironment()!;
        using var impostor = new NamedPipeServerStream(client.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(() =>
        {
            impostor.WaitForConnection();
            impostor.ReadExactly(new byte[64]);
            impostor.Write([0, 0, 0, 2, (byte)'{', (byte)'}', .. new byte[32]]);
        });
        Assert.Throws<InvalidDataException>(() => Receive());
        serving.Wait();
    }

    [Fact]
    public void TheGameJoinsOnlyItsOwnGrantWithTheFingerprintOfItsContent()
    {
        var key = Key();
        Environment.SetEnvironmentVariable("WRP_NATIVE_FIELD_CHANNEL", key);
        var steam = Directory.CreateTempSubdirectory("wrp-steam-").FullName;
        using var handoff = new HandoffFolder(scene: false);
        using var game = new GameRunner(handoff.Path, host: true, steam: steam, fieldChannel: key);
        game.Send("begin");
        // The game writes scene.json after begin; its cycle tags every view and ready file written
        // below.
        var cycle = handoff.WaitFor("scene.json", _ => true).GetProperty("cycle").GetString();
        string actor = "00000000-0000-0000-0000-000000000013", party = "a1f0c0de-0000-4000-8000-000000000013";
        var fingerprint = File.ReadAllText(Path.Combine(Repo.Root, "004_tools", "rot-field-contract.sha256")).Trim();
        var revision = 0;
        // Each view raises revision, so the game sees it as newer. Each also sets the party's own
        // encounter to the given one in the active phase.
        void View(Guid encounter) => handoff.Write("view.json", new
        {
            cycle, streamEpoch = "e1", revision = ++revision, bindingMode = "account", self = party, heroId = actor, townKey = "town_B2",
            currentSettlementId = (string?)null, gold = 100, itemStacks = Array.Empty<object>(), ownTroops = Array.Empty<object>(),
            recruitOffers = Array.Empty<object>(), dedicatedFieldAvailable = true,
            parties = new[] { new { id = party, actorId = actor, x = 2600, y = 540 } },
            ownEncounter = new { encounterId = encounter, attackerActorId = actor, defenderActorId = Guid.NewGuid(), attackerPartyId = party,
                defenderPartyId = Guid.NewGuid(), phase = "active", winnerPartyId = (Guid?)null }
        });
        // ready.json uses the same streamEpoch, e1, as the views.
        handoff.Write("ready.json", new { cycle, streamEpoch = "e1" });
        var first = Guid.NewGuid();
        View(first);
        using var delivery = new LocalFieldDelivery(Environment.ProcessId, CancellationToken.None);
        // Offers a grant and waits until the game has taken it, so the next view is written only
        // after that.
        void Offer(JsonElement grant, Guid encounter)
        {
            delivery.Offer(grant);
            game.Until(() => !delivery.NeedsOffer(encounter));
        }
        // The first grant names an actor other than the view's.
        Offer(Grant(first, Guid.NewGuid().ToString(), party, fingerprint), first);
        var second = Guid.NewGuid();
        View(second);
        // The second grant has the right actor but a fingerprint other than the content's. The
        // game must report that the battle could not open, and after both grants the window must
        // show no MissionState.
        Offer(Grant(second, actor, party, new string('0', 64)), second);
        game.Expect("[message] Не удалось открыть сражение. Отряд остаётся в мире.");
        Assert.DoesNotContain("MissionState", game.Window);
        var third = Guid.NewGuid();
        View(third);
        // Only the third grant, with the view's actor and the content's fingerprint, opens the
        // mission.
        Offer(Grant(third, actor, party, fingerprint), third);
        game.Expect("[state] TaleWorlds.MountAndBlade.MissionState");
        Directory.Delete(steam, true);

    }
}
