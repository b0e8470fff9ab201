using System.Reflection;
using System.Runtime.Loader;

namespace Zalvono.Tests.Mod;

/// <summary>The runner with the mod in-process, in a load context of its own (the engine's statics are its
/// own): the test ticks its frames, types into it, and can do what the mod's Begin does once the seed digest
/// matched. The handoff folder setting is process-wide, so these tests share one collection.</summary>
sealed class IsolatedGame : IDisposable
{
    sealed class Context(string engine, string mod) : AssemblyLoadContext
    {
        protected override Assembly? Load(AssemblyName name) => name.Name switch
        {
            "TaleWorlds.StandIn" => LoadFromAssemblyPath(Path.Combine(engine, "TaleWorlds.StandIn.dll")),
            "Zalvono.LabMap" => LoadFromAssemblyPath(Path.Combine(mod, "Zalvono.LabMap.dll")),
            _ => null
        };
    }

    static readonly string Engine = Path.GetDirectoryName(StandInServer.Program("stubs/Bannerlord", "TaleWorlds.StandIn"))!;
    static readonly string Module = Path.Combine(Repo.Root, "003_Native", "bin", Repo.Configuration, "net10.0");
    readonly Type runner;
    public StringWriter Window { get; } = new();

    public IsolatedGame(string handoff)
    {
        Environment.SetEnvironmentVariable("WRP_HANDOFF_FOLDER", handoff);
        runner = new Context(Engine, Module).LoadFromAssemblyName(new("TaleWorlds.StandIn")).GetType("TaleWorlds.StandIn.Runner")!;
        Invoke("Start", Module, Window);
    }

    object? Invoke(string name, params object[] args) => runner.GetMethod(name)!.Invoke(null, args);

    public void Execute(string command) => Invoke("Execute", command);

    /// <summary>Ticks frames (as the runner does, 20 ms apart) until the condition holds.</summary>
    public void FrameUntil(Func<bool> done, int timeoutMs = 20_000)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException(Window.ToString());
            Invoke("Frame", 0.02f);
            Thread.Sleep(20);
        }
    }

    /// <summary>What Begin does once the digest of day-one.sav matched: the session is selected and the
    /// campaign is loaded through the Coop mod's GameStateInterface (here the stand-in's campaign save).</summary>
    public void BeginBehindTheSeedCheck()
    {
        var engine = runner.Assembly;
        var module = engine.GetType("TaleWorlds.MountAndBlade.Module")!.GetProperty("CurrentModule")!.GetValue(null)!;
        var sub = ((System.Collections.IList)module.GetType().GetProperty("SubModules")!.GetValue(module)!)[0]!;
        var session = sub.GetType().GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sub)!;
        session.GetType().GetField("selected", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(session, true);
        engine.GetType("GameInterface.Services.GameState.Interfaces.GameStateInterface")!.GetMethod("LoadTransferredSave")!
            .Invoke(null, [File.ReadAllBytes(Path.Combine(Engine, "campaign.json"))]);
    }

    public void Dispose() => Invoke("Stop");
}
