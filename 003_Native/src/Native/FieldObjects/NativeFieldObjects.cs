/*
 * Loads four embedded field resources, checks them against a caller-supplied fingerprint, builds a
 * FieldObjectTable from them and, while that table is active, redirects three game calls through
 * it with Harmony prefixes: reading and writing object references in network packets, and looking
 * up a character's multiplayer class. Each prefix reads the shared active field and falls back to
 * the original method when it is null or has no answer. Close, or an Open that throws, clears that
 * field, so the installed patches become pass-through.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using HarmonyLib;
using Zalvono.FieldContent;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using static TaleWorlds.MountAndBlade.MultiplayerClassDivisions;
using TaleWorlds.ObjectSystem;
using TaleWorlds.MountAndBlade.Network.Messages;

namespace Zalvono.LabMap;

internal static class NativeFieldObjects
{
    /// <summary>
    /// Serializes patch installation and table publication, so two concurrent Open calls cannot
    /// both install the patches.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Table consulted by every prefix; null makes all three defer to the original game methods. It
    /// is accessed through Volatile, so a prefix sees either null or a fully built table.
    /// </summary>
    private static FieldObjectTable active;
    /// <summary>
    /// Harmony patches are process-wide, so they are applied at most once and are not removed by
    /// Close.
    /// </summary>
    private static bool patched;
    internal static void Open(string fingerprint)
    {
        // Clearing first means a null fingerprint or any exception below leaves no table active,
        // rather than the previous one.
        Close();
        if (fingerprint is null)
        {
            return;
        }
        var assembly = typeof(NativeFieldObjects).Assembly;
        using var sha = SHA256.Create();
        // Hex SHA-256 with separators removed and lowercased, giving 64 characters per hash.
        string Hash(byte[] bytes) => System.BitConverter.ToString(sha.ComputeHash(bytes))
            .Replace("-", "").ToLowerInvariant();
        var names = new[] { "campaign.xml", "multiplayer.xml", "classes.xml", "assets.json" };
        // Each resource is read fully into memory; a missing one throws before any check is made.
        var files = names.ToDictionary(n => n, name =>
        {
            using var stream = assembly.GetManifestResourceStream("rot-field-" + name)
                ?? throw new System.IO.InvalidDataException("Пакет клиента не содержит участников приватной миссии.");
            using var memory = new System.IO.MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        });
        // The manifest is the prefix line followed by one hash per resource in the fixed order of
        // names, each ending in a newline, so five lines in all; reordering names or changing any
        // resource byte changes the result.
        var manifest = "wrp-field-content-v1\n" + string.Join("\n", names.Select(n => Hash(files[n]))) + "\n";
        // Ordinal comparison is case-sensitive, so a fingerprint in uppercase hex fails.
        if (!string.Equals(Hash(Encoding.ASCII.GetBytes(manifest)), fingerprint, System.StringComparison.Ordinal))
        {
            throw new System.IO.InvalidDataException("Состав бойцов приватной миссии отличается от пакета клиента.");
        }
        XElement Xml(string name) => XElement.Parse(Encoding.UTF8.GetString(files[name]));
        var multiplayer = Xml("multiplayer.xml");
        var content = new FieldObjectTable(Xml("campaign.xml"), multiplayer, CharacterObject.Find);
        var document = new XmlDocument { XmlResolver = null };
        document.LoadXml(Encoding.UTF8.GetString(files["classes.xml"]));
        // Each child element describes one class. The game deserializes it, and it must name the
        // troop from its troop attribute as both troop and hero, with health equal to that troop's
        // hit points, or Open fails.
        foreach (XmlElement node in document.DocumentElement!.ChildNodes.OfType<XmlElement>())
        {
            var soldier = CharacterObject.Find(node.GetAttribute("troop"));
            var @class = new MPHeroClass();
            @class.Deserialize(MBObjectManager.Instance, node);
            if (@class.TroopCharacter != soldier || @class.HeroCharacter != soldier ||
                @class.Health != soldier.HitPoints)
            {
                throw new System.IO.InvalidDataException("Неверное соответствие класса приватной миссии.");
            }
            // Single throws unless exactly one multiplayer row has the troop's id. That row's
            // classGuid attribute is passed to AddClass as an unsigned integer.
            var row = multiplayer.Elements().Single(x => (string)x.Attribute("id") ==
                soldier.StringId);
            content.AddClass(soldier, (uint)row.Attribute("classGuid"), @class);
        }
        lock (gate)
        {
            if (!patched)
            {
                var harmony = new Harmony("zalvono.v2.private-field-objects");
                try
                {
                    foreach (var target in new[] {
                        (Name: nameof(GameNetworkMessage.ReadObjectReferenceFromPacket), Patch: nameof(Read)),
                        (Name: nameof(GameNetworkMessage.WriteObjectReferenceToPacket), Patch: nameof(Write))
                    })
                    {
                        harmony.Patch(AccessTools.Method(typeof(GameNetworkMessage), target.Name), new HarmonyMethod(
                            typeof(NativeFieldObjects), target.Patch));
                    }
                    harmony.Patch(AccessTools.Method(typeof(MultiplayerClassDivisions),
                        nameof(MultiplayerClassDivisions.GetMPHeroClassForCharacter)),
                        new HarmonyMethod(typeof(NativeFieldObjects), nameof(ClassFor)));
                    patched = true;
                }
                catch
                {
                    // Removes whatever was patched under this id before the failure; patched stays
                    // false, so a later Open tries again.
                    harmony.UnpatchAll(harmony.Id);
                    throw;
                }
            }
            // Publishing after patching, inside the lock, means a table only becomes visible once
            // every patch is installed.
            System.Threading.Volatile.Write(ref active, content);
        }
    }
    internal static void Close() => System.Threading.Volatile.Write(ref active, null);
    /// <summary>
    /// Harmony prefix: parameters are bound by name to the patched method's, and returning false
    /// skips the original, with __result as its return value.
    /// </summary>
    private static bool ClassFor(BasicCharacterObject character,
        ref MPHeroClass __result)
    {
        if (character is not null &&
            System.Threading.Volatile.Read(ref active)?.ClassFor(character) is MPHeroClass @class)
        {
            __result = @class;
            return false;
        }
        return true;
    }
    private static bool Read(MBObjectManager objectManager, CompressionInfo.UnsignedInteger compressionInfo,
        ref bool bufferReadValid, ref MBObjectBase __result)
    {
        var content = System.Threading.Volatile.Read(ref active);
        if (content is null)
        {
            return true;
        }
        // While a table is active, every reference is read as one unsigned integer. Zero or a
        // failed read gives null, so the sending side must write references the same way.
        var identity = GameNetworkMessage.ReadUintFromPacket(compressionInfo, ref bufferReadValid);
        __result = bufferReadValid && identity != 0
            ? content.Decode(identity, objectManager)
            : null;
        return false;
    }
    private static bool Write(MBObjectBase value, CompressionInfo.UnsignedInteger compressionInfo)
    {
        var content = System.Threading.Volatile.Read(ref active);
        // Null values and objects the table cannot encode go through the original writer; only
        // objects known to the table use the integer form.
        if (content is null || value is null || !content.TryEncode(value, out var identity))
        {
            return true;
        }
        GameNetworkMessage.WriteUintToPacket(identity, compressionInfo);
        return false;
    }
}
