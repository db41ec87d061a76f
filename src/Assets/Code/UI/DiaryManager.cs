/*
 * Runs the diary overlay that the player toggles with the P key once the current session has
 * unlocked it, and fills its three tabs from shared session data. The text tab shows one diary
 * page at a time as up to three dated blocks, which are measured and split across a left and a
 * right page. The collabs tab builds live portraits of scene clones: each clone is copied far
 * below the map and rendered by its own offscreen camera into a small texture. Renames and unlocks
 * are applied locally first and then pushed to the server through the session object. Preview
 * objects, cameras and textures are tracked so every tab switch or close can tear them down before
 * anything new is built.
 */
using UnityEngine;
using TMPro;
using System.Threading.Tasks;
using System;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Localization;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

/// <summary>
/// Exposes itself through the static Instance set in Awake; the last instance to wake is the one
/// returned.
/// </summary>
public class DiaryManager : MonoBehaviour
{
    /// <summary>
    /// Bundles the three UI objects of one text block; a copy of the struct still points at the
    /// same scene objects, so SetBlockData can change them through a by-value parameter.
    /// </summary>
    [System.Serializable]
    public struct DiaryUIBlock
    {
        public GameObject container;
        public TextMeshProUGUI dateText;
        public TextMeshProUGUI contentText;
    }

    /// <summary>
    /// Selects which localized string RefreshPageStatusText writes into the page label; None, the
    /// default, matches no case and leaves the label as it is.
    /// </summary>
    private enum PageStatus
    {
        None = 0,
        NoEntries = 1,
        CreatedClones = 2,
        EntryCounter = 3,
        MapTitle = 4,
    }

    [Header("Player References")]
    [SerializeField] private PlayerController playerController;
    [SerializeField] private PlayerInteraction playerInteraction;

    [Header("UI Containers (Pages)")]
    [SerializeField] private RectTransform leftPageContainer;
    [SerializeField] private RectTransform rightPageContainer;

    [Header("UI Blocks")]
    [SerializeField] private DiaryUIBlock problemBlock;
    [SerializeField] private DiaryUIBlock questionBlock;
    [SerializeField] private DiaryUIBlock contextBlock;

    [Header("Navigation & Meta")]
    // Diese Texte musst du im Inspector im Diary-Prefab zuweisen!
    [SerializeField] private TextMeshProUGUI pageNumberText;

    [Header("Toggle Settings")]
    [SerializeField] private GameObject diaryCanvasObject;
    /// <summary>
    /// Height budget in layout units for the left text page; DistributeBlocksToPages sends blocks
    /// that would push past it to the right page.
    /// </summary>
    [SerializeField] private float maxPageHeight = 550f;

    [Header("Klon-Render-Einstellungen (Foto-Studio Logik)")]
    [Tooltip("Der ERSTE Layer, der für das Studio verwendet werden darf. Es müssen in den Unity Project Settings 10 fortlaufende Layer frei sein!")]
    [SerializeField] private int startStudioLayer = 20;
    [Tooltip("Kameraabstand vom Klon-Zentrum.")]
    [SerializeField] private float cameraDistance = 2.2f;
    [Tooltip("Kamerahöhen-Offset vom Klon-Zentrum.")]
    [SerializeField] private float cameraHeightOffset = 0.2f;

    /// <summary>
    /// Maps each collab Id to the name label of its current preview entry so ApplyRename can update
    /// the diary live; cleared at every preview teardown.
    /// </summary>
    private Dictionary<Guid, TMP_Text> cloneNameLabels = new Dictionary<Guid, TMP_Text>();

    /// <summary>
    /// Render targets created for previews; CleanUpClonePreviews releases and destroys them.
    /// </summary>
    private List<RenderTexture> activeRenderTextures = new List<RenderTexture>();
    /// <summary>
    /// Holds both the preview cameras and the studio copies of the clones, so one loop in
    /// CleanUpClonePreviews destroys both.
    /// </summary>
    private List<GameObject> activeCameras = new List<GameObject>();
    /// <summary>
    /// Layer each studio-copy object had before SetLayerRecursively moved it; only the first value
    /// recorded per object is kept.
    /// </summary>
    private Dictionary<GameObject, int> originalCloneLayers = new Dictionary<GameObject, int>();

    private bool isDiaryOpen = false;
    private Diary currentDiary;
    /// <summary>
    /// Zero-based index into currentDiary.Pages; restored from and written back to the session so
    /// the diary reopens on the same page.
    /// </summary>
    private int currentPageIndex = 0;

    [Header("Tab Panels (Lesezeichen-Inhalte)")]
    [SerializeField] private GameObject panelTextContent;
    [SerializeField] private GameObject panelCollabsContent;
    [SerializeField] private GameObject panelMapContent;

