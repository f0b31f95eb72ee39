using System;
using KSP.OAB;
using KSP.UI;
using KSP.UI.Binding;
using KSP.UI.Binding.Core;
using ReduxLib.Logging;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace KERNEL.UI;

/// <summary>
/// K.E.R.N.E.L.'s two toolbar buttons: one in the VAB sidebar and one on the flight
/// button bar, each cloned at runtime from a stock button next to it.
///
/// The clones are isolated from the template's bindings and indicators, given the
/// K.E.R.N.E.L icon and tooltip, and wired to a single toggle callback.
/// </summary>
public static class ToolbarButtons
{
    /// <summary>
    /// The ids double as the clones' GameObject names. FindTemplate's duplicate check and
    /// SetPressed's GameObject.Find rely on that.
    /// </summary>
    public const string OabButtonId = "BTN-KERNEL-OAB";
    public const string FlightButtonId = "BTN-KERNEL-Flight";

    /// <summary>
    /// Full hierarchy paths for GameObject.Find, which finds only active objects. If any segment
    /// differs, the button isn't added and an error is logged.
    /// </summary>
    private const string OabBarPath = "OAB(Clone)/HUDSpawner/HUD/widget_SideBar/widget_sidebarNav";
    private const string FlightBarPath = "GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Scaled Popup Canvas/Container/ButtonBar";
    private const string OabTemplate = "button_design-checklist";
    private const string FlightTemplate = "BTN-Research-Inventory";
    private const string FlightIconName = "ICO-asset";

