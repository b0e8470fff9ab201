/*
 * Lets the player pick one item stack and an amount to hand to a recipient, then passes the
 * request to the send callback. Stacks whose item id, or non-empty modifier id, does not resolve,
 * and stacks with a quantity below 1, are left out of the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
namespace Zalvono.LabMap
{
    internal static class NativeItemGift
    {
        internal static void Open(string recipient, JArray stacks, Action<JObject> send)
        {
            var choices = new List<InquiryElement>();
            foreach (JObject stack in stacks)
            {
                ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>((string)stack["itemId"]);
                string modifierId = (string)stack["modifierId"];
                ItemModifier modifier = string.IsNullOrEmpty(modifierId) ? null : MBObjectManager.Instance.GetObject<ItemModifier>(modifierId);
                if (item == null || (!string.IsNullOrEmpty(modifierId) && modifier == null) || (int)stack["quantity"] < 1) continue;
                var equipment = new EquipmentElement(item, modifier);
                // The stack object itself is the identifier, so the selection hands back the
                // original row.
                choices.Add(new InquiryElement(stack, equipment.GetModifiedItemName() + " × " + ((int)stack["quantity"]).ToString(), null));
            }
            if (choices.Count == 0) { InformationManager.DisplayMessage(new InformationMessage("В инвентаре нет предметов для передачи.")); return; }
            // Minimum and maximum selection are both 1, so exactly one stack is chosen.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "Передать предметы", recipient, choices,
                true, 1, 1, "Выбрать", "Отмена",
                selection =>
                {
                    if (selection.Count != 1) return;
                    var row = (JObject)selection[0].Identifier;
                    // The upper bound comes from the chosen row as it stood when the list was
                    // built.
                    int limit = (int)row["quantity"];
                    // The validator uses NumberStyles.None, so signs, spaces and separators are
                    // refused; with limit 3, "2" passes and "4" or "+2" shows the range message.
                    // The send callback's int.Parse relies on this check having passed.
                    InformationManager.ShowTextInquiry(new TextInquiryData(
                        "Сколько передать?", recipient + " · " + selection[0].Title,
                        true, true, "Передать", "Отмена",
                        value => send(new JObject {{"itemId", (string)row["itemId"]}, {"modifierId", (string)row["modifierId"]}, {"quantity", int.Parse(value, CultureInfo.InvariantCulture)}}),
                        () => { }, false,
                        value => Tuple.Create(
                            int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int amount) && amount > 0 && amount <= limit,
                            "Введите число от 1 до " + limit + ".")));
                }, _ => { }, "", true));
        }
    }
}
