/*
 * Moves a non-player mobile party to the given map coordinates, on land or at sea, and makes it
 * visible. It returns false, changing nothing, for null, the owner, the main party, inactive
 * parties, and parties sent to sea without ships.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
namespace Zalvono.LabMap
{
    internal static class NativeNpcPlacement
    {
        internal static bool Place(MobileParty party, MobileParty owner, float x, float y, bool atSea)
        {
            if (party == null || party == owner || party == MobileParty.MainParty || !party.IsActive) return false;
            if (atSea && party.Party.Ships.Count == 0) return false;
            var target = new CampaignVec2(new Vec2(x, y), !atSea);
            // The party is detached from any settlement before being moved.
            if (party.CurrentSettlement != null) party.CurrentSettlement = null;
            if (atSea && !party.IsCurrentlyAtSea) party.SetSailAtPosition(target);
            else if (!atSea && party.IsCurrentlyAtSea) party.IsCurrentlyAtSea = false;
            // Position is reassigned only when the coordinates or the land/sea state differ from
            // the target.
            if (party.Position.X != x || party.Position.Y != y || party.Position.IsOnLand == atSea) party.Position = target;
            if (!party.IsVisible) party.IsVisible = true;
            return true;
        }
    }
}
