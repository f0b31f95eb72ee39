using System;
using System.Collections;
using KSP.Game;
using KSP.Game.Science;
using KSP.Input;
using PatchManager.CSharpPatching;
using PatchManager.PrefabPatching;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace KERNEL.UI;

// Adds a star map tab after the research department's tier tabs. Selecting it
// slides the tech tree out and the map in, and the tree's scrollbar and scroll
// input carry on past the tree's end into the map.
public class ResearchTab : MonoBehaviour
{
    const string PrefabAddress = "RDCenterUI.prefab";
    const string PatchName = "ResearchTab";
    const string TabBarPath = "Container/TechTree/TierScroll/TierSelectionContainer";
    const string ScrollbarPath = "Container/TechTree/ELE-Scrollbar-Horizontal";
    const string TabName = "TierSelection-KERNEL";
    const string StarfieldAddress = "KERNEL/starfield.png";
    const float  StarfieldOverlap = 2;  // canvas units each edge extends past the screen

    [SerializeField] RDCenterUIController   _controller;
    [SerializeField] RectTransform          _tabBar;
    [SerializeField] RectTransform          _background;
    [SerializeField] RectTransform          _treeContent;
    [SerializeField] Scrollbar              _scrollbar;
    [SerializeField] RectTransform          _scrollArea;

    ToggleExtended   _tab;
    ToggleExtended   _lastTier;
    ResearchSidebar  _sidebar;
    bool             _showingLedger;
    RectTransform    _starfieldRect;
    RDInputDefinition _input;
    int              _tiers;
    /// <summary>
    /// The tree's share of the scrollbar rail, and the rest is the map's. With 4 tiers it is 4 / 5
    /// = 0.8. It stays 1 until the tier tabs are found.
    /// </summary>
    float      _tierShare = 1;
    float      _scrollSpeed = 1;
    float      _slideTime = 0.25f;

    readonly SlidingRect _backgroundSlide = new();
    readonly SlidingRect _treeSlide = new();
    /// <summary>
    /// The -1 sentinels never match a real size or child count, so the first BackgroundEndX call
    /// always measures.
    /// </summary>
    Vector2    _measuredScreen = new(-1, -1);
    int        _measuredTiers = -1;

    // page 0 = tree, 1 = star map.

    float      _page;
    float      _scrollInput;
    bool       _animating;
    float      _animTime;
    float      _animFromPage;
    float      _animToPage;
    float      _animFromScroll;

    // A drag that starts on the scrollbar handle keeps the offset from the
    // handle's left edge to the point of contact (null while no handle drag
    // is in progress).
    float?     _grab;

    Func<float, float> _backgroundEnd;
    Func<float, float> _treeEnd;
    float      _backgroundEndOffset;

    public static void RegisterPatch(PmScope pm)
    {
        var starfield = new PrefabPatchObjectBuilder("starfield", "KERNEL-Starfield")
            .RectTransform()
            .Rect(Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Vector2(0, 0.5f))
            .Component(PrefabPatchComponentBuilder.For<RawImage>("starfield-image")
                .Reference("m_Texture", PrefabPatchBuilder.Addressable(StarfieldAddress, typeof(Texture2D)))
                .Value("m_RaycastTarget", PrefabPatchValue.FromBoolean(false))
                .Build())
            .Component(PrefabPatchComponentBuilder.For<ResearchTab>("research-tab")
                .Reference("_controller", Target(PrefabPatchBuilder.ComponentAt<RDCenterUIController>("", 0)))
                .Reference("_tabBar", Target(PrefabPatchBuilder.ComponentAt<RectTransform>(TabBarPath, 0)))
                .Reference("_background", Target(PrefabPatchBuilder.ComponentAt<RectTransform>("Container/BackgroundContainer", 0)))
                .Reference("_treeContent", Target(PrefabPatchBuilder.ComponentAt<RectTransform>("Container/TechTree/TreeContainer/TreeContent", 0)))
                .Reference("_scrollbar", Target(PrefabPatchBuilder.ComponentAt<Scrollbar>(ScrollbarPath, 0)))
                .Reference("_scrollArea", Target(PrefabPatchBuilder.ComponentAt<RectTransform>("Container/TechTree/ELE-Scrollbar-Horizontal/Sliding Area", 0)))
                .Build())
            .Build();

        var systemMap = new PrefabPatchObjectBuilder("system-map", "KERNEL-SystemMap")
            .RectTransform()
            .Rect(Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Vector2(0, 0.5f))
            .Component(PrefabPatchComponentBuilder.For<SystemMap>("system-map")
                .Reference("_treeContent", Target(PrefabPatchBuilder.ComponentAt<RectTransform>("Container/TechTree/TreeContainer/TreeContent", 0)))
                .Build())
            .Build();

        PrefabPatchingCSharpPatching.PatchPrefab(pm, PatchName, PrefabAddress)
            .AddObject("add-starfield", PrefabPatchBuilder.GameObjectAt("Container"), starfield)
            .AddObject("add-system-map", PrefabPatchBuilder.GameObjectAt("Container/TechTree/TreeContainer"), systemMap)
            .AddComponent("research-scrollbar", PrefabPatchBuilder.GameObjectAt(ScrollbarPath),
                PrefabPatchComponentBuilder.For<ResearchScrollbar>("research-scrollbar").Build())
            .Register();
    }

