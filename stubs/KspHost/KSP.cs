// Stand-in for KSP2's game services that the KERNEL mod reads: GameManager and the game instance, the message
// centre, deferred asset loading, the session (reports, difficulty), science regions, experiments, tech nodes,
// parts, celestial bodies, the travel log and the galaxy definition. Each holds its data as plain values that
// the host fills from a data set; the rules the mod asks of them (location validity, report keys) work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KspHost;
using Newtonsoft.Json;
using ReduxLib.GameInterfaces;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace KSP.Game
{
    public enum GameState { MainMenu, KerbalSpaceCenter, VehicleAssemblyBuilder, Launchpad, Runway, FlightView, Map3DView, ResearchAndDevelopment }

    public class GameManager
    {
        public static GameManager Instance { get; set; }
        public GameInstance Game { get; set; }
        public AssetProvider Assets { get; set; }
        public GameModeManager GameModeManager { get; set; } = new();
    }

    public class GameInstance
    {
        public KSP.Messages.MessageCenter Messages { get; set; } = new();
        public UIManager UI { get; set; } = new();
        public Science.ScienceManager ScienceManager { get; set; } = new();
        public TravelLogManager TravelLogManager { get; set; } = new();
        public CelestialBodyProvider CelestialBodies { get; set; } = new();
        public SessionManager SessionManager { get; set; } = new();
        public CheatSystem CheatSystem { get; set; } = new();
        public PartProvider Parts { get; set; } = new();
        public InputManager InputManager { get; set; } = new();
        public KSP.Input.GameInput Input { get; set; } = new();
        public bool ShutdownInProgress { get; set; }
    }

    public class KerbalMonoBehaviour : MonoBehaviour
    {
        public GameInstance Game => GameManager.Instance?.Game;
        public KSP.Messages.MessageCenter Messages => Game?.Messages;
        public AssetProvider Assets => GameManager.Instance?.Assets;
    }

    /// <summary>Assets by address: those the host registered, else files under Folder (.uxml with the templates it
    /// names beside it, .png, .json, .txt). A load completes on the next frame, as Addressables do.</summary>
    public class AssetProvider
    {
        readonly Dictionary<string, Object> _assets = new();

        public string Folder { get; set; } = AppContext.BaseDirectory;

        public void Register(string key, Object asset) => _assets[key] = asset;

        public bool Has(string key) => key != null && (_assets.ContainsKey(key) || File.Exists(Path.Combine(Folder, key)));

        public void Load<T>(string key, Action<T> onLoaded, bool releaseAfterCallback)
        {
            Engine.Later(() => onLoaded(Find(key) is T asset ? asset : default));
        }

        public void ReleaseAsset(Object asset) { }

        internal Object Find(string key)
        {
            if (_assets.TryGetValue(key, out var asset)) return asset;
            var path = Path.Combine(Folder, key);
            if (!File.Exists(path)) return null;
            switch (Path.GetExtension(path))
            {
                case ".uxml":
                    return VisualTreeAsset.FromUxml(Path.GetFileNameWithoutExtension(path), File.ReadAllText(path),
                        src => (VisualTreeAsset)Find(Path.Combine(Path.GetDirectoryName(key), src)));
                case ".png":
                    var header = File.ReadAllBytes(path);
                    // Only the image size is read here: the PNG header stores width and height as
                    // big-endian four-byte integers at bytes 16 and 20, so a 64 by 32 file becomes
                    // a 64 by 32 Texture2D. No pixels are decoded, so the texture holds no image
                    // data, unlike a texture Unity loads from a real PNG.
                    int Int(int at) => header[at] << 24 | header[at + 1] << 16 | header[at + 2] << 8 | header[at + 3];
                    return new Texture2D(Int(16), Int(20)) { name = key };
                default:
                    return new TextAsset(File.ReadAllText(path)) { name = key };
            }
        }
    }

    public class UIManager
    {
        /// <summary>The loading curtain.</summary>
        public bool CurtainVisible { get; set; }
        public string LoadingBarText { get; private set; }

        public bool GetCurtainVisibility() => CurtainVisible;
        public void SetLoadingBarText(string text) => LoadingBarText = text;
    }

    public class SessionManager
    {
        public string ActiveGalaxyDefinitionKey { get; set; }
        public List<Science.CompletedResearchReport> SubmittedReports { get; set; } = new();
        public Dictionary<string, object> DifficultyOptions { get; set; } = new();

        public bool TryGetMyAgencySubmittedResearchReports(out List<Science.CompletedResearchReport> reports)
        {
            reports = SubmittedReports;
            return reports != null;
        }

        public bool TryGetDifficultyOptionState<T>(string option, out T value)
        {
            var found = DifficultyOptions.TryGetValue(option, out var state);
            value = found ? (T)Convert.ChangeType(state, typeof(T)) : default;
            return found;
        }
    }

    public class GameModeManager
    {
        public HashSet<string> Features { get; set; } = new();
        public bool IsGameModeFeatureEnabled(string feature) => Features.Contains(feature);
    }

    public class CheatSystem
    {
        public bool UnlockAllParts { get; set; }
        public bool GetUnlockAllParts() => UnlockAllParts;
    }

    public class TravelFirsts
    {
        public Dictionary<string, double> SOIReached = new();
        public Dictionary<string, double> DiscoverableReached = new();
    }

    public class TravelLogManager
    {
        public TravelFirsts _firsts = new();
    }

    public class CelestialBodyProvider
    {
        public Dictionary<string, KSP.Sim.Definitions.CelestialBodyCore> Bodies { get; set; } = new();

        public KSP.Sim.Definitions.CelestialBodyCore Get(string bodyName) => Bodies.TryGetValue(bodyName, out var body) ? body : null;
        public Dictionary<string, KSP.Sim.Definitions.CelestialBodyCore> GetAllBodiesData() => Bodies;
        public bool GetStarStatus(string bodyName) => Get(bodyName)?.data?.isStar ?? false;
    }

    public class PartProvider
    {
        public List<KSP.Sim.Definitions.PartCore> Parts { get; set; } = new();
        public IEnumerable<KSP.Sim.Definitions.PartCore> AllParts() => Parts;
    }

    /// <summary>No input definitions are loaded in the stand-in.</summary>
    public class InputManager
    {
        public bool TryGetInputDefinition<T>(ref T definition) => false;
    }
}

