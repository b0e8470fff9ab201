using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem.Naval;
using TaleWorlds.ObjectSystem;

namespace Zalvono.LabMap;

/// <summary>
/// A ship model from the world server: the ids of the upgrade pieces a hull carries, separated
/// by commas; each piece goes to its own slot.
/// </summary>
internal static class NativeShipModels
{
    private static ShipUpgradePiece[] Pieces(string model) => string.IsNullOrEmpty(model) ? [] :
        [.. model.Split(',').Select(id => MBObjectManager.Instance.GetObject<ShipUpgradePiece>(id.Trim())
            ?? throw new InvalidDataException("Unknown ship upgrade piece " + id))];

    internal static void Equip(Ship ship, string model)
    {
        foreach (var piece in Pieces(model))
        {
            ship.SetPieceAtSlot(piece.Slot, piece);
        }
    }

    internal static string Labels(string model) => string.Join(", ", Pieces(model).Select(p => p.Name.ToString()));
}
