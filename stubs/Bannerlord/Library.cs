// Stand-in for Bannerlord's TaleWorlds.Library, Localization, InputSystem and ScreenSystem: messages and
// inquiries go to a queue the runner shows and answers; keys are pressed by the runner for one frame.
using System.Runtime.CompilerServices;

namespace TaleWorlds.Library
{
    public struct Vec2(float x, float y)
    {
        public float X = x, Y = y;
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vec3(float x, float y, float z = 0f)
    {
        public float x = x, y = y, z = z;
        public Vec3(Vec2 xy, float z) : this(xy.X, xy.Y, z) { }
        public static readonly Vec3 Up = new(0f, 0f, 1f);
        public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public sealed class NavigationPath
    {
        internal readonly List<Vec2> Points = [];
        public int Size => Points.Count;
        public Vec2 this[int i] => Points[i];
    }

    public sealed class InformationMessage(string information)
    {
        public string Information { get; } = information;
    }

    public class InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
        string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction)
    {
        public string TitleText = titleText, Text = text, AffirmativeText = affirmativeText, NegativeText = negativeText;
        public Action AffirmativeAction = affirmativeAction, NegativeAction = negativeAction;
    }

    public sealed class TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
        string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction,
        bool shouldInputBeObfuscated = false, Func<string, Tuple<bool, string>> textCondition = null)
    {
        public string TitleText = titleText, Text = text, AffirmativeText = affirmativeText, NegativeText = negativeText;
        public Action<string> AffirmativeAction = affirmativeAction;
        public Action NegativeAction = negativeAction;
        public Func<string, Tuple<bool, string>> TextCondition = textCondition;
    }

    /// <summary>The game window's messages and the one inquiry shown at a time.</summary>
    public static class InformationManager
    {
        public static readonly List<string> Messages = [];
        public static object ActiveInquiry { get; internal set; }

        public static void DisplayMessage(InformationMessage message)
        {
            lock (Messages) Messages.Add(message.Information);
        }

        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false) => ActiveInquiry = data;
        public static void ShowTextInquiry(TextInquiryData data, bool pauseGameActiveState = false, bool prioritize = false) => ActiveInquiry = data;
        public static bool IsAnyInquiryActive() => ActiveInquiry != null;

        /// <summary>Answers the shown inquiry: yes or no, a text, or for a multi-selection the chosen indexes.</summary>
        public static void Answer(bool affirmative, string text = null, IEnumerable<int> chosen = null)
        {
            // This method is not part of the game's API: the runner calls it in place of a
            // player's click. A text inquiry whose condition rejects the text stays shown, and
            // neither action is invoked.
            var inquiry = ActiveInquiry ?? throw new InvalidOperationException("No inquiry is shown");
            var elements = (chosen ?? []).Select(i => ((TaleWorlds.Core.MultiSelectionInquiryData)inquiry).InquiryElements[i]).ToList();
            ActiveInquiry = null;
            switch (inquiry)
            {
                case InquiryData plain:
                    (affirmative ? plain.AffirmativeAction : plain.NegativeAction)?.Invoke();
                    break;
                case TextInquiryData input:
                    if (affirmative && input.TextCondition?.Invoke(text) is { Item1: false }) { ActiveInquiry = input; break; }
                    if (affirmative) input.AffirmativeAction?.Invoke(text); else input.NegativeAction?.Invoke();
                    break;
                case TaleWorlds.Core.MultiSelectionInquiryData multi:
                    (affirmative ? multi.AffirmativeAction : multi.NegativeAction)?.Invoke(elements);
                    break;
            }
        }
    }
}

namespace TaleWorlds.Localization
{
    /// <summary>
    /// This stub drops the attributes argument, so ToString gives the raw text with any {VARIABLE}
    /// tokens left in, where the game's TextObject fills them in.
    /// </summary>
    public class TextObject(string value = "", Dictionary<string, object> attributes = null)
    {
        readonly string value = value ?? "";
        public override string ToString() => value;
    }
}

namespace TaleWorlds.InputSystem
{
    /// <summary>
    /// This enum has far fewer members than the game's InputKey, only the keys used here.
    /// </summary>
    public enum InputKey { Enter, Escape, Left, Right, Up, Down, F, G, H, T, F2, F10 }

    /// <summary>Keys pressed during the current frame only.</summary>
    public static class Input
    {
        static readonly HashSet<InputKey> pressed = [];
        public static void Press(InputKey key) { lock (pressed) pressed.Add(key); }
        public static void EndFrame() { lock (pressed) pressed.Clear(); }
        /// <summary>
        /// A key counts as pressed from Press until the runner's EndFrame, instead of being read
        /// from the keyboard as in the game.
        /// </summary>
        public static bool IsKeyPressed(InputKey key) { lock (pressed) return pressed.Contains(key); }
    }
}

namespace TaleWorlds.ScreenSystem
{
    public abstract class ScreenLayer;

    public abstract class ScreenBase
    {
        public readonly List<ScreenLayer> Layers = [];
        internal bool Initialized;
        protected virtual void OnInitialize() { }
        protected virtual void OnFrameTick(float dt) { }
        protected virtual void OnFinalize() { }
        public void AddLayer(ScreenLayer layer) => Layers.Add(layer);
        public void RemoveLayer(ScreenLayer layer) => Layers.Remove(layer);
        internal void Initialize() { Initialized = true; OnInitialize(); }
        internal void FrameTick(float dt) => OnFrameTick(dt);
        internal void FinalizeScreen() => OnFinalize();
    }

