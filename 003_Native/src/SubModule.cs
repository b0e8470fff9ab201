using System;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;

namespace Zalvono.LabMap;

/// <summary>
/// The module's entry: the campaign session for the handoff folder named by WRP_HANDOFF_FOLDER
/// (the folder the bridge uses too), and the map lab screen when the folder holds "lab-screen".
/// </summary>
public sealed class SubModule : MBSubModuleBase
{
    private string folder;
    private NativeCampaignSession session;

    protected override void OnSubModuleLoad()
    {
        base.OnSubModuleLoad();
        folder = Environment.GetEnvironmentVariable("WRP_HANDOFF_FOLDER");
        if (string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder) || !Directory.Exists(folder)) return;
        session = new NativeCampaignSession(folder);
        session.Install(true);
    }

    protected override void OnBeforeInitialModuleScreenSetAsRoot()
    {
        base.OnBeforeInitialModuleScreenSetAsRoot();
        if (session != null && File.Exists(Path.Combine(folder, "lab-screen")))
            ScreenManager.PushScreen(new LabScreen(folder));
    }

    protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
    {
        base.OnGameStart(game, gameStarterObject);
        if (gameStarterObject is CampaignGameStarter starter) session?.RegisterSettlementMenu(starter);
    }

    protected override void OnApplicationTick(float dt)
    {
        base.OnApplicationTick(dt);
        session?.Tick(dt);
    }

    protected override void OnSubModuleUnloaded()
    {
        session?.Dispose();
        base.OnSubModuleUnloaded();
    }
}