    static PrefabPatchObjectReference Target(PrefabPatchObjectTarget target) =>
        PrefabPatchBuilder.TargetReference(target, (Type)null);

    void Awake()
    {
        // This component sits on the starfield object, so its own transform is the starfield rect.
        _starfieldRect = (RectTransform)transform;
        _backgroundEnd = BackgroundEndX;
        _treeEnd = TreeEndX;

        // Just above the background.
        if (_background != null)
        {
            _starfieldRect.SetSiblingIndex(_background.GetSiblingIndex() + 1);
        }

        // The panel drag (ResearchScrollbar) calls back in here.
        if (_scrollbar != null && _scrollbar.TryGetComponent<ResearchScrollbar>(out var control))
        {
            control.Tab = this;
        }
    }

    IEnumerator Start()
    {
        // Wait a frame so the tier tabs are in place.
        yield return null;

        if (_tabBar == null)
        {
            yield break;
        }
        var tiers = _tabBar.GetComponentsInChildren<ToggleExtended>();
        if (tiers.Length == 0)
        {
            yield break;
        }

        _tiers = tiers.Length;
        // Example: 4 tiers give 0.8, so the map takes 0.2 of the rail. The drag, the scroll and
        // the sliding area all divide by or step through this value.
        _tierShare = (float)_tiers / (_tiers + 1);
        // The tier that is re-selected when the view settles back on the tree.
        _lastTier = tiers[_tiers - 1];

        // Copy a tab that isn't selected, so the copy starts out unselected.
        var copyFrom = Array.Find(tiers,
            tier => !tier.isOn) ?? _lastTier;

        _tab = Instantiate(copyFrom, _tabBar);
        _tab.name = TabName;
        _tab.transform.SetAsLastSibling();
        // This sets the state without raising onValueChanged, so no glide starts while the tab is
        // being set up.
        _tab.SetIsOnWithoutNotify(false);

        string title = Localization.Translate(Localization.Title);
        foreach (var label in _tab.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            label.text = title;
        }

        // Picking the tab glides to the map. Losing it, because another tier was picked, glides
        // back to the tree.
        _tab.onValueChanged.AddListener(selected => AnimateTo(selected ? 1f : 0f));

        // The speeds the stock controls use, so our input lands the way theirs
        // would.

        if (_controller != null)
        {
            _scrollSpeed = _controller._techTreeInputTravelSpeed;
            _slideTime = _controller._scrollToTierTime;
        }

        // The scroll action is bound only when the definition is found. OnDestroy unbinds through
        // _input?, so a missing definition is tolerated.
        if (GameManager.Instance.Game.InputManager.TryGetInputDefinition(
            ref _input))
        {
            _input.BindAction<float>(
                GameManager.Instance.Game.Input.RD.ScrollTechTree.name,
                OnScrollInput);
        }

        var map = _treeContent.parent.GetComponentInChildren<SystemMap>(true);

        // The discoveries list/filter panel beside the star map.
        if (_controller != null)
        {
            _sidebar = ResearchSidebar.Attach(_controller, map);
        }
    }

    void OnDestroy()
    {
        // This comes before the shutdown check, so the ledger is released on every destroy.
        ShowLedger(false);

        // Skip the unbind while the game is shutting down; the input manager
        // is being torn down then anyway.
        var game = GameManager.Instance != null
            ? GameManager.Instance.Game : null;
        if (game == null || game.ShutdownInProgress)
        {
            return;
        }

        _input?.UnbindAction<float>(
            game.Input.RD.ScrollTechTree.name, OnScrollInput);
    }

    void ShowLedger(bool shown)
    {
        // LateUpdate calls this every frame. The guard makes SetShown run only when the state
        // changes.
        if (shown == _showingLedger)
        {
            return;
        }
        _showingLedger = shown;

        KERNELPlugin.Instance?.Ledger?.SetShown(this, shown);
    }

