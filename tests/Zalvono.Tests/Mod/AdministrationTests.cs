/*
 * Drives the game's F10 server administration menu in a signed-in account session through keys,
 * choices and text. Each Do sends one input and waits for the expected window text.
 */
namespace Zalvono.Tests.Mod;

public class AdministrationTests
{
    [Fact]
    public void F10OpensTheRosterForTheOwnerWhoseGameplayOrdersReachTheWorld()
    {
        using var session = new AccountSession();
        var game = session.Game;
        game.Do("key F10", "Управление сервером: В игре: 1. Выберите персонажа.");
        game.Expect("[choice 4] Бран · Владелец");
        game.Do("choose 2", "[message] Личные читы включены для вашего героя.");
        game.Do("key F10", "[choice 3] Добавить золото себе");
        game.Do("choose 3", "Золото: Введите количество для выдачи.");
        game.Do("text 50", "Подтверждение:  · Золото × 50");
        game.Do("yes", "[message] Золото зачислено.");
        // After the confirmed grant of 50, the hero's own state line must show gold 150, not only
        // the menu's confirmation.
        game.Expect("gold 150, items grain×2");
    }

    [Fact]
    public void AStoryIsStartedUnderTheChosenRule()
    {
        using var session = new AccountSession();
        var game = session.Game;
        // The story list shows each event with its state. The first event and then its first rule
        // are chosen, and the command is confirmed.
        game.Do("key F10", "[choice 1] Сюжетные события");
        game.Do("choose 1", "[choice 1] Красная свадьба · ожидает запуска");
        game.Expect("[choice 2] Долгая ночь · завершено");
        game.Do("choose 1", "[choice 1] Защитить Робба");
        game.Do("choose 1", "Красная свадьба: Робб Старк будет защищён от гибели.");
        game.Do("yes", "[message] Команда принята. Текущий статус доступен в списке сюжетных событий.");
    }
}
