using UnityEngine;

/// <summary>
/// Button oben links in der Map, der in der Innovationsanalyse die Übersicht aller Antworten
/// (<see cref="InnovationOverviewPrompt"/>) öffnet. Nur in dieser Ansicht sichtbar.
/// </summary>
public static class InnovationOverviewButtonView
{
    private const float Width = 180f;

    public static void Create(RectTransform parent)
    {
        MapViewButton.Create(parent, "InnovationOverviewButton", Width,
            mode => mode == RENRIRENViewMode.InnovationAnalysis,
            InnovationOverviewPrompt.Show, labelKey: "overview");
    }
}
