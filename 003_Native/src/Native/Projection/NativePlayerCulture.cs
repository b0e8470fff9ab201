using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;

namespace Zalvono.LabMap;

/// <summary>
/// The hero's permanent culture from the world server: applied to the account hero and clan
/// once chosen; until then the player is asked to choose among the allowed cultures.
/// </summary>
internal sealed class NativePlayerCulture
{
    private string[] allowed = [];
    private bool asked;

    internal void Observe(Guid actor, MobileParty owner, JToken heroCulture)
    {
        var culture = heroCulture as JObject;
        var cultureId = (string)culture?["cultureId"];
        if (cultureId != null)
        {
            NativeBinding.ApplyAccountCulture(actor, owner, cultureId);
        }
        var next = cultureId == null && culture?["allowed"] is JArray choices ? choices.Values<string>().ToArray() : [];
        if (!next.SequenceEqual(allowed))
        {
            asked = false;
        }
        allowed = next;
    }

    internal bool CanChoose(string cultureId) => cultureId != null && allowed.Contains(cultureId, StringComparer.Ordinal);

    /// <summary>Asks once for a culture while none is chosen; true while the choice is open.</summary>
    internal bool Tick(Func<bool> allowedNow, Action<string> choose)
    {
        if (allowed.Length == 0)
        {
            return false;
        }
        if (!asked && allowedNow())
        {
            asked = true;
            var choices = new List<InquiryElement>(allowed.Select(id => new InquiryElement(id,
                Game.Current.ObjectManager.GetObject<CultureObject>(id)?.Name?.ToString() ?? id, null)));
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "Культура героя", "Выберите постоянную культуру героя и его клана.", choices, false, 1, 1,
                "Выбрать", "", selection =>
                {
                    if (selection.Count == 1 && allowedNow())
                    {
                        choose((string)selection[0].Identifier);
                    }
                    else
                    {
                        asked = false;
                    }
                }, _ => asked = false), false, false);
        }
        return true;
    }
}
