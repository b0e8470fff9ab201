// Stand-in for Bannerlord's TaleWorlds.MountAndBlade (module, sub-modules, initial state, missions, multiplayer
// joining, network object references, class divisions), SandBox.View.Map and the Coop mod's GameStateInterface.
using System.Runtime.CompilerServices;
using System.Xml;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }
        protected internal virtual void OnSubModuleUnloaded() { }
        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot() { }
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
        protected internal virtual void OnApplicationTick(float dt) { }
    }

    public sealed class InitialStateOption(string id, TextObject name, int orderIndex, Action action, Func<(bool, TextObject)> isDisabledAndReason)
    {
        public string Id { get; } = id;
        public TextObject Name { get; } = name;
        public int OrderIndex { get; } = orderIndex;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAction() => action?.Invoke();
    }

    public sealed class InitialState : GameState;

    public sealed class Module
    {
        readonly List<InitialStateOption> options = [];
        readonly Dictionary<string, Multiplayer.MultiplayerGameMode> modes = [];
        public static Module CurrentModule { get; } = new();
        public GameStateManager GlobalGameStateManager { get; } = new();
        public List<MBSubModuleBase> SubModules { get; } = [];

        public void AddInitialStateOption(InitialStateOption option) => options.Add(option);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<InitialStateOption> GetInitialStateOptions() => options.OrderBy(o => o.OrderIndex);

        public Multiplayer.MultiplayerGameMode GetMultiplayerGameMode(string gameType) => modes.GetValueOrDefault(gameType);
        public void AddMultiplayerGameMode(Multiplayer.MultiplayerGameMode gameMode) => modes[gameMode.Name] = gameMode;
    }

    public sealed class Mission
    {
        public static Mission Current { get; internal set; }
        public MissionState State { get; internal set; }

        public void EndMission()
        {
            Current = null;
            State.GameStateManager.PopState();
        }
    }

    public sealed class MissionInitializerRecord(string name);

    public sealed class MissionState : GameState
    {
        public Mission CurrentMission { get; private set; }

        /// <summary>Opens a mission on its scene as the active game state.</summary>
        public static Mission OpenNew(string missionName, MissionInitializerRecord rec, Func<Mission, IEnumerable<object>> handler,
            bool addDefaultMissionBehaviors = true, bool needsMemoryCleanup = true)
        {
            // The handler and both flags are ignored and no scene is loaded, so the mission gets
            // no behaviors, whereas the game builds the mission's behaviors from what handler
            // returns.
            var state = Game.Current.GameStateManager.CreateState<MissionState>();
            state.CurrentMission = new Mission { State = state };
            Mission.Current = state.CurrentMission;
            Game.Current.GameStateManager.PushState(state);
            return state.CurrentMission;
        }

        public void BeginDelayedDisconnectFromMission()
        {
            CurrentMission?.EndMission();
            GameNetwork.IsSessionActive = false;
        }
    }

    public static class BannerlordConfig
    {
        /// <summary>
        /// Fixed at 2 in this stub, while the game's value follows the damage difficulty option the
        /// player has chosen.
        /// </summary>
        public static int PlayerReceivedDamageDifficulty { [MethodImpl(MethodImplOptions.NoInlining)] get => 2; }
    }

    public static class GameNetwork
    {
        public static bool IsSessionActive { get; internal set; }
    }

    public static class CompressionInfo
    {
        public sealed class UnsignedInteger(uint maximum)
        {
            public uint Maximum { get; } = maximum;
        }
    }

    public static class MultiplayerClassDivisions
    {
        /// <summary>A class of soldier as the multiplayer game plays it.</summary>
        public sealed class MPHeroClass : MBObjectBase
        {
            public BasicCharacterObject HeroCharacter { get; private set; }
            public BasicCharacterObject TroopCharacter { get; private set; }
            public int Health { get; private set; }

            public void Deserialize(MBObjectManager objectManager, XmlNode node)
            {
                StringId = node.Attributes!["id"]?.Value;
                HeroCharacter = objectManager.GetObject<BasicCharacterObject>(node.Attributes["hero"]?.Value);
                TroopCharacter = objectManager.GetObject<BasicCharacterObject>(node.Attributes["troop"]?.Value);
                Health = int.TryParse(node.Attributes["hitpoints"]?.Value, out var health) ? health : 100;
            }
        }

        /// <summary>
        /// Always null in this stub, whereas the game looks up the class whose hero or troop
        /// character is the one given.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MPHeroClass GetMPHeroClassForCharacter(BasicCharacterObject character) => null;
    }
}

namespace TaleWorlds.MountAndBlade.Network.Messages
{
    /// <summary>The packet being written or read: a sequence of unsigned values.</summary>
    public abstract class GameNetworkMessage
    {
        public static readonly Queue<uint> Packet = new();

