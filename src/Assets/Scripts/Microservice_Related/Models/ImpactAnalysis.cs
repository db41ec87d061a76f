/*
 * Data model for an impact analysis owned by one user, with the time and id of its last modifier.
 * It is a table of TableRowFilled rows, the same row type used by the value creation and new-flow
 * creation analyses.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ImpactAnalysis
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public Guid OwnerId { get; set; }

    public DateTime? LastModifiedAt { get; set; }
    public Guid? LastModifierId { get; set; }

    public List<TableRowFilled> Rows { get; set; } = new List<TableRowFilled>();
}

[Serializable]
public class TableRowFilled
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FlowId { get; set; }
    public string RowLabel { get; set; } = string.Empty;
    /// <summary>
    /// Index is stored separately from the row's position in Rows.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Cell texts are keyed by an integer.
    /// </summary>
    public Dictionary<int, string> Values { get; set; } = new Dictionary<int, string>();
}