namespace KSP.Messages
{
    public abstract class MessageCenterMessage { }

    public class GameStateChangedMessage : MessageCenterMessage
    {
        public KSP.Game.GameState PreviousState { get; set; }
        public KSP.Game.GameState CurrentState { get; set; }
    }

    public class GameLoadFinishedMessage : MessageCenterMessage
    {
        public bool IsSuccess { get; set; }
    }

    public class ResearchReportScoredMessage : MessageCenterMessage { }
    public class TechTierUnlockedMessage : MessageCenterMessage { }
    public class DifficultyOptionStatesChangedMessage : MessageCenterMessage { }

    public struct SubscriptionHandle
    {
        internal int Id;
    }

    /// <summary>Delivers each published message, at once, to the subscribers of its type.</summary>
    public class MessageCenter
    {
        readonly List<(int Id, Type Type, Action<MessageCenterMessage> Callback)> _subscribers = new();
        int _lastId;

        public void PersistentSubscribe<T>(Action<MessageCenterMessage> callback) where T : MessageCenterMessage => Subscribe<T>(callback);

        public SubscriptionHandle Subscribe<T>(Action<MessageCenterMessage> callback) where T : MessageCenterMessage
        {
            _subscribers.Add((++_lastId, typeof(T), callback));
            return new SubscriptionHandle { Id = _lastId };
        }

        public void Unsubscribe(ref SubscriptionHandle handle)
        {
            var id = handle.Id;
            _subscribers.RemoveAll(s => s.Id == id);
            handle = default;
        }

        public void Publish(MessageCenterMessage message)
        {
            foreach (var subscriber in _subscribers.Where(s => s.Type == message.GetType()).ToList())
                subscriber.Callback(message);
        }
    }
}

namespace KSP.Game.Science
{
    public enum ScienceSitutation { OrbitingHigh, OrbitingLow, Atmosphere, Ocean, Surface }
    public enum ScienceExperimentType { Data, Sample, Both }
    public enum ScienceReportType { Data, Sample }