    void OnScrollInput(float input)
    {
        // The value persists until the next callback. LateUpdate applies it every frame until
        // then.
        _scrollInput = input * _scrollSpeed;
    }

    bool IsPointerOverSidebarList()
    {
        // Over the discoveries list the scroll belongs to the list.
        // Mouse only - a gamepad stick is no pointer.
        return _sidebar != null
            && Mouse.current is { } mouse
            && _sidebar.IsPointerOverList(mouse.position.ReadValue());
    }

    void AnimateTo(float page)
    {
        _animating = true;
        _animTime = 0;
        _animFromPage = _page;
        _animToPage = page;
        _animFromScroll = _scrollbar != null ? _scrollbar.value : 1;
    }

    // A press on the handle starts a drag. A press right of the handle with
    // the tree scrolled to its end glides to the map; a press left of the
    // handle while the map is showing glides back to the tree.

    public void OnScrollbarDown(float x)
    {
        if (_tab == null || _scrollbar == null)
        {
            return;
        }

        GetHandleSpan(out var left, out var width);

        if (x >= left && x <= left + width)
        {
            // Keeping the grab offset stops the handle from jumping to the pointer. Cancelling a
            // glide lets the drag take over at once.
            _grab = x - left;
            _animating = false;
            return;
        }

        _grab = null;

        // 0.999 allows for float drift in the scrollbar value when checking for the end.
        if (x > left + width && _scrollbar.value >= 0.999f)
        {
            AnimateTo(1);
        }
        else if (x < left && _page > 0)
        {
            AnimateTo(0);
        }
    }

    public void OnScrollbarDrag(float x)
    {
        if (_grab is not { } grabbed || _tab == null || _scrollbar == null
            || _scrollArea == null)
        {
            return;
        }

        var local = ((RectTransform)_scrollbar.transform).rect;
        // The sliding area's anchors span _tierShare of the scrollbar's width, plus its own size
        // delta.
        var railLength = local.width * _tierShare + _scrollArea.sizeDelta.x;
        var handleWidth = railLength * _scrollbar.size;

        float handlePos = x - grabbed,
              stops = railLength - handleWidth,
              origin = local.xMin + _scrollArea.offsetMin.x;

        // Normalised handle travel, 0 to 1, along the rail. When the handle fills the rail there
        // is no travel, and 0 avoids dividing by zero.
        float handle = stops > 0 ? (handlePos - origin) / stops : 0;

        if (handle <= 1)
        {
            _page = 0;
            _scrollbar.value = Mathf.Clamp01(handle);
            return;
        }

        // Past the rail's end the drag moves the page toward the map.
        float screens = (handlePos - stops - origin) / local.width;
        // At page 1 the sliding area has moved (1 - _tierShare) widths. Example: share 0.8 and an
        // overshoot of 0.1 widths give page 0.5.
        _page = Mathf.Clamp01(screens / (1 - _tierShare));
        _scrollbar.value = 1;
    }

    public void OnScrollbarUp()
    {
        _grab = null;
    }

