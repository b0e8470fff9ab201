/*
 * Runs hero and living-map checks against an AccountSession and, in the last case, against a bare
 * host game without a world profile. Each test types commands into the game and waits for the
 * game's lines or for the view.json, hero-progress.json, native-binding.json and clock.json files
 * in the handoff folder. Server-side results are only visible through those files, so every check
 * waits for a matching file instead of reading once.
 */
namespace Zalvono.Tests.Mod;

/// <summary>Heroes and the living map of an account session.</summary>
public class HeroTests
{
    [Fact]
    public void F2NamesTheHeroAndTheServerKeepsTheName()
    {
        using var session = new AccountSession(AccountSession.OtherSteamId, "[message] Нажмите F2, чтобы дать имя своему герою.");
        session.Game.Do("key F2", "Имя героя: Выберите постоянное имя на карте.");
        session.Game.Do("text Арья", "[message] Имя героя сохранено.");
        // The name must both end the F2 choice (canChooseHeroName false) and appear as heroName on
        // at least one party in the view.
        session.Handoff.WaitFor("view.json", v => v.GetProperty("canChooseHeroName").GetBoolean() == false &&
            v.GetProperty("parties").EnumerateArray().Any(p => p.GetProperty("heroName").GetString() == "Арья"));
    }

    [Fact]
    public void AHeroWithoutCultureChoosesOneAndItIsKept()
    {
        // NewSteamId starts a hero without a culture, so the game opens on the culture choice.
        using var session = new AccountSession(AccountSession.NewSteamId, "[choice 2] Простор");
        session.Game.Do("choose 2", "[message] Культура героя и клана сохранена.");
        session.Game.Expect("[message] Войти: Винтерфелл — Enter.");
        // Choice 2 is stored as the culture id reach.
        session.Handoff.WaitFor("view.json", v => v.GetProperty("heroCulture").GetProperty("cultureId").GetString() == "reach");
    }

    [Fact]
    public void PointsChosenOnTheCharacterScreenAreSentAndComeBackApplied()
    {
        using var session = new AccountSession();
        session.Handoff.WaitFor("hero-progress.json", _ => true);
        session.Game.Do("allocate vigor OneHanded", "[value] vigor 2, OneHanded focus 0");
        session.Game.Expect("[message] Сервер сохранил очки характеристик и фокуса.");
        // After the first allocation the server's allocationRevision reads 2; only then does the
        // test pause and try again.
        session.Handoff.WaitFor("hero-progress.json", p => p.GetProperty("view").GetProperty("allocationRevision").GetInt64() == 2);
        Thread.Sleep(500);
        // The second attempt shows vigor 3 and focus 1 in the game but the server refuses it for
        // lack of free points, and OneHanded xp stays 0.
        session.Game.Do("allocate vigor OneHanded", "[value] vigor 3, OneHanded focus 1");
        session.Game.Expect("[message] Недостаточно свободных очков характеристик или фокуса.");
        session.Game.Do("xp OneHanded", "[value] xp 0");
    }

    [Fact]
    public void TheLivingMapPlacesNpcPartiesMovesTheClockAndHoldsLifeRules()
    {
        using var session = new AccountSession();
        session.Game.Expect("[map] looters_1 Разбойники (2605, 548)");
        // npcRows counts the NPC rows bound on the map; here that is the one looters party.
        session.Handoff.WaitFor("native-binding.json", b => b.GetProperty("npcRows").GetInt32() == 1);
        session.Handoff.WaitFor("clock.json", _ => true);
        Thread.Sleep(300);
        session.Game.Send("value TaleWorlds.CampaignSystem.CampaignTime Now");
        // The reply reads "[value] <hours> h": [8..^2] drops the 8-character "[value] " prefix and
        // the trailing " h", so "[value] 12.5 h" gives 12.5, parsed with the invariant culture so
        // the dot is the decimal sign.
        var hours = double.Parse(session.Game.WaitFor(l => l.StartsWith("[value] "))[8..^2], System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(hours > 0);
        // With the world profile, lord_1_17 stays Active.
        session.Game.Do("age lord_1_17", "[value] Active");
    }

    [Fact]
    public void WithoutTheWorldProfileHeroesAgeAndTheClockStaysFrozen()
    {
        // No AccountSession and no world server here; the host game's clock stays at 0 h and
        // lord_1_17 reads Dead.
        using var handoff = new HandoffFolder(scene: false);
        using var game = new GameRunner(handoff.Path, host: true);
        game.Send("begin");
        handoff.WaitFor("scene.json", _ => true);
        game.Do("value TaleWorlds.CampaignSystem.CampaignTime Now", "[value] 0 h");
        game.Do("age lord_1_17", "[value] Dead");
    }
}
