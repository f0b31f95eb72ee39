/*
 * Loads the data set's game in a simulated host, starts the mod's plugin, and checks two things:
 * the science ledger it builds and the window that shows it. Host.Start can change the game
 * through beforeLoad before loading, which lets tests remove features, unlock parts, point at a
 * missing galaxy file or drop a loading step. The ledger is read through Plugin.Ledger's roots,
 * bodies, areas and locations, or as text from PrintLedger. Engine.Tick advances the host's clock,
 * and the tests use it to let a delayed rebuild, a state change or a setting change take effect.
 */
using System.Globalization;
using KERNEL.Ledger;
using KSP.Game;
using KspHost;
using KspMod.Example;
using ReduxLib.Configuration;
using SpaceWarp2.API.Loading;
using UnityEngine.UIElements;
using Xunit;

// The host is one game at a time, as KSP2 is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KspMod.Tests;

/// <summary>The mod as the example loads it: the data set's game, KERNELPlugin started by the host.</summary>
public class KernelPluginTests
{
    /// <summary>
    /// Starts a game, enters the VAB and clicks its toolbar button, so the ledger window is open on
    /// return.
    /// </summary>
    static Host OpenLedger()
    {
        var host = Host.Start();
        host.EnterVab();
        host.VabButton.Click();
        return host;
    }

    /// <summary>
    /// Every location entry of every body and area, flattened into one sequence.
    /// </summary>
    static IEnumerable<LocationEntry> Locations(Host host) =>
        host.Plugin.Ledger.Bodies.SelectMany(b => b.Areas).SelectMany(a => a.Locations);

    /// <summary>
    /// Single throws when the pair of location and experiment is missing or repeated, so each
    /// lookup also checks that the pair is unique.
    /// </summary>
    static LocationEntry Location(Host host, string locationId, string experiment) =>
        Locations(host).Single(l => l.Location.ResearchLocationId == locationId && l.Experiment.ExperimentID == experiment);

    static IEnumerable<Foldout> Foldouts(VisualElement element) => Host.Descendants(element).OfType<Foldout>();

    bool IsOpen(Host host) => host.Plugin.LedgerWindow.IsOpen;

    [Fact]
    public void LedgerGivesTheFiguresOfAKnownLocation()
    {
        var host = Host.Start();

        var grasslands = Location(host, "Kerbin_Surface_KerbinGrasslands", "CrewObservation");
        Assert.Equal(1.5f, grasslands.Possible, 3); // 5 x body 1 x landed 0.3 x region 1
        Assert.Equal(1.5f, grasslands.Earned, 3); // the better of its two reports
        Assert.True(grasslands.IsComplete);
        var munOrbit = Location(host, "Mun_OrbitingHigh", "CrewObservation");
        Assert.Equal(22.5f, munOrbit.Possible, 3);
        Assert.False(munOrbit.HasSubmissions);
    }

    [Fact]
    public void UnreachableRegionsTheOldCrewReportAndMappingOffHighOrbitAreLeftOut()
    {
        var host = Host.Start();
        var ids = Locations(host).Select(l => l.Location.ResearchLocationId).ToList();

        // Glacier regions are dropped everywhere, and KSC is kept on the surface but not in low
        // orbit, while another Kerbin region stays in low orbit.
        Assert.DoesNotContain(ids, id => id.EndsWith("_KerbinGlacier"));
        Assert.DoesNotContain("Kerbin_OrbitingLow_KerbinKSC", ids); // a discoverable, in low orbit
        Assert.Contains("Kerbin_Surface_KerbinKSC", ids);
        Assert.Contains("Kerbin_OrbitingLow_KerbinShores", ids);
        Assert.DoesNotContain(Locations(host), l => l.Experiment.ExperimentID == "CrewReport");
        // Orbital surveys appear only at high orbit, for these six bodies in this order; regions
        // of a body the galaxy lacks only log a warning.
        Assert.Equal(["Kerbin", "Mun", "Minmus", "Duna", "Ike", "Jool"],
            Locations(host).Where(l => l.Experiment.ExperimentID.StartsWith("orbital_survey"))
                .Select(l => l.Location.ResearchLocationId.Replace("_OrbitingHigh", "")));
        Assert.Contains("[Warning] Science regions exist for unknown body 'Eeloo'", host.Log.Lines);
    }

