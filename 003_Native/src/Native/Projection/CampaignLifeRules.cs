using System;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;

namespace Zalvono.LabMap;

/// <summary>
/// While the world's difficulty disables birth and death, heroes of this campaign neither die
/// of old age nor are born; the rules are removed on dispose.
/// </summary>
internal sealed class CampaignLifeRules : IDisposable
{
    private static Campaign held;
    private readonly Harmony harmony = new("zalvono.v2.life-rules." + Guid.NewGuid().ToString("N"));

    internal CampaignLifeRules(Campaign campaign)
    {
        held = campaign;
        var hold = new HarmonyMethod(typeof(CampaignLifeRules), nameof(Hold));
        harmony.Patch(AccessTools.Method(typeof(KillCharacterAction), nameof(KillCharacterAction.ApplyByOldAge)), hold);
        harmony.Patch(AccessTools.Method(typeof(HeroCreator), nameof(HeroCreator.DeliverOffSpring)), hold);
    }

    private static bool Hold() => held == null || held != Campaign.Current;

    public void Dispose()
    {
        held = null;
        harmony.UnpatchAll(harmony.Id);
    }
}
