using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem.Party;

namespace Zalvono.LabMap;

/// <summary>
/// Places the native NPC parties of npc-view.json where the world server says and hides those
/// that left the view. A row names its party by the native StringId.
/// </summary>
internal sealed class NativeNpcProjection : IDisposable
{
    private readonly Dictionary<MobileParty, string> placed = [];
    private readonly HashSet<MobileParty> bandits = [];
    private int registry = -1;

    /// <summary>Rows whose party is not in the campaign.</summary>
    internal int Unresolved { get; private set; }

    /// <summary>True when unresolved rows may resolve because the campaign's parties changed.</summary>
    internal bool RegistryChanged => Unresolved > 0 && MobileParty.All.Count != registry;

    internal void Apply(JArray rows, MobileParty owner)
    {
        var parties = MobileParty.All.ToDictionary(p => p.StringId, StringComparer.Ordinal);
        var present = new Dictionary<MobileParty, string>();
        var unresolved = 0;
        bandits.Clear();
        foreach (var row in rows.OfType<JObject>())
        {
            var key = (string)row["key"] ?? throw new InvalidDataException("NPC row without key");
            if (!parties.TryGetValue(key, out var party) ||
                !NativeNpcPlacement.Place(party, owner, (int)row["x100"] / 100f, (int)row["y100"] / 100f, (bool)row["atSea"]))
            {
                unresolved++;
                continue;
            }
            present[party] = key;
            if ((string)row["kind"] == "bandit")
            {
                bandits.Add(party);
            }
        }
        foreach (var left in placed.Keys.Where(p => !present.ContainsKey(p)))
        {
            left.IsVisible = false;
        }
        placed.Clear();
        foreach (var (party, key) in present)
        {
            placed[party] = key;
        }
        Unresolved = unresolved;
        registry = MobileParty.All.Count;
    }

    internal bool TryBandit(MobileParty party, out string nativeKey)
    {
        nativeKey = bandits.Contains(party) ? placed[party] : null;
        return nativeKey != null;
    }

    public void Dispose()
    {
        placed.Clear();
        bandits.Clear();
        Unresolved = 0;
    }
}
