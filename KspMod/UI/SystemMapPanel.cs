using System;
using KSP.Game;
using KSP.Game.Science;
using KSP.Messages;
using UitkForKsp2.API;
using UnityEngine;
using UnityEngine.UIElements;

namespace KERNEL.UI;

/// <summary>
/// Hosts <c>KERNEL/SystemMap.uxml</c> in a UI Toolkit window laid over a research tab's
/// placeholder rect. The window is drawn outside the UGUI hierarchy, so <see cref="Place"/>
/// re-places its viewport and page over the anchor's RectTransform corners.
/// </summary>
internal class SystemMapPanel : MonoBehaviour
{
    /// <summary>
    /// Fires each time the window's root is built, with <see cref="Page"/> set, so the
    /// owner can fill it in.
    /// </summary>
    public event Action Ready;

    /// <summary>
    /// The window's page element; build the content inside it once
    /// <see cref="Ready"/> has fired.
    /// </summary>
    public VisualElement Page { get; private set; }

    private const string UxmlAddress = "KERNEL/SystemMap.uxml";

    /// <summary>
    /// Tracks the anchor's parent, which the viewport covers; _pageRect tracks the anchor itself,
    /// which the page covers.
    /// </summary>
    private readonly UguiRect _viewportRect = new();
    private readonly UguiRect _pageRect = new();
    private PanelRenderer _window;
    private VisualElement _viewport;
    /// <summary>
    /// These hold the last rects applied. Resetting them to default makes the next Place() treat
    /// the layout as changed.
    /// </summary>
    private Rect _viewportAt;
    private Rect _pageAt;
    /// <summary>
    /// The last page size applied. Place() hands it back when it returns early.
    /// </summary>
    private Vector2 _pageSize;
    /// <summary>
    /// Starts true to match the page's initial display, so the first non-overlap writes
    /// DisplayStyle.None.
    /// </summary>
    private bool _pageShown = true;
    /// <summary>
    /// Assumes the panel is attached while in research. Only a GameStateChangedMessage changes it.
    /// </summary>
    private bool _inResearch = true;
    private SubscriptionHandle _onGameStateChange;

    public static SystemMapPanel Attach(RectTransform anchor)
    {
        // The component lives on the anchor's own object, so destroying the anchor runs OnDestroy
        // and unsubscribes.
        var panel = anchor.gameObject.AddComponent<SystemMapPanel>();
        panel._viewportRect.Target = anchor.parent as RectTransform;
        panel._pageRect.Target = anchor;
        // Subscribing before the load starts means a state change during the load is already in
        // _inResearch when CreateWindow runs.
        panel._onGameStateChange = GameManager.Instance.Game.Messages.Subscribe<GameStateChangedMessage>(panel.OnGameStateChanged);

        GameManager.Instance.Assets.Load<VisualTreeAsset>(UxmlAddress, panel.CreateWindow, true);
        return panel;
    }

    private void CreateWindow(VisualTreeAsset uxml)
    {
        // `this == null` uses Unity's overloaded equality and is true once the component has been
        // destroyed.
        if (uxml == null || this == null) return; // the asset handle fires if we were destroyed mid-load

        var rdCenter = GetComponentInParent<RDCenterUIController>(true);
        var options = WindowOptions.Default;
        options.WindowId = "KERNEL_SystemMap";
        // Parenting to the research center ties the window to that hierarchy. Without one, the
        // panel's own object is used.
        options.Parent = rdCenter != null ? rdCenter.transform : transform;
        options.UseStockScale = true;
        // Focus and dragging stay off because Place() alone positions the window.
        options.BringToFrontOnPointerDown = false;
        options.MoveOptions = new MoveOptions { IsMovingEnabled = false, CheckScreenBounds = false };

        _window = Window.Create(options, uxml);
        // Can run again on a rebuild, so the elements are looked up anew each time before Ready
        // fires.
        _window.OnPanelRoot(root =>
        {
            _viewport = root.Q("kernel-map");
            Page = root.Q("page");

            // Fresh build -> re-place and re-scale on the next Place().
            _viewportAt = _pageAt = default;
            Ready?.Invoke();
        });

        _window.EnableLocalization();
        _window.EnableUiSounds();
        _window.OnWindowRoot(StretchWindowContainer);

        // Created outside research: start hidden.
        if (!_inResearch) _window.Hide();
    }

    // Stretch the window's container to fill its parent.
    private static void StretchWindowContainer(VisualElement windowRoot)
    {
        var container = windowRoot?.parent;
        if (container == null) return;
        container.style.width = new StyleLength(Length.Percent(100));
        container.style.height = new StyleLength(Length.Percent(100));
    }

    private void OnDestroy()
    {
        // During shutdown the game objects may be gone, so unsubscribing is skipped then.
        var messages = GameManager.Instance?.Game?.Messages;
        if (messages != null && !GameManager.Instance.Game.ShutdownInProgress)
            messages.Unsubscribe(ref _onGameStateChange);
    }

    // The window is shown only while in research.
    private void OnGameStateChanged(MessageCenterMessage message)
    {
        // Any state other than research hides the window.
        _inResearch = ((GameStateChangedMessage)message).CurrentState == GameState.ResearchAndDevelopment;
        // Before the window exists, only the flag is recorded; CreateWindow applies it.
        if (_window == null) return;

        if (_inResearch) _window.Show();
        else _window.Hide();
    }

    /// <summary>
    /// Places the viewport over the anchor's parent and the page over the anchor, scaled to
    /// match. Returns false while not in research, not laid out yet, or the page is hidden.
    /// </summary>
    public bool Place(out Vector2 pageSize)
    {
        pageSize = _pageSize;
        // `panel` stays null until the viewport element is attached to a panel.
        if (!_inResearch || _viewport?.panel == null) return false;

        // Re-place the viewport only when its rect has changed.
        if (_viewportRect.TryGetPanelRect(_viewport.panel, out var viewportRect) && viewportRect != _viewportAt)
        {
            _viewportAt = viewportRect;
            UguiRect.Place(_viewport, viewportRect);
        }

        // If only the viewport lookup failed, the overlap test below uses the last viewport rect
        // placed.
        if (!_pageRect.TryGetPanelRect(_viewport.panel, out var pageRect)) return false;
        // The size is in the anchor's local units, not panel units; the scale below bridges the
        // two.
        pageSize = _pageRect.Target.rect.size;

        // The page is hidden while it doesn't overlap the viewport.
        var shown = pageRect.Overlaps(_viewportAt);
        if (shown != _pageShown)
        {
            _pageShown = shown;
            Page.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // A hidden page is not repositioned. An unchanged rect and size skip restyling.
        if (!shown || (pageRect == _pageAt && pageSize == _pageSize)) return shown;
        _pageAt = pageRect;
        _pageSize = pageSize;

        // The page's position is relative to the viewport's origin.
        UguiRect.Place(Page, new Rect(pageRect.position - _viewportAt.position, pageSize));

        // The page is laid out in the anchor's own size; scale it to fill its on-screen rect.
        var scale = pageSize.x > 0f ? pageRect.width / pageSize.x : 1f;
        Page.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
        return true;
    }
}
