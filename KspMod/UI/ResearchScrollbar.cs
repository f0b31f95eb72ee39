/*
 * Turns left-button presses and drags on the scrollbar track into local x coordinates and passes
 * them to the research tab. Releasing the pointer ends the interaction. Tab must be assigned
 * first, because every handler does nothing while it is null.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace KERNEL.UI;

/// <summary>Click-to-position and drag handling for the research scrollbar track.</summary>
public class ResearchScrollbar : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    private ResearchTab _tab;

    public ResearchTab Tab { set => _tab = value; }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (TryGetX(eventData, out float x)) _tab.OnScrollbarDown(x);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (TryGetX(eventData, out float x)) _tab.OnScrollbarDrag(x);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Release is not filtered by mouse button, unlike press and drag.
        if (_tab != null) _tab.OnScrollbarUp();
    }

    private bool TryGetX(PointerEventData eventData, out float x)
    {
        x = 0;
        if (_tab == null || eventData.button != PointerEventData.InputButton.Left) return false;
        // The x value is in this RectTransform's local space, measured from its pivot. Callers use
        // it only when the conversion succeeds.
        bool hit = RectTransformUtility.ScreenPointToLocalPointInRectangle(
            (RectTransform)transform, eventData.position, eventData.pressEventCamera, out var local);
        x = local.x;
        return hit;
    }
}
