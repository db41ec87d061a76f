/*
 * Data model that ties a principle number and an owner to one holo map and one each of the
 * exchange, impact, value creation and new-flow creation analyses, all by id.
 */
using System;

[Serializable]
public class RENRIREN
{
    public Guid Id { get; set; } = Guid.NewGuid();
    
    public int Principle { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    
    public Guid OwnerId { get; set; }
    public Guid HoloMapId { get; set; }
    public Guid ExchangeAnalysisId { get; set; }
    public Guid ImpactAnalysisId { get; set; }
    public Guid ValueCreationAnalysisId { get; set; }
    public Guid NewFlowCreationAnalysisId { get; set; }

}
