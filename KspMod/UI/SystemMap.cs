/*
 * Lays out one star system as a UI Toolkit stage of absolutely placed elements: the star in the
 * first column, each non-star child in its own column along one row, and their moons stacked
 * beneath with connecting lines. Build runs on ledger rebuilds, panel readiness and ring colour
 * updates, and compares a Shape string to choose a full Layout and Draw or a cheaper Rebind. Draw
 * records each column's unscaled horizontal extent, and LateUpdate then fits the stage to the
 * page, splits the columns into pages and animates sliding between them. Art arrives through
 * BodyArt callbacks, which are dropped once _layout has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KERNEL.Ledger;
using UnityEngine;
using UnityEngine.UIElements;

namespace KERNEL.UI
{
    /// <summary>
    /// The system map. One star system is drawn left to right in columns, from the
    /// star outward, each planet's moons hanging beneath it and every body sized by
    /// its radius. When it doesn't fit the page, the map pages sideways.
    /// </summary>
    public class SystemMap : MonoBehaviour
    {
        // Every working body sits on one shelf; its moons hang off beneath it.
        const float Margin = 60f;
        /// <summary>
        /// The star column is exactly this wide, so with Margin 60 it spans 60 to 210 in stage
        /// units.
        /// </summary>
        const float StarSize = 150f;
        /// <summary>
        /// Bounds on a non-star body's side in SizeOf: the largest non-star gets MaxBodySize, and
        /// none falls below MinBodySize.
        /// </summary>
        const float MaxBodySize = 130f;
        const float MinBodySize = 18f;
        /// <summary>
        /// The star's connector runs 24 past its column and each planet's connector starts 24
        /// before its own, so together they bridge exactly this gap.
        /// </summary>
        const float ColumnGap = 48f;
        /// <summary>
        /// Narrowest planet column, used even when SubtreeWidth asks for less.
        /// </summary>
        const float MinColumnWidth = 120f;
        /// <summary>
        /// Vertical space between stacked moons; the last one's trailing gap is taken back off when
        /// Draw measures the stage's bottom.
        /// </summary>
        const float RowGap = 44f;
        /// <summary>
        /// LabelGap plus LabelHeight is the room reserved under every body for its name.
        /// </summary>
        const float LabelHeight = 28f;
        const float LabelGap = 6f;
        /// <summary>
        /// Added on every side of the dashed outline, so the outline is 14 wider and taller than
        /// the body's reach.
        /// </summary>
        const float RingPadding = 7f;
        /// <summary>
        /// DashedRing uses this as half the stroke width, in the doubled texels it draws at.
        /// </summary>
        const float RingStroke = 2f;
        /// <summary>
        /// RingDash and RingGap only matter as a ratio: each dash fills 10/16 of its period.
        /// </summary>
        const float RingDash = 10f;
        const float RingGap = 6f;
        const float LineWidth = 2f;
        /// <summary>
        /// Sideways step from a moon to its own moons in SubTree.
        /// </summary>
        const float SubIndent = 56f;
        const float TitleHeight = 44f; // .kernel-map__head
        /// <summary>
        /// Added to the head only when the picker shows, that is with more than one system.
        /// </summary>
        const float PickerHeight = 44f;

        static readonly Color StarColor = new Color(1.0f, 0.84f, 0.47f);
        /// <summary>
        /// Tint for each paging hint's white fade ramp.
        /// </summary>
        static readonly Color HintFadeColor = new Color(0.03f, 0.035f, 0.08f, 0.9f);
        /// <summary>
        /// Disc tint once real art has arrived; it becomes the node's base colour, which hover
        /// whitens.
        /// </summary>
        static readonly Color ArtTint = new Color(0.86f, 0.86f, 0.86f, 1f);
        /// <summary>
        /// Selected when no earlier selection survives the roster, before falling back to the shown
        /// system's first orbiting body.
        /// </summary>
        const string HomeBody = "Kerbin";
        /// <summary>
        /// Samples in the ellipse arc-length table that DashedRing uses to space its dashes.
        /// </summary>
        const int SegmentCount = 720;
        /// <summary>
        /// Seconds of unscaled time one page slide takes.
        /// </summary>
        const float PageTime = 0.25f;
        /// <summary>
        /// Fit scales below this leave the stage at full size and page it instead; see FitToPage.
        /// </summary>
        const float MinFitScale = 0.85f;
        /// <summary>
        /// How far the cut lines run past the page edge on either side, in stage units.
        /// </summary>
        const float LineOverrun = 40f;

        /// <summary>
        /// Tree content area whose right edge LateUpdate pins this panel to; without it LateUpdate
        /// returns at once.
        /// </summary>
        [SerializeField] RectTransform _treeContent;

        /// <summary>
        /// One entry per drawn body, used to swap entries in Rebind, mark the selection and tell
        /// whether a ring update concerns the map.
        /// </summary>
        readonly List<BodyNode> _nodes = new List<BodyNode>();
        // Each column's element and horizontal extent.
        readonly List<(VisualElement Element, float First, float Last)> _columns =
            new List<(VisualElement, float, float)>();
        /// <summary>
        /// Last roster handed to Build, kept so panel readiness and ring updates can redraw without
        /// the ledger.
        /// </summary>
        List<BodyEntry> _roots = new List<BodyEntry>();

        /// <summary>
        /// Hosts the UI Toolkit page; the elements below are found inside it in OnPanelReady.
        /// </summary>
        SystemMapPanel _panel;
        VisualElement _content;
        VisualElement _picker;
        VisualElement _leftHint;
        VisualElement _rightHint;
        /// <summary>
        /// Connectors toward the hidden neighbouring pages, created in Draw and placed by
        /// ShowPageColumns.
        /// </summary>
        VisualElement _lineToPrevious;
        VisualElement _lineToNext;
        /// <summary>
        /// Index of the first column on each page; FitToPage rebuilds it starting from 0.
        /// </summary>
        readonly List<int> _pageFirst = new List<int>();
        /// <summary>
        /// While set, LateUpdate moves the content x from _pageFrom to _pageTo over PageTime,
        /// counting with _pageTime.
        /// </summary>
        bool _paging;
        float _pageFrom;
        float _pageTo;
        float _pageTime;
        /// <summary>
        /// Vertical centre of the star-and-planet row in stage coordinates.
        /// </summary>
        float _rowCentre;
        /// <summary>
        /// Scale applied to the whole stage; page widths are divided by it and page offsets
        /// multiplied.
        /// </summary>
        float _scale = 1f;
        float _contentWidth;
        float _contentHeight;
        /// <summary>
        /// Head height above the stage: TitleHeight, plus PickerHeight when the picker shows.
        /// </summary>
        float _top;
        /// <summary>
        /// Page size last fitted; the -1 values differ from any size a placed panel reports, so the
        /// next LateUpdate refits.
        /// </summary>
        Vector2 _pagedSize = new Vector2(-1, -1);
        int _page;
        /// <summary>
        /// Current left offset of the stage in panel units, cached so unchanged offsets skip the
        /// style write.
        /// </summary>
        float _contentX;
        /// <summary>
        /// The selection and shown system are held as body names, so they survive rebuilds that
        /// replace the entries.
        /// </summary>
        string _selected;
        string _system;
        /// <summary>
        /// Shape string of the roster last drawn; null forces the next Build to lay out again.
        /// </summary>
        string _laidOutShape;
        /// <summary>
        /// Layout generation; each Draw bumps it so art requested for an older layout is ignored.
        /// </summary>
        int _layout;
        /// <summary>
        /// Radius of the largest non-star across all roots, the reference for SizeOf.
        /// </summary>
        double _largest;

        /// <summary>
        /// Raised with the selected body after each layout, each click and each Rebind that finds
        /// the selection again.
        /// </summary>
        public event Action<BodyEntry> Selected;
        public BodyEntry SelectedBody { get; private set; }

        void Awake()
        {
            // The panel is attached first so OnPanelReady can query its page; the ring-colour
            // event is static and is unsubscribed in OnDestroy.
            _panel = SystemMapPanel.Attach((RectTransform)transform);
            _panel.Ready += OnPanelReady;
            BodyArt.RingColoursRead += OnRingColoursRead;
        }

        void OnDestroy() => BodyArt.RingColoursRead -= OnRingColoursRead;

        void OnRingColoursRead(string body)
        {
            // Ignores updates that arrive before the panel is ready and updates for bodies not
            // drawn.
            if (_content == null || _nodes.All(node => node.Body.BodyName != body))
                return;
            // Clearing the stored shape defeats Build's same-roster check, so the rings are
            // redrawn with their new colours.
            _laidOutShape = null;
            Build(_roots);
        }

        void OnPanelReady()
        {
            // The roster already held is drawn as soon as the page exists, with the shape cleared
            // so it is laid out in full.
            VisualElement root = _panel.Page;
            _content = root.Q("content");
            _picker = root.Q("picker");
            _leftHint = SetUpHint(root.Q("hint-left"), -1, FadeLeft, ChevronLeft);
            _rightHint = SetUpHint(root.Q("hint-right"), 1, FadeRight, ChevronRight);
            _laidOutShape = null;
            Build(_roots);
        }

        VisualElement SetUpHint(
            VisualElement hint, int direction, Sprite fade, Sprite chevron)
        {
            // The shadow is the fade; inline styles override the pseudo-element that
            // styles the hints everywhere else.
            hint.style.backgroundColor = Color.clear;
            hint.style.unityBackgroundImageTintColor = HintFadeColor;
            hint.style.backgroundImage = new StyleBackground(fade);
            // Clearing the height limits lets FitToPage stretch the hint down the full page below
            // the head.
            hint.style.minHeight = StyleKeyword.None;
            hint.style.maxHeight = StyleKeyword.None;
            hint.Q("chevron").style.backgroundImage = new StyleBackground(chevron);
            // Takes no clicks until ShowHint shows it; the element must be a Button for the cast
            // below.
            hint.pickingMode = PickingMode.Ignore;
            ((Button)hint).clicked += () => Page(direction);
            return hint;
        }

        void OnEnable()
        {
            // Listens for ledger rebuilds only while enabled and draws the current roots at once;
            // with no plugin or ledger the map keeps what it had.
            LedgerService ledger = KERNELPlugin.Instance != null ? KERNELPlugin.Instance.Ledger : null;
            if (ledger == null) return;
            ledger.Rebuilt += Build;
            Build(ledger.Roots);
        }

        void OnDisable()
        {
            LedgerService ledger = KERNELPlugin.Instance != null ? KERNELPlugin.Instance.Ledger : null;
            if (ledger != null) ledger.Rebuilt -= Build;
        }

        void LateUpdate()
        {
            // Every frame, in order: pin the panel, advance any slide, then refit when the page
            // size changed.
            if (_treeContent == null) return;
            // Keep the panel's right edge on the tree's content area.
            RectTransform rt = (RectTransform)transform;
            Vector2 pos = rt.anchoredPosition;
            // The tree's right edge is its anchored x plus the share of its width right of the
            // pivot; with pivot 0.5 and width 400 that is x + 200.
            pos.x = _treeContent.anchoredPosition.x + _treeContent.rect.width * (1 - _treeContent.pivot.x);
            rt.anchoredPosition = pos;

            // Place hands back the page size; nothing below runs until the panel is placed and its
            // content found.
            if (_panel == null || !_panel.Place(out Vector2 pageSize) || _content == null)
                return;

            if (_paging)
            {
                // Unscaled time keeps the slide moving when the game's time scale is zero.
                _pageTime += Time.unscaledDeltaTime;
                // SmoothStep eases the slide: 0.125 s into a 0.25 s slide gives progress 0.5.
                float progress = Mathf.SmoothStep(0, 1, Mathf.Clamp01(_pageTime / PageTime));
                SetContentX(Mathf.Lerp(_pageFrom, _pageTo, progress));
                if (progress >= 1)
                {
                    _paging = false;
                    // Once the slide ends, the columns of the page left behind are hidden again.
                    ShowPageColumns();
                }
            }

            // A changed size, including the reset Draw makes, refits and snaps straight to the
            // current page, cutting short any slide in progress.
            if (pageSize != _pagedSize)
            {
                FitToPage(pageSize);
                _paging = false;
                SetContentX(PageOffset(_page));
                ShowPageColumns();
            }
        }

        void SetContentX(float x)
        {
            // Draw sets _contentX to NaN, which Approximately never matches, so the first write
            // after a layout always goes through.
            if (Mathf.Approximately(x, _contentX)) return;
            _contentX = x;
            _content.style.left = x;
        }

        void FitToPage(Vector2 page)
        {
            // Pages are rebuilt from scratch; a single page from column 0 remains when there are
            // no columns or the page has no width.
            _pagedSize = page;
            _pageFirst.Clear();
            _pageFirst.Add(0);
            if (_columns.Count == 0 || page.x <= 0) return;

            // The hints run the whole height below the head.
            foreach (VisualElement hint in new[] { _leftHint, _rightHint })
                hint.style.height = Mathf.Max(0, page.y - _top);

            // The whole stage scales down to fit the page, as long as it stays
            // readable.
            float scale = Mathf.Min(1f, page.x / _contentWidth,
                (page.y - _top) / _contentHeight);
            if (scale < MinFitScale) scale = 1f; // too far to read: scroll instead
            // A 1000-wide page and a 1100-wide stage give 0.91, which is kept; a 1200-wide stage
            // gives 0.83, so the stage stays at 1 and pages.
            _scale = scale;
            _content.style.scale = new Scale(new Vector3(scale, scale, 1));

            // Page sizes follow the scale: each page carries as many columns as
            // still fit the page width.
            float fitting = page.x / scale;
            // Fitting is the page width in stage units. A column opens a new page when its right
            // edge plus Margin passes the current page's start plus fitting: with fitting 800 from
            // start 0, a column ending at 780 gives 840 and opens a page starting at its First
            // minus Margin.
            for (int column = 1; column < _columns.Count; column++)
            {
                float pageStart = PageStart(_pageFirst[^1]);
                if (_columns[column].Last + Margin - pageStart > fitting)
                    _pageFirst.Add(column);
            }
            // The current page is kept where it can be and clamped when fewer pages exist now.
            _page = Mathf.Clamp(_page, 0, _pageFirst.Count - 1);
        }

        /// <summary>
        /// Stage x where a page begins: 0 for the first, so the star keeps its left margin,
        /// otherwise Margin left of the page's first column.
        /// </summary>
        float PageStart(int firstColumn) => firstColumn == 0 ? 0 : _columns[firstColumn].First - Margin;

        // Content x that puts a page's first column at the viewport's left edge.
        float PageOffset(int page) => -PageStart(_pageFirst[page]) * _scale;

        /// <summary>
        /// One past a page's last column; the last page runs to the final column.
        /// </summary>
        int PageEnd(int page) => page + 1 < _pageFirst.Count ? _pageFirst[page + 1] : _columns.Count;

        /// <summary>
        /// Shows only the current page's columns, plus alsoPage's while a slide leaves it, then
        /// places the cut lines and hints.
        /// </summary>
        void ShowPageColumns(int alsoPage = -1)
        {
            for (int column = 0; column < _columns.Count; column++)
            {
                bool current = column >= _pageFirst[_page] && column < PageEnd(_page);
                bool leaving = alsoPage >= 0 && column >= _pageFirst[alsoPage] && column < PageEnd(alsoPage);
                _columns[column].Element.style.display = current || leaving ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // The page's right edge in stage units is its start plus the page width divided by the
            // scale.
            float pageStart = PageStart(_pageFirst[_page]);
            float pageEnd = pageStart + _pagedSize.x / _scale;
            // more and less mean a page lies to the left or to the right; each drives its line and
            // hint.
            bool more = _page > 0;
            bool less = _page < _pageFirst.Count - 1;
            // Each line meets its cut and the nearest body.
            PlaceLine(_lineToPrevious, more,
                new Vector2(pageStart - LineOverrun, _rowCentre),
                new Vector2(more ? _columns[_pageFirst[_page]].First : pageStart, _rowCentre));
            // The next-page line runs from the right edge of the page's last column to LineOverrun
            // beyond the cut; the pageEnd fallback only applies while the line is hidden.
            PlaceLine(_lineToNext, less,
                new Vector2(less ? _columns[PageEnd(_page) - 1].Last : pageEnd, _rowCentre),
                new Vector2(pageEnd + LineOverrun, _rowCentre));
            ShowHint(_leftHint, more);
            ShowHint(_rightHint, less);
        }

        void ShowHint(VisualElement hint, bool shown)
        {
            // A stylesheet class handles visibility, while the picking mode keeps a hidden hint
            // from catching clicks.
            hint.EnableInClassList("kernel-map__hint--shown", shown);
            hint.pickingMode = shown ? PickingMode.Position : PickingMode.Ignore;
        }

        void PlaceLine(VisualElement line, bool shown, Vector2 from, Vector2 to)
        {
            // Lines exist only after Draw; before that this does nothing.
            if (line == null) return;
            line.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (shown) SetLine(line, from, to);
        }

        void Page(int direction)
        {
            // Clamped, so a click past either end does nothing.
            int page = Mathf.Clamp(_page + direction, 0, _pageFirst.Count - 1);
            if (page == _page) return;
            int was = _page;
            _page = page;
            // The old page stays visible during the slide, so it moves out rather than vanishing.
            ShowPageColumns(was);
            // Starting from the current x rather than the old page's offset keeps a slide that
            // interrupts another one continuous.
            _pageFrom = _contentX;
            _pageTo = PageOffset(_page);
            _pageTime = 0;
            _paging = true;
        }

        void Build(IEnumerable<BodyEntry> roots)
        {
            // A null roster is treated as empty.
            _roots = roots?.ToList() ?? new List<BodyEntry>();
            string shape = Shape(_roots);
            // An equal shape with bodies already drawn means a layout would change nothing.
            if (shape == _laidOutShape && _nodes.Count > 0)
            {
                // Same roster: let the art that arrived late land, leave the pixels be.
                Rebind();
                return;
            }

            Layout();
            // The shape is recorded only once something was drawn, so a Build before the panel
            // exists is laid out again later.
            if (_content != null) _laidOutShape = shape;
        }

        // Everything that changes the layout: names, kinds, radii, rings and children.
        static string Shape(IEnumerable<BodyEntry> bodies)
        {
            // Children go inside parentheses, so the same bodies under different parents give
            // different strings; numbers are appended in their default text form.
            var shape = new System.Text.StringBuilder();
            foreach (BodyEntry body in bodies)
            {
                shape.Append(body.BodyName).Append('|').Append(body.DisplayName)
                    .Append('|').Append(body.IsStar).Append('|').Append(body.Radius).Append('|');
                foreach ((double inner, double outer) in body.Rings)
                    shape.Append(inner).Append('-').Append(outer).Append(',');
                shape.Append('(').Append(Shape(body.Children)).Append(')');
            }
            return shape.ToString();
        }

        void Rebind()
        {
            // Body names must be unique across all roots, because ToDictionary throws on a
            // repeated key.
            Dictionary<string, BodyEntry> bodies = _roots.SelectMany(b => new[] { b }.Concat(Descendants(b)))
                .ToDictionary(b => b.BodyName);
            foreach (BodyNode node in _nodes)
            {
                if (bodies.TryGetValue(node.Body.BodyName, out BodyEntry entry))
                    node.Body = entry;
            }
            // The event is raised again with the fresh entry, so listeners drop the replaced one.
            if (_selected != null && bodies.TryGetValue(_selected, out BodyEntry selectedBody))
            {
                SelectedBody = selectedBody;
                Selected?.Invoke(selectedBody);
            }
        }

        void Layout()
        {
            // Every star is a system, and so is every root that isn't a star.
            var systems = new List<BodyEntry>();
            // Stars are collected at any depth, so a star orbiting another star is a system of its
            // own.
            void AddStars(BodyEntry body)
            {
                if (body.IsStar) systems.Add(body);
                foreach (BodyEntry child in body.Children) AddStars(child);
            }
            foreach (BodyEntry root in _roots)
            {
                if (!root.IsStar) systems.Add(root);
                AddStars(root);
            }
            // With no systems, the previous drawing and selection are left as they are.
            if (systems.Count == 0) return;

            // The shown system is kept by name across rebuilds; if it has gone, the first system
            // is shown.
            BodyEntry shown = systems.FirstOrDefault(b => b.BodyName == _system) ?? systems[0];
            _system = shown.BodyName;

            var orbiting = _roots.SelectMany(b => new[] { b }.Concat(Descendants(b))).ToList();
            // Fallback order, searched across every root: the previous selection, then HomeBody,
            // then the shown system's first non-star child, then the system's own body.
            BodyEntry selection = orbiting.FirstOrDefault(b => b.BodyName == _selected)
                ?? orbiting.FirstOrDefault(b => b.BodyName == HomeBody)
                ?? Orbiting(shown).FirstOrDefault()
                ?? shown;

            _selected = selection.BodyName;
            SelectedBody = selection;
            // Without the panel content only the selection is chosen, and the event is still
            // raised.
            if (_content != null) Draw(systems, shown);
            Selected?.Invoke(selection);
        }

        /// <summary>
        /// A star child is left out here and drawn as a system of its own instead.
        /// </summary>
        static IEnumerable<BodyEntry> Orbiting(BodyEntry body) =>
            body.Children.Where(child => !child.IsStar);

        void Draw(List<BodyEntry> systems, BodyEntry anchor)
        {
            // Bumping the generation makes art callbacks still pending from the previous drawing
            // return early.
            _layout++;
            _content.Clear();
            _picker.Clear();
            _nodes.Clear();
            _columns.Clear();

            float headHeight = TitleHeight;
            _picker.style.display = systems.Count > 1 ? DisplayStyle.Flex : DisplayStyle.None;
            if (systems.Count > 1)
            {
                BuildPicker(systems, anchor);
                headHeight += PickerHeight;
            }

            // Bodies are sized against the largest one that isn't a star.
            _largest = _roots.SelectMany(b => new[] { b }.Concat(Descendants(b)))
                .Where(b => !b.IsStar).Select(b => b.Radius).DefaultIfEmpty(0).Max();

            // Every non-star child of the shown system gets a column, in child order.
            var rings = Orbiting(anchor).ToList();
            _rowCentre = 135;
            // The star column spans 60 to 210; its connector runs from the star's centre to 234,
            // where the first planet's connector begins, since that column starts at 258.
            float x = Margin;
            VisualElement column = NewColumn();
            AddBody(column, anchor, new Vector2(x + StarSize / 2, _rowCentre), SizeOf(anchor));
            if (rings.Count > 0)
                AddLine(column, new Vector2(x + StarSize / 2, _rowCentre),
                    new Vector2(x + StarSize + 24, _rowCentre));
            _columns.Add((column, x, x + StarSize));
            x += StarSize + ColumnGap;
            // Lowest point so far: the star's bottom edge plus its label.
            float bottom = _rowCentre + StarSize / 2 + LabelGap + LabelHeight;

            // Columns stand in layout order, `SubtreeWidth` each, so a branch's
            // lines never cross another branch's column.
            for (int i = 0; i < rings.Count; i++)
            {
                BodyEntry body = rings[i];
                float size = SizeOf(body);
                // Each column is as wide as its whole moon tree needs, and never narrower than
                // MinColumnWidth.
                float width = Mathf.Max(MinColumnWidth, SubtreeWidth(body, 0));
                float centre = x + width / 2;

                column = NewColumn();
                _columns.Add((column, x, x + width));
                // The last planet's connector stops at its centre instead of running on into the
                // gap.
                bool last = i == rings.Count - 1;
                AddLine(column, new Vector2(x - 24, _rowCentre),
                    new Vector2(last ? centre : x + width + 24, _rowCentre));
                AddBody(
                    column, body, new Vector2(centre, _rowCentre), size);

                // Each moon hangs under its parent, holding the line to it.
                float half = HalfHeight(body, size);
                // SubTree pushes subBottom down for each moon stacked; the trailing RowGap is
                // removed when it is merged into bottom.
                float subBottom = _rowCentre + half + LabelGap + LabelHeight + RowGap;
                if (Orbiting(body).Any())
                    SubTree(column, body, centre, _rowCentre + half + LabelGap + LabelHeight,
                        ref subBottom);
                bottom = Mathf.Max(bottom, subBottom - RowGap);

                x += width + ColumnGap;
            }

            // Both page connectors go to the front of the stage, behind every column.
            _lineToPrevious = NewLine();
            _lineToNext = NewLine();
            _content.Insert(0, _lineToPrevious);
            _content.Insert(0, _lineToNext);

            // The stage is sized to what it holds and starts unscaled on the first page.
            _contentWidth = x - ColumnGap + Margin;
            // x has run one ColumnGap past the last column, so the width is that column's right
            // edge plus Margin; the height is the lowest point plus Margin.
            _contentHeight = bottom + Margin;
            _top = headHeight;
            _content.style.top = headHeight;
            _content.style.width = _contentWidth;
            _content.style.height = _contentHeight;
            _content.style.scale = new Scale(Vector3.one);
            _scale = 1;
            _contentX = float.NaN;
            SetContentX(0);
            _paging = false;
            _page = 0;
            // Forces the next LateUpdate to refit pages for the new stage.
            _pagedSize = new Vector2(-1, -1);
            foreach (VisualElement hint in new[] { _leftHint, _rightHint })
            {
                hint.style.top = headHeight;
                ShowHint(hint, false);
            }

            // Selection marks are restored on the newly created nodes.
            foreach (BodyNode node in _nodes)
                node.SetSelected(node.Body.BodyName == _selected);
            PrepareOtherSystems(systems, anchor);
        }

        // Ask for the other systems' art and rings ahead of time, once per roster,
        // so switching to one finds them ready.
        void PrepareOtherSystems(List<BodyEntry> systems, BodyEntry shown)
        {
            // Runs on the first drawing and afterwards only when the roster's shape differs from
            // the one already prepared, so switching systems skips it.
            if (_laidOutShape != null && _preparedShape == Shape(_roots)) return;
            _preparedShape = Shape(_roots);

            // Covers each other system's own body and its non-star children with all their
            // descendants, each at the size SizeOf gives it, with an empty callback.
            foreach (BodyEntry system in systems.Where(s => s != shown))
                foreach (BodyEntry body in new[] { system }.Concat(Orbiting(system)
                    .SelectMany(b => new[] { b }.Concat(Descendants(b)))))
                {
                    float size = SizeOf(body);
                    BodyArt.Request(body, size, _ => { });
                    BodyArt.Rings(body, size);
                }
        }

        string _preparedShape;

        /// <summary>
        /// Stars always get StarSize. Others scale with the square root of the radius ratio: radius
        /// 600 against 600 gives 130, radius 150 gives 65, and radius 1 gives about 5.3, which is
        /// raised to 18. With no non-star at all, every body gets MinBodySize.
        /// </summary>
        float SizeOf(BodyEntry body)
        {
            if (body.IsStar) return StarSize;
            if (_largest <= 0) return MinBodySize;
            return Mathf.Max(MinBodySize, MaxBodySize * (float)Math.Sqrt(body.Radius / _largest));
        }

        /// <summary>
        /// One button per system in list order; the shown one gets marker classes and no click
        /// handler.
        /// </summary>
        void BuildPicker(List<BodyEntry> systems, BodyEntry shown)
        {
            foreach (BodyEntry star in systems)
            {
                var button = new Button
                {
                    text = star.DisplayName
                };
                button.AddToClassList("kernel-map__system");
                if (star == shown)
                {
                    // The system on show does nothing when clicked, so it makes no
                    // sound either.
                    button.AddToClassList("kernel-map__system--shown");
                    button.AddToClassList("ui-sound-none");
                }
                else
                {
                    // The handler carries the name, and ShowSystem looks the system up by it in
                    // the next layout.
                    string name = star.BodyName;
                    button.clicked += () => ShowSystem(name);
                }
                _picker.Add(button);
            }
        }

        void ShowSystem(string bodyName)
        {
            // Only a change of system lays out again; Layout then finds the system by this name.
            if (_system == bodyName) return;
            _system = bodyName;
            Layout();
        }

        /// <summary>
        /// Every body below, depth first, stars included.
        /// </summary>
        static IEnumerable<BodyEntry> Descendants(BodyEntry body) =>
            body.Children.SelectMany(child => new[] { child }.Concat(Descendants(child)));

        VisualElement NewColumn()
        {
            // Columns ignore picking, so only the body buttons inside them take the pointer.
            var column = new VisualElement { pickingMode = PickingMode.Ignore };
            column.AddToClassList("kernel-map__column");
            _content.Add(column);
            return column;
        }

        // `size` is the art's side (layout) and `centre` a point in stage
        // coordinates. The rings and the outline are sized from the same number.
        void AddBody(VisualElement parent, BodyEntry body, Vector2 centre, float size)
        {
            // The button is a size-by-size box centred on centre; rings, outline and label reach
            // outside it through negative or oversized offsets.
            var button = new Button();
            button.AddToClassList("kernel-map__body");
            Place(button, centre, new Vector2(size, size));

            // Drawn first so the body paints over their middle; only the part that
            // rises above the disc is left visible.
            (Sprite Back, Sprite Front, Vector2 Size)? rings = BodyArt.Rings(body, size);
            if (rings is { } r)
                button.Add(NewSprite("kernel-map__rings", r.Back, size, r.Size));

            // The art mounts once its sprite arrives; until then a steady dot in the
            // palette stands where it will be.
            VisualElement disc = NewSprite("kernel-map__art", Disc, size, new Vector2(size, size));
            // The tint is set before the BodyNode is made, because the node reads it as its base
            // colour.
            disc.style.unityBackgroundImageTintColor = body.IsStar ? StarColor : PlaceholderColor(body.BodyName);
            button.Add(disc);
            var glow = new VisualElement { pickingMode = PickingMode.Ignore };
            glow.AddToClassList("kernel-map__glow");
            disc.Add(glow);
            if (rings is { } r2)
                button.Add(NewSprite("kernel-map__rings", r2.Front, size, r2.Size));

            // The outline reaches as far as the rings do.
            var outline = new Vector2(
                size * BodyArt.RingReach(body),
                HalfHeight(body, size) * 2) + Vector2.one * (RingPadding * 2);
            // The outline is size times the ring reach wide and twice HalfHeight tall, plus
            // RingPadding on each side; DashedRing shares sprites between outlines of the same
            // rounded size.
            button.Add(NewSprite("kernel-map__outline", DashedRing(outline), size, outline));

            var label = new Label(body.DisplayName) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("kernel-map__label");
            // Labels are at least 144 wide and centred on the body: for size 40 the width is 144
            // and left is -52.
            float width = Mathf.Max(size, 144);
            label.style.width = width;
            label.style.left = (size - width) / 2;
            // The label sits below the rings' reach, not just below the disc.
            label.style.top = size / 2 + HalfHeight(body, size) + LabelGap;
            button.Add(label);

            var node = new BodyNode(body, disc, glow);
            // The glow follows the pointer over the whole button.
            button.RegisterCallback<PointerEnterEvent>(_ => node.SetHovered(true));
            button.RegisterCallback<PointerLeaveEvent>(_ => node.SetHovered(false));
            button.clicked += () => Select(node);
            node.Button = button;
            _nodes.Add(node);
            parent.Add(button);

            // The art arrives late; art for an older layout is dropped. A star's
            // art is scaled by the factor its pixel size calls for.
            int layoutAtRequest = _layout;
            BodyArt.Request(body, size, art =>
            {
                // Null art or a newer layout leaves the disc as it is.
                if (art == null || layoutAtRequest != _layout)
                    return;
                // Only stars get the extra factor, which comes from the art's pixel size.
                float artScale = body.IsStar ? BodyArt.StarArtScale(BodyArt.Pixels(size)) : 1;
                SetSprite(disc, art, size, new Vector2(size, size) * artScale);
                // Once the art lands, the resting tint becomes ArtTint; hover still whitens it.
                node.SetBaseColour(ArtTint);
            });
        }

        static VisualElement NewSprite(string className, Sprite sprite, float box, Vector2 size)
        {
            var element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.AddToClassList(className);
            SetSprite(element, sprite, box, size);
            return element;
        }

        /// <summary>
        /// Centres a sprite of any size on a box-sized parent: a 120-wide ring on a 60 box gets
        /// left -30.
        /// </summary>
        static void SetSprite(VisualElement element, Sprite sprite, float box, Vector2 size)
        {
            element.style.backgroundImage = new StyleBackground(sprite);
            element.style.width = size.x;
            element.style.height = size.y;
            element.style.left = (box - size.x) / 2;
            element.style.top = (box - size.y) / 2;
        }

        /// <summary>
        /// Turns a centre and size into the absolute left-top box.
        /// </summary>
        static void Place(VisualElement element, Vector2 centre, Vector2 size)
        {
            element.style.left = centre.x - size.x / 2;
            element.style.top = centre.y - size.y / 2;
            element.style.width = size.x;
            element.style.height = size.y;
        }

        // What a body pokes above its own sphere: its rings, or nothing.
        static float HalfHeight(BodyEntry body, float size) =>
            Mathf.Max(size / 2, size / 2 * BodyArt.RingReach(body) * BodyArt.RingTilt);

        /// <summary>
        /// Horizontal room a body needs: the larger of its size and its ring reach times its size
        /// plus 8.
        /// </summary>
        static float Footprint(BodyEntry body, float size) =>
            Mathf.Max(size, size * BodyArt.RingReach(body) + 8);

        static VisualElement NewLine()
        {
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("kernel-map__line");
            return line;
        }

        static void AddLine(VisualElement parent, Vector2 from, Vector2 to)
        {
            // Below the bodies so a line passes behind them rather than over.
            VisualElement line = NewLine();
            SetLine(line, from, to);
            parent.Insert(0, line);
        }

        /// <summary>
        /// Only axis-aligned connectors: the box spans both points, with LineWidth as the least
        /// thickness, so (10,5) to (50,5) gives a 40 by 2 box centred at (30,5).
        /// </summary>
        static void SetLine(VisualElement line, Vector2 from, Vector2 to)
        {
            Vector2 d = to - from;
            Place(line, (from + to) / 2, new Vector2(Mathf.Max(Mathf.Abs(d.x), LineWidth), Mathf.Max(Mathf.Abs(d.y), LineWidth)));
        }

        /// <summary>
        /// Marks only this node as selected and raises the event; the name lets the selection
        /// survive rebuilds.
        /// </summary>
        void Select(BodyNode node)
        {
            _selected = node.Body.BodyName;
            SelectedBody = node.Body;
            foreach (BodyNode other in _nodes)
                other.SetSelected(other == node);
            Selected?.Invoke(node.Body);
        }

        static Color PlaceholderColor(string bodyName)
        {
            // A hash seeded with 17 and multiplied by 31 per character, masked to 16 bits, gives
            // the same hue for the same name every time.
            int hue = bodyName.Aggregate(17, (h, c) => h * 31 + c) & 0xFFFF;
            return Color.HSVToRGB(hue / 65535f, 0.35f, 0.75f);
        }

        /// <summary>
        /// The fades and chevrons of the paging hints and the placeholder disc,
        /// each made once on first use.
        /// </summary>
        static Sprite FadeLeft => _fadeLeft ??= FadeSprite(true);
        static Sprite FadeRight => _fadeRight ??= FadeSprite(false);
        static Sprite ChevronLeft => _chevronLeft ??= ChevronSprite(true);
        static Sprite ChevronRight => _chevronRight ??= ChevronSprite(false);
        static Sprite Disc => _disc ??= CircleSprite();
        static Sprite _fadeLeft, _fadeRight, _chevronLeft, _chevronRight, _disc;

        // A white ramp, eased, that the hint's tint colours.
        static Sprite FadeSprite(bool towardsLeft)
        {
            // A 64 by 1 texel ramp; the left fade's alpha is near 1 at its left edge, and the
            // right fade is mirrored.
            const int Width = 64;
            var pixels = new Color32[Width];
            for (int x = 0; x < Width; x++)
            {
                float t = (x + 0.5f) / Width;
                pixels[x] = new Color(1, 1, 1, Mathf.SmoothStep(0, 1, towardsLeft ? 1 - t : t));
            }
            return NewSprite(Width, 1, pixels);
        }

        // 32 wide by 64 tall antialiased chevron.
        static Sprite ChevronSprite(bool pointsLeft)
        {
            const int Width = 32, Height = 64;
            // Two strokes meet at the apex, 6 texels from the pointing side, and reach 26 above
            // and below the middle.
            Vector2 apex = new Vector2(pointsLeft ? 6 : 26, Height / 2f);
            Vector2 bottom = new Vector2(pointsLeft ? 26 : 6, Height / 2f + 26);
            Vector2 top = new Vector2(bottom.x, Height / 2f - 26);
            var pixels = new Color32[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float distance = Mathf.Min(
                        DistanceToSegment(p, bottom, apex), DistanceToSegment(p, apex, top));
                    // Alpha is 1 within 2.2 texels of either stroke and fades to 0 over the next
                    // texel.
                    pixels[y * Width + x] = new Color(1, 1, 1,
                        Mathf.Clamp01(3.2f - distance));
                }
            return NewSprite(Width, Height, pixels);
        }

        static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the segment, clamped to its ends, and measures to that point.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        static Sprite CircleSprite()
        {
            const int Resolution = 128;
            const float Centre = Resolution / 2f;
            var pixels = new Color32[Resolution * Resolution];
            for (int y = 0; y < Resolution; y++)
                for (int x = 0; x < Resolution; x++)
                {
                    float distance = Vector2.Distance(
                        new Vector2(x + 0.5f, y + 0.5f), new Vector2(Centre, Centre));
                    // Alpha is 1 inside radius 63, falls across one texel and is 0 beyond 64.
                    pixels[y * Resolution + x] = new Color(1, 1, 1, Mathf.Clamp01(Centre - distance));
                }
            return NewSprite(Resolution, Resolution, pixels);
        }

        // Dashes are spaced evenly by arc length around the ellipse. Every outline
        // of one size shares a sprite.
        static readonly Dictionary<(int, int), Sprite> DashedRings = new Dictionary<(int, int), Sprite>();

        // The widest span of a body and everything under it, each level deeper
        // counting wider, so every moon's centre stays under its column.
        float SubtreeWidth(BodyEntry body, int depth)
        {
            // Each level of nesting adds 112 to a body's span, and the widest of the body and its
            // moons wins: a depth-1 moon with footprint 30 needs 142.
            float ownSpan = Footprint(body, SizeOf(body)) + 112 * depth;
            return Orbiting(body).Select(child => SubtreeWidth(child, depth + 1))
                .Append(ownSpan).Max();
        }

        /// <summary>
        /// Stacks a parent's moons down at x, each joined by a vertical line from the label bottom
        /// of the body above; y advances past each moon, its label and a RowGap. A moon with moons
        /// of its own gets a SubIndent sideways step before its subtree.
        /// </summary>
        void SubTree(VisualElement column, BodyEntry parent, float x, float lineFrom, ref float y)
        {
            foreach (BodyEntry moon in Orbiting(parent))
            {
                float size = SizeOf(moon);
                float half = HalfHeight(moon, size);
                float node = y + half;
                AddLine(column, new Vector2(x, lineFrom), new Vector2(x, node));
                AddBody(column, moon, new Vector2(x, node), size);
                lineFrom = node + half + LabelGap + LabelHeight;
                y += 2 * half + LabelGap + LabelHeight + RowGap;

                if (Orbiting(moon).Any())
                {
                    float indent = x + SubIndent;
                    AddLine(column, new Vector2(x, node), new Vector2(indent, node));
                    SubTree(column, moon, indent, node, ref y);
                }
            }
        }

        static Sprite DashedRing(Vector2 outline)
        {
            (int width, int height) key = (Mathf.RoundToInt(outline.x), Mathf.RoundToInt(outline.y));
            // A cache hit skips the texture work; the static cache is shared by every map.
            if (DashedRings.TryGetValue(key, out Sprite cached)) return cached;

            // Drawn at twice the outline's size.
            int width = Mathf.CeilToInt(key.width * 2), height = Mathf.CeilToInt(key.height * 2);
            // The radii sit one stroke and one texel inside the texture, so the stroke isn't
            // clipped.
            var centre = new Vector2(width / 2f, height / 2f);
            float halfStroke = RingStroke;
            float rx = centre.x - halfStroke - 1, ry = centre.y - halfStroke - 1;

            // Arc length along the ellipse, which no angle is proportional to.
            var arc = new float[SegmentCount + 1];
            // arc[i] is the polyline length up to the i-th of SegmentCount parameter steps,
            // turning an angle into distance along the ellipse.
            for (int i = 1; i <= SegmentCount; i++)
            {
                float a = (i - 1) * 2 * Mathf.PI / SegmentCount, b = i * 2 * Mathf.PI / SegmentCount;
                arc[i] = arc[i - 1] + Vector2.Distance(
                        new Vector2(rx * Mathf.Cos(a), ry * Mathf.Sin(a)),
                        new Vector2(rx * Mathf.Cos(b), ry * Mathf.Sin(b)));
            }
            float length = arc[SegmentCount];
            // About one dash per 32 texels, and at least 4; each dash fills 10/16 of its period
            // and the rest is gap.
            int dashes = Mathf.Max(4, Mathf.RoundToInt(length / 32));
            float period = length / dashes;
            float dash = period * RingDash / (RingDash + RingGap);

            var pixels = new Color32[width * height];
            for (int py = 0; py < height; py++)
                for (int px = 0; px < width; px++)
                {
                    var d = new Vector2(px + 0.5f, py + 0.5f) - centre;
                    // f is 1 on the ellipse, below 1 inside and above 1 outside.
                    float f = Mathf.Sqrt(d.x * d.x / (rx * rx) + d.y * d.y / (ry * ry));
                    if (f <= 0) continue;
                    // Antialiased by distance in the metric the ellipse is defined in.
                    Vector2 outward = new Vector2(d.x / (rx * rx), d.y / (ry * ry)) / f;
                    // The gap between f and 1, divided by the gradient length, approximates the
                    // distance to the ellipse; on a circle of radius r it is exactly the distance
                    // minus r. Coverage fades out across one texel centred halfStroke from the
                    // curve.
                    float coverage = Mathf.Clamp01(halfStroke + 0.5f - Mathf.Abs(f - 1) / outward.magnitude);
                    if (coverage <= 0) continue;
                    // The pixel's parameter angle, scaled to the table, is interpolated into arc
                    // length and wrapped by the dash period.
                    float at = Mathf.Repeat(Mathf.Atan2(d.y / ry, d.x / rx), 2 * Mathf.PI) / (2 * Mathf.PI) * SegmentCount;
                    int index = Mathf.Min(SegmentCount - 1, (int)at);
                    float along = Mathf.Lerp(arc[index], arc[index + 1], at - index) % period;
                    // Both ends of each dash are softened by half a texel.
                    float dashCover = Mathf.Clamp01(Mathf.Min(along + 0.5f, dash - along + 0.5f));
                    pixels[py * width + px] = new Color(1, 1, 1, coverage * dashCover);
                }

            Sprite sprite = NewSprite(width, height, pixels);
            DashedRings[key] = sprite;
            return sprite;
        }

        static Sprite NewSprite(int width, int height, Color32[] pixels)
        {
            // No mipmaps, and clamped edges so border texels don't wrap to the far side.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// A body's disc and its glow: hovering whitens the disc and shows a glow
        /// in the shape of its artwork; selection is a class on the button.
        /// </summary>
        class BodyNode
        {
            readonly VisualElement _disc;
            readonly VisualElement _glow;
            Color _baseColour;
            bool _hovered;

            /// <summary>
            /// The art a glow was last built from, so the silhouette is fetched again only when the
            /// art changes.
            /// </summary>
            Sprite _glowSource;

            public BodyNode(BodyEntry body, VisualElement disc, VisualElement glow)
            {
                Body = body;
                _disc = disc;
                _glow = glow;
                // Captures the tint set before construction as the colour to return to after
                // hover.
                _baseColour = disc.style.unityBackgroundImageTintColor.value;
            }

            public BodyEntry Body { get; set; }
            public Button Button { get; set; }

            public void SetBaseColour(Color colour)
            {
                _baseColour = colour;
                Refresh();
            }

            public void SetSelected(bool selected) =>
                Button.EnableInClassList("kernel-map__body--selected", selected);

            public void SetHovered(bool hovered)
            {
                _hovered = hovered;
                Refresh();
            }

            // The glow repaints the artwork's own silhouette rather than the disc's.
            void Refresh()
            {
                // Hover whitens the disc; leaving restores the base tint, either the dot's colour
                // or ArtTint.
                _disc.style.unityBackgroundImageTintColor = _hovered ? Color.white : _baseColour;
                Sprite art = _disc.style.backgroundImage.value.sprite;
                if (_hovered && art != null && art != _glowSource)
                {
                    _glowSource = art;
                    // The plain disc serves as its own silhouette; any other art goes through
                    // BodyArt.Silhouette.
                    _glow.style.backgroundImage = new StyleBackground(
                        art == Disc ? Disc : BodyArt.Silhouette(art));
                }
                _glow.style.display = _hovered ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }
}
