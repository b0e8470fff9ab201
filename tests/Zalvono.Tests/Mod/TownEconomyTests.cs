/*
 * Plays an account session's town economy from the game's settlement menus. The tests cover
 * selling to a village merchant with limited gold, hiring from the castellan, meeting and then
 * recruiting from a special trader, listing and cancelling an auction lot, and buying a ship,
 * sailing it and docking. Each step types a command or picks a menu option through GameRunner,
 * then waits for a message or for the gold, items and troops summary. InWinterfell presses Enter
 * to enter the settlement and hands back the session's game.
 */
namespace Zalvono.Tests.Mod;

/// <summary>The town economy and fleets of an account session, played from the game's settlement menu.</summary>
public class TownEconomyTests
{
    /// <summary>
    /// The party's map id; position lines print it followed by coordinates.
    /// </summary>
    const string Party = "wrp_party_a1f0c0de000040008000000000000013_party_1";

    static GameRunner InWinterfell(AccountSession session)
    {
        session.Game.Do("key Enter", "[message] Вы вошли в поселение.");
        return session.Game;
    }

    [Fact]
    public void AVillageMerchantBuysItemsUntilHisGoldRunsOut()
    {
        using var session = new AccountSession();
        var game = session.Game;
        // Clicking (2602, 543) moves the party there, and Enter then enters the village.
        game.Do("click 2602 543", Party + " (2602, 543)");
        game.Do("key Enter", "[message] Вы вошли в поселение.");
        // The merchant holds 15 gold. Selling one grain at 5 raises the player's gold from 100 to
        // 105 and leaves the merchant 10.
        game.Expect("Продать Зерно × 1 — 5 золота. У торговца 15.");
        game.Choose("Продать Зерно", "Продажа: Зерно × 1 по 5 золота. Вы получите 5.");
        game.Do("yes", "[message] Товар продан, золото зачислено.");
        game.Expect("gold 105, items grain×1");
        game.Expect("Продать Зерно × 1 — 5 золота. У торговца 10.");
        // Buying grain back costs 10, giving 95 gold and two grain.
        game.Choose("Купить: Зерно", "gold 95, items grain×2");
        // Two grain at 5 each ask 10, exactly the merchant's 10, so that sale still goes through
        // and the player ends at 105 with no items.
        game.Choose("Изменить количество на продажу", "Продать Зерно × 2 — 10 золота. У торговца 10.");
        game.Choose("Продать Зерно", "Продажа:");
        game.Do("yes", "[message] Товар продан, золото зачислено.");
        game.Expect("gold 105, items , ");
        game.Choose("Купить: Зерно", "gold 95, items grain×1");
        game.Choose("Продать Зерно", "Продажа:");
        // The merchant is now at 0 gold, so selling the next grain is refused.
        game.Do("yes", "[message] У городского торговца не хватает золота.");
    }

    [Fact]
    public void TheCastellanHiresTheChosenNumberAndAnIneligibleHouseShowsItsReason()
    {
        using var session = new AccountSession();
        var game = InWinterfell(session);
        game.Expect("Кастелян: Пехотинец × 1 — 20 золота.");
        // The count option raises the hire from 1 to 3 infantry at 20 each, 60 in all.
        game.Choose("Изменить число бойцов", "Кастелян: Пехотинец × 3 — 60 золота.");
        game.Choose("Кастелян:", "[message] Бойцы кастеляна поступили в ваш отряд.");
        // 100 minus 60 leaves 40 gold.
        game.Expect("gold 40, items grain×2, troops imperial_recruit×1 vlandian_footman×3");
        game.Choose("Покинуть поселение", "[message] Вы покинули поселение.");
        game.Do("click 2602 543", Party + " (2602, 543)");
        // Back at the village, the castellan's recruit is marked unavailable because house
        // relation must be at least 30, and Choose never picks a line ending so.
        game.Do("key Enter", "Кастелян: Новобранец × 1 — 25 золота. Для найма нужны отношения с домом не ниже 30. (недоступно)");
    }

