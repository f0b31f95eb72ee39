using UnityEngine;
using UnityEngine.UIElements;

namespace KERNEL.UI;

/// <summary>
/// Places a UI Toolkit element over a UGUI <see cref="RectTransform"/>: the target's world
/// corners are mapped to screen points through its root canvas's camera (none for a
/// screen-space overlay canvas), then into the panel's own space.
/// </summary>
internal sealed class UguiRect
{
    private RectTransform _target;
    private Camera _camera;

    public RectTransform Target
    {
        get => _target;
        set
        {
            _target = value;
            var canvas = value != null ? value.GetComponentInParent<Canvas>()?.rootCanvas : null;
            // Overlay canvases map world to screen with a null camera; other modes need the
            // canvas's world camera.
            _camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }
    }

    /// <summary>
    /// The target's rect in <paramref name="panel"/>'s own space, top-left origin;
    /// false while there is no target or panel.
    /// </summary>
    public bool TryGetPanelRect(IPanel panel, out Rect rect)
    {
        rect = default;
        if (_target == null || panel == null) return false;

        // Screen points run bottom-left; panel space (and uGUI) top-left.
        _target.GetWorldCorners(_corners);
        // World corners come bottom-left, top-left, top-right, bottom-right; after the flip,
        // top-left gives the minimum and bottom-right the maximum.
        var min = ToPanel(panel,   RectTransformUtility.WorldToScreenPoint(_camera, _corners[1]));
        var max = ToPanel(panel,   RectTransformUtility.WorldToScreenPoint(_camera, _corners[3]));

        rect = Rect.MinMaxRect(min.x, min.y,  max.x, max.y);
        return true;
    }

    private static Vector2 ToPanel(IPanel panel, Vector2 screenPoint) =>
        RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPoint.x, Screen.height - screenPoint.y));

    public static void Place(VisualElement element, Rect rect)
    {
        element.style.left = rect.x;
        element.style.top = rect.y;
        element.style.width = rect.width;
        element.style.height = rect.height;
    }

    /// <summary>
    /// Reused on every call to avoid allocating corners each time.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
}
