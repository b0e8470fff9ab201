/*
 * Keeps the latest fleet snapshot, carried grain and gold taken from server packets, and turns
 * them into port menu options that send ship orders through a caller-supplied callback. Every
 * option's visibility, enablement and caption is computed on demand from that stored state through
 * derived properties such as Offer, Moored and Docked. Until Observe has stored a fleet with a
 * shipyard, all options stay hidden. The selected moored ship and the chosen shipyard offer
 * persist across refreshes but reset when the shipyard's port changes. IsOrder and Confirmed cover
 * exactly the operation names this class sends.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using static TaleWorlds.CampaignSystem.GameMenus.GameMenuOption;

namespace Zalvono.LabMap;

/// <summary>
/// Верфь и суда игрока в порту: покупка корабля, выбор судна у причала,
/// погрузка и выгрузка зерна, выход в море и швартовка.
/// </summary>
internal sealed class NativeFleet
{
    /// <summary>
    /// Last fleet object from a packet; every derived property reads it and tolerates it being
    /// null.
    /// </summary>
    private JObject view;
    /// <summary>
    /// Unmodified grain the player carries; it caps how much can be loaded.
    /// </summary>
    private int bag;
    /// <summary>
    /// Index into Moored changed by the select option; Observe and Docked's fallback keep it
    /// usable.
    /// </summary>
    private int selected;
    private long gold;
    /// <summary>
    /// offerId picked with the offer option; when it is null or stale, Offer falls back to the
    /// first offer.
    /// </summary>
    private string chosenOffer;
    /// <summary>
    /// Reference of the last inventory array; passing the same instance again skips rescanning it
    /// for grain.
    /// </summary>
    private JArray lastBagRows;
    private JObject Yard => view?["shipyard"] as JObject;
    private JObject[] Offers
    {
        get
        {
            // A shipyard without an offers array is treated as its own single offer, and no
            // shipyard gives no offers.
            return (Yard?["offers"] as JArray)?.OfType<JObject>().ToArray()
                ?? (Yard is null ? [] : [Yard]);
        }
    }
    private JObject Offer => Offers.FirstOrDefault(o => (string)o["offerId"] == chosenOffer)
        ?? Offers.FirstOrDefault();
    /// <summary>
    /// Ordering by shipId keeps the selected index on the same ship across refreshes, whatever
    /// order the server lists ships in.
    /// </summary>
    private JObject[] Moored => [.. Ships.Where(v => (string)v["mooredAt"] == (string)Yard?["portId"]
            && !(bool)v["atSea"]).OrderBy(v => (string)v["shipId"], StringComparer.Ordinal)];
    private JObject Docked => Moored.ElementAtOrDefault(selected) ?? Moored.FirstOrDefault();
    private JObject Afloat => Ships.FirstOrDefault(v => (bool)v["atSea"]);
    private JObject[] Ships => (JArray)view?["ships"] is { } all ? [.. all.OfType<JObject>()] : [];

    public bool Observe(JObject packet, JArray bagRows)
    {
        var fleet = packet["fleet"] as JObject;
        // Only the first grain row without a modifier counts: rows of grain 30 without a modifier
        // and grain 5 with one give 30.
        var grain = bagRows == lastBagRows ? bag : (int?)bagRows.FirstOrDefault(i =>
            (string)i["itemId"] == "grain" && (string)i["modifierId"] is null)?["quantity"] ?? 0;
        lastBagRows = bagRows;
        var wallet = (long)packet["gold"];
        // Compared before the stored state is overwritten, so the caller learns whether anything
        // shown may have changed.
        var changed = !JToken.DeepEquals(view, fleet) || bag != grain || gold != wallet;
        // Moving to a different port resets the ship selection and the offer choice, since those
        // refer to the old yard.
        if ((string)Yard?["portId"] != (string)(fleet?["shipyard"] as JObject)?["portId"])
        {
            selected = 0;
            chosenOffer = null;
        }
        view = fleet;
        bag = grain;
        gold = wallet;
        // A shrinking list, such as index 2 when only two ships remain, wraps the selection back
        // to the first ship.
        if (selected >= Moored.Length)
        {
            selected = 0;
        }
        return changed;
    }
    private int Stored => (int?)((JArray)Docked?["cargo"])?
        .FirstOrDefault(i => (string)i["itemId"] == "grain")?["quantity"] ?? 0;
    /// <summary>
    /// Room is capacity divided by ten, minus grain already stored. Capacity 250 with 10 stored
    /// leaves 15, which is capped by carried grain, so carrying 8 gives 8. A zero or negative
    /// result disables loading.
    /// </summary>
    private int Loadable => Docked is null ? 0
        : Math.Min(bag, (int)Docked["capacity"] / 10 - Stored);

    /// <summary>
    /// Returns the port id of the harbour at these coordinates, or null when there is none.
    /// </summary>
    internal string Quay(int x, int y) => (string)((JArray)view?["harbours"])?
        .FirstOrDefault(h => (int)h["x"] == x && (int)h["y"] == y)?["portId"];
    internal bool TryPort(string id, out int x, out int y)
    {
        var port = ((JArray)view?["harbours"])?.FirstOrDefault(h => (string)h["portId"] == id);
        x = (int?)port?["x"] ?? 0;
        y = (int?)port?["y"] ?? 0;
        // Out values are zero when the port is not listed.
        return port is not null;
    }
    internal void Dock(string town, Action<string, JObject> order)
    {
        // Only the first ship found at sea is docked; with none, or no town, nothing is sent.
        if (Afloat is not null && town is not null)
        {
            order("dockShip", new JObject { ["shipId"] = (string)Afloat["shipId"], ["portId"] = town });
        }
    }

    internal void Register(CampaignGameStarter starter, string menu,
        Func<MenuCallbackArgs, bool> available, Action<string, JObject> order)
    {
        // Every option shares one condition: it is hidden without a shipyard, when the caller's
        // availability check fails, or when show is false. Once shown, enabled can only switch an
        // already enabled option off, and the caption replaces the label each time the menu is
        // evaluated.
        void Add(string id, string label, Func<bool> show, Func<bool> enabled,
            Func<string> caption, Action run)
        {
            starter.AddGameMenuOption(menu, "wrp_ship_" + id, label,
                args =>
                {
                    if (Yard is null || !available(args) || !show())
                    {
                        return false;
                    }
                    args.IsEnabled = args.IsEnabled && enabled();
                    args.Text = new TextObject(caption(), null);
                    return true;
                },
                _ => run()
            );
        }
        Add("buy", "Купить корабль", () => Offer is not null,
            () => (int)Offer["available"] > 0 && gold >= (int)Offer["price"],
            () =>
            {
                var hull = MBObjectManager.Instance.GetObject<ShipHull>((string)Offer["hullId"]);
                var model = NativeShipModels.Labels((string)Offer["model"]);
                return $"Купить {hull?.Name} за {Offer["price"]} золота. " +
                    $"Вместимость {Offer["capacity"]}, в наличии {Offer["available"]}." +
                    (model.Length > 0 ? " Оснащение: " + model : "");
            },
            () =>
            {
                // The displayed price is sent as acceptedPrice, and offerId is added only when the
                // offer has one, as with a shipyard standing in as its own single offer.
                var request = new JObject
                {
                    ["portId"] = (string)Yard["portId"],
                    ["hullId"] = (string)Offer["hullId"],
                    ["acceptedPrice"] = (int)Offer["price"]
                };
                if (Offer["offerId"] is not null)
                {
                    request["offerId"] = (string)Offer["offerId"];
                }
                order("buyShip", request);
            });
        Add("offer", "Другой корабль на верфи", () => Offers.Length > 1, () => true,
            () => "Другой корабль на верфи",
            () =>
            {
                var current = (string)Offer["offerId"];
                // If the current offer is not found, FindIndex gives -1, which wraps to the first
                // offer; with three offers, index 2 moves to 0.
                var i = Array.FindIndex(Offers, o => (string)o["offerId"] == current);
                chosenOffer = (string)Offers[(i + 1) % Offers.Length]["offerId"];
                // Re-entering the same menu makes the captions and conditions re-evaluate with the
                // new choice.
                GameMenu.SwitchToMenu(menu);
            });
        Add("select", "Выбрать судно", () => Moored.Length > 1, () => true,
            () => "Ваши суда: " + MBObjectManager.Instance
                .GetObject<ShipHull>((string)Docked["hullId"])?.Name
                + $" ({selected + 1} из {Moored.Length})",
            () =>
            {
                // Cycles through moored ships; with three ships, index 2 goes back to 0, and the
                // caption shows the position counting from one.
                selected = (selected + 1) % Moored.Length;
                GameMenu.SwitchToMenu(menu);
            });
        // Load and unload quantities are recomputed at click time from the state stored by the
        // latest Observe.
        Add("load", "Погрузить зерно", () => Docked is not null, () => Loadable > 0,
            () => $"Погрузить зерно × {Loadable} (в трюме {Stored})",
            () => order("loadShip", new JObject
            {
                ["shipId"] = (string)Docked["shipId"],
                ["itemId"] = "grain",
                ["quantity"] = Loadable
            }));
        Add("unload", "Выгрузить зерно", () => Docked is not null, () => Stored > 0,
            () => $"Выгрузить зерно × {Stored}",
            () => order("unloadShip", new JObject
            {
                ["shipId"] = (string)Docked["shipId"],
                ["itemId"] = "grain",
                ["quantity"] = Stored
            }));
        Add("depart", "Поднять паруса", () => Docked is not null, () => true,
            () => "Поднять паруса",
            () => order("departPort", new JObject { ["shipId"] = (string)Docked["shipId"] }));
    }

    /// <summary>
    /// These are the four operations Register sends plus dockShip from Dock.
    /// </summary>
    internal static bool IsOrder(string op) => op is "buyShip" or "loadShip" or "unloadShip"
        or "departPort" or "dockShip";
    /// <summary>
    /// Gives null for any operation outside that set.
    /// </summary>
    internal static string Confirmed(string op) => op switch
    {
        "buyShip" => "Корабль куплен.",
        "loadShip" => "Груз принят на борт.",
        "unloadShip" => "Груз перенесён в ваш инвентарь.",
        "departPort" => "Вы вышли в море.",
        "dockShip" => "Корабль пришвартован.",
        _ => null
    };
}
