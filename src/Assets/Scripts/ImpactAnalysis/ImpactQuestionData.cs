/*
 * Loads the impact-analysis questions once from a JSON text asset in Resources and checks, per
 * flow, whether each question or the whole set has been filled in. Load caches one shared
 * instance. Each question picks its German or English text and options from the selected locale on
 * every read. A question with options in the current language is checked for a stored rating; any
 * other question is checked for stored free text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

// Datenhaltung für die Wirkungsanalyse-Fragen, deserialisiert aus
// ImpactAnalysisQuestions.json.

[Serializable]
public class ImpactQuestionOptions
{
    public string[] de = Array.Empty<string>();
    public string[] en = Array.Empty<string>();
}

[Serializable]
public class ImpactQuestion
{
    public LocalizedText body = new LocalizedText();
    public ImpactQuestionOptions options = new ImpactQuestionOptions();

    // Text je nach gewählter Sprache.
    public string Body => ImpactQuestionData.CurrentLanguageIsGerman ? body.de : body.en;

    public string[] Options => ImpactQuestionData.CurrentLanguageIsGerman ? options.de : options.en;

    /// <summary>
    /// This is decided per language, so a question with German options but no English ones needs a
    /// rating only while German is selected.
    /// </summary>
    public bool RequiresRating => Options != null && Options.Length > 0;
}

[Serializable]
public class ImpactQuestionData
{
    private const string ResourceName = "ImpactAnalysisQuestions";

    private static ImpactQuestionData cached;

    public static ImpactQuestionData Load()
    {
        if (cached != null)
            return cached;

        TextAsset asset = Resources.Load<TextAsset>(ResourceName);
        // A missing asset still caches an empty instance, so later calls return it without
        // retrying or logging again, and Count is zero.
        if (asset == null)
        {
            Debug.LogError($"[ImpactQuestionData] {ResourceName}.json nicht in Resources gefunden!");
            cached = new ImpactQuestionData();
            return cached;
        }

        cached = JsonUtility.FromJson<ImpactQuestionData>(asset.text);
        return cached;
    }

    public int Count => questions?.Count ?? 0;
    public ImpactQuestion this[int index] => questions[index];

    public static bool CurrentLanguageIsGerman
    {
        get
        {
            // Without a selected locale the code stays "en". With one, its first two letters are
            // lower-cased, so "de-AT" gives "de" and true, and "en-US" gives "en" and false.
            string code = "en";
            Locale locale = LocalizationSettings.SelectedLocale;
            if (locale != null)
                code = locale.Identifier.Code.Substring(0, 2).ToLower();
            return code == "de";
        }
    }

    public List<ImpactQuestion> questions = new List<ImpactQuestion>();

    // Prüft, ob eine Frage für den angegebenen Flow ausgefüllt ist: Rating
    // oder eine nicht-leere Antwort.
    public static bool IsAnswered(ImpactQuestion question, System.Guid flowId, int questionIndex)
    {
        // If the manager instance is null, the ?. operator yields null, so the question counts as
        // unanswered.
        if (question.RequiresRating)
            return !string.IsNullOrEmpty(RENRIRENManager.Instance?.GetImpactRating(flowId, questionIndex));
        return !string.IsNullOrWhiteSpace(RENRIRENManager.Instance?.GetImpactText(flowId, questionIndex));
    }

    // Prüft, ob alle Fragen für den angegebenen Flow ausgefüllt sind.
    public bool IsComplete(System.Guid flowId)
    {
        // With no questions the loop never runs and the set counts as complete.
        for (int i = 0; i < Count; i++)
        {
            if (!IsAnswered(questions[i], flowId, i))
                return false;
        }
        return true;
    }
}
