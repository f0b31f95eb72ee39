/*
 * Rebuilds a tree of Foldouts inside a container element each time Show is called with a new set
 * of body entries. Only bodies that have science, directly or through a descendant, are drawn.
 * Each body holds its child bodies first and then its areas, and each known area holds one row per
 * location. Expanded state is kept in a set of string keys that survives rebuilds. The foldouts'
 * change callbacks update that set, and CreateFoldout reads it back when it builds the next tree.
 * Headers show earned and possible science summed over the locations beneath them.
 */
using System.Collections.Generic;
using System.Linq;
using KERNEL.Ledger;
using KSP.Game.Science;
using UnityEngine;
using UnityEngine.UIElements;

namespace KERNEL.UI;

/// <summary>
/// Builds the science ledger tree into a container: the star at the root, bodies with their areas
/// beneath, and every research location with its earned and possible science. Expanded foldouts and the
/// scroll offset survive a rebuild.
/// </summary>
public class LedgerTreeView
{
    private readonly VisualElement _container;
    /// <summary>
    /// Keys are a body's BodyName, or "BodyName/AreaId" for a known area. Unknown areas are never
    /// stored here.
    /// </summary>
    private readonly HashSet<string> _expanded = [];
    /// <summary>
    /// Set after the first Show, so stars are expanded by default only once. After that the user's
    /// own toggles decide.
    /// </summary>
    private bool _hasShown;

    private enum RowIcon { Star, Planet, Orbit, Cloud, Horizon, Flask }

    public LedgerTreeView(VisualElement container)
    {
        _container = container;
    }

    public void Show(IEnumerable<BodyEntry> roots)
    {
        var bodies = roots.ToList();
        if (!_hasShown)
        {
            foreach (var star in bodies.Where(b => b.IsStar))
                _expanded.Add(star.BodyName);
            _hasShown = true;
        }

        // If the container is not a ScrollView, the offset is zero and no restore is scheduled.
        ScrollView scroll = _container as ScrollView;
        Vector2 scrollOffset = scroll?.scrollOffset ?? Vector2.zero;
        _container.Clear();
        foreach (var body in bodies.Where(HasAnyScience))
            _container.Add(BuildBody(body));
        // The saved offset is reapplied through the element's scheduler, so it runs after this
        // call and after the new children have been added.
        scroll?.schedule.Execute(() => scroll.scrollOffset = scrollOffset);
    }

    /// <summary>
    /// This is recursive, so a body with no science of its own is still shown when any descendant
    /// has some.
    /// </summary>
    private static bool HasAnyScience(BodyEntry body) =>
        body.HasScience || body.Children.Any(HasAnyScience);

    private VisualElement BuildBody(BodyEntry body)
    {
        // The list is built once because it feeds both the header totals and the area foldouts.
        List<AreaEntry> areas = body.ShownAreas().ToList();
        // The body total counts only its own areas' locations, not those of child bodies. For
        // example, areas at 3/10 and 2/5 give a header of "5 / 15".
        var foldout = CreateFoldout(
            body.BodyName,
            body.DisplayName,
            areas.SelectMany(a => a.ShownLocations),
            "kernel-body");
        AddFoldoutIcon(foldout, body.IsStar ? RowIcon.Star : RowIcon.Planet);
        foreach (var child in body.Children.Where(HasAnyScience))
            foldout.Add(BuildBody(child));
        foreach (var area in areas)
            foldout.Add(BuildAreaOrUnknown(body, area));
        return foldout;
    }

    private VisualElement BuildAreaOrUnknown(BodyEntry body, AreaEntry area) =>
        area.IsKnown ? BuildArea(body, area) : BuildUnknownArea(area);

    private static VisualElement BuildUnknownArea(AreaEntry area)
    {
        List<LocationEntry> locations = area.ShownLocations.ToList();
        var foldout = new Foldout { text = Localization.Translate(Localization.UnknownArea), value = false };
        foldout.AddToClassList("kernel-area");
        foldout.AddToClassList("kernel-area--unknown");
        AddFoldoutIcon(foldout, AreaIcon(area));
        // The total is appended inside the header toggle, so it sits on the same line as the
        // title.
        foldout.Q<Toggle>()?.Add(CreateValueLabel(
            locations.Sum(l => l.Earned),
            locations.Sum(l => l.Possible)));
        var dash = new Label("-");
        dash.AddToClassList("kernel-area--unknown__dash");
        // The dash is put into the arrow's checkmark element. If that element is not found,
        // nothing is added.
        foldout.Q(className: "unity-foldout__checkmark")?.Add(dash);
        // Any attempt to open the foldout is undone without raising a further event, so an unknown
        // area stays collapsed.
        foldout.RegisterValueChangedCallback(evt =>
        {
            if (evt.target == foldout && evt.newValue)
                foldout.SetValueWithoutNotify(false);
        });
        return foldout;
    }

