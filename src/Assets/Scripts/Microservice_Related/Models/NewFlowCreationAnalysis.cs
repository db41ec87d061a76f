/*
 * Data model for a new-flow creation analysis owned by one user, holding TableRowFilled rows like
 * the impact analysis.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class NewFlowCreationAnalysis
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    
    public Guid OwnerId { get; set; }

    public List<TableRowFilled> Rows { get; set; } = new List<TableRowFilled>();
}
