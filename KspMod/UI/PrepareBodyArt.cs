using System;
using KSP.Game;
using KSP.Messages;
using ReduxLib.GameInterfaces;
using ReduxLib.Logging;

namespace KERNEL.UI;

/// <summary>
/// Loading flow step that builds body landscape sprites on a loading screen, after the
/// celestial body data has been loaded.
/// </summary>
internal class PrepareBodyArt : BaseFlowAction
{
    /// <summary>The stock loading step this one follows.</summary>
    public const string After = "Loading Celestial Body Data";

    private const string StepName = "K.E.R.N.E.L: Preparing planet art";

    /// <summary>
    /// Static because CheckRan is static. It is reset after every finished load.
    /// </summary>
    private static bool _ran;

    private readonly ILogger _logger;

    public PrepareBodyArt(ILogger logger) : base(StepName, StepName)
    {
        _logger = logger;
    }

    public override void DoAction(Action resolve, Action<string> reject)
    {
        // Set first, so a step that then throws still counts as having run.
        _ran = true;

        try
        {
            GameManager.Instance?.Game?.UI?.SetLoadingBarText(Localization.Translate(Localization.PreparingPlanetArt, Description));
            // The step completes only when Preload calls resolve.
            BodyArt.Preload(resolve);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex);
            // Errors resolve rather than reject, so loading carries on without the art.
            resolve();
        }
    }

    /// <summary>Bound to GameLoadFinishedMessage; warns when the step never executed so missing
    /// art is diagnosable.</summary>
    public static void CheckRan(MessageCenterMessage message, ILogger logger)
    {
        if (message is GameLoadFinishedMessage finished && finished.IsSuccess && !_ran)
        {
            logger.LogWarning($"The '{StepName}' loading step didn't run: no loading step is named '{After}' any more. Planet art will be prepared when the system map opens instead.");
        }

        // Reset on every call, successful or not, so each load is checked on its own.
        _ran = false;
    }
}
