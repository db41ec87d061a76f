using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stands in for the Innovation Analysis panel while no analysis is being displayed; the innovation
/// questionnaire and its review dock into it (<see cref="InnovationFlowPrompt"/>,
/// <see cref="InnovationFlowReviewPrompt"/>).
///
/// It copies the given panel's geometry so the window keeps its place and size.
/// The innovation twin of <see cref="ImpactEmptyPanelView"/>.
/// </summary>
public class InnovationEmptyPanelView : MonoBehaviour
{
    private static readonly Color PanelColor = new(0.8207547f, 0.9341975f, 1f, 0.392f);

    public static InnovationEmptyPanelView Instance { get; private set; }

    public static InnovationEmptyPanelView Create(RectTransform parent, RectTransform geometry)
    {
        var go = new GameObject("InnovationEmptyPanel", typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = geometry.anchorMin;
        rt.anchorMax = geometry.anchorMax;
        rt.pivot = geometry.pivot;
        rt.anchoredPosition = geometry.anchoredPosition;
        rt.sizeDelta = geometry.sizeDelta;
        rt.localScale = geometry.localScale;

        var image = go.AddComponent<Image>();
        image.color = PanelColor;
        image.raycastTarget = true;

        return go.AddComponent<InnovationEmptyPanelView>();
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
