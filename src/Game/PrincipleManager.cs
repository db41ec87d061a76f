using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Singleton that maps the keys "1" to "8" to the per-principle canvas and theory flags in the
/// session DTO and switches each canvas between preview and slides.
/// </summary>
public class PrincipleManager : MonoBehaviour
{
    public static PrincipleManager Instance { get; private set; }

    [System.Serializable]
    public class PrincipleUI
    {
        public string principleKey; // Muss in der Inspector mit "1"..."8" belegt werden
        public GameObject canvasObject; // z.B. Prinzip1-2
        public Image slideDisplayImage; // Falls du einen anderen Slide willst
        public Sprite previewSprite;
    }

    [SerializeField]
    private System.Collections.Generic.List<PrincipleUI> principleCanvases = new System.Collections.Generic.List<PrincipleUI>();

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else
        {
            Debug.LogWarning($"[PrincipleManager] Zweite Instanz auf {gameObject.name} gefunden! Lösche Komponente.");
            // Destroys only this component, so the duplicate's GameObject and its other components
            // stay in the scene.
            Destroy(this);
        }
    }

    private void Start()
    {
        RefreshCanvasesFromSession();
    }

    /// <summary>
    /// Aktualisiert die Sichtbarkeit und den Inhalt der Canvases basierend auf dem Server-Status in der ToolSessionData.
    /// </summary>
    public void RefreshCanvasesFromSession()
    {
        var session = ToolSessionData.Instance;
        if (session == null)
        {
            Debug.LogWarning("[PrincipleManager] Refresh fehlgeschlagen: Keine aktive Session.");
            return;
        }

        Debug.Log("<color=magenta>[PrincipleManager]</color> Aktualisiere Canvases basierend auf Fortschritt...");

        foreach (var p in principleCanvases)
        {
            // Entries without a canvas are skipped entirely, so their slide image is never touched
            // here.
            if (p.canvasObject == null) continue;

            // Status aus der Session-DTO ziehen
            bool shouldBeActive = GetCanvasActiveStatus(p.principleKey, session);
            bool theoryDone = GetTheoryFinishedStatus(p.principleKey, session);

            // A key outside "1" to "8" always reads as inactive, so its canvas is hidden on every
            // refresh.
            p.canvasObject.SetActive(shouldBeActive);

            if (shouldBeActive)
            {
                // Bild-Modus setzen (Vorschau oder Slides)
                SetPresentationMode(p.principleKey, theoryDone);
            }
        }
    }

    /// <summary>
    /// Marks the theory as finished, shows the slides and pushes the whole session to the server.
    /// The DTO is changed before the sync so the server receives the new flag.
    /// </summary>
    public void StartPresentation(string key)
    {
        var session = ToolSessionData.Instance;
        if (session == null) return;

        // 1. Daten-Update
        SetTheoryFinishedInDto(key, true, session);

        // 2. UI Update
        SetPresentationMode(key, true);

        // 3. Server-Sync
        ApiService.Instance.UpdateToolInstanceAsync(ToolSessionData.Instance);
    }

    /// <summary>
    /// Wechselt zwischen Vorschau (Preview) und Slides (Presentation) für ein Prinzip-Canvas.
    /// </summary>
    /// <param name="key">Prinzip-Key (z.B. "1")</param>
    /// <param name="showPresentationSlide">Wenn true, wird der aktuelle Slide im Inhaltsfeld angezeigt.</param>
    public void SetPresentationMode(string key, bool showPresentationSlide)
    {
        // Finde die UI-Instanz für diesen Key
        PrincipleUI target = principleCanvases.Find(x => x.principleKey == key);
        // With duplicate keys only the first entry is updated, and an entry without a slide image
        // is ignored.
        if (target == null || target.slideDisplayImage == null) return;

        // WICHTIG: Auch hier prüfen, ob die Theorie fertig ist!
        bool theoryIsDone = GetTheoryFinishedStatus(key, ToolSessionData.Instance);

        // Wir zeigen den Slide, wenn der Spieler das Terminal bedient ODER die Theorie eh schon fertig ist
        if (showPresentationSlide || theoryIsDone)
        {
            if (target.canvasObject != null) 
            {
                // Once the tags are cleared, PlayerInteraction's tag checks stop matching this
                // canvas (unless "Untagged" is itself a target tag), so its ePress hint no longer
                // appears after the slides are shown.
                ResetTagsToDefault(target.canvasObject.transform);
            }

            // Sprache ermitteln (Nutzt das vorhandene UI-System/SelectedLocale)
            string langCode = GetCurrentLanguageCode();

            // Lade Slide aus Unterordnern: Resources/Slides/de/ oder Resources/Slides/en/
            string path = $"Slides/{langCode}/Principle_{key}";
            // Example: key "3" with an English locale loads "Slides/en/Principle_3" from a
            // Resources folder.
            Sprite slide = Resources.Load<Sprite>(path);
            
            if (slide != null)
            {
                target.slideDisplayImage.sprite = slide;
            }
            else {
                // A missing sprite leaves whatever sprite the image already had.
                Debug.LogError($"[PrincipleManager] Sprite nicht gefunden unter: {path}");
            }
        }
        else
        {
            // Bleibt auf 'Preview', wenn Theorie noch nicht abgeschlossen ist
            target.slideDisplayImage.sprite = target.previewSprite;
        }
    }

    /// <summary>
    /// A null session or an unknown key counts as not finished.
    /// </summary>
    private bool GetTheoryFinishedStatus(string key, FullToolInstanceDto session)
    {
        if (session == null) return false;
        return key switch
        {
            "1" => session.Principle1TheoryFinished,
            "2" => session.Principle2TheoryFinished,
            "3" => session.Principle3TheoryFinished,
            "4" => session.Principle4TheoryFinished,
            "5" => session.Principle5TheoryFinished,
            "6" => session.Principle6TheoryFinished,
            "7" => session.Principle7TheoryFinished,
            "8" => session.Principle8TheoryFinished,
            _ => false
        };
    }

    /// <summary>
    /// Unknown keys leave the DTO unchanged. The session must not be null, because it is
    /// dereferenced for every valid key.
    /// </summary>
    private void SetTheoryFinishedInDto(string key, bool finished, FullToolInstanceDto session)
    {
        switch (key)
        {
            case "1": session.Principle1TheoryFinished = finished; break;
            case "2": session.Principle2TheoryFinished = finished; break;
            case "3": session.Principle3TheoryFinished = finished; break;
            case "4": session.Principle4TheoryFinished = finished; break;
            case "5": session.Principle5TheoryFinished = finished; break;
            case "6": session.Principle6TheoryFinished = finished; break;
            case "7": session.Principle7TheoryFinished = finished; break;
            case "8": session.Principle8TheoryFinished = finished; break;
        }
    }

    private bool GetCanvasActiveStatus(string key, FullToolInstanceDto session)
    {
        if (session == null) return false;
        return key switch
        {
            "1" => session.Principle1CanvasActive,
            "2" => session.Principle2CanvasActive,
            "3" => session.Principle3CanvasActive,
            "4" => session.Principle4CanvasActive,
            "5" => session.Principle5CanvasActive,
            "6" => session.Principle6CanvasActive,
            "7" => session.Principle7CanvasActive,
            "8" => session.Principle8CanvasActive,
            _ => false
        };
    }

    /// <summary>
    /// Rekursiv alle Tags in der Hierarchie auf 'Untagged' zurücksetzen.
    /// Dies spart es sich im Editor alles auf Untagged zu stellen.
    /// </summary>
    private void ResetTagsToDefault(Transform root)
    {
        // Walks the whole subtree depth-first, so deeply nested children are reset too.
        if (root == null) return;
        // Setze den Tag auf das Root-Objekt
        root.gameObject.tag = "Untagged";

        // Rekursiv für alle Kinder
        foreach (Transform child in root)
        {
            ResetTagsToDefault(child);
        }
    }

    private string GetCurrentLanguageCode()
    {
        var locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
        // Example: "en-US" and "en" both map to "en". Any other locale, or no selected locale,
        // falls back to "de".
        if (locale != null && locale.Identifier.Code.StartsWith("en")) return "en";
        return "de"; // Default
    }
}
