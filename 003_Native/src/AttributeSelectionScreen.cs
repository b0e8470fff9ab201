/*
 * Computes the attribute and focus points a player has newly assigned on the character developer
 * screen and packages them as a JSON request tagged with an expected revision.
 */
namespace Zalvono.LabMap;

internal static class NativeAllocation
{
    internal static Newtonsoft.Json.Linq.JObject Draft(
        TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper.CharacterDeveloperHeroItemVM screen,
        long revision)
    {
        var attributes = new Newtonsoft.Json.Linq.JObject();
        var focus = new Newtonsoft.Json.Linq.JObject();
        foreach (var item in screen.Attributes)
        {
            // Only increases over the hero's stored value are sent, so unchanged or lowered values
            // are left out.
            var amount = item.AttributeValue - screen.Hero.GetAttributeValue(item.AttributeType);
            if (amount > 0)
            {
                attributes.Add(item.AttributeType.StringId, amount);
            }
        }

        foreach (var item in screen.Skills)
        {
            var amount = item.CurrentFocusLevel - screen.Hero.HeroDeveloper.GetFocus(item.Skill);
            if (amount > 0)
            {
                focus.Add(item.SkillId, amount);
            }
        }

        // Returns null when nothing increased, so no empty request is built.
        if (attributes.Count + focus.Count == 0)
        {
            return null;
        }
        return new Newtonsoft.Json.Linq.JObject
        {
            ["expectedRevision"] = revision,
            ["attributes"] = attributes,
            ["focus"] = focus
        };
    }
}
