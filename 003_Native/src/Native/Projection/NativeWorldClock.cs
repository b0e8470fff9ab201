using HarmonyLib;
using TaleWorlds.CampaignSystem;

namespace Zalvono.LabMap;

/// <summary>
/// The campaign calendar follows the world server's age: the local clock stays frozen and is
/// set to the server's world age, in campaign milliseconds, whenever clock.json moves it.
/// </summary>
internal sealed class NativeWorldClock
{
    private static readonly AccessTools.FieldRef<MapTimeTracker, long> Ticks =
        AccessTools.FieldRefAccess<MapTimeTracker, long>("NumTicks");
    private long projected = -1;

    internal void Project(long worldAgeMs)
    {
        if (worldAgeMs <= projected || Campaign.Current is not { } campaign)
        {
            return;
        }
        var tracker = (MapTimeTracker)AccessTools.PropertyGetter(typeof(Campaign), "MapTimeTracker").Invoke(campaign, null);
        Ticks(tracker) = CampaignTime.Milliseconds(worldAgeMs).NumTicks;
        projected = worldAgeMs;
    }
}
