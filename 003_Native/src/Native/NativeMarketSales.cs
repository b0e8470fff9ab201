/*
 * Keeps the current town's sale offers from server packets and adds three game menu options: sell
 * the selected offer, switch to another offer, and change the quantity. Observe replaces the state
 * and tries to keep the selected item and modifier across updates. The menu callbacks read that
 * state each time the menu is drawn.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
namespace Zalvono.LabMap
{
    internal sealed class NativeMarketSales
    {
        /// <summary>
        /// Bid is null when there are no offers or the index is out of range.
        /// </summary>
        JArray offers; string town, epoch; long gold; int offerIndex, quantityIndex; JObject Bid => offers != null && offerIndex < offers.Count ? offers[offerIndex] as JObject : null;
        /// <summary>
        /// Candidates are 1, 5 and everything available, kept only within 1..Max and without
        /// duplicates. Max 3 gives [1, 3], Max 12 gives [1, 5, 12], and Max 0 gives nothing.
        /// </summary>
        int Max => (int?)Bid?["available"] ?? 0; int[] Quantities => new[] {1, 5, Max}.Where(n => n > 0 && n <= Max).Distinct().ToArray();
        /// <summary>
        /// Yields 0 when the index is past the list, which disables selling.
        /// </summary>
        int Count => Quantities.ElementAtOrDefault(quantityIndex);
        internal bool Observe(JObject packet)
        {
            JArray source = packet["saleOffers"] as JArray; string place = (string)packet["currentSettlementId"]; long funds = (long?)packet["townGold"] ?? 0; string stream = (string)packet["streamEpoch"];
            bool changed = town != place || epoch != stream || gold != funds || !JToken.DeepEquals(offers, source);
            // The previous selection is kept only within the same town and stream epoch.
            string prior = town == place && epoch == stream ? (string)Bid?["itemId"] : null;
            string mod = (string)Bid?["modifierId"];
            // FindIndex returns -1 when the previous item and modifier are gone, which falls back
            // to the first offer.
            town = place; epoch = stream; offers = source; gold = funds; offerIndex = Math.Max(0, Array.FindIndex(offers?.OfType<JObject>().ToArray() ?? Array.Empty<JObject>(), b => (string)b["itemId"] == prior && (string)b["modifierId"] == mod));
            // The quantity choice resets when the selected item changed or its index no longer
            // fits.
            if (prior != (string)Bid?["itemId"] || quantityIndex >= Quantities.Length) quantityIndex = 0;
            return changed;
        }
        string ItemName()
        {
            string id = (string)Bid["itemId"]; ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(id);
            // Unknown items fall back to showing their raw id.
            if (item == null) return id;
            string modifierId = (string)Bid["modifierId"];
            ItemModifier modifier = modifierId == null ? null : MBObjectManager.Instance.GetObject<ItemModifier>(modifierId);
            return new EquipmentElement(item, modifier).GetModifiedItemName().ToString();
        }
        internal void Register(CampaignGameStarter starter, string menu, Func<MenuCallbackArgs, bool> available, Action<string, JObject> order)
        {
            starter.AddGameMenuOption(menu, "wrp_sell", "Продать товар", args =>
            {
                if (Bid == null || !available(args)) return false;
                // The total is computed as long, so for example 5 × 12 shows 60 without risk of
                // int overflow.
                args.IsEnabled = args.IsEnabled && Count > 0;
                args.Text = new TextObject(Count > 0
                    ? string.Format("Продать {0} × {1} — {2} золота. У торговца {3}.", ItemName(), Count, (long)Count * (int)Bid["unitPrice"], gold)
                    : string.Format("{0} — {1} золота за ед. Продажа сейчас недоступна. У торговца {2}.", ItemName(), Bid["unitPrice"], gold));
                return true;
            }, _ =>
            {
                if (Count < 1) return;
                // Captured so the confirmation is dropped if a newer packet changed the town or
                // epoch before the player confirms.
                string shownEpoch = epoch, shownTown = town;
                // The order carries the unit price shown to the player; modifierId is cloned so
                // the order does not share a token with the offer list.
                var body = new JObject {{"townId", town}, {"itemId", (string)Bid["itemId"]}, {"modifierId", Bid["modifierId"].DeepClone()}, {"quantity", Count}, {"acceptedUnitPrice", (int)Bid["unitPrice"]}};
                InformationManager.ShowInquiry(new InquiryData(
                    "Продажа",
                    string.Format("{0} × {1} по {2} золота. Вы получите {3}.", ItemName(), Count, Bid["unitPrice"], (long)Count * (int)Bid["unitPrice"]),
                    true, true, "Продать", "Отмена",
                    () => { if (shownEpoch == epoch && shownTown == town) order("sellItem", body); },
                    () => { }));
            });
            starter.AddGameMenuOption(menu, "wrp_sell_choose", "Другой предмет для продажи", args => available(args) && offers?.Count > 1, _ =>
            {
                // Wraps to the first offer and re-enters the menu so the option texts are rebuilt.
                offerIndex = (offerIndex + 1) % offers.Count; quantityIndex = 0; GameMenu.SwitchToMenu(menu);
            });
            starter.AddGameMenuOption(menu, "wrp_sell_count", "Изменить количество на продажу", args => available(args) && Quantities.Length > 1, _ =>
            {
                // Cycles through the quantity choices, wrapping around, and refreshes the menu the
                // same way.
                quantityIndex = (quantityIndex + 1) % Quantities.Length; GameMenu.SwitchToMenu(menu);
            });
        }
    }
}
