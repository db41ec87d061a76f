/*
 * Row edit addressed by RowIndex, where the label and values are nullable and may be left null.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class UpdateAnalysisRowDto
{
    public int RowIndex { get; set; }
    public string? RowLabel { get; set; }
    public Dictionary<int, string>? Values { get; set; }
}
