/*
 * Data model for a host's diary, kept as a list of pages. Each page holds a problem, an optional
 * question and optional audio references, and each of those has its own nullable entry time.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

[Serializable]
public class Diary
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid HostId { get; set; }

    public List<DiaryPage> Pages { get; set; } = new();
}

[Serializable]
public class DiaryPage
{
    public string Problem { get; set; }

    public DateTime? ProblemEnteredAt { get; set; }

    [CanBeNull]
    public string Question { get; set; }

    public DateTime? QuestionEnteredAt { get; set; }

    [CanBeNull]
    public string AudioFileName { get; set; }

    [CanBeNull]
    public string ContextAudioPath { get; set; }

    [CanBeNull]
    public string ContextAudioContent { get; set; }

    public DateTime? AudioEnteredAt { get; set; }
}
