namespace Zalvono.Tests.Mod;

/// <summary>Encounters fought on dedicated fields: game and bridge share the local field channel key.</summary>
public class FieldBattleTests
{
    [Fact]
    public void AFieldGrantedThroughThePipeIsJoinedLeftWhenItClosesAndTheResultReturned()
    {
        using var session = new AccountSession(fields: true);
        using var other = new SteamPlayer(session.Server, session.Steam, AccountSession.OtherSteamId, fields: true);
        var game = session.Game;
        game.Do("click 2601 541", "[message] Отряд рядом. G — передать предметы, F — начать сражение.");
        game.Do("key F", "[message] Сервер готовит сражение.");
        game.Expect("[state] TaleWorlds.MountAndBlade.MissionState");
        // Closing the fields on the server ends the mission. The game then returns to MapState and
        // regains control of the party, and Enter brings the party back onto the map.
        session.Server.CloseFields();
        game.Expect("[message] Сражение завершено. На карте нажмите Enter, чтобы вернуть отряд.");
        game.Expect("[state] TaleWorlds.CampaignSystem.GameState.MapState");
        game.Expect("[message] Соединение восстановлено. Отряд снова под вашим управлением.");
        game.Do("key Enter", "[message] Ваш отряд вернулся на карту.");
    }
}

public class SiegeAndBanditTests
{
    [Fact]
    public void AtTheGateHListsTheDefendersAndTheChosenOneIsBesieged()
    {
        using var session = new AccountSession(fields: true);
        using var defender = new SteamPlayer(session.Server, session.Steam, AccountSession.OtherSteamId, fields: true);
        // The defender enters town_B2 and polls its stream before H lists the defenders; it polls
        // again before the choice is made.
        defender.Call(new { op = "enterSettlement", commandId = Guid.NewGuid(), townId = "town_B2" });
        defender.Poll();
        var game = session.Game;
        game.Do("key H", "Штурм Винтерфелла: Выберите отряд защитников.");
        game.Expect("[choice 1] Отряд a1f0c0de");
        defender.Poll();
        game.Do("choose 1", "[message] Сервер готовит штурм Винтерфелла.");
        game.Expect("[state] TaleWorlds.MountAndBlade.MissionState");
    }

    [Fact]
    public void FAttacksANearbyBanditPartyOnItsField()
    {
        using var session = new AccountSession(fields: true);
        var game = session.Game;
        // The bandit party looters_1 is listed on the map at 2605, 548 and is clicked at that
        // spot.
        game.Expect("[map] looters_1 Разбойники (2605, 548)");
        game.Do("click 2605 548", "[message] Разбойники рядом. F — напасть.");
        game.Do("key F", "[message] Сервер готовит сражение.");
        game.Expect("[state] TaleWorlds.MountAndBlade.MissionState");
    }
}
