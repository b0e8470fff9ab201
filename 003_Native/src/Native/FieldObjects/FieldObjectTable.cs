/*
 * Maps campaign characters to the nonzero uint class ids that multiplayer rows of the same id
 * carry, in both directions, and attaches a multiplayer hero class to each confirmed character.
 * The constructor fills decoded and encoded, so AddClass must come after it. Decode finds a
 * character again by StringId, and TryEncode does the reverse lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using static TaleWorlds.MountAndBlade.MultiplayerClassDivisions;

namespace Zalvono.FieldContent;

/// <summary>
/// The private field's object references: each character of the field content travels as the
/// class id of its multiplayer row, and plays with the class made for it.
/// </summary>
internal sealed class FieldObjectTable
{
    private readonly Dictionary<uint, CharacterObject> decoded = [];
    private readonly Dictionary<MBObjectBase, uint> encoded = [];
    private readonly Dictionary<BasicCharacterObject, MPHeroClass> classes = [];

    internal FieldObjectTable(XElement campaign, XElement multiplayer, Func<string, CharacterObject> find)
    {
        // Ids compare ordinally. A duplicate multiplayer id makes ToDictionary throw, and so does
        // a row without classGuid, because a null attribute cannot be cast to uint.
        var guids = multiplayer.Elements().ToDictionary(x => (string)x.Attribute("id"), x => (uint)x.Attribute("classGuid"), StringComparer.Ordinal);
        foreach (var row in campaign.Elements())
        {
            var id = (string)row.Attribute("id");
            var character = find(id) ?? throw new InvalidDataException("Unknown field character " + id);
            // A second campaign row with the same id finds its guid already in decoded, so TryAdd
            // fails and the data is rejected.
            if (!guids.TryGetValue(id, out var guid) || guid == 0 || !decoded.TryAdd(guid, character))
            {
                throw new InvalidDataException("Invalid field class id for " + id);
            }
            encoded[character] = guid;
        }
    }

    internal void AddClass(CharacterObject soldier, uint classGuid, MPHeroClass @class)
    {
        if (!decoded.TryGetValue(classGuid, out var character) || character != soldier)
        {
            throw new InvalidDataException("Field class for an unknown character");
        }
        classes[soldier] = @class;
    }

    internal MPHeroClass ClassFor(BasicCharacterObject character) => classes.GetValueOrDefault(character);

    /// <summary>
    /// Returns the passed manager's own character by StringId, which is null when that manager
    /// lacks it. An unknown id also gives null.
    /// </summary>
    internal MBObjectBase Decode(uint identity, MBObjectManager objectManager) =>
        decoded.TryGetValue(identity, out var character) ? objectManager.GetObject<CharacterObject>(character.StringId) : null;

    internal bool TryEncode(MBObjectBase value, out uint identity) => encoded.TryGetValue(value, out identity);
}
