/*
 * Overlays a research-progress panel on the R&D screen. It lists the selected body's biomes with
 * earned and possible science, per-experiment rows and a field-report pane. Attach adds the
 * component, hooks map selection and game-state messages, and starts loading the layout; nothing
 * is drawn until CreateWindow has built the window. The panel shows only while SetShown(true)
 * holds and the game is in the R&D state. Each LateUpdate keeps the panel over the stock node-info
 * sidebar and, when marked dirty, rebuilds the rows, carrying scroll offset, open biomes and the
 * selected experiment across rebuilds by string keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Properties;
using UitkForKsp2.API;
using UitkForKsp2.MVVM.Core;
using UnityEngine;
using UnityEngine.UIElements;
using KERNEL.Ledger;
using KSP.Game;
using KSP.Game.Science;
using KSP.Messages;

namespace KERNEL.UI
{
    public class ResearchSidebar : MonoBehaviour
    {
        private const string UxmlAddress = "KERNEL/ResearchSidebar.uxml";
        private const string BiomeRowTemplate = "ResearchSidebarBiomeRow";
        private const string ExperimentRowTemplate = "ResearchSidebarExperimentRow";
        /// <summary>
        /// Path under the R&amp;D screen's transform to the stock element whose rect the panel
        /// copies.
        /// </summary>
        private const string StockSidebarPath = "Container/TechNodeInfo";

        private RDCenterUIController _screen;
        private SystemMap _map;
        private BodyEntry _body;
        private bool _shown;
        /// <summary>
        /// Starts true so that, until a state message arrives, only SetShown decides visibility.
        /// </summary>
        private bool _inResearch = true;
        /// <summary>
        /// Set by body changes, reshowing and panel creation; LateUpdate rebuilds at most once per
        /// frame while it is set.
        /// </summary>
        private bool _dirty;
        private SubscriptionHandle _onGameStateChange;

        private PanelRenderer _window;
        private VisualElement _panel;
        private ScrollView _list;
        private readonly ResearchSidebarViewModel _model = new ResearchSidebarViewModel();
        private VisualTreeAsset _biomeRow;
        private VisualTreeAsset _experimentRow;
        /// <summary>
        /// Holds the stock sidebar's transform once FindStockSidebar has found it.
        /// </summary>
        private readonly UguiRect _stock = new UguiRect();
        /// <summary>
        /// Last rect applied, so Place runs only when the stock rect moves or resizes.
        /// </summary>
        private Rect _placedAt;
        /// <summary>
        /// Keys of opened biomes, as body name/area id; they outlive row rebuilds, so a biome
        /// opened once stays open across refreshes and body switches.
        /// </summary>
        private readonly HashSet<string> _open = new HashSet<string>();
        /// <summary>
        /// Wins over _selected in ShowReport while the pointer is on a row.
        /// </summary>
        private ExperimentRowViewModel _hovered;
        private ExperimentRowViewModel _selected;
        private VisualElement _selectedRow;
        /// <summary>
        /// Unlike _selected and _selectedRow, which point into rows Refresh discards, the key
        /// survives rebuilds; ExperimentRow reselects the row whose key matches it.
        /// </summary>
        private string _selectedKey;

        /// <summary>
        /// Must run before the stock UI's first Show() - AddComponent here
        /// plants our Update ahead of the screen's, so we're placed before
        /// anything on the Container paints. Anywhere later flashes the stock
        /// sidebar for a frame.
        /// </summary>
        public static ResearchSidebar Attach(RDCenterUIController screen, SystemMap map)
        {
            var sidebar = screen.gameObject.AddComponent<ResearchSidebar>();
            sidebar._screen = screen;
            sidebar._map = map;
            // Without a map, _body stays null and LateUpdate never calls Refresh.
            if (map != null)
            {
                map.Selected += sidebar.ShowBody;
                sidebar._body = map.SelectedBody;
            }

            sidebar._onGameStateChange = GameManager.Instance.Game.Messages
                .Subscribe<GameStateChangedMessage>(sidebar.OnGameStateChanged);

            // The layout arrives through a callback, so _window stays null until CreateWindow
            // runs; UpdateVisibility and LateUpdate both tolerate that.
            GameManager.Instance.Assets.Load<VisualTreeAsset>(UxmlAddress,
                sidebar.CreateWindow, true);
            return sidebar;
        }

        private void CreateWindow(VisualTreeAsset uxml)
        {
            // this == null is Unity's destroyed-object check: the component may be gone before the
            // load completes.
            if (uxml == null || this == null)
            {
                return;
            }
            // Row templates are found by name among the layout's template dependencies; a missing
            // one leaves its field null.
            _biomeRow = uxml.templateDependencies
                .FirstOrDefault(t => t.name == BiomeRowTemplate);
            _experimentRow = uxml.templateDependencies
                .FirstOrDefault(t => t.name == ExperimentRowTemplate);

            var options = WindowOptions.Default;
            options.WindowId = "KERNEL_ResearchSidebar";
            options.Parent = _screen.transform;
            options.UseStockScale = true;
            // The panel is pinned over the stock sidebar by PlaceOverStockSidebar, so moving and
            // bring-to-front are turned off.
            options.BringToFrontOnPointerDown = false;
            options.MoveOptions = new MoveOptions
            {
                IsMovingEnabled = false,
                CheckScreenBounds = false
            };

            _window = Window.Create(options, uxml);
            // Panel parts are read only once the root exists; setting _dirty makes the next
            // LateUpdate fill it.
            _window.OnPanelRoot(root =>
            {
                root.dataSource = _model;
                _panel = root.Q("kernel-sidebar");
                _list = root.Q<ScrollView>("biome-list");
                _dirty = true;
            });
            _window.EnableLocalization();
            _window.EnableUiSounds();
            _window.OnWindowRoot(StretchWindowContainer);

            // Visibility changes made before the window existed returned early, so the current
            // state is applied here.
            if (!IsVisible)
            {
                _window.Hide();
            }
        }

        private static void StretchWindowContainer(VisualElement windowRoot)
        {
            // Stretches the element holding the window root to fill its parent; a root without a
            // parent is left as is.
            var container = windowRoot?.parent;
            if (container == null)
            {
                return;
            }
            container.style.width = new StyleLength(Length.Percent(100f));
            container.style.height = new StyleLength(Length.Percent(100f));
        }

        private void OnDestroy()
        {
            if (_map != null)
            {
                _map.Selected -= ShowBody;
            }
            // The unsubscribe is skipped when the message center is gone or the game is shutting
            // down.
            if (GameManager.Instance?.Game?.Messages != null && !GameManager.Instance.Game.ShutdownInProgress)
            {
                GameManager.Instance.Game.Messages.Unsubscribe(ref _onGameStateChange);
            }
        }

        /// <summary>
        /// Whether the panel is wanted at all: the mod's R&amp;D tab decides,
        /// each frame, by whether it is selected.
        /// </summary>
        public void SetShown(bool shown)
        {
            // Called every frame, so an unchanged value returns before touching the window.
            if (shown == _shown)
            {
                return;
            }
            _shown = shown;
            UpdateVisibility();
        }

        private bool IsVisible => _shown && _inResearch;

        private void OnGameStateChanged(MessageCenterMessage message)
        {
            // Any state other than R&D hides the panel, whatever SetShown last said.
            _inResearch = ((GameStateChangedMessage)message).CurrentState == GameState.ResearchAndDevelopment;
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (_window == null)
            {
                return;
            }
            if (IsVisible)
            {
                _window.Show();
                // Marked dirty on every show, since the data may have changed while hidden.
                _dirty = true;
            }
            else
            {
                _window.Hide();
            }
        }

        private void ShowBody(BodyEntry body)
        {
            // A different body drops the selected experiment; selecting the same body again keeps
            // it.
            if (body != _body)
            {
                _selectedKey = null;
            }
            _body = body;
            _dirty = true;
        }

        /// <summary>
        /// True while the cursor is over the list: the R&amp;D tab's scroll input
        /// stands down there, so that the list takes the scroll.
        /// </summary>
        public bool IsPointerOverList(Vector2 screenPoint)
        {
            // Before the list is attached to a panel the pointer never counts as over it.
            if (!IsVisible || _list?.panel == null)
            {
                return false;
            }
            // Mouse positions run bottom-left; panels are top-left.
            var point = RuntimePanelUtils.ScreenToPanel(_list.panel,
                new Vector2(screenPoint.x, Screen.height - screenPoint.y));
            // For a 1080-pixel-high screen, a mouse y of 100 becomes 980 before the conversion,
            // matching the panel space worldBound is in.
            return _list.worldBound.Contains(point);
        }

        private void LateUpdate()
        {
            // Placement runs every visible frame so the panel tracks the stock sidebar; Refresh
            // also waits for a body.
            if (!IsVisible || _panel == null)
            {
                return;
            }
            PlaceOverStockSidebar();
            if (_dirty && _body != null)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Sits exactly where TechNodeInfo does. The full-screen 1920x1080
        /// window puts the panel-root-space == design-pixel == screen mapping
        /// that UguiRect assumes, so its rect transfers directly.
        /// </summary>
        private void PlaceOverStockSidebar()
        {
            // Until the stock sidebar exists nothing is placed and the panel keeps its layout
            // position.
            if (!FindStockSidebar())
            {
                return;
            }
            // An unchanged rect skips Place, so styles are written only on moves or resizes.
            if (!_stock.TryGetPanelRect(_panel.panel, out Rect rect) || rect == _placedAt)
            {
                return;
            }
            _placedAt = rect;
            UguiRect.Place(_panel, rect);
        }

        private bool FindStockSidebar()
        {
            // Found once and cached; later frames skip the transform search.
            if (_stock.Target != null)
            {
                return true;
            }
            var candidate = _screen.transform.Find(StockSidebarPath) as RectTransform;
            if (candidate == null)
            {
                return false;
            }
            _stock.Target = candidate;
            return true;
        }

        private void Refresh()
        {
            _dirty = false;

            // ShownAreas is materialised once, so the counts, sums and rows below all see the same
            // list.
            var areas = _body.ShownAreas().ToList();
            var locations = areas.SelectMany(a => a.ShownLocations).ToList();

            _model.BodyName = _body.DisplayName;
            // A biome counts as explored when it has any submission, e.g. three such areas out of
            // eleven gives "3 / 11".
            _model.BiomesExplored = $"{areas.Count(a => a.HasSubmissions)} / {areas.Count}";
            _model.ScienceGained = Tally(locations.Sum(l => l.Earned), locations.Sum(l => l.Possible));

            // Saved so that rebuilding the contents does not lose the reader's place.
            var scroll = _list.scrollOffset;
            // Rows are rebuilt on every redraw; a held reference to the last
            // one would still clear whatever has since been entered.
            _hovered = _selected = null;
            _selectedRow = null;
            _list.Clear();
            foreach (var area in areas)
            {
                _list.Add(BiomeRow(area));
            }
            // The new contents are laid out on this panel's next pass.
            _list.schedule.Execute(() => _list.scrollOffset = scroll);

            // No rebuilt row matched _selectedKey, so ExperimentRow never reselected and the stale
            // key is dropped.
            if (_selected == null)
            {
                _selectedKey = null;
            }
            ShowReport();
        }

        private VisualElement BiomeRow(AreaEntry area)
        {
            var locations = area.ShownLocations.ToList();
            float earned = locations.Sum(l => l.Earned);
            float possible = locations.Sum(l => l.Possible);
            // Unknown areas get a generic translated name and are built without experiment rows or
            // a header click handler.
            string name = area.IsKnown ? area.DisplayName : Localization.Translate(Localization.UnknownArea);
            // Experiment keys extend this with location id and experiment id, so StartsWith(key +
            // "/") finds a selection inside this biome.
            string key = _body.BodyName + "/" + area.Id;

            // Complete needs something possible and all of it earned: 0 / 0 is not complete, 5 / 5
            // is.
            var model = new BiomeRowViewModel(name, Tally(earned, possible),
                area.IsKnown, possible > 0f && earned >= possible);

            var biome = _biomeRow.Instantiate();
            biome.dataSource = model;
            var group = biome.Q(classes: "kernel-biome");
            if (!area.IsKnown)
            {
                group.AddToClassList("kernel-biome--unknown");
            }
            if (model.IsComplete)
            {
                biome.Q("tally").AddToClassList("kernel--complete");
            }

            if (area.IsKnown)
            {
                var experiments = biome.Q("experiments");
                bool filled = false;
                // Experiment rows are built lazily and at most once, when the biome first opens or
                // holds the selection.
                void Fill()
                {
                    if (filled)
                    {
                        return;
                    }
                    filled = true;
                    foreach (var location in locations)
                    {
                        experiments.Add(ExperimentRow(location, key + "/" + location.Location.ResearchLocationId,
                            name, !area.IsWholeBody));
                    }
                }
                // Subscribed before IsOpen is set, so restoring an open biome fires this handler
                // and fills the rows.
                model.OpenChanged += open =>
                {
                    if (open)
                    {
                        Fill();
                        _open.Add(key);
                    }
                    else
                    {
                        _open.Remove(key);
                    }
                };
                model.IsOpen = _open.Contains(key);
                // A selected experiment in a closed biome still needs its row built, so
                // ExperimentRow can reselect it and the report stays.
                if (_selectedKey != null && _selectedKey.StartsWith(key + "/"))
                {
                    Fill();
                }
                biome.Q<Button>("header").clicked += model.Toggle;
            }
            return biome;
        }

        private VisualElement ExperimentRow(LocationEntry location, string key, string place,
            bool showSituation)
        {
            // For whole-body areas the situation is dropped from both the report place and the row
            // label; otherwise place "Shores" with situation "Flying" reads "Shores, Flying".
            var situation = location.Location.ScienceSituation.GetTranslatedDescription();
            var model = new ExperimentRowViewModel(
                key + "/" + location.Experiment.ExperimentID,
                Localization.Translate(location.Experiment.DisplayName, location.Experiment.ExperimentID),
                showSituation ? place + ", " + situation : place,
                showSituation ? situation : string.Empty,
                Tally(location.Earned, location.Possible),
                location.IsComplete,
                flavorText: () => FlavorText(location));

            var experiment = _experimentRow.Instantiate();
            experiment.dataSource = model;
            if (model.IsComplete)
            {
                experiment.Q("tally").AddToClassList("kernel--complete");
            }

            var button = experiment.Q<Button>("experiment");
            // Enter and leave can arrive in either order between rows; Hover clears only on
            // leaving the row it holds.
            button.RegisterCallback<PointerEnterEvent>(_ => Hover(model, true), TrickleDown.NoTrickleDown);
            button.RegisterCallback<PointerLeaveEvent>(_ => Hover(model, false), TrickleDown.NoTrickleDown);
            button.clicked += () => Select(model, button);
            // After Refresh _selected is null, so this call selects rather than toggles.
            if (model.Key == _selectedKey)
            {
                Select(model, button);
            }
            return experiment;
        }

        private void Hover(ExperimentRowViewModel row, bool over)
        {
            if (over)
            {
                _hovered = row;
            }
            else if (_hovered == row)
            {
                _hovered = null;
            }
            ShowReport();
        }

        private void Select(ExperimentRowViewModel row, VisualElement element)
        {
            // Clicking the selected row again unselects it; otherwise the highlight class moves
            // from the old element to the new one.
            _selectedRow?.RemoveFromClassList("kernel-experiment--selected");
            bool unselect = _selected == row;
            _selected = unselect ? null : row;
            _selectedRow = unselect ? null : element;
            _selectedKey = _selected?.Key;
            _selectedRow?.AddToClassList("kernel-experiment--selected");
            ShowReport();
        }

        /// <summary>
        /// The hovered row shows, the last one clicked holds, and with neither
        /// a hint says how to fill this in.
        /// </summary>
        private void ShowReport()
        {
            // Reading FlavorText here is what first computes a row's paragraph.
            var row = _hovered ?? _selected;
            bool hasText = row != null && !string.IsNullOrEmpty(row.FlavorText);
            _model.ReportExperiment = row?.Name ?? string.Empty;
            _model.ReportPlace = row?.Place ?? string.Empty;
            _model.ReportText = row == null
                ? Localization.Translate(Localization.FieldReportHint)
                : (hasText ? row.FlavorText : Localization.Translate(Localization.NoFieldReport));
            _model.HasReportTitle = row != null;
            _model.HasReportText = hasText;
        }

        /// <summary>
        /// A stable text hash: string.GetHashCode is randomised per process, so
        /// using it would reroll the whole sidebar on every restart.
        /// </summary>
        internal static uint Hash(string text)
        {
            // FNV-1a over the string's UTF-16 chars; the multiply wraps in 32 bits, and the same
            // location id always gives the same value.
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }

        /// <summary>
        /// The submitted reports' text for the reading's exact slot, else the
        /// body and situation entry, else the experiment's default one.
        /// </summary>
        private static string FlavorText(LocationEntry location)
        {
            // A missing manager link or unknown experiment gives no text, and ShowReport then
            // shows the no-report message.
            var def = GameManager.Instance?.Game?.ScienceManager?.ScienceExperimentsDataStore
                ?.GetExperimentDefinition(location.Experiment.ExperimentID);
            if (def == null)
            {
                return string.Empty;
            }

            // Headings are added only when the location has both a data and a sample reading.
            bool hasBoth = location.Data != null && location.Sample != null;
            var lines = new List<string>();

            // Data first, then the sample.
            foreach (var (report, descriptions, heading) in new[]
            {
                (location.Data, def.DataFlavorDescriptions, Localization.DataReport),
                (location.Sample, def.SampleFlavorDescriptions, Localization.SampleReport)
            })
            {
                // Only submitted readings contribute; a null or unsubmitted report is skipped.
                if (report is not { IsSubmitted: true })
                {
                    continue;
                }
                string text = Localization.Translate(
                    PickFlavorText(descriptions, location.Location.ResearchLocationId), string.Empty);
                if (!string.IsNullOrEmpty(text))
                {
                    // Paragraphs are later joined by a blank line; a lone report's text stands
                    // without a heading.
                    lines.Add(hasBoth ? ReportHeading(heading) + "\n" + text : text);
                }
            }
            return string.Join("\n\n", lines);
        }

        /// <summary>
        /// Which of a submission's reports a paragraph is copy of. Dim ink
        /// says which reading the words belong to.
        /// </summary>
        private static string ReportHeading(string key) =>
            "<size=12><color=#BAB4A8><noparse>"
            + Localization.Translate(key).ToUpperInvariant()
            + "</noparse></color></size>";

        /// <remarks>Three passes: the whole location id, then as much as names
        /// a body and a situation, then the default entry.</remarks>
        private static string PickFlavorText(List<FlavorDescription> descriptions, string locationId)
        {
            if (descriptions == null || descriptions.Count == 0)
            {
                return null;
            }
            // E.g. "Kerbin_Flying_Shores" gives "Kerbin_Flying"; an id with two parts or fewer
            // gives itself, so the second pass repeats the first.
            string bodyAndSituation = string.Join("_", locationId.Split('_').Take(2));
            var matches = descriptions.Where(d => d.ResearchLocationID == locationId).ToList();
            if (matches.Count == 0)
            {
                matches = descriptions.Where(d => d.ResearchLocationID == bodyAndSituation).ToList();
            }
            if (matches.Count == 0)
            {
                matches = descriptions.Where(d => d.ResearchLocationID == "Default").ToList();
            }
            if (matches.Count == 0)
            {
                return null;
            }
            // Picks one matching variant by hash; with three matches the index is the hash mod 3,
            // fixed for that location.
            return matches[(int)(Hash(locationId) % (uint)matches.Count)].LocalizationTag;
        }

        /// <summary>
        /// E.g. 1234.56 and 2000 give "1,234.6 / 2,000"; whole numbers show no decimal point, and
        /// separators follow the current culture.
        /// </summary>
        private static string Tally(float earned, float possible) =>
            $"{earned:#,0.#} / {possible:#,0.#}";
    }

    /// <summary>
    /// Root data source of the window; each setter goes through SetField so bound labels update.
    /// </summary>
    internal class ResearchSidebarViewModel : ViewModelBase
    {
        private string _bodyName = string.Empty;
        private string _biomesExplored = string.Empty;
        private string _scienceGained = string.Empty;
        private string _reportExperiment = string.Empty;
        private string _reportPlace = string.Empty;
        private string _reportText = string.Empty;
        private bool _hasReportTitle;
        private bool _hasReportText;

        [CreateProperty]
        public string BodyName { get => _bodyName; set => SetField(ref _bodyName, value); }

        [CreateProperty]
        public string BiomesExplored { get => _biomesExplored; set => SetField(ref _biomesExplored, value); }

        [CreateProperty]
        public string ScienceGained { get => _scienceGained; set => SetField(ref _scienceGained, value); }

        [CreateProperty]
        public string ReportExperiment { get => _reportExperiment; set => SetField(ref _reportExperiment, value); }

        [CreateProperty]
        public string ReportPlace { get => _reportPlace; set => SetField(ref _reportPlace, value); }

        [CreateProperty]
        public string ReportText { get => _reportText; set => SetField(ref _reportText, value); }

        [CreateProperty]
        public bool HasReportTitle { get => _hasReportTitle; set => SetField(ref _hasReportTitle, value); }

        [CreateProperty]
        public bool HasReportText { get => _hasReportText; set => SetField(ref _hasReportText, value); }
    }

    /// <summary>
    /// One per biome row, rebuilt on every refresh; open state lasts only through the sidebar's
    /// _open set.
    /// </summary>
    internal class BiomeRowViewModel : ViewModelBase
    {
        private bool _isOpen;

        public BiomeRowViewModel(string name, string tally, bool isKnown, bool isComplete)
        {
            Name = name;
            Tally = tally;
            IsKnown = isKnown;
            IsComplete = isComplete;
        }

        [CreateProperty]
        public string Name { get; }

        [CreateProperty]
        public string Tally { get; }

        /// <summary>A biome nobody has set foot in shows no rows under it.</summary>
        public bool IsKnown { get; }

        public bool IsComplete { get; }

        [CreateProperty]
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                // OpenChanged fires only when SetField reports a change, so repeating the same
                // value neither refills nor re-records.
                if (SetField(ref _isOpen, value))
                {
                    OpenChanged?.Invoke(value);
                }
            }
        }

        public event Action<bool> OpenChanged;

        /// <summary>
        /// Unknown biomes never open, whatever calls Toggle.
        /// </summary>
        public void Toggle()
        {
            if (IsKnown)
            {
                IsOpen = !IsOpen;
            }
        }
    }

    /// <summary>
    /// One per experiment row; Key, Place, FlavorText and IsComplete are read from code, the
    /// CreateProperty members by the row template.
    /// </summary>
    internal class ExperimentRowViewModel : ViewModelBase
    {
        private readonly Func<string> _readFlavorText;
        private string _flavorText;

        public ExperimentRowViewModel(string key, string name, string place, string situation,
            string tally, bool isComplete, Func<string> flavorText)
        {
            Key = key;
            Name = name;
            Place = place;
            Situation = situation;
            ShowsSituation = !string.IsNullOrEmpty(situation);
            Tally = tally;
            IsComplete = isComplete;
            _readFlavorText = flavorText;
        }

        /// <summary>Kept out of the bindings, as nothing in the layout reads it.</summary>
        public string Key { get; }

        /// <remarks>Report copy, not a row's caption.</remarks>
        public string Place { get; }

        /// <summary>Works out which paragraph, the first time it is wanted.</summary>
        public string FlavorText
        {
            // ??= caches even an empty result, so the delegate runs at most once per row; a null
            // delegate yields empty text.
            get => _flavorText ??= _readFlavorText?.Invoke() ?? string.Empty;
        }

        [CreateProperty]
        public string Name { get; }

        [CreateProperty]
        public string Situation { get; }

        /// <summary>Dropped from wide biomes, where it decodes nothing.</summary>
        [CreateProperty]
        public bool ShowsSituation { get; }

        [CreateProperty]
        public string Tally { get; }

        public bool IsComplete { get; }
    }
}
