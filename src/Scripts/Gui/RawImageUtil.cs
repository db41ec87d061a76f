using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class RawImageUtil
{
    /// <summary>
    /// Name des einheitlichen Personen-Icons im Resources-Verzeichnis.
    /// </summary>
    public const string PersonIconResourceName = "output-smallpngtools";

    private static readonly Dictionary<string, Texture2D> resourceTextureCache =
        new Dictionary<string, Texture2D>();

    /// <summary>
    /// Liefert die im Resources-Ordner liegende Textur und cached das Ergebnis, damit
    /// mehrfach instanzierte Elemente dieselbe Textur-Referenz teilen können.
    /// </summary>
    public static Texture2D LoadCachedTexture(string resourcePath)
    {
        // Null entries and destroyed textures fall through and are reloaded. A missing resource is
        // therefore retried and warned about on every call.
        if (resourceTextureCache.TryGetValue(resourcePath, out Texture2D cached) && cached != null)
            return cached;

        Texture2D loaded = Resources.Load<Texture2D>(resourcePath);
        resourceTextureCache[resourcePath] = loaded;

        if (loaded == null)
            Debug.LogWarning($"[RawImageUtil] Textur '{resourcePath}' nicht in Resources gefunden.");

        return loaded;
    }

    /// <summary>
    /// Setzt die Textur und stellt sicher, dass die UV-Projektion auf das volle
    /// RawImage abgebildet wird.
    /// </summary>
    public static void SetTexture(RawImage img, Texture texture)
    {
        if (img == null)
            return;

        img.texture = texture;
        // Resets any cropping a previous texture left in uvRect.
        img.uvRect = new Rect(0, 0, 1, 1);
    }
}
