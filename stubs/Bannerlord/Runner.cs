// The stand-in's host, in place of the game's executable: loads a module from its SubModule.xml the way the
// game does, shows the initial state, ticks frames, and is the game window on the console: it prints
// messages, inquiries, menus, screens and moved entities, and takes key presses and choices from stdin:
//   key <InputKey> | choose <n> | yes | no | text <value> | click <x> <y> | quit
//   dotnet TaleWorlds.StandIn.dll <module folder>
using System.Collections.Concurrent;
using System.Runtime.Loader;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Engine.Screens;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.StandIn;

public static class Runner
{
    static readonly Dictionary<string, string> shown = [];
    static int messages;

    static TextWriter window = Console.Out;
    static bool quit;

    public static void Main(string[] args)
    {
        Start(args[0], Console.Out);
        var commands = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) commands.Add(line); commands.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!quit)
        {
            while (commands.TryTake(out var command)) Execute(command);
            if (commands.IsCompleted) quit = true;
            Frame();
            Thread.Sleep(20);
        }
        Stop();
    }

    /// <summary>Loads the module from its folder and shows the initial state.</summary>
    public static void Start(string moduleFolder, TextWriter output)
    {
        window = output;
        var folder = Path.GetFullPath(moduleFolder);
        var context = AssemblyLoadContext.GetLoadContext(typeof(Runner).Assembly)!;
        context.Resolving += (context, name) =>
            File.Exists(Path.Combine(folder, name.Name + ".dll")) ? context.LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
        ModuleContent.Load(Path.Combine(Path.GetDirectoryName(typeof(Runner).Assembly.Location)!, "content.json"));
        Steamworks.SteamAPI.Init();
        var module = Module.CurrentModule;
        module.AddInitialStateOption(new InitialStateOption("SandBoxNewGame", new TextObject("Песочница"), 1, () => Print("[message] Песочница недоступна в этом мире"), null));
        module.AddInitialStateOption(new InitialStateOption("Join Coop Game", new TextObject("Join Coop Game"), 2, null, null));
        module.AddInitialStateOption(new InitialStateOption("Exit", new TextObject("Выход"), 9, () => quit = true, null));
        foreach (var sub in XDocument.Load(Path.Combine(folder, "SubModule.xml")).Descendants("SubModule"))
        {
            var dll = sub.Element("DLLName")!.Attribute("value")!.Value;
            var binary = Path.Combine(folder, "bin", "Win64_Shipping_Client", dll);
            var assembly = context.LoadFromAssemblyPath(File.Exists(binary) ? binary : Path.Combine(folder, dll));
            var type = assembly.GetType(sub.Element("SubModuleClassType")!.Attribute("value")!.Value, true)!;
            var instance = (MBSubModuleBase)Activator.CreateInstance(type, true)!;
            module.SubModules.Add(instance);
            instance.OnSubModuleLoad();
        }
        foreach (var sub in module.SubModules) sub.OnBeforeInitialModuleScreenSetAsRoot();
        module.GlobalGameStateManager.PushState(module.GlobalGameStateManager.CreateState<InitialState>());
    }

    /// <summary>One frame: sub-modules, the campaign, the top screen; then the window shows what changed.</summary>
    public static void Frame(float dt = 0.02f)
    {
        foreach (var sub in Module.CurrentModule.SubModules) sub.OnApplicationTick(dt);
        if (Game.Current?.GameStateManager.ActiveState is MapState) { Campaign.Current?.TickMapTime(dt); Campaign.Current?.Tick(); }
        ScreenManager.Tick(dt);
        Show();
        Input.EndFrame();
    }

    public static void Stop()
    {
        foreach (var sub in Module.CurrentModule.SubModules) sub.OnSubModuleUnloaded();
        Steamworks.SteamAPI.Shutdown();
    }


    static GameState Active => Game.Current?.GameStateManager.ActiveState ?? Module.CurrentModule.GlobalGameStateManager.ActiveState;

    public static void Execute(string command)
    {
        var (verb, rest) = command.Trim().Split(' ', 2) is [var v, .. var r] ? (v, r.FirstOrDefault() ?? "") : ("", "");
        try
        {
            switch (verb)
            {
                case "key": Input.Press(Enum.Parse<InputKey>(rest, true)); break;
                case "yes": InformationManager.Answer(true); break;
                case "no": InformationManager.Answer(false); break;
                case "text": InformationManager.Answer(true, rest); break;
                case "quit": quit = true; break;
                case "click": Click(rest.Split(' ').Select(float.Parse).ToArray()); break;
                case "choose":
                    var index = int.Parse(rest) - 1;
                    if (InformationManager.ActiveInquiry is MultiSelectionInquiryData) InformationManager.Answer(true, chosen: [index]);
                    else if (Active is InitialState) Module.CurrentModule.GetInitialStateOptions().ElementAt(index).DoAction();
                    else if (Active is MapState { MenuContext: { } menu }) menu.Choose(index);
                    break;
                default: Print("[error] unknown command: " + command); break;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException)
        {
            Print("[error] " + exception.Message);
        }
    }

    /// <summary>A left click on the campaign map at a point: on the party or settlement standing there, if any.</summary>
    static void Click(float[] at)
    {
        if (ScreenManager.TopScreen is not SandBox.View.Map.MapScreen map) throw new InvalidOperationException("No campaign map");
        var point = new Vec2(at[0], at[1]);
        bool Here(CampaignVec2 p) => Math.Abs(p.X - point.X) < 0.5f && Math.Abs(p.Y - point.Y) < 0.5f;
        SandBox.View.Map.MapEntityVisual visual =
            TaleWorlds.CampaignSystem.Party.MobileParty.All.FirstOrDefault(p => p.IsVisible && Here(p.Position)) is { } party
                ? new SandBox.View.Map.Visuals.MobilePartyVisual(party)
                : TaleWorlds.CampaignSystem.Settlements.Settlement.All.FirstOrDefault(s => Here(s.GatePosition)) is { } settlement
                    ? new SandBox.View.Map.Visuals.SettlementVisual(settlement) : null;
        var land = new CampaignVec2(point, true);
        var clicked = new CampaignVec2(point, Campaign.Current.MapSceneWrapper.GetFaceTerrainType(land.Face) != TerrainType.Water);
        map.HandleLeftMouseButtonClick(visual, clicked, clicked.Face, false);
    }

    static void Print(string line) { window.WriteLine(line); window.Flush(); }

    /// <summary>Prints what changed in the window since the last frame.</summary>
    static void Show()
    {
        lock (InformationManager.Messages)
            while (messages < InformationManager.Messages.Count) Print("[message] " + InformationManager.Messages[messages++]);
        Section("state", Active?.GetType().FullName ?? "");
        Section("screen", ScreenManager.TopScreen?.GetType().FullName ?? "");
        Section("inquiry", InformationManager.ActiveInquiry switch
        {
            InquiryData plain => $"{plain.TitleText}: {plain.Text} [yes: {plain.AffirmativeText} / no: {plain.NegativeText}]",
            TextInquiryData text => $"{text.TitleText}: {text.Text} [text <value> / no]",
            MultiSelectionInquiryData multi => $"{multi.TitleText}: {multi.DescriptionText}" +
                string.Concat(multi.InquiryElements.Select((e, i) => $"\n[choice {i + 1}] {e.Title}")),
            _ => ""
        });
        Section("menu", Active switch
        {
            InitialState => "Главное меню" + string.Concat(Module.CurrentModule.GetInitialStateOptions().Select((o, i) => $"\n[option {i + 1}] {o.Name}")),
            MapState { MenuContext: { } menu } => $"{menu.Title}" + string.Concat(menu.Shown.Select((o, i) => $"\n[option {i + 1}] {o.Text}{(o.Enabled ? "" : " (недоступно)")}")),
            _ => ""
        });
        if (ScreenManager.TopScreen?.Layers.OfType<SceneLayer>().FirstOrDefault()?.Scene is { } scene)
            foreach (var entity in scene.Entities.ToList())
                Section("entity " + entity.Name, entity.Visible ? $"{entity.Name} ({entity.Position.x:0.##}, {entity.Position.y:0.##})" : "");
        foreach (var party in TaleWorlds.CampaignSystem.Party.MobileParty.All.ToList())
            if (party != Campaign.Current.MainParty)
                Section("map " + party.StringId, party.IsVisible ? $"{party.StringId} {party.Name} ({party.Position.X:0.##}, {party.Position.Y:0.##})" : "");
        if (Campaign.Current?.MainParty is { } main)
            Section("party", $"{main.StringId} ({main.Position.X:0.##}, {main.Position.Y:0.##}) {main.CurrentSettlement?.StringId} gold {main.LeaderHero?.Gold}, " +
                $"items {string.Join(" ", main.ItemRoster.Select(i => $"{i.EquipmentElement.Item.StringId}×{i.Amount}"))}, " +
                $"troops {string.Join(" ", main.MemberRoster.GetTroopRoster().Where(t => !t.Character.IsHero).Select(t => $"{t.Character.StringId}×{t.Number}"))}");
    }

    static void Section(string name, string text)
    {
        if (shown.TryGetValue(name, out var before) && before == text) return;
        shown[name] = text;
        if (text.Length > 0) Print($"[{name.Split(' ')[0]}] {text}");
    }
}
