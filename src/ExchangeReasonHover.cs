/*
 * Shows the shared reason tooltip for this element on pointer enter, using text fetched from
 * TextProvider at that moment, and shows nothing when the text is null or blank. It hides the
 * tooltip on exit or on disable, and only when this element owns it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class ExchangeReasonHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Func<string> TextProvider;

    public void OnPointerEnter(PointerEventData eventData)
    {
        string text = TextProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(text)) return;
        ExchangeReasonTooltip.Show((RectTransform)transform, text);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        ExchangeReasonTooltip.Hide((RectTransform)transform);
    }

    private void OnDisable()
    {
        ExchangeReasonTooltip.Hide((RectTransform)transform);
    }
}
