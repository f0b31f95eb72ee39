// Stand-in for Unity's UnityEvents, EventSystems and UGUI (with the KSP2 additions that live in
// UnityEngine.UI), TextMeshPro's label, the input system and Addressables' location look-up. Toggles, their
// groups and events work; scrollbars, images, sprites and visual transitions are plain storage; there is no input.
using System;
using System.Collections.Generic;
using KSP.Game;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> Listeners = new();

        public void RemoveAllListeners() => Listeners.Clear();

        /// <summary>The stand-in has no listeners saved with a scene.</summary>
        public int GetPersistentEventCount() => 0;

        /// <summary>
        /// Ignores its arguments, while Unity changes the call state of the persistent listener at
        /// the index.
        /// </summary>
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in Listeners.ToArray()) listener();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in Listeners.ToArray()) listener(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Submit }

    public class EventTrigger : MonoBehaviour
    {
        public class Entry
        {
            public EventTriggerType eventID;
        }

        public List<Entry> triggers = new();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
    }

    public class RawImage : Graphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] bool m_RaycastTarget = true;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public SpriteState spriteState { get; set; }
    }

    /// <summary>Toggles of which one is on: turning one on turns the others off.</summary>
    public class ToggleGroup : MonoBehaviour
    {
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            // Finds the group's members among its own children, inactive ones included, while
            // Unity's group uses the toggles registered with it through their group property,
            // wherever they sit.
            foreach (var other in GetComponentsInChildren<Toggle>(true))
                if (other.group == this && other != toggle)
                    if (sendCallback) other.isOn = false;
                    else other.SetIsOnWithoutNotify(false);
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn;

        public ToggleEvent onValueChanged = new();

        public ToggleGroup group;

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool sendCallback)
        {
            if (_isOn == value) return;
            _isOn = value;
            // Unity keeps the group's last toggle on when the group does not allow switching off,
            // and skips the group when it is inactive; here a grouped toggle turns off freely and
            // an inactive group still turns the others off.
            if (value && group != null) group.NotifyToggleOn(this, sendCallback);
            if (sendCallback) onValueChanged?.Invoke(value);
        }

        /// <summary>Stand-in for a player's click: flips the toggle.</summary>
        public virtual void Click() => isOn = !isOn;
    }

    /// <summary>KSP2's toggle, which also reports each click.</summary>
    public class ToggleExtended : Toggle
    {
        public UnityEvent ToggleClicked = new();
        public UnityEvent WhenTogglingOn = new();
        public UnityEvent WhenTogglingOff = new();

        public override void Click()
        {
            base.Click();
            ToggleClicked?.Invoke();
        }
    }

    public class Scrollbar : Selectable
    {
        public float value { get; set; }
        public float size { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public struct SpriteEntry
    {
        public Sprite sprite;
    }

    public struct TransitionVisualData
    {
        public SpriteEntry spriteEntryOnRest, spriteEntryOnHover, spriteEntryOnPress, spriteEntryOnDisabled, spriteEntryOnSelect;
    }

    public struct TransitionVisualToggle
    {
        public Graphic[] targetGraphics;
        public TransitionVisualData transitionDataOn, transitionDataOff;
    }

    public class SelectableExtendedVisualizer : MonoBehaviour
    {
        public Graphic SelectableGraphic;
        public Sprite NormalSprite, HighlightedSprite, PressedSprite, SelectedSprite, DisabledSprite;
    }

    public class ToggleExtendedEventsVisualizer : SelectableExtendedVisualizer
    {
        public TransitionVisualToggle[] TransitionVisualsToggle;
    }

    public class ToggleExtendedVisualizer : MonoBehaviour
    {
        public TransitionVisualToggle[] transitionVisuals;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public string name { get; set; }
    }

    public class Vector2Control
    {
        public Vector2 ReadValue() => default;
    }

    /// <summary>No mouse is attached to the stand-in.</summary>
    public class Mouse
    {
        public static Mouse current => null;
        public Vector2Control position { get; } = new();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>A finished operation: a handler added to Completed runs at once.</summary>
    public class AsyncOperationHandle<T>
    {
        public AsyncOperationStatus Status { get; internal set; }
        public T Result { get; internal set; }

        public event Action<AsyncOperationHandle<T>> Completed
        {
            add => value(this);
            remove { }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The locations of an address: one where the game's asset provider holds it, none otherwise.</summary>
        public static AsyncOperationHandle<IList<string>> LoadResourceLocationsAsync(object key)
        {
            // The locations are the address strings themselves here, where Addressables gives
            // resource location objects.
            var found = GameManager.Instance?.Assets?.Has(key as string) == true;
            return new AsyncOperationHandle<IList<string>>
            {
                Status = AsyncOperationStatus.Succeeded,
                Result = found ? new[] { (string)key } : Array.Empty<string>()
            };
        }

        public static void Release<T>(AsyncOperationHandle<T> handle) { }
    }
}
