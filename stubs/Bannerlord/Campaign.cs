// Stand-in for Bannerlord's TaleWorlds.CampaignSystem: the campaign with its heroes, clans, parties with
// positions, rosters and gold, settlements, game menus whose options can be chosen, and a flat map whose
// land and sea come from the loaded content.
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum CampaignTimeControlMode { Stop, StoppablePlay, UnstoppablePlay }

    public readonly struct CampaignTime(long ticks)
    {
        internal const long TicksPerHour = 3_600_000;
        public long NumTicks { get; } = ticks;
        public static CampaignTime Now => new(Campaign.Current?.MapTimeTracker.NumTicks ?? 0);
        public double ToHours => (double)NumTicks / TicksPerHour;
        public static CampaignTime Milliseconds(long milliseconds) => new(milliseconds);
        public static CampaignTime YearsFromNow(float years) => new(Now.NumTicks + (long)(years * 84 * 24 * TicksPerHour));
        public override string ToString() => $"{ToHours:0.####} h";
    }

    /// <summary>The campaign clock: ticks are milliseconds of campaign time.</summary>
    public sealed class MapTimeTracker
    {
        internal long NumTicks;
    }

    public readonly struct PathFaceRecord(int faceIndex, int faceGroupIndex)
    {
        public int FaceIndex { get; } = faceIndex;
        public int FaceGroupIndex { get; } = faceGroupIndex;
        public bool IsValid() => FaceIndex >= 0;
    }

    public readonly struct CampaignVec2(Vec2 position, bool isOnLand)
    {
        public float X { get; } = position.X;
        public float Y { get; } = position.Y;
        public bool IsOnLand { get; } = isOnLand;
        public PathFaceRecord Face => Campaign.Current?.MapSceneWrapper.GetFace(this) ?? new PathFaceRecord(-1, 0);
        public Vec2 ToVec2() => new(X, Y);
    }

    public sealed class CultureObject : BasicCultureObject;

    public sealed class CampaignGameStarter : IGameStarter
    {
        public void AddGameMenu(string menuId, string menuText, OnInitDelegate initDelegate,
            GameMenu.MenuOverlayType overlay = GameMenu.MenuOverlayType.None, GameMenu.MenuFlags menuFlags = GameMenu.MenuFlags.None,
            object relatedObject = null) =>
            Campaign.Current.GameMenuManager.Menus[menuId] = new GameMenu(menuId, menuText, initDelegate);

        /// <summary>
        /// In this stub, index, isRepeatable and relatedObject are ignored, so options appear in
        /// the order they were added. Bannerlord places an option at the given index.
        /// </summary>
        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition,
            GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1, bool isRepeatable = false,
            object relatedObject = null) =>
            Campaign.Current.GameMenuManager.Options(menuId).Add(new GameMenuOption(new TextObject(optionText), condition, consequence, isLeave));
    }

    public delegate void OnInitDelegate(MenuCallbackArgs args);

    public sealed class Campaign
    {
        public static Campaign Current { get; internal set; }
        public string UniqueGameId { get; internal set; }
        public CampaignTimeControlMode TimeControlMode { get; set; }
        public bool TimeControlModeLock { get; private set; }
        public MobileParty MainParty { get; private set; }
        public Clan PlayerDefaultFaction { get; private set; }
        public GameModels Models { get; } = new();
        public MapScene MapSceneWrapper { get; } = new();
        public GameMenuManager GameMenuManager { get; } = new();
        internal MapTimeTracker MapTimeTracker { get; } = new();
        internal readonly List<Hero> Heroes = [];
        internal readonly List<Clan> Clans = [];
        internal readonly List<MobileParty> Parties = [];

        public void SetTimeControlModeLock(bool isLocked) => TimeControlModeLock = isLocked;

        /// <summary>Advances the campaign clock by the frame's time unless it is stopped.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TickMapTime(float realDt)
        {
            if (TimeControlMode != CampaignTimeControlMode.Stop) MapTimeTracker.NumTicks += (long)(realDt * 1000);
        }

        /// <summary>
        /// This stub's campaign tick does nothing, whereas Bannerlord's advances the world's
        /// parties and systems each frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick() { }

        internal void SetMainParty(MobileParty party) { MainParty = party; PlayerDefaultFaction = party.LeaderHero?.Clan; }
    }

    public sealed class GameModels
    {
        public PartyNavigationModel PartyNavigationModel { get; } = new();
    }

    public enum TerrainType { Plain = 0, Water = 1 }

    public static class CampaignOptions
    {
        public enum Difficulty { VeryEasy, Easy, Realistic }

        static Difficulty value = Difficulty.Realistic;
        /// <summary>
        /// Every difficulty getter returns the fixed value Realistic in this stub. Bannerlord
        /// returns the option the player chose for the campaign.
        /// </summary>
        public static Difficulty PlayerTroopsReceivedDamage { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        public static Difficulty CombatAIDifficulty { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        public static Difficulty RecruitmentDifficulty { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        public static Difficulty PlayerMapMovementSpeed { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        public static Difficulty StealthAndDisguiseDifficulty { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        public static Difficulty PersuasionSuccessChance { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        public static Difficulty ClanMemberDeathChance { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        public static Difficulty BattleDeath { [MethodImpl(MethodImplOptions.NoInlining)] get => value; }
        /// <summary>
        /// Always false in this stub, so the life and death cycle never counts as disabled. In
        /// Bannerlord this follows the campaign option.
        /// </summary>
        public static bool IsLifeDeathCycleDisabled { [MethodImpl(MethodImplOptions.NoInlining)] get => false; }
        public static bool AutoAllocateClanMemberPerks { [MethodImpl(MethodImplOptions.NoInlining)] get => false; }
    }

    public sealed class Hero : MBObjectBase
    {
        public enum CharacterStates { NotSpawned, Active, Dead }

        readonly Dictionary<CharacterAttribute, int> attributes = [];
        Clan clan;

        public Hero(string stringId, CharacterObject character, CampaignTime birthDay)
        {
            StringId = stringId;
            CharacterObject = character;
            character.HeroObject = this;
            HeroDeveloper = new HeroDeveloper(this);
            Campaign.Current?.Heroes.Add(this);
        }

        public static Hero MainHero => Campaign.Current?.MainParty?.LeaderHero;
        public static IEnumerable<Hero> AllAliveHeroes => Campaign.Current?.Heroes.Where(h => h.HeroState != CharacterStates.Dead) ?? [];
        public static Hero Find(string stringId) => Campaign.Current?.Heroes.FirstOrDefault(h => h.StringId == stringId);

        public CharacterObject CharacterObject { get; }
        public TextObject Name { get; private set; } = new();
        public CharacterStates HeroState { get; private set; }
        public CultureObject Culture { get; set; }
        public HeroDeveloper HeroDeveloper { get; }
        public MobileParty PartyBelongedTo { get; internal set; }
        public int Gold { get; private set; }
        public int Level { get; set; }

        public Clan Clan
        {
            get => clan;
            set { clan?.Heroes.Remove(this); clan = value; value?.Heroes.Add(this); }
        }

        /// <summary>
        /// Only the full name is kept in this stub. Bannerlord also stores the first name from
        /// firstName.
        /// </summary>
        public void SetName(TextObject fullName, TextObject firstName) => Name = fullName;
        public void ChangeState(CharacterStates newState) => HeroState = newState;
        public void ChangeHeroGold(int changeAmount) => Gold = checked(Gold + changeAmount);
        public int GetAttributeValue(CharacterAttribute charAttribute) => attributes.GetValueOrDefault(charAttribute);
        void SetAttributeValueInternal(CharacterAttribute charAttribute, int value) => attributes[charAttribute] = value;
        /// <summary>
        /// Empty in this stub, so skill values never change. In Bannerlord it sets the hero's
        /// skill.
        /// </summary>
        public void SetSkillValue(SkillObject skill, int value) { }
    }

    public sealed class Clan : MBObjectBase
    {
        internal readonly List<Hero> Heroes = [];
        public static IEnumerable<Clan> All => Campaign.Current?.Clans ?? [];
        public TextObject Name { get; private set; } = new();
        public TextObject InformalName { get; private set; } = new();
        public CultureObject Culture { get; set; }
        public Banner Banner { get; set; }
        public Hero Leader { get; private set; }

        public static Clan CreateClan(string stringId)
        {
            var clan = new Clan { StringId = stringId };
            Campaign.Current.Clans.Add(clan);
            return clan;
        }

        public void SetLeader(Hero leader) => Leader = leader;
    }

    public sealed class CharacterObject : BasicCharacterObject
    {
        CultureObject culture;
        public Hero HeroObject { get; internal set; }
        public override bool IsHero => HeroObject != null;
        public override TextObject Name { get => HeroObject?.Name ?? base.Name; set => base.Name = value; }
        public CultureObject Culture { get => HeroObject?.Culture ?? culture; set => culture = value; }

        public static CharacterObject Find(string idString) => MBObjectManager.Instance.GetObject<CharacterObject>(idString);

        /// <summary>A new hero character made from a template.</summary>
        public static CharacterObject CreateFrom(CharacterObject character, object unused = null) =>
            new() { StringId = character.StringId + "_" + Guid.NewGuid().ToString("N")[..8], Name = character.Name, HitPoints = character.HitPoints, culture = character.Culture };
    }

    /// <summary>The flat map: faces are whole cells; a cell is sea when the content marks it so.</summary>
    public sealed class MapScene
    {
        internal readonly HashSet<(int, int)> Sea = [];

        internal PathFaceRecord GetFace(CampaignVec2 position)
        {
            var cell = ((int)Math.Floor(position.X), (int)Math.Floor(position.Y));
            // Faces here are grid cells whose index comes from the cell coordinates, and the
            // terrain is stored in FaceGroupIndex from the Sea set. Bannerlord reads faces and
            // their terrain from the map's navigation mesh.
            return new PathFaceRecord(Math.Abs(cell.Item1 * 100_003 + cell.Item2), Sea.Contains(cell) ? (int)TerrainType.Water : (int)TerrainType.Plain);
        }

        public TerrainType GetFaceTerrainType(PathFaceRecord face) => (TerrainType)face.FaceGroupIndex;

        /// <summary>
        /// Ignores the starting face and agent radius: a line counts as clear when no cell it
        /// passes is sea. Bannerlord tests the line on the navigation mesh.
        /// </summary>
        public bool IsLineToPointClear(PathFaceRecord startingFace, Vec2 position, Vec2 destination, float agentRadius) =>
            !Cells(position, destination).Any(Sea.Contains);

        /// <summary>A straight path over land when the line is clear.</summary>
        public bool GetPathBetweenAIFaces(PathFaceRecord startingFace, PathFaceRecord endingFace, Vec2 startingPosition,
            Vec2 endingPosition, float agentRadius, NavigationPath path, int[] excludedFaceIds, float extraCostMultiplier,
            int regionSwitchCostFromLandToSea, int regionSwitchCostFromSeaToLand)
        {
            // There is no pathfinding in this stub. The path is the destination alone, refused
            // only when a crossed cell is sea and water is excluded. Bannerlord searches the
            // navigation mesh for a route.
            if (Cells(startingPosition, endingPosition).Any(c => Sea.Contains(c) && excludedFaceIds.Contains((int)TerrainType.Water))) return false;
            path.Points.Clear();
            path.Points.Add(endingPosition);
            return true;
        }

        static IEnumerable<(int, int)> Cells(Vec2 from, Vec2 to)
        {
            var steps = (int)Math.Ceiling(Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y)));
            for (var i = 1; i <= steps; i++)
                yield return ((int)Math.Floor(from.X + (to.X - from.X) * i / steps), (int)Math.Floor(from.Y + (to.Y - from.Y) * i / steps));
        }
    }
}

namespace TaleWorlds.CampaignSystem.Map
{
    internal static class MapNamespace;
}

namespace TaleWorlds.CampaignSystem.ComponentInterfaces
{
    public sealed class PartyNavigationModel
    {
        public int[] GetInvalidTerrainTypesForNavigationType(MobileParty.NavigationType navigationType) =>
            navigationType == MobileParty.NavigationType.Naval ? [(int)TerrainType.Plain] : [(int)TerrainType.Water];
    }
}

namespace TaleWorlds.CampaignSystem.Extensions
{
    public static class Attributes
    {
        public static List<CharacterAttribute> All => MBObjectManager.Instance.GetObjectTypeList<CharacterAttribute>();
    }

    public static class Skills
    {
        public static List<SkillObject> All => MBObjectManager.Instance.GetObjectTypeList<SkillObject>();
    }
}

namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    public sealed class CharacterAttribute : PropertyObject;

    public sealed class HeroDeveloper(Hero hero)
    {
        readonly Dictionary<SkillObject, int> focus = [];
        readonly Dictionary<PropertyObject, float> xp = [];
        public Hero Hero { get; } = hero;
        public int UnspentFocusPoints { get; set; }
        public int UnspentAttributePoints { get; set; }
        public int TotalXp { get; private set; }

        public int GetFocus(SkillObject skill) => focus.GetValueOrDefault(skill);
        public float GetSkillXpProgress(SkillObject skill) => xp.GetValueOrDefault(skill);

        public void AddFocus(SkillObject skill, int changeAmount, bool checkUnspentFocusPoints = true)
        {
            if (checkUnspentFocusPoints) UnspentFocusPoints -= changeAmount;
            focus[skill] = GetFocus(skill) + changeAmount;
        }

        public void RemoveFocus(SkillObject skill, int changeAmount) => focus[skill] = GetFocus(skill) - changeAmount;
        void SetSkillXp(PropertyObject skill, float value) => xp[skill] = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddSkillXp(SkillObject skill, float rawXp, bool isAffectedByFocusFactor = true, bool shouldNotify = true)
        {
            xp[skill] = GetSkillXpProgress(skill) + rawXp;
            TotalXp += (int)rawXp;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Settlements
{
    public sealed class Settlement : MBObjectBase
    {
        public TextObject Name { get; set; } = new();
        public bool IsTown { get; set; }
        public bool IsVillage { get; set; }
        public Vec2 Position2D { get; set; }
        /// <summary>
        /// In this stub the gate is the settlement's own position, while Bannerlord settlements
        /// have a gate position of their own.
        /// </summary>
        public CampaignVec2 GatePosition => new(Position2D, true);
        public List<MobileParty> Parties { get; } = [];
        public PartyBase Party => party ??= new PartyBase(this);
        PartyBase party;
        public static List<Settlement> All => MBObjectManager.Instance.GetObjectTypeList<Settlement>();
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    public sealed class ItemRoster : IEnumerable<ItemRosterElement>
    {
        readonly Dictionary<EquipmentElement, int> counts = [];
        public int VersionNo { get; private set; }

        public void AddToCounts(EquipmentElement rosterElement, int number)
        {
            var amount = counts.GetValueOrDefault(rosterElement) + number;
            if (amount < 0) throw new InvalidOperationException("Negative item count");
            if (amount == 0) counts.Remove(rosterElement); else counts[rosterElement] = amount;
            VersionNo++;
        }

        public IEnumerator<ItemRosterElement> GetEnumerator() => counts.Select(c => new ItemRosterElement(c.Key, c.Value)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly record struct TroopRosterElement(CharacterObject Character, int Number);

    public sealed class TroopRoster
    {
        readonly List<TroopRosterElement> troops = [];
        public int VersionNo { get; private set; }
        public List<TroopRosterElement> GetTroopRoster() => [.. troops];

        public void AddToCounts(CharacterObject character, int count, bool insertAtFront = false, int woundedCount = 0, int xpChange = 0)
        {
            var at = troops.FindIndex(t => t.Character == character);
            var number = (at < 0 ? 0 : troops[at].Number) + count;
            if (number < 0) throw new InvalidOperationException("Negative troop count");
            if (at >= 0) troops.RemoveAt(at);
            if (number > 0) troops.Insert(at < 0 ? troops.Count : at, new TroopRosterElement(character, number));
            VersionNo++;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Naval
{
    public sealed class ShipUpgradePiece : MBObjectBase
    {
        public TextObject Name { get; set; } = new();
        public string Slot { get; set; }
    }

    public sealed class Ship(ShipHull shipHull)
    {
        readonly Dictionary<string, ShipUpgradePiece> pieces = [];
        PartyBase owner;
        public ShipHull ShipHull { get; } = shipHull;
        public IReadOnlyDictionary<string, ShipUpgradePiece> Pieces => pieces;

        public PartyBase Owner
        {
            get => owner;
            set { owner?.Ships.Remove(this); owner = value; value?.Ships.Add(this); }
        }

        public void SetPieceAtSlot(string slot, ShipUpgradePiece piece) => pieces[slot] = piece;
    }
}

namespace TaleWorlds.CampaignSystem.Party
{
    public sealed class PartyBase
    {
        public PartyBase(MobileParty mobileParty) => MobileParty = mobileParty;
        public PartyBase(Settlement settlement) => Settlement = settlement;
        public MobileParty MobileParty { get; }
        public Settlement Settlement { get; }
        public List<Naval.Ship> Ships { get; } = [];
        /// <summary>
        /// Both are empty in this stub, which has no camera or party visuals.
        /// </summary>
        public void SetAsCameraFollowParty() { }
        public void SetVisualAsDirty() { }
    }

    public sealed class MobileParty : MBObjectBase
    {
        public enum NavigationType { None, Default, Naval }

        Settlement currentSettlement;

        public MobileParty() => Party = new PartyBase(this);

        public static List<MobileParty> All => Campaign.Current?.Parties ?? [];
        public static MobileParty MainParty => Campaign.Current?.MainParty;
        public TextObject Name { get; set; } = new();
        public PartyBase Party { get; }
        public Hero LeaderHero { get; internal set; }
        public CampaignVec2 Position { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsInspected { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsCurrentlyAtSea { get; set; }
        public ItemRoster ItemRoster { get; } = new();
        public TroopRoster MemberRoster { get; } = new();

        public Settlement CurrentSettlement
        {
            get => currentSettlement;
            set { currentSettlement?.Parties.Remove(this); currentSettlement = value; value?.Parties.Add(this); }
        }

        public void SetSailAtPosition(CampaignVec2 position) { IsCurrentlyAtSea = true; Position = position; }
        public void SetNavalVisualAsDirty() { }
    }
}

namespace TaleWorlds.CampaignSystem.Party.PartyComponents
{
    public static class LordPartyComponent
    {
        /// <summary>A lord's party led by the hero, at the position; its id is the given id with a party number.</summary>
        public static MobileParty CreateLordParty(string stringId, Hero hero, CampaignVec2 position, float spawnRadius, Settlement spawnSettlement, Hero partyLeader)
        {
            // spawnRadius and spawnSettlement are ignored in this stub, so the party stands
            // exactly at position.
            var number = 1 + MobileParty.All.Count(p => p.StringId.StartsWith(stringId + "_party_", StringComparison.Ordinal));
            var party = new MobileParty { StringId = stringId + "_party_" + number, Name = partyLeader.Name, Position = position, LeaderHero = partyLeader };
            partyLeader.PartyBelongedTo = party;
            party.MemberRoster.AddToCounts(partyLeader.CharacterObject, 1);
            Campaign.Current.Parties.Add(party);
            return party;
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public sealed class MenuCallbackArgs(MenuContext context)
    {
        public MenuContext MenuContext { get; } = context;
        public bool IsEnabled { get; set; } = true;
        public TextObject Text { get; set; }
        public TextObject MenuTitle { get; set; }
    }

    public sealed class GameMenuOption(TextObject text, GameMenuOption.OnConditionDelegate condition,
        GameMenuOption.OnConsequenceDelegate consequence, bool isLeave)
    {
        public delegate bool OnConditionDelegate(MenuCallbackArgs args);
        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);
        public TextObject Text { get; } = text;
        internal readonly OnConditionDelegate Condition = condition;
        internal readonly OnConsequenceDelegate Consequence = consequence;
    }

    public sealed class GameMenu(string stringId, string text, OnInitDelegate init)
    {
        public enum MenuOverlayType { None }
        [Flags] public enum MenuFlags { None = 0 }
        public string StringId { get; } = stringId;
        public TextObject Text { get; } = new(text);
        internal readonly OnInitDelegate Init = init;

        public static void ActivateGameMenu(string menuId) => SwitchToMenu(menuId);

        public static void SwitchToMenu(string menuId)
        {
            var map = (GameState.MapState)Game.Current.GameStateManager.ActiveState;
            map.MenuContext = new MenuContext(Campaign.Current.GameMenuManager.Menus[menuId]);
            Campaign.Current.GameMenuManager.RefreshMenuOptionConditions(map.MenuContext);
        }
    }

    /// <summary>The open menu: its title and the options whose conditions hold, with their text and state.</summary>
    public sealed class MenuContext(GameMenu menu)
    {
        public GameMenu GameMenu { get; } = menu;
        public TextObject Title { get; internal set; }
        public List<(GameMenuOption Option, TextObject Text, bool Enabled)> Shown { get; } = [];

        public void Choose(int index)
        {
            var (option, _, enabled) = Shown[index];
            if (!enabled) throw new InvalidOperationException("Option disabled");
            option.Consequence?.Invoke(new MenuCallbackArgs(this));
        }
    }

    public sealed class GameMenuManager
    {
        internal readonly Dictionary<string, GameMenu> Menus = [];
        readonly Dictionary<string, List<GameMenuOption>> options = [];
        internal List<GameMenuOption> Options(string menuId) => options.TryGetValue(menuId, out var list) ? list : options[menuId] = [];

        public void RefreshMenuOptionConditions(MenuContext menuContext)
        {
            var menu = menuContext.GameMenu;
            var init = new MenuCallbackArgs(menuContext) { MenuTitle = menu.Text };
            menu.Init?.Invoke(init);
            menuContext.Title = init.MenuTitle;
            menuContext.Shown.Clear();
            foreach (var option in Options(menu.StringId))
            {
                var args = new MenuCallbackArgs(menuContext) { Text = option.Text };
                if (option.Condition?.Invoke(args) ?? true) menuContext.Shown.Add((option, args.Text, args.IsEnabled));
            }
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public sealed class MapState : TaleWorlds.Core.GameState
    {
        public MenuContext MenuContext { get; internal set; }
        public bool AtMenu => MenuContext != null;
        public void ExitMenuMode() => MenuContext = null;
    }
}

namespace TaleWorlds.CampaignSystem.CharacterCreationContent
{
    internal static class CharacterCreationNamespace;
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper
{
    public sealed class CharacterAttributeItemVM(CharacterAttribute attributeType, int attributeValue)
    {
        public CharacterAttribute AttributeType { get; } = attributeType;
        public int AttributeValue { get; set; } = attributeValue;
    }

    public sealed class SkillVM(SkillObject skill, int currentFocusLevel)
    {
        public SkillObject Skill { get; } = skill;
        public string SkillId => Skill.StringId;
        public int CurrentFocusLevel { get; set; } = currentFocusLevel;
    }

    public sealed class PerkSelectionVM
    {
        /// <summary>
        /// Always false in this stub. Bannerlord reports whether the player has picked a perk.
        /// </summary>
        public bool IsAnyPerkSelected() => false;
    }

    /// <summary>The character screen's hero: attributes and focus the player raises before applying.</summary>
    public sealed class CharacterDeveloperHeroItemVM
    {
        public CharacterDeveloperHeroItemVM(Hero hero)
        {
            Hero = hero;
            Attributes = Extensions.Attributes.All.Select(a => new CharacterAttributeItemVM(a, hero.GetAttributeValue(a))).ToList();
            Skills = Extensions.Skills.All.Select(s => new SkillVM(s, hero.HeroDeveloper.GetFocus(s))).ToList();
        }

        public Hero Hero { get; }
        public List<CharacterAttributeItemVM> Attributes { get; }
        public List<SkillVM> Skills { get; }
        public PerkSelectionVM PerkSelection { get; } = new();

        public bool IsThereAnyChanges() =>
            Attributes.Any(a => a.AttributeValue != Hero.GetAttributeValue(a.AttributeType)) ||
            Skills.Any(s => s.CurrentFocusLevel != Hero.HeroDeveloper.GetFocus(s.Skill));

        /// <summary>
        /// In this stub only raised focus is applied, and attribute changes and lowered focus are
        /// dropped. Bannerlord's ApplyChanges also applies attribute points.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyChanges()
        {
            foreach (var skill in Skills)
            {
                var more = skill.CurrentFocusLevel - Hero.HeroDeveloper.GetFocus(skill.Skill);
                if (more > 0) Hero.HeroDeveloper.AddFocus(skill.Skill, more);
            }
        }
    }

    public sealed class CharacterDeveloperVM
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Hero> GetApplicableHeroes() => Hero.MainHero?.Clan?.Heroes.ToList() ?? [];
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class KillCharacterAction
    {
        /// <summary>
        /// In this stub this only marks the hero dead. Bannerlord's old-age death also runs the
        /// game's full death handling.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyByOldAge(Hero victim, bool showNotification = true) => victim.ChangeState(Hero.CharacterStates.Dead);
    }

    public static class HeroCreator
    {
        /// <summary>
        /// In this stub this makes a bare child from the mother's character in the father's clan
        /// and ignores isOffspringFemale. Bannerlord builds a full hero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Hero DeliverOffSpring(Hero mother, Hero father, bool isOffspringFemale)
        {
            var child = new Hero("child_" + Guid.NewGuid().ToString("N")[..8], CharacterObject.CreateFrom(mother.CharacterObject), CampaignTime.Now) { Clan = father.Clan };
            child.ChangeState(Hero.CharacterStates.Active);
            return child;
        }
    }
}