    void LateUpdate()
    {
        if (_tab == null || _scrollbar == null || _background == null
            || _treeContent == null || _starfieldRect == null)
        {
            return;
        }

        if (_animating)
        {
            _animTime += Time.unscaledDeltaTime;
            // Unscaled time keeps the glide running at its set speed whatever the game's time
            // scale. The clamp lets u reach exactly 1, which ends the glide.
            float u = Mathf.SmoothStep(
                0, 1, Mathf.Clamp01(_animTime / _slideTime));

            _page = Mathf.Lerp(_animFromPage, _animToPage, u);

            // Only a glide toward the map pulls the tree to its end. A glide back leaves the
            // tree's scroll where it is.
            if (_animToPage > 0)
            {
                _scrollbar.value = Mathf.Lerp(
                    _animFromScroll, 1, u);
            }

            if (u >= 1)
            {
                _animating = false;
            }
        }
        else
        {
            // Scroll input moves the page, unless the handle is held or the
            // pointer is over the discoveries list.
            if (_grab == null && _scrollInput != 0 && !IsPointerOverSidebarList())
            {
                // Only once the tree is scrolled to its end, or the map is
                // already partly in view.
                if (_page > 0 || (_scrollInput > 0 && _scrollbar.value >= 0.999f))
                {
                    // The page moves by input × (tiers - 1) per second, clamped to the 0–1 page
                    // range.
                    _page = Mathf.Clamp01(_page
                        + _scrollInput * (_tiers - 1) * Time.unscaledDeltaTime);
                }
            }
        }

        // While any of the map is in view the tree stays at its end, except
        // during a glide back to the tree.
        bool returning = _animating && _animToPage == 0;
        if (_page > 0 && !returning && _scrollbar.value < 1)
        {
            _scrollbar.value = 1;
        }

        // Select the tab for whichever page is mostly in view. Skipped
        // mid-animation.
        if (!_animating && _scrollbar.value >= 0.999f)
        {
            if (_page >= 0.5f && !_tab.isOn)
            {
                // Without notify, so selecting the tab here doesn't start a glide toward a page
                // that is already in view.
                _tab.SetIsOnWithoutNotify(true);
            }
            else if (_page < 0.5f && _tab.isOn && _lastTier != null)
            {
                _lastTier.SetIsOnWithoutNotify(true);
            }
        }

        // The ledger and the sidebar follow the tab every frame, however it came to be selected.
        ShowLedger(_tab.isOn);

        if (_sidebar != null)
        {
            _sidebar.SetShown(_tab.isOn);
        }

        // The background slides before the starfield is placed, because the starfield reads the
        // background's new position.
        _backgroundSlide.Apply(_background, _page, _backgroundEnd);
        _treeSlide.Apply(_treeContent, _page, _treeEnd);

        // The starfield starts at the background's right end.
        var starfieldPos = _starfieldRect.anchoredPosition;
        float starfieldX = BackgroundEndX(_background.anchoredPosition.x) - StarfieldOverlap;
        if (!Mathf.Approximately(starfieldPos.x, starfieldX))
        {
            _starfieldRect.anchoredPosition = new Vector2(starfieldX, starfieldPos.y);
        }

        // The scrollbar's sliding area moves right along with the page.
        if (_scrollArea != null)
        {
            // Example: share 0.8 at page 1 puts the anchors at 0.2 to 1.0, so the rail keeps its
            // width and shifts right.
            float left = (1 - _tierShare) * _page;
            if (!Mathf.Approximately(_scrollArea.anchorMin.x, left))
            {
                _scrollArea.anchorMin = new Vector2(left, _scrollArea.anchorMin.y);
                _scrollArea.anchorMax = new Vector2(
                    _tierShare + left, _scrollArea.anchorMax.y);
            }
        }
    }

    // The background's right end, in its parent's coordinates, re-measured
    // when the screen size or the background's child count changes.
    float BackgroundEndX(float x)
    {
        var screen = (RectTransform)_background.parent;
        var screenSize = screen.rect.size;
        // The bounds walk the background's children, so they are measured again only when the
        // screen size or the child count changes.
        if (screenSize != _measuredScreen || _background.childCount != _measuredTiers)
        {
            _measuredScreen = screenSize;
            _measuredTiers = _background.childCount;
            var measured = RectTransformUtility.CalculateRelativeRectTransformBounds(_background);

            var rightEdge = screen.InverseTransformPoint(_background.TransformPoint(
                new Vector3(measured.max.x, 0, 0)));
            // The offset is stored relative to the background's own position, so it gives the end
            // for any x that SlidingRect passes in.
            _backgroundEndOffset = rightEdge.x - screen.rect.xMin - _background.anchoredPosition.x;
        }
        return x + _backgroundEndOffset;
    }

    /// <summary>
    /// The right edge from the pivot. Example: width 1000 with pivot 0.5 gives x + 500.
    /// </summary>
    float TreeEndX(float x) => x + _treeContent.rect.width * (1 - _treeContent.pivot.x);

    // The handle's horizontal span in the scrollbar's local space.
    void GetHandleSpan(out float left, out float width)
    {
        var rail = (RectTransform)_scrollbar.transform;
        var corners = new Vector3[4];
        _scrollbar.handleRect.GetWorldCorners(corners);

        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 3
        // span the bottom edge.
        left = rail.InverseTransformPoint(corners[0]).x;
        width = rail.InverseTransformPoint(corners[3]).x - left;
    }

    // Slides a rect left by page times its end from a base position. If
    // something else moved the rect since the last write, its new position
    // becomes the base.

    sealed class SlidingRect
    {
        float _base;
        /// <summary>
        /// NaN never compares as equal, so the first Apply always takes the rect's current position
        /// as the base.
        /// </summary>
        float _written = float.NaN;

        public void Apply(RectTransform rect, float page, Func<float, float> endFor)
        {
            var position = rect.anchoredPosition;
            if (!Mathf.Approximately(position.x, _written))
            {
                _base = position.x;
            }
            // Example: base 0, end 1200 and page 0.5 give -600. Page 0 returns the base exactly.
            float x = page > 0 ? _base - page * endFor(_base) : _base;
            _written = x;

            // An unchanged position isn't written back.
            if (Mathf.Approximately(position.x, x))
            {
                return;
            }

            position.x = x;
            rect.anchoredPosition = position;
        }
    }
}
