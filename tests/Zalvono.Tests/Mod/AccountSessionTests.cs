namespace Zalvono.Tests.Mod;

public class AccountSessionTests
{
    /// <summary>
    /// The party id holds the account's party guid without dashes.
    /// </summary>
    const string Party = "wrp_party_a1f0c0de000040008000000000000013_party_1";

    [Fact]
    public void TheSteamAccountSignsInAndItsHeroWorldAndDifficultyAreProjected()
    {
        using var session = new AccountSession();
        var view = session.File("view.json");
        Assert.Equal(("account", "00000000-0000-0000-0000-000000000013"), (view.GetProperty("bindingMode").GetString(), view.GetProperty("heroId").GetString()));
        session.Game.Expect(Party + " (2600, 540)  gold 100, items grain×2, troops imperial_recruit×1");
        session.Game.Do("value TaleWorlds.CampaignSystem.CampaignOptions CombatAIDifficulty", "[value] Easy");
        using var other = new SteamPlayer(session.Server, session.Steam, AccountSession.OtherSteamId);
        // The binding reaches two rows once the other player's party is bound beside ours.
        session.Game.Until(() => session.File("native-binding.json").GetProperty("rows").GetInt32() == 2);
        var binding = session.File("native-binding.json");
        Assert.True(binding.GetProperty("party").GetBoolean() && binding.GetProperty("leader").GetBoolean());
    }

    [Fact]
    public void ArrowKeysAndAClickedRouteMoveThePartyAndASeaClickSendsNothing()
    {
        using var session = new AccountSession();
        // Right moves the party one unit: 2600 becomes 2601.
        session.Game.Do("key Right", Party + " (2601, 540)");
        session.Game.Do("click 2603 542", Party + " (2603, 542)");
        // move.json is gone once the route is taken. Waiting for that means the sea click below is
        // judged on its own.
        session.Game.Until(() => !session.Handoff.Exists("move.json"));
        session.Game.Send("click 2592 542");
        // Gives the game a second in which it could write a move for the sea click.
        Thread.Sleep(1000);
        Assert.False(session.Handoff.Exists("move.json"));
        Assert.Contains(Party + " (2603, 542)", session.Game.Lines.Last(l => l.Contains(Party)));
    }
}

public class AccountOrderTests
{
    const string Party = "wrp_party_a1f0c0de000040008000000000000013_party_1";

    [Fact]
    public void SettlementOrdersGoThroughTheServerAndARefusalShowsItsMessage()
    {
        using var session = new AccountSession();
        var game = session.Game;
        game.Expect("[message] Войти: Винтерфелл — Enter.");
        game.Send("key Enter");
        // The first Enter may already be settled when the wait ends, so commandId is read from
        // whichever file exists.
        game.Until(() => session.Handoff.Exists("action.json") || session.Handoff.Exists("action-result.json"));
        var first = session.File(session.Handoff.Exists("action.json") ? "action.json" : "action-result.json").GetProperty("commandId").GetString();
        // A second Enter must not send a second command: the result keeps the first commandId and
        // only one entry message shows.
        game.Do("key Enter", "[message] Вы вошли в поселение.");
        game.Expect("Нанять: Пехотинец — 80 золота (доступно 6)");
        Assert.Equal(first, session.File("action-result.json").GetProperty("commandId").GetString());
        Assert.Single(game.Lines, l => l.StartsWith("[message] Вы вошли"));
        game.Choose("Нанять: Пехотинец", "[message] Боец поступил в отряд.");
        // Hiring costs 80, so gold goes from 100 to 20.
        game.Expect("gold 20, items grain×2, troops imperial_recruit×1 vlandian_footman×1");
        game.Choose("Покинуть поселение", "[message] Вы покинули поселение.");
        game.Do("click 2602 543", "[message] Войти: Зимний городок — Enter.");
        game.Expect(Party + " (2602, 543)");
        game.Do("key Enter", "[message] Вы вошли в поселение.");
        game.Expect("Купить: Зерно — 10 золота (в наличии 30)");
        game.Choose("Купить: Зерно", "[message] Товар куплен.");
        // Grain costs 10, so gold goes from 20 to 10 and grain from 2 to 3.
        game.Expect("gold 10, items grain×3");
        game.Choose("Другой товар", "Купить: Лён — 60 золота (в наличии 4)");
        // Flax at 60 is more than the 10 gold left, so the server's refusal text is shown.
        game.Choose("Купить: Лён", "[message] Недостаточно золота.");
        Assert.DoesNotContain("Для полевого боя", session.Window);
    }

