/*
 * Runs the client side of a campaign whose state comes from another process, which it talks to
 * through JSON files in one shared folder. A title-menu entry loads a fixed save whose digest is
 * checked. Local campaign time is then frozen and Harmony patches stop native ticks and map
 * clicks. Each frame, Tick picks out newly arrived view, ready, clock and result files that carry
 * this session's cycle id and stream epoch. ApplyProjection binds native parties, settlement and
 * offer state from the view file. Keys, map clicks and menu options become move.json steps or
 * action.json orders. Only one order can be outstanding until ObserveOrder matches its result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SandBox.View.Map;
using SandBox.View.Map.Visuals;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using Zalvono.LocalIpc;
using Module = TaleWorlds.MountAndBlade.Module;
using Utilities = TaleWorlds.Engine.Utilities;

namespace Zalvono.LabMap {
  /// <summary>
  /// Static Harmony patches reach the live instance only through the static field active, so every
  /// patched path does nothing while no session is installed.
  /// </summary>
  internal sealed class NativeCampaignSession {
    /// <summary>
    /// Lowercase hex SHA-256 that Begin compares against the bytes of the seed save; any other file
    /// stops the bootstrap before it loads.
    /// </summary>
    const string SeedSha = "639eb9a733ea78dc551163dd4002bc72c262b0f07456214c19065a0bf9bb3678";
    /// <summary>
    /// Id of the injected title-menu entry; IncludeEntry and SelectEntry use it to find,
    /// de-duplicate and intercept that entry.
    /// </summary>
    const string OptionId = "ZalvonoRC.PrivateWorld";
    const string SettlementMenu = "wrp_v2_settlement";
    /// <summary>
    /// The instance the static patches forward to. Install sets it, and Dispose clears it only
    /// while it still points at the disposing instance.
    /// </summary>
    private static NativeCampaignSession active;
    /// <summary>
    /// Harmony patches are process-wide, so they are applied once even when later sessions are
    /// installed.
    /// </summary>
    static bool titlePatched;
    /// <summary>
    /// Random id for this instance, stamped on every written file. Incoming packets must carry it,
    /// so files left by another run in the same folder are ignored.
    /// </summary>
    readonly string cycle = Guid.NewGuid().ToString("N");
    readonly Stopwatch clock = Stopwatch.StartNew();
    bool disposed;
    bool autoJoin;
    InitialStateOption option;
    /// <summary>
    /// Starts at -1 so the first view packet of an epoch, whose revision is zero or more, passes
    /// the revision test in Tick.
    /// </summary>
    long revision = -1;
    readonly NativeDifficulty difficulty = new NativeDifficulty();
    long developmentRevision = -1;
    readonly NativeEconomy economy = new NativeEconomy();
    readonly NativeInventoryView inventoryView = new NativeInventoryView();
    readonly NativeFleet fleet = new NativeFleet();
    readonly NativeMarketSales sales = new NativeMarketSales();
    readonly NativeSpecialRecruiters specialRecruiters = new NativeSpecialRecruiters();
    readonly NativePlayerCulture cultures = new NativePlayerCulture();
    readonly NativeFleetVisual fleetVisual = new NativeFleetVisual();
    readonly NativeSeaNavigation seaRoute = new NativeSeaNavigation();
    /// <summary>
    /// Last server worldAgeMs accepted; a clock packet counts only when its value is strictly
    /// larger, so replayed or reordered samples never move the calendar back.
    /// </summary>
    long clockSample = -1;
    readonly string folder;
    readonly bool homeJoin;
    readonly bool exerciseMenu;
    long sceneAtMs;
    bool controlSampled;
    bool selected;
    bool mapReady;
    bool failed;
    bool pendingAck;
    bool screenshotPending;
    bool inputReady;
    float menuSeconds;
    /// <summary>
    /// Campaign hours captured when the map first appears; until a server calendar exists, any
    /// drift from this value fails the session.
    /// </summary>
    double frozenCampaignHours;
    string developmentEpoch;
    /// <summary>
    /// Offers of the current settlement; ShopOffer and RecruitOffer index into these arrays, and
    /// the indexes are kept in range whenever the arrays are replaced.
    /// </summary>
    JToken[] shopOffers = Array.Empty<JToken>();
    JToken[] recruitOffers = Array.Empty<JToken>();
    bool marketAvailable;
    bool pendingMineOnly;
    string lastQuay;
    NativeWorldClock serverCalendar;
    long clockReceivedAt;
    long observedMapFrames;
    long skippedLocalTicks;
    string epoch;
    bool accountView;
    bool insideTown;
    Settlement interactionTown;
    Settlement lastPromptTown;
    Dictionary<string, Settlement> settlements;
    /// <summary>
    /// Maps other players' native parties to their server party ids; rebuilt from each account
    /// packet, and the own party is never added.
    /// </summary>
    readonly Dictionary<MobileParty, string> fieldPartyIds = new Dictionary<MobileParty, string>();
    /// <summary>
    /// Maps other players' native parties to their actor ids, used as the transferItem recipient;
    /// it is rebuilt together with fieldPartyIds.
    /// </summary>
    readonly Dictionary<MobileParty, string> recipientActors = new Dictionary<MobileParty, string>();
    /// <summary>
    /// Command id of the action awaiting a result; while it is non-null, Order refuses new actions
    /// and movement stops.
    /// </summary>
    string pendingOrder;
    string pendingOperation;
    string pendingOrderEpoch;
    JToken lastShopView;
    JToken lastRecruitView;
    JObject houseOffer;
    int houseIndex;
    long serverGold;
    JArray giftStacks = new JArray();
    /// <summary>
    /// NPC snapshot revision last applied; -1 means none is applied, so the next integer revision
    /// always loads a snapshot.
    /// </summary>
    long appliedNpcRevision = -1;
    readonly NativeNpcProjection npcProjection = new NativeNpcProjection();
    int shopIndex;
    int recruitIndex;
    MobileParty owned;
    bool dedicatedFieldAvailable;
    bool siegeAvailable;
    bool banditAvailable;
    bool adminAvailable;
    bool canChooseHeroName;
    bool nameHintShown;
    JObject adminList;
    /// <summary>
    /// Waypoints for GUI movement. Tick turns the head into one unit step at most every 250 ms, and
    /// any manual input, click or unexpected position change empties it.
    /// </summary>
    readonly Queue<Vec2> route = new Queue<Vec2>();
    MobileParty fieldTarget;
    bool targetWasNear;
    long nextRouteStep;
    (int x, int y)? confirmedPosition;
    (int x, int y)? requestedPosition;
    /// <summary>
    /// Fixture-mode lookup from server party id to native StringId, built once from import.json.
    /// </summary>
    Dictionary<string, string> fixturePartyKeys;
    Settlement town;
    readonly SteamIdentity steamIdentity;
    readonly NativeEncounterMission field = new NativeEncounterMission();
    /// <summary>
    /// Latest view packet accepted while a trader or field mission covered the map; it is applied
    /// when the map state returns.
    /// </summary>
    JObject deferredMap;
    string fieldEpoch;
    long fieldRevision = -1;
    readonly ProjectionReads reads = new ProjectionReads();
    readonly FileArrival arrivals;
    long nextCalendarTick;
    readonly MapFrameTiming mapTiming = new MapFrameTiming(Stopwatch.Frequency);
    /// <summary>
    /// Account parties shown by the previous packet; parties missing from the next packet are
    /// hidden, so stale players do not stay on the map.
    /// </summary>
    HashSet<MobileParty> visibleAccountParties = new HashSet<MobileParty>();
    string connectionNotice;
    bool weddingEnabled;

    /// <summary>
    /// Indexes the offer's quantities array, so it throws when houseOffer is null; every caller
    /// checks houseOffer first.
    /// </summary>
    int HouseQuantity => (int)houseOffer["quantities"][houseIndex];

    /// <summary>
    /// Null for an empty offer list; otherwise shopIndex stays valid because it is only set by
    /// modulo cycling or by the clamped FindIndex in ApplyProjection.
    /// </summary>
    JToken ShopOffer => shopOffers.Length == 0 ? null : shopOffers[shopIndex];

    JToken RecruitOffer => recruitOffers.Length == 0 ? null : recruitOffers[recruitIndex];

    /// <summary>
    /// Marker files choose the join mode: home-world enables home join, and exercise-menu counts
    /// only when home-world is absent, so the two modes never combine.
    /// </summary>
    internal NativeCampaignSession(string folder) {
      this.folder = folder;
      homeJoin = File.Exists(Path.Combine(folder, "home-world"));
      exerciseMenu = !homeJoin && File.Exists(Path.Combine(folder, "exercise-menu"));
      steamIdentity = new SteamIdentity(folder);
      arrivals = new FileArrival(folder, reads.OnFile);
    }

    /// <summary>
    /// Idempotent teardown. closed.json is written only if the map was reached, and IO errors there
    /// are swallowed so the remaining child objects are still disposed.
    /// </summary>
    internal void Dispose() {
      if (disposed) return;
      disposed = true;
      inputReady = false;
      if (mapReady) {
        try { Write("closed.json", new { cycle }); }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
      }
      // Shared static state is reset only if this instance is still active, so disposing an older
      // session cannot unbind a newer one.
      if (active == this) { active = null; NativeHeroProgress.Reset(); NativeBinding.ReleaseCampaign(); }
      specialRecruiters.Dispose();
      npcProjection.Dispose();
      seaRoute.Cancel();
      difficulty.Dispose();
      arrivals.Dispose();
      steamIdentity.Dispose();
      field.Dispose();
    }

    /// <summary>
    /// Makes this instance the target of the static patches and builds the title entry, whose
    /// action is Begin and whose second callback always reports false with empty text.
    /// </summary>
    internal void Install(bool autoJoin) {
      this.autoJoin = autoJoin;
      active = this;
      option = new InitialStateOption(OptionId,
        new TextObject("Войти в Вестерос"), 0, Begin, () => (false, new TextObject("")));
      // The callback reports success only if Order actually wrote a request. It returns early when
      // any order is pending, so a non-null pendingOrder with the matching operation after the
      // call can only come from this call. Any silent refusal inside Order yields false.
      NativeHeroProgress.Submit = body => {
        if (!accountView || !inputReady || pendingOrder != null || field.Reserved) return false;
        Order("allocateHeroPoints", body);
        return pendingOperation == "allocateHeroPoints" && pendingOrder != null;
      };
      // Patching happens before menu-installed.json is written, so the menu entry is already wired
      // when that file appears.
      if (!titlePatched) { PatchTitle(); titlePatched = true; }
      Write("menu-installed.json", new { cycle,
        patched = "InitialStateOption.DoAction", autoJoin });
    }

    /// <summary>
    /// Installs four kinds of hooks: a postfix on the option list, a prefix on DoAction, a prefix
    /// on the map screen's left click, and prefixes on both campaign tick methods.
    /// </summary>
    static void PatchTitle() {
      var harmony = new Harmony("zalvono.local.rc.title");
      NativeHeroProgress.Install(harmony);
      // Last priority lets the postfix see the list after other postfixes have changed it, so its
      // filtering and placing first hold.
      var include = new HarmonyMethod(typeof(NativeCampaignSession), "IncludeEntry") {
        priority = Priority.Last
      };
      // First priority makes SelectEntry run before other prefixes, so selecting this entry is
      // caught before anything else can act on it.
      var select = new HarmonyMethod(typeof(NativeCampaignSession), "SelectEntry") {
        priority = Priority.First
      };
      harmony.Patch(AccessTools.Method(typeof(Module), "GetInitialStateOptions"),
        postfix: include);
      harmony.Patch(AccessTools.Method(typeof(InitialStateOption), "DoAction"),
        prefix: select);
      var clicked = AccessTools.DeclaredMethod(
        AccessTools.TypeByName("SandBox.View.Map.MapScreen"),
        "HandleLeftMouseButtonClick");
      harmony.Patch(clicked, prefix: new HarmonyMethod(
        typeof(NativeCampaignSession), "MapClick") { priority = Priority.First });
      // A Harmony prefix returning false skips the patched method, so once the map is ready both
      // native campaign tick paths stop and only server projections move the world.
      foreach (string method in new[] { "TickMapTime", "Tick" })
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Campaign), method),
          prefix: new HarmonyMethod(typeof(NativeCampaignSession), "LocalSimulationAllowed"));
    }

    /// <summary>
    /// Returns true, letting native click handling run, only when no account session exists.
    /// Otherwise it always returns false and either plans a sea route, fills the land route queue,
    /// or just stops movement.
    /// </summary>
    static bool MapClick(MapEntityVisual visualOfSelectedEntity,
        CampaignVec2 intersectionPoint) {
      var session = active;
      if (session == null || !session.accountView) return true;
      // Every click clears the current movement before any check, so even a rejected click stops
      // the party.
      session.route.Clear();
      session.seaRoute.Cancel();
      session.fieldTarget = null;
      session.targetWasNear = false;
      if (!session.inputReady || session.owned == null || session.insideTown ||
          session.field.Reserved || session.pendingOrder != null ||
          !(Game.Current.GameStateManager.ActiveState is MapState { AtMenu: false }))
        return false;
      // At sea, clicking a settlement aims at its port cell from the fleet data; clicking anything
      // else, or open water, aims at the rounded click point.
      if (session.owned.IsCurrentlyAtSea) {
        if (visualOfSelectedEntity?.IsMainEntity == true) return false;
        int targetX, targetY;
        if (visualOfSelectedEntity is SettlementVisual settlementVisual) {
          if (!session.fleet.TryPort(settlementVisual.MapEntity.Settlement.StringId, out targetX, out targetY))
            return false;
        } else {
          if (visualOfSelectedEntity != null)
            intersectionPoint = visualOfSelectedEntity.InteractionPositionForPlayer;
          // Math.Round uses banker's rounding: 12.6 becomes 13, 12.4 becomes 12 and 12.5 becomes
          // 12.
          targetX = (int)Math.Round(intersectionPoint.X);
          targetY = (int)Math.Round(intersectionPoint.Y);
        }
        // The sea route is only requested here; Tick collects the result later through
        // seaRoute.Take.
        session.seaRoute.Plan((int)session.owned.Position.X, (int)session.owned.Position.Y,
          targetX, targetY);
        return false;
      }
      // Clicking another player's party, or a bandit party while bandits are enabled, makes it the
      // field target; the party then walks to its interaction position.
      if (visualOfSelectedEntity != null) {
        if (visualOfSelectedEntity.IsMainEntity) return false;
        if (visualOfSelectedEntity is MobilePartyVisual partyVisual) {
          var party = partyVisual.MapEntity.MobileParty;
          if (party != null && (session.fieldPartyIds.ContainsKey(party) ||
              session.banditAvailable && session.npcProjection.TryBandit(party, out _)))
            session.fieldTarget = party;
        }
        intersectionPoint = visualOfSelectedEntity.InteractionPositionForPlayer;
      }
      // Land routes need both ends on land with valid navigation faces; anything else leaves the
      // queue empty.
      if (!intersectionPoint.IsOnLand) return false;
      var origin = session.owned.Position;
      if (!origin.IsOnLand || !origin.Face.IsValid() || !intersectionPoint.Face.IsValid())
        return false;
      // Terrain types invalid for default navigation are excluded from the path search; if the
      // search fails the route stays empty.
      var path = new NavigationPath();
      var blocked = Campaign.Current.Models.PartyNavigationModel
        .GetInvalidTerrainTypesForNavigationType(MobileParty.NavigationType.Default);
      if (Campaign.Current.MapSceneWrapper.GetPathBetweenAIFaces(origin.Face,
          intersectionPoint.Face, origin.ToVec2(), intersectionPoint.ToVec2(), 0.3f, path,
          blocked, 2f, 0, 0)) {
        // The path points are queued, then the exact click point, so the walk ends on the clicked
        // spot and not on the last path node.
        for (int i = 0; i < path.Size; i++) session.route.Enqueue(path[i]);
        session.route.Enqueue(intersectionPoint.ToVec2());
      }
      return false;
    }

    /// <summary>
    /// Turns the head waypoint into a unit step in each axis, dropping waypoints already reached.
    /// From (10,10) toward (13.4,8) the rounded target is (13,8), giving dx=1, dy=-1. A blocked
    /// step clears the whole route and returns false with zero deltas.
    /// </summary>
    bool NextMapStep(out int dx, out int dy) {
      dx = 0; dy = 0;
      CampaignVec2 current = owned.Position;
      while (route.Count > 0) {
        var target = route.Peek();
        dx = Math.Sign(Math.Round(target.X) - current.X);
        dy = Math.Sign(Math.Round(target.Y) - current.Y);
        // A waypoint whose rounded position equals the current cell is consumed, and the loop
        // moves on to the next one in the same call.
        if (dx == 0 && dy == 0) { route.Dequeue(); continue; }
        if (owned.IsCurrentlyAtSea) {
          // At sea only the sea grid decides; a failed check ends the route without a message,
          // unlike on land.
          if (NativeSeaNavigation.CanStep((int)current.X, (int)current.Y, dx, dy)) return true;
          route.Clear();
          break;
        }
        // On land the next cell must have a valid face, terrain allowed for default navigation,
        // and a clear line from the current face.
        var point = new Vec2(current.X + dx, current.Y + dy);
        var face = new CampaignVec2(point, true).Face;
        var invalid = Campaign.Current.Models.PartyNavigationModel
          .GetInvalidTerrainTypesForNavigationType(MobileParty.NavigationType.Default);
        if (current.Face.IsValid() && face.IsValid() &&
            Array.IndexOf(invalid, face.FaceGroupIndex) < 0 &&
            Campaign.Current.MapSceneWrapper.IsLineToPointClear(current.Face,
            current.ToVec2(), point, 0.3f))
          return true;
        route.Clear();
        InformationManager.DisplayMessage(new InformationMessage(
            "Отряд остановился у препятствия. Выберите другую точку."));
      }
      dx = 0; dy = 0;
      return false;
    }

    /// <summary>
    /// Keeps the last confirmed server position. A change to a cell other than the one this client
    /// asked for (for example, expected (6,5) but saw (9,2)) drops the route and target. Any change
    /// also clears the pending request.
    /// </summary>
    void ObservePosition(int x, int y) {
      var observed = (x, y);
      if (confirmedPosition != null && confirmedPosition.Value != observed) {
        if (requestedPosition != observed) {
          // Manual movement or navigation teleport changed the native party.
          // A GUI route must not immediately reassert itself over the player.
          route.Clear();
          fieldTarget = null;
          targetWasNear = false;
        }
        requestedPosition = null;
      }
      confirmedPosition = observed;
    }

    /// <summary>
    /// Harmony prefix for the campaign tick methods. It allows ticks until the map is ready, then
    /// counts and suppresses each one; the count is reported in native-binding.json.
    /// </summary>
    static bool LocalSimulationAllowed() {
      if (active == null || !active.mapReady) return true;
      active.skippedLocalTicks++;
      return false;
    }

    /// <summary>
    /// Registers one settlement menu whose option conditions read live session fields.
    /// ApplyProjection and ObserveOrder refresh those conditions whenever the shown data or the
    /// pending order changes.
    /// </summary>
    internal void RegisterSettlementMenu(CampaignGameStarter starter) {
      specialRecruiters.Register(starter, SettlementMenu, () =>
          inputReady && accountView && insideTown && pendingOrder == null && !field.Reserved,
        Order);
      starter.AddGameMenu(SettlementMenu, "Вы в поселении.", args => {
        args.MenuTitle = interactionTown?.Name ?? new TextObject("Поселение");
      }, GameMenu.MenuOverlayType.None, GameMenu.MenuFlags.None);
      // The condition callback sets IsEnabled and returns visibility: the option is listed only
      // when the packet enables the event and the player is inside that one town id.
      starter.AddGameMenuOption(SettlementMenu, "wrp_rescue_robb",
        "Спасти Робба Старка", args => {
          args.IsEnabled = inputReady && pendingOrder == null && !field.Reserved;
          return weddingEnabled && insideTown &&
            interactionTown?.StringId == "ROT_town3";
        }, _ => Order("joinWedding"));
      starter.AddGameMenuOption(SettlementMenu, "wrp_buy_item", "Купить товар", args => {
        // The buy option appears only in villages with at least one offer. It is disabled when the
        // item or a named modifier cannot be resolved, or stock is zero.
        if (!OptionAvailable(args) || interactionTown?.IsVillage != true ||
            ShopOffer == null) return false;
        var offer = ShopOffer;
        var item = MBObjectManager.Instance
            .GetObject<ItemObject>((string)offer["itemId"]);
        string modifierId = (string)offer["modifierId"];
        var modifier = modifierId == null ? null : MBObjectManager.Instance
            .GetObject<ItemModifier>(modifierId);
        args.IsEnabled = args.IsEnabled && item != null &&
            (modifierId == null || modifier != null) &&
            (int)offer["available"] > 0;
        // An unresolved item falls back to its raw id, so the option still shows text while
        // disabled.
        string displayed = item == null ? (string)offer["itemId"] :
            new EquipmentElement(item, modifier).GetModifiedItemName().ToString();
        args.Text = new TextObject(string.Format(
          "Купить: {0} — {1} золота (в наличии {2})",
          displayed, offer["unitPrice"], offer["available"]));
        return true;
      }, _ => Order("buyItem"));
      starter.AddGameMenuOption(SettlementMenu, "wrp_next_item", "Другой товар", args => {
        return OptionAvailable(args) && interactionTown?.IsVillage == true &&
          shopOffers.Length > 1;
      }, _ => {
        // Cycles through offers: with 3 offers the index goes 0,1,2,0. Switching to the same menu
        // re-runs every condition, so the buy text updates.
        shopIndex = (shopIndex + 1) % shopOffers.Length;
        GameMenu.SwitchToMenu(SettlementMenu);
      });
      starter.AddGameMenuOption(SettlementMenu, "wrp_recruit", "Нанять бойца", args => {
        if (!OptionAvailable(args) || RecruitOffer == null) return false;
        var offer = RecruitOffer;
        var troop = MBObjectManager.Instance
            .GetObject<CharacterObject>((string)offer["troopId"]);
        args.IsEnabled = args.IsEnabled && troop != null &&
            (int)offer["available"] > 0;
        args.Text = new TextObject(string.Format(
          "Нанять: {0} — {1} золота (доступно {2})",
          troop?.Name, offer["unitPrice"], offer["available"]));
        return true;
      }, _ => Order("recruitTroop"));
      starter.AddGameMenuOption(SettlementMenu, "wrp_next_recruit",
        "Другой тип войск", args => OptionAvailable(args) && recruitOffers.Length > 1, _ => {
        recruitIndex = (recruitIndex + 1) % recruitOffers.Length;
        GameMenu.SwitchToMenu(SettlementMenu);
      });
      starter.AddGameMenuOption(SettlementMenu, "wrp_house_recruit",
        "Найм у кастеляна", args => {
        if (!OptionAvailable(args) || houseOffer == null) return false;
        var troop = MBObjectManager.Instance.GetObject<CharacterObject>(
          (string)houseOffer["troopId"]);
        // The total is computed in long so large quantity times price cannot overflow int; for
        // example, 20 × 150 gives 3000.
        long total = (long)HouseQuantity * (int)houseOffer["unitPrice"];
        bool eligible = (bool)houseOffer["eligible"];
        // The suffix explains why the option is disabled: a refusal text when ineligible, a gold
        // message when short, otherwise empty. TrimEnd then drops the trailing space.
        string outcome = !eligible ? RefusalMessage((string)houseOffer["reason"]) :
          serverGold < total ? "Недостаточно золота." : "";
        args.IsEnabled = args.IsEnabled && eligible && troop != null &&
          serverGold >= total;
        args.Text = new TextObject(string.Format(
          "Кастелян: {0} × {1} — {2} золота. {3}", troop?.Name, HouseQuantity, total,
          outcome).TrimEnd());
        return true;
      }, _ => Order("recruitHouseTroop"));
      starter.AddGameMenuOption(SettlementMenu, "wrp_house_quantity",
        "Изменить число бойцов", args => OptionAvailable(args) &&
        houseOffer != null && (bool)houseOffer["eligible"] &&
        ((JArray)houseOffer["quantities"]).Count > 1, _ => {
        // Steps through the server-supplied quantities list; ApplyProjection resets the index to 0
        // whenever the house offer changes.
        houseIndex = (houseIndex + 1) %
          ((JArray)houseOffer["quantities"]).Count;
        GameMenu.SwitchToMenu(SettlementMenu);
      });
      fleet.Register(starter, SettlementMenu, OptionAvailable, Order);
      sales.Register(starter, SettlementMenu, args => {
        return OptionAvailable(args) && interactionTown?.IsVillage == true;
      }, Order);

      // Auction options require the packet's market flag and an actual town, not a village.
      bool Market(MenuCallbackArgs args) => OptionAvailable(args) &&
        marketAvailable && interactionTown?.IsTown == true;
      starter.AddGameMenuOption(SettlementMenu, "wrp_auction", "Городской аукцион",
        Market, _ => Order("marketLots", new JObject()));
      starter.AddGameMenuOption(SettlementMenu, "wrp_auction_sell",
        "Выставить товар на аукцион", Market,
        _ => NativePlayerMarket.ListItem(giftStacks, MarketOrders()));
      starter.AddGameMenuOption(SettlementMenu, "wrp_auction_mine", "Мои лоты", Market,
        _ => Order("marketLots", new JObject { ["mineOnly"] = true }));
      starter.AddGameMenuOption(SettlementMenu, "wrp_leave", "Покинуть поселение",
        OptionAvailable, _ => Order("leaveSettlement"), true);
    }

    /// <summary>
    /// Always returns true, so options that use it stay visible and only their enabled state
    /// changes.
    /// </summary>
    bool OptionAvailable(MenuCallbackArgs args) {
      args.IsEnabled = inputReady && accountView && insideTown && pendingOrder == null;
      return true;
    }

    /// <summary>
    /// The returned callback captures the epoch and town at creation. A market window left open
    /// across a reconnect or a move to another town cannot send orders.
    /// </summary>
    Action<string, JObject> MarketOrders() {
      string issuedEpoch = epoch; var town = interactionTown;
      return (op, body) => {
        if (epoch == issuedEpoch && ReferenceEquals(interactionTown, town) &&
            insideTown) Order(op, body);
      };
    }

    /// <summary>
    /// Checks each operation's rules, builds the action.json body and records it as pending. Any
    /// failed check returns silently without writing. Requests are refused while any order is
    /// pending or a previous action.json is still present.
    /// </summary>
    void Order(string op, JObject args = null) {
      if (!inputReady || !accountView || pendingOrder != null ||
          File.Exists(Path.Combine(folder, "action.json"))) return;
      // A fresh id per request; ObserveOrder accepts only a result carrying this id.
      string commandId = Guid.NewGuid().ToString("D");
      var body = new JObject { ["cycle"] = cycle, ["streamEpoch"] = epoch,
        ["commandId"] = commandId, ["op"] = op };
      if (op == "joinWedding") {
        if (!weddingEnabled || interactionTown?.StringId != "ROT_town3" ||
            !insideTown || field.Reserved) return;
      } else if (NativePlayerMarket.IsOrder(op)) {
        if (!insideTown || interactionTown?.IsTown != true || !marketAvailable ||
            args == null) return;
        // Stored so that a later marketLots result opens the browser in own-lots mode when it was
        // asked for.
        pendingMineOnly = (bool?)args["mineOnly"] ?? false;
        foreach (var field in args.Properties()) body.Add(field.Name, field.Value.DeepClone());
      } else if (NativeFleet.IsOrder(op) || op == "sellItem") {
        if (args == null) return;
        foreach (var field in args.Properties()) body.Add(field.Name, field.Value.DeepClone());
      } else if (op == "transferItem") {
        // A transfer is sent only when its recipient equals the actor of the party currently
        // targeted, so a stale gift dialog cannot address a different player.
        if (args == null || fieldTarget == null ||
            !recipientActors.TryGetValue(fieldTarget, out string actor) ||
            actor != (string)args["toActorId"]) return;
        foreach (string field in new[] { "toActorId", "itemId", "modifierId", "quantity" })
          body[field] = args[field]?.DeepClone();
      } else if (op == "chooseHeroCulture") {
        // CanChoose receives the id even when args is null, so a missing culture is decided there.
        string cultureId = (string)args?["cultureId"];
        if (!cultures.CanChoose(cultureId)) return;
        body["cultureId"] = cultureId;
      } else if (op == "chooseHeroName") {
        if (!canChooseHeroName || args == null) return;
        body["name"] = (string)args["name"];
      } else if (op == "meetSpecialRecruiter" || op == "recruitSpecialTroop") {
        if (!specialRecruiters.InMission || args == null || !insideTown ||
            (string)args["townId"] != interactionTown?.StringId) return;
        foreach (var field in args.Properties()) body.Add(field.Name,
          field.Value.DeepClone());
      } else if (op == "allocateHeroPoints") {
        // A stale allocation screen is rejected before sending: its expected revision must equal
        // the revision last applied from hero-progress.json.
        if (args == null ||
            NativeHeroProgress.AllocationRevision != (long?)args["expectedRevision"]) return;
        foreach (string field in new[] { "expectedRevision", "attributes", "focus" })
          body[field] = args[field].DeepClone();
      } else if (op == "adminGrantSkillXp") {
        // The skill must appear in the last admin roster's skill list, compared ordinally.
        if (!adminAvailable || args == null ||
            adminList?["adminSkillIds"] is not JArray skills ||
            !skills.Values<string>().Contains((string)args["skillId"],
              StringComparer.Ordinal)) return;
        foreach (string field in new[] { "targetActorId", "skillId", "rawXp" })
          body[field] = args[field].DeepClone();
      } else if (op == "storyStatus" || op == "startStory") {
        if (!adminAvailable || (bool?)adminList?["storyAvailable"] != true) return;
        if (op == "startStory") {
          if (args?["storyId"]?.Type != JTokenType.String) return;
          body["storyId"] = (string)args["storyId"];
          // The extra flag is sent only for this one story id and is false unless the argument is
          // exactly true.
          if ((string)body["storyId"] == "red_wedding")
            body["allowRobbDeath"] = (bool?)args["allowRobbDeath"] == true;
        }
      } else if (op == "adminRoster" || op == "adminAction" || op == "adminBan" ||
          op == "adminResolve" || op == "adminGameplay") {
        if (!adminAvailable) return;
        if (args != null) foreach (var field in args.Properties()) body.Add(field.Name, field.Value.DeepClone());
      } else if (op == "siegeTargets" || op == "startSiege") {
        if (!AtSiegeGate()) return;
        body["townId"] = interactionTown.StringId;
        if (op == "startSiege") {
          // The defender id must parse as a non-empty GUID in D format, and is re-serialized in
          // that format.
          if (!Guid.TryParseExact((string)args?["targetPartyId"], "D", out var partyId) ||
              partyId == Guid.Empty) return;
          body["targetPartyId"] = partyId.ToString("D");
        }
      } else if (op == "startBanditEncounter") {
        if (!banditAvailable || fieldTarget == null ||
            !npcProjection.TryBandit(fieldTarget, out string nativeKey)) return;
        body["nativeKey"] = nativeKey;
      } else if (op == "startEncounter") {
        if (!dedicatedFieldAvailable || fieldTarget == null ||
            !fieldPartyIds.TryGetValue(fieldTarget, out string targetId)) return;
        body["targetPartyId"] = targetId;
      } else if (op == "returnFromEncounter") {
        // Without a finished encounter the id is sent as JSON null.
        body["encounterId"] = field.Result?.ToString("D");
      } else if (op != "leaveSettlement") {
        if (interactionTown == null) return;
        body["townId"] = interactionTown.StringId;
      }
      if (op == "buyItem") {
        if (ShopOffer == null) return;
        body["itemId"] = (string)ShopOffer["itemId"];
        body["modifierId"] = ShopOffer["modifierId"].DeepClone();
        // The shown unit price travels with the request, and the server may answer with
        // price_changed.
        body["acceptedUnitPrice"] = (int)ShopOffer["unitPrice"];
        body["quantity"] = 1;
      }
      if (op == "recruitTroop") {
        if (RecruitOffer == null) return;
        body["troopId"] = (string)RecruitOffer["troopId"];
        body["quantity"] = 1;
      }
      if (op == "recruitHouseTroop") {
        // Conditions from the menu are checked again, because the packet may have changed between
        // drawing the option and clicking it.
        if (houseOffer == null || !(bool)houseOffer["eligible"] ||
            interactionTown.StringId != (string)houseOffer["townId"] ||
            serverGold < (long)HouseQuantity * (int)houseOffer["unitPrice"]) return;
        body["npcId"] = (string)houseOffer["npcId"];
        body["troopId"] = (string)houseOffer["troopId"];
        body["quantity"] = HouseQuantity;
        body["acceptedUnitPrice"] = (int)houseOffer["unitPrice"];
      }
      // The file is written before the pending fields are set; if writing throws, Tick's handler
      // fails the session and the pending fields stay as they were.
      Write("action.json", body);
      pendingOrder = commandId;
      pendingOperation = op;
      pendingOrderEpoch = epoch;
    }

    /// <summary>
    /// Matches action-result.json to the pending order by command id, cycle and request epoch, then
    /// reports the outcome. It shows a message or opens the window the result feeds, and writes
    /// native-order.json. Unmatched results are left for a later frame.
    /// </summary>
    void ObserveOrder() {
      if (pendingOrder == null) return;
      var result = Read("action-result.json");
      if (result == null || (string)result["commandId"] != pendingOrder ||
          (string)result["cycle"] != cycle ||
          ((string)result["requestStreamEpoch"] ?? (string)result["streamEpoch"]) != pendingOrderEpoch) return;
      bool ok = (bool)result["ok"];
      // A result from a different stream epoch is acknowledged as foreign with no message. This
      // waits until input is ready, the local epoch has moved off the request's epoch, and no
      // action.json is outstanding.
      if ((string)result["streamEpoch"] != epoch) {
        if (!inputReady || pendingOrderEpoch == epoch || File.Exists(Path.Combine(folder, "action.json"))) return;
        Write("native-order.json", new { cycle, streamEpoch = epoch, accepted = ok,
          operation = pendingOperation, foreign = true, code = (string)result["code"] });
        pendingOrder = null; pendingOperation = null; pendingOrderEpoch = null;
        return;
      }
      // Success text depends on the operation, and any operation not listed falls through to the
      // leave-settlement text. Failures map the server code through RefusalMessage.
      string message = ok ? pendingOperation == "buyItem" ? "Товар куплен."
        : NativeFleet.IsOrder(pendingOperation) ? NativeFleet.Confirmed(pendingOperation)
        : pendingOperation == "listMarketLot" ? "Ваш лот выставлен на аукцион."
        : pendingOperation == "buyMarketLot" ? "Покупка добавлена в инвентарь."
        : pendingOperation == "cancelMarketLot" ? "Остаток лота возвращён в инвентарь."
        : pendingOperation == "sellItem" ? "Товар продан, золото зачислено."
        : pendingOperation == "transferItem" ? "Предметы переданы."
        : pendingOperation == "chooseHeroName" ? "Имя героя сохранено."
        : pendingOperation == "chooseHeroCulture" ? "Культура героя и клана сохранена."
        : pendingOperation == "startSiege" ? "Сервер готовит штурм Винтерфелла."
        : pendingOperation is "startEncounter" or "startBanditEncounter" ? "Сервер готовит сражение."
        : pendingOperation == "joinWedding" ? "Сервер готовит спасение Робба Старка."
        : pendingOperation == "returnFromEncounter" ? "Ваш отряд вернулся на карту."
        : pendingOperation == "recruitTroop" ? "Боец поступил в отряд."
        : pendingOperation == "recruitHouseTroop" ? "Бойцы кастеляна поступили в ваш отряд."
        : pendingOperation == "enterSettlement" ? "Вы вошли в поселение."
        : "Вы покинули поселение." : RefusalMessage((string)result["code"], pendingOperation);
      bool silentAdmin = pendingOperation == "adminResolve";
      bool adminShown = ok && (pendingOperation == "adminRoster" || silentAdmin) &&
        result["adminResult"] is JObject;
      bool siegeShown = ok && pendingOperation == "siegeTargets";
      bool marketShown = ok && pendingOperation == "marketLots";
      bool storyShown = ok && pendingOperation == "storyStatus" && result["adminResult"] is JObject;
      // Operations whose result opens its own window skip the popup; some successes replace the
      // generic text inside this branch.
      if (!adminShown && !siegeShown && !marketShown && !storyShown) {
        if (ok && pendingOperation == "startStory") message =
            "Команда принята. Текущий статус доступен в списке сюжетных событий.";
        if (ok && pendingOperation == "adminGrantSkillXp") message =
            "Сервер начислил опыт выбранному персонажу.";
        if (ok && pendingOperation == "allocateHeroPoints") message =
            "Сервер сохранил очки характеристик и фокуса.";
        if (ok && pendingOperation == "meetSpecialRecruiter") message =
            "Знакомство сохранено. Вы можете обратиться к этому торговцу при следующем визите.";
        if (ok && pendingOperation == "recruitSpecialTroop") message =
            "Нанятые бойцы зачислены в ваш отряд.";
        if (ok && (pendingOperation == "adminAction" ||
            pendingOperation == "adminBan" || pendingOperation == "adminGameplay"))
          message = "Сервер подтвердил действие администратора.";
        if (ok && pendingOperation == "adminGameplay" && result["adminResult"] is JObject gameplay)
          message = (string)gameplay["action"] switch {
            "setPersonalMode" => (bool)gameplay["personalMode"] ? "Личные читы включены для вашего героя." : "Личные читы выключены.",
            "grantItem" or "personalItem" => "Предметы добавлены в инвентарь.",
            "grantGold" or "personalGold" => "Золото зачислено.",
            "bring" or "teleportTo" => "Отряд перемещён.",
            _ => message
          };
        InformationManager.DisplayMessage(new InformationMessage(message));
      }
      Write("native-order.json", new { cycle, streamEpoch = epoch, accepted = ok,
        operation = pendingOperation, code = (string)result["code"] });
      // Pending state is cleared before any window opens, so that window's callbacks can issue
      // orders at once.
      pendingOrder = null; pendingOperation = null; pendingOrderEpoch = null;
      if (storyShown) {
        string shownEpoch = epoch;
        NativeAdministration.Stories((JObject)result["adminResult"], args => {
          if (epoch == shownEpoch && inputReady && !field.Reserved &&
              Game.Current.GameStateManager.ActiveState is MapState)
            Order("startStory", args);
        });
        return;
      }
      if (marketShown) {
        // Market results are shown only if the player is still inside the town the result names.
        if (insideTown && result["marketResult"] is JObject market &&
            (string)market["townId"] == interactionTown?.StringId)
          NativePlayerMarket.Browse(market, pendingMineOnly, MarketOrders());
        return;
      }
      if (siegeShown) {
        ShowSiegeTargets(result["siegeResult"] as JObject); return;
      }
      // A roster result replaces the stored list. A silent lookup keeps the stored list and opens
      // the lookup view only when the stored role is owner.
      if (adminShown) {
        var roster = (JObject)result["adminResult"];
        string shownEpoch = epoch;
        if (!silentAdmin) adminList = roster;
        if (adminList == null || (silentAdmin && (string)adminList["role"] != "owner")) return;
        // Every admin callback checks again that the epoch it opened under still holds, input is
        // ready, no field reservation exists and the map state is active, before ordering.
        NativeAdministration.Open(adminList, (action, id, minutes) => {
          if (epoch != shownEpoch || !inputReady || field.Reserved ||
              !(Game.Current.GameStateManager.ActiveState is MapState)) return;
          var body = new JObject { ["action"] = action, ["targetActorId"] = id };
          if (action == "ban") body["durationMinutes"] = minutes;
          Order(action == "ban" ? "adminBan" : "adminAction", body);
        }, steamId => {
          if (epoch != shownEpoch || !inputReady || field.Reserved ||
              !(Game.Current.GameStateManager.ActiveState is MapState)) return;
          Order("adminResolve", new JObject { ["steamId"] = steamId });
        }, after => {
          if (epoch != shownEpoch || !inputReady || field.Reserved ||
              !(Game.Current.GameStateManager.ActiveState is MapState)) return;
          Order("adminRoster", new JObject { ["afterActorId"] = after });
        }, silentAdmin ? new JObject { ["actorId"] = (string)roster["actorId"],
            ["lookup"] = true } : null, command => {
          if (epoch != shownEpoch || !inputReady || field.Reserved ||
              !(Game.Current.GameStateManager.ActiveState is MapState)) return;
          Order((string)command["action"] == "grantSkillXp"
            ? "adminGrantSkillXp" : "adminGameplay", command);
        }, () => {
          if (epoch == shownEpoch && inputReady && !field.Reserved &&
              Game.Current.GameStateManager.ActiveState is MapState)
            Order("storyStatus", null);
        });
      }
      // The settlement menu is refreshed so options disabled by the pending order become enabled
      // again.
      if (Game.Current.GameStateManager.ActiveState is MapState refreshed &&
          refreshed.MenuContext?.GameMenu?.StringId == SettlementMenu) {
        Campaign.Current.GameMenuManager.RefreshMenuOptionConditions(refreshed.MenuContext);
      }
    }

    /// <summary>
    /// The siege option needs the packet flag, ready account input, the party on land outside any
    /// settlement, the interaction town being that one id, and the map not in a menu.
    /// </summary>
    bool AtSiegeGate() => siegeAvailable && inputReady && accountView && !insideTown &&
      !field.Reserved && owned != null && !owned.IsCurrentlyAtSea &&
      interactionTown?.StringId == "town_B2" &&
      (Game.Current?.GameStateManager.ActiveState as MapState)?.AtMenu == false;

    /// <summary>
    /// Builds a one-choice list from the result's targets, skipping entries without a valid
    /// non-empty GUID; an unnamed party is labelled with the first 8 hex digits of its id.
    /// </summary>
    void ShowSiegeTargets(JObject result) {
      if (!AtSiegeGate() || (string)result?["townId"] != interactionTown.StringId) return;
      var targets = new List<InquiryElement>();
      if (result["targets"] is JArray values)
        foreach (var target in values.OfType<JObject>()) {
          if (!Guid.TryParseExact((string)target["partyId"], "D", out var partyId) ||
              partyId == Guid.Empty) continue;
          string heroName = (string)target["heroName"];
          targets.Add(new InquiryElement(partyId,
            string.IsNullOrWhiteSpace(heroName) ? "Отряд " + partyId.ToString("N").Substring(0, 8) : heroName,
            null));
        }
      // With no usable defender only a message is shown, and no dialog opens.
      if (targets.Count == 0) {
        InformationManager.DisplayMessage(new InformationMessage(
          "В Винтерфелле сейчас нет доступных защитников."));
        return;
      }
      string shownEpoch = epoch;
      MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
        "Штурм Винтерфелла", "Выберите отряд защитников.", targets, true, 1, 1,
        "Начать штурм", "Отмена", selection => {
          // The choice is acted on only if exactly one entry is chosen and the gate and epoch
          // still hold when the dialog closes.
          if (selection.Count != 1 || epoch != shownEpoch || !AtSiegeGate()) return;
          Order("startSiege", new JObject { ["targetPartyId"] =
            ((Guid)selection[0].Identifier).ToString("D") });
        }, _ => {}), false, false);
    }

    /// <summary>
    /// Codes are matched case-insensitively; a null or unknown code gives the generic refusal. A
    /// few codes word their text by the operation that failed.
    /// </summary>
    static string RefusalMessage(string code, string operation = null) =>
      code?.ToLowerInvariant() switch {
        "recruiter_not_met" => "Сначала поговорите с торговцем в его зале или таверне.",
        "special_unavailable" => "Торговец недоступен в этом месте.",
      "stale_allocation" => "Распределение уже изменилось. Откройте экран персонажа ещё раз.",
      "insufficient_points" => "Недостаточно свободных очков характеристик или фокуса.",
      "invalid_allocation" => "Выбранное распределение превышает доступный предел.",
      "hold_full" => "В трюме не хватает места.",
      "insufficient_cargo" => "В трюме недостаточно груза.",
      "wrong_port" or "not_at_quay" => "Для причаливания подведите корабль к пристани.",
      "not_in_port" => "Для этого действия нужно войти в порт.",
      "ship_unavailable" => "Корабль недоступен в этом порту.",
      "hull_not_offered" or "invalid_offer" => "Выбранного корабля нет на этой верфи.",
      "ship_not_at_sea" => "Это судно уже у причала.",
      "out_of_stock" => "На верфи больше нет судов этого типа.",
      "insufficient_funds" => "Недостаточно золота для покупки корабля.",
      "insufficient_items" => operation == "sellItem"
        ? "Этого количества уже нет в вашем инвентаре."
        : "В вашем инвентаре не хватает груза.",
      "party_at_sea" => operation == "adminGameplay"
        ? "Перемещение станет доступно, когда оба отряда будут на суше."
        : "Сначала пришвартуйте корабль.",
      "hero_name_required" => "Выберите имя героя перед первой продажей.",
      "lot_quantity_changed" => "Количество изменилось. Откройте список лотов ещё раз.",
      "lot_unavailable" => "Лот уже куплен или снят с продажи.",
      "market_lot_limit" => "Достигнут предел в 64 активных лота.",
      "market_payout_unavailable" => "Сейчас продавцу нельзя зачислить эту сумму.",
      "market_town_required" => "Городской аукцион доступен внутри города.",
      "npc_market_unavailable" => "Торговля с местными жителями доступна в деревне.",
      "not_lot_owner" => "Снять лот может только продавец.",
      "own_lot" => "Это ваш лот. Его можно снять с продажи.",
      "inventory_full" => "В инвентаре нет места для этого количества.",
      "price_changed" => operation == "sellItem"
        ? "Цена изменилась. Подтвердите новую цену продажи."
        : "Цена изменилась. Проверьте новую цену перед покупкой.",
      "town_funds_low" => "У городского торговца не хватает золота.",
      "stock_full" => "На городском складе больше нет места.",
      "invalid_hero_name" =>
        "Введите имя из 2–32 букв. Между словами можно поставить пробел, апостроф или дефис.",
      "hero_already_named" => "У этого героя уже есть имя.",
      "culture_already_chosen" => "У героя уже есть постоянная культура.",
      "culture_unavailable" => "Эта культура недоступна для выбора.",
      "forbidden" or "admin_forbidden" => "У этого Steam-аккаунта нет необходимых прав.",
      "unknown_actor" => "В этом мире нет игрока с таким SteamID64.",
      "target_offline" => "Игрок уже покинул сервер.",
      "personal_mode_disabled" => "Включите личные читы в меню администратора.",
      "no_safe_landing" => "Нет безопасной точки для перемещения. Попробуйте снова на открытой карте.",
      "in_settlement" => operation == "adminGameplay"
        ? "Перемещаемый игрок должен сначала выйти из поселения."
        : "Для полевого боя оба отряда должны выйти из поселения.",
      "invalid_quantity" or "numeric_overflow" => "Количество выходит за допустимые пределы.",
      "unknown_item" => "Этого предмета нет в списке выдачи.",
      "offer_unavailable" or "insufficient_stock" => "Товара больше нет в продаже.",
      "insufficient_gold" => "Недостаточно золота.",
      "house_state_unknown" => "Сервер уточняет условия найма в этом владении.",
      "enlisted" => "Во время службы в чужом отряде найм недоступен.",
      "requires_iron_throne" => "Найм доступен правителю королевства.",
      "relation_too_low" => "Для найма нужны отношения с домом не ниже 30.",
      "under_siege" => "Найм закрыт до конца осады.",
      "house_recruit_unavailable" => "У этого кастеляна нет выбранных бойцов.",
      "roster_overflow" or "invalid_recruit_quantity" => "Выберите другое число бойцов.",
      "siege_unavailable" or "siege_scene_unavailable" => "Штурм здесь недоступен.",
      "siege_not_active" => "Сейчас Винтерфелл не в осаде.",
      "siege_wrong_side" => "Ваш отряд не принадлежит осаждающей стороне.",
      "defender_not_inside" => "Выбранный защитник больше недоступен.",
      "siege_roster_unsupported" => "Состав отряда пока не поддерживается для штурма.",
      "siege_site_reserved" => "В Винтерфелле уже идёт штурм.",
      "party_not_nearby" => "Отряд уже отошёл. Подойдите ближе.",
      "target_not_visible" or "field_player_required" =>
        "Выберите отряд игрока, который сейчас на карте.",
      "field_roster_unsupported" => "Этот состав войск пока недоступен для боя.",
      "party_in_encounter" => "Один из отрядов уже участвует в сражении.",
      "not_in_settlement" or "outside_town" => "Для этого действия нужно войти в поселение.",
      "stale_stream" => "Связь обновилась. Проверьте состояние отряда перед повтором действия.",
      _ => "Сервер отклонил действие."
      };

    /// <summary>
    /// Postfix on the option list: puts this session's entry first and removes any other copy of it
    /// and the entry with id "Join Coop Game".
    /// </summary>
    static void IncludeEntry(ref IEnumerable<InitialStateOption> __result) {
      if (active == null) return;
      __result = new[] { active.option }.Concat(
        __result.Where(o => o.Id != OptionId && o.Id != "Join Coop Game"));
    }

    /// <summary>
    /// Prefix on DoAction: for this session's entry it runs Begin and returns false so the native
    /// action is skipped; other entries run as usual.
    /// </summary>
    static bool SelectEntry(InitialStateOption __instance) {
      if (active == null || __instance.Id != OptionId) return true;
      active.Begin();
      return false;
    }

    /// <summary>
    /// One-shot bootstrap: selected is set before any work, so a second click never re-enters even
    /// after a failure. The seed must be an absolute path whose SHA-256 matches SeedSha. It is then
    /// handed to a static LoadTransferredSave(byte[]) found by reflection. Any exception marks the
    /// session failed.
    /// </summary>
    void Begin() {
      if (disposed || selected || active != this) return;
      try {
        selected = true;
        // The environment variable is read only in home-join mode; otherwise, or when it is empty,
        // the seed is day-one.sav in the shared folder.
        string explicitSeed = homeJoin ?
            Environment.GetEnvironmentVariable("WRP_NATIVE_PACKAGE_SEED") : null;
        string seed = string.IsNullOrEmpty(explicitSeed) ?
            Path.Combine(folder, "day-one.sav") : explicitSeed;
        if (!Path.IsPathRooted(seed)) throw new InvalidDataException("Expected absolute local seed path");
        byte[] data = File.ReadAllBytes(seed);
        using (var hash = SHA256.Create())
          if (BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "")
              .ToLowerInvariant() != SeedSha) throw new InvalidDataException("Native bootstrap digest");
        Write("menu-selected.json", new { cycle,
          bytes = data.Length, day1 = 0 });
        MethodInfo load = AccessTools.DeclaredMethod(AccessTools.TypeByName(
          "GameInterface.Services.GameState.Interfaces.GameStateInterface"),
          "LoadTransferredSave", new[] { typeof(byte[]) });
        if (load == null || !load.IsStatic) throw new MissingMethodException(
          "friends-019 LoadTransferredSave");
        load.Invoke(null, new object[] { data });
      } catch (Exception failure) {
        Fail(failure, "local-native-bootstrap");
      }
    }

    /// <summary>
    /// Each frame runs in phases: frame timing and identity upkeep, then auto-join before
    /// selection, trader mission handling, field battle handling, and finally the map phase. Any
    /// exception stops all later ticks through Fail.
    /// </summary>
    internal void Tick(float dt) {
      if (disposed || failed) return;
      try {
        var frameState = Game.Current?.GameStateManager?.ActiveState as MapState;
        // Only frames where the map is interactive count toward the timing report, and failing to
        // write that report is ignored.
        if (mapTiming.Begin(Stopwatch.GetTimestamp(), inputReady && mapReady &&
            frameState != null && !frameState.AtMenu && !field.InField))
          try { Write("map-frame-timing.json", mapTiming.Report()); }
          catch (IOException) {} catch (UnauthorizedAccessException) {}
        steamIdentity.Tick(cycle);
        if (!selected) {
          var state = GameStateManager.Current?.ActiveState ??
            Module.CurrentModule.GlobalGameStateManager?.ActiveState;
          // Auto-join waits until more than 2 seconds of title-screen time have passed, about 120
          // frames at 60 fps. Single throws if the entry is missing. DoAction then reaches Begin
          // through the SelectEntry prefix.
          if (state is InitialState && autoJoin && (homeJoin || exerciseMenu)) {
            menuSeconds += dt;
            if (menuSeconds > 2f) {
              var entry = Module.CurrentModule.GetInitialStateOptions().Single(
                x => x.Id == OptionId);
              if (exerciseMenu)
                Utilities.TakeScreenshotAsPng(Path.Combine(folder, "main-menu.png"));
              entry.DoAction();
            }
          }
          return;
        }
        // While a special recruiter mission covers the map, view packets are kept in deferredMap,
        // not applied, and acknowledged with surface trader. Ready and order results are still
        // read.
        if (mapReady && specialRecruiters.InMission &&
            !(Game.Current?.GameStateManager?.ActiveState is MapState)) {
          var arrival = reads.Take(clock.ElapsedMilliseconds,
            Arrival.View | Arrival.Ready | Arrival.Order);
          if ((arrival & Arrival.Ready) != 0) {
            var ready = Read("ready.json");
            inputReady = ready != null && (string)ready["cycle"] == cycle &&
              (string)ready["streamEpoch"] == epoch;
          }
          if ((arrival & Arrival.View) != 0) {
            var packet = Read("view.json");
            if (packet != null && (string)packet["cycle"] == cycle &&
                (string)packet["bindingMode"] == "account" &&
                ((string)packet["streamEpoch"] != fieldEpoch ||
                  (long)packet["revision"] > fieldRevision)) {
              // A packet from a new epoch blocks input until a ready file for that epoch arrives.
              if ((string)packet["streamEpoch"] != epoch) inputReady = false;
              specialRecruiters.Observe(packet);
              deferredMap = packet;
              fieldEpoch = (string)packet["streamEpoch"];
              fieldRevision = (long)packet["revision"];
              Write("applied.json", new { cycle, streamEpoch = fieldEpoch,
                revision = fieldRevision, surface = "trader" });
            }
          }
          ObserveOrder();
          specialRecruiters.Tick();
          return;
        }
        if (mapReady && field.InField &&
            !(Game.Current?.GameStateManager?.ActiveState is MapState)) {
          var arrival = reads.Take(clock.ElapsedMilliseconds, Arrival.View);
          // A closed connection reported with a ready file shuts the battle world down.
          if ((arrival & Arrival.Ready) != 0 &&
              ConnectionState(Read("ready.json")) == "closed") field.CloseWorld();
          if ((arrival & Arrival.View) != 0) {
            var packet = Read("view.json");
            if (packet != null && (string)packet["cycle"] == cycle &&
                ((string)packet["streamEpoch"] != fieldEpoch ||
                  (long)packet["revision"] > fieldRevision)) {
              if ((string)packet["bindingMode"] == "account")
                inventoryView.Observe(packet);
              field.Observe(packet);
              deferredMap = packet;
              fieldEpoch = (string)packet["streamEpoch"];
              fieldRevision = (long)packet["revision"];
              Write("applied.json", new { cycle, streamEpoch = fieldEpoch,
                revision = fieldRevision, surface = "field" });
            }
          }
          // The false argument is passed while the battle scene is active, unlike the map phase,
          // which passes an account-and-idle flag.
          field.Tick(false);
          return;
        }
        if (!(Game.Current?.GameStateManager?.ActiveState is MapState mapState) ||
            Campaign.Current == null) return;
        specialRecruiters.ReturnToMap();
        if (field.InField) field.Tick(false);
        // A packet received off-map is applied once the map returns. The off-map trackers are then
        // reset, so the next mission accepts any revision again.
        if (deferredMap != null) {
          Apply(deferredMap);
          deferredMap = null; fieldRevision = -1; fieldEpoch = null;
        }
        // Time is forced to stop every map frame, not only once, so nothing can leave the campaign
        // running.
        Campaign.Current.TimeControlMode = CampaignTimeControlMode.Stop;
        // First map frame only: index settlements, check the loaded campaign's unique id, lock
        // time control and record the frozen hours. scene.json is then written with process and
        // screen details.
        if (!mapReady) {
          settlements = Settlement.All.ToDictionary(t => t.StringId, StringComparer.Ordinal);
          town = settlements["town_B2"];
          if (Campaign.Current.UniqueGameId != "IJk5acnQFsBy")
            throw new InvalidDataException("Wrong local seed");
          Campaign.Current.SetTimeControlModeLock(true);
          frozenCampaignHours = CampaignTime.Now.ToHours;
          mapReady = true;
          sceneAtMs = clock.ElapsedMilliseconds;
          using (var process = Process.GetCurrentProcess())
            Write("scene.json", new { cycle, processId = process.Id,
              createdUtc = process.StartTime.ToUniversalTime().Ticks,
              sceneAtMs = clock.ElapsedMilliseconds, map = true,
              stateType = Game.Current.GameStateManager.ActiveState.GetType().FullName,
              topScreen = ScreenManager.TopScreen?.GetType().FullName,
              town = town.StringId });
        }
        // With the only-menu marker, a screenshot is taken on the fifth map frame.
        if (++observedMapFrames == 5 &&
            File.Exists(Path.Combine(folder, "only-menu"))) {
          Utilities.TakeScreenshotAsPng(Path.Combine(folder, "native-map.png"));
        }
        // Until a server clock sample arrives, any local advance of campaign time is treated as a
        // broken freeze and fails the session.
        if (serverCalendar == null)
          if (CampaignTime.Now.ToHours != frozenCampaignHours)
            throw new InvalidDataException("Local campaign clock advanced during projection");
        // ApplyProjection sets pendingAck. The acknowledgement is written on the next map frame
        // after ownership is checked again, so applied.json follows a frame drawn with the
        // projection.
        if (pendingAck) {
          AssertOwner();
          Write("applied.json", new { cycle, streamEpoch = epoch,
            revision, sceneAtMs = clock.ElapsedMilliseconds });
          pendingAck = false;
          screenshotPending = exerciseMenu;
        }
        if (screenshotPending && !File.Exists(Path.Combine(folder, "native-map.png"))) {
          screenshotPending = false;
          Utilities.TakeScreenshotAsPng(Path.Combine(folder, "native-map.png"));
        }
        // The requested arrival mask depends on whether input is ready and whether an order is
        // pending; the returned flags decide which files are read this frame.
        var mapArrival = reads.Take(clock.ElapsedMilliseconds, (inputReady
          ? Arrival.None : Arrival.View | Arrival.Ready) |
          (pendingOrder == null ? Arrival.None : Arrival.Order));
        if (accountView && (mapArrival & Arrival.Clock) != 0) {
          var clockPacket = Read("clock.json");
          if (clockPacket != null && (string)clockPacket["cycle"] == cycle &&
              (string)clockPacket["streamEpoch"] == epoch &&
              clockPacket["worldAgeMs"]?.Type == JTokenType.Integer &&
              (long)clockPacket["worldAgeMs"] > clockSample) {
            clockSample = (long)clockPacket["worldAgeMs"];
            clockReceivedAt = clock.ElapsedMilliseconds;
            serverCalendar ??= new NativeWorldClock();
          }
        }
        if (accountView && serverCalendar != null && clock.ElapsedMilliseconds >= nextCalendarTick) {
          // The calendar is projected from the last sample plus time since receipt, capped at 2 s.
          // Sample 100000 received at 5000 ms gives 100600 at 5600 ms, but 102000 from 7000 ms on.
          // Checked arithmetic turns overflow into a failure. The projection runs at most every
          // 100 ms.
          serverCalendar.Project(checked(clockSample + Math.Min(2000L,
            clock.ElapsedMilliseconds - clockReceivedAt)));
          nextCalendarTick = clock.ElapsedMilliseconds + 100;
        }
        if ((mapArrival & Arrival.View) != 0) {
          var packet = Read("view.json");
          if (packet != null && (string)packet["cycle"] == cycle &&
              ((string)packet["streamEpoch"] != epoch ||
                (long)packet["revision"] > revision)) Apply(packet);
        }
        if ((mapArrival & (Arrival.View | Arrival.Ready)) != 0) {
          var ready = Read("ready.json");
          string state = ConnectionState(ready);
          // Input is ready only when no connection state is set, the cycle matches and the ready
          // file names the current, non-empty epoch.
          inputReady = state == null && ready != null && (string)ready["cycle"] == cycle &&
            !string.IsNullOrEmpty(epoch) && (string)ready["streamEpoch"] == epoch;
          if (state == "closed") field.CloseWorld();
          // Notices appear only when the state changes, and the restored notice only once after a
          // state had been shown.
          if (state != null && state != connectionNotice) {
            connectionNotice = state;
            InformationManager.DisplayMessage(new InformationMessage(state == "reconnecting"
              ? "Связь с миром прервана. Восстанавливаем соединение…"
              : "Соединение с миром закрыто. Повторите вход через лаунчер."));
          } else if (inputReady && connectionNotice != null) {
            connectionNotice = null;
            InformationManager.DisplayMessage(new InformationMessage(
              "Соединение восстановлено. Отряд снова под вашим управлением."));
          }
        }
        if ((mapArrival & (Arrival.View | Arrival.Order)) != 0) ObserveOrder();
        // Without ready input or a bound party, every queued land and sea movement is dropped.
        if (!inputReady || owned == null) { route.Clear(); seaRoute.Cancel(); return; }
        // While any popup is open, keys are not handled here, so presses meant for the popup do
        // not move the party.
        if (InformationManager.IsAnyInquiryActive()) return;
        string cultureEpoch = epoch;
        // When the culture chooser takes the frame, movement is cleared and the rest of the frame
        // is skipped.
        if (cultures.Tick(() => inputReady && accountView && epoch == cultureEpoch &&
            !field.Reserved && pendingOrder == null, id => Order("chooseHeroCulture",
              new JObject { ["cultureId"] = id }))) { route.Clear(); return; }
        // Written once: milliseconds from the first map frame to the first frame the player could
        // control the map screen.
        if (!controlSampled && accountView && !field.Reserved && pendingOrder == null &&
            ScreenManager.TopScreen is MapScreen) {
          controlSampled = true;
          try { Write("join-control.json", new { elapsedMs =
            clock.ElapsedMilliseconds - sceneAtMs }); }
          catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
        // The F2 dialog accepts 2 to 32 characters of Latin or Cyrillic letters, with single
        // spaces, apostrophes or hyphens only between letter runs. "Ab Cd" passes; "A", "Ab  Cd"
        // and "Ab-" fail.
        if (canChooseHeroName && !field.Reserved && pendingOrder == null) {
          if (!nameHintShown) {
            InformationManager.DisplayMessage(new InformationMessage(
              "Нажмите F2, чтобы дать имя своему герою."));
            nameHintShown = true;
          }
          if (Input.IsKeyPressed(InputKey.F2)) {
            string shownEpoch = epoch; route.Clear();
            InformationManager.ShowTextInquiry(new TextInquiryData(
              "Имя героя", "Выберите постоянное имя на карте. Его увидят другие игроки.",
              true, true, "Сохранить", "Позже",
              value => { if (epoch == shownEpoch && !field.Reserved)
                  Order("chooseHeroName", new JObject { ["name"] = value }); }, () => {},
              false, value => Tuple.Create(value != null && value.Length >= 2 &&
                value.Length <= 32 && Regex.IsMatch(value,
                  @"\A[A-Za-zА-Яа-яЁё]+(?:[ '-][A-Za-zА-Яа-яЁё]+)*\z"),
                "Введите от 2 до 32 букв с пробелами, дефисами или апострофами между словами.")),
              false, false);
            return;
          }
        }
        // F10 requests a fresh admin roster; its result opens the admin window in ObserveOrder.
        if (adminAvailable && !field.Reserved && Input.IsKeyPressed(InputKey.F10)) {
          route.Clear(); Order("adminRoster"); return;
        }
        // The battle helper may start its own flow only for an account view with no pending order
        // and no unacknowledged projection.
        field.Tick(accountView && pendingOrder == null && !pendingAck);
        if (field.InField) { route.Clear(); return; }
        // While an encounter is reserved the party stays put; once a result exists, Enter asks to
        // return to the map.
        if (field.Reserved) {
          route.Clear();
          if (field.Result != null && Input.IsKeyPressed(InputKey.Enter))
            Order("returnFromEncounter");
          return;
        }
        if (accountView) {
          // Being inside a town per the server forces the settlement menu open, and while any menu
          // shows, movement and quay tracking are reset.
          if (insideTown && !mapState.AtMenu)
            GameMenu.ActivateGameMenu(SettlementMenu);
          if (insideTown || mapState.AtMenu) { route.Clear(); seaRoute.Cancel(); lastQuay = null; return; }
          if (owned.IsCurrentlyAtSea) {
            // At sea the docking prompt appears once per newly reached quay, and Enter docks
            // there.
            string quay = fleet.Quay((int)owned.Position.X, (int)owned.Position.Y);
            if (quay != null && quay != lastQuay && settlements.TryGetValue(quay, out var targetTown))
              InformationManager.DisplayMessage(new InformationMessage(string.Format(
                "Пришвартоваться в порту {0} — Enter.", targetTown.Name)));
            lastQuay = quay;
            if (quay != null && Input.IsKeyPressed(InputKey.Enter))
              fleet.Dock(quay, Order);
          } else if (interactionTown != null && interactionTown != lastPromptTown) {
            InformationManager.DisplayMessage(new InformationMessage(string.Format(
              "Войти: {0} — Enter.", interactionTown.Name) +
              (AtSiegeGate() ? " H — выбрать защитника для штурма." : "")));
          }
          lastPromptTown = interactionTown;
          if (fieldTarget != null && !owned.IsCurrentlyAtSea) {
            // Near means within one unit on both axes: a party at (10,10) is near a target at
            // (11,9) but not one at (12,10). The prompt fires only when the party first comes
            // near.
            bool near = Math.Abs(owned.Position.X - fieldTarget.Position.X) <= 1f &&
                Math.Abs(owned.Position.Y - fieldTarget.Position.Y) <= 1f;
            bool bandit = banditAvailable &&
              npcProjection.TryBandit(fieldTarget, out _);
            // Bandits allow only an attack. Player parties allow item transfer, and a fight as
            // well when dedicated field battles are enabled.
            if (near && !targetWasNear)
              InformationManager.DisplayMessage(new InformationMessage(bandit
                ? "Разбойники рядом. F — напасть."
                : dedicatedFieldAvailable
                  ? "Отряд рядом. G — передать предметы, F — начать сражение."
                  : "Отряд рядом. G — передать предметы."));
            targetWasNear = near;
            if (near && Input.IsKeyPressed(InputKey.F))
              Order(bandit ? "startBanditEncounter" : "startEncounter");
            if (near && pendingOrder == null && Input.IsKeyPressed(InputKey.G) &&
                recipientActors.TryGetValue(fieldTarget, out var recipient)) {
              string shownEpoch = epoch;
              var chosen = fieldTarget;
              route.Clear();
              // The gift dialog's callback checks again that the epoch, input, reservation, town
              // status, target identity and one-unit distance still hold before sending.
              NativeItemGift.Open(chosen.Name.ToString(), giftStacks, args => {
                if (epoch != shownEpoch || !inputReady || field.Reserved || insideTown ||
                    !ReferenceEquals(fieldTarget, chosen) || Math.Abs(owned.Position.X -
                      chosen.Position.X) > 1f || Math.Abs(owned.Position.Y -
                      chosen.Position.Y) > 1f) {
                  InformationManager.DisplayMessage(new InformationMessage(
                    "Отряд больше недоступен для передачи."));
                  return;
                }
                args["toActorId"] = recipient;
                Order("transferItem", args);
              });
              return;
            }
          }
          if (Input.IsKeyPressed(InputKey.H) && AtSiegeGate()) Order("siegeTargets");
          if (!owned.IsCurrentlyAtSea && interactionTown != null &&
              Input.IsKeyPressed(InputKey.Enter)) Order("enterSettlement");
          // A pending order, including one just issued above, halts movement for the frame.
          if (pendingOrder != null) { route.Clear(); return; }
        }
        // IsKeyPressed fires once per press, so each arrow press gives one step. Right wins over
        // Left and Up over Down when both are pressed.
        int dx = Input.IsKeyPressed(InputKey.Right) ? 1 :
          Input.IsKeyPressed(InputKey.Left) ? -1 : 0;
        int dy = Input.IsKeyPressed(InputKey.Up) ? 1 :
          Input.IsKeyPressed(InputKey.Down) ? -1 : 0;
        if (dx != 0 || dy != 0) {
          route.Clear();
          seaRoute.Cancel();
        }
        // Take receives the route queue; a true return with routeFound false means the sea planner
        // found no path.
        if (owned.IsCurrentlyAtSea && seaRoute.Take((int)owned.Position.X,
            (int)owned.Position.Y, route, out bool routeFound) && !routeFound)
          InformationManager.DisplayMessage(new InformationMessage(
            "Морской путь к этой точке не найден."));
        // An unconsumed move.json blocks further steps, so at most one step is in flight at a
        // time.
        if (File.Exists(Path.Combine(folder, "move.json"))) return;
        // Route steps are spaced at least 250 ms apart and wait while a projection is still
        // unacknowledged.
        if (dx == 0 && dy == 0 && route.Count > 0 && !pendingAck &&
            clock.ElapsedMilliseconds >= nextRouteStep && NextMapStep(out dx, out dy))
          nextRouteStep = clock.ElapsedMilliseconds + 250;
        if (dx != 0 || dy != 0) {
          if (accountView) {
            int x = (int)owned.Position.X, y = (int)owned.Position.Y;
            // At sea a step into a cell the sea grid rejects is dropped without writing.
            if (owned.IsCurrentlyAtSea && !NativeSeaNavigation.CanStep(x, y, dx, dy))
              return;
            Write("move.json", new { cycle, streamEpoch = epoch, dx, dy, fromX = x, fromY = y });
            // The expected cell is recorded for ObservePosition: from (10,10) with dx=1, dy=0 it
            // expects (11,10).
            requestedPosition = (x + dx, y + dy);
          } else {
            Write("move.json", new { cycle, streamEpoch = epoch, dx, dy });
          }
        }
      } catch (Exception exception) {
        Fail(exception, "native-campaign-projection");
      }
    }

    /// <summary>
    /// Apply time is recorded in the timing report even when the projection throws.
    /// </summary>
    void Apply(JObject packet) {
      long start = Stopwatch.GetTimestamp();
      try { ApplyProjection(packet); }
      finally { mapTiming.Applied(Stopwatch.GetTimestamp() - start); }
    }

    /// <summary>
    /// Checks a view packet and binds it to native state: parties, ownership, hero progress,
    /// inventory, fleet, market, offers, settlement membership, NPCs and visibility. epoch,
    /// revision and pendingAck change only after every check has passed.
    /// </summary>
    void ApplyProjection(JObject packet) {
      var rows = (JArray)packet["parties"];
      bool account = (string)packet["bindingMode"] == "account";
      weddingEnabled = (bool?)packet["weddingEnabled"] ?? false;
      var current = packet.Property("currentSettlementId");
      // An account packet must include currentSettlementId, either as null (outside) or as the id
      // of a known settlement.
      if (account && (current == null || (current.Value.Type != JTokenType.Null &&
          (current.Value.Type != JTokenType.String || !settlements.ContainsKey((string)current.Value)))))
        throw new InvalidDataException("Missing or invalid server settlement membership");
      // Single throws unless exactly one row has the packet's self id.
      var source = rows.Single(r => (string)r["id"] == (string)packet["self"]);
      // The own row's actor must equal the packet's hero id, and the packet's town key must be the
      // one town this client binds.
      if (account && ((string)source["actorId"] != (string)packet["heroId"] ||
          (string)packet["townKey"] != "town_B2"))
        throw new InvalidDataException("Authenticated actor does not own this party");
      // Packets not in account mode are accepted only with the fixture-projection marker file
      // present.
      if (!account && !File.Exists(Path.Combine(folder, "fixture-projection")))
        throw new InvalidDataException("A server-issued account view is required");
      if (!account && fixturePartyKeys == null) {
        var import = Read("import.json") ?? throw new InvalidDataException("No native ID catalog");
        fixturePartyKeys = ((JArray)import["entities"]).Where(r => (string)r["kind"] == "party")
          .ToDictionary(r => (string)r["id"], r => (string)r["nativeId"]);
      }
      // Account rows become native parties through NativeBinding, using parsed GUIDs, position,
      // hero name and whether a ship hull is present. Fixture rows are looked up by StringId,
      // where Single demands exactly one match.
      var parties = rows.Select(r => (id: (string)r["id"], actorId: (string)r["actorId"],
        party: account ? NativeBinding.AccountParty(Guid.Parse((string)r["actorId"]),
          Guid.Parse((string)r["id"]), town, (float)r["x"], (float)r["y"],
          (string)r["heroName"], (string)r["shipHull"] != null) :
        MobileParty.All.Single(p => p.StringId == fixturePartyKeys[(string)r["id"]]),
        hull: (string)r["shipHull"], model: (string)r["shipModel"],
        own: (string)r["id"] == (string)packet["self"], x: (float)r["x"], y: (float)r["y"])).ToArray();
      var owner = parties.Single(p => p.own).party;
      // The owned party must have a leader who belongs to it and has a character and a clan.
      var leader = owner.LeaderHero ?? throw new InvalidDataException("Native party has no leader");
      if (leader.PartyBelongedTo != owner || leader.CharacterObject == null || leader.Clan == null)
        throw new InvalidDataException("Native ownership graph mismatch");
      string packetEpoch = (string)packet["streamEpoch"];
      if (string.IsNullOrEmpty(packetEpoch)) throw new InvalidDataException("Missing stream epoch");
      // A new owner or epoch resets movement, prompts, admin data and input readiness. The pending
      // order is dropped only for a new owner; on an epoch change alone it stays so ObserveOrder
      // can settle it as foreign.
      if (owned != owner || epoch != packetEpoch) {
        confirmedPosition = null;
        seaRoute.Cancel();
        lastQuay = null;
        requestedPosition = null;
        adminList = null;
        route.Clear();
        fieldTarget = null;
        targetWasNear = false;
        inputReady = false;
        if (account) difficulty.Bind(Campaign.Current, packet["difficulty"]);
        if (owned != owner) { pendingOrder = null; pendingOperation = null;
          pendingOrderEpoch = null; }
        NativeHeroProgress.AllocationRevision = null;
        lastPromptTown = null;
        NativeBinding.Own(owner);
        owned = owner;
      }
      accountView = account;
      if (account) {
        cultures.Observe(Guid.Parse((string)source["actorId"]), owner,
          packet["heroCulture"]);
        long? progressRevision = (long?)packet["heroProgressRevision"];
        // Hero progress is reread only when its revision changes. If the file does not match
        // cycle, epoch, actor and revision, nothing is recorded and it is tried again on the next
        // packet.
        if (progressRevision != null && (developmentEpoch != packetEpoch ||
            developmentRevision != progressRevision.Value)) {
          var progress = Read("hero-progress.json");
          if (progress != null && (string)progress["cycle"] == cycle &&
              (string)progress["streamEpoch"] == packetEpoch &&
              (string)progress["actorId"] == (string)source["actorId"] &&
              (long?)progress["revision"] == progressRevision.Value) {
            NativeHeroProgress.Apply(leader, Guid.Parse((string)source["actorId"]),
              (JObject)progress["view"]);
            // The allocation revision is set only when the file reports allocation as enabled;
            // otherwise hero point submissions are refused.
            NativeHeroProgress.AllocationRevision = (bool?)progress["heroAllocation"] == true
              ? (long?)progress["view"]["allocationRevision"] : null;
            developmentEpoch = packetEpoch;
            developmentRevision = progressRevision.Value;
          }
        }
        ObservePosition((int)source["x"], (int)source["y"]);
        var stacks = inventoryView.Observe(packet);
        giftStacks = stacks;
        bool fleetChanged = fleet.Observe(packet, stacks);
        bool marketChanged = sales.Observe(packet);
        specialRecruiters.Observe(packet);
        var offers = (JArray)packet["recruitOffers"] ??
          throw new InvalidDataException("Missing town recruitment offers");
        var priorHouse = houseOffer; long priorGold = serverGold;
        houseOffer = packet["houseRecruitment"] as JObject;
        serverGold = (long)packet["gold"];
        // A changed house offer resets the chosen quantity to the first entry, since the old index
        // may not exist in the new list.
        if (!JToken.DeepEquals(priorHouse, houseOffer)) houseIndex = 0;
        insideTown = current.Value.Type != JTokenType.Null;
        // The interaction town is the current settlement when inside, otherwise the packet's
        // nearby town, which may be null.
        string targetId = insideTown ? (string)current.Value : (string)packet["nearbyTownId"];
        Settlement target = null;
        if (targetId != null && !settlements.TryGetValue(targetId, out target))
          throw new InvalidDataException("Unknown settlement in server projection: " + targetId);
        // When the town is unchanged, the previously selected troop and item stay selected. If the
        // troop was "b" in sorted [a,b,c] the index stays 1; if it vanished, FindIndex gives -1,
        // clamped to 0.
        string priorTroop = ReferenceEquals(interactionTown, target) ? (string)RecruitOffer?["troopId"] : null;
        JToken priorItem = ReferenceEquals(interactionTown, target) ? ShopOffer : null;
        shopOffers = insideTown && packet["shopItems"] is JArray shop ? shop.ToArray() : Array.Empty<JToken>();
        shopIndex = Math.Max(0, Array.FindIndex(shopOffers, r => priorItem != null &&
          (string)r["itemId"] == (string)priorItem["itemId"] &&
          (string)r["modifierId"] == (string)priorItem["modifierId"]));
        interactionTown = target;
        // Recruit offers are filtered to the current town and sorted ordinally, so cycling order
        // is stable between packets.
        recruitOffers = offers.Where(r => insideTown && (string)r["townId"] == targetId)
          .OrderBy(r => (string)r["troopId"], StringComparer.Ordinal).ToArray();
        recruitIndex = Math.Max(0, Array.FindIndex(recruitOffers,
          r => (string)r["troopId"] == priorTroop));
        NativeBinding.SetSettlement(owner, insideTown ? target : null);
        economy.Apply(owner, packet, stacks);
        var mapState = (MapState)Game.Current.GameStateManager.ActiveState;
        // An open settlement menu closes when the player is no longer inside; otherwise it is
        // refreshed only if shown offers, gold, fleet or market data changed.
        if (mapState.MenuContext?.GameMenu?.StringId == SettlementMenu) {
          if (!insideTown) mapState.ExitMenuMode();
          else if (!JToken.DeepEquals(lastShopView, packet["shopItems"]) ||
            !JToken.DeepEquals(lastRecruitView, offers) ||
            !JToken.DeepEquals(priorHouse, houseOffer) || priorGold != serverGold ||
            fleetChanged || marketChanged)
            Campaign.Current.GameMenuManager.RefreshMenuOptionConditions(mapState.MenuContext);
        }
        lastShopView = packet["shopItems"];
        lastRecruitView = offers;
      }
      foreach (var row in parties) {
        if (account) fleetVisual.Place(row.party, row.x, row.y, row.hull, row.model);
        else NativeBinding.Place(row.party, row.x, row.y);
      }
      if (account) {
        var presentedParties = new HashSet<MobileParty>(parties.Select(row => row.party));
        marketAvailable = (bool?)packet["marketAvailable"] == true;
        banditAvailable = (bool?)packet["banditAvailable"] == true;
        siegeAvailable = (bool?)packet["siegeAvailable"] == true;
        dedicatedFieldAvailable = (bool?)packet["dedicatedFieldAvailable"] == true;
        adminAvailable = (bool?)packet["adminAvailable"] == true;
        canChooseHeroName = (bool?)packet["canChooseHeroName"] == true;
        // Target lookups are rebuilt from scratch so parties that left the view cannot stay
        // selectable.
        fieldPartyIds.Clear();
        recipientActors.Clear();
        foreach (var row in parties) if (!row.own) {
          fieldPartyIds[row.party] = row.id;
          recipientActors[row.party] = row.actorId;
        }
        // Parties shown by the previous packet but missing now are hidden and uninspected.
        foreach (var hidden in visibleAccountParties)
          if (!presentedParties.Contains(hidden)) {
            hidden.IsInspected = false; hidden.IsVisible = false;
          }
        visibleAccountParties = presentedParties;
        // epoch still holds the previous value here. A new epoch without an NPC revision clears
        // any applied NPC projection by applying an empty list.
        if (appliedNpcRevision >= 0 && packetEpoch != epoch &&
            packet["nativeNpcRevision"]?.Type != JTokenType.Integer) {
          npcProjection.Apply(new JArray(), owned);
          appliedNpcRevision = -1;
        }
        if (packet["nativeNpcRevision"]?.Type == JTokenType.Integer) {
          long npcRevision = (long)packet["nativeNpcRevision"];
          // The NPC snapshot is reread when its revision changes or the registry reports a change.
          // It is applied only if its cycle, epoch and revision all match.
          if (npcRevision != appliedNpcRevision ||
              npcProjection.RegistryChanged) {
            var snapshot = Read("npc-view.json");
            if (snapshot != null && (string)snapshot["cycle"] == cycle &&
                (string)snapshot["streamEpoch"] == packetEpoch &&
                (long?)snapshot["revision"] == npcRevision &&
                snapshot["parties"] is JArray actors) {
              npcProjection.Apply(actors, owned);
              appliedNpcRevision = npcRevision;
            }
          }
        }
        // The field target is dropped when inside a town, during the player's own encounter, or
        // when the party is neither a listed player nor a valid bandit.
        if (fieldTarget != null && (insideTown ||
            packet["ownEncounter"] is JObject ||
            (!fieldPartyIds.ContainsKey(fieldTarget) &&
              (!banditAvailable || !npcProjection.TryBandit(fieldTarget, out _)))))
          { fieldTarget = null; targetWasNear = false; }
      }
      // Ownership is checked again after all binding, before the epoch and revision are committed.
      AssertOwner();
      field.Observe(packet);
      epoch = packetEpoch;
      revision = (long)packet["revision"];
      pendingAck = true;
      // Diagnostic snapshot of the binding: whether the owned party and leader are the main ones,
      // position, row counts, campaign hours, map frames and skipped ticks.
      Write("native-binding.json", new { cycle, streamEpoch = epoch, revision,
        leader = Hero.MainHero == owned.LeaderHero,
        party = MobileParty.MainParty == owned,
        townKey = town.StringId,
        nativeCurrent = owned.CurrentSettlement?.StringId, rows = parties.Length,
        npcRows = npcProjection.Unresolved,
        x = owned.Position.X, y = owned.Position.Y,
        nativeAgeHours = CampaignTime.Now.ToHours, frames = observedMapFrames,
        localTicksSkipped = skippedLocalTicks,
        topScreen = ScreenManager.TopScreen?.GetType().FullName});
    }

    void AssertOwner() => NativeBinding.Check(owned);

    /// <summary>
    /// A bridge-ended file for this cycle always means closed. Otherwise the ready file's
    /// connection value is used, and null means a normal connection.
    /// </summary>
    string ConnectionState(JObject ready) {
      var ended = Read("bridge-ended.json");
      if (ended != null && (string)ended["cycle"] == cycle) return "closed";
      if (ready == null || (string)ready["cycle"] != cycle) return null;
      return (string)ready["connection"];
    }

    /// <summary>
    /// Returns null for a missing file. Share flags let the other process write, replace or delete
    /// the file while it is being read. Unparsable JSON throws, which Tick turns into a failure.
    /// </summary>
    JObject Read(string name) {
      string path = Path.Combine(folder, name);
      if (!File.Exists(path)) return null;
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
               FileShare.Read | FileShare.Write | FileShare.Delete))
      using (var reader = new StreamReader(stream))
        return JObject.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Writes to a temporary file and then swaps it in, so a reader opening the target sees either
    /// the old or the new whole file.
    /// </summary>
    void Write(string name, object data) {
      string path = Path.Combine(folder, name), temporary = path + ".rc.tmp";
      File.WriteAllText(temporary, JsonConvert.SerializeObject(data));
      if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    }

    /// <summary>
    /// Records the innermost exception in fault.json; the failed flag makes every later Tick return
    /// at once.
    /// </summary>
    void Fail(Exception ex, string stage) {
      failed = true;
      Exception primary = ex.GetBaseException();
      Write("fault.json", new { cycle, stage, type = primary.GetType().FullName,
        message = primary.Message, stack = primary.StackTrace });
    }
  }
}