    public class ScienceManager
    {
        public ScienceRegionsDataProvider ScienceRegionsDataProvider { get; set; } = new();
        public ScienceExperimentsDataStore ScienceExperimentsDataStore { get; set; } = new();
        public TechNodeDataStore TechNodeDataStore { get; set; } = new();
        public HashSet<string> UnlockedTechNodes { get; set; } = new();

        public bool IsNodeUnlocked(string techNodeId) => UnlockedTechNodes.Contains(techNodeId);
    }

    public class TechNodeDataStore
    {
        public Dictionary<string, string> PartIDLookup { get; set; } = new();
    }

    public class CBSituationData
    {
        public float CelestialBodyScalar, HighOrbitScalar, LowOrbitScalar, AtmosphereScalar, SplashedScalar, LandedScalar;
    }

    public class ScienceRegionDefinition
    {
        public string Id;
        public float AtmosphereScalar, SplashedScalar, LandedScalar;
        /// <summary>A discoverable: a landmark region found by going there.</summary>
        public bool IsDiscoverable;
    }

    public class CelestialBodyScienceRegionsData
    {
        public ScienceRegionDefinition[] Regions;
        public CBSituationData SituationData;
    }

    public class ScienceRegionsDataProvider
    {
        public Dictionary<string, CelestialBodyScienceRegionsData> _cbToScienceRegions = new();

        public bool IsRegionADiscoverable(string bodyName, string regionId) =>
            _cbToScienceRegions.TryGetValue(bodyName, out var body)
            && body.Regions?.Any(region => region.Id == regionId && region.IsDiscoverable) == true;
    }

    public static class ScienceRegionsHelper
    {
        public static string GetRegionDisplayName(string regionId) =>
            ILocalizer.Instance?.GetTranslation(regionId) is { Length: > 0 } name ? name : regionId;
    }

    public class FlavorDescription
    {
        public string ResearchLocationID;
        public string LocalizationTag;
    }

    public class ExperimentDefinition
    {
        public string ExperimentID;
        public string DisplayName;
        public ScienceExperimentType ExperimentType;
        public float DataValue, SampleValue;
        public List<FlavorDescription> DataFlavorDescriptions = new(), SampleFlavorDescriptions = new();
        /// <summary>The situations the experiment runs in, each saying whether it needs a region there.</summary>
        public Dictionary<ScienceSitutation, bool> Situations = new();

        public bool IsLocationValid(ResearchLocation location, out bool regionRequired) =>
            Situations.TryGetValue(location.ScienceSituation, out regionRequired) && regionRequired == location.RequiresRegion;
    }

    public class ScienceExperimentsDataStore
    {
        public Dictionary<string, ExperimentDefinition> Experiments { get; set; } = new();

        public IEnumerable<string> GetAllExperimentIDs() => Experiments.Keys.ToList();
        public ExperimentDefinition GetExperimentDefinition(string experimentId) => Experiments.TryGetValue(experimentId, out var d) ? d : null;
    }

    public class ResearchLocation
    {
        public ResearchLocation(bool requiresRegion, string bodyName, ScienceSitutation scienceSituation, string scienceRegion)
        {
            RequiresRegion = requiresRegion;
            BodyName = bodyName;
            ScienceSituation = scienceSituation;
            ScienceRegion = scienceRegion;
        }

        public bool RequiresRegion { get; }
        public string BodyName { get; }
        public ScienceSitutation ScienceSituation { get; }
        public string ScienceRegion { get; }

        /// <summary>"Body_Situation", with "_Region" where a region is required.</summary>
        public string ResearchLocationId => RequiresRegion ? $"{BodyName}_{ScienceSituation}_{ScienceRegion}" : $"{BodyName}_{ScienceSituation}";
    }

    public class CompletedResearchReport
    {
        public string ResearchReportKey { get; set; }
        public float FinalScienceValue { get; set; }
    }

    public class RDCenterUIController : KerbalMonoBehaviour
    {
        public float _techTreeInputTravelSpeed = 1f;
        public float _scrollToTierTime = 0.25f;
    }
}

