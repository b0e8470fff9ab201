/*
 * Starts the game with a handoff folder holding a day-one.sav whose contents do not match the
 * expected digest. It checks the main menu's three options and their order. Choosing the first
 * must fail at the local native bootstrap stage, with no menu-selected.json and no MapState line.
 */
namespace Zalvono.Tests.Mod;

public class MainMenuTests
{
    [Fact]
    public void TheEntryLeadsTheMainMenuAndRefusesASeedWithAnotherDigest()
    {
        using var handoff = new HandoffFolder();
        File.WriteAllText(Path.Combine(handoff.Path, "day-one.sav"), "not the day-one save");
        using var game = new GameRunner(handoff.Path);
        game.WaitFor(l => l == "[option 3] Выход");
        // Takes the three lines right after the menu header, so both the options and their order
        // are checked.
        var menu = game.Lines.SkipWhile(l => l != "[menu] Главное меню").Skip(1).Take(3).ToArray();
        Assert.Equal(["[option 1] Войти в Вестерос", "[option 2] Песочница", "[option 3] Выход"], menu);
        game.Send("choose 1");
        var fault = handoff.WaitFor("fault.json", _ => true);
        Assert.Equal(("local-native-bootstrap", "Native bootstrap digest"), (fault.GetProperty("stage").GetString(), fault.GetProperty("message").GetString()));
        Assert.False(handoff.Exists("menu-selected.json"));
        Assert.DoesNotContain(game.Lines, l => l.Contains("MapState"));
    }
}