    [Fact]
    public void ExperimentsAreUnlockedByTheirPartsTechOrAllWhenPartsAreFree()
    {
        var host = Host.Start();
        Assert.False(Location(host, "Kerbin_Atmosphere", "AtmosphereSurvey").IsUnlocked);
        Assert.True(Location(host, "Kerbin_OrbitingHigh", "orbital_survey_visual_mapping_high").IsUnlocked);
        Assert.True(Location(host, "Mun_Surface_MunMidlands", "SurfaceSurvey").IsUnlocked); // no part carries it

        // Clearing the game mode's features, or the cheat that unlocks all parts, unlocks an
        // experiment whose part is still locked in a normal game.
        var free = Host.Start(beforeLoad: _ => GameManager.Instance.GameModeManager.Features.Clear());
        Assert.True(Location(free, "Kerbin_Atmosphere", "AtmosphereSurvey").IsUnlocked);
        var cheat = Host.Start(beforeLoad: h => h.Game.CheatSystem.UnlockAllParts = true);
        Assert.True(Location(cheat, "Kerbin_Atmosphere", "AtmosphereSurvey").IsUnlocked);
    }

    [Fact]
    public void BodiesNestUnderTheirParentsByTheGalaxyDefinition()
    {
        var host = Host.Start();

        // The galaxy definition gives one star root with three planets, and the first planet has
        // two moons.
        var kerbol = Assert.Single(host.Plugin.Ledger.Roots);
        Assert.Equal(["Kerbin", "Duna", "Jool"], kerbol.Children.Select(b => b.BodyName));
        Assert.Equal(["Mun", "Minmus"], kerbol.Children[0].Children.Select(b => b.BodyName));
    }

    [Fact]
    public void WithoutTheGalaxyDefinitionEveryBodyIsARootStarsFirst()
    {
        // A galaxy key that doesn't load logs an error and leaves all seven bodies as roots, with
        // the star first.
        var host = Host.Start(beforeLoad: h => h.Game.SessionManager.ActiveGalaxyDefinitionKey = "Galaxy/Missing.json");

        Assert.Equal(7, host.Plugin.Ledger.Roots.Count);
        Assert.Equal("Kerbol", host.Plugin.Ledger.Roots[0].BodyName);
        Assert.Contains(host.Log.Lines, l => l.StartsWith("[Error] Could not load galaxy definition 'Galaxy/Missing.json'"));
    }

    [Fact]
    public void LedgerRebuildsAfterAReportOnlyWhileAViewShowsIt()
    {
        var host = Host.Start();
        host.EnterVab();

        // The VAB is entered but the window is shut, so even a one-second tick leaves the ledger
        // stale.
        host.Submit("SurfaceSurvey_Sample_Mun_Surface_MunMidlands", 30f);
        Engine.Tick(1f);
        Assert.False(Location(host, "Mun_Surface_MunMidlands", "SurfaceSurvey").HasSubmissions);
        host.VabButton.Click(); // shown while stale: rebuilt at once
        Assert.True(Location(host, "Mun_Surface_MunMidlands", "SurfaceSurvey").HasSubmissions);

        host.Submit("CrewObservation_Data_Mun_Surface_MunMidlands", 15f);
        // With the window now shown, the rebuild after a report comes later than 0.3 s and no
        // later than 0.6 s.
        Engine.Tick(0.3f);
        Assert.False(Location(host, "Mun_Surface_MunMidlands", "CrewObservation").HasSubmissions);
        Engine.Tick(0.3f);
        Assert.True(Location(host, "Mun_Surface_MunMidlands", "CrewObservation").HasSubmissions);
    }

    [Fact]
    public void WindowShowsTheTreeWithTalliesAndKeepsWhatWasOpen()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; // the tallies are written in the current culture
        var host = OpenLedger();

        // PrintLedger writes the foldout tree: ▾ for open, ▸ for closed, ✓ before a complete
        // entry, two spaces per depth, and earned / possible.
        var tree = host.PrintLedger();
        Assert.StartsWith("▾ Kerbol", tree); // stars open at first
        Assert.Matches(@"\n  ▸ Kerbin +40.5 / 101.3", tree);
        Assert.Matches(@"✓ Crew Observation, Landed +1.5 / 1.5", tree);
        Assert.Matches(@"\n      ▸ Unexplored area +0 / 90", tree); // the Mun's Midlands, no report yet
        Assert.Equal("K.E.R.N.E.L", host.LedgerWindow.Q<UitkForKsp2.Controls.AppShell>("ledger-window").Title);

