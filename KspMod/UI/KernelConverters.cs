/*
 * Registers three named converter groups that the window's bindings look up by name. Register has
 * to run before any binding uses these names, and it does the work once per process, however often
 * it is called. Each group holds a single bool converter.
 */
using UnityEngine.UIElements;

namespace KERNEL.UI;

/// <summary>Converter groups used by the window's bindings: visibility from a bool, inverted visibility,
/// and the rotation of an open/closed arrow.</summary>
internal static class KernelConverters
{
    public const string BoolToDisplay         = "KernelBoolToDisplay";
    public const string InvertedBoolToDisplay = "KernelInvertedBoolToDisplay";
    public const string BoolToOpenArrow       = "KernelBoolToOpenArrow";

    private static bool _registered;

    public static void Register()
    {
        // Later calls return at once, so each group name is registered at most once.
        if (_registered) return;

        // The flag is set before any group is registered, so if one registration throws, later
        // calls will not retry.
        _registered = true;

        var group = new ConverterGroup(BoolToDisplay);
        group.AddConverter((ref bool value) => new StyleEnum<DisplayStyle>(value ? DisplayStyle.Flex : DisplayStyle.None));
        ConverterGroups.RegisterConverterGroup(group);
        var hidden = new ConverterGroup(InvertedBoolToDisplay);
        // This is the mirror of the group above: true hides the element and false shows it.
        hidden.AddConverter((ref bool value) => new StyleEnum<DisplayStyle>(value ? DisplayStyle.None : DisplayStyle.Flex));
        ConverterGroups.RegisterConverterGroup(hidden);
        var open = new ConverterGroup(BoolToOpenArrow);
        // True turns the arrow 90 degrees (open) and false leaves it at 0 (closed).
        open.AddConverter((ref bool value) => new StyleRotate(new Rotate(new Angle(value ? 90f : 0f))));
        ConverterGroups.RegisterConverterGroup(open);
    }
}
