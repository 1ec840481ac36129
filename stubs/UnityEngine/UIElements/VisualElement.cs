// Stand-in for the Unity engine (UI Toolkit): the element tree. There is no layout, so every
// worldBound is empty; what is shown follows the style sheet's display: none classes.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public interface IPanel { }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public sealed class PointerEnterEvent { }

    public sealed class PointerLeaveEvent { }

    public struct StyleLength
    {
        public float value;

        public static implicit operator StyleLength(float v) => new StyleLength { value = v };
    }

    public interface IStyle
    {
        StyleLength left { get; set; }
        StyleLength top { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
    }

    /// <summary>Actions that the engine loop runs on a later frame.</summary>
    public sealed class VisualElementScheduler
    {
        internal static readonly List<(int frame, Action action)> queue = new List<(int, Action)>();

        /// <summary>
        /// Unity's Execute returns a scheduled item that can be delayed, repeated or paused. Here
        /// it returns nothing and queues the action, which runs once when RunDue is called on a
        /// later frame.
        /// </summary>
        public void Execute(Action timerUpdateEvent) => queue.Add((Time.frameCount, timerUpdateEvent));

        internal static void RunDue()
        {
            var due = queue.FindAll(item => item.frame < Time.frameCount);
            queue.RemoveAll(item => item.frame < Time.frameCount);
            foreach (var item in due)
                item.action();
        }
    }

    public interface IManipulator { }

    /// <summary>Runs its action when its element is clicked.</summary>
    public class Clickable : IManipulator
    {
        readonly Action handler;

        public Clickable(Action handler) { this.handler = handler; }

        internal void Invoke() => handler?.Invoke();
    }

    public class VisualElement
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly Dictionary<Type, List<Delegate>> callbacks = new Dictionary<Type, List<Delegate>>();
        internal Panel ownPanel;
        internal Clickable clickable;

        public string name { get; set; } = "";
        public VisualElement parent { get; private set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public IStyle style { get; } = new InlineStyle();
        public VisualElementScheduler schedule { get; } = new VisualElementScheduler();
        public Rect worldBound => new Rect(0f, 0f, 0f, 0f);
        public IPanel panel => ownPanel ?? parent?.panel;
        internal IReadOnlyList<VisualElement> Children => children;

        public void Add(VisualElement child)
        {
            child.parent?.children.Remove(child);
            child.parent = this;
            children.Add(child);
        }

        public void Clear()
        {
            foreach (VisualElement child in children)
                child.parent = null;
            children.Clear();
        }

        public void AddToClassList(string className)
        {
            if (!classes.Contains(className))
                classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string cls) => classes.Contains(cls);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void SetEnabled(bool value) => enabledSelf = value;

        // Keyboard focus is not kept: the player types into a field by its name.
        public void Focus() { }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback)
        {
            if (!callbacks.TryGetValue(typeof(TEventType), out List<Delegate> list))
                callbacks[typeof(TEventType)] = list = new List<Delegate>();
            list.Add(callback);
        }

        /// <summary>
        /// Unity lets an element carry many manipulators. Here only a Clickable is kept: it
        /// replaces any earlier one, and any other manipulator clears it.
        /// </summary>
        public void AddManipulator(IManipulator manipulator) => clickable = manipulator as Clickable;

        public VisualElement Q(string name) => Q<VisualElement>(name);

        /// <summary>The first element of that name and type here or below, depth first.</summary>
        public T Q<T>(string name) where T : VisualElement
        {
            // In Unity a null name matches any element; here the name must be equal.
            if (this is T self && this.name == name)
                return self;
            foreach (VisualElement child in children)
            {
                T found = child.Q<T>(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Attached to a panel, and neither it nor an ancestor carries a display: none class.</summary>
        internal bool Shown
        {
            get
            {
                if (!(panel is Panel owner))
                    return false;
                for (VisualElement e = this; e != null; e = e.parent)
                    if (e.classes.Exists(owner.hiddenClasses.Contains))
                        return false;
                return true;
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        public event Action clicked;

        internal void Click() => clicked?.Invoke();
    }

    public abstract class BaseField<TValueType> : VisualElement
    {
        TValueType current;

        public string label { get; set; }

        public virtual TValueType value
        {
            get => current;
            // Unity's setter sends a ChangeEvent when the value changes, unlike
            // SetValueWithoutNotify. Here neither notifies, so both act alike.
            set => current = value;
        }

        public void SetValueWithoutNotify(TValueType newValue) => value = newValue;
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 10f;

        public override float value
        {
            get => base.value;
            set => base.value = Mathf.Clamp(value, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
        }
    }

    public class Toggle : BaseField<bool> { }

    public class TextField : BaseField<string>
    {
        public TextField() { value = ""; }
    }

    public class ScrollView : VisualElement
    {
        public Vector2 scrollOffset { get; set; }
    }
}
