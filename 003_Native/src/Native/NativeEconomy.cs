/*
 * Reconciles the main party's gold, item roster and regular troop roster with a JSON view that
 * holds their complete target state. Apply first checks that the view's hero leads the main party.
 * It then uses the previous call's cached roster references, VersionNo values and JSON snapshots
 * to detect whether anything changed. When nothing changed, only gold is adjusted and Apply
 * returns false. Otherwise it computes target-minus-current differences for items, and through
 * TroopChanges for troops, applies them with AddToCounts, adjusts gold, refreshes the cache and
 * returns true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace Zalvono.LabMap {
	internal sealed class NativeEconomy {
		private MobileParty lastParty;
		private ItemRoster items;
		private TroopRoster members;
		/// <summary>
		/// Roster VersionNo values at the last full reconciliation; any game-side roster change
		/// since then moves them and forces a full pass.
		/// </summary>
		private int itemVersion, memberVersion;
		private JToken lastItems, lastTroops;

		public bool Apply(MobileParty party, JObject view, JArray observedBag = null) {
			Hero hero = party.LeaderHero;
			// The leader's StringId must be the fixed prefix followed by heroId in "N" format,
			// which is 32 hex digits without dashes.
			if (party != MobileParty.MainParty || !Guid.TryParse((string)view["heroId"], out Guid heroId) ||
					hero == null || hero.StringId != "wrp_hero_" + heroId.ToString("N")) {
				throw new InvalidDataException("Economy view does not own this party.");
			}
			// When observedBag is given, it replaces the view's itemStacks as the item target.
			JArray target = observedBag ?? view["itemStacks"] as JArray;
			if (!(view["gold"] is JToken goldToken) || goldToken.Type != JTokenType.Integer || target == null) {
				throw new InvalidDataException("Missing personal economy view.");
			}
			int wallet = (int)view["gold"];
			if (wallet < 0) {
				throw new InvalidDataException("Invalid wallet.");
			}
			// Checked arithmetic makes overflow in gold or count differences throw instead of
			// wrapping; for example, wallet 500 and hero gold 1200 give delta -700.
			checked {
				int delta = wallet - hero.Gold;
				if (lastParty == party && items == party.ItemRoster && members == party.MemberRoster &&
						items.VersionNo == itemVersion && members.VersionNo == memberVersion &&
						(lastItems == target || JToken.DeepEquals(lastItems, target)) &&
						JToken.DeepEquals(lastTroops, view["ownTroops"])) {
					// Gold is not part of the cache, so it is corrected even when the rosters are
					// unchanged.
					if (delta != 0) hero.ChangeHeroGold(delta);
					return false;
				}

				// Own-stack details are complete state, not a delta.
				Dictionary<EquipmentElement, int> changes = new Dictionary<EquipmentElement, int>();
				foreach (JToken stack in target) {
					string itemId = (string)stack["itemId"];
					string modifierId = (string)stack["modifierId"];
					ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(itemId);
					// An empty or missing modifierId means an unmodified item; a named modifier
					// that cannot be found is rejected below.
					ItemModifier modifier = string.IsNullOrEmpty(modifierId) ? null :
						MBObjectManager.Instance.GetObject<ItemModifier>(modifierId);
					if (item == null || (modifier == null && !string.IsNullOrEmpty(modifierId)) ||
							stack["quantity"] == null || stack["quantity"].Type != JTokenType.Integer ||
							(int)stack["quantity"] <= 0) {
						throw new InvalidDataException("Unknown item, modifier or quantity in world state.");
					}
					// Add throws if the target lists the same item and modifier pair twice.
					changes.Add(new EquipmentElement(item, modifier), (int)stack["quantity"]);
				}
				// Subtract the party's own stacks after adding the target stacks.
				foreach (ItemRosterElement stack in party.ItemRoster) {
					// For example, a target of 10 against 4 held gives +6, and an item held 3
					// times but absent from the target gives -3.
					changes.TryGetValue(stack.EquipmentElement, out int current);
					changes[stack.EquipmentElement] = current - stack.Amount;
				}
				// Computed before any roster mutation, so an invalid troop entry throws while the
				// item roster is still untouched.
				Dictionary<CharacterObject, int> troopChanges = TroopChanges(party, view);
				// One native add/remove per assortment; no spoils audit or dialog.
				foreach (KeyValuePair<EquipmentElement, int> change in changes.Where(pair => pair.Value != 0)) {
					party.ItemRoster.AddToCounts(change.Key, change.Value);
				}
				foreach (KeyValuePair<CharacterObject, int> change in troopChanges.Where(pair => pair.Value != 0)) {
					party.MemberRoster.AddToCounts(change.Key, change.Value, false);
				}
				if (delta != 0) hero.ChangeHeroGold(delta);
				lastParty = party;
				items = party.ItemRoster;
				itemVersion = items.VersionNo;
				members = party.MemberRoster;
				memberVersion = members.VersionNo;
				// Cloned so that later edits to the view's array cannot alter the cached snapshot.
				lastItems = observedBag ?? target.DeepClone();
				lastTroops = view["ownTroops"]?.DeepClone();
				return true;
			}
		}

		/// <summary>
		/// Builds target-minus-current counts for non-hero troops. A view without ownTroops yields
		/// no changes, so the troop roster is left alone, but a non-array ownTroops throws. Heroes
		/// are rejected in the target and skipped in the roster; for example, a target of 20 of one
		/// troop against 25 held gives -5.
		/// </summary>
		private static Dictionary<CharacterObject, int> TroopChanges(MobileParty party, JObject view) {
			Dictionary<CharacterObject, int> changes = new Dictionary<CharacterObject, int>();
			if (view.Property("ownTroops") == null) {
				return changes;
			}
			JArray target = view["ownTroops"] as JArray;
			if (target == null) {
				throw new InvalidDataException("Invalid troop roster.");
			}
			foreach (JToken element in target) {
				CharacterObject troop = MBObjectManager.Instance.GetObject<CharacterObject>((string)element["troopId"]);
				if (troop == null || troop.IsHero || element["quantity"] == null ||
						element["quantity"].Type != JTokenType.Integer || (int)element["quantity"] <= 0) {
					throw new InvalidDataException("Invalid regular troop in server roster.");
				}
				changes.Add(troop, (int)element["quantity"]);
			}
			foreach (TroopRosterElement current in party.MemberRoster.GetTroopRoster()) {
				if (current.Character.IsHero) continue;
				changes.TryGetValue(current.Character, out int number);
				changes[current.Character] = checked(number - current.Number);
			}
			return changes;
		}
	}
}