    [Header("Tab Buttons (Lesezeichen-Auslöser)")]
    [SerializeField] private Button tabButtonText;
    [SerializeField] private Button tabButtonCollabs;
    [SerializeField] private Button tabButtonMap;

    [Header("Dynamische Klon-Vorschau im Tab 2 (Zwei Seiten)")]
    [SerializeField] private GameObject diaryCloneEntryPrefab;
    [SerializeField] private RectTransform cloneLeftPageContainer;  // Linke Seite
    [SerializeField] private RectTransform cloneRightPageContainer; // Rechte Seite

    /// <summary>
    /// Last selected tab (0 text, 1 collabs, 2 map); OpenDiary shows it again.
    /// </summary>
    private int currentTab = 0;

    /// <summary>
    /// Status and counter values are stored so a late localization callback can rebuild the label
    /// from the current state.
    /// </summary>
    private PageStatus pageStatus;
    private int entryCounterCurrent;
    private int entryCounterTotal;

    /// <summary>
    /// Cached localized strings, empty until their lookups complete; until then the label is set to
    /// empty text.
    /// </summary>
    private string noEntriesText = string.Empty;
    private string createdClonesText = string.Empty;
    private string entryCounterLabel = string.Empty;
    private string mapTitleText = string.Empty;

    /// <summary>
    /// Keeps each localized string together with its handler so OnDestroy can unsubscribe exactly
    /// the delegates it added.
    /// </summary>
    private readonly List<(LocalizedString Value, LocalizedString.ChangeHandler Handler)> pageStatusBindings = new List<(LocalizedString Value, LocalizedString.ChangeHandler Handler)>();

    public static DiaryManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;

