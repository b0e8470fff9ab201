namespace Zalvono.Tests.Mod;

/// <summary>Encounters fought on dedicated fields: game and bridge share the local field channel key.</summary>
public class FieldBattleTests
{
    const string Channel = "5a1f0c0de5a1f0c0de5a1f0c0de5a1f0c0de5a1f0c0de5a1f0c0de5a1f0c0de0";

    [Fact]
    public void AFieldGrantedThroughThePipeIsJoinedLeftWhenItClosesAndTheResultReturned()
    {
        using var session = new AccountSession(fieldChannel: Channel, serverOptions: ["--fields", "127.0.0.1"]);
        using var other = new SteamPlayer(session.Server, session.Steam, AccountSession.OtherSteamId, fields: true);
        var game = session.Game;
        game.Do("click 2601 541", "[message] Отряд рядом. G — передать предметы, F — начать сражение.");
        game.Do("key F", "[message] Сервер готовит сражение.");
        game.Expect("[state] TaleWorlds.MountAndBlade.MissionState");
        session.Server.CloseFields();
        game.Expect("[message] Сражение завершено. На карте нажмите Enter, чтобы вернуть отряд.");
        game.Expect("[state] TaleWorlds.CampaignSystem.GameState.MapState");
        game.Expect("[message] Соединение восстановлено. Отряд снова под вашим управлением.");
        game.Do("key Enter", "[message] Ваш отряд вернулся на карту.");
    }
}
