using System.Diagnostics;
using System.Text.Json;

namespace Zalvono.Tests;

/// <summary>The stand-in world server started as its own process, as the README starts it.</summary>
sealed class StandInServer : IDisposable
{
    public const string FixtureTicket = "fixture-a";
    readonly Process process;
    public string Profile { get; }
    /// <summary>
    /// This parses Profile again on every read.
    /// </summary>
    public JsonElement ProfileJson => JsonDocument.Parse(Profile).RootElement;

    public StandInServer(string? steam = null, params string[] options)
    {
        // Standard input is redirected so that Drop and CloseFields can type commands into the
        // server.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        if (steam is not null) start.Environment["STEAMWORKS_STANDIN_FOLDER"] = steam;
        // The ticket argument binds FixtureTicket to the actor id that the join test expects back
        // as Worlds.First.
        foreach (var arg in (string[])[Program("stubs/WorldServer", "WorldServer"), "0", "--ticket", FixtureTicket + "=00000000-0000-0000-0000-000000000011", .. options])
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        // The server's first stdout line is its profile, including the port. Reading it here
        // blocks until that line is written, so callers have the port before connecting.
        Profile = process.StandardOutput.ReadLine()!;
    }

    /// <summary>One request and its reply in the world port's frames (4-byte big-endian length + UTF-8 JSON).</summary>
    public static JsonElement Call(Stream stream, object request)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request);
        var header = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, bytes.Length);
        stream.Write(header);
        stream.Write(bytes);
        // The header buffer is reused to read the reply's length prefix. ReadExactly throws if the
        // stream ends before the buffer is full.
        stream.ReadExactly(header);
        var payload = new byte[System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header)];
        stream.ReadExactly(payload);
        // Clone keeps the element usable on its own, independent of the parsed document.
        return JsonDocument.Parse(payload).RootElement.Clone();
    }

    /// <summary>Closes every connection, as a server that lost them.</summary>
    public void Drop() => process.StandardInput.WriteLine("drop");

    /// <summary>Closes every open dedicated field.</summary>
    public void CloseFields() => process.StandardInput.WriteLine("close");

    /// <summary>
    /// This is the built assembly under the repo's bin folder for the current configuration, on
    /// net10.0.
    /// </summary>
    public static string Program(string folder, string name) =>
        Path.Combine(Repo.Root, folder, "bin", Repo.Configuration, "net10.0", name + ".dll");

    /// <summary>
    /// Kill ends the server even in the middle of a request.
    /// </summary>
    public void Dispose() { process.Kill(); process.Dispose(); }
}

