/// <summary>Sprache des Benutzers (aus der gewählten Locale).</summary>
public enum Language
{
    de,
    en
}
