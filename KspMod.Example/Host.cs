using System.Globalization;
using System.Text;
using KERNEL;
using KSP.Game;
using KSP.Game.Science;
using KSP.IO;
using KSP.Messages;
using KSP.Modules;
using KSP.OAB;
using KSP.Rendering;
using KSP.Sim.Definitions;
using KSP.UI;
using KSP.UI.Binding;
using KspHost;
using PatchManager.CSharpPatching;
using ReduxLib.Configuration;
using ReduxLib.GameInterfaces;
using SpaceWarp2.API.Loading;
using SpaceWarp2.UI.Backend.UI.Appbar;
using UitkForKsp2.API;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Logger = ReduxLib.Logging.Logger;

namespace KspMod.Example;

/// <summary>
/// Plays KSP2's part for the KERNEL mod: makes a game from the data set, loads the mod as the game's mod loader
/// does, builds the VAB and flight toolbars the mod adds its buttons to, and opens the R&amp;D screen with the
/// mod's patch applied.
/// </summary>
public sealed class Host
{
    /// <summary>The mod's settings file, kept for the whole run as the game keeps it.</summary>
    public static readonly ConfigFile Configuration = new();

    public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "data");

    public GameInstance Game { get; private set; }
    public KERNELPlugin Plugin { get; private set; }
    public Logger Log { get; private set; }

    /// <summary>Loads the mod into a new game: OnPreInitialized, the campaign-load flow, OnInitialized, a tick,
    /// GameLoadFinishedMessage and a tick. The game and its loading steps can be changed before the mod loads.</summary>
    public static Host Start(TextWriter log = null, Action<Host> beforeLoad = null)
    {
        Engine.Reset();
        var host = new Host { Log = new Logger(log) };
        host.Game = NewGame(out var assets, out var modes);
        GameManager.Instance = new GameManager { Game = host.Game, Assets = assets, GameModeManager = modes };
        var localizer = new Localizer();
        localizer.Load(Path.Combine(AppContext.BaseDirectory, "localizations", "english.csv"));
        localizer.Load(Path.Combine(DataFolder, "english.csv"));
        ILocalizer.Instance = localizer;
        IAppbarBackend.Instance = new AppbarBackend();
        SaveLoad.CampaignLoadFlow.Clear();
        SaveLoad.CampaignLoadFlow.AddRange(new[] { "Creating Game Instance", "Loading Celestial Body Data", "Loading Save Data" }
            .Select(step => new SaveLoad.GameStep(step)));
        beforeLoad?.Invoke(host);

        host.Plugin = new GameObject("KERNEL").AddComponent<KERNELPlugin>();
        host.Plugin.PM = new PmScope();
        host.Plugin.SWLogger = host.Log;
        host.Plugin.SWConfiguration = Configuration;
        host.Plugin.OnPreInitialized();

        var loaded = false;
        SaveLoad.RunCampaignLoad(() => loaded = true);
        while (!loaded) Engine.Tick();

        host.Plugin.OnInitialized();
        Engine.Tick();
        host.Publish(new GameLoadFinishedMessage { IsSuccess = true });
        Engine.Tick();
        return host;
    }

    public void Publish(MessageCenterMessage message) => Game.Messages.Publish(message);

    /// <summary>Lets frames of 0.02 s pass for the given time.</summary>
    public static void Wait(float seconds)
    {
        for (var frames = Mathf.CeilToInt(seconds / 0.02f); frames > 0; frames--) Engine.Tick();
    }

    public void ChangeState(GameState from, GameState to) =>
        Publish(new GameStateChangedMessage { PreviousState = from, CurrentState = to });

    /// <summary>A report the player has just submitted.</summary>
    public void Submit(string reportKey, float science)
    {
        Game.SessionManager.SubmittedReports.Add(new CompletedResearchReport { ResearchReportKey = reportKey, FinalScienceValue = science });
        Publish(new ResearchReportScoredMessage());
    }

    /// <summary>Enters the VAB: its sidebar, with the stock button the mod copies, then the app bar's event.</summary>
    public void EnterVab()
    {
        ChangeState(GameState.KerbalSpaceCenter, GameState.VehicleAssemblyBuilder);
        var button = SceneObject("OAB(Clone)/HUDSpawner/HUD/widget_SideBar/widget_sidebarNav/button_design-checklist");
        button.AddComponent<Image>();
        button.AddComponent<ToggleExtended>().ToggleClicked.AddListener(() => Log.LogInfo("the checklist opened"));
        button.AddComponent<EventTrigger>().triggers.Add(new EventTrigger.Entry { eventID = EventTriggerType.PointerClick });
        button.AddComponent<ObjectAssemblyBuilderTooltipDisplay>();
        new GameObject("ICO-checklist").transform.SetParent(button.transform);
        IAppbarBackend.Instance.AppBarOABSubscriber.Invoke();
    }

    /// <summary>Launches: the flight button bar, with the stock button the mod copies, then the app bar's event.</summary>
    public void EnterFlight()
    {
        ChangeState(GameState.VehicleAssemblyBuilder, GameState.Launchpad);
        var button = SceneObject("GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Scaled Popup Canvas/Container/ButtonBar/BTN-Research-Inventory");
        button.AddComponent<UIValue_WriteBool_Toggle>();
        button.AddComponent<BasicTextTooltipData>();
        var icon = new GameObject("ICO-asset");
        icon.AddComponent<Image>();
        icon.transform.SetParent(button.transform);
        IAppbarBackend.Instance.AppBarInFlightSubscriber.Invoke();
    }

    /// <summary>Opens R&amp;D on a screen of the given size: the game loads RDCenterUI.prefab, applies the mods'
    /// patches to it and shows it, the state turns to R&amp;D, and a few frames pass.</summary>
    public void OpenResearch(float width = 1920, float height = 1080)
    {
        Screen.height = (int)height;
        var screen = ResearchScreen(width, height);
        Plugin.PM.ApplyPrefabPatches("RDCenterUI.prefab", screen);
        screen.SetActive(true);
        ChangeState(GameState.KerbalSpaceCenter, GameState.ResearchAndDevelopment);
        Wait(0.2f);
    }

    /// <summary>The mod's tab among the R&amp;D tier tabs.</summary>
    public ToggleExtended ResearchTab => GameObject.Find("TierSelection-KERNEL")?.GetComponent<ToggleExtended>();

    public VisualElement SystemMap => WindowRoot("KERNEL_SystemMap");
    public VisualElement Sidebar => WindowRoot("KERNEL_ResearchSidebar");

    static VisualElement WindowRoot(string windowId)
    {
        VisualElement root = null;
        GameObject.Find(windowId).GetComponent<PanelRenderer>().OnWindowRoot(r => root = r);
        return root;
    }

    public IEnumerable<Button> MapBodies => Descendants(SystemMap).OfType<Button>().Where(b => b.ClassListContains("kernel-map__body"));

    /// <summary>Clicks the body of that name on the system map.</summary>
    public void SelectBody(string name) => MapBodies.First(b => b.Q<Label>().text == name).Click();

    /// <summary>The sidebar's row of the area of that name.</summary>
    public VisualElement SidebarArea(string name) => Sidebar.Q("biome-list").Children().First(row => row.Q<Label>("name").text == name);

    /// <summary>The button of an experiment's row in an open area of the sidebar, by its text as printed.</summary>
    public Button SidebarExperiment(string area, string experiment) =>
        SidebarArea(area).Q("experiments").Children().Where(row => RowText(row) == experiment).Select(row => row.Q<Button>("experiment")).First();

    static string RowText(VisualElement row) =>
        row.Q<Label>("name").text + (Shown(row.Q("situation")) ? ", " + row.Q<Label>("situation").text : "");

    static bool Shown(VisualElement element) => element.style.display.value == DisplayStyle.Flex;

    /// <summary>The element's children and theirs, depth first.</summary>
    public static IEnumerable<VisualElement> Descendants(VisualElement element) =>
        element.Children().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    /// <summary>The system map as text: a line per column with its bodies and their sizes, [the selected one],
    /// a column off the page in parentheses; ◂ ▸ where there are more pages.</summary>
    public string PrintMap()
    {
        var map = SystemMap;
        var text = new StringBuilder();
        bool Shown(string hint) => map.Q(hint).ClassListContains("kernel-map__hint--shown");
        text.AppendLine($"{(Shown("hint-left") ? "◂ " : "")}scale {map.Q("content").style.scale.value.value.x.ToString("0.##", CultureInfo.InvariantCulture)}{(Shown("hint-right") ? " ▸" : "")}");
        foreach (var column in map.Q("content").Children().Where(c => c.ClassListContains("kernel-map__column")))
        {
            var bodies = string.Join(", ", Descendants(column).Where(e => e.ClassListContains("kernel-map__body")).Select(body =>
            {
                var name = $"{body.Q<Label>().text} {body.style.width.value.value:0}";
                return body.ClassListContains("kernel-map__body--selected") ? $"[{name}]" : name;
            }));
            text.AppendLine(column.style.display.value == DisplayStyle.None ? $"  ({bodies})" : $"  {bodies}");
        }
        return text.ToString();
    }

    /// <summary>The research sidebar as text: the body, its areas explored and science, a row per area (▾ open,
    /// ▸ closed) with the experiment rows of the open ones (✓ complete), then the field report.</summary>
    public string PrintSidebar()
    {
        var bar = Sidebar;
        var text = new StringBuilder();
        string Text(VisualElement element, string name) => element.Q<Label>(name).text;
        text.AppendLine($"{Text(bar, "body-name")}: {Text(bar, "biomes-explored")} areas explored, {Text(bar, "science-gained")} science");
        foreach (var area in bar.Q("biome-list").Children())
        {
            var experiments = area.Q("experiments");
            text.AppendLine($"  {(Shown(experiments) ? "▾" : "▸")} {Text(area, "name")}".PadRight(40) + Text(area, "tally"));
            foreach (var row in experiments.Children().Where(_ => Shown(experiments)))
            {
                var complete = row.Q("tally").ClassListContains("kernel--complete");
                text.AppendLine($"      {(complete ? "✓" : "·")} {RowText(row)}".PadRight(40) + Text(row, "tally"));
            }
        }
        var title = Shown(bar.Q("report-title")) ? $"{Text(bar, "report-experiment")} ({Text(bar, "report-place")}): " : "";
        text.AppendLine($"  {title}{(Shown(bar.Q("report-text")) ? Text(bar, "report-text") : Text(bar, "report-hint"))}");
        return text.ToString();
    }

    public ToggleExtended VabButton => GameObject.Find("BTN-KERNEL-OAB")?.GetComponent<ToggleExtended>();
    public UIValue_WriteBool_Toggle FlightButton => GameObject.Find("BTN-KERNEL-Flight")?.GetComponent<UIValue_WriteBool_Toggle>();

    /// <summary>The ledger window's root element.</summary>
    public VisualElement LedgerWindow => WindowRoot("KERNEL_LedgerWindow");

    /// <summary>The ledger window's tree as text: ▾/▸ open and closed foldouts with their tallies, ✓ for a
    /// complete row.</summary>
    public string PrintLedger()
    {
        var text = new StringBuilder();
        Print(LedgerWindow.Q<ScrollView>("ledger-tree"), 0);
        return text.ToString();

        void Print(VisualElement element, int depth)
        {
            foreach (var child in element.Children())
            {
                var indent = new string(' ', depth * 2);
                if (child is Foldout foldout)
                {
                    var tally = foldout.Q<UnityEngine.UIElements.Toggle>().Q<Label>(className: "kernel-value")?.text;
                    text.AppendLine($"{indent}{(foldout.value ? "▾" : "▸")} {foldout.text}".PadRight(40) + tally);
                    Print(foldout, depth + 1);
                }
                else if (child.ClassListContains("kernel-row"))
                {
                    var labels = child.Children().OfType<Label>().Select(l => l.text).ToList();
                    var name = string.Join(", ", labels.Take(labels.Count - 1));
                    text.AppendLine($"{indent}{(child.ClassListContains("kernel-row--complete") ? "✓" : "·")} {name}".PadRight(40) + labels[^1]);
                }
            }
        }
    }

    /// <summary>The objects on a path of names from a scene root, made where missing.</summary>
    static GameObject SceneObject(string path)
    {
        Transform parent = null;
        foreach (var name in path.Split('/'))
        {
            var found = parent != null ? parent.Find(name) : GameObject.Find(name)?.transform;
            if (found == null)
            {
                found = new GameObject(name).transform;
                found.SetParent(parent);
            }
            parent = found;
        }
        return parent.gameObject;
    }

    /// <summary>RDCenterUI.prefab as far as the mod uses it, laid out on a screen of the given size: the controller,
    /// the tier backdrops, the node info panel, the tier tabs in a group, the tech tree and its scrollbar. Inactive,
    /// as a loaded prefab is.</summary>
    static GameObject ResearchScreen(float width, float height, int tiers = 3)
    {
        var screen = new GameObject("RDCenterUI", typeof(RectTransform));
        screen.SetActive(false);
        var root = (RectTransform)screen.transform;
        root.anchoredPosition = V(width / 2, height / 2);
        root.sizeDelta = V(width, height);
        screen.AddComponent<RDCenterUIController>();

        var container = NewRect(root, "Container", V(0, 0), V(1, 1), V(0, 0), V(0, 0));
        var backdrops = NewRect(container, "BackgroundContainer", V(0, 0), V(0, 1), V(0, 0), V(tiers * width, 0), 0);
        NewRect(container, "TechNodeInfo", V(1, 0), V(1, 1), V(-460, 80), V(-20, -100));
        var tree = NewRect(container, "TechTree", V(0, 0), V(1, 1), V(0, 0), V(0, 0));
        var tabs = NewRect(NewRect(tree, "TierScroll", V(0, 1), V(1, 1), V(20, -90), V(-480, -10)), "TierSelectionContainer", V(0, 0), V(1, 1), V(0, 0), V(0, 0));
        var group = tabs.gameObject.AddComponent<ToggleGroup>();
        var viewport = NewRect(tree, "TreeContainer", V(0, 0), V(1, 1), V(20, 80), V(-480, -100));
        var content = NewRect(viewport, "TreeContent", V(0, 0), V(0, 1), V(0, 0), V(tiers * 1200, 0), 0);
        var scrollbar = NewRect(tree, "ELE-Scrollbar-Horizontal", V(0, 0), V(1, 0), V(20, 30), V(-480, 54)).gameObject.AddComponent<Scrollbar>();
        scrollbar.size = viewport.rect.width / content.rect.width;
        scrollbar.handleRect = NewRect(NewRect(scrollbar.transform, "Sliding Area", V(0, 0), V(1, 1), V(10, 0), V(-10, 0)), "Handle", V(0, 0), V(scrollbar.size, 1), V(0, 0), V(0, 0));
        for (var tier = 1; tier <= tiers; tier++)
        {
            NewRect(backdrops, $"Backdrop-{tier}", V(0, 0), V(0, 1), V((tier - 1) * width, 0), V(tier * width, 0), 0);
            var tab = NewRect(tabs, $"TierSelection-{tier}", V(0, 0), V(0, 1), V((tier - 1) * 160, 0), V(tier * 160 - 10, 0));
            var toggle = tab.gameObject.AddComponent<ToggleExtended>();
            toggle.group = group;
            toggle.SetIsOnWithoutNotify(tier == 1);
            NewRect(tab, "Text", V(0, 0), V(1, 1), V(0, 0), V(0, 0)).gameObject.AddComponent<TMPro.TextMeshProUGUI>().text = $"Tier {tier}";
        }
        return screen;
    }

    static Vector2 V(float x, float y) => new(x, y);

    /// <summary>A RectTransform between its anchors, its edges this far from them.</summary>
    static RectTransform NewRect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, float pivotX = 0.5f)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = V(pivotX, 0.5f);
        rect.sizeDelta = offsetMax - offsetMin;
        rect.anchoredPosition = offsetMin + V(rect.sizeDelta.x * pivotX, rect.sizeDelta.y / 2);
        return rect;
    }

    /// <summary>The game's scaled body prefabs, as far as the mod reads them: the surface map on the body's
    /// material, a star's light and the rings' textures. Inactive, as loaded prefabs are.</summary>
    static void AddScaledPrefabs(AssetProvider assets, Dictionary<string, ScaledBody> bodies)
    {
        foreach (var (name, body) in bodies)
        {
            var prefab = new GameObject($"Celestial.{name}.Scaled");
            prefab.SetActive(false);
            if (body.Surface != null)
            {
                var material = new Material();
                material.SetTexture("_MainTex", TextureOf(body.Surface));
                prefab.AddComponent<Renderer>().sharedMaterials = [material];
            }
            if (body.Light != null)
                prefab.AddComponent<CelestialBodyLighting>().Data = new CelestialBodyLighting.LightingData { color = Hex(body.Light) };
            foreach (var ring in body.Rings ?? [])
            {
                var component = prefab.AddComponent<CelestialBodyRing>();
                component.innerRadius = ring.innerRadius;
                component.ringTexture = TextureOf([ring.Profile]);
            }
            assets.Register($"Celestial.{name}.Scaled.prefab", prefab);
        }
    }

    /// <summary>A texture from rows of hex colours (RRGGBB, or RRGGBBAA), the top row first.</summary>
    static Texture2D TextureOf(List<string> rows)
    {
        var pixels = rows.AsEnumerable().Reverse().SelectMany(row => row.Split(' ')).Select(Hex).ToArray();
        var texture = new Texture2D(pixels.Length / rows.Count, rows.Count);
        texture.SetPixels32(pixels);
        return texture;
    }

    static Color32 Hex(string hex)
    {
        var value = Convert.ToUInt32(hex.PadRight(8, 'F'), 16);
        return new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    static GameInstance NewGame(out AssetProvider assets, out GameModeManager modes)
    {
        var data = IOProvider.FromJson<DataSet>(File.ReadAllText(Path.Combine(DataFolder, "game.json")));
        var game = new GameInstance();
        game.CelestialBodies.Bodies = data.Bodies.ToDictionary(b => b.bodyName, b => new CelestialBodyCore { data = b });
        game.ScienceManager.ScienceRegionsDataProvider._cbToScienceRegions = data.Regions;
        game.ScienceManager.ScienceExperimentsDataStore.Experiments = data.Experiments.ToDictionary(e => e.ExperimentID);
        game.ScienceManager.UnlockedTechNodes = data.UnlockedTechNodes;
        foreach (var part in data.Parts)
        {
            game.ScienceManager.TechNodeDataStore.PartIDLookup[part.partName] = part.techNode;
            var experiments = new Data_ScienceExperiment { Experiments = part.experiments.Select(id => new ExperimentConfiguration { ExperimentDefinitionID = id }).ToArray() };
            game.Parts.Parts.Add(new PartCore { data = new PartData { partName = part.partName, serializedPartModules =
                [new SerializedPartModule { ModuleData = [new SerializedModuleData { DataObject = experiments }] }] } });
        }
        game.SessionManager.ActiveGalaxyDefinitionKey = data.GalaxyDefinitionKey;
        game.SessionManager.SubmittedReports = data.Reports;
        game.SessionManager.DifficultyOptions = data.DifficultyOptions;
        foreach (var body in data.SOIReached) game.TravelLogManager._firsts.SOIReached[body] = 0;
        foreach (var discoverable in data.DiscoverablesReached) game.TravelLogManager._firsts.DiscoverableReached[discoverable] = 0;

        modes = new GameModeManager { Features = data.GameModeFeatures };
        assets = new AssetProvider();
        assets.Register(data.GalaxyDefinitionKey, new TextAsset(File.ReadAllText(Path.Combine(DataFolder, "galaxy.json"))));
        AddScaledPrefabs(assets, data.ScaledBodies);
        return game;
    }

    sealed class DataSet
    {
        public string GalaxyDefinitionKey;
        public List<CelestialBodyData> Bodies;
        public Dictionary<string, CelestialBodyScienceRegionsData> Regions;
        public List<ExperimentDefinition> Experiments;
        public List<PartEntry> Parts;
        public HashSet<string> UnlockedTechNodes, GameModeFeatures;
        public Dictionary<string, object> DifficultyOptions;
        public List<string> SOIReached, DiscoverablesReached;
        public List<CompletedResearchReport> Reports;
        public Dictionary<string, ScaledBody> ScaledBodies;
    }

    sealed class ScaledBody
    {
        public string Light;
        public List<string> Surface;
        public List<RingTexture> Rings;
    }

    sealed class RingTexture
    {
        public float innerRadius;
        public string Profile;
    }

    sealed class PartEntry
    {
        public string partName, techNode;
        public List<string> experiments;
    }
}
