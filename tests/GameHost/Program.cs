// Test host: the Bannerlord stand-in's runner with the mod, as its own process, plus commands of the
// tests' own: "begin" does what the mod's Begin does once the digest of day-one.sav matched (the session is
// selected and the campaign is loaded through the Coop mod's GameStateInterface, here the stand-in's save),
// "value <type> <property>" prints a static engine value as "[value] ...", "age <heroId>" lets a hero die of
// old age and prints its state, and "allocate <attribute> <skill>" raises one attribute point and one focus point
// on the character screen of the main hero and applies them, "xp <skill>" gains the main hero 100 skill XP locally.
using System.Collections.Concurrent;
using System.Reflection;
using TaleWorlds.StandIn;

// The first argument goes to Runner.Start unchanged; the host expects at least one argument.
Runner.Start(args[0], Console.Out);
var commands = new BlockingCollection<string>();
// ReadLine blocks, so stdin is read on its own thread and the frame loop keeps running. As a
// background thread it does not hold the process open. CompleteAdding on end of input lets the
// loop below finish once the queue is empty.
new Thread(() => { while (Console.ReadLine() is { } line) commands.Add(line); commands.CompleteAdding(); }) { IsBackground = true }.Start();
var quit = false;
while (!quit && !commands.IsCompleted)
{
    // Every queued command runs before the next frame, so several commands sent together take
    // effect in a single frame.
    while (commands.TryTake(out var command))
    {
        if (command == "quit") quit = true;
        else if (command == "begin") Begin();
        else if (command.StartsWith("value ")) Console.WriteLine("[value] " + typeof(Runner).Assembly.GetType(command.Split(' ')[1])!.GetProperty(command.Split(' ')[2])!.GetValue(null));
        else if (command.StartsWith("age "))
        {
            var hero = TaleWorlds.CampaignSystem.Hero.Find(command[4..])!;
            TaleWorlds.CampaignSystem.Actions.KillCharacterAction.ApplyByOldAge(hero);
            Console.WriteLine("[value] " + hero.HeroState);
        }
        else if (command.StartsWith("allocate ")) Allocate(command.Split(' ')[1], command.Split(' ')[2]);
        else if (command.StartsWith("xp "))
        {
            var developer = TaleWorlds.CampaignSystem.Hero.MainHero.HeroDeveloper;
            var skill = TaleWorlds.ObjectSystem.MBObjectManager.Instance.GetObject<TaleWorlds.Core.SkillObject>(command[3..])!;
            developer.AddSkillXp(skill, 100);
            Console.WriteLine("[value] xp " + developer.GetSkillXpProgress(skill));
        }
        else Runner.Execute(command);
    }
    Runner.Frame();
    Thread.Sleep(20);
}
Runner.Stop();

static void Begin()
{
    var sub = TaleWorlds.MountAndBlade.Module.CurrentModule.SubModules[0];
    // The private fields "session" and "selected" are reached by reflection. Renaming either one
    // breaks this at run time, not at build time.
    var session = sub.GetType().GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sub)!;
    session.GetType().GetField("selected", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(session, true);
    // The save is read from campaign.json next to the host, not from day-one.sav.
    GameInterface.Services.GameState.Interfaces.GameStateInterface.LoadTransferredSave(
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "campaign.json")));
}

static void Allocate(string attribute, string skill)
{
    var screen = new TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper.CharacterDeveloperHeroItemVM(TaleWorlds.CampaignSystem.Hero.MainHero);
    screen.Attributes.Single(a => a.AttributeType.StringId == attribute).AttributeValue++;
    screen.Skills.Single(s => s.SkillId == skill).CurrentFocusLevel++;
    // The raised values reach the hero only through ApplyChanges. The printout reads them back
    // from the hero, so it shows what was applied.
    screen.ApplyChanges();
    var hero = TaleWorlds.CampaignSystem.Hero.MainHero;
    Console.WriteLine($"[value] {attribute} {hero.GetAttributeValue(screen.Attributes.Single(a => a.AttributeType.StringId == attribute).AttributeType)}, " +
        $"{skill} focus {hero.HeroDeveloper.GetFocus(screen.Skills.Single(s => s.SkillId == skill).Skill)}");
}
