// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the element tree with names, classes, content
// containers and queries; Label, Button, Foldout, Toggle, ScrollView; events that bubble to the ancestors;
// inline styles as plain values; UXML turned into elements, with its templates and its data bindings (updated with
// the panel, through converter groups). Nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using KspHost;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IPanel { }

    internal sealed class Panel : IPanel { }

    public static class RuntimePanelUtils
    {
        /// <summary>
        /// Returns the position unchanged, while Unity flips the y axis from screen to panel space
        /// and applies the panel's scaling.
        /// </summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public class VisualElement
    {
        readonly List<VisualElement> _hierarchy = new();
        readonly HashSet<string> _classes = new();
        readonly List<(Type Type, Delegate Callback)> _callbacks = new();
        internal IPanel OwnPanel;
        internal readonly List<DataBinding> Bindings = new();

        public string name { get; set; }

        public VisualElement parent { get; private set; }

        /// <summary>Where Add and Insert put children: the element itself unless a control has an inner one.</summary>
        public virtual VisualElement contentContainer => this;

        public InlineStyle style { get; } = new();

        public PickingMode pickingMode { get; set; }

        public object dataSource { get; set; }

        public IPanel panel => OwnPanel ?? parent?.panel;

        /// <summary>
        /// Always an empty rectangle at the origin here, since nothing is laid out; Unity gives the
        /// element's laid-out bounds.
        /// </summary>
        public Rect worldBound => default;

        public Scheduler schedule { get; } = new();

        public int childCount => contentContainer._hierarchy.Count;

        public IEnumerable<VisualElement> Children() => contentContainer._hierarchy;

        internal IEnumerable<VisualElement> HierarchyChildren => _hierarchy;

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child) => contentContainer.HierarchyInsert(index, child);

        public int IndexOf(VisualElement child) => contentContainer._hierarchy.IndexOf(child);

        public void Clear()
        {
            foreach (var child in contentContainer._hierarchy) child.parent = null;
            contentContainer._hierarchy.Clear();
        }

        protected void HierarchyInsert(int index, VisualElement child)
        {
            child.parent?._hierarchy.Remove(child);
            child.parent = this;
            _hierarchy.Insert(index, child);
        }

        public void AddToClassList(string className) => _classes.Add(className);

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string className) => _classes.Contains(className);

        /// <summary>
        /// The trickle-down argument is ignored, so every callback runs in the bubbling pass, and a
        /// callback registered twice runs twice; Unity keeps trickle-down callbacks apart and
        /// ignores a second registration for the same phase.
        /// </summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase => _callbacks.Add((typeof(TEventType), callback));

        /// <summary>Delivers the event here, then to each ancestor while it bubbles.</summary>
        public void SendEvent(EventBase evt)
        {
            // Delivers at once, whether or not the element is in a panel, while Unity dispatches
            // through the element's panel and sends nothing from a detached element.
            evt.target ??= this;
            for (var element = this; element != null; element = evt.bubbles ? element.parent : null)
                foreach (var (type, callback) in element._callbacks.ToList())
                    if (type == evt.GetType()) callback.DynamicInvoke(evt);
        }

        /// <summary>The panel's update of the bindings here and below: each target property gets its source's
        /// value, from the nearest data source up the tree, through the binding's converter groups.</summary>
        internal void UpdateBindings(object source = null)
        {
            source = dataSource ?? source;
            if (source != null)
                foreach (var binding in Bindings) Bind(binding, source);
            foreach (var child in _hierarchy) child.UpdateBindings(source);
        }

        void Bind(DataBinding binding, object source)
        {
            // The path is read as one public property name; Unity's data-source-path also follows
            // dotted and indexed paths.
            var value = source.GetType().GetProperty(binding.Path).GetValue(source);
            object target = this;
            var property = binding.Property;
            if (property.StartsWith("style."))
            {
                target = style;
                property = property.Substring("style.".Length);
            }
            var setter = target.GetType().GetProperty(property);
            if (value != null && binding.Converters != null && ConverterGroups.TryGetConverterGroup(binding.Converters, out var group))
                value = group.Convert(value, setter.PropertyType);
            setter.SetValue(target, value);
        }

        /// <summary>
        /// Execute here queues the action for the next Engine.Tick whether or not the element is in
        /// a panel, and returns nothing; Unity's Execute returns a scheduled item and runs only
        /// while the element is attached.
        /// </summary>
        public sealed class Scheduler
        {
            /// <summary>Runs on the panel's next update.</summary>
            public void Execute(Action timerUpdateEvent) => Engine.Later(timerUpdateEvent);
        }
    }

    public class TemplateContainer : VisualElement { }

    /// <summary>A UXML DataBinding: the element's property (or "style.property") takes the data source's
    /// property at the path, one way.</summary>
    internal sealed class DataBinding
    {
        public string Property, Path, Converters;
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label() { }

        public Label(string text) => this.text = text;
    }

    public class Button : TextElement
    {
        public event Action clicked;

        /// <summary>Stand-in for a player's click.</summary>
        public void Click() => clicked?.Invoke();
    }

    public class ScrollView : VisualElement
    {
        public Vector2 scrollOffset { get; set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType _value;

        public TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                SetValueWithoutNotify(value);
                // Sends the change event even from an element outside any panel, while Unity then
                // only sets the value.
                SendEvent(new ChangeEvent<TValueType>(value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class Toggle : BaseField<bool> { }

    /// <summary>A toggle with its label over a content container that is shown while the value is true.</summary>
    public class Foldout : BaseField<bool>
    {
        /// <summary>
        /// Changing this inner toggle does not change the foldout's value here, unlike Unity, where
        /// the toggle drives it.
        /// </summary>
        readonly Toggle _toggle = new();
        readonly Label _text = new();
        readonly VisualElement _content = new();

        public Foldout()
        {
            var checkmark = new VisualElement();
            checkmark.AddToClassList("unity-foldout__checkmark");
            _text.AddToClassList("unity-foldout__text");
            _toggle.Add(checkmark);
            _toggle.Add(_text);
            _content.AddToClassList("unity-foldout__content");
            HierarchyInsert(0, _toggle);
            HierarchyInsert(1, _content);
            SetValueWithoutNotify(true);
        }

        public override VisualElement contentContainer => _content;

        public string text { get => _text.text; set => _text.text = value; }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            _toggle.SetValueWithoutNotify(newValue);
            _content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public abstract class EventBase
    {
        public VisualElement target { get; set; }

        internal virtual bool bubbles => true;
    }

    public class ChangeEvent<T> : EventBase
    {
        public ChangeEvent(T newValue) => this.newValue = newValue;

        public T newValue { get; }
    }

    public class PointerEnterEvent : EventBase
    {
        internal override bool bubbles => false;
    }

    public class PointerLeaveEvent : EventBase
    {
        internal override bool bubbles => false;
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement element) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            e.Q<VisualElement>(name, className);

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) =>
            Find<VisualElement>(e, name, classes);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            Find<T>(e, name, className == null ? Array.Empty<string>() : new[] { className });

        /// <summary>The first match, depth first, the element itself included.</summary>
        static T Find<T>(VisualElement e, string name, string[] classes) where T : VisualElement
        {
            if (e is T match && (name == null || e.name == name) && classes.All(e.ClassListContains)) return match;
            return e.HierarchyChildren.Select(child => Find<T>(child, name, classes)).FirstOrDefault(found => found != null);
        }
    }

    /// <summary>A UXML document: Instantiate builds its elements, each UXML namespace naming a C# one. Its
    /// Templates, read through the given loader by their src, are its templateDependencies.</summary>
    public class VisualTreeAsset : Object
    {
        XElement _root;

        public List<VisualTreeAsset> templateDependencies { get; } = new();

        public static VisualTreeAsset FromUxml(string name, string uxml, Func<string, VisualTreeAsset> loadTemplate = null)
        {
            var asset = new VisualTreeAsset { name = name, _root = XElement.Parse(uxml) };
            foreach (var template in asset._root.Elements().Where(e => e.Name.LocalName == "Template"))
                asset.templateDependencies.Add(loadTemplate((string)template.Attribute("src")));
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            foreach (var element in _root.Elements().Where(e => e.Name.LocalName != "Template")) Build(element, container);
            return container;
        }

        static void Build(XElement uxml, VisualElement parent)
        {
            if (uxml.Name.LocalName == "Bindings")
            {
                parent.Bindings.AddRange(uxml.Elements().Select(binding => new DataBinding
                {
                    Property = (string)binding.Attribute("property"),
                    Path = (string)binding.Attribute("data-source-path"),
                    Converters = (string)binding.Attribute("source-to-ui-converters")
                }));
                return;
            }
            var typeName = uxml.Name.NamespaceName + "." + uxml.Name.LocalName;
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException($"No element type {typeName}");
            var element = (VisualElement)Activator.CreateInstance(type);
            element.name = (string)uxml.Attribute("name");
            foreach (var className in ((string)uxml.Attribute("class") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                element.AddToClassList(className);
            // Only name, class and text are read from an element's attributes, while Unity applies
            // every attribute the element type declares.
            if (uxml.Attribute("text") is { } text) type.GetProperty("text")?.SetValue(element, text.Value);
            parent.Add(element);
            foreach (var child in uxml.Elements()) Build(child, element);
        }
    }

    public class InlineStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleScale scale { get; set; }
        public StyleRotate rotate { get; set; }
    }

    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }

        public float value { get; }
        public LengthUnit unit { get; }

        public static Length Percent(float value) => new(value, LengthUnit.Percent);
    }

    public struct StyleLength
    {
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public Length value { get; }
        public StyleKeyword keyword { get; }

        public static implicit operator StyleLength(float v) => new(new Length(v));
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new(keyword);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) => value = v;

        public Color value { get; }

        public static implicit operator StyleColor(Color v) => new(v);
    }

    public struct Background
    {
        public Sprite sprite { get; set; }
    }

    public struct StyleBackground
    {
        public StyleBackground(Sprite v) => value = new Background { sprite = v };

        public Background value { get; }
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) => value = v;

        public T value { get; }

        public static implicit operator StyleEnum<T>(T v) => new(v);
    }

    public struct Scale
    {
        public Scale(Vector3 scale) => value = scale;

        public Vector3 value { get; }
    }

    public struct StyleScale
    {
        public StyleScale(Scale v) => value = v;

        public Scale value { get; }

        public static implicit operator StyleScale(Scale v) => new(v);
    }

    public struct Angle
    {
        public Angle(float value) => this.value = value;

        public float value { get; }
    }

    public struct Rotate
    {
        public Rotate(Angle angle) => this.angle = angle;

        public Angle angle { get; }
    }

    public struct StyleRotate
    {
        public StyleRotate(Rotate v) => value = v;

        public Rotate value { get; }
    }

    public delegate TDestination TypeConverter<TSource, TDestination>(ref TSource value);

    public class ConverterGroup
    {
        readonly Dictionary<(Type, Type), Delegate> _converters = new();

        public ConverterGroup(string id) => this.id = id;

        public string id { get; }

        public void AddConverter<TSource, TDestination>(TypeConverter<TSource, TDestination> converter) =>
            _converters[(typeof(TSource), typeof(TDestination))] = converter;

        /// <summary>The value as the destination type, by the converter between the two, else as it is.</summary>
        internal object Convert(object value, Type destination) =>
            _converters.TryGetValue((value.GetType(), destination), out var converter) ? converter.DynamicInvoke(value) : value;
    }

    public static class ConverterGroups
    {
        static readonly Dictionary<string, ConverterGroup> Groups = new();

        public static void RegisterConverterGroup(ConverterGroup converterGroup) => Groups[converterGroup.id] = converterGroup;

        public static bool TryGetConverterGroup(string groupId, out ConverterGroup converterGroup) => Groups.TryGetValue(groupId, out converterGroup);
    }
}
