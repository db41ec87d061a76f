using System;

/// <summary>
/// Gemeinsame Fragenquelle für die Fragen-Prompts eines Flows (Innovation, neue Flows und Rollen):
/// Anzahl, Text, Optionen, Antworttyp und gespeicherte Antworten der Fragen.
/// </summary>
public interface IFlowQuestionSource
{
    int Count { get; }

    string PlaceholderKey { get; }

    string GetBody(int index);

    bool RequiresRating(int index);

    string[] GetOptions(int index);

    bool IsAnswerOptional(int index);

    bool IsAnswered(Guid flowId, int index);

    bool IsComplete(Guid flowId);

    string GetRating(Guid flowId, int index);

    string GetText(Guid flowId, int index);

    void SetAnswer(Guid flowId, int index, string ratingIndex, string text);
}
