using UnityEngine;

/// <summary>
/// Button oben links in der Map, der in der Wirkungsanalyse die Übersicht aller Antworten
/// (<see cref="ImpactOverviewPrompt"/>) öffnet. Nur in dieser Ansicht sichtbar.
/// </summary>
public static class ImpactOverviewButtonView
{
    private const float Width = 180f;

    public static void Create(RectTransform parent)
    {
        MapViewButton.Create(parent, "ImpactOverviewButton", Width,
            mode => mode == RENRIRENViewMode.ImpactAnalysis,
            ImpactOverviewPrompt.Show, labelKey: "overview");
    }
}
