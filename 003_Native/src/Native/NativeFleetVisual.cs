/*
 * Keeps one ship per map party and places the party at given coordinates. With no hull id the
 * party is returned to land; otherwise a ship is built, equipped, cached and the party sails at
 * the point. A cached ship whose hull or model no longer matches is detached and rebuilt.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Naval;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace Zalvono.LabMap;

/// <summary>
/// Флот в море: отряд на карте со своим <see cref="Ship"/>. Положение задаёт сервер.
/// </summary>
internal sealed class NativeFleetVisual
{
    /// <summary>
    /// The model is stored beside the ship so a model change alone forces a rebuild.
    /// </summary>
    private readonly Dictionary<MobileParty, (Ship ship, string model)> vessels = [];

    internal void Place(MobileParty party, float x, float y,
        string hullId, string model = null)
    {
        // On a miss the slot is default, so ship is null.
        vessels.TryGetValue(party, out var slot);
        var ship = slot.ship;
        // With a null hull id, any cached ship is also dropped here.
        if (ship is not null && (ship.ShipHull.StringId != hullId || slot.model != model))
        {
            ship.Owner = null;
            vessels.Remove(party);
            ship = null;
        }
        if (hullId is null)
        {
            if (party.IsCurrentlyAtSea)
            {
                party.IsCurrentlyAtSea = false;
            }
            NativeBinding.Place(party, x, y);
            return;
        }
        if (ship is null)
        {
            ship = new Ship(MBObjectManager.Instance.GetObject<ShipHull>(hullId)
                ?? throw new System.IO.InvalidDataException("Unknown native ship hull"));
            NativeShipModels.Equip(ship, model);
            ship.Owner = party.Party;
            vessels.Add(party, (ship, model));
            party.SetNavalVisualAsDirty();
            party.Party.SetVisualAsDirty();
        }
        var at = new CampaignVec2(new Vec2(x, y), false);
        if (!party.IsCurrentlyAtSea)
        {
            party.SetSailAtPosition(at);
        }
        else if (party.Position.IsOnLand || party.Position.X != x || party.Position.Y != y)
        {
            party.Position = at;
        }
        if (!party.IsVisible)
        {
            party.IsVisible = true;
        }
        if (!party.IsInspected)
        {
            party.IsInspected = true;
        }
    }
}
