/*
 * Sets up a ledger service, a UI Toolkit window and app bar buttons, and links them together.
 * OnPreInitialized registers the research screen patch, binds the settings and adds a step to
 * campaign loading. OnInitialized then sets the static Instance, creates the ledger component,
 * subscribes to game and app bar events and starts loading the window and the icon, which finish
 * later through callbacks. Because of that order, the window can be created after the ledger has
 * already rebuilt. A button is only added if the icon is ready when the app bar callback runs. The
 * window closes on state changes that leave flight and whenever the curtain is visible.
 */
using System.Collections.Generic;
using KERNEL.Ledger;
using KERNEL.UI;
using KSP.Game;
using KSP.Messages;
using Redux.ExtraModTypes;
using ReduxLib.GameInterfaces;
using SpaceWarp2.API.Loading;
using SpaceWarp2.UI.Backend.UI.Appbar;
using UitkForKsp2.API;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace KERNEL;

public class KERNELPlugin : KerbalMod
{
    private const string ToolbarIconAddress = "KERNEL/toolbar.png";
    private const string WindowAddress = "KERNEL/LedgerWindow.uxml";

    /// <summary>
    /// These four states count as one flight context, so moving between them, such as from flight
    /// view to map view, leaves the window open.
    /// </summary>
    private static readonly HashSet<GameState> FlightStates = new()
    {
        GameState.Launchpad,
        GameState.Runway,
        GameState.FlightView,
        GameState.Map3DView
    };

    private Sprite _toolbarIcon;

    public static KERNELPlugin Instance { get; private set; }

    public LedgerWindowController LedgerWindow { get; private set; }

    public LedgerService Ledger { get; private set; }

    /// <summary>
    ///     The R&amp;D screen's prefab patch, settings and the campaign loading hook.
    /// </summary>
    public override void OnPreInitialized()
    {
        ResearchTab.RegisterPatch(PM);
        BodyArt.Logger = SWLogger;
        KernelSettings.Bind(SWConfiguration);

        SaveLoad.AddFlowActionToCampaignLoadAfter(
            new PrepareBodyArt(SWLogger),
            PrepareBodyArt.After);
    }

    /// <summary>
    ///     Launch-time setup - starts the ledger, subscribes to the app bar and game messages, and
    ///     kicks off loading the window and toolbar icon.
    /// </summary>
    public override void OnInitialized()
    {
        Instance = this;

        KernelConverters.Register();

        Ledger = gameObject.AddComponent<LedgerService>();
        Ledger.Initialize(SWLogger);
        // LedgerWindow can still be null here if its asset hasn't loaded yet. In that case
        // CreateWindow shows the current roots itself once the window exists.
        Ledger.Rebuilt += roots => LedgerWindow?.ShowLedger(roots);
        // When a setting changes, the ledger is invalidated so it rebuilds with the new value.
        KernelSettings.Changed += Ledger.Invalidate;

        Messages?.PersistentSubscribe<GameStateChangedMessage>(OnGameStateChanged);
        Messages?.PersistentSubscribe<GameLoadFinishedMessage>(message =>
            PrepareBodyArt.CheckRan(message, SWLogger));

        // Without the backend no listener is registered, so there is no toolbar route to
        // SetWindowOpen.
        if (IAppbarBackend.Instance != null)
        {
            IAppbarBackend.Instance.AppBarOABSubscriber.AddListener(AddVabButton);
            IAppbarBackend.Instance.AppBarInFlightSubscriber.AddListener(AddFlightButton);
        }
        else
        {
            SWLogger.LogError("App bar backend isn't available; the toolbar buttons won't be shown");
        }

        // Both callbacks check for a null asset, log an error and stop, so a failed load leaves
        // LedgerWindow or _toolbarIcon null.
        Assets.Load<VisualTreeAsset>(WindowAddress, CreateWindow, true);
        Assets.Load<Texture2D>(ToolbarIconAddress, texture =>
        {
            _toolbarIcon = CreateIcon(texture, ToolbarIconAddress);
        }, true);
    }

    /// <summary>
    ///     Hides the window on every state change, except one that goes from a flight state to
    ///     another flight state.
    /// </summary>
    private void OnGameStateChanged(MessageCenterMessage message)
    {
        var stateChanged = message as GameStateChangedMessage;
        if (stateChanged == null) return;

        var previousIsFlight = FlightStates.Contains(stateChanged.PreviousState);
        var currentIsFlight = FlightStates.Contains(stateChanged.CurrentState);
        // The window stays open only when both states are in the set. Launchpad to FlightView
        // keeps it open, while FlightView to any state outside the set closes it.
        if (!previousIsFlight || !currentIsFlight)
        {
            LedgerWindow?.SetOpen(false);
        }
    }

    private void AddVabButton()
    {
        // If the icon isn't ready yet or failed to load, no button is added, and nothing here
        // retries.
        if (_toolbarIcon != null)
        {
            ToolbarButtons.AddToVab(_toolbarIcon, SetWindowOpen, SWLogger);
        }
    }

    private void AddFlightButton()
    {
        if (_toolbarIcon != null)
        {
            ToolbarButtons.AddToFlight(_toolbarIcon, SetWindowOpen, SWLogger);
        }
    }

    /// <summary>
    ///     Closes the window while the global "curtain" is up so it doesn't show through it.
    /// </summary>
    private void Update()
    {
        // Runs every frame. Game and Game.UI are checked first because they may not exist yet.
        if (LedgerWindow != null && LedgerWindow.IsOpen && Game != null && Game.UI != null && Game.UI.GetCurtainVisibility())
        {
            LedgerWindow.SetOpen(false);
        }
    }

    private void CreateWindow(VisualTreeAsset uxml)
    {
        if (uxml == null)
        {
            SWLogger.LogError($"Could not load ledger window '{WindowAddress}'");
            return;
        }

        var panelRenderer = Window.Create(new WindowOptions
        {
            WindowId = "KERNEL_LedgerWindow",
            Parent = null,
            IsHidingEnabled = true,
            UseStockScale = true,
            DisableGameInputForTextFields = true,
            BringToFrontOnPointerDown = true,
            MoveOptions = new MoveOptions
            {
                IsMovingEnabled = true,
                CheckScreenBounds = true
            }
        }, uxml).EnableUiSounds();

        // The controller lives on the panel's game object.
        LedgerWindow = panelRenderer.gameObject.AddComponent<LedgerWindowController>();
        LedgerWindow.Initialize(panelRenderer);
        // Reports this window's open state to the ledger, passing the controller along with the
        // flag.
        LedgerWindow.OpenChanged += isOpen => Ledger.SetShown(LedgerWindow, isOpen);

        // the window may have been loaded after the ledger already rebuilt
        if (Ledger.Roots.Count > 0)
        {
            LedgerWindow.ShowLedger(Ledger.Roots);
        }
    }

    /// <summary>
    ///     Wraps the loaded toolbar icon in a sprite, with point filtering so it isn't blurred.
    /// </summary>
    private Sprite CreateIcon(Texture2D texture, string address)
    {
        if (texture == null)
        {
            SWLogger.LogError($"Could not load toolbar icon '{address}'");
            return null;
        }

        texture.filterMode = FilterMode.Point;
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    private void SetWindowOpen(bool isOpen)
    {
        // Reached when a toolbar click arrives before the window asset has finished loading, or
        // after that load failed.
        if (LedgerWindow == null)
        {
            SWLogger.LogWarning("Ledger window isn't loaded yet");
            return;
        }

        LedgerWindow.SetOpen(isOpen);
    }
}