        var window = host.LedgerWindow;
        // Setting an unknown area's foldout to open is reverted at once.
        var unknown = Foldouts(window).First(f => f.text == "Unexplored area");
        unknown.value = true;
        Assert.False(unknown.value); // an unknown area doesn't open
        // Kerbin is opened by hand before a report forces a rebuild; the new tree keeps Kerbin
        // open and now names the Midlands with 30 of 63.
        Foldouts(window).Single(f => f.text == "Kerbin").value = true;
        host.Submit("SurfaceSurvey_Sample_Mun_Surface_MunMidlands", 30f);
        Engine.Tick(0.6f);
        tree = host.PrintLedger();
        Assert.Contains("\n  ▾ Kerbin", tree);
        Assert.Matches(@"\n      ▸ Midlands +30 / 63", tree);
    }

    [Fact]
    public void ToolbarButtonsOpenAndCloseTheWindowAndAStateChangeClosesIt()
    {
        var host = Host.Start();
        host.EnterVab();

        // A click on the same button toggles the window, with display moving between Flex and
        // None.
        host.VabButton.Click();
        Assert.True(IsOpen(host));
        Assert.Equal(DisplayStyle.Flex, host.LedgerWindow.style.display.value);
        host.VabButton.Click();
        Assert.False(IsOpen(host));
        Assert.Equal(DisplayStyle.None, host.LedgerWindow.style.display.value);

        host.VabButton.Click();
        host.EnterFlight(); // VAB to the launchpad
        Assert.False(IsOpen(host));
        Assert.False(host.VabButton.isOn);
        host.FlightButton.Click();
        Assert.True(IsOpen(host));
        Assert.True(host.VabButton.isOn); // the buttons keep in step
    }

    [Fact]
    public void WindowStaysOpenFromFlightToFlightAndClosesBehindTheCurtain()
    {
        var host = Host.Start();
        host.EnterVab();
        host.EnterFlight();
        host.FlightButton.Click();

        // Moving from launchpad to flight view keeps the window open, while the loading curtain
        // closes it on the next tick.
        host.ChangeState(GameState.Launchpad, GameState.FlightView);
        Engine.Tick();
        Assert.True(IsOpen(host));
        host.Game.UI.CurtainVisible = true;
        Engine.Tick();
        Assert.False(IsOpen(host));
    }

    [Fact]
    public void SpoilersSettingShowsLockedExperimentsAndUnvisitedAreasByName()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var host = OpenLedger();
        // Binds the entry the mod reads, with false as default; the finally block sets it back so
        // later tests see spoilers off.
        var spoilers = new ConfigValue<bool>(Host.Configuration.GetOrCreateSection("Spoilers", null).BindEntry("Show Spoilers", false, null));
        try
        {
            Assert.DoesNotContain("Atmosphere Survey", host.PrintLedger());

            // With spoilers on, locked experiments are listed and unvisited areas are shown by
            // their name, such as Midlands with 0 earned of 63.
            spoilers.Value = true;
            Engine.Tick(0.6f);
            var tree = host.PrintLedger();
            Assert.Contains("Atmosphere Survey", tree);
            Assert.DoesNotContain("Unexplored area", tree);
            Assert.Matches(@"\n      ▸ Midlands +0 / 63", tree);

            spoilers.Value = false;
            Engine.Tick(0.6f);
            Assert.DoesNotContain("Atmosphere Survey", host.PrintLedger());
        }
        finally
        {
            spoilers.Value = false;
        }
    }

    [Fact]
    public void LoadingStepCheckWarnsOnlyWhenTheArtStepNeverRan()
    {
        var host = Host.Start();
        // The mod's loading step put its text on the bar, and no warning was logged.
        Assert.Equal("Preparing planet art", host.Game.UI.LoadingBarText);
        Assert.DoesNotContain(host.Log.Lines, l => l.Contains("loading step didn't run"));

        // Removing the campaign step named 'Loading Celestial Body Data' keeps the mod's step from
        // running, which leaves the bar empty and logs a warning.
        var renamed = Host.Start(beforeLoad: _ => SaveLoad.CampaignLoadFlow.RemoveAll(s => s.Name == "Loading Celestial Body Data"));
        Assert.Null(renamed.Game.UI.LoadingBarText);
        Assert.Contains(renamed.Log.Lines, l => l.StartsWith("[Warning] The 'K.E.R.N.E.L: Preparing planet art' loading step didn't run"));
    }
}