        // Each handler stores its string and redraws the label, so the label is right even when
        // the text arrives after SetPageStatus has run, or when the locale changes.
        BindPageStatusText("diary_no_entries", value => { noEntriesText = value; RefreshPageStatusText(); });
        BindPageStatusText("diary_created_clones", value => { createdClonesText = value; RefreshPageStatusText(); });
        BindPageStatusText("diary_entry_counter_label", value => { entryCounterLabel = value; RefreshPageStatusText(); });
        BindPageStatusText("diary_map_title", value => { mapTitleText = value; RefreshPageStatusText(); });
    }

    private void OnDestroy()
    {
        // Bindings lösen – sonst hört eine zerstörte Instanz weiter mit.
        foreach (var binding in pageStatusBindings)
        {
            binding.Value.StringChanged -= binding.Handler;
        }
        pageStatusBindings.Clear();
    }

    /// <summary>
    /// Looks up key in the "UI" string table; with Unity Localization, subscribing to StringChanged
    /// starts the lookup, and the handler runs once the string is ready and again on each locale
    /// change.
    /// </summary>
    private void BindPageStatusText(string key, LocalizedString.ChangeHandler handler)
    {
        var localized = new LocalizedString("UI", key);
        localized.StringChanged += handler;
        pageStatusBindings.Add((localized, handler));
    }

    /// <summary>
    /// The defaults of 0 suit the statuses that ignore the counter.
    /// </summary>
    private void SetPageStatus(PageStatus status, int current = 0, int total = 0)
    {
        pageStatus = status;
        entryCounterCurrent = current;
        entryCounterTotal = total;
        RefreshPageStatusText();
    }

    private void RefreshPageStatusText()
    {
        if (pageNumberText == null) return;

        switch (pageStatus)
        {
            case PageStatus.NoEntries:
                pageNumberText.text = noEntriesText;
                break;
            case PageStatus.CreatedClones:
                pageNumberText.text = createdClonesText;
                break;
            case PageStatus.EntryCounter:
                // For example, label "Page" with index 1 of 3 pages gives "Page 2 / 3".
                pageNumberText.text = $"{entryCounterLabel} {entryCounterCurrent} / {entryCounterTotal}";
                break;
            case PageStatus.MapTitle:
                pageNumberText.text = mapTitleText;
                break;
        }
    }

    /// <summary>
    /// Returns true only while a TMP input field on or above the selected object has keyboard
    /// focus, so typing a P into a field does not toggle the diary.
    /// </summary>
    private bool IsTyping()
    {
        // Wir holen uns das aktuell mit der Maus oder Tastatur angeklickte UI-Element
        if (UnityEngine.EventSystems.EventSystem.current != null &&
            UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
        {
            var selectedInput = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponentInParent<TMPro.TMP_InputField>();

            // Wenn ein Eingabefeld selektiert ist UND der User gerade aktiv tippt, geben wir "true" zurück
            return selectedInput != null && selectedInput.isFocused;
        }
        return false;
    }

    // Die Freischaltung liegt in der aktuellen Werkstatt-Session.
    public bool IsDiaryUnlocked
    {
        // The unlock lives on the session, not here; it reads false while no session exists.
        get { return ToolSessionData.Instance != null && ToolSessionData.Instance.DiaryUnlocked; }
    }

    void Update()
    {
        // The open check comes first, so an open diary closes with P regardless of the unlock
        // state; a locked diary only logs.
        if (Input.GetKeyDown(KeyCode.P) && !IsTyping())
        {
            if (isDiaryOpen)
            {
                CloseDiary();
                return;
            }

            if (IsDiaryUnlocked)
            {
                OpenDiary();
                return;
            }

            Debug.Log("<color=orange>[DiaryManager]</color> Tagebuch ist noch gesperrt – zuerst das Buch aus der Vitrine aufnehmen.");
            return;
        }
    }

    /// <summary>
    /// Schaltet das Tagebuch über P frei und stößt optional ein Follow-up-Tutorial
    /// mit Guide an.
    /// </summary>
    public async void UnlockDiary(string followUpTutorialKey = null, GuideType followUpGuideType = GuideType.MovingGuide, System.Collections.Generic.List<Transform> followUpWaypoints = null)
    {
        // Sets the unlock, queues an optional tutorial and syncs the session; as an async void
        // method, callers cannot await the server save.
        var session = ToolSessionData.Instance;
        if (session == null)
        {
            Debug.LogError("[DiaryManager] UnlockDiary ohne aktive Session – Freischaltung nicht möglich.");
            return;
        }

        // The flag is set before the await below, so a second call made during the save also
        // returns here and starts no duplicate tutorial.
        if (session.DiaryUnlocked) return; // bereits freigeschaltet – bewusst ohne erneutes Tutorial

        // 1. Lokale Wahrheit setzen – unabhängig vom Netz
        session.DiaryUnlocked = true;

        Debug.Log("<color=green>[DiaryManager]</color> Tagebuch freigeschaltet – ab jetzt mit P öffenbar.");

        // 2. Diary-Tutorial anstoßen – nach dem aktuell laufenden Tutorial.
        StartTutorialWhenIdle(followUpTutorialKey, followUpGuideType, followUpWaypoints);

        // 3. Server-Sync: das bestehende UpdateToolInstanceAsync – kein neuer Endpoint
        if (ApiService.Instance != null)
        {
            // Sends the whole session, which now carries the unlock flag.
            await ApiService.Instance.UpdateToolInstanceAsync(session);
        }
    }

    /// <summary>
    /// Startet das Follow-up-Tutorial, sobald kein anderes Tutorial mehr aktiv ist –
    /// über den GuideManager, oder ohne Guide, falls keiner vorhanden ist.
    /// </summary>
    private void StartTutorialWhenIdle(string tutorialKey, GuideType guideType, System.Collections.Generic.List<Transform> waypoints)
    {
        // Nothing starts without a key or a tutorial manager, or when that tutorial is already
        // finished.
        if (string.IsNullOrEmpty(tutorialKey) || TutorialManager.Instance == null) return;
        if (TutorialManager.Instance.IsTutorialFinished(tutorialKey)) return; // nicht doppelt
        StartCoroutine(StartTutorialWhenIdleRoutine(tutorialKey, guideType, waypoints));
    }

    private IEnumerator StartTutorialWhenIdleRoutine(string tutorialKey, GuideType guideType, System.Collections.Generic.List<Transform> waypoints)
    {
        // Polls once per frame until no tutorial runs, so the follow-up never overlaps the one
        // already on screen.
        while (TutorialManager.IsTutorialActive)
        {
            yield return null;
        }

        // The guide receives the tutorial key; without a guide manager the tutorial starts
        // directly, with no guide movement.
        if (GuideManager.Instance != null)
        {
            GuideManager.Instance.StartGuide(guideType, waypoints, tutorialKey);
        }
        else if (TutorialManager.Instance != null)
        {
            Debug.LogWarning("[DiaryManager] Kein GuideManager – starte das Tutorial ohne Guide-Bewegung.");
            TutorialManager.Instance.TryStartTutorial(tutorialKey);
        }
    }

    /// <summary>
    /// Builds at most 12 preview entries, six per page, for collabs whose clone exists in the
    /// scene; a collab without a scene object is skipped and uses no slot.
    /// </summary>
    private void UpdateDiaryClonePreviews()
    {
        if (cloneLeftPageContainer == null || cloneRightPageContainer == null || ToolSessionData.Instance?.Collabs == null) return;

        List<Collab> collabs = ToolSessionData.Instance.Collabs;
        // With no collabs this returns before cleanup; SwitchToTab has already cleaned up before
        // calling here.
        if (collabs.Count == 0) return;

        CleanUpClonePreviews();

        // Example: 15 collabs give 12 slots; placed entries 0 to 5 go left and 6 to 11 go right.
        int totalToDisplay = Mathf.Min(collabs.Count, 12);
        int placedCloneCount = 0;

        foreach (var collab in collabs)
        {
            if (placedCloneCount >= totalToDisplay) break;

            // 1. SUCHE DYNAMISCH NACH DEM ECHTEN KLON IM SPIEL
            GameObject originalClone = GameObject.Find($"TargetModel_Klon_{collab.Id}");
            // Falls back to the display name, the same order FindCloneInScene uses.
            if (originalClone == null) originalClone = GameObject.Find(collab.Name);

            if (originalClone == null) continue;

            // 2. STABILISIERTE VORANZEIGE UND STRIKTE 25x25 ELEMENTE
            RectTransform targetPageContainer = (placedCloneCount < 6) ? cloneLeftPageContainer : cloneRightPageContainer;

            GameObject entry = Instantiate(diaryCloneEntryPrefab, targetPageContainer);
            TMP_Text label = entry.GetComponentInChildren<TMP_Text>();
            if (label != null)
            {
                label.text = collab.Name;
                // Each label is remembered per collab and wired to the rename prompt.
                label.color = Color.black;

                // Merkt sich das Label anhand der Id, um es nach einer Umbenennung live nachzuführen.
                cloneNameLabels[collab.Id] = label;

                // Der Name öffnet den Umbenennungs-Dialog.
                MakeNameClickable(label, collab);
            }

            RawImage rawImage = entry.GetComponentInChildren<RawImage>();
            if (rawImage != null)
            {
                // Stabile, feste pixel-basierte Dimensionen in den RectTransform zwingen
                RectTransform rt = rawImage.rectTransform;
                rt.anchorMin = new Vector2(0f, 0.5f);
                rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                // Anchors the image at the left middle with a fixed 25 by 25 size.
                rt.sizeDelta = new Vector2(25f, 25f);

                // Kleinerer Offset, damit der Text kaum nach rechts wandert
                rt.anchoredPosition = new Vector2(10f, 0f);

                // Zusätzlich LayoutElement hinzufügen oder anpassen, um dem Layout-Group 
                // EXPLIZIT zu diktieren, dass diese Box strikt bei 25x25 bleiben muss!
                LayoutElement le = rawImage.gameObject.GetComponent<LayoutElement>();
                // The layout element makes the layout group keep the fixed size rather than
                // stretch the image.
                if (le == null) le = rawImage.gameObject.AddComponent<LayoutElement>();
                le.minWidth = 25f;
                le.minHeight = 25f;
                le.preferredWidth = 25f;
                le.preferredHeight = 25f;
            }

            // 3. EIGENE STUDIO-LAYER FÜR DAS FOTO-RENDERING GENERIEREN
            int usedStudioLayer = startStudioLayer + (placedCloneCount % 10);
            placedCloneCount++;

            // 4. OFFSCREEN FOTO-STUDIO SETUP AUFBAUEN
            RenderTexture renderTexture = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32);
            renderTexture.Create();
            activeRenderTextures.Add(renderTexture);

            if (rawImage != null) rawImage.texture = renderTexture;

            // The copy and its camera share a spawn point at y = -500 minus 10 per placed clone,
            // using the count already incremented: the first copy is at -510, the second at -520.
            // With default settings the camera sits 2.2 units along +z and 0.2 up from that point.
            GameObject camObj = new GameObject($"DiaryCam_{collab.Name}");
            Camera cam = camObj.AddComponent<Camera>();
            activeCameras.Add(camObj);
            cam.targetTexture = renderTexture;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            // The camera sees only its own studio layer, and the zero-alpha clear color keeps the
            // background transparent in the RawImage.
            cam.cullingMask = 1 << usedStudioLayer;

            // Orten wir das Foto-Studio weit unter der Map in einem perfekt exklusiven Raum-Intervall ab!
            Vector3 offsetSpawnPos = new Vector3(0f, -500f - (placedCloneCount * 10f), 0f);

            // Wir positionieren unsere Schein-Kameras weit unter der Map 
            // mit einem perfekt frontalen Blick von Vorne!
            camObj.transform.position = offsetSpawnPos + (Vector3.forward * this.cameraDistance) + (Vector3.up * this.cameraHeightOffset);

            // Klonen das echte Original um diesen frischen Offset herum
            GameObject clonedInstance = Instantiate(originalClone, offsetSpawnPos, Quaternion.identity);
            clonedInstance.name = $"StudioCopy_{collab.Name}";

            // SETUP 1: ROTATION NORMALISIEREN (Kopf oben, Füße unten)
            clonedInstance.transform.rotation = Quaternion.Euler(0f, 0f, 0f);

            // Tracked with the cameras so cleanup destroys the copy too.
            activeCameras.Add(clonedInstance);
            // Moves the copy onto the studio layer, except the name tags, billboards, text objects
            // and canvases that SetLayerRecursively skips; those keep their layer and stay out of
            // this camera's view.
            SetLayerRecursively(clonedInstance, usedStudioLayer);

            // SETUP 2: ALLE PHYSIKALISCHEN KOMPONENTEN LÄHMEN!
            // Ohne das kracht der kopierte Wizard durch den leeren Studio-Schacht ins Nichts!
            Rigidbody clonedRb = clonedInstance.GetComponent<Rigidbody>();
            // Kinematic and without gravity, the copy stays at its spawn point in empty space
            // instead of falling.
            if (clonedRb != null)
            {
                clonedRb.isKinematic = true;
                clonedRb.useGravity = false;
            }

            // Friert auch alle Kinder-Rigidbodies der Kopie ein
            foreach (Rigidbody childRb in clonedInstance.GetComponentsInChildren<Rigidbody>())
            {
                childRb.isKinematic = true;
                childRb.useGravity = false;
            }

            CharacterController clonedCC = clonedInstance.GetComponent<CharacterController>();
            if (clonedCC != null)
            {
                clonedCC.enabled = false;
            }

            // SETUP 3: NUR UI-LABELS WEGSCHALTEN, NICHT DIE KOLLISIONEN!
            foreach (Canvas localCanvas in clonedInstance.GetComponentsInChildren<Canvas>(true))
            {
                localCanvas.gameObject.SetActive(false);
            }

            // Hides billboard, name tag and shield objects by name, inactive ones included; the
            // Contains checks are case sensitive.
            foreach (Transform child in clonedInstance.GetComponentsInChildren<Transform>(true))
            {
                if (child.name.Contains("Billboard") || child.name.Contains("NameTag") || child.name.Contains("Shield"))
                {
                    child.gameObject.SetActive(false);
                }
            }

            // SETUP 4: Kamera exakt auf den kopierten Wizard blicken lassen
            Vector3 fixedLookAtCenter = clonedInstance.transform.position + (Vector3.up * 1.0f);
            // Aims at a point one unit above the copy's pivot.
            camObj.transform.LookAt(fixedLookAtCenter);
        }

        // Sorgt dafür, dass die Layout-Gruppen (VerticalLayoutGroup) die minWidth/minHeight strikt erzwingen!
        Canvas.ForceUpdateCanvases();
        // Rebuilds both pages at once so the fixed sizes apply in this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(cloneLeftPageContainer);
        LayoutRebuilder.ForceRebuildLayoutImmediate(cloneRightPageContainer);
    }
    /// <summary>
    /// Turns a preview label into a button that opens the rename prompt for this collab.
    /// </summary>
    private void MakeNameClickable(TMP_Text nameText, Collab collab)
    {
        // Das Label muss ein Raycast-Ziel sein, damit der Klick ankommt.
        nameText.raycastTarget = true;

        Button button = nameText.GetComponent<Button>();
        if (button == null)
        {
            button = nameText.gameObject.AddComponent<Button>();
        }

        button.targetGraphic = nameText;

        // Clearing first leaves exactly one listener, even if the prefab label already had a
        // button.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() =>
        {
            // The lambda captures the collab object, so the prompt shows its current name when
            // clicked.
            CollabRenamePrompt.Show(collab.Name, (newName) =>
            {
                ApplyRename(collab, newName);
            });
        });
    }

    /// <summary>
    /// Ignores null, empty or unchanged names; as an async void method, the server result is only
    /// logged.
    /// </summary>
    private async void ApplyRename(Collab collab, string newName)
    {
        if (collab == null || string.IsNullOrEmpty(newName) || newName == collab.Name) return;

        // Looked up before the name changes, because the fallback search goes by the old name.
        GameObject sceneClone = FindCloneInScene(collab);

        // 1. Lokale Wahrheit zuerst – die Anzeige reagiert sofort.
        collab.Name = newName;

        if (sceneClone != null)
        {
            // Ein nur über seinen Namen gefundener Klon heißt mit um, sonst findet ihn die Suche danach nicht mehr.
            if (sceneClone.name != $"TargetModel_Klon_{collab.Id}") sceneClone.name = newName;
            // Searches inactive children too, so a hidden label is also updated; only the first
            // text found changes.
            TMP_Text cloneNameLabel = sceneClone.GetComponentInChildren<TMP_Text>(true);
            if (cloneNameLabel != null) cloneNameLabel.text = newName;
        }

        // The entry may be missing or destroyed after a teardown; then only the data and the scene
        // change.
        if (cloneNameLabels.TryGetValue(collab.Id, out TMP_Text diaryNameLabel) && diaryNameLabel != null)
        {
            diaryNameLabel.text = newName;
        }

        // 2. Die Änderung über die Werkstatt-Session auf dem Server speichern.
        if (ApiService.Instance != null && ToolSessionData.Instance != null)
        {
            // Saves the whole session object; a failed save keeps the local rename and only logs.
            bool saved = await ApiService.Instance.UpdateToolInstanceAsync(ToolSessionData.Instance);

            if (saved)
            {
                Debug.Log($"<color=green>[DiaryManager]</color> Klon in '{newName}' umbenannt und gespeichert.");
            }
            else
            {
                Debug.LogError($"[DiaryManager] Umbenennen in '{newName}' konnte nicht gespeichert werden.");
            }
        }
    }

    /// <summary>Findet den Spielweltklon über seine Id, ersatzweise über seinen Namen.</summary>
    private GameObject FindCloneInScene(Collab collab)
    {
        // GameObject.Find matches active objects only, so an inactive clone is not found.
        GameObject byId = GameObject.Find($"TargetModel_Klon_{collab.Id}");
        if (byId == null && !string.IsNullOrEmpty(collab.Name))
        {
            byId = GameObject.Find(collab.Name);
        }
        return byId;
    }

    /// <summary>
    /// Tears down everything the preview tab built; called on every tab switch and on close.
    /// </summary>
    private void CleanUpClonePreviews()
    {
        // Layer records are dropped without being applied back; the objects they refer to are the
        // studio copies destroyed below.
        originalCloneLayers.Clear();
        cloneNameLabels.Clear();

        // Leert beide Seiten sauber
        if (cloneLeftPageContainer != null)
        {
            // Destroy takes effect at the end of the frame, so the old entries remain children
            // until then.
            foreach (Transform child in cloneLeftPageContainer) Destroy(child.gameObject);
        }
        if (cloneRightPageContainer != null)
        {
            foreach (Transform child in cloneRightPageContainer) Destroy(child.gameObject);
        }

        foreach (GameObject cam in activeCameras)
        {
            if (cam != null) Destroy(cam);
        }
        activeCameras.Clear();

        // Release frees the GPU memory, and Destroy removes the texture object itself.
        foreach (RenderTexture rt in activeRenderTextures)
        {
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
        }
        activeRenderTextures.Clear();
    }

    /// <summary>
    /// An object whose name contains those words or that has a Canvas is skipped together with its
    /// whole subtree.
    /// </summary>
    private void SetLayerRecursively(GameObject obj, int newLayer)
    {
        if (obj == null) return;

        // Eigene NameTags, Billboards oder alte Canvases dürfen NIEMALS verschoben werden!
        if (obj.name.Contains("Billboard") || obj.name.Contains("NameTag") || obj.name.Contains("Text") || obj.GetComponent<Canvas>() != null)
        {
            return;
        }

        // Keeps the first layer seen, so a repeated call does not overwrite it with a studio
        // layer.
        if (!originalCloneLayers.ContainsKey(obj))
        {
            originalCloneLayers.Add(obj, obj.layer);
        }

        obj.layer = newLayer;

        foreach (Transform child in obj.transform)
        {
            SetLayerRecursively(child.gameObject, newLayer);
        }
    }

    /// <summary>
    /// Every switch discards previews and any open rename prompt before showing the new panel; an
    /// index other than 0 to 2 hides all panels and leaves the label unchanged.
    /// </summary>
    public void SwitchToTab(int tabIndex)
    {
        currentTab = tabIndex;

        // Beim Tab-Wechsel laufende Umbenennung verwerfen – sonst wippt der Prompt
        // am falschen Eintrag.
        CollabRenamePrompt.Close();

        CleanUpClonePreviews();

        if (panelTextContent != null) panelTextContent.SetActive(tabIndex == 0);
        if (panelCollabsContent != null) panelCollabsContent.SetActive(tabIndex == 1);
        if (panelMapContent != null) panelMapContent.SetActive(tabIndex == 2);

        // Tab 0 die DATEN ANZEIGEN:
        if (tabIndex == 0)
        {
            // Tab 0 redraws the current page, or the empty state when the diary has no pages.
            if (currentDiary != null && currentDiary.Pages != null && currentDiary.Pages.Count > 0)
            {
                UpdatePageUI();
            }
            else
            {
                ClearUI();
            }
        }
        else if (tabIndex == 1)
        {
            // Previews are rebuilt from scratch on each visit to tab 1.
            SetPageStatus(PageStatus.CreatedClones);
            UpdateDiaryClonePreviews();
        }
        else if (tabIndex == 2)
        {
            SetPageStatus(PageStatus.MapTitle);
            ShowDiaryMap();
        }
    }

    /// <summary>
    /// Zeigt den DiaryMapView im Tab 2 an oder erstellt ihn bei Bedarf.
    /// </summary>
    private void ShowDiaryMap()
    {
        if (panelMapContent == null) return;

        // Reuses a DiaryMapView already on the panel or adds one the first time.
        DiaryMapView mapView = panelMapContent.GetComponent<DiaryMapView>();
        if (mapView == null)
        {
            mapView = panelMapContent.AddComponent<DiaryMapView>();
        }
        mapView.Show();
    }

    /// <summary>
    /// Frees the cursor and disables player control while the diary is shown.
    /// </summary>
    public void OpenDiary()
    {
        diaryCanvasObject.SetActive(true);
        isDiaryOpen = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (playerController != null) playerController.enabled = false;
        if (playerInteraction != null) playerInteraction.enabled = false;

        // Loads the session diary first so the reopened tab shows current data.
        if (ToolSessionData.Instance != null)
        {
            if (ToolSessionData.Instance?.Diary != null)
            {
                InitializeDiary(ToolSessionData.Instance.Diary);
            }
        }

        // Auch ohne Tagebuch-Daten den zuletzt offenen Reiter anzeigen.
        SwitchToTab(currentTab);
    }

    /// <summary>
    /// Same result as ShowEmptyState: hides all blocks and shows the no-entries text.
    /// </summary>
    private void ClearUI()
    {
        problemBlock.container.SetActive(false);
        questionBlock.container.SetActive(false);
        contextBlock.container.SetActive(false);
        SetPageStatus(PageStatus.NoEntries);
    }

    /// <summary>
    /// Reverses OpenDiary; it also closes the rename prompt and removes previews so no offscreen
    /// cameras keep rendering.
    /// </summary>
    public void CloseDiary()
    {
        diaryCanvasObject.SetActive(false);
        isDiaryOpen = false;
        CollabRenamePrompt.Close();
        CleanUpClonePreviews();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        if (playerController != null) playerController.enabled = true;
        if (playerInteraction != null) playerInteraction.enabled = true;
    }

    /// <summary>
    /// Stores the diary, restores the page index saved in the session, then lays the page out now
    /// and again after layout has run.
    /// </summary>
    public void InitializeDiary(Diary diary)
    {
        currentDiary = diary;

        // Fehler-Abfang: Falls das Diary server-seitig keine Zeilen liefert
        if (currentDiary == null || currentDiary.Pages == null || currentDiary.Pages.Count == 0)
        {
            ShowEmptyState();
            return;
        }


        // The stored index is used as it is; UpdatePageUI indexes Pages with it.
        currentPageIndex = ToolSessionData.Instance.CurrentDiaryPageIndex;

        UpdatePageUI();
        DistributeBlocksToPages();
        // Block heights are not final before the layout pass, so a second split runs at the end of
        // the frame.
        StartCoroutine(RefreshLayoutDelayed());
    }
    private System.Collections.IEnumerator RefreshLayoutDelayed()
    {
        UpdatePageUI();

        // Waiting for the end of the frame lets the text components compute their sizes before the
        // rebuild and the split measure them.
        yield return new WaitForEndOfFrame();

        LayoutRebuilder.ForceRebuildLayoutImmediate(leftPageContainer);
        LayoutRebuilder.ForceRebuildLayoutImmediate(rightPageContainer);
        DistributeBlocksToPages();
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Fills the three blocks from the current page, splits them across both pages and updates the
    /// counter.
    /// </summary>
    private void UpdatePageUI()
    {
        if (currentDiary == null || currentDiary.Pages == null || currentDiary.Pages.Count == 0) return;

        // 1. Daten aus der aktuellen Seite des Diary-Objekts abrufen
        var page = currentDiary.Pages[currentPageIndex];

        // 2. Blöcke befüllen
        SetBlockData(problemBlock, page.Problem, page.ProblemEnteredAt);
        SetBlockData(questionBlock, page.Question, page.QuestionEnteredAt);
        SetBlockData(contextBlock, page.ContextAudioContent, page.AudioEnteredAt);

        // Runs again because blocks may have appeared, disappeared or changed length.
        DistributeBlocksToPages();

        SetPageStatus(PageStatus.EntryCounter, currentPageIndex + 1, currentDiary.Pages.Count);
    }

    /// <summary>
    /// Empty or null content hides the block; a missing date shows empty text, otherwise
    /// day.month.year with 24-hour time.
    /// </summary>
    private void SetBlockData(DiaryUIBlock block, string content, DateTime? date)
    {
        if (string.IsNullOrEmpty(content))
        {
            block.container.SetActive(false);
            return;
        }

        block.container.SetActive(true);
        block.contentText.text = content;
        block.dateText.text = date.HasValue ? date.Value.ToString("dd.MM.yyyy HH:mm") : "";
    }

    /// <summary>
    /// Places the visible blocks in order: all go left for measuring, then each one that fits
    /// within maxPageHeight stays left and the others go right.
    /// </summary>
    private void DistributeBlocksToPages()
    {
        // Liste aller aktuell aktiven Blöcke
        List<GameObject> blocks = new List<GameObject>();
        if (problemBlock.container.activeSelf) blocks.Add(problemBlock.container);
        if (questionBlock.container.activeSelf) blocks.Add(questionBlock.container);
        if (contextBlock.container.activeSelf) blocks.Add(contextBlock.container);

        // Alle Blöcke temporär alle auf die linke Seite (zum Messen)
        foreach (var b in blocks)
        {
            // SetParent appends at the end, so the blocks keep problem, question, context order
            // within each page.
            b.transform.SetParent(leftPageContainer, false);
        }

        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(leftPageContainer);

        float currentHeight = 0f;
        // Needs a VerticalLayoutGroup on the left page.
        float spacing = leftPageContainer.GetComponent<VerticalLayoutGroup>().spacing;

        // SEHR WICHTIG: Die Reihenfolge (Index) unter Parenting- sowie Höhen-Loop beibehalten!
        foreach (var b in blocks)
        {
            RectTransform rectTransform = b.GetComponent<RectTransform>();

            // Greift die REALEN Layout-Höhen ab
            float blockHeight = rectTransform.rect.height;

            // Wenn die Seite durch diesen Text überläuft 
            if (currentHeight + blockHeight > maxPageHeight && currentHeight > 0)
            {
                // A block moves right only when the left page already holds something, so a single
                // block taller than the limit stays left. Example with limit 550 and spacing 10:
                // heights 300, 200, 150 give running heights 310 and 520, and 520 + 150 > 550
                // sends the third block right.
                b.transform.SetParent(rightPageContainer, false);
            }
            else
            {
                b.transform.SetParent(leftPageContainer, false);
                // The running height grows only for blocks kept left, so a smaller later block can
                // still fit there after one moved right: heights 300, 300, 100 put the third back
                // left at 310 + 100.
                currentHeight += blockHeight + spacing;
            }
        }

        // Erzwingt das erneute Zentrieren beider gefüllten Container
        LayoutRebuilder.ForceRebuildLayoutImmediate(leftPageContainer);
        LayoutRebuilder.ForceRebuildLayoutImmediate(rightPageContainer);
    }

    // --- UI-Leeren-Fallback ---
    private void ShowEmptyState()
    {
        problemBlock.container.SetActive(false);
        questionBlock.container.SetActive(false);
        contextBlock.container.SetActive(false);

        SetPageStatus(PageStatus.NoEntries);
    }

    /// <summary>
    /// Upserts the diary on the server and adopts the returned copy; a null result keeps the local
    /// diary.
    /// </summary>
    public async Task SaveCurrentDiaryAsync()
    {
        if (currentDiary == null) return;
        Diary result = await ApiService.Instance.UpsertDiaryAsync(currentDiary);
        if (result != null)
        {
            currentDiary = result;
            Debug.Log("[DiaryManager] Tagebuch erfolgreich gespeichert.");
        }
    }

    public void FlipNext()
    {
        // Stops at the last page and does nothing when Pages is empty.
        if (currentDiary != null && currentPageIndex < currentDiary.Pages.Count - 1)
        {
            currentPageIndex++;

            // Saved to the session so OpenDiary later restores this page.
            ToolSessionData.Instance.CurrentDiaryPageIndex = currentPageIndex;

            UpdatePageUI();
        }
    }

    public void FlipPrevious()
    {
        // Stops at the first page.
        if (currentPageIndex > 0)
        {
            currentPageIndex--;

            ToolSessionData.Instance.CurrentDiaryPageIndex = currentPageIndex;

            UpdatePageUI();
        }
    }
}
