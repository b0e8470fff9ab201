/*
 * Tests the WorkshopBridge program against temporary game and Steam folders. Refusals run the
 * built program as a separate dotnet process, with environment variables set or removed for that
 * process. Licensed runs load Steamworks and WorkshopBridge into a fresh collectible load context.
 * There the private static SteamApps.Subscribed is set to true, the entry point is invoked, and
 * each stdout line is parsed as JSON. RunLicensed sets process-wide environment variables and
 * swaps Console.Out. The "environment" collection keeps the tests in this class from running in
 * parallel with the other tests in that collection.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace Zalvono.Tests;

/// <summary>WorkshopBridge over the Steam stand-in: a game folder with a placeholder steam_api64.dll
/// and a Steam folder whose published items can be downloaded.</summary>
[Collection("environment")]
public sealed class WorkshopBridgeTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own pair of temporary folders, and
    /// Dispose deletes them.
    /// </summary>
    readonly string game = Directory.CreateTempSubdirectory("wrp-game-").FullName;
    readonly string steam = Directory.CreateTempSubdirectory("wrp-steam-").FullName;

    public WorkshopBridgeTests()
    {
        // The game folder holds steam_api64.dll under bin/Win64_Shipping_Client. The refusal test
        // points BANNERLORD_ROOT at the Steam folder, which has no such file, and expects
        // game-steam-library-missing.
        Directory.CreateDirectory(Path.Combine(game, "bin", "Win64_Shipping_Client"));
        File.WriteAllText(Path.Combine(game, "bin", "Win64_Shipping_Client", "steam_api64.dll"), "placeholder");
    }

    void Publish(ulong id)
    {
        // An item is published as a folder named by its id that holds a SubModule.xml.
        var item = Path.Combine(steam, "published", id.ToString());
        Directory.CreateDirectory(item);
        File.WriteAllText(Path.Combine(item, "SubModule.xml"), "<Module><Id value=\"ZalvonoRP\"/></Module>");
    }

    /// <summary>Runs the program's own entry point, loaded afresh with the Steam stand-in, behind the
    /// licence, which only this call grants.</summary>
    (int Code, JsonElement[] Lines) RunLicensed(params string[] args)
    {
        // These variables are set for the whole test process and are never restored.
        Environment.SetEnvironmentVariable("BANNERLORD_ROOT", game);
        Environment.SetEnvironmentVariable("STEAMWORKS_STANDIN_FOLDER", steam);
        // A collectible context loads fresh copies on each call, so the Subscribed flag and other
        // static state do not carry over into the next run.
        var context = new AssemblyLoadContext("workshop-bridge", isCollectible: true);
        Assembly Load(string name) => context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        var steamworks = Load("Steamworks");
        // This flag is what licenses a run; out-of-process runs never get it and exit with code 4.
        steamworks.GetType("Steamworks.SteamApps")!.GetField("Subscribed", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);
        var output = new StringWriter();
        var console = Console.Out;
        // Output is captured so that each line the program writes can be parsed as one JSON
        // document.
        Console.SetOut(output);
        try
        {
            // The argument array is wrapped in an outer array, so the entry point receives args as
            // its single parameter.
            var code = (int)Load("WorkshopBridge").EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToArray());
        }
        finally
        {
            // Console.Out is restored and the context is unloaded even when the program throws.
            Console.SetOut(console);
            context.Unload();
        }
    }

    [Fact]
    public void ItRefusesBadArgumentsAMissingSteamLibraryAStoppedSteamAndAnUnlicensedGame()
    {
        var exe = StandInServer.Program("002_WorkshopBridge", "WorkshopBridge");
        (int, string) Run(string root, string? steamFolder, params string[] args) => Repo.Run("dotnet", [exe, .. args], env: new Dictionary<string, string?>
            { ["BANNERLORD_ROOT"] = root, ["STEAMWORKS_STANDIN_FOLDER"] = steamFolder });
        // Published id 0 is refused as usage, with exit code 2.
        Assert.Equal((2, """{"error":"Usage: WorkshopBridge status|download publishedFileId"}"""), Trim(Run(game, steam, "status", "0")));
        // With the root pointed at the Steam folder the library is missing, and the next line
        // checks exit code 3.
        Assert.Contains("game-steam-library-missing", Trim(Run(steam, steam, "status", "42")).Item2);
        Assert.Equal(3, Run(steam, steam, "status", "42").Item1);
        // A null value removes STEAMWORKS_STANDIN_FOLDER from the child's environment, which
        // yields steam-unavailable.
        Assert.Contains("steam-unavailable", Trim(Run(game, null, "status", "42")).Item2);
        // Both folders are valid, but with no licence granted the program exits with code 4.
        Assert.Equal((4, """{"error":"wrong-app-or-license"}"""), Trim(Run(game, steam, "status", "42")));
    }

    /// <summary>
    /// Trimming removes the newline that ends the program's output.
    /// </summary>
    static (int, string) Trim((int Code, string Output) run) => (run.Code, run.Output.Trim());

    [Fact]
    public void StatusReportsAnItemInstalledOnlyWhileItsFolderHoldsASubModule()
    {
        Publish(42);
        Assert.Equal(0, RunLicensed("download", "42").Code);
        var (code, lines) = RunLicensed("status", "42");
        Assert.Equal(0, code);
        var status = Assert.Single(lines);
        Assert.True(status.GetProperty("installed").GetBoolean());
        // Deleting SubModule.xml from the reported directory is enough to turn installed to false
        // and the directory to null.
        File.Delete(Path.Combine(status.GetProperty("directory").GetString()!, "SubModule.xml"));
        status = Assert.Single(RunLicensed("status", "42").Lines);
        Assert.Equal((false, JsonValueKind.Null), (status.GetProperty("installed").GetBoolean(), status.GetProperty("directory").ValueKind));
    }

    [Fact]
    public void DownloadReportsProgressUntilTheItemIsInstalledAndThenAnswersAtOnce()
    {
        Publish(43);
        var (code, lines) = RunLicensed("download", "43");
        Assert.Equal(0, code);
        // At least one progress line comes before the final line, which reports installed.
        Assert.True(lines.Length >= 2);
        Assert.True(lines[^1].GetProperty("installed").GetBoolean());
        var again = RunLicensed("download", "43");
        Assert.Equal(0, again.Code);
        // An item that is already installed gets exactly one line.
        Assert.True(Assert.Single(again.Lines).GetProperty("installed").GetBoolean());
    }

    [Fact]
    public void AFailedDownloadExitsSixAndARefusedOneFive()
    {
        Publish(44);
        var blocked = Path.Combine(steam, "steamapps", "workshop", "content", "261550");
        Directory.CreateDirectory(blocked);
        // A file sits where the item's folder would go, so the download fails with an IO failure
        // and exit code 6.
        File.WriteAllText(Path.Combine(blocked, "44"), "not a folder");
        var (code, lines) = RunLicensed("download", "44");
        Assert.Equal(6, code);
        Assert.Equal("k_EResultIOFailure", lines[^1].GetProperty("result").GetString());
        // Id 45 was never published, so the download is rejected with exit code 5.
        var refused = RunLicensed("download", "45");
        Assert.Equal((5, "steam-download-rejected"), (refused.Code, refused.Lines[^1].GetProperty("error").GetString()));
    }

    public void Dispose()
    {
        // Recursive deletes also remove everything that the downloads wrote into the Steam folder.
        Directory.Delete(game, true);
        Directory.Delete(steam, true);
    }
}