    [Fact]
    public void GBesideAnotherPlayersPartyGivesItItems()
    {
        using var session = new AccountSession();
        using var other = new SteamPlayer(session.Server, session.Steam, AccountSession.OtherSteamId);
        // The click must come after the other party is bound, or nothing is beside us.
        session.Game.Until(() => session.File("native-binding.json").GetProperty("rows").GetInt32() == 2);
        session.Game.Do("click 2601 541", "[message] Отряд рядом. G — передать предметы.");
        session.Game.Do("key G", "[choice 1] Зерно × 2");
        session.Game.Do("choose 1", "Сколько передать?");
        // Passing 1 of the 2 grain leaves 1.
        session.Game.Do("text 1", "[message] Предметы переданы.");
        session.Game.Expect("items grain×1,");
    }

    [Fact]
    public void AfterTheServerDropsTheConnectionTheBridgeResubscribesAndTheGameSaysSo()
    {
        using var session = new AccountSession();
        int Count(string text) => session.Game.Lines.Count(l => l.Contains(text));
        var epoch = session.File("ready.json").GetProperty("streamEpoch").GetString();
        // The drop forces a reconnect, and the bridge must resubscribe under a new streamEpoch.
        session.Server.Drop();
        session.Game.Until(() => Count("Соединение восстановлено.") == 1);
        Assert.NotEqual(epoch, session.File("ready.json").GetProperty("streamEpoch").GetString());
        // A move after the reconnect shows that orders reach the world again.
        session.Game.Do("key Up", Party + " (2600, 541)");
        // Exactly one loss message and one restore message for one drop.
        Assert.Equal((1, 1), (Count("Связь с миром прервана."), Count("Соединение восстановлено.")));
    }
}

public class AccountRuleTests
{
    [Fact]
    public void AHeroThatChangesOnReconnectEndsTheBridgeAndTheGameIsTold()
    {
        using var session = new AccountSession();
        // Changing the account before the drop makes the reconnect sign in with another hero. The
        // bridge must end rather than switch heroes.
        File.WriteAllText(Path.Combine(session.Steam, "user"), AccountSession.OtherSteamId);
        session.Server.Drop();
        Assert.True(session.Bridge.WaitForExit(30_000));
        Assert.NotEqual(0, session.Bridge.ExitCode);
        session.Game.Expect("[message] Соединение с миром закрыто. Повторите вход через лаунчер.");
        // The game keeps the view of the first hero.
        Assert.Equal("00000000-0000-0000-0000-000000000013", session.File("view.json").GetProperty("heroId").GetString());
    }

    [Fact]
    public void AnActionFromAStaleStreamIsRefused()
    {
        using var session = new AccountSession();
        var command = Guid.NewGuid().ToString("D");
        // The cycle is current but the epoch is not, so the action is refused as stale_stream. It
        // is matched by its own commandId.
        session.Handoff.Write("action.json", new { cycle = session.File("scene.json").GetProperty("cycle").GetString(), streamEpoch = "stale", commandId = command, op = "leaveSettlement" });
        var result = session.Handoff.WaitFor("action-result.json", r => r.GetProperty("commandId").GetString() == command);
        Assert.Equal((false, "stale_stream"), (result.GetProperty("ok").GetBoolean(), result.GetProperty("code").GetString()));
    }
}
