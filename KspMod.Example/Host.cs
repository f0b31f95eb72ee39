using System.Text;
using KERNEL;
using KSP.Game;
using KSP.Game.Science;
using KSP.IO;
using KSP.Messages;
using KSP.Modules;
using KSP.OAB;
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
/// does, and builds the VAB and flight toolbars the mod adds its buttons to.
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

    public ToggleExtended VabButton => GameObject.Find("BTN-KERNEL-OAB")?.GetComponent<ToggleExtended>();
    public UIValue_WriteBool_Toggle FlightButton => GameObject.Find("BTN-KERNEL-Flight")?.GetComponent<UIValue_WriteBool_Toggle>();

    /// <summary>The ledger window's root element.</summary>
    public VisualElement LedgerWindow
    {
        get
        {
            VisualElement root = null;
            Plugin.LedgerWindow.GetComponent<PanelRenderer>().OnWindowRoot(r => root = r);
            return root;
        }
    }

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
    }

    sealed class PartEntry
    {
        public string partName, techNode;
        public List<string> experiments;
    }
}
