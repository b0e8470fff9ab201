/*
 * Overrides a fixed set of campaign option getters with values taken from a JSON world profile,
 * for as long as that profile stays bound to the current campaign. Bind validates the profile, and
 * Map resolves each getter and converts its JSON entry into the getter's return type, storing the
 * result in values. Bind then installs ReadWorldValue as a Harmony prefix on every stored getter,
 * and the static active field lets that prefix find the instance. After patching, each getter is
 * invoked to confirm the engine returns the stored value. Any failure, a null profile or Dispose
 * removes the prefixes and clears the state.
 */
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.MountAndBlade;

namespace Zalvono.LabMap {
	internal sealed class NativeDifficulty : IDisposable {
		/// <summary>
		/// The random suffix gives each instance its own Harmony id, so Unpatch with harmony.Id
		/// removes only this instance's prefixes.
		/// </summary>
		private readonly Harmony harmony = new Harmony(
			"zalvono.v2.difficulty." + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Keyed by getter MethodInfo because the prefix receives the patched getter as
		/// __originalMethod and looks it up here.
		/// </summary>
		private readonly Dictionary<MethodBase, object> values =
			new Dictionary<MethodBase, object>();
		/// <summary>
		/// Static because the Harmony prefix is static; the prefix serves values only from the
		/// instance stored here.
		/// </summary>
		private static NativeDifficulty active;
		private Campaign campaign;
		/// <summary>
		/// Together with campaign, lets a repeated Bind with an equal profile return without
		/// repatching.
		/// </summary>
		private JObject applied;
		private CampaignLifeRules lifeRules;

		internal void Bind(Campaign current, JToken token) {
			if (current == null) {
				throw new InvalidOperationException("No active campaign for world difficulty");
			}
			// A null token means the world has no difficulty profile, so the current binding is
			// removed.
			if (token == null || token.Type == JTokenType.Null) {
				Dispose();
				return;
			}
			JObject profile = token as JObject;
			// Eleven is the number of Map calls below; any key left missing after the count check
			// still fails inside Map.
			if (profile == null || profile.Count != 11) {
				throw new InvalidDataException("Invalid world difficulty profile");
			}
			if (active == this && campaign == current && JToken.DeepEquals(profile, applied)) {
				return;
			}
			// Clearing first removes earlier prefixes and empties values, so values.Add in Map
			// cannot meet a duplicate getter.
			Dispose();
			try {
				// Difficulty reads PlayerReceivedDamageDifficulty as an enum.
				Map(profile, "playerReceivedDamage", typeof(BannerlordConfig), "PlayerReceivedDamageDifficulty", typeof(CampaignOptions.Difficulty));
				Map(profile, "playerTroopsReceivedDamage", typeof(CampaignOptions), "PlayerTroopsReceivedDamage");
				Map(profile, "combatAIDifficulty", typeof(CampaignOptions), "CombatAIDifficulty");
				Map(profile, "recruitmentDifficulty", typeof(CampaignOptions), "RecruitmentDifficulty");
				Map(profile, "playerMapMovementSpeed", typeof(CampaignOptions), "PlayerMapMovementSpeed");
				Map(profile, "stealthAndDisguiseDifficulty", typeof(CampaignOptions), "StealthAndDisguiseDifficulty");
				Map(profile, "persuasionSuccessChance", typeof(CampaignOptions), "PersuasionSuccessChance");
				Map(profile, "clanMemberDeathChance", typeof(CampaignOptions), "ClanMemberDeathChance");
				Map(profile, "battleDeath", typeof(CampaignOptions), "BattleDeath");
				// Inverted: a profile value of true for birthAndDeath stores false for
				// IsLifeDeathCycleDisabled.
				Map(profile, "birthAndDeath", typeof(CampaignOptions), "IsLifeDeathCycleDisabled", null, true);
				Map(profile, "autoAllocateClanMemberPerks", typeof(CampaignOptions), "AutoAllocateClanMemberPerks");

				MethodInfo generic = AccessTools.DeclaredMethod(typeof(NativeDifficulty), "ReadWorldValue");
				foreach (MethodInfo original in values.Keys) {
					// Closing the generic prefix over the getter's return type makes its ref T
					// __result match that getter's result.
					MethodInfo replacement = generic.MakeGenericMethod(original.ReturnType);
					harmony.Patch(original, new HarmonyMethod(replacement));
				}
				campaign = current;
				applied = (JObject)profile.DeepClone();
				// Set after patching; until then every prefix finds no active instance and lets
				// the original getter run.
				active = this;
				if (!(bool)profile["birthAndDeath"]) {
					lifeRules = new CampaignLifeRules(current);
				}
				foreach (KeyValuePair<MethodBase, object> item in values) {
					// Calls each static getter through its prefix and compares the boxed values,
					// so the int or enum form chosen in Map must match exactly.
					if (!Equals(item.Key.Invoke(null, null), item.Value)) {
						throw new InvalidDataException("Engine rejected world difficulty " + item.Key.Name);
					}
				}
			} catch {
				// Rolls back any partial patching before rethrowing.
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// A bool getter accepts only a JSON boolean; every other getter needs a string naming a
		/// defined member of enumType, or of the getter's own enum type. When the getter returns
		/// int, the parsed enum member is stored as its underlying integer.
		/// </summary>
		private void Map(JObject profile, string key, Type owner, string name, Type enumType = null, bool invert = false) {
			MethodInfo property = AccessTools.PropertyGetter(owner, name) ??
				throw new MissingMethodException(owner.FullName, name);
			JToken token = profile[key];
			object value;
			if (property.ReturnType == typeof(bool) && token != null && token.Type == JTokenType.Boolean) {
				value = invert ? !(bool)token : (bool)token;
			} else {
				Type expected = enumType ?? property.ReturnType;
				if (!expected.IsEnum || token == null || token.Type != JTokenType.String ||
						!Enum.IsDefined(expected, (string)token)) {
					throw new InvalidDataException("Invalid world difficulty option " + key);
				}
				object option = Enum.Parse(expected, (string)token);
				value = property.ReturnType == typeof(int) ? Convert.ToInt32(option) : option;
			}
			values.Add(property, value);
		}

		/// <summary>
		/// Returning true runs the original getter; returning false skips it and yields the stored
		/// value. It falls through when nothing is active, when the bound campaign is not
		/// Campaign.Current, or when the getter is not mapped.
		/// </summary>
		private static bool ReadWorldValue<T>(MethodBase __originalMethod, ref T __result) {
			NativeDifficulty current = active;
			if (current == null || current.campaign != Campaign.Current || !current.values.TryGetValue(__originalMethod, out object value)) {
				return true;
			}
			__result = (T)value;
			return false;
		}

		/// <summary>
		/// Can be called repeatedly, because each step tolerates state that is already cleared; it
		/// removes only prefixes registered under this instance's id.
		/// </summary>
		public void Dispose() {
			if (active == this) {
				active = null;
			}
			lifeRules?.Dispose();
			lifeRules = null;
			foreach (MethodBase method in values.Keys) {
				harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
			}
			values.Clear();
			campaign = null;
			applied = null;
		}
	}
}