        /// <summary>
        /// References travel as one-based positions among all objects sorted by StringId, with 0
        /// standing for null, so both sides must hold the same objects; the game sends the object's
        /// id instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MBObjectBase ReadObjectReferenceFromPacket(MBObjectManager objectManager, CompressionInfo.UnsignedInteger compressionInfo, ref bool bufferReadValid)
        {
            var index = ReadUintFromPacket(compressionInfo, ref bufferReadValid);
            var all = objectManager.GetObjectTypeList<MBObjectBase>().OrderBy(o => o.StringId, StringComparer.Ordinal).ToList();
            return bufferReadValid && index > 0 && index <= all.Count ? all[(int)index - 1] : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteObjectReferenceToPacket(MBObjectBase value, CompressionInfo.UnsignedInteger compressionInfo)
        {
            var all = MBObjectManager.Instance.GetObjectTypeList<MBObjectBase>().OrderBy(o => o.StringId, StringComparer.Ordinal).ToList();
            WriteUintToPacket(value is null ? 0u : (uint)(all.IndexOf(value) + 1), compressionInfo);
        }

        public static uint ReadUintFromPacket(CompressionInfo.UnsignedInteger compressionInfo, ref bool bufferReadValid)
        {
            bufferReadValid = Packet.TryDequeue(out var value) && value <= compressionInfo.Maximum;
            return bufferReadValid ? value : 0;
        }

        /// <summary>
        /// compressionInfo is ignored here and the value is queued whole rather than bit-packed, so
        /// a value above Maximum is only caught when it is read back.
        /// </summary>
        public static void WriteUintToPacket(uint value, CompressionInfo.UnsignedInteger compressionInfo) => Packet.Enqueue(value);
    }
}

namespace TaleWorlds.MountAndBlade.Diamond
{
    public sealed class GameServerProperties
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public string GameType { get; set; }
        public string Map { get; set; }
    }

    public sealed class JoinGameData(GameServerProperties gameServerProperties, int peerIndex, int sessionKey)
    {
        public GameServerProperties GameServerProperties { get; } = gameServerProperties;
    }
}

namespace TaleWorlds.MountAndBlade.Multiplayer
{
    using TaleWorlds.MountAndBlade.Diamond;

    public sealed class GameNetworkHandler;

    public static class MultiplayerMain
    {
        public static bool IsInitialized { get; private set; }
        public static GameNetworkHandler Handler { get; private set; }
        public static void Initialize(GameNetworkHandler handler) { Handler = handler; IsInitialized = true; }
    }

    /// <summary>The custom game client between joining a server and its mission.</summary>
    public sealed class LobbyGameStateCustomGameClient : GameState;

    public abstract class MultiplayerGameMode(string name)
    {
        public string Name { get; } = name;

        /// <summary>No field server is reached here: joining opens the custom game client state, then its mission.</summary>
        public virtual void JoinCustomGame(JoinGameData joinGameData)
        {
            Game.Current.GameStateManager.PushState(Game.Current.GameStateManager.CreateState<LobbyGameStateCustomGameClient>());
            GameNetwork.IsSessionActive = true;
            MissionState.OpenNew(joinGameData.GameServerProperties.Map, new MissionInitializerRecord(joinGameData.GameServerProperties.Map), _ => []);
        }
    }

    public sealed class MissionBasedMultiplayerGameMode(string name) : MultiplayerGameMode(name);
}

namespace SandBox.View.Map
{
    using TaleWorlds.CampaignSystem.Party;
    using TaleWorlds.ScreenSystem;

    public abstract class MapEntityVisual
    {
        public virtual bool IsMainEntity => false;
        public CampaignVec2 InteractionPositionForPlayer { get; protected init; }
    }

    /// <summary>The campaign map: a click selects an entity or a point.</summary>
    public sealed class MapScreen : ScreenBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleLeftMouseButtonClick(MapEntityVisual visualOfSelectedEntity, CampaignVec2 intersectionPoint, PathFaceRecord mouseOverFaceIndex, bool isDoubleClick)
        {
            // Only a click on empty ground acts, and it puts the main party there at once; in the
            // game a click sets a travel target, and a click on an entity sends the party toward
            // it.
            if (visualOfSelectedEntity is null && Campaign.Current?.MainParty is { } main) main.Position = intersectionPoint;
        }
    }
}

namespace SandBox.View.Map.Visuals
{
    using TaleWorlds.CampaignSystem.Party;
    using TaleWorlds.CampaignSystem.Settlements;

    public sealed class SettlementVisual : SandBox.View.Map.MapEntityVisual
    {
        public SettlementVisual(Settlement settlement) { MapEntity = settlement.Party; InteractionPositionForPlayer = settlement.GatePosition; }
        public PartyBase MapEntity { get; }
    }

    public sealed class MobilePartyVisual : SandBox.View.Map.MapEntityVisual
    {
        public MobilePartyVisual(MobileParty party) { MapEntity = party.Party; InteractionPositionForPlayer = party.Position; }
        public PartyBase MapEntity { get; }
        public override bool IsMainEntity => MapEntity.MobileParty == MobileParty.MainParty;
    }
}