/// <summary>A handoff folder as the game leaves it for the bridge: scene.json with the game's cycle
/// and the entity catalog import.json; the test plays the renderer through its files.</summary>
sealed class HandoffFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own temp folder, which Dispose deletes recursively.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("wrp-handoff-").FullName;
    /// <summary>
    /// "N" formats the cycle as 32 hex digits with no hyphens. It is fresh for every folder.
    /// </summary>
    public string Cycle { get; } = Guid.NewGuid().ToString("N");

    /// <summary>scene: false leaves scene.json to the game (the lab screen or the campaign map).</summary>
    public HandoffFolder(bool scene = true)
    {
        Write("import.json", new
        {
            entities = new object[]
            {
                new { kind = "settlement", id = "winterfell", nativeId = "town_B2", fields = new { x = 212.5, y = 318.0 } },
                new { kind = "party", id = "party-a", nativeId = "lord_party_a" },
                new { kind = "party", id = "party-b", nativeId = "lord_party_b" },
                new { kind = "hero", id = "hero-a", nativeId = "lord_a" }
            }
        });
        // scene.json is written last, so when it appears, import.json is already in place.
        if (scene) Write("scene.json", new { cycle = Cycle });
    }

    public void Write(string name, object value)
    {
        var file = System.IO.Path.Combine(Path, name);
        // The content is written to a side file and then moved over the target, so a reader never
        // sees a half-written file.
        File.WriteAllText(file + ".test.tmp", JsonSerializer.Serialize(value));
        File.Move(file + ".test.tmp", file, true);
    }

    public bool Exists(string name) => File.Exists(System.IO.Path.Combine(Path, name));

    public JsonElement WaitFor(string name, Func<JsonElement, bool> match, int timeoutMs = 20_000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                // The file may be mid-write or just replaced. IO and JSON errors are swallowed and
                // the read is retried on the next turn.
                if (Exists(name) && JsonDocument.Parse(File.ReadAllText(System.IO.Path.Combine(Path, name))).RootElement is var value && match(value))
                    return value.Clone();
            }
            catch (Exception exception) when (exception is IOException or JsonException) { }
            Thread.Sleep(20);
        }
        // The message is the file name that never matched.
        throw new TimeoutException(name);
    }

    /// <summary>Starts the bridge as the launcher does: order on stdin (or an order file), settings in the environment.</summary>
    public Process StartBridge(StandInServer server, bool selftest = false, string? orderFile = null, string order = """{"targetId":"party-a"}""",
        string? fieldChannel = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(StandInServer.Program("004_tools", "Zalvono.Bridge"));
        // "--wait-order" with "_" and the file path makes the bridge take its order from that file
        // instead of stdin.
        if (orderFile is not null) foreach (var arg in new[] { "--wait-order", "_", orderFile }) start.ArgumentList.Add(arg);
        start.Environment["WRP_HANDOFF_FOLDER"] = Path;
        // The server's profile line is passed through verbatim as the bridge's peer-server
        // setting.
        start.Environment["WRP_PEER_SERVER"] = server.Profile;
        start.Environment["WRP_PEER_TOKEN"] = StandInServer.FixtureTicket;
        start.Environment["WRP_SELFTEST"] = selftest ? "true" : "false";
        if (fieldChannel is not null) start.Environment["WRP_NATIVE_FIELD_CHANNEL"] = fieldChannel;
        var bridge = Process.Start(start)!;
        if (orderFile is null) bridge.StandardInput.Write(order);
        // Stdin is closed in both cases, so the bridge sees end of input after the order, or at
        // once.
        bridge.StandardInput.Close();
        return bridge;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>The Bannerlord stand-in's runner with the mod, started as the README starts it, or (host) the tests'
/// GameHost, the same runner with a "begin" of the tests' own behind the seed check. The test reads its window
/// (stdout) and types into it (stdin).</summary>
sealed class GameRunner : IDisposable
{
    readonly Process process;
    readonly List<string> lines = [];
    /// <summary>
    /// This is the index of the first line shown after the last Send. WaitFor looks only from here.
    /// </summary>
    int mark;

    public GameRunner(string handoff, bool host = false, string? steam = null, string? fieldChannel = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(host ? StandInServer.Program("tests/GameHost", "GameHost") : StandInServer.Program("stubs/Bannerlord", "TaleWorlds.StandIn"));
        start.ArgumentList.Add(Path.Combine(Repo.Root, "003_Native", "bin", Repo.Configuration, "net10.0"));
        start.Environment["WRP_HANDOFF_FOLDER"] = handoff;
        if (steam is not null) start.Environment["STEAMWORKS_STANDIN_FOLDER"] = steam;
        if (fieldChannel is not null) start.Environment["WRP_NATIVE_FIELD_CHANNEL"] = fieldChannel;
        process = Process.Start(start)!;
        // Lines arrive on another thread, hence the lock. A null Data marks end of output and is
        // skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) lock (lines) lines.Add(line); };
        process.BeginOutputReadLine();
    }

    public int ProcessId => process.Id;

    /// <summary>Types a command; later expectations look at the lines shown after it.</summary>
    public void Send(string command)
    {
        // The mark is taken before the command is written, so no line the command produces can be
        // missed.
        lock (lines) mark = lines.Count;
        process.StandardInput.WriteLine(command);
    }

    public string WaitFor(Func<string, bool> match, int timeoutMs = 20_000)
    {
        string? found = null;
        Until(() => { lock (lines) return (found = lines.Skip(mark).FirstOrDefault(match)) is not null; }, timeoutMs);
        return found!;
    }

    /// <summary>Waits for a line since the last command that is the text ("[...") or contains it.</summary>
    public string Expect(string text) => WaitFor(l => text.StartsWith('[') ? l.TrimEnd() == text : l.Contains(text));

    public string Do(string command, string expected)
    {
        Send(command);
        return Expect(expected);
    }

    /// <summary>Waits until the menu shown last offers an enabled option starting so, chooses it, then waits for
    /// the expected text.</summary>
    public string Choose(string option, string expected)
    {
        string? chosen = null;
        // This scans back from the newest line to the latest "[menu]" header, so only the last
        // menu counts. It matches option text after "] " and skips options ending in the disabled
        // marker.
        Until(() => (chosen = Lines.Reverse().TakeWhile(l => !l.StartsWith("[menu]")).FirstOrDefault(l => l.StartsWith("[option ") &&
            l[(l.IndexOf(']') + 2)..].StartsWith(option, StringComparison.Ordinal) && !l.EndsWith("(недоступно)"))) is not null);
        // Skipping "[option " (8 characters) up to the "]" leaves the option's key for "choose".
        return Do("choose " + chosen![8..chosen.IndexOf(']')], expected);
    }

    public void Until(Func<bool> done, int timeoutMs = 20_000)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // The timeout carries the whole window so a failure shows what the game printed.
            if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException(Window);
            Thread.Sleep(20);
        }
    }

    public string[] Lines { get { lock (lines) return [.. lines]; } }
    public string Window => string.Join("\n", Lines);

    public void Dispose()
    {
        // The runner is asked to quit first, and killed only if it is still running after 10
        // seconds.
        if (!process.HasExited) { process.StandardInput.WriteLine("quit"); process.StandardInput.Close(); if (!process.WaitForExit(10_000)) process.Kill(); }
        process.Dispose();
    }
}
