/*
 * Builds the in-game server administration and story-event menus from JSON pages and turns the
 * user's picks into callbacks. Open lists the caller's own cheat options, the online players, the
 * ban restrictions and a paging entry from one roster page. Its local functions then carry the
 * pick onward: Select dispatches the fixed string keys, Target offers actions for one player based
 * on the caller's and the target's roles, ConfirmAmount gathers an item or skill and a quantity,
 * and Confirm passes the finished JSON arguments to the gameplay callback. Kick, ban, unban, grant
 * and revoke go to submit instead. Stories lists story events and calls start once the user
 * confirms. Every pick goes through Choose.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Zalvono.LabMap;

internal static class NativeAdministration
{
    /// <summary>
    /// When resolved is given, the choice list is still built but no list is shown, and the action
    /// menu for that entry opens directly. A null gameplay callback hides every gameplay entry, and
    /// a null stories callback hides the story entry.
    /// </summary>
    internal static void Open(
        JObject roster,
        Action<string, string, int> submit,
        Action<string> resolve,
        Action<string> nextPage,
        JObject resolved = null,
        Action<JObject> gameplay = null,
        Action stories = null)
    {
        // Both arrays must be present in the roster, because the casts and the loops below rely on
        // them.
        var online = (JArray)roster["online"];
        var restrictions = (JArray)roster["restrictions"];
        var choices = new List<TaleWorlds.Core.InquiryElement>();
        // Gameplay entries need both a callback and a true gameplayAvailable flag. A missing or
        // null flag compares as not true, so it counts as false.
        var available = gameplay != null && (bool?)roster["gameplayAvailable"] == true;
        // The personal-mode flag decides the label of the toggle, the value the toggle sends and
        // whether the two personal grant entries appear.
        var personal = (bool?)roster["personalMode"] == true;
        if (stories != null && (bool?)roster["storyAvailable"] == true)
        {
            choices.Add(new TaleWorlds.Core.InquiryElement(
                "stories",
                "Сюжетные события",
                null));
        }
        if (available)
        {
            choices.Add(new TaleWorlds.Core.InquiryElement(
                "mode",
                personal ? "Выключить личные читы" : "Включить личные читы",
                null));
            if (personal)
            {
                choices.Add(new TaleWorlds.Core.InquiryElement("personalGold", "Добавить золото себе", null));
                choices.Add(new TaleWorlds.Core.InquiryElement("personalItem", "Получить предмет", null));
            }
        }
        // Only an owner gets the SteamID64 lookup entry.
        if ((string)roster["role"] == "owner")
        {
            choices.Add(new TaleWorlds.Core.InquiryElement("resolve", "Найти по SteamID64", null));
        }
        // Each online entry uses its own JSON token as the identifier. Select tells these apart
        // from the fixed menu keys by checking whether the identifier is a string.
        foreach (var token in online)
        {
            var role = (string)token["role"];
            var roleLabel = role == "owner" ? "Владелец" : role == "admin" ? "Администратор" : "Игрок";
            choices.Add(new TaleWorlds.Core.InquiryElement(
                token,
                Label(token) + " · " + roleLabel,
                null));
        }
        // Restriction entries also use their token as the identifier. If a token has no role
        // field, Target offers only unban for it.
        foreach (var token in restrictions)
        {
            var expires = (string)token["expiresUtc"];
            string limit;
            // A parsable expiry is shown in local time as day.month.year hour:minute. A missing or
            // unparsable value is shown as an indefinite block.
            if (DateTimeOffset.TryParse(expires, out var value))
            {
                limit = "до " + value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            }
            else
            {
                limit = "бессрочно";
            }
            choices.Add(new TaleWorlds.Core.InquiryElement(
                token,
                Label(token) + " · блокировка " + limit,
                null));
        }
        // A non-null nextAfter cursor means more restriction pages exist. Select passes the cursor
        // unchanged to nextPage.
        if ((string)roster["nextAfter"] != null)
        {
            choices.Add(new TaleWorlds.Core.InquiryElement("next", "Следующая страница блокировок", null));
        }
        if (resolved != null)
        {
            Target(resolved);
            return;
        }
        // The description shows the online count, formatted with the invariant culture.
        Choose(
            "Управление сервером",
            string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "В игре: {0}. Выберите персонажа.",
                online.Count),
            choices,
            Select);

        void Select(TaleWorlds.Core.InquiryElement target)
        {
            if (target.Identifier as string == "stories")
            {
                stories();
                return;
            }
            // The toggle sends setPersonalMode with the flag inverted from the current roster
            // value. The two personal grants keep their key as the action, carry no targetActorId
            // and go through ConfirmAmount with an empty recipient.
            if (target.Identifier is string key && (key == "mode" || key == "personalGold" || key == "personalItem"))
            {
                var args = new JObject
                {
                    ["action"] = key == "mode" ? "setPersonalMode" : key
                };
                if (key == "mode")
                {
                    args["enabled"] = !personal;
                    gameplay(args);
                    return;
                }
                ConfirmAmount(args, "");
                return;
            }
            if (target.Identifier as string == "next")
            {
                nextPage((string)roster["nextAfter"]);
                return;
            }
            // By this point stories, mode, the personal keys and next have all been handled, so
            // the only string key left is resolve. The validator accepts exactly 17 characters
            // that parse as an unsigned integer under NumberStyles.None, which rules out signs and
            // spaces.
            if (target.Identifier is string)
            {
                TaleWorlds.Library.InformationManager.ShowTextInquiry(new TaleWorlds.Library.TextInquiryData(
                    "Поиск игрока",
                    "Введите SteamID64 игрока, который уже заходил в мир.",
                    true,
                    true,
                    "Найти",
                    "Закрыть",
                    resolve,
                    () => { },
                    false,
                    value => Tuple.Create(
                        value?.Length == 17 && ulong.TryParse(
                            value,
                            System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out _),
                        "Нужны 17 цифр.")));
                return;
            }
            // Any other identifier is an online or restriction token.
            Target((JObject)target.Identifier);
        }

        // Builds the action list for one entry from the caller's role, the entry's role and
        // whether the entry came from a lookup.
        void Target(JObject entry)
        {
            var id = (string)entry["actorId"];
            var actions = new List<TaleWorlds.Core.InquiryElement>();
            var owner = (string)roster["role"] == "owner";
            var state = (string)entry["role"];
            // Teleport actions need gameplay available, a role on the entry, an entry that is not
            // a lookup, and a target other than the caller. Bring is limited to players, or to
            // admins when the caller is the owner.
            if (available && state != null && (bool?)entry["lookup"] != true && id != (string)roster["selfActorId"])
            {
                actions.Add(new TaleWorlds.Core.InquiryElement("teleportTo", "Переместиться к игроку", null));
                if (state == "player" || (owner && state == "admin"))
                {
                    actions.Add(new TaleWorlds.Core.InquiryElement("bring", "Переместить игрока к себе", null));
                }
            }
            // Grants have no self check, so the caller can grant gold and items to themselves.
            // Skill XP appears only when the roster lists at least one admin skill id.
            if (available && state != null && (bool?)entry["lookup"] != true)
            {
                actions.Add(new TaleWorlds.Core.InquiryElement("grantGold", "Выдать золото", null));
                actions.Add(new TaleWorlds.Core.InquiryElement("grantItem", "Выдать предмет", null));
                if ((roster["adminSkillIds"] as JArray)?.Count > 0)
                {
                    actions.Add(new TaleWorlds.Core.InquiryElement("grantSkillXp", "Выдать опыт навыка", null));
                }
            }
            // For an owner, a looked-up entry gets all four account actions whatever its role. A
            // non-owner viewing a lookup falls through to the role checks below.
            if ((bool?)entry["lookup"] == true && owner)
            {
                actions.Add(new TaleWorlds.Core.InquiryElement("grant", "Назначить администратором", null));
                actions.Add(new TaleWorlds.Core.InquiryElement("revoke", "Отозвать права администратора", null));
                actions.Add(new TaleWorlds.Core.InquiryElement("ban", "Заблокировать", null));
                actions.Add(new TaleWorlds.Core.InquiryElement("unban", "Снять блокировку", null));
            }
            else if (state == null)
            {
                actions.Add(new TaleWorlds.Core.InquiryElement("unban", "Снять блокировку", null));
            }
            else
            {
                // Kick and ban reach players, and reach admins only when the caller is the owner.
                // An entry with the owner role never gets them here.
                if (state == "player" || (owner && state == "admin"))
                {
                    actions.Add(new TaleWorlds.Core.InquiryElement("kick", "Отключить", null));
                    actions.Add(new TaleWorlds.Core.InquiryElement("ban", "Заблокировать", null));
                }
                if (owner && state == "player")
                {
                    actions.Add(new TaleWorlds.Core.InquiryElement("grant", "Назначить администратором", null));
                }
                if (owner && state == "admin")
                {
                    actions.Add(new TaleWorlds.Core.InquiryElement("revoke", "Отозвать права администратора", null));
                }
            }
            // Without this check an empty selection dialog would open.
            if (actions.Count == 0)
            {
                TaleWorlds.Library.InformationManager.DisplayMessage(
                    new TaleWorlds.Library.InformationMessage("У вас нет доступных действий для этого персонажа."));
                return;
            }
            // The dialog description is the target's actor id, which is also stored as
            // targetActorId in every argument object built below.
            Choose(Label(entry), id, actions, selected =>
            {
                var action = (string)selected.Identifier;
                var args = new JObject
                {
                    ["action"] = action,
                    ["targetActorId"] = id
                };
                // Grant actions go to the gameplay callback through ConfirmAmount, not to submit.
                if (action == "grantGold" || action == "grantItem" || action == "grantSkillXp")
                {
                    ConfirmAmount(args, Label(entry) + " · " + id);
                    return;
                }
                // Teleport and bring need no extra input, so they go straight to the confirmation
                // dialog and then to the gameplay callback.
                if (action == "teleportTo" || action == "bring")
                {
                    Confirm(args, selected.Title + " · " + Label(entry) + " · " + id);
                    return;
                }

                // Kick, unban, grant and revoke call submit with zero minutes. Ban passes the
                // entered minutes; for example, 90 is summarised as a 90-minute block and 0 as an
                // indefinite block.
                void Submit(int minutes)
                {
                    var summary = action != "ban"
                        ? selected.Title
                        : minutes == 0
                            ? "Заблокировать бессрочно"
                            : "Заблокировать на " + minutes + " мин.";
                    TaleWorlds.Library.InformationManager.ShowInquiry(new TaleWorlds.Library.InquiryData(
                        "Подтверждение",
                        summary + " · " + id,
                        true,
                        true,
                        "Подтвердить",
                        "Отмена",
                        () => submit(action, id, minutes),
                        () => { }));
                }

                if (action != "ban")
                {
                    Submit(0);
                    return;
                }
                // int.Parse in the accept handler relies on the validator, which allows only
                // digits (NumberStyles.None) and values of zero or more.
                TaleWorlds.Library.InformationManager.ShowTextInquiry(new TaleWorlds.Library.TextInquiryData(
                    "Блокировка",
                    "Срок в минутах. Для бессрочной блокировки введите 0.",
                    true,
                    true,
                    "Далее",
                    "Отмена",
                    value => Submit(int.Parse(value, System.Globalization.CultureInfo.InvariantCulture)),
                    () => { },
                    false,
                    value => Tuple.Create(
                        int.TryParse(
                            value,
                            System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var minutes) && minutes >= 0,
                        "Введите целое число минут.")));
            });
        }

        // Fills in the remaining fields on args, the item or skill and then the amount, before
        // passing args to Confirm.
        void ConfirmAmount(JObject args, string recipient)
        {
            var action = (string)args["action"];

            // Asks for the amount and then confirms. The recipient and the title go into the
            // summary, for example "recipient · Gold × 500".
            void Ask(string what)
            {
                TaleWorlds.Library.InformationManager.ShowTextInquiry(new TaleWorlds.Library.TextInquiryData(
                    what,
                    "Введите количество для выдачи.",
                    true,
                    true,
                    "Далее",
                    "Отмена",
                    value =>
                    {
                        // Skill XP is stored under rawXp and every other grant under quantity. The
                        // accept handler runs only after the validator has passed the value.
                        args[action == "grantSkillXp" ? "rawXp" : "quantity"] = int.Parse(
                            value,
                            System.Globalization.CultureInfo.InvariantCulture);
                        Confirm(args, recipient + " · " + what + " × " + value);
                    },
                    () => { },
                    false,
                    value => Tuple.Create(
                        int.TryParse(
                            value,
                            System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var amount) && amount > 0 &&
                        (action != "grantSkillXp" || amount <= 16777216),
                        action == "grantSkillXp"
                            ? "Введите от 1 до 16 777 216."
                            : "Введите целое положительное число.")));
            }

            // Skill ids that MBObjectManager cannot resolve are left out of the list.
            if (action == "grantSkillXp")
            {
                var skills = new List<TaleWorlds.Core.InquiryElement>();
                foreach (var token in (JArray)roster["adminSkillIds"])
                {
                    var skillId = (string)token;
                    var skill = TaleWorlds.ObjectSystem.MBObjectManager.Instance
                        .GetObject<TaleWorlds.Core.SkillObject>(skillId);
                    if (skill != null)
                    {
                        skills.Add(new TaleWorlds.Core.InquiryElement(
                            skillId,
                            skill.Name.ToString(),
                            null));
                    }
                }
                Choose("Выберите навык", recipient, skills, skill =>
                {
                    args["skillId"] = (string)skill.Identifier;
                    Ask("Базовый опыт · " + skill.Title);
                });
            }
            else if (action == "personalItem" || action == "grantItem")
            {
                // A missing item list is treated as empty, which ends with a message and no
                // dialog.
                var ids = (roster["adminItemIds"] as JArray) ??
                    new JArray();
                var catalogue = new List<TaleWorlds.Core.InquiryElement>();
                foreach (var token in ids)
                {
                    var itemId = (string)token;
                    catalogue.Add(new TaleWorlds.Core.InquiryElement(
                        itemId,
                        ItemLabel(itemId),
                        null));
                }
                if (catalogue.Count == 0)
                {
                    TaleWorlds.Library.InformationManager.DisplayMessage(
                        new TaleWorlds.Library.InformationMessage(
                            "Список доступных предметов пуст."));
                    return;
                }
                Choose("Выберите предмет", recipient, catalogue, pick =>
                {
                    args["itemId"] = (string)pick.Identifier;
                    Ask(pick.Title);
                });
            }
            else
            {
                // The remaining actions, personalGold and grantGold, ask only for an amount.
                Ask("Золото");
            }
        }

        // The gameplay callback runs only on confirm. args already holds the action, any target,
        // item or skill id, and the amount.
        void Confirm(JObject args, string summary)
        {
            TaleWorlds.Library.InformationManager.ShowInquiry(new TaleWorlds.Library.InquiryData(
                "Подтверждение",
                summary,
                true,
                true,
                "Подтвердить",
                "Отмена",
                () => gameplay(args),
                () => { }));
        }
    }

    /// <summary>
    /// Returns without showing anything unless canStart is true and the page holds a stories array.
    /// </summary>
    internal static void Stories(JObject page, Action<JObject> start)
    {
        if (page["canStart"]?.Value<bool?>() != true ||
            page["stories"] is not JArray stories)
        {
            return;
        }
        var choices = new List<TaleWorlds.Core.InquiryElement>();
        foreach (var token in stories)
        {
            var story = (JObject)token;
            // Unknown or missing status values get a generic label instead of failing.
            var status = (string)story["status"] switch
            {
                "waiting" => "ожидает запуска",
                "pending" => "в очереди",
                "active" => "идёт",
                "completed" => "завершено",
                _ => "статус неизвестен"
            };
            choices.Add(new TaleWorlds.Core.InquiryElement(
                story,
                (string)story["name"] + " · " + status,
                null));
        }
        Choose(
            "Сюжетные события",
            "Выберите событие, чтобы посмотреть условия запуска.",
            choices,
            element =>
            {
                var story = (JObject)element.Identifier;
                var id = (string)story["id"];
                var name = (string)story["name"];
                var requirement = (string)story["requirement"];
                var waiting = (string)story["status"] == "waiting";
                var eligible = story["eligible"]?.Value<bool?>() == true;
                // A story can be started only if it is waiting and eligible. Otherwise an
                // information dialog with only a close button explains the status and adds the
                // requirement text when there is any.
                if (!waiting || !eligible)
                {
                    var reason = (string)story["status"] switch
                    {
                        "pending" => "Администратор уже запросил запуск.",
                        "active" => "Событие уже идёт.",
                        "completed" => "Событие завершилось.",
                        _ => "Запуск сейчас недоступен."
                    };
                    if (!string.IsNullOrWhiteSpace(requirement))
                    {
                        reason += " " + requirement;
                    }
                    TaleWorlds.Library.InformationManager.ShowInquiry(new TaleWorlds.Library.InquiryData(
                        name,
                        reason,
                        true,
                        false,
                        "Закрыть",
                        "",
                        () => { },
                        () => { }));
                    return;
                }
                void Start(bool death)
                {
                    var args = new JObject { ["storyId"] = id };
                    // Only red_wedding carries the allowRobbDeath flag, so the death argument has
                    // no effect for other ids.
                    if (id == "red_wedding")
                    {
                        args["allowRobbDeath"] = death;
                    }
                    var message = id == "red_wedding"
                        ? (death
                            ? "Штатная развязка сможет привести к гибели Робба Старка."
                            : "Робб Старк будет защищён от гибели.")
                        : "Запустить событие «" + name + "» в этом мире?";
                    TaleWorlds.Library.InformationManager.ShowInquiry(new TaleWorlds.Library.InquiryData(
                        name,
                        message,
                        true,
                        true,
                        "Запустить",
                        "Отмена",
                        () => start(args),
                        () => { }));
                }

                // red_wedding first asks for the death rule. The two choices use the boolean
                // values themselves as identifiers, which the callback unboxes.
                if (id == "red_wedding")
                {
                    Choose(name, "Выберите правило для Робба Старка.", [
                        new TaleWorlds.Core.InquiryElement(false, "Защитить Робба", null),
                        new TaleWorlds.Core.InquiryElement(true, "Разрешить сюжетную гибель", null)
                    ], choice => Start((bool)choice.Identifier));
                    return;
                }
                // Other stories confirm directly. The false argument is ignored because no death
                // flag is added for them.
                Start(false);
            });
    }

    private static string ItemLabel(string id)
    {
        // Falls back to the raw id when the object manager, the item or its name is unavailable.
        return TaleWorlds.ObjectSystem.MBObjectManager.Instance?
            .GetObject<TaleWorlds.Core.ItemObject>(id)?.Name?.ToString() ?? id;
    }

    private static string Label(JToken entry)
    {
        // Uses heroName when present. Otherwise it builds a label from the first 8 characters of
        // actorId, which must therefore be at least 8 characters long.
        return (string)entry["heroName"] ?? "Странник " + ((string)entry["actorId"]).Substring(0, 8);
    }

    private static void Choose(
        string title,
        string description,
        List<TaleWorlds.Core.InquiryElement> choices,
        Action<TaleWorlds.Core.InquiryElement> selected)
    {
        // Exactly one item must be chosen (minimum and maximum are both 1). The callback runs only
        // when one result comes back, and closing the dialog does nothing.
        TaleWorlds.Core.MBInformationManager.ShowMultiSelectionInquiry(
            new TaleWorlds.Core.MultiSelectionInquiryData(
                title,
                description,
                choices,
                true,
                1,
                1,
                "Выбрать",
                "Закрыть",
                result => { if (result.Count == 1) { selected(result[0]); } },
                _ => { }),
            false,
            false);
    }
}
