/*
 * Mirrors a development view from the server onto the local main hero, then stops the game from
 * changing that hero locally. Apply checks the hero's identity and the whole view before writing
 * anything. It then writes attributes, skills, XP, focus, level and unspent points, partly through
 * non-public game members, and marks the hero as authoritative. Install patches the character
 * screen so that, while that hero is the main hero, only it is listed. On that screen, point
 * allocation is drafted and handed to Submit instead of being applied locally, and local skill XP
 * gain is skipped. Reset clears all shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper;
using TaleWorlds.Core;
using TaleWorlds.Library;
namespace Zalvono.LabMap
{
    internal static class NativeHeroProgress
    {
        /// <summary>
        /// These delegates are bound once, when the class is first used, to non-public game
        /// members; if a member cannot be found, the class fails to initialise.
        /// </summary>
        static readonly Action<Hero, CharacterAttribute, int> SetAttribute = (Action<Hero, CharacterAttribute, int>)AccessTools.Method(typeof(Hero), "SetAttributeValueInternal").CreateDelegate(typeof(Action<Hero, CharacterAttribute, int>));
        static readonly Action<HeroDeveloper, PropertyObject, float> SetXp = (Action<HeroDeveloper, PropertyObject, float>)AccessTools.Method(typeof(HeroDeveloper), "SetSkillXp").CreateDelegate(typeof(Action<HeroDeveloper, PropertyObject, float>));
        static readonly Action<HeroDeveloper, int> SetTotal = (Action<HeroDeveloper, int>)AccessTools.PropertySetter(typeof(HeroDeveloper), "TotalXp").CreateDelegate(typeof(Action<HeroDeveloper, int>));
        /// <summary>
        /// Set only at the end of a successful Apply; all three patches stay passive unless this
        /// equals Hero.MainHero.
        /// </summary>
        static Hero authoritative;
        /// <summary>
        /// Must return true once the drafted allocation is accepted for sending; null or false
        /// makes the screen show a failure notice.
        /// </summary>
        internal static Func<JObject, bool> Submit;
        /// <summary>
        /// Null disables point allocation on the screen; otherwise it is passed to
        /// NativeAllocation.Draft with each request.
        /// </summary>
        internal static long? AllocationRevision;
        internal static void Reset() { authoritative = null; AllocationRevision = null; Submit = null; }
        internal static void Apply(Hero hero, Guid actor, JObject view)
        {
            // The hero and clan ids must embed the actor as 32 hex digits ("N" format); any other
            // hero is rejected before any state changes.
            if (hero == null || !ReferenceEquals(hero, Hero.MainHero) || hero.StringId != "wrp_hero_" + actor.ToString("N") || hero.Clan?.StringId != "wrp_clan_" + actor.ToString("N")) throw new InvalidDataException("Foreign hero development");
            // ToDictionary throws on a duplicate id, so each attribute may appear only once.
            var attributes = ((JArray)view["attributes"]).ToDictionary(r => (string)r["id"], r => (int)r["value"], StringComparer.Ordinal);
            var skills = ((JArray)view["skills"]).ToDictionary(r => (string)r["skillId"], r => new { Level = (int)r["level"], Xp = (float)r["xp"], Focus = (int)r["focus"] }, StringComparer.Ordinal);
            var level = (int)view["level"]; var total = (int)view["totalXp"]; var focuses = (int)view["focusPoints"]; var points = (int)view["attributePoints"];
            // Equal counts plus a lookup for every game entry means the view lists exactly the
            // game's attributes and skills, nothing more or less. Levels must be 0 to 1023, and XP
            // must be finite and non-negative. All checks run before the first write.
            if (level < 0 || total < 0 || focuses < 0 || points < 0 || attributes.Count != Attributes.All.Count || skills.Count != Skills.All.Count || Attributes.All.Any(a => !attributes.TryGetValue(a.StringId, out var x) || x < 0) || Skills.All.Any(s => !skills.TryGetValue(s.StringId, out var a) || a.Level < 0 || a.Level > 1023 || a.Focus < 0 || a.Xp < 0 || float.IsNaN(a.Xp) || float.IsInfinity(a.Xp))) throw new InvalidDataException("Invalid personal development catalog");  
            var developer = hero.HeroDeveloper;
            foreach (CharacterAttribute a in Attributes.All) SetAttribute(hero, a, attributes[a.StringId]);
            foreach (SkillObject s in Skills.All)
            {
                var value = skills[s.StringId]; hero.SetSkillValue(s, value.Level); SetXp(developer, s, value.Xp); 
                // Focus is adjusted by the difference. For example, view 3 and current 1 adds 2;
                // view 0 and current 2 removes 2.
                int need = value.Focus - developer.GetFocus(s);
                if (need > 0) developer.AddFocus(s, need, false);
                if (need < 0) developer.RemoveFocus(s, -need);
            }
            hero.Level = level; SetTotal(developer, total);
            developer.UnspentFocusPoints = focuses; developer.UnspentAttributePoints = points;
            // Marked last, so the patches engage only after every value has been written.
            authoritative = hero;
        }
        internal static void Install(Harmony harmony)
        {
            Type model = AccessTools.TypeByName("TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper.CharacterDeveloperHeroItemVM");
            // Priority First lets this prefix run before other prefixes on ApplyChanges.
            harmony.Patch(AccessTools.Method(model, "ApplyChanges"), prefix: new HarmonyMethod(typeof(NativeHeroProgress), nameof(AllowAllocation)) { priority = Priority.First });
            // Priority Last lets this postfix overwrite the hero list after other postfixes have
            // run.
            harmony.Patch(AccessTools.Method(typeof(CharacterDeveloperVM), "GetApplicableHeroes"), postfix: new HarmonyMethod(typeof(NativeHeroProgress), nameof(OwnCharacter)) { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(HeroDeveloper), "AddSkillXp"), prefix: new HarmonyMethod(typeof(NativeHeroProgress), nameof(AllowLocalXp)));
        }
        static void OwnCharacter(List<Hero> __result)
        {
            if (authoritative == null || Hero.MainHero != authoritative) return;
            // Replaces the applicable hero list so only the authoritative hero can be browsed.
            __result.Clear(); __result.Add(authoritative);
        }
        /// <summary>
        /// Returns true, letting the game apply changes, only for screens unrelated to the
        /// authoritative main hero; otherwise changes are never applied locally.
        /// </summary>
        static bool AllowAllocation(CharacterDeveloperHeroItemVM __instance)
        {
            void Notice(string message) { InformationManager.DisplayMessage(new InformationMessage(message)); }
            if (authoritative == null || Hero.MainHero != authoritative || __instance.Hero != authoritative) return true;
            // With nothing changed, the original is skipped without any notice.
            if (!__instance.IsThereAnyChanges()) { return false; }
            // Perk selections only trigger a notice; the drafted allocation is still submitted.
            if (__instance.PerkSelection.IsAnyPerkSelected()) { Notice("Сохранение перков в этом мире пока недоступно."); }
            if (!AllocationRevision.HasValue) { Notice("В этом мире распределение очков недоступно."); return false; }
            // A null draft sends nothing and shows no notice.
            var body = NativeAllocation.Draft(__instance, AllocationRevision.Value); if (body != null && Submit?.Invoke(body) != true) { Notice("Не удалось отправить выбор. Откройте экран персонажа после восстановления связи."); }
            return false;
        }
        /// <summary>
        /// Blocks XP only when the developer belongs to the authoritative hero while it is the main
        /// hero.
        /// </summary>
        static bool AllowLocalXp(HeroDeveloper __instance) { return authoritative == null || authoritative != Hero.MainHero || __instance.Hero != authoritative; }
    }
}
