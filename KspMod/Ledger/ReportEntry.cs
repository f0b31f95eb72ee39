using System.Collections.Generic;
using System.Linq;
using KSP.Game.Science;

namespace KERNEL.Ledger;

/// <summary>
/// Science for one report kind at a location: what it can yield, what has been earned, and whether
/// it was sent.
/// </summary>
public class ReportEntry
{
    public float Possible;
    public float Earned;
    public bool IsSubmitted;
}

/// <summary>
/// One experiment definition crossed with one of its research locations.
/// </summary>
public class LocationEntry
{
    public ExperimentDefinition Experiment;
    public ResearchLocation Location;

    public bool IsUnlocked;
    public bool IsDiscoverable;
    public bool IsDiscovered;

    public ReportEntry Data;
    public ReportEntry Sample;

    /// <summary>
    /// A missing report adds nothing, so a location with only data counts just the data's science.
    /// </summary>
    public float Possible => (Data?.Possible ?? 0f) + (Sample?.Possible ?? 0f);
    public float Earned => (Data?.Earned ?? 0f) + (Sample?.Earned ?? 0f);

    /// <summary>
    /// Needs at least one report that actually exists and was submitted.
    /// </summary>
    public bool HasSubmissions => (Data?.IsSubmitted ?? false) || (Sample?.IsSubmitted ?? false);
    /// <summary>
    /// A missing report counts as done, so a location with neither report is complete while having
    /// no submissions.
    /// </summary>
    public bool IsComplete => (Data?.IsSubmitted ?? true) && (Sample?.IsSubmitted ?? true);
}

/// <summary>
/// One location on the research map -- a biome or the orbital band -- with
/// everything known about its experiments.
/// </summary>
public class AreaEntry
{
    public string Id;
    public string DisplayName;
    public bool IsOrbit;
    public bool IsWholeBody;

    public List<LocationEntry> Locations = new();

    public bool HasSubmissions => Locations.Any(l => l.HasSubmissions);

    /// <summary>
    /// The unlocked locations, or all of them while spoilers are shown.
    /// </summary>
    public IEnumerable<LocationEntry> ShownLocations => Locations.Where(l => l.IsUnlocked || KernelSettings.ShowSpoilers);

    /// <summary>
    /// True for the orbital band, for areas with submissions, and for everything while
    /// spoilers are shown.
    /// </summary>
    public bool IsKnown => IsOrbit || HasSubmissions || KernelSettings.ShowSpoilers;
}

/// <summary>
/// One celestial body -- the map row the research list groups by -- with its areas.
/// </summary>
public class BodyEntry
{
    public string BodyName;
    public string DisplayName;
    public bool IsStar;
    public bool IsDiscovered;

    public string ParentName;
    public double SemiMajorAxis;
    public double Radius;
    public List<(double Inner, double Outer)> Rings = [];

    public List<AreaEntry> Areas = new();
    public List<BodyEntry> Children = new();

    public bool HasScience;

    /// <summary>
    /// Areas with any shown location, reading-ordered: the orbital band first, then
    /// whole-body locations, then the rest.
    /// </summary>
    public IEnumerable<AreaEntry> ShownAreas()
    {
        // Materialised once so the spoiler-dependent filter runs a single time for all three
        // groups below.
        var shown = Areas.Where(area => area.ShownLocations.Any()).ToList();
        return shown.Where(a => a.IsOrbit)
            .Concat(shown.Where(a => a.IsWholeBody && !a.IsOrbit).OrderBy(a => a.DisplayName))
            .Concat(shown.Where(a => !a.IsWholeBody).OrderBy(a => a.DisplayName));
    }
}