    private VisualElement BuildArea(BodyEntry body, AreaEntry area)
    {
        var locations = area.ShownLocations.ToList();
        var foldout = CreateFoldout(
            $"{body.BodyName}/{area.Id}",
            area.DisplayName,
            locations,
            "kernel-area");
        AddFoldoutIcon(foldout, AreaIcon(area));
        foreach (var location in locations)
            foldout.Add(BuildRow(location, !area.IsWholeBody));
        return foldout;
    }

    private static VisualElement BuildRow(LocationEntry location, bool showSituation)
    {
        var row = new VisualElement();
        row.AddToClassList("kernel-row");
        if (location.IsComplete)
            row.AddToClassList("kernel-row--complete");
        row.Add(CreateIcon(RowIcon.Flask));

        var name = new Label(Localization.Translate(location.Experiment.DisplayName, location.Experiment.ExperimentID));
        name.AddToClassList("kernel-row__name");
        row.Add(name);

        if (showSituation)
        {
            var situation = new Label(location.Location.ScienceSituation.GetTranslatedDescription());
            situation.AddToClassList("kernel-row__situation");
            row.Add(situation);
        }

        row.Add(CreateValueLabel(location.Earned, location.Possible));
        return row;
    }

    private Foldout CreateFoldout(string key, string title, IEnumerable<LocationEntry> locations, string className)
    {
        // The initial open state comes from the saved keys, which is how expansion survives a
        // rebuild.
        var foldout = new Foldout { text = title, value = _expanded.Contains(key) };
        foldout.AddToClassList(className);
        var locationList = locations.ToList();
        foldout.Q<Toggle>()?.Add(CreateValueLabel(
            locationList.Sum(l => l.Earned),
            locationList.Sum(l => l.Possible)));
        foldout.RegisterValueChangedCallback(evt =>
        {
            // Change events bubble up from nested foldouts. Without this check, toggling a child
            // would add or remove the parent's key.
            if (evt.target != foldout) return;
            if (evt.newValue) _expanded.Add(key);
            else _expanded.Remove(key);
        });
        return foldout;
    }

    /// <summary>
    /// The cloud icon is used only for a whole-body area whose Id is exactly "Atmosphere". Other
    /// non-orbit areas get the horizon icon.
    /// </summary>
    private static RowIcon AreaIcon(AreaEntry area) =>
        area.IsOrbit ? RowIcon.Orbit :
            area.IsWholeBody && area.Id == "Atmosphere" ? RowIcon.Cloud :
            RowIcon.Horizon;

    private static VisualElement CreateIcon(RowIcon icon)
    {
        var element = new VisualElement();
        element.AddToClassList("kernel-icon");
        // For example, RowIcon.Flask produces the class "kernel-icon--flask".
        element.AddToClassList($"kernel-icon--{icon.ToString().ToLowerInvariant()}");
        return element;
    }

    /// <summary>Inserts a small type icon just before a foldout's label text.</summary>
    private static void AddFoldoutIcon(Foldout foldout, RowIcon icon)
    {
        var label = foldout.Q<Label>(className: "unity-foldout__text");
        var parent = label?.parent;
        // The icon goes in at the label's own index, so it ends up just before the text. If the
        // label is missing, nothing is inserted.
        parent?.Insert(parent.IndexOf(label), CreateIcon(icon));
    }

    private static Label CreateValueLabel(float earned, float possible)
    {
        // "#,0.#" groups thousands and keeps at most one decimal, using the current culture. For
        // example, 1234.56 and 5000 give "1,234.6 / 5,000", and 0 gives "0".
        var value = new Label($"{earned:#,0.#} / {possible:#,0.#}");
        value.AddToClassList("kernel-value");
        return value;
    }
}
