/// <summary>Die Ansichten des RENRIREN-Tools; Map ist die Startansicht.</summary>
public enum RENRIRENViewMode
{
    Map,
    ExchangeAnalysis,
    ImpactAnalysis,
    InnovationAnalysis
}