    public static void AddToVab(Sprite icon, Action<bool> onToggled, ILogger logger)
    {
        // Null means the bar is missing (already logged) or the button already exists (silent), so
        // repeated calls add at most one button.
        var template = FindTemplate(OabBarPath, OabTemplate, OabButtonId, "VAB", logger);
        if (template == null) return;

        var clone = CloneButton(template, OabButtonId);
        // Drop the template's child objects; the icon sits on the button itself.
        for (var i = clone.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(clone.transform.GetChild(i).gameObject);

        var iconImage = clone.GetComponent<Image>();
        SetIcon(clone, iconImage, icon);

        var tooltip = clone.GetComponent<ObjectAssemblyBuilderTooltipDisplay>();
        tooltip?.SetTooltipText(Localization.Translate(Localization.Title));

        FinishWithToggle(clone, OabButtonId, onToggled, logger);
    }

    public static void AddToFlight(Sprite icon, Action<bool> onToggled, ILogger logger)
    {
        var template = FindTemplate(FlightBarPath, FlightTemplate, FlightButtonId, "flight", logger);
        if (template == null) return;

        var clone = CloneButton(template, FlightButtonId);

        // The flight button's icon sits on a nested child image.
        var iconImage = FindDeep(clone.transform, FlightIconName)?.GetComponent<Image>();
        // If the nested icon isn't found, the clone keeps the template's icon.
        if (iconImage != null) SetIcon(clone, iconImage, icon);

        if (clone.GetComponent<BasicTextTooltipData>() is { } tooltip)
            tooltip.TooltipTitleKey = Localization.Title;

        FinishWithProperty(clone, FlightButtonId, onToggled, logger);
    }

    private static Transform FindDeep(Transform root, string name)
    {
        // Searches depth-first and returns the first match in child order, or null.
        foreach (Transform child in root)
        {
            if (child.name == name) return child;
            if (FindDeep(child, name) is { } found) return found;
        }

        return null;
    }

    private static Transform FindTemplate(string barPath, string templateName, string id, string barName, ILogger logger)
    {
        var bar = GameObject.Find(barPath)?.transform;
        var template = bar != null ? bar.Find(templateName) : null;
        if (template == null)
        {
            logger.LogError($"Couldn't find the {barName} toolbar; the K.E.R.N.E.L button won't be shown");
            return null;
        }

        // The button has already been added to this bar.
        if (bar.Find(id) != null) return null;

        return template;
    }

    private static GameObject CloneButton(Transform template, string id)
    {
        var clone = Object.Instantiate(template.gameObject, template.parent);
        // Stays inactive until a Finish method has wired it. On failure it is destroyed without
        // ever being shown.
        clone.SetActive(false);
        clone.name = id;
        // Places the clone right after its template in the bar.
        clone.transform.SetSiblingIndex(template.GetSiblingIndex() + 1);
        Isolate(clone);
        return clone;
    }

    // Detaches the clone's data bindings and removes the template's toggle actions and
    // indicators, so the clone no longer follows the stock button's state.
    private static void Isolate(GameObject button)
    {
        // The `true` argument also reaches inactive children.
        foreach (var bind in button.GetComponentsInChildren<UIDataContextBindBase>(true))
            bind.BindContext(null);

        // DestroyImmediate rather than Destroy, so these components are already gone when the
        // later steps look components up in the same frame.
        foreach (var action in button.GetComponentsInChildren<UIAction_Void_Toggle>(true))
            Object.DestroyImmediate(action);

        foreach (var indicator in button.GetComponentsInChildren<IndicatorTag>(true))
            Object.DestroyImmediate(indicator);
    }

    private static void SetIcon(GameObject button, Image iconImage, Sprite icon)
    {
        iconImage.sprite = icon;
        iconImage.overrideSprite = null; // overrideSprite takes priority in graphic updates

        // A selectable's sprite-swap states would snap the icon back to the template's
        // sprites; repoint the states it uses at the replacement.
        foreach (var selectable in button.GetComponentsInChildren<Selectable>(true))
        {
            // Only selectables that draw this icon are touched.
            if (selectable.targetGraphic != iconImage) continue;
            // SpriteState is a struct: it is copied, edited and assigned back, or the change is
            // lost.
            var state = selectable.spriteState;
            // Empty slots stay empty; those states then show the base sprite, which is now the
            // icon.
            if (state.highlightedSprite != null) state.highlightedSprite = icon;
            if (state.pressedSprite != null) state.pressedSprite = icon;
            if (state.selectedSprite != null) state.selectedSprite = icon;
            if (state.disabledSprite != null) state.disabledSprite = icon;
            selectable.spriteState = state;
        }

        // SelectableExtendedVisualizer carries its own named sprite slots.
        foreach (var visualizer in button.GetComponentsInChildren<SelectableExtendedVisualizer>(true))
        {
            if (visualizer.SelectableGraphic == iconImage)
            {
                // The normal slot is always set; the other slots only if the template filled them.
                visualizer.NormalSprite = icon;
                if (visualizer.HighlightedSprite != null) visualizer.HighlightedSprite = icon;
                if (visualizer.PressedSprite != null) visualizer.PressedSprite = icon;
                if (visualizer.SelectedSprite != null) visualizer.SelectedSprite = icon;
                if (visualizer.DisabledSprite != null) visualizer.DisabledSprite = icon;
            }

            // A ToggleExtendedEventsVisualizer also re-sprites the icon from its toggle visuals.
            if (visualizer is ToggleExtendedEventsVisualizer { TransitionVisualsToggle: { } toggles })
                ReplaceStateSprites(toggles, iconImage, icon);
        }

        // ToggleExtendedVisualizer takes the icon's sprite from per-state slots.
        foreach (var visualizer in button.GetComponentsInChildren<ToggleExtendedVisualizer>(true))
            ReplaceStateSprites(visualizer.transitionVisuals, iconImage, icon);
    }

    /// <summary>
    /// Only toggles whose target graphics include the icon are rewritten. Each entry is stored back
    /// into the array, which keeps the change whether the data is a struct or a class.
    /// </summary>
    private static void ReplaceStateSprites(TransitionVisualToggle[] toggles, Graphic target, Sprite icon)
    {
        if (toggles == null) return;

        for (var i = 0; i < toggles.Length; i++)
        {
            if (toggles[i].targetGraphics == null || Array.IndexOf(toggles[i].targetGraphics, target) < 0)
                continue;
            toggles[i].transitionDataOn = ReplaceStateSprites(toggles[i].transitionDataOn, icon);
            toggles[i].transitionDataOff = ReplaceStateSprites(toggles[i].transitionDataOff, icon);
        }
    }

    private static TransitionVisualData ReplaceStateSprites(TransitionVisualData data, Sprite icon)
    {
        data.spriteEntryOnRest = WithSprite(data.spriteEntryOnRest, icon);
        data.spriteEntryOnHover = WithSprite(data.spriteEntryOnHover, icon);
        data.spriteEntryOnPress = WithSprite(data.spriteEntryOnPress, icon);
        data.spriteEntryOnDisabled = WithSprite(data.spriteEntryOnDisabled, icon);
        data.spriteEntryOnSelect = WithSprite(data.spriteEntryOnSelect, icon);
        return data;
    }

    private static SpriteEntry WithSprite(SpriteEntry entry, Sprite icon)
    {
        // Slots without a sprite are left alone, so a state that showed no sprite still shows
        // none.
        if (entry.sprite != null) entry.sprite = icon;
        return entry;
    }

    /// <summary>Keeps both toolbar buttons' pressed state in sync with each other.</summary>
    public static void SetPressed(bool pressed)
    {
        // Buttons that aren't found, because they are inactive or absent from this scene, are
        // skipped.
        foreach (var id in new[] { OabButtonId, FlightButtonId })
        {
            var button = GameObject.Find(id);
            if (button == null) continue;

            // The flight button is driven through its bool writer and the VAB button through its
            // toggle, matching how each one was finished.
            if (button.GetComponent<UIValue_WriteBool_Toggle>() is { } binding)
                binding.SetValue(pressed);

            else if (button.GetComponent<ToggleExtended>() is { } toggle)
                toggle.isOn = pressed;
        }
    }

    private static void FinishWithToggle(GameObject button, string id, Action<bool> onToggled, ILogger logger)
    {
        // The VAB template is expected to carry a ToggleExtended. Without one, the clone is logged
        // and destroyed.
        var toggle = button.GetComponent<ToggleExtended>();
        if (toggle == null)
        {
            logger.LogError($"Couldn't set up the K.E.R.N.E.L toolbar button '{id}'");
            Object.Destroy(button);
            return;
        }

        // The template's onValueChanged, ToggleClicked, WhenTogglingOn/Off act on the
        // OAB -- muted; the button reports through the single added listener instead.
        Mute(toggle.onValueChanged);
        Mute(toggle.ToggleClicked);
        Mute(toggle.WhenTogglingOn);
        Mute(toggle.WhenTogglingOff);
        // Starts unpressed without firing any of the now-muted events.
        toggle.SetIsOnWithoutNotify(false);

        // Drop the template's pointer down/up/click and submit triggers.
        button.GetComponent<EventTrigger>()?.triggers.RemoveAll(
            entry => entry.eventID is EventTriggerType.PointerDown or EventTriggerType.PointerUp
                or EventTriggerType.PointerClick or EventTriggerType.Submit);

        // ToggleClicked may be null on the template; it is created so the listener can be
        // attached. The listener reports isOn as it is at the moment of the click.
        toggle.ToggleClicked ??= new UnityEvent();
        toggle.ToggleClicked.AddListener(() => onToggled(toggle.isOn));

        button.SetActive(true);
        logger.LogInfo($"Added toolbar button {id}");
    }

    private static void Mute(UnityEventBase unityEvent)
    {
        if (unityEvent == null) return;
        unityEvent.RemoveAllListeners();
        // RemoveAllListeners clears only runtime listeners. Listeners saved on the asset must be
        // switched off by index.
        for (var i = 0; i < unityEvent.GetPersistentEventCount(); i++)
            unityEvent.SetPersistentListenerState(i, UnityEventCallState.Off);
    }

    private static void FinishWithProperty(GameObject button, string id, Action<bool> onToggled, ILogger logger)
    {
        var write = button.GetComponent<UIValue_WriteBool_Toggle>();
        if (write == null)
        {
            logger.LogError($"Couldn't set up the K.E.R.N.E.L toolbar button '{id}'");
            Object.Destroy(button);
            return;
        }

        // The template's writer is rebound to a property of our own, which reports
        // every change to the callback.
        var property = new KSP.Api.CoreTypes.Property<bool>(false);
        property.OnChangedValue += onToggled;
        write.ValueKey = string.Empty;
        write.BindValue(property);

        // Activated only once fully wired.
        button.SetActive(true);
        logger.LogInfo($"Added toolbar button {id}");
    }
}
