/*
 * Full exchange analysis with its source and sink roles, reasons keyed by string and answers keyed
 * by integer. Each collection starts as an empty instance when the object is constructed.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class FullExchangeAnalysisDto
{
    public Guid Id { get; set; }
    public List<Role> Sources { get; set; } = new();
    public List<Role> Sinks { get; set; } = new();
    public Dictionary<string, string> SourceReasons { get; set; } = new();
    public Dictionary<string, string> SinkReasons { get; set; } = new();
    public Dictionary<int, string> QuestionAnswers { get; set; } = new();
}