    /// <summary>A stack of screens; the top one ticks each frame.</summary>
    public static class ScreenManager
    {
        static readonly List<ScreenBase> stack = [];
        public static ScreenBase TopScreen => stack.Count == 0 ? null : stack[^1];
        public static void PushScreen(ScreenBase screen) { stack.Add(screen); screen.Initialize(); }
        public static void PopScreen()
        {
            if (TopScreen is not { } top) return;
            stack.RemoveAt(stack.Count - 1);
            top.FinalizeScreen();
        }
        public static void Tick(float dt) => TopScreen?.FrameTick(dt);
    }
}

namespace TaleWorlds.Engine
{
    using TaleWorlds.Library;

    public enum DecalAtlasGroup { All }

    public struct SceneInitializationData(bool loadingScreenUsed)
    {
        public bool InitPhysicsWorld, LoadNavMesh, UsedLoadingScreen = loadingScreenUsed;
    }

    public struct MatrixFrame
    {
        public Vec3 origin;
    }

    public sealed class GameEntity
    {
        internal Scene Scene;
        public string Name { get; set; }
        public Vec3 Position { get; private set; }
        public bool Visible { get; private set; } = true;

        /// <summary>Places a prefab's entity; prefabs are blank placeholders here.</summary>
        public static GameEntity Instantiate(Scene scene, string prefabName, bool callScriptCallbacks)
        {
            var entity = new GameEntity { Scene = scene, Name = prefabName };
            scene.Entities.Add(entity);
            return entity;
        }

        public void SetLocalPosition(Vec3 position) => Position = position;
        public MatrixFrame GetGlobalFrame() => new() { origin = Position };
        public void SetVisibilityExcludeParents(bool visible) => Visible = visible;
        public void Remove(int removeReason) => Scene.Entities.Remove(this);
    }

    /// <summary>A map scene: one placeholder entity per settlement of the loaded content, where it stands.</summary>
    public sealed class Scene
    {
        public readonly List<GameEntity> Entities = [];
        Scene() { }

        public static Scene CreateNewScene(bool initialize_physics = true, bool use_hardcoded_configuration = true,
            DecalAtlasGroup atlasGroup = DecalAtlasGroup.All, string sceneName = "mono_renderscene") => new();

        /// <summary>
        /// This stub ignores sceneName, moduleId and initData: the entities come from the
        /// registered settlements, not from a scene file as in the game.
        /// </summary>
        public void Read(string sceneName, string moduleId, ref SceneInitializationData initData, string forcedAtmoName = "")
        {
            foreach (var settlement in TaleWorlds.ObjectSystem.MBObjectManager.Instance.GetObjectTypeList<TaleWorlds.CampaignSystem.Settlements.Settlement>())
                Entities.Add(new GameEntity { Scene = this, Name = settlement.StringId }.At(settlement.Position2D));
        }

        public GameEntity GetFirstEntityWithName(string name) => Entities.FirstOrDefault(e => e.Name == name);
        /// <summary>
        /// This stub always returns 0, where the game samples the terrain height at the position.
        /// </summary>
        public float GetTerrainHeight(Vec2 position, bool checkHoles = true) => 0f;
        /// <summary>
        /// This stub returns the entity count, not a checksum of the scene XML.
        /// </summary>
        public uint GetSceneXMLCRC() => (uint)Entities.Count;
    }

    static class EntityPlacement
    {
        public static GameEntity At(this GameEntity entity, Vec2 position) { entity.SetLocalPosition(new Vec3(position, 0f)); return entity; }
    }

    public sealed class Camera
    {
        public static Camera CreateCamera() => new();
        /// <summary>
        /// Both camera calls do nothing in this stub.
        /// </summary>
        public void SetFovVertical(float verticalFov, float aspectRatio, float newDNear, float newDFar) { }
        public void LookAt(Vec3 position, Vec3 target, Vec3 upVector) { }
    }

    public static class Screen
    {
        /// <summary>
        /// This stub gives a fixed 1920 by 1080, whatever the actual window size is.
        /// </summary>
        public static float RealScreenResolutionWidth => 1920f;
        public static float RealScreenResolutionHeight => 1080f;
    }

    public static class Utilities
    {
        /// <summary>Nothing is rendered here: the screenshot is a blank placeholder file.</summary>
        public static void TakeScreenshotAsPng(string path) => File.WriteAllBytes(path, []);
    }
}

namespace TaleWorlds.Engine.Screens
{
    public sealed class SceneLayer(bool clearSceneOnFinalize = true, bool autoToggleSceneView = true) : TaleWorlds.ScreenSystem.ScreenLayer
    {
        public TaleWorlds.Engine.Scene Scene { get; private set; }
        public TaleWorlds.Engine.Camera Camera { get; private set; }
        public void SetScene(TaleWorlds.Engine.Scene scene) => Scene = scene;
        public void SetCamera(TaleWorlds.Engine.Camera camera) => Camera = camera;
    }
}
