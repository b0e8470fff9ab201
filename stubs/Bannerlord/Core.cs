// Stand-in for Bannerlord's TaleWorlds.Core and TaleWorlds.ObjectSystem: objects registered and found by id,
// the game and its state stack, items, characters, skills, and multi-selection inquiries.
using System.Runtime.CompilerServices;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        public string StringId { get; set; }
        public override string ToString() => StringId;
    }

    /// <summary>Every registered object by type and id.</summary>
    public sealed class MBObjectManager
    {
        readonly Dictionary<(Type, string), MBObjectBase> objects = [];
        public static MBObjectManager Instance { get; } = new();

        public T RegisterObject<T>(T value) where T : MBObjectBase
        {
            objects[(value.GetType(), value.StringId)] = value;
            return value;
        }

        /// <summary>
        /// Unlike the game's manager, which searches only the objects kept for T's type, this stub
        /// matches the id across every registered type and returns the first match that is a T; a
        /// null id gives null.
        /// </summary>
        public T GetObject<T>(string id) where T : MBObjectBase =>
            id == null ? null : objects.Where(o => o.Key.Item2 == id).Select(o => o.Value).OfType<T>().FirstOrDefault();

        public List<T> GetObjectTypeList<T>() where T : MBObjectBase => objects.Values.OfType<T>().ToList();
    }
}

namespace TaleWorlds.Core.ImageIdentifiers
{
    public class ImageIdentifier;
}

namespace TaleWorlds.Core
{
    using TaleWorlds.Core.ImageIdentifiers;

    public abstract class GameState
    {
        public GameStateManager GameStateManager { get; internal set; }
        protected internal virtual void OnActivate() { }
    }

    /// <summary>A stack of game states; the top one is active.</summary>
    public sealed class GameStateManager
    {
        readonly List<GameState> states = [];
        public static GameStateManager Current { get; set; }
        public GameState ActiveState => states.Count == 0 ? null : states[^1];
        public T CreateState<T>() where T : GameState, new() => new() { GameStateManager = this };

        public void PushState(GameState state, int level = 0)
        {
            state.GameStateManager = this;
            states.Add(state);
            state.OnActivate();
        }

        public void PopState(int level = 0)
        {
            if (states.Count > 0) states.RemoveAt(states.Count - 1);
            ActiveState?.OnActivate();
        }
    }

    public sealed class Game
    {
        public static Game Current { get; internal set; }
        public GameStateManager GameStateManager { get; } = new();
        public MBObjectManager ObjectManager => MBObjectManager.Instance;
        public BasicCharacterObject PlayerTroop { get; set; }

        public static Game Create()
        {
            Current = new Game();
            GameStateManager.Current = Current.GameStateManager;
            return Current;
        }
    }

    public interface IGameStarter;

    public class PropertyObject : MBObjectBase
    {
        public TextObject Name { get; set; } = new();
    }

    public sealed class SkillObject : PropertyObject;

    public class BasicCultureObject : MBObjectBase
    {
        public TextObject Name { get; set; } = new();
        public bool IsMainCulture { get; set; }
    }

    public class BasicCharacterObject : MBObjectBase
    {
        public virtual TextObject Name { get; set; } = new();
        public int HitPoints { get; set; } = 100;
        public virtual bool IsHero => false;
    }

    public sealed class ItemObject : MBObjectBase
    {
        public TextObject Name { get; set; } = new();
        public int Value { get; set; }
    }

    public sealed class ShipHull : MBObjectBase
    {
        public TextObject Name { get; set; } = new();
    }

    public sealed class ItemModifier : MBObjectBase
    {
        public TextObject Name { get; set; } = new();
    }

    public readonly record struct EquipmentElement(ItemObject Item, ItemModifier ItemModifier = null)
    {
        public TextObject GetModifiedItemName() => new(ItemModifier is null ? Item.Name.ToString() : ItemModifier.Name + " " + Item.Name);
    }

    public readonly record struct ItemRosterElement(EquipmentElement EquipmentElement, int Amount);

    public sealed class Banner(string code)
    {
        public string Serialize() => code;
    }

    public sealed class InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier)
    {
        public object Identifier { get; } = identifier;
        public string Title { get; } = title;
    }

    public sealed class MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements,
        bool isExitShown, int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText, string negativeText,
        Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction, string soundEventPath = "",
        bool isSeachAvailable = false)
    {
        public string TitleText = titleText, DescriptionText = descriptionText, AffirmativeText = affirmativeText, NegativeText = negativeText;
        public List<InquiryElement> InquiryElements = inquiryElements;
        public Action<List<InquiryElement>> AffirmativeAction = affirmativeAction, NegativeAction = negativeAction;
    }

    public static class MBInformationManager
    {
        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false, bool prioritize = false) =>
            InformationManager.ActiveInquiry = data;
    }
}
