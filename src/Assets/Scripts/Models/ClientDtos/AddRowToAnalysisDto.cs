/*
 * Payload that adds one labelled row for the given flow, with string values keyed by integer.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class AddRowToAnalysisDto
{
    public Guid FlowId { get; set; }
    public string RowLabel { get; set; } = string.Empty;
    public Dictionary<int, string> Values { get; set; } = new();
}
