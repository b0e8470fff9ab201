using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace Zalvono.LabMap;

/// <summary>
/// A town's special trader (view.json specialOffer: townId, npcId, locationId, name, met,
/// troopId, unitPrice, quantities): the settlement menu leads to the trader's hall or tavern,
/// where the player first meets the trader and recruits on a later visit.
/// </summary>
internal sealed class NativeSpecialRecruiters : IDisposable
{
    private JObject offer;
    private bool asked;
    private string ordered;
    private Action<string, JObject> order;
    private Func<bool> available;

    internal bool InMission { get; private set; }

    internal void Register(CampaignGameStarter starter, string menu, Func<bool> available, Action<string, JObject> order)
    {
        this.available = available;
        this.order = order;
        starter.AddGameMenuOption(menu, "wrp_special_recruiter", "Торговец", args =>
        {
            if (offer == null) return false;
            args.IsEnabled = available();
            args.Text = new TextObject("Торговец: " + (string)offer["name"]);
            return true;
        }, _ => Enter());
    }

    private void Enter()
    {
        if (offer == null || InMission || !available()) return;
        InMission = true;
        asked = false;
        MissionState.OpenNew("wrp_special_recruiter", new MissionInitializerRecord((string)offer["locationId"]), _ => []);
    }

    internal void Observe(JObject packet)
    {
        offer = packet["specialOffer"] as JObject;
        asked = false;
    }

    /// <summary>In the trader's location: asks to meet, or which number of troops to recruit, again after each view
    /// and after a recruitment's result; after the meeting's result the player leaves, to recruit on a later visit.</summary>
    internal void Tick()
    {
        if (!InMission || InformationManager.IsAnyInquiryActive() || !available()) return;
        if (ordered != null)
        {
            asked = ordered == "meetSpecialRecruiter";
            ordered = null;
            if (asked) Leave();
        }
        if (asked) return;
        asked = true;
        if (offer == null)
        {
            Leave();
            return;
        }
        var place = new JObject { ["townId"] = offer["townId"], ["npcId"] = offer["npcId"], ["locationId"] = offer["locationId"] };
        if ((bool?)offer["met"] != true)
        {
            InformationManager.ShowInquiry(new InquiryData((string)offer["name"], "Познакомиться с торговцем?", true, true,
                "Познакомиться", "Уйти", () => Order("meetSpecialRecruiter", place), Leave));
            return;
        }
        var troop = TaleWorlds.ObjectSystem.MBObjectManager.Instance.GetObject<CharacterObject>((string)offer["troopId"]);
        var choices = ((JArray)offer["quantities"]).Values<int>().Select(n => new InquiryElement(n,
            string.Format("{0} × {1} — {2} золота", troop?.Name?.ToString() ?? (string)offer["troopId"], n, (long)n * (int)offer["unitPrice"]), null)).ToList();
        MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData((string)offer["name"], "Сколько бойцов нанять?",
            choices, true, 1, 1, "Нанять", "Уйти", selection =>
            {
                if (selection.Count != 1) { Leave(); return; }
                place["troopId"] = offer["troopId"];
                place["quantity"] = (int)selection[0].Identifier;
                place["acceptedUnitPrice"] = offer["unitPrice"];
                Order("recruitSpecialTroop", place);
            }, _ => Leave()), false, false);
    }

    private void Order(string op, JObject place)
    {
        ordered = op;
        order(op, place);
    }

    private void Leave()
    {
        if (InMission) Mission.Current?.EndMission();
    }

    /// <summary>Back on the campaign map the trader's location is closed.</summary>
    internal void ReturnToMap()
    {
        InMission = false;
        asked = false;
        ordered = null;
    }

    public void Dispose()
    {
        Leave();
        InMission = false;
    }
}
