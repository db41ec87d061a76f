/*
 * Bundles a Renriren's HoloMap with its four analyses. Each analysis is nullable, so a Renriren
 * can arrive without any of them, while HoloMap is not marked nullable.
 */
using System;

[Serializable]
public class FullRenrirenDto
{
    public Guid Id { get; set; }
    public FullHoloMapDto HoloMap { get; set; }
    public FullExchangeAnalysisDto? ExchangeAnalysis { get; set; }
    public ImpactAnalysis? ImpactAnalysis { get; set; }
    public ValueCreationAnalysis? ValueCreationAnalysis { get; set; }
    public NewFlowCreationAnalysis? NewFlowCreationAnalysis { get; set; }
}
