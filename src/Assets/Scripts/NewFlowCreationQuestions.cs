/*
 * Loads the question set for new flow and role creation from a Resources text asset once, then
 * serves it through a singleton question source. The source reads and writes the answers through
 * RENRIRENManager.Instance, keyed by flow id and question index. Body and option text follow the
 * currently selected locale. Indices 3 and 4 are optional naming questions: they count as answered
 * once submitted, and saving them also renames the flow or role.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Settings;

[Serializable]
public class NewFlowCreationQuestionOptions
{
    public string[] de = Array.Empty<string>();
    public string[] en = Array.Empty<string>();
}

[Serializable]
public class NewFlowCreationQuestion
{
    public LocalizedText body = new LocalizedText();
    public NewFlowCreationQuestionOptions options = new NewFlowCreationQuestionOptions();

    public string Body => NewFlowCreationQuestionData.CurrentLanguageIsGerman ? body.de : body.en;

    public string[] Options => NewFlowCreationQuestionData.CurrentLanguageIsGerman ? options.de : options.en;

    /// <summary>
    /// A null or empty option array for the current language makes this a free-text question.
    /// </summary>
    public bool RequiresRating => Options != null && Options.Length > 0;
}

/// <summary>
/// Strukturierter Datensatz der MAD-Fragen zur Erstellung eines neuen Flows und einer neuen Rolle.
/// Liegt als Textressource <c>Assets/Resources/NewFlowAndRoleCreation.json</c> vor. Jede Frage transportiert
/// die lokalisierte Frage und die lokalisierten Antwortoptionen (z. B. die Bewertungsoptionen einer
/// Skalenfrage). Fragen ohne Optionen sind
/// <see cref="NewFlowCreationQuestion.RequiresRating"/> == <c>false</c> und verlangen stattdessen ein Freitext-Feld.
/// Der Zugriff erfolgt über <see cref="NewFlowCreationQuestionSource"/>.
/// </summary>
[Serializable]
public class NewFlowCreationQuestionData
{
    private const string ResourceName = "NewFlowAndRoleCreation";

    /// <summary>Index der optionalen Frage nach dem Namen des neuen Flows.</summary>
    public const int NewFlowNameQuestionIndex = 3;
    /// <summary>Index der optionalen Frage nach dem Namen der neuen Rolle.</summary>
    public const int NewRoleNameQuestionIndex = 4;

    /// <summary>
    /// Identifies a question by its position in the list, not by its content, so reordering the
    /// JSON changes which questions are optional.
    /// </summary>
    public static bool IsOptionalNamingQuestion(int questionIndex) =>
        questionIndex == NewFlowNameQuestionIndex || questionIndex == NewRoleNameQuestionIndex;

    private static NewFlowCreationQuestionData cached;

    public List<NewFlowCreationQuestion> questions = new List<NewFlowCreationQuestion>();

    /// <summary>
    /// After the first call, every call returns the same cached instance. The empty fallback is
    /// cached too, so a missing resource logs the error only once and Count stays 0.
    /// </summary>
    public static NewFlowCreationQuestionData Load()
    {
        if (cached != null)
            return cached;

        var json = Resources.Load<TextAsset>(ResourceName);
        if (json == null)
        {
            Debug.LogError("[NewFlowCreationQuestionData] NewFlowAndRoleCreation.json nicht in Resources gefunden!");
            cached = new NewFlowCreationQuestionData();
            return cached;
        }
        cached = JsonUtility.FromJson<NewFlowCreationQuestionData>(json.text);
        return cached;
    }

    /// <summary>
    /// Null-safe in case deserialization leaves the list null.
    /// </summary>
    public int Count => questions?.Count ?? 0;
    /// <summary>
    /// Out-of-range indices throw from List, so callers keep index within 0..Count-1.
    /// </summary>
    public NewFlowCreationQuestion this[int index] => questions[index];

    public static bool IsAnswered(NewFlowCreationQuestion question, Guid flowId, int questionIndex)
    {
        // The naming check runs before the rating or text check, so a submitted but blank name
        // still counts as answered.
        if (IsOptionalNamingQuestion(questionIndex))
            return RENRIRENManager.Instance?.HasNewFlowCreationAnswerBeenSubmitted(flowId, questionIndex) ?? false;
        // Whitespace-only text counts as unanswered, while a rating only needs to be non-empty.
        // Without a manager instance, every question reads as unanswered.
        if (!question.RequiresRating)
            return !string.IsNullOrWhiteSpace(RENRIRENManager.Instance?.GetNewFlowCreationText(flowId, questionIndex));
        return !string.IsNullOrEmpty(RENRIRENManager.Instance?.GetNewFlowCreationRating(flowId, questionIndex));
    }

    public bool IsComplete(Guid flowId)
    {
        // Returns at the first unanswered question. An empty question list counts as complete.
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
            // Only the first two letters of the locale code are compared, so "de-AT" becomes "de"
            // and counts as German. A null locale falls back to English.
            if (LocalizationSettings.SelectedLocale != null)
                language = LocalizationSettings.SelectedLocale.Identifier.Code.Substring(0, 2).ToLower();
            return language == "de";
        }
    }
}

/// <summary>
/// Fragenquelle für die Phase „Neuer Flow und neue Rolle“ (siehe <see cref="NewFlowCreationQuestionData"/>).
/// Liefert Anzahl, Text, Optionen, Antworttyp und gespeicherte Antworten der Fragen.
/// </summary>
public class NewFlowCreationQuestionSource : IFlowQuestionSource
{
    /// <summary>
    /// The private constructor below makes this the only instance.
    /// </summary>
    public static readonly NewFlowCreationQuestionSource Instance = new NewFlowCreationQuestionSource();

    NewFlowCreationQuestionSource() { }

    /// <summary>
    /// Calls Load on every access, which returns the cached data after the first load.
    /// </summary>
    private static NewFlowCreationQuestionData Data => NewFlowCreationQuestionData.Load();

    public int Count => Data.Count;

    public string PlaceholderKey => "newflow_answer_placeholder";

    public string GetBody(int index) => Data[index].Body;

    public bool RequiresRating(int index) => Data[index].RequiresRating;

    public string[] GetOptions(int index) => Data[index].Options;

    /// <summary>
    /// Only the two naming indices are optional. Every other question is required.
    /// </summary>
    public bool IsAnswerOptional(int index) => NewFlowCreationQuestionData.IsOptionalNamingQuestion(index);

    public bool IsAnswered(Guid flowId, int index) =>
        NewFlowCreationQuestionData.IsAnswered(Data[index], flowId, index);

    public bool IsComplete(Guid flowId) => Data.IsComplete(flowId);

    public string GetRating(Guid flowId, int index) =>
        RENRIRENManager.Instance?.GetNewFlowCreationRating(flowId, index) ?? string.Empty;

    public string GetText(Guid flowId, int index) =>
        RENRIRENManager.Instance?.GetNewFlowCreationText(flowId, index) ?? string.Empty;

    /// <summary>
    /// The answer is stored first. For the two naming questions, the same text is then applied as
    /// the new flow or role name.
    /// </summary>
    public void SetAnswer(Guid flowId, int index, string ratingIndex, string text)
    {
        RENRIRENManager.Instance?.SetNewFlowCreationAnswer(flowId, index, ratingIndex, text);
        if (index == NewFlowCreationQuestionData.NewFlowNameQuestionIndex)
            RENRIRENManager.Instance?.ApplyNewFlowCreationFlowName(flowId, text);
        else if (index == NewFlowCreationQuestionData.NewRoleNameQuestionIndex)
            RENRIRENManager.Instance?.ApplyNewFlowCreationRoleName(flowId, text);
    }
}
