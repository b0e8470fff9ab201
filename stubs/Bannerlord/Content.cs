// Stand-in for the module data and saves Bannerlord loads: content.json holds the objects the modules
// define (cultures, skills, items, characters, settlements, ship hulls, sea cells) and a campaign save is
// the JSON of a campaign's clans, heroes and parties, as the Coop mod's GameStateInterface loads it.
using System.Text.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Naval;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Engine
{
    public static class ModuleContent
    {
        static readonly List<(int X0, int Y0, int X1, int Y1)> sea = [];

        static IEnumerable<JsonElement> Rows(JsonElement root, string name) => root.TryGetProperty(name, out var rows) ? rows.EnumerateArray() : [];
        static string Id(JsonElement row) => row.GetProperty("id").GetString();
        static TextObject Name(JsonElement row) => new(row.TryGetProperty("name", out var name) ? name.GetString() : Id(row));

        public static void Load(string path)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var objects = MBObjectManager.Instance;
            foreach (var row in Rows(root, "cultures")) objects.RegisterObject(new CultureObject { StringId = Id(row), Name = Name(row), IsMainCulture = row.GetProperty("main").GetBoolean() });
            foreach (var row in Rows(root, "skills")) objects.RegisterObject(new SkillObject { StringId = Id(row), Name = Name(row) });
            foreach (var row in Rows(root, "attributes")) objects.RegisterObject(new CharacterAttribute { StringId = Id(row), Name = Name(row) });
            foreach (var row in Rows(root, "items")) objects.RegisterObject(new ItemObject { StringId = Id(row), Name = Name(row), Value = row.GetProperty("value").GetInt32() });
            foreach (var row in Rows(root, "modifiers")) objects.RegisterObject(new ItemModifier { StringId = Id(row), Name = Name(row) });
            foreach (var row in Rows(root, "characters"))
                objects.RegisterObject(new CharacterObject { StringId = Id(row), Name = Name(row), Culture = objects.GetObject<CultureObject>(row.GetProperty("culture").GetString()) });
            foreach (var row in Rows(root, "hulls")) objects.RegisterObject(new ShipHull { StringId = Id(row), Name = Name(row) });
            foreach (var row in Rows(root, "pieces")) objects.RegisterObject(new ShipUpgradePiece { StringId = Id(row), Name = Name(row), Slot = row.GetProperty("slot").GetString() });
            foreach (var row in Rows(root, "settlements"))
                objects.RegisterObject(new Settlement
                {
                    StringId = Id(row), Name = Name(row), IsTown = row.GetProperty("kind").GetString() == "town",
                    IsVillage = row.GetProperty("kind").GetString() == "village",
                    Position2D = new Vec2(row.GetProperty("x").GetSingle(), row.GetProperty("y").GetSingle())
                });
            foreach (var row in Rows(root, "sea")) sea.Add((row[0].GetInt32(), row[1].GetInt32(), row[2].GetInt32(), row[3].GetInt32()));
        }

        /// <summary>Loads a campaign save: a new game on its map, its sub-modules started, the map shown.</summary>
        public static void LoadCampaign(byte[] save)
        {
            using var document = JsonDocument.Parse(save);
            var root = document.RootElement;
            var objects = MBObjectManager.Instance;
            var game = Game.Create();
            var campaign = Campaign.Current = new Campaign { UniqueGameId = root.GetProperty("uniqueGameId").GetString() };
            foreach (var (x0, y0, x1, y1) in sea)
                for (var x = x0; x < x1; x++)
                    for (var y = y0; y < y1; y++) campaign.MapSceneWrapper.Sea.Add((x, y));
            var leaders = new Dictionary<Clan, string>();
            foreach (var row in Rows(root, "clans"))
            {
                var clan = Clan.CreateClan(Id(row));
                clan.Culture = objects.GetObject<CultureObject>(row.GetProperty("culture").GetString());
                clan.Banner = new Banner(row.GetProperty("banner").GetString());
                AccessClanName(clan, Name(row));
                leaders[clan] = row.GetProperty("leader").GetString();
            }
            foreach (var row in Rows(root, "heroes"))
            {
                var character = objects.GetObject<CharacterObject>(row.GetProperty("character").GetString());
                // Every hero in this stub is born thirty years before the current campaign time
                // and takes the clan's culture, where a Bannerlord save keeps each hero's own
                // birth date and culture.
                var hero = new Hero(Id(row), character, CampaignTime.YearsFromNow(-30f)) { Clan = Clan.All.Single(c => c.StringId == row.GetProperty("clan").GetString()) };
                hero.Culture = hero.Clan.Culture;
                hero.SetName(character.Name, character.Name);
                hero.ChangeState(Hero.CharacterStates.Active);
                hero.ChangeHeroGold(row.GetProperty("gold").GetInt32());
            }
            foreach (var (clan, leader) in leaders) clan.SetLeader(Hero.Find(leader));
            foreach (var row in Rows(root, "parties"))
            {
                var leader = row.TryGetProperty("leader", out var id) ? Hero.Find(id.GetString()) : null;
                var party = new MobileParty
                {
                    StringId = Id(row), LeaderHero = leader, Name = leader?.Name ?? Name(row),
                    Position = new CampaignVec2(new Vec2(row.GetProperty("x").GetSingle(), row.GetProperty("y").GetSingle()), true)
                };
                if (leader != null) { leader.PartyBelongedTo = party; party.MemberRoster.AddToCounts(leader.CharacterObject, 1); }
                if (row.TryGetProperty("troops", out var troops))
                    foreach (var troop in troops.EnumerateObject()) party.MemberRoster.AddToCounts(objects.GetObject<CharacterObject>(troop.Name), troop.Value.GetInt32());
                if (row.TryGetProperty("items", out var items))
                    foreach (var item in items.EnumerateObject()) party.ItemRoster.AddToCounts(new EquipmentElement(objects.GetObject<ItemObject>(item.Name)), item.Value.GetInt32());
                campaign.Parties.Add(party);
            }
            campaign.SetMainParty(MobileParty.All.Single(p => p.StringId == root.GetProperty("mainParty").GetString()));
            game.PlayerTroop = Hero.MainHero.CharacterObject;
            game.GameStateManager.PushState(game.GameStateManager.CreateState<MapState>());
            TaleWorlds.ScreenSystem.ScreenManager.PushScreen(new SandBox.View.Map.MapScreen());
            var starter = new CampaignGameStarter();
            foreach (var module in Module.CurrentModule.SubModules) module.OnGameStart(game, starter);
        }

        static void AccessClanName(Clan clan, TextObject name) =>
            typeof(Clan).GetProperty(nameof(Clan.Name))!.SetValue(clan, name);
    }
}

namespace GameInterface.Services.GameState.Interfaces
{
    /// <summary>Stand-in for the Coop mod's game-state service.</summary>
    public static class GameStateInterface
    {
        public static void LoadTransferredSave(byte[] saveData) => TaleWorlds.Engine.ModuleContent.LoadCampaign(saveData);
    }
}
