using System.Collections.Generic;
using KSP.IO;
using KSP.Sim;

namespace KERNEL.Ledger;

/// <summary>
/// One galaxy definition, read just far enough for the research map: each body's direct
/// parent and its semi-major axis, keyed by the body's GUID.
/// </summary>
public class GalaxyOrbits
{
    public string Key { get; }

    private readonly Dictionary<string, Orbit> _orbits = new();

    public GalaxyOrbits(string key, string json)
    {
        Key = key;

        // A null or empty definition leaves the map with no orbits, so every lookup fails.
        if (string.IsNullOrEmpty(json)) return;
        
        var cfg = IOProvider.FromJson<SerializedGalaxyDefinition>(json);
        if (cfg?.CelestialBodies == null) return;

        foreach (var body in cfg.CelestialBodies)
        {
            // The orbit's own reference body wins over the body-level one.
            string parent = body.OrbitProperties?.referenceBodyGuid ?? body.referenceBodyGuid;
            // A missing parent is stored as empty and a missing orbit as axis 0. A repeated GUID
            // keeps the last body.
            _orbits[body.GUID] = new Orbit(parent ?? string.Empty, body.OrbitProperties?.semiMajorAxis ?? 0);
        }
    }

    public bool TryGet(string bodyName, out Orbit orbit) => _orbits.TryGetValue(bodyName, out orbit);

    public readonly struct Orbit(string parent, double semiMajorAxis)
    {
        public readonly string Parent = parent;
        public readonly double SemiMajorAxis = semiMajorAxis;
    }
}
