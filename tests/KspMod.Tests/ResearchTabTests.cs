/*
 * Opens the research center in the simulated host with the mod's tab added, and checks the star
 * map that the tab brings in. It covers the slide of the tech tree, paging of the system map, the
 * art drawn for bodies, and the sidebar of areas, tallies and field reports. OpenStarMap sets the
 * invariant culture, opens research at a chosen screen size, clicks the tab, and waits half a
 * second for the slide. Tests read the map and sidebar as text through the host's Print helpers,
 * and drive them by clicks and pointer events followed by Engine.Tick.
 */
using System.Globalization;
using KERNEL.UI;
using KspHost;
using KspMod.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Xunit;
using Button = UnityEngine.UIElements.Button;

namespace KspMod.Tests;

/// <summary>The mod's R&amp;D tab as the example opens it: RDCenterUI with the mod's patch applied.</summary>
public class ResearchTabTests
{
    /// <summary>
    /// Path prefix for GameObject.Find under the research center's tech tree.
    /// </summary>
    const string Tree = "RDCenterUI/Container/TechTree/";

    static Host OpenStarMap(float width = 1920, float height = 1080)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; // the tallies are written in the current culture
        var host = Host.Start();
        host.OpenResearch(width, height);
        host.ResearchTab.Click();
        Host.Wait(0.5f);
        return host;
    }

    /// <summary>
    /// Horizontal anchored position of the tree's content: 0 with the tree in view, -3600 with its
    /// end at the left edge.
    /// </summary>
    static float TreeX => ((RectTransform)GameObject.Find(Tree + "TreeContainer/TreeContent").transform).anchoredPosition.x;

    [Fact]
    public void TabSlidesTheTreeOutForTheMapAndAScrollbarDragPastTheTreesEndDoesToo()
    {
        var host = Host.Start();
        host.OpenResearch();
        var tab = host.ResearchTab;
        Assert.Equal("K.E.R.N.E.L", tab.GetComponentInChildren<TextMeshProUGUI>().text);
        var tier = GameObject.Find(Tree + "TierScroll/TierSelectionContainer/TierSelection-1").GetComponent<ToggleExtended>();

        tab.Click();
        Host.Wait(0.3f);
        Assert.Equal(-3600, TreeX); // the tree's end at the left edge
        Assert.False(tier.isOn);
        Assert.True(host.Plugin.Ledger.IsShown);
        Assert.Equal(DisplayStyle.Flex, host.SystemMap.Q("page").style.display.value);
        tier.Click();
        Host.Wait(0.3f);
        // Clicking a tier brings the tree back to 0, turns the tab off, hides the ledger, and
        // hides the map page.
        Assert.Equal((0f, false, false), (TreeX, tab.isOn, host.Plugin.Ledger.IsShown));
        Assert.Equal(DisplayStyle.None, host.SystemMap.Q("page").style.display.value);

        var scrollbar = GameObject.Find(Tree + "ELE-Scrollbar-Horizontal");
        var handle = new Vector3[4];
        scrollbar.GetComponent<Scrollbar>().handleRect.GetWorldCorners(handle);
        var bar = new Vector3[4];
        ((RectTransform)scrollbar.transform).GetWorldCorners(bar);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0 gives
        // the handle's height and index 3 the bar's right end.
        PointerEventData At(float x) => new() { position = new Vector2(x, handle[0].y) };
        var drag = scrollbar.GetComponent<ResearchScrollbar>();
        // The handle is dragged from its middle to the bar's right end, past the tree's end, which
        // brings up the map as the tab does.
        drag.OnPointerDown(At((handle[0].x + handle[3].x) / 2));
        drag.OnDrag(At(bar[3].x));
        drag.OnPointerUp(At(bar[3].x));
        Engine.Tick();
        Assert.Equal((-3600f, true, false), (TreeX, tab.isOn, tier.isOn));
    }

    [Fact]
    public void MapPagesWhenTheSystemDoesNotFit()
    {
        var host = OpenStarMap(1024, 768);

        // At 1024x768 the map pages: ▸ and ◂ show that more pages exist, bodies in parentheses
        // belong to other pages, and brackets mark Kerbin, selected first.
        Assert.Equal("scale 1 ▸\n  Kerbol 150\n  [Kerbin 41], Mun 24, Minmus 18\n  (Duna 30, Ike 19)\n  (Jool 130)\n", host.PrintMap());
        host.SystemMap.Q<Button>("hint-right").Click();
        Host.Wait(0.3f);
        Assert.Equal("◂ scale 1 ▸\n  (Kerbol 150)\n  ([Kerbin 41], Mun 24, Minmus 18)\n  Duna 30, Ike 19\n  (Jool 130)\n", host.PrintMap());
    }

    [Fact]
    public void StarArtIsTheSameOnEveryRunAndAPlanetIsASphereInFiveColours()
    {
        var host = OpenStarMap();
        Texture2D Art(string body) =>
            host.MapBodies.First(b => b.Q<Label>().text == body).Q(className: "kernel-map__art").style.backgroundImage.value.sprite.texture;

        var star = Art("Kerbol");
        Assert.Equal((87, 87), (star.width, star.height));
        // Each pixel's RGBA is packed into a uint, XORed into the hash and multiplied, so any
        // change to the generated star changes the value.
        Assert.Equal(3456940200u, star.GetPixels32().Aggregate(2166136261, (hash, p) => (hash ^ (uint)(p.r | p.g << 8 | p.b << 16 | p.a << 24)) * 16777619));
        // The opaque pixels of the planet use between two and five distinct colours.
        Assert.InRange(Art("Kerbin").GetPixels32().Where(p => p.a > 0).Distinct().Count(), 2, 5);
    }

    [Fact]
    public void SidebarShowsTheAreasAndTalliesOfTheBodySelectedOnTheMap()
    {
        var host = OpenStarMap();

        // The Mun's possible total is 112.5 + 15 + 90 + 72 + 63 = 352.5, and its only earned
        // figure so far is the Highlands' 18.
        host.SelectBody("Mun");
        Engine.Tick();
        Assert.Equal("""
            Mun: 1 / 5 areas explored, 18 / 352.5 science
              ▸ High orbit                          0 / 112.5
              ▸ Low orbit                           0 / 15
              ▸ Unexplored area                     0 / 90
              ▸ Highlands                           18 / 72
              ▸ Unexplored area                     0 / 63
              Point at an experiment to read its field report.

            """, host.PrintSidebar());
        // A report of 30 on the Midlands gives the area its name and raises the totals to 2 of 5
        // areas and 18 + 30 = 48.
        host.Submit("SurfaceSurvey_Sample_Mun_Surface_MunMidlands", 30f);
        Host.Wait(0.6f);
        Assert.Contains("Mun: 2 / 5 areas explored, 48 / 352.5 science", host.PrintSidebar());
        Assert.Contains("▸ Midlands                            30 / 63", host.PrintSidebar());
    }

    [Fact]
    public void PointingAtASubmittedReportShowsTheFlavourTextPickedForItsPlace()
    {
        var host = OpenStarMap(); // Kerbin is selected first
        // The sidebar text ends in a newline, so the report is the second-to-last element of the
        // split.
        string Report() => host.PrintSidebar().Split('\n')[^2];
        host.SidebarArea("Grasslands").Q<Button>("header").Click();
        Engine.Tick();

        var observation = host.SidebarExperiment("Grasslands", "Crew Observation, Landed");
        observation.SendEvent(new PointerEnterEvent());
        Engine.Tick();
        // Pointing at a submitted experiment shows its flavour text; clicking one with no
        // submission shows the placeholder line instead.
        Assert.Equal("  Crew Observation (Grasslands, Landed): Grass, as far as the eye can see.", Report());
        observation.SendEvent(new PointerLeaveEvent());
        host.SidebarExperiment("Grasslands", "Radiation Scan, Low orbit").Click();
        Engine.Tick();
        Assert.Equal("  Radiation Scan (Grasslands, Low orbit): No field report has been filed here yet.", Report());
    }

    [Fact]
    public void ConvertersTurnABoolIntoDisplayAndArrowRotation()
    {
        var host = OpenStarMap(); // Kerbin is selected first, its areas closed
        var open = host.SidebarArea("Grasslands");
        var closed = host.SidebarArea("Shores");
        open.Q<Button>("header").Click();
        Engine.Tick();
        host.SidebarExperiment("Grasslands", "Crew Observation, Landed").Click(); // it has a field report
        Engine.Tick();

        // The clicked area shows its experiments with its arrow at 90 degrees; the closed area
        // stays None at 0, and selecting a reported experiment hides the hint.
        Assert.Equal((DisplayStyle.Flex, DisplayStyle.None), (open.Q("experiments").style.display.value, closed.Q("experiments").style.display.value));
        Assert.Equal(DisplayStyle.None, host.Sidebar.Q("report-hint").style.display.value);
        Assert.Equal((90f, 0f), (open.Q("arrow").style.rotate.value.angle.value, closed.Q("arrow").style.rotate.value.angle.value));
    }
}
