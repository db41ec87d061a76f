using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Settings;

[Serializable]
public class InnovationQuestionOptions
{
    public string[] de = Array.Empty<string>();
    public string[] en = Array.Empty<string>();
}

[Serializable]
public class InnovationQuestion
{
    public LocalizedText body = new LocalizedText();
    public InnovationQuestionOptions options = new InnovationQuestionOptions();

    public string Body => InnovationQuestionData.CurrentLanguageIsGerman ? body.de : body.en;

    public string[] Options => InnovationQuestionData.CurrentLanguageIsGerman ? options.de : options.en;

    /// <summary>
    /// Follows the current language: if the de and en arrays differ in length, the same question
    /// can switch between rating and free text when the locale changes.
    /// </summary>
    public bool RequiresRating => Options != null && Options.Length > 0;
}

/// <summary>
/// Strukturierter Datensatz der Innovations-Fragen.
/// Liegt als Textressource <c>Assets/Resources/InnovationQuestions.json</c> vor. Jede Frage transportiert
/// die lokalisierte Frage und die lokalisierten Antwortoptionen (z. B. die Bewertungsoptionen einer
/// Skalenfrage). Fragen ohne Optionen sind
/// <see cref="InnovationQuestion.RequiresRating"/> == <c>false</c> und verlangen stattdessen ein Freitext-Feld.
/// Der Zugriff erfolgt über <see cref="InnovationQuestionSource"/>.
/// </summary>
[Serializable]
public class InnovationQuestionData
{
    private const string ResourceName = "InnovationQuestions";
    private static InnovationQuestionData cached;

    public List<InnovationQuestion> questions = new List<InnovationQuestion>();

    public static InnovationQuestionData Load()
    {
        // The first result is kept for the rest of the session, including the empty set created
        // when the resource is missing, so a missing file is logged once and never loaded again.
        if (cached != null)
            return cached;

        var json = Resources.Load<TextAsset>(ResourceName);
        if (json == null)
        {
            Debug.LogError("[InnovationQuestionData] InnovationQuestions.json nicht in Resources gefunden!");
            cached = new InnovationQuestionData();
            return cached;
        }
        cached = JsonUtility.FromJson<InnovationQuestionData>(json.text);
        return cached;
    }

    public int Count => questions?.Count ?? 0;
    public InnovationQuestion this[int index] => questions[index];

    /// <summary>
    /// Rating-Fragen gelten als beantwortet, sobald eine Antwortoption gewählt wurde; offene Fragen
    /// (keine Optionen) zählen als beantwortet, sobald der Freitext des Nutzers nicht leer ist.
    /// </summary>
    public static bool IsAnswered(InnovationQuestion question, Guid flowId, int questionIndex)
    {
        // Without a manager instance the lookup yields null, so the question counts as unanswered.
        // Free text needs at least one non-whitespace character, while a stored rating only needs
        // to be non-empty.
        if (!question.RequiresRating)
            return !string.IsNullOrWhiteSpace(RENRIRENManager.Instance?.GetInnovationText(flowId, questionIndex));
        
        return !string.IsNullOrEmpty(RENRIRENManager.Instance?.GetInnovationRating(flowId, questionIndex));
    }

    public bool IsComplete(Guid flowId)
    {
        // An empty question set, for example after the resource failed to load, counts as
        // complete.
        for (int i = 0; i < Count; i++)
            if (!IsAnswered(questions[i], flowId, i))
                return false;
        return true;
    }

    public static bool CurrentLanguageIsGerman
    {
        get
        {
            var language = "en";
            if (LocalizationSettings.SelectedLocale != null)
                language = LocalizationSettings.SelectedLocale.Identifier.Code.Substring(0, 2).ToLower();
            return language == "de";
        }
    }
}

/// <summary>
/// Fragenquelle für die MAD-Innovationsbewertung (siehe <see cref="InnovationQuestionData"/>).
/// Liefert Anzahl, Text, Optionen, Antworttyp und gespeicherte Antworten der Fragen.
/// </summary>
public class InnovationQuestionSource : IFlowQuestionSource
{
    public static readonly InnovationQuestionSource Instance = new InnovationQuestionSource();

    InnovationQuestionSource() { }

    private static InnovationQuestionData Data => InnovationQuestionData.Load();

    public int Count => Data.Count;

    public string PlaceholderKey => "innovation_answer_placeholder";

    public string GetBody(int index) => Data[index].Body;

    public bool RequiresRating(int index) => Data[index].RequiresRating;

    public string[] GetOptions(int index) => Data[index].Options;

    /// <summary>
    /// Every innovation question must be answered; none may be skipped.
    /// </summary>
    public bool IsAnswerOptional(int index) => false;

    public bool IsAnswered(Guid flowId, int index) => InnovationQuestionData.IsAnswered(Data[index], flowId, index);

    public bool IsComplete(Guid flowId) => Data.IsComplete(flowId);

    public string GetRating(Guid flowId, int index) =>
        RENRIRENManager.Instance?.GetInnovationRating(flowId, index) ?? string.Empty;

    public string GetText(Guid flowId, int index) =>
        RENRIRENManager.Instance?.GetInnovationText(flowId, index) ?? string.Empty;

    public void SetAnswer(Guid flowId, int index, string ratingIndex, string text) =>
        RENRIRENManager.Instance?.SetInnovationAnswer(flowId, index, ratingIndex, text);
}
