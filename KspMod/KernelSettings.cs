using System;
using ReduxLib.Configuration;

namespace KERNEL;

/// <summary>
///     Mod settings exposed in the in-game settings menu.
/// </summary>
public static class KernelSettings
{
    private const string SpoilersSection = "Spoilers";

    /// <summary>
    ///     Fires after a setting value changes, so the ledger can be rebuilt with the new value.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Null until Bind succeeds, so ShowSpoilers reads false before then.
    /// </summary>
    private static ConfigValue<bool> _showSpoilers;

    /// <summary>
    ///     Shows the complete body ledger - biomes you haven't visited by name, and experiments you
    ///     haven't unlocked yet.
    /// </summary>
    public static bool ShowSpoilers => _showSpoilers?.Value ?? false;

    /// <summary>
    ///     Registers the settings with the game's settings menu.
    /// </summary>
    public static void Bind(IConfigFile config)
    {
        // A null config leaves the setting unbound. A second call returns early, so the callback
        // is never registered twice and Changed fires once per change.
        if (config == null || _showSpoilers != null)
        {
            return;
        }

        _showSpoilers = new ConfigValue<bool>(
            config.GetOrCreateSection(SpoilersSection, "KERNEL/Settings/Spoilers")
                .BindEntry(
                    "Show Spoilers",
                    false,
                    "Show biomes you haven't visited by name, and list experiments you haven't unlocked yet.",
                    loadingScreenDisplayName: "KERNEL/Settings/ShowSpoilers",
                    loadingScreenDescription: "KERNEL/Settings/Description/ShowSpoilers"));
        // The old and new values are discarded; subscribers re-read ShowSpoilers.
        _showSpoilers.RegisterCallback((_, _) => Changed?.Invoke());
    }
}
