/*
 * Builds the auction dialogs from server JSON and reports each player decision through the orders
 * callback as an operation name and a JSON payload; nothing changes locally. Browse shows one page
 * of lots, and a pick leads to the next page, a cancel or a buy. ListItem picks an inventory stack
 * and asks for a quantity, then a unit price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace Zalvono.LabMap;

/// <summary>
/// The town auction between players: a page of lots to buy or, for one's own lots, to cancel,
/// and listing a stack of the inventory at a unit price.
/// </summary>
internal static class NativePlayerMarket
{
    /// <summary>
    /// These are the four operation names that Browse and ListItem send through orders.
    /// </summary>
    internal static bool IsOrder(string op) => op is "marketLots" or "listMarketLot" or "buyMarketLot" or "cancelMarketLot";

    /// <summary>
    /// The shown name comes from the item with its modifier. A missing modifierId means no
    /// modifier, and an unknown item shows its raw itemId.
    /// </summary>
    private static string ItemName(JToken row)
    {
        var item = MBObjectManager.Instance.GetObject<ItemObject>((string)row["itemId"]);
        var modifierId = (string)row["modifierId"];
        var modifier = modifierId == null ? null : MBObjectManager.Instance.GetObject<ItemModifier>(modifierId);
        return item == null ? (string)row["itemId"] : new EquipmentElement(item, modifier).GetModifiedItemName().ToString();
    }

    /// <summary>
    /// The validator admits only plain digits from 1 to limit, since NumberStyles.None rejects
    /// signs and spaces, so the confirm handler's int.Parse gets checked text. With limit 5, "0"
    /// and "6" are refused and "3" gives chosen(3). Cancelling calls nothing.
    /// </summary>
    private static void AskNumber(string title, string text, int limit, Action<int> chosen) =>
        InformationManager.ShowTextInquiry(new TextInquiryData(title, text, true, true, "Готово", "Отмена",
            value => chosen(int.Parse(value, CultureInfo.InvariantCulture)), () => { }, false,
            value => Tuple.Create(int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 && n <= limit,
                "Введите число от 1 до " + limit + ".")));

    internal static void Browse(JObject market, bool mineOnly, Action<string, JObject> orders)
    {
        var choices = new List<InquiryElement>();
        // Each lot's JObject is its element's identifier, so the selection hands back the whole
        // row.
        foreach (var lot in ((JArray)market["lots"]).OfType<JObject>())
        {
            choices.Add(new InquiryElement(lot, string.Format("{0} × {1} — {2} золота{3}", ItemName(lot), lot["remaining"],
                lot["unitPrice"], (bool?)lot["mine"] == true ? " (ваш лот)" : ""), null));
        }
        // Only an integer nextAfterSeq adds the page entry, and its string identifier tells it
        // apart from lots. A null or missing value means this is the last page.
        if (market["nextAfterSeq"] is { Type: JTokenType.Integer })
        {
            choices.Add(new InquiryElement("next", "Следующая страница", null));
        }
        if (choices.Count == 0)
        {
            InformationManager.DisplayMessage(new InformationMessage(mineOnly ? "У вас нет активных лотов." : "На аукционе нет лотов."));
            return;
        }
        MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
            mineOnly ? "Мои лоты" : "Городской аукцион", "Выберите лот.", choices, true, 1, 1, "Выбрать", "Закрыть",
            selection =>
            {
                if (selection.Count != 1) return;
                if (selection[0].Identifier is string)
                {
                    // The next page keeps the same mineOnly filter.
                    orders("marketLots", new JObject { ["afterSeq"] = market["nextAfterSeq"], ["mineOnly"] = mineOnly });
                    return;
                }
                var lot = (JObject)selection[0].Identifier;
                // The player's own lot can only be cancelled, after a confirmation; it is never
                // offered for buying.
                if ((bool?)lot["mine"] == true)
                {
                    InformationManager.ShowInquiry(new InquiryData("Снять лот", ItemName(lot) + " вернётся в инвентарь.",
                        true, true, "Снять", "Отмена", () => orders("cancelMarketLot", new JObject { ["lotId"] = lot["lotId"] }), () => { }));
                    return;
                }
                // Quantity is capped at the lot's remaining units, and the displayed unit price is
                // sent back as acceptedUnitPrice.
                AskNumber("Покупка", ItemName(lot) + " по " + lot["unitPrice"] + " золота", (int)lot["remaining"],
                    quantity => orders("buyMarketLot", new JObject
                    {
                        ["lotId"] = lot["lotId"], ["quantity"] = quantity, ["acceptedUnitPrice"] = lot["unitPrice"]
                    }));
            }, _ => { }), false, false);
    }

    internal static void ListItem(JArray stacks, Action<string, JObject> orders)
    {
        // Stacks with no units are left out, so an inventory holding only empty stacks shows the
        // message below.
        var choices = stacks.OfType<JObject>().Where(s => (int)s["quantity"] > 0)
            .Select(s => new InquiryElement(s, ItemName(s) + " × " + s["quantity"], null)).ToList();
        if (choices.Count == 0)
        {
            InformationManager.DisplayMessage(new InformationMessage("В инвентаре нет предметов для аукциона."));
            return;
        }
        MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
            "Выставить на аукцион", "Выберите предмет.", choices, true, 1, 1, "Выбрать", "Отмена",
            selection =>
            {
                if (selection.Count != 1) return;
                var stack = (JObject)selection[0].Identifier;
                // Quantity is bounded by the stack, price only by int.MaxValue. The order is sent
                // only after both prompts are confirmed; cancelling either sends nothing.
                AskNumber("Количество", ItemName(stack), (int)stack["quantity"], quantity =>
                    AskNumber("Цена за единицу", ItemName(stack) + " × " + quantity, int.MaxValue, price =>
                        orders("listMarketLot", new JObject
                        {
                            ["itemId"] = stack["itemId"], ["modifierId"] = stack["modifierId"],
                            ["quantity"] = quantity, ["unitPrice"] = price
                        })));
            }, _ => { }), false, false);
    }
}
