using ReduxLib.GameInterfaces;

namespace KERNEL;

/// <summary>
///     The mod's string keys and a helper for using them.
/// </summary>
public static class Localization
{
    /// <summary>
    ///     The ledger window's title.
    /// </summary>
    public const string Title = "KERNEL/UI/Title";

    /// <summary>
    ///     The label shown for an area the player hasn't visited.
    /// </summary>
    public const string UnknownArea = "KERNEL/UI/UnknownArea";

    /// <summary>
    ///     The hint saying which situations still need a field report.
    /// </summary>
    public const string FieldReportHint = "KERNEL/UI/FieldReportHint";

    /// <summary>
    ///     Shown when there is no field report to list.
    /// </summary>
    public const string NoFieldReport = "KERNEL/UI/NoFieldReport";

    /// <summary>
    ///     The label for a data report.
    /// </summary>
    public const string DataReport = "KERNEL/UI/DataReport";

    /// <summary>
    ///     The label for a sample report.
    /// </summary>
    public const string SampleReport = "KERNEL/UI/SampleReport";

    /// <summary>
    ///     The loading screen stage shown while the planet art is prepared (see <see cref="UI.BodyArt" />).
    /// </summary>
    public const string PreparingPlanetArt = "KERNEL/Loading/PreparingPlanetArt";

    /// <summary>
    ///     Looks <paramref name="key" /> up in the game language, falling back to the key itself -
    ///     which shows the key rather than nothing, so a missing translation is obvious.
    /// </summary>
    public static string Translate(string key)
    {
        // A null or empty key comes back unchanged, since it is its own fallback.
        return Translate(key, key);
    }

    /// <summary>
    /// Same lookup with a caller-chosen fallback, returned when the key is null or empty, no
    /// localizer instance exists, or the translation is null or empty.
    /// </summary>
    public static string Translate(string key, string fallback)
    {
        if (string.IsNullOrEmpty(key)) return fallback;

        var localizer = ILocalizer.Instance;
        var translated = localizer?.GetTranslation(key);
        // An empty translation counts as missing, so a blank label is never shown in place of the
        // fallback.
        return !string.IsNullOrEmpty(translated) ? translated : fallback;
    }
}
