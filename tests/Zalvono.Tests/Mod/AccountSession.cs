using System.Diagnostics;
using System.Text.Json;

namespace Zalvono.Tests.Mod;

/// <summary>An account session as the launcher starts one: Steam (the stand-in's folder) logged in as the
/// account of actor ...13, the stand-in world server, the game begun behind the seed check (the tests'
/// GameHost), and the bridge with steamAccount and the game's process id.</summary>
sealed class AccountSession : IDisposable
{
    /// <summary>
    /// SteamId is the default user. Tests sign in as the other two to get another account, or to
    /// have a second player online.
    /// </summary>
    public const string SteamId = "76561197960265741", OtherSteamId = "76561197960265742", NewSteamId = "76561197960265743";
    public string Steam { get; } = Directory.CreateTempSubdirectory("wrp-steam-").FullName;
    public StandInServer Server { get; }
    public HandoffFolder Handoff { get; } = new(scene: false);
    public GameRunner Game { get; }
    public Process Bridge { get; }

    /// <summary>Signs in as the user and waits until the game shows the expected text.</summary>
    /// <summary>fields: the world fights encounters on dedicated fields, and game and bridge share a fresh local
    /// field channel key.</summary>
    public AccountSession(string user = SteamId, string expect = "Войти: Винтерфелл — Enter.", bool fields = false,
        params string[] serverOptions)
    {
        // A fresh 32-byte key, as 64 lowercase hex characters, for each session, so no two
        // sessions share a field channel. Game and bridge are given the same value.
        var fieldChannel = fields ? Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) : null;
        // The fields option is appended after any caller options.
        if (fields) serverOptions = [.. serverOptions, "--fields", "127.0.0.1"];
        // The user file in the Steam folder decides which account signs in. A test that rewrites
        // it before a drop changes the account used on reconnect.
        System.IO.File.WriteAllText(Path.Combine(Steam, "user"), user);
        Server = new StandInServer(Steam, serverOptions);
        Game = new GameRunner(Handoff.Path, host: true, steam: Steam, fieldChannel: fieldChannel);
        Game.Send("begin");
        // The bridge starts only once the game has begun and written scene.json.
        Game.Until(() => Handoff.Exists("scene.json"));
        Bridge = Handoff.StartBridge(Server, order: $$"""{"targetId":"party-a","steamAccount":true,"parentProcessId":{{Game.ProcessId}}}""",
            fieldChannel: fieldChannel);
        // The session counts as ready only when the binding and ready.json name the same
        // streamEpoch and a view has been applied. Without the epoch match, a test could read a
        // binding from an earlier stream.
        Game.Until(() => Handoff.Exists("native-binding.json") && Handoff.Exists("ready.json") &&
            File("ready.json").TryGetProperty("streamEpoch", out var epoch) &&
            File("native-binding.json").GetProperty("streamEpoch").GetString() == epoch.GetString() && Handoff.Exists("applied.json"));
        Game.Expect(expect);
    }

    public string Window => Game.Window;
    public JsonElement File(string name) => Handoff.WaitFor(name, _ => true);

    public void Dispose()
    {
        // The game goes first. The bridge then gets 3 seconds to exit on its own before it is
        // killed, and the server and folders are removed after it.
        Game.Dispose();
        if (!Bridge.WaitForExit(3_000)) Bridge.Kill();
        Bridge.Dispose();
        Server.Dispose();
        Handoff.Dispose();
        Directory.Delete(Steam, true);
    }
}

/// <summary>Another player online in the same world: a connection that signs in with Steam (its proof delivered
/// through the Steam stand-in's folder as Steam would) and keeps a ready version 5 stream.</summary>
sealed class SteamPlayer : IDisposable
{
    readonly System.Net.Sockets.TcpClient tcp;
    readonly Stream stream;

    public SteamPlayer(StandInServer server, string steam, string steamId, bool fields = false)
    {
        var profile = server.ProfileJson;
        tcp = new System.Net.Sockets.TcpClient("127.0.0.1", profile.GetProperty("port").GetInt32());
        stream = tcp.GetStream();
        // The steps must run in this order: hello, steamBegin, proof, steamFinish, subscribe,
        // snapshotApplied.
        Call(new { op = "hello", version = 5, worldId = profile.GetProperty("worldId").GetString(), buildHash = profile.GetProperty("buildHash").GetString(), contentHash = profile.GetProperty("contentHash").GetString() });
        var challenge = Call(new { op = "steamBegin", steamId });
        // The proof is the challenge nonce, written into the server's message folder in the Steam
        // folder and named after this player's id.
        var box = Path.Combine(steam, "messages", challenge.GetProperty("serverSteamId").GetString()!, "17");
        Directory.CreateDirectory(box);
        File.WriteAllBytes(Path.Combine(box, steamId + "-test.bin"), Convert.FromBase64String(challenge.GetProperty("nonce").GetString()!));
        Call(new { op = "steamFinish" });
        // With fields, the subscription also asks for siege missions and carries the field content
        // fingerprint kept in the repository.
        var snapshot = fields
            ? Call(new { op = "subscribe", siegeMissions = true, fieldContentSha256 = File.ReadAllText(Path.Combine(Repo.Root, "004_tools", "rot-field-contract.sha256")).Trim() })
            : Call(new { op = "subscribe" });
        epoch = snapshot.GetProperty("streamEpoch").GetString();
        // readyIfCurrent, sent with the snapshot's epoch and hash, makes the stream ready. through
        // is the position Poll acknowledges from.
        through = Call(new { op = "snapshotApplied", snapshotId = snapshot.GetProperty("snapshotId").GetString(), streamEpoch = epoch, hash = snapshot.GetProperty("hash").GetString(), readyIfCurrent = true }).GetProperty("through").GetInt64();
    }

    string? epoch;
    long through;

    /// <summary>Acknowledges what the stream sent, as a player's bridge polls.</summary>
    public void Poll() => through = Call(new { op = "poll", streamEpoch = epoch, through }).GetProperty("through").GetInt64();

    public JsonElement Call(object request) => StandInServer.Call(stream, request);

    public void Dispose() => tcp.Dispose();
}
