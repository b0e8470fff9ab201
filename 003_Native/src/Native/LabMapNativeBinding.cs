/*
 * Builds or restores a lord, clan, character and mobile party for each actor GUID in the running
 * campaign, and can hand player control of such a party to the game. The static cache is tied to
 * one campaign. It is cleared when Campaign.Current changes or when ReleaseCampaign runs.
 * ApplyAccountCulture works only on entries AccountParty has already cached. Own points the
 * campaign's main party and player faction at a party and then runs Check, which SetSettlement
 * also runs first. Private native setters are reached through reflection.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace Zalvono.LabMap
{
    internal static class NativeBinding
    {
        /// <summary>
        /// Campaign that owns the cached entries; AccountParty compares it with Campaign.Current so
        /// cached objects never cross campaigns.
        /// </summary>
        private static Campaign campaign;
        private static readonly Dictionary<Guid, AccountObjects> Accounts = new Dictionary<Guid, AccountObjects>();
        /// <summary>
        /// Objects built for one actor, reused by later AccountParty calls; Name stores the last
        /// applied display name so a restore renames only when it changes.
        /// </summary>
        private sealed class AccountObjects
        {
            public Guid PartyId;
            public Clan Clan;
            public CharacterObject Character;
            public Hero Hero;
            public MobileParty Party;
            public string Name;
        }


        /// <summary>
        /// Clears the cache but leaves the native objects in place. If they remain in the same
        /// campaign, the next AccountParty call for that actor throws the ownership-conflict error.
        /// </summary>
        internal static void ReleaseCampaign()
        {
            Accounts.Clear();
            campaign = null;
        }

        public static MobileParty AccountParty(Guid actorId, Guid partyId, Settlement town, float x, float y, string heroName = null, bool atSea = false)
        {
            ValidatePosition(x, y);
            if (actorId == Guid.Empty || partyId == Guid.Empty || town == null || !town.IsTown)
                throw new InvalidDataException("Required account IDs and town");
            if (campaign != Campaign.Current)
            {
                Accounts.Clear(); campaign = Campaign.Current;
            }
            // Keep native object IDs short and re-run
            // under the same lab actor/party to restore rather than duplicating.
            string heroKey = "wrp_hero_" + actorId.ToString("N");
            // IDs use the 32-digit "N" form of each GUID; VerifyAccount requires the created
            // party's ID to equal partyKey, the root plus "_party_1".
            string clanKey = "wrp_clan_" + actorId.ToString("N");
            string partyRoot = "wrp_party_" + partyId.ToString("N");
            string partyKey = partyRoot + "_party_1";
            AccountObjects account;
            if (!Accounts.TryGetValue(actorId, out account))
            {
                // A new actor is refused if another cached actor already holds this party ID or if
                // the campaign already has a hero, clan or party with the derived IDs.
                if (Accounts.Values.Any(a => a.PartyId == partyId) || Hero.Find(heroKey) != null ||
                    Clan.All.Any(c => c.StringId == clanKey) || MobileParty.All.Any(p => p.StringId == partyKey))
                    throw new InvalidDataException("Account ownership conflict in local seed");
                Accounts.Add(actorId, account = new AccountObjects { PartyId = partyId });
            }
            if (account.PartyId != partyId) throw new InvalidDataException("Account party changed inside this campaign");
            // With no name given, the display is a fixed prefix plus the first 8 hex digits of the
            // actor ID, so an actor's default name is stable.
            string display = heroName ?? "Странник " + actorId.ToString("N").Substring(0, 8);
            // Restore path: objects are re-verified, and position and atSea are ignored.
            if (account.Party != null)
            {
                MobileParty restored = VerifyAccount(account, heroKey, partyKey);
                if (account.Name != display) Name(account, display);
                return restored;
            }
            // Single throws unless exactly one living hero has this ID; its clan supplies culture
            // and banner, and its character is the copy source.
            Hero template = Hero.AllAliveHeroes.Single(h => h.StringId == "lord_1_17");
            // Each ?? assignment reuses a cached object, so a retry after a failure further down
            // does not create the clan, character or hero again.
            Clan clan = account.Clan ?? (account.Clan = Clan.CreateClan(clanKey));
            clan.Culture = template.Clan.Culture;
            if (clan.Banner == null || clan.Leader == null) clan.Banner = new Banner(template.Clan.Banner.Serialize());
            CharacterObject character = account.Character ?? (account.Character = CharacterObject.CreateFrom(template.CharacterObject, null));
            Hero hero = account.Hero ?? (account.Hero = new Hero(heroKey, character, CampaignTime.YearsFromNow(-25f)));
            hero.Clan = clan; Name(account, display);
            hero.ChangeState(Hero.CharacterStates.Active);
            clan.SetLeader(hero);
            // At sea the given coordinates are ignored and the party starts at the town's gate
            // position.
            var position = atSea ? town.GatePosition : new CampaignVec2(new Vec2(x, y), true);
            account.Party = LordPartyComponent.CreateLordParty(partyRoot, hero, position, 0f, null, hero);
            return VerifyAccount(account, heroKey, partyKey);
        }

        internal static void ApplyAccountCulture(Guid actor, MobileParty party, string cultureId)
        {
            if (cultureId == null) return;
            AccountObjects account;
            // The cached entry must still link to this party, its leader and the derived clan ID
            // before any culture changes.
            if (!Accounts.TryGetValue(actor, out account) || account.Party != party ||
                account.Hero != party.LeaderHero || account.Clan != account.Hero.Clan ||
                account.Clan.StringId != "wrp_clan_" + actor.ToString("N"))
                throw new InvalidDataException("Culture ownership mismatch");
            CultureObject culture = TaleWorlds.Core.Game.Current.ObjectManager.GetObject<CultureObject>(cultureId);
            if (culture == null || !culture.IsMainCulture || cultureId == "whitewalker")
                throw new InvalidDataException("Unsupported character creation culture");
            account.Clan.Culture = culture;
            account.Hero.Culture = culture;
            // Clan and hero are already changed when this check runs, so a throw here leaves them
            // on the new culture.
            if (account.Character.Culture != culture) throw new InvalidDataException("Character culture diverged from hero culture");
        }

        private static void Name(AccountObjects account, string display)
        {
            TextObject text = new TextObject(display, null);
            account.Hero.SetName(text, text);
            TextObject clanName = new TextObject("Дом «" + display + "»", null);
            // Both clan name properties get the display wrapped in a fixed prefix and closing
            // quote.
            AccessTools.PropertySetter(typeof(Clan), "Name").Invoke(account.Clan, new object[] { clanName });
            AccessTools.PropertySetter(typeof(Clan), "InformalName").Invoke(account.Clan, new object[] { clanName });
            account.Name = display;
        }

        private static MobileParty VerifyAccount(AccountObjects account, string heroKey, string partyKey)
        {
            Hero hero = account.Hero; MobileParty party = account.Party;
            // Each link is checked in both directions (party to leader, hero to party, hero to
            // character, character to hero), plus the clan.
            if (party.StringId != partyKey || hero.StringId != heroKey || party.LeaderHero != hero ||
                hero.PartyBelongedTo != party || hero.CharacterObject != account.Character ||
                account.Character.HeroObject != hero || hero.Clan != account.Clan)
                throw new InvalidDataException("New account hero and party do not agree");
            return party;
        }

        internal static void Own(MobileParty party)
        {
            Hero hero = party.LeaderHero;
            if (hero == null || hero.PartyBelongedTo != party || hero.CharacterObject == null || hero.Clan == null)
                throw new InvalidDataException("Native ownership graph mismatch");
            // The leader graph is checked before the swap, and Check afterwards confirms that the
            // game reports this party and hero as the player's.
            AccessTools.PropertySetter(typeof(Campaign), "MainParty").Invoke(Campaign.Current, new object[] { party });
            AccessTools.PropertySetter(typeof(Campaign), "PlayerDefaultFaction").Invoke(Campaign.Current, new object[] { hero.Clan });
            TaleWorlds.Core.Game.Current.PlayerTroop = hero.CharacterObject;
            party.Party.SetAsCameraFollowParty();
            Check(party);
        }

        internal static void Check(MobileParty party)
        {
            if (party == null || MobileParty.MainParty != party || Hero.MainHero != party.LeaderHero || Hero.MainHero.PartyBelongedTo != party)
                throw new InvalidDataException("Native player does not control expected hero and party");
        }

        internal static void Place(MobileParty party, float x, float y)
        {
            ValidatePosition(x, y);
            // The position is rewritten only if it differs or is not on land.
            if (party.Position.X != x || party.Position.Y != y || !party.Position.IsOnLand)
                party.Position = new CampaignVec2(new Vec2(x, y), true);
            if (!party.IsVisible) party.IsVisible = true;
            if (!party.IsInspected) party.IsInspected = true;
        }

        internal static void SetSettlement(MobileParty own, Settlement target)
        {
            Check(own);
            Settlement previous = own.CurrentSettlement;
            if (own.CurrentSettlement != target) own.CurrentSettlement = target;
            // After the assignment, the target's party list must contain the party, and a
            // different previous settlement's list must not. Moving from A to B therefore needs
            // B.Parties to include it and A.Parties to exclude it, and a null target means
            // leaving.
            if (own.CurrentSettlement != target || (target != null && !target.Parties.Contains(own)) ||
                (previous != null && previous != target && previous.Parties.Contains(own)))
                throw new InvalidDataException("Party settlement membership did not match the confirmed view");
        }

        private static void ValidatePosition(float x, float y)
        {
            // Finite values are not range-checked here.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y))
                throw new InvalidDataException("Invalid native coordinates");
        }
    }
}
