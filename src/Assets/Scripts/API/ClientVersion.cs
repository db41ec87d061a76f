using UnityEngine;

/// <summary>
/// Liest die aktuell laufende Client-Version aus den Player Settings.
/// </summary>
public static class ClientVersion
{
    /// <summary>Versions-String des Clients (Product Version in den Player Settings).</summary>
    public static string Current => Application.version;

    /// <summary>
    /// Prüft, ob der Client mindestens die angegebene Version hat (>=).
    /// Ein leerer oder ungültiger Mindestversions-String bedeutet "nicht gesperrt".
    /// </summary>
    public static bool IsAtLeast(string minimum)
    {
        // An empty or unparseable minimum never blocks the client.
        if (!TryParseVersion(minimum, out var minimumVersion)) return true;

        // The check fails closed: if the client's own version can't be parsed, the client counts
        // as outdated.
        if (!TryParseVersion(Current, out var clientVersion))
        {
            Debug.LogWarning(
                $"<color=orange>[ClientVersion]</color> Die Player-Version '{Current}' ist kein gültiger Versionsstring – der Client gilt damit als veraltet.");
            return false;
        }

        // Components compare numerically, so "1.10" >= "1.9". An unset component counts lower, so
        // "2.0" < "2.0.0".
        return clientVersion >= minimumVersion;
    }

    /// <summary>
    /// Parst eine Version — eine Angabe ohne Punkt (z. B. "2") wird auf "2.0" ergänzt,
    /// damit System.Version sie annimmt.
    /// </summary>
    private static bool TryParseVersion(string value, out System.Version version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value)) return false; // 0-Byte/leere Version: ungültig (kein 0.0-Fallback)

        var s = value.Trim();
        // "2" becomes "2.0"; "v2" still fails to parse.
        if (!s.Contains("."))
            s += ".0";

        return System.Version.TryParse(s, out version);
    }
}