    [Fact]
    public void TheSpecialTraderIsMetOnOneVisitAndRecruitsOnTheNextAfterARefusal()
    {
        using var session = new AccountSession();
        var game = InWinterfell(session);
        // The first choice of the trader opens a mission with the meeting question; yes saves the
        // acquaintance and returns to MapState without asking about a hire.
        game.Choose("Торговец: Торговец Иллирио", "[state] TaleWorlds.MountAndBlade.MissionState");
        game.Expect("Торговец Иллирио: Познакомиться с торговцем?");
        game.Do("yes", "[message] Знакомство сохранено. Вы можете обратиться к этому торговцу при следующем визите.");
        game.Expect("[state] TaleWorlds.CampaignSystem.GameState.MapState");
        Assert.DoesNotContain("Сколько бойцов нанять?", game.Window);
        game.Choose("Нанять: Пехотинец", "gold 20,");
        game.Choose("Торговец: Торговец Иллирио", "[choice 2] Новобранец × 2 — 30 золота");
        // Two recruits cost 30 against 20 gold and are refused, and the count question comes back;
        // one at 15 then leaves 5.
        game.Do("choose 2", "[message] Недостаточно золота.");
        game.Expect("Сколько бойцов нанять?");
        game.Do("choose 1", "[message] Нанятые бойцы зачислены в ваш отряд.");
        game.Expect("Сколько бойцов нанять?");
        // Answering no closes the question and returns to the map.
        game.Do("no", "[state] TaleWorlds.CampaignSystem.GameState.MapState");
        game.Expect("gold 5, items grain×2, troops imperial_recruit×2 vlandian_footman×1");
    }

    [Fact]
    public void AnAuctionLotIsListedBrowsedAndCancelled()
    {
        using var session = new AccountSession();
        var game = InWinterfell(session);
        // Listing asks for the item, then the quantity, then the unit price; 2 grain at 7 leave
        // the inventory until the lot is withdrawn.
        game.Choose("Выставить товар на аукцион", "[choice 1] Зерно × 2");
        game.Do("choose 1", "Количество: Зерно");
        game.Do("text 2", "Цена за единицу: Зерно × 2");
        game.Do("text 7", "[message] Ваш лот выставлен на аукцион.");
        game.Expect("items , troops");
        game.Choose("Мои лоты", "[choice 1] Зерно × 2 — 7 золота (ваш лот)");
        game.Do("choose 1", "Снять лот: Зерно вернётся в инвентарь.");
        // Cancelling returns what is left of the lot, here both grain.
        game.Do("yes", "[message] Остаток лота возвращён в инвентарь.");
        game.Expect("items grain×2");
    }

    [Fact]
    public void AShipIsBoughtLoadedSailedAlongASeaRouteAndDocked()
    {
        using var session = new AccountSession();
        var game = InWinterfell(session);
        game.Choose("Купить Ког за 40 золота.", "[message] Корабль куплен.");
        game.Choose("Погрузить зерно × 2", "[message] Груз принят на борт.");
        // 40 for the cog leaves 60 gold, and the loaded grain leaves the inventory.
        game.Expect("gold 60, items , troops");
        game.Choose("Поднять паруса", "[message] Вы вышли в море.");
        // Setting sail puts the party at (2597, 540).
        game.Expect(Party + " (2597, 540)");
        game.Do("click 2595 538", Party + " (2595, 538)");
        // Clicking back at (2597, 540) offers to dock at Winterfell with Enter; once docked, the
        // party stands at (2600, 540) in town_B2.
        game.Do("click 2597 540", "[message] Пришвартоваться в порту Винтерфелл — Enter.");
        game.Do("key Enter", "[message] Корабль пришвартован.");
        game.Expect(Party + " (2600, 540) town_B2");
    }
}
