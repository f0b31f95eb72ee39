/*
 * Turns the running game's science data into a tree of bodies, each holding areas, each holding
 * one location per experiment and situation, with the science possible and already earned there.
 * Rebuild first gathers shared inputs into a BuildContext: submitted reports keyed for lookup, the
 * difficulty multiplier and the travel log. It also works out which experiments the player's parts
 * carry. Then it walks every body through BuildLocations, BuildLocation and BuildReport, groups
 * the results with GroupIntoAreas, and finally links bodies to parents in NestBodies. Bodies and
 * Roots are reused across rebuilds and cleared at the start, so a failed rebuild leaves both
 * empty.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ReduxLib.Logging;
using KSP.Game;
using KSP.Game.Science;
using KSP.Sim;
using KSP.Sim.Definitions;

namespace KERNEL.Ledger;

/// <summary>
/// Builds the subject tree for the ledger's views: every research
/// subject in the game, grouped by planet and situation, with what has been
/// earned against each.
/// </summary>
public class ScienceLedger
{
    /// <summary>
    /// Receives the errors and warnings Rebuild raises; nothing here throws on missing data.
    /// </summary>
    private readonly ILogger _logger;

    // Every body, nested per the galaxy definition. Every body is in the
    // list, including ones with no science: the renderer decides what's
    // worth showing.
    public List<BodyEntry> Bodies { get; } = new();
    /// <summary>
    /// Filled only by NestBodies: bodies whose ParentName matches no body in Bodies, sorted by
    /// CompareBodies. Nested bodies are reached through their parents' Children.
    /// </summary>
    public List<BodyEntry> Roots { get; } = new();

    /// <summary>
    /// Dropped from the definition list before any location is built, so no entry in the ledger
    /// ever uses this experiment.
    /// </summary>
    private const string OldCrewReportExperimentId = "CrewReport";

    // Always counted as unlocked.
    private const string SurfaceSurveyExperimentId = "SurfaceSurvey";

    // Regions never listed.
    private static readonly HashSet<string> HiddenRegionIds = new() { "KerbinGlacier" };

    // Order of the whole-body areas.
    private static readonly ScienceSitutation[] WholeBodyAreaOrder =
    {
        ScienceSitutation.OrbitingHigh,
        ScienceSitutation.OrbitingLow,
        ScienceSitutation.Atmosphere,
        ScienceSitutation.Ocean,
        ScienceSitutation.Surface
    };

    public ScienceLedger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Shared state for one rebuild.
    /// </summary>
    private class BuildContext
    {
        public ScienceRegionsDataProvider RegionsProvider;
        public TravelFirsts Firsts;
        /// <summary>
        /// Keyed by the same string BuildReport composes, so a lookup finds the submitted report
        /// for an experiment, report type and location.
        /// </summary>
        public Dictionary<string, CompletedResearchReport> Reports;
        /// <summary>
        /// Applied to both possible and earned values, so the two stay on the same scale.
        /// </summary>
        public float ScienceMultiplier;
    }

    /// <summary>
    /// Rebuilds the whole tree from the running game. Returns false when the
    /// game's science data isn't available or isn't shaped as the ledger
    /// expects, and logs which it was.
    /// </summary>
    public bool Rebuild(GameInstance game, GalaxyOrbits orbits)
    {
        // Cleared before any check, so a false return leaves empty lists rather than the previous
        // tree. The earlier BodyEntry objects are dropped, taking their Children with them.
        Bodies.Clear();
        Roots.Clear();

        ScienceRegionsDataProvider regionsProvider = game.ScienceManager?.ScienceRegionsDataProvider;
        ScienceExperimentsDataStore experiments = game.ScienceManager?.ScienceExperimentsDataStore;
        if (regionsProvider == null || experiments == null)
        {
            _logger.LogError("Science data isn't available");
            return false;
        }

        // Read straight from the provider's field; a null here means the data isn't in the shape
        // this code expects.
        Dictionary<string, CelestialBodyScienceRegionsData> regionsByBody = regionsProvider._cbToScienceRegions;
        if (regionsByBody == null)
        {
            // Fail loudly rather than reporting a game with no science.
            _logger.LogError("Couldn't read the science regions; the game's science data has changed");
            return false;
        }

        // May be null. Then every body is undiscovered, and every discoverable region counts as
        // not reached, since the lookup in BuildLocation falls back to false.
        TravelFirsts firsts = game.TravelLogManager?._firsts;
        if (firsts == null)
            _logger.LogWarning("Couldn't read the travel log; discovery state will be incomplete");

        BuildContext context = new()
        {
            RegionsProvider = regionsProvider,
            Firsts = firsts,
            Reports = GetSubmittedReports(game),
            ScienceMultiplier = GetScienceMultiplier(game),
        };

        // Computed once per rebuild and stamped onto every location of an experiment in the loop
        // below.
        HashSet<string> unlockedExperimentIds = GetUnlockedExperimentIds(game);

        // Definitions that look up as null are skipped, so an id with no definition produces no
        // locations.
        List<ExperimentDefinition> definitions = experiments.GetAllExperimentIDs()
            .Where(id => id != OldCrewReportExperimentId)
            .Select(experiments.GetExperimentDefinition)
            .Where(definition => definition != null)
            .ToList();

        // Only a warning: the loop below walks the game's own bodies, so these region sets are
        // never read.
        foreach (string name in regionsByBody.Keys.Where(name => game.CelestialBodies.Get(name)?.data == null))
            _logger.LogWarning($"Science regions exist for unknown body '{name}'");

        foreach (var entry in game.CelestialBodies.GetAllBodiesData())
        {
            CelestialBodyData body = entry.Value?.data;
            if (body == null)
                continue;

            // Drives both sort order (stars first) and the mapping experiments, which are never
            // valid on a star.
            bool isStar = game.CelestialBodies.GetStarStatus(entry.Key);

            // Axis and parent from the galaxy definition.
            orbits.TryGet(entry.Key, out GalaxyOrbits.Orbit orbit);

            // An empty ParentName matches no body in NestBodies, so the body lands in Roots. A
            // null ring list yields an empty Rings list.
            BodyEntry row = new()
            {
                BodyName = entry.Key,
                DisplayName = Localization.Translate(body.bodyDisplayName, entry.Key),
                IsStar = isStar,
                IsDiscovered = firsts != null && firsts.SOIReached.ContainsKey(entry.Key),
                ParentName = orbit.Parent ?? string.Empty,
                SemiMajorAxis = orbit.SemiMajorAxis,
                Radius = body.radius,
                Rings = (body.ringGroupData ?? new List<CelestialBodyRingData>())
                    .Select(ring => (ring.innerRadius, ring.outerRadius)).ToList()
            };

            // Bodies with no science regions entry are still listed, with HasScience left false
            // and no areas built.
            if (regionsByBody.TryGetValue(entry.Key, out CelestialBodyScienceRegionsData scienceData))
            {
                List<LocationEntry> bodyLocations = new();
                foreach (ExperimentDefinition experiment in definitions)
                {
                    // BuildLocation doesn't set IsUnlocked; it is set here, the same for every
                    // location of this experiment.
                    bool unlocked = unlockedExperimentIds.Contains(experiment.ExperimentID);
                    foreach (LocationEntry location in BuildLocations(context, body, isStar, scienceData, experiment))
                    {
                        location.IsUnlocked = unlocked;
                        bodyLocations.Add(location);
                    }
                }

                row.Areas = GroupIntoAreas(scienceData, bodyLocations);
                row.HasScience = true;
            }

            Bodies.Add(row);
        }

        // Runs after every body is added, so a parent later in the list than its child is still
        // found.
        NestBodies();
        return true;
    }

    // One entry per area the data mentions, in the order the data gives:
    // the whole-body pseudo-regions first, then the body's own regions.
    // Areas without any location are left out.
    private static List<AreaEntry> GroupIntoAreas(CelestialBodyScienceRegionsData scienceData, List<LocationEntry> locations)
    {
        List<AreaEntry> areas = new();

        // Whole-body areas come in WholeBodyAreaOrder, not in the enum's own order, and before any
        // named region.
        foreach (ScienceSitutation situation in WholeBodyAreaOrder)
        {
            AreaEntry area = new()
            {
                Id = situation.ToString(),
                DisplayName = situation.GetTranslatedDescription(),
                IsOrbit = situation is ScienceSitutation.OrbitingHigh or ScienceSitutation.OrbitingLow,
                IsWholeBody = true
            };
            // Only locations without a region land here, matched by situation alone.
            area.Locations.AddRange(locations.Where(l => !l.Location.RequiresRegion && l.Location.ScienceSituation == situation));

            if (area.Locations.Count > 0)
                areas.Add(area);
        }

        // A body with null Regions gets whole-body areas only.
        ScienceRegionDefinition[] regions = scienceData.Regions ?? Array.Empty<ScienceRegionDefinition>();
        foreach (ScienceRegionDefinition region in regions)
        {
            AreaEntry area = new()
            {
                Id = region.Id,
                DisplayName = ScienceRegionsHelper.GetRegionDisplayName(region.Id)
            };
            // Matched by region id across every situation, so one region area can hold, say,
            // atmosphere and surface locations for several experiments.
            area.Locations.AddRange(locations.Where(l => l.Location.RequiresRegion && l.Location.ScienceRegion == region.Id));

            if (area.Locations.Count > 0)
                areas.Add(area);
        }

        return areas;
    }
    private void NestBodies()
    {
        // BodyName must be unique across Bodies, as ToDictionary throws on a duplicate key.
        Dictionary<string, BodyEntry> byName = Bodies.ToDictionary(b => b.BodyName);

        foreach (BodyEntry body in Bodies)
        {
            // A ParentName that names no body, including the empty string, makes the body a root.
            if (byName.TryGetValue(body.ParentName, out BodyEntry parent))
                parent.Children.Add(body);
            else
                Roots.Add(body);
        }

        // Each level is sorted on its own; the children of every body are sorted after all links
        // exist.
        Roots.Sort(CompareBodies);
        foreach (BodyEntry body in Bodies)
            body.Children.Sort(CompareBodies);
    }

    // Stars before planets, then by how far from the system's centre the body
    // orbits.
    private static int CompareBodies(BodyEntry a, BodyEntry b)
    {
        // A star sorts before a planet whatever their axes. Otherwise, with axes 12,000,000 and
        // 47,000,000, the first returns -1 and comes first.
        if (a.IsStar != b.IsStar)
            return a.IsStar ? -1 : 1;

        return a.SemiMajorAxis.CompareTo(b.SemiMajorAxis);
    }

    private List<LocationEntry> BuildLocations(BuildContext context, CelestialBodyData body,
        bool isStar, CelestialBodyScienceRegionsData scienceData, ExperimentDefinition experiment)
    {
        List<LocationEntry> entries = new();
        ScienceRegionDefinition[] regions = scienceData.Regions ?? Array.Empty<ScienceRegionDefinition>();

        // Every enum value is tried; SituationExists skips those the body can't have.
        foreach (ScienceSitutation situation in (ScienceSitutation[])Enum.GetValues(typeof(ScienceSitutation)))
        {
            if (!SituationExists(body, situation))
                continue;

            // The whole-body location stands alone unless the experiment asks
            // for regions; then each valid region gets its own entry.
            ResearchLocation whole = new(false, body.bodyName, situation, "");
            // Gives whether the bare body location is valid, and whether the experiment wants
            // regions there.
            bool wholeValid = IsLocationValid(experiment, whole, isStar, out bool regionRequired);
            if (!wholeValid)
            {
                // Even when the bare location is invalid, the situation is kept if some region
                // would be valid. regionRequired is overwritten with that answer and regional
                // entries follow.
                regionRequired = regions.Any(region =>
                    IsLocationValid(experiment, new(true, body.bodyName, situation, region.Id), isStar, out bool _));
                if (!regionRequired)
                    continue;
            }

            // A single whole-body entry. It skips the hidden-region and negative-scalar checks
            // that regional entries face.
            if (!regionRequired)
            {
                entries.Add(BuildLocation(context, scienceData, experiment, whole));
                continue;
            }

            foreach (ScienceRegionDefinition region in regions)
            {
                ResearchLocation regional = new(true, body.bodyName, situation, region.Id);
                // A regional entry needs all three: valid for the experiment, not hidden or a
                // discoverable region in low orbit, and a scalar of zero or more. A scalar of -1
                // leaves the region out.
                if (IsLocationValid(experiment, regional, isStar, out bool _)
                    && !IsUnreachable(context, regional)
                    && GetLocationScalar(scienceData, regional) >= 0f)
                    entries.Add(BuildLocation(context, scienceData, experiment, regional));
            }
        }

        return entries;
    }

    private LocationEntry BuildLocation(BuildContext context,
        CelestialBodyScienceRegionsData scienceData, ExperimentDefinition experiment, ResearchLocation location)
    {
        // Starts discovered; only a regional location can turn out undiscovered.
        LocationEntry entry = new()
        {
            Experiment = experiment,
            Location = location,
            IsDiscovered = true
        };

        if (location.RequiresRegion)
        {
            entry.IsDiscoverable = context.RegionsProvider.IsRegionADiscoverable(location.BodyName, location.ScienceRegion);
            // Non-discoverable regions always count as discovered. Discoverable ones need a
            // travel-log entry keyed body name, underscore, region id.
            entry.IsDiscovered = !entry.IsDiscoverable
                || (context.Firsts?.DiscoverableReached.ContainsKey($"{location.BodyName}_{location.ScienceRegion}") ?? false);
        }

        // With body scalar 2, landed scalar 1.5, region landed scalar 1.2 and multiplier 1, scalar
        // is 3.6; a DataValue of 5 then gives 18 possible.
        float scalar = GetLocationScalar(scienceData, location) * context.ScienceMultiplier;

        // Experiments of type Both get a Data and a Sample report; the other types fill only the
        // matching one.
        if (experiment.ExperimentType is ScienceExperimentType.Data or ScienceExperimentType.Both)
            entry.Data = BuildReport(context, experiment, location, ScienceReportType.Data, experiment.DataValue * scalar);

        if (experiment.ExperimentType is ScienceExperimentType.Sample or ScienceExperimentType.Both)
            entry.Sample = BuildReport(context, experiment, location, ScienceReportType.Sample, experiment.SampleValue * scalar);

        return entry;
    }

    private static ReportEntry BuildReport(BuildContext context, ExperimentDefinition experiment,
        ResearchLocation location, ScienceReportType type, float possible)
    {
        // Possible already includes the location scalar and multiplier from BuildLocation.
        ReportEntry report = new() { Possible = possible };
        // Same shape as the key submitted reports are stored under.
        string key = $"{experiment.ExperimentID}_{type}_{location.ResearchLocationId}";
        if (context.Reports.TryGetValue(key, out CompletedResearchReport earned))
        {
            report.IsSubmitted = true;
            // Scaled by the multiplier like Possible, using the highest-valued report kept by
            // GetSubmittedReports.
            report.Earned = earned.FinalScienceValue * context.ScienceMultiplier;
        }
        return report;
    }

    // The orbital survey mapping experiments count once per body, from high
    // orbit, and never on a star. Everything else takes the plain check.
    private static bool IsLocationValid(ExperimentDefinition experiment, ResearchLocation location,
        bool isStar, out bool regionRequired)
    {
        // StartsWith, so ids carrying a suffix after these prefixes are treated the same.
        if (experiment.ExperimentID.StartsWith("orbital_survey_visual_mapping")
            || experiment.ExperimentID.StartsWith("orbital_survey_biome_mapping"))
        {
            // False here means the whole-body high-orbit location stands alone. The regional retry
            // in BuildLocations fails too, since it uses the same check.
            regionRequired = false;
            return !isStar && location.ScienceSituation == ScienceSitutation.OrbitingHigh;
        }

        return experiment.IsLocationValid(location, out regionRequired);
    }

    private static bool IsUnreachable(BuildContext context, ResearchLocation location)
    {
        // Checked by region id alone, whatever the body or situation.
        if (HiddenRegionIds.Contains(location.ScienceRegion))
            return true;

        // Discoverable regions aren't listed for low orbit.
        return location.ScienceSituation == ScienceSitutation.OrbitingLow
            && context.RegionsProvider.IsRegionADiscoverable(location.BodyName, location.ScienceRegion);
    }

    // Orbits exist around every body; the other situations only on bodies
    // with the matching feature.
    private static bool SituationExists(CelestialBodyData body, ScienceSitutation situation) => situation switch
    {
        ScienceSitutation.OrbitingHigh or ScienceSitutation.OrbitingLow => true,
        ScienceSitutation.Atmosphere => body.hasAtmosphere,
        ScienceSitutation.Ocean => body.hasOcean,
        ScienceSitutation.Surface => body.hasSolidSurface,
        _ => false
    };

    // Body scalar times the situation's scalar times the region's, where the
    // location has a region.
    private static float GetLocationScalar(CelestialBodyScienceRegionsData scienceData, ResearchLocation location)
    {
        CBSituationData situation = scienceData.SituationData;
        // Situations outside the listed five count as 1.
        float situationScalar = location.ScienceSituation switch
        {
            ScienceSitutation.OrbitingHigh => situation.HighOrbitScalar,
            ScienceSitutation.OrbitingLow => situation.LowOrbitScalar,
            ScienceSitutation.Atmosphere => situation.AtmosphereScalar,
            ScienceSitutation.Ocean => situation.SplashedScalar,
            ScienceSitutation.Surface => situation.LandedScalar,
            _ => 1f
        };

        // Stays 1 for orbital situations and for a region id not found in the body's list.
        float regionScalar = 1f;
        if (location.RequiresRegion)
        {
            ScienceRegionDefinition region = scienceData.Regions?.FirstOrDefault(r => r.Id == location.ScienceRegion);
            if (region != null)
                regionScalar = location.ScienceSituation switch
                {
                    ScienceSitutation.Atmosphere => region.AtmosphereScalar,
                    ScienceSitutation.Ocean => region.SplashedScalar,
                    ScienceSitutation.Surface => region.LandedScalar,
                    _ => 1f
                };
        }

        return situation.CelestialBodyScalar * situationScalar * regionScalar;
    }

    // Where a key turns up twice, the report worth more wins.
    private static Dictionary<string, CompletedResearchReport> GetSubmittedReports(GameInstance game)
    {
        Dictionary<string, CompletedResearchReport> dict = new();
        // If the game can't supply the reports, the empty dictionary leaves every location
        // unsubmitted.
        if (!game.SessionManager.TryGetMyAgencySubmittedResearchReports(out List<CompletedResearchReport> reports))
            return dict;

        foreach (CompletedResearchReport report in reports)
        {
            // The strict greater-than means that on equal values the first report seen is kept.
            if (!dict.TryGetValue(report.ResearchReportKey, out CompletedResearchReport existing)
                || report.FinalScienceValue > existing.FinalScienceValue)
                dict[report.ResearchReportKey] = report;
        }

        return dict;
    }

    private static float GetScienceMultiplier(GameInstance game)
    {
        // If the option isn't present, values are left unscaled at 1.
        if (game.SessionManager.TryGetDifficultyOptionState("ScienceRewards", out float multiplier))
            return multiplier;

        return 1f;
    }

    // Experiments carried by parts the player can use. Every part counts when
    // parts aren't unlocked through science or the unlock-all cheat is on.
    private static HashSet<string> GetUnlockedExperimentIds(GameInstance game)
    {
        // Seeded before any part is read, so this experiment counts as unlocked even with no
        // unlocked parts.
        HashSet<string> ids = new()
        {
            SurfaceSurveyExperimentId
        };

        // Read from the global GameManager, not from the game passed in.
        bool allUnlocked = !GameManager.Instance.GameModeManager.IsGameModeFeatureEnabled("SciencePartUnlock")
            || game.CheatSystem.GetUnlockAllParts();

        // If this is null and parts aren't all unlocked, IsPartUnlocked is false for every part
        // and only the seeded experiment remains.
        var partToTechNode = game.ScienceManager.TechNodeDataStore?.PartIDLookup;

        foreach (PartCore part in game.Parts.AllParts())
        {
            // The per-part tech check is skipped entirely when every part counts.
            if (!allUnlocked && !IsPartUnlocked(game, partToTechNode, part.data.partName))
                continue;

            if (part.data.serializedPartModules == null)
                continue;

            foreach (SerializedPartModule module in part.data.serializedPartModules)
            {
                if (module.ModuleData == null)
                    continue;

                foreach (SerializedModuleData moduleData in module.ModuleData)
                {
                    // Only modules whose data object is a science experiment contribute ids; any
                    // other module data is skipped.
                    if (moduleData.DataObject is not KSP.Modules.Data_ScienceExperiment experimentData)
                        continue;

                    if (experimentData.Experiments == null)
                        continue;

                    foreach (KSP.Modules.ExperimentConfiguration config in experimentData.Experiments)
                    {
                        // Empty or null definition ids are skipped, and duplicates across parts
                        // collapse in the set.
                        if (!string.IsNullOrEmpty(config.ExperimentDefinitionID))
                            ids.Add(config.ExperimentDefinitionID);
                    }
                }
            }
        }

        return ids;
    }

    private static bool IsPartUnlocked(GameInstance game,
        IReadOnlyDictionary<string, string> partToTechNode, string partName)
    {
        // A part counts as unlocked only with a lookup entry, a non-empty tech node id, and that
        // node unlocked in the science manager.
        return partToTechNode != null
            && partToTechNode.TryGetValue(partName, out string techNodeID)
            && !string.IsNullOrEmpty(techNodeID)
            && game.ScienceManager.IsNodeUnlocked(techNodeID);
    }
}