namespace KSP.Sim
{
    public class SerializedOrbitProperties
    {
        public string referenceBodyGuid;
        public double semiMajorAxis;
    }

    public class SerializedCelestialBody
    {
        public string GUID;
        public string referenceBodyGuid;
        public SerializedOrbitProperties OrbitProperties;
    }

    public class SerializedGalaxyDefinition
    {
        public List<SerializedCelestialBody> CelestialBodies;
    }
}

namespace KSP.Sim.Definitions
{
    public class CelestialBodyRingData
    {
        public double innerRadius, outerRadius;
    }

    public class CelestialBodyData
    {
        public string bodyName, bodyDisplayName;
        public double radius;
        public List<CelestialBodyRingData> ringGroupData;
        public bool hasAtmosphere, hasOcean, hasSolidSurface, isStar;
    }

    public class CelestialBodyCore
    {
        public CelestialBodyData data;
    }

    public class SerializedModuleData
    {
        public object DataObject;
    }

    public class SerializedPartModule
    {
        public List<SerializedModuleData> ModuleData;
    }

    public class PartData
    {
        public string partName;
        public List<SerializedPartModule> serializedPartModules;
    }

    public class PartCore
    {
        public PartData data;
    }
}

namespace KSP.Modules
{
    public class ExperimentConfiguration
    {
        public string ExperimentDefinitionID;
    }

    public class Data_ScienceExperiment
    {
        public ExperimentConfiguration[] Experiments;
    }
}

namespace KSP.IO
{
    public static class IOProvider
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace KSP.Rendering
{
    public class CelestialBodyLighting : MonoBehaviour
    {
        public class LightingData
        {
            public Color color;
        }

        public LightingData Data;
    }

    public class CelestialBodyRing : MonoBehaviour
    {
        public float innerRadius;
        public Texture ringTexture;
    }
}

namespace KSP.Input
{
    public class RDInputDefinition
    {
        public void BindAction<T>(string actionName, Action<T> callback) { }
        public void UnbindAction<T>(string actionName, Action<T> callback) { }
    }

    public class GameInput
    {
        public class RDActions
        {
            public UnityEngine.InputSystem.InputAction ScrollTechTree { get; } = new() { name = "ScrollTechTree" };
        }

        public RDActions RD { get; } = new();
    }
}

namespace KSP.Api.CoreTypes
{
    public class Property<T>
    {
        T _value;

        public Property(T value) => _value = value;

        public event Action<T> OnChangedValue;

        public T GetValue() => _value;

        public void SetValue(T value)
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            OnChangedValue?.Invoke(value);
        }
    }
}

namespace KSP.UI.Binding.Core
{
    public class UIDataContextBindBase : MonoBehaviour
    {
        public void BindContext(object context) { }
    }
}

namespace KSP.UI.Binding
{
    /// <summary>Writes a toggle's state into the bound property.</summary>
    public class UIValue_WriteBool_Toggle : MonoBehaviour
    {
        KSP.Api.CoreTypes.Property<bool> _property;

        public string ValueKey { get; set; }

        public void BindValue(KSP.Api.CoreTypes.Property<bool> property) => _property = property;

        public void SetValue(bool value) => _property?.SetValue(value);

        /// <summary>Stand-in for a player's click on the toggle.</summary>
        public void Click() => SetValue(!(_property?.GetValue() ?? false));
    }

    public class UIAction_Void_Toggle : MonoBehaviour { }
}

namespace KSP.UI
{
    public class IndicatorTag : MonoBehaviour { }

    public class BasicTextTooltipData : MonoBehaviour
    {
        public string TooltipTitleKey { get; set; }
    }
}

namespace KSP.OAB
{
    public class ObjectAssemblyBuilderTooltipDisplay : MonoBehaviour
    {
        public string TooltipText { get; private set; }
        public void SetTooltipText(string text) => TooltipText = text;
    }
}

/// <summary>The game's enum texts: the translation of "EnumType/Value", else the value's name.</summary>
public static class EnumExtensions
{
    public static string GetTranslatedDescription(this Enum value) =>
        ILocalizer.Instance?.GetTranslation($"{value.GetType().Name}/{value}") is { Length: > 0 } text ? text : value.ToString();
}
