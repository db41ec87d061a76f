using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Prozedural erzeugte Sprites für UI-Elemente (vollflächige runde Ecken).
/// Methode in <c>Start()</c> o.ä. aufrufen, bevor Image-Komponenten
/// initialisiert werden.
/// </summary>
public static class UISprites
{
    private const int CornerRadius = 16;
    private static Sprite roundedRect;

    /// <summary>
    /// Gibt ein Sprite mit komplett runden Ecken zurück (lazy-initialisiert).
    /// </summary>
    public static Sprite RoundedRect
    {
        get
        {
            // Created on first access and reused after that.
            if (roundedRect == null) roundedRect = CreateRoundedRect(CornerRadius);
            return roundedRect;
        }
    }

    /// <summary>
    /// Erzeugt ein Full-White-Sprite mit gerundeten Ecken.
    /// Die 9-Slice-Borders sorgen dafür, dass die Ecken beim Skalieren nicht verzerren.
    /// </summary>
    static Sprite CreateRoundedRect(int radius)
    {
        // Two radii plus a 4-pixel middle strip; radius 16 gives a 36×36 texture.
        int size = radius * 2 + 4;

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "RoundedRect",
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Clamp keeps edge pixels from blending with the opposite edge when sampled.
        tex.wrapMode = TextureWrapMode.Clamp;

        Color32[] pixels = new Color32[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Abstand zur nächsten Ecke berechnen
                float dx = Mathf.Max(radius - x, x - (size - 1 - radius), 0f);
                // For size 36 and radius 16, x = 16 to 19 gives dx 0 (straight edge) and x = 0
                // gives dx 16.
                float dy = Mathf.Max(radius - y, y - (size - 1 - radius), 0f);
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                // Anti-Aliasing: Alpha ist 1 innerhalb des Radius,
                // fällt exakt am Rand auf 0 ab
                float alpha = Mathf.Clamp01(radius - dist + 0.5f);

                // At dist 16 with radius 16, alpha is 0.5, which gives a byte value of 127.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
            }
        }

        tex.SetPixels32(pixels);
        // The second argument frees the CPU copy, so the pixels cannot be read back afterwards.
        tex.Apply(false, true);

        // Borders entsprechen dem Radius – so behalten die Ecken bei Skalierung
        // ihre Rundung, während "Tiled" die Mitte ausdehnt.
        return Sprite.Create(
            tex,
            new Rect(0, 0, size, size),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect,
            new Vector4(radius, radius, radius, radius));
    }
}
