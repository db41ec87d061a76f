using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization;


/// <summary>
/// Tutorial text data: entries looked up by key, each holding steps in display order.
/// </summary>
[Serializable]
public class TextData
{
    public List<TextEntry> entries = new List<TextEntry>();
}
[Serializable]
public class TextEntry
{
    // Wir lassen key vorerst einfach als String (das ist okay und einfacher für JSON)
    public string key; 
    public List<TextStep> steps = new List<TextStep>();
}
[Serializable]
public class TextStep
{
    public LocalizedText title;
    public LocalizedText body;
    public string audio;

    public float delayAfter;
    public string condition;
}
[Serializable]
public class LocalizedText
{
    /// <summary>
    /// Empty defaults mean a language omitted from the JSON reads as "" rather than null.
    /// </summary>
    public string de = "";
    public string en = "";
}
