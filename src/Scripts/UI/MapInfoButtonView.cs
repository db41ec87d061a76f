using UnityEngine;

/// <summary>
/// "i"-Button oben links in der Map: öffnet die Bedienungshilfe der gerade gezeigten Ansicht –
/// in der Map-Ansicht <see cref="MapControlsInfoPrompt"/>, in der Wertaustauschanalyse
/// <see cref="MapExchangeInfoPrompt"/>. In den übrigen Ansichten gibt es keine Hilfe und keinen Button.
/// </summary>
public static class MapInfoButtonView
{
    private const float Size = 44f;

    public static void Create(RectTransform parent)
    {
        MapViewButton.Create(parent, "MapInfoButton", Size,
            mode => mode == RENRIRENViewMode.Map || mode == RENRIRENViewMode.ExchangeAnalysis,
            ShowInfo, labelKey: null, fixedText: "i");
    }

    private static void ShowInfo()
    {
        if (RENRIRENViewController.Mode == RENRIRENViewMode.ExchangeAnalysis)
            MapExchangeInfoPrompt.Show();
        else
            MapControlsInfoPrompt.Show();
    }
}
