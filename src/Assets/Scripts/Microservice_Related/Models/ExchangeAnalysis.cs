/*
 * Data model for an exchange analysis owned by one user. It holds lists of source and sink ids, a
 * reason text for each id, and answers keyed by an integer question key.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ExchangeAnalysis
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public Guid OwnerId { get; set; }

    public List<Guid> Sources { get; set; } = new List<Guid>();
    public List<Guid> Sinks { get; set; } = new List<Guid>();

    // Keyed by the string form of the Guid.
    public Dictionary<string, string> SourceReasons { get; set; } = new Dictionary<string, string>();
    /// <summary>
    /// Like SourceReasons, this is keyed by the Guid's string form, and this class does not keep
    /// its entries in step with the Sinks list.
    /// </summary>
    public Dictionary<string, string> SinkReasons { get; set; } = new Dictionary<string, string>();

    public Dictionary<int, string> QuestionAnswers { get; set; } = new Dictionary<int, string>();
}
