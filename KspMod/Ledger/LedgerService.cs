using System;
using System.Collections.Generic;
using ReduxLib.Logging;
using KSP.Game;
using KSP.Messages;
using UnityEngine;
using ILogger = ReduxLib.Logging.ILogger;

namespace KERNEL.Ledger;

/// <summary>
/// Owns the saved game's science ledger for whichever view is showing it, and
/// rebuilds it when the game's science data changes.
///
/// The rebuild reads live game state, so it has to run as a game instance
/// child. Consumers take the result through Rebuilt.
/// </summary>
public class LedgerService : KerbalMonoBehaviour
{
    // Result of a rebuild, handed to subscribers. Shared, not owned, so
    // subscribers must not modify it.
    public IReadOnlyList<BodyEntry> Bodies => _ledger.Bodies;
    /// <summary>
    /// Both lists are the same instances across rebuilds. Each rebuild clears and refills them, so
    /// a held reference sees the next rebuild's contents.
    /// </summary>
    public IReadOnlyList<BodyEntry> Roots => _ledger.Roots;

    public event Action<IEnumerable<BodyEntry>> Rebuilt;

    // Changes to the game's progress arrive in bursts, so a rebuild waits one
    // delay from the first change and then picks up whatever each change left
    // behind.
    private const float RebuildDelay = 0.5f;

    /// <summary>
    /// A set, so the same viewer showing twice counts once, and hiding an unknown viewer does
    /// nothing.
    /// </summary>
    private readonly HashSet<object> _viewers = new();

    private ILogger _logger;
    private ScienceLedger _ledger;
    private GalaxyOrbits _orbits;

    /// <summary>
    /// True while at least one view is showing the ledger. Changes only
    /// trigger a rebuild while this is true.
    /// </summary>
    public bool IsShown => _viewers.Count > 0;

    /// <summary>
    /// A view showing or hiding the ledger (the id is whatever the view
    /// passed). Showing tallies on the spot when changes arrived while the
    /// ledger was hidden, hiding stops the delayed rebuilds.
    /// </summary>
    public void SetShown(object viewer, bool shown)
    {
        if (shown)
            _viewers.Add(viewer);
        else
            _viewers.Remove(viewer);

        // Showing rebuilds at once, without waiting for the delay.
        if (shown && _stale)
            Rebuild();
    }

    public void Initialize(ILogger logger)
    {
        _logger = logger;
        _ledger = new ScienceLedger(logger);

        // Without messages, _orbits is never set, so MarkStale ignores every change and the ledger
        // is never built.
        if (Messages == null)
        {
            _logger.LogError("Message center isn't available; the ledger won't update");
            return;
        }

        Messages.PersistentSubscribe<GameLoadFinishedMessage>(OnGameLoadFinished);
        Messages.PersistentSubscribe<ResearchReportScoredMessage>(MarkStale);
        Messages.PersistentSubscribe<TechTierUnlockedMessage>(MarkStale);
        Messages.PersistentSubscribe<GameStateChangedMessage>(MarkStale);
        Messages.PersistentSubscribe<DifficultyOptionStatesChangedMessage>(MarkStale);
    }

    // Rebuilds on load. The nesting rests on the galaxy definition, which
    // comes in as a text asset, so loading waits for it; if the asset can't
    // be loaded the ledger still builds, just with every body at the root.
    private void OnGameLoadFinished(MessageCenterMessage message)
    {
        string galaxyKey = Game.SessionManager.ActiveGalaxyDefinitionKey;

        // The ledger carries across game loads, so the definition is only
        // parsed when the active one changes.
        if (_orbits != null && _orbits.Key == galaxyKey)
        {
            // This load-time rebuild runs whether or not anything is showing the ledger.
            Rebuild();
            return;
        }

        Assets.Load<TextAsset>(galaxyKey, asset =>
        {
            if (asset == null)
            {
                _logger.LogError($"Could not load galaxy definition '{galaxyKey}'; bodies won't be nested or ordered");
                // Cached under the key, so a failed load isn't retried until the galaxy changes.
                _orbits = new GalaxyOrbits(galaxyKey, null);
            }
            else
            {
                _orbits = new GalaxyOrbits(galaxyKey, asset.text);
                Assets.ReleaseAsset(asset);
            }

            Rebuild();
        }, true);
    }

    /// <summary>
    /// Forces a rebuild the next time it matters. For callers that change
    /// something the message center doesn't announce.
    /// </summary>
    public void Invalidate() => MarkStale(null);

    private bool _stale;
    private float _rebuildAt;

    private void MarkStale(MessageCenterMessage message)
    {
        // Before the first load finishes, changes are ignored; the load's own rebuild covers them.
        if (_orbits == null)
            return;

        // The delay runs from the first change only. Changes at 10.0 and 10.3 rebuild at 10.5, and
        // later changes can't push that back.
        if (!_stale)
            _rebuildAt = Time.unscaledTime + RebuildDelay;

        _stale = true;
    }

    private void Update()
    {
        // Unscaled time, so a changed Time.timeScale doesn't stretch or stop the delay.
        if (_stale && IsShown && Time.unscaledTime >= _rebuildAt)
            Rebuild();
    }

    private void Rebuild()
    {
        // Cleared first, so a failed rebuild isn't retried until the next change.
        _stale = false;

        if (!_ledger.Rebuild(Game, _orbits))
            return;

        _logger.LogInfo($"Ledger built: {_ledger.Bodies.Count} bodies");
        Rebuilt?.Invoke(_ledger.Roots);
    }
}
