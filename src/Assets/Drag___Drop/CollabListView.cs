/*
 * Builds the list of draggable entries from the session's collab list, with an optional single
 * "you" entry in front. While enabled, it holds a reference on the preview studio and rebuilds the
 * whole list whenever a map loads or the player's own placement changes. Disabling removes both
 * subscriptions, destroys the spawned entries and releases the studio, so each Acquire is paired
 * with one Release. Every rebuild throws away all earlier entries and instantiates fresh ones,
 * binding each and giving collab entries a preview texture.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Baut die Collab-Liste im ToolModal aus ToolSessionData.Collabs.
/// </summary>
public class CollabListView : MonoBehaviour
{
    [Header("Referenzen")]
    [Tooltip("Container der Einträge (idealerweise mit VerticalLayoutGroup).")]
    [SerializeField] private RectTransform entryContainer;
    [Tooltip("Prefab eines Listeneintrags (braucht CollabListEntry).")]
    [SerializeField] private GameObject entryPrefab;
    [Tooltip("Optionaler Hinweistext, wenn der Spieler noch keine Klone erstellt hat.")]
    [SerializeField] private GameObject emptyStateHint;

    /// <summary>
    /// Holds every entry this view instantiated, the you entry included, so Clear destroys exactly
    /// these and no other children of the container.
    /// </summary>
    private readonly List<GameObject> spawnedEntries = new List<GameObject>();

    private void OnEnable()
    {
        // Runs before the first Rebuild, which asks the studio for previews through GetOrCreate.
        CollabPreviewStudio.Acquire();
        RENRIRENManager.MapLoaded += OnMapLoaded;
        RENRIRENManager.YouPlacedOrRemoved += Rebuild;
        Rebuild();
    }

    private void OnDisable()
    {
        RENRIRENManager.MapLoaded -= OnMapLoaded;
        RENRIRENManager.YouPlacedOrRemoved -= Rebuild;
        Clear();
        CollabPreviewStudio.Release();
    }

    private void OnMapLoaded(FullHoloMapDto _) => Rebuild();

    public void Rebuild()
    {
        // Clearing comes before the reference check, so a view with a missing container or prefab
        // ends up empty instead of keeping stale entries.
        Clear();
        if (entryContainer == null || entryPrefab == null) return;

        var collabs = ToolSessionData.Instance?.Collabs;
        bool hasCollabs = collabs != null && collabs.Count > 0;
        // The hint depends only on the collab list, so it shows when the list is null or empty
        // even if the you entry is shown.
        if (emptyStateHint != null) emptyStateHint.SetActive(!hasCollabs);

        // Instantiated before any collab entry, so it becomes the container's first child.
        if (ShouldShowYouEntry())  // Eigenen Netzwerknoten am Anfang platzieren.
        {
            var youGo = Instantiate(entryPrefab, entryContainer, false);
            spawnedEntries.Add(youGo);
            var youEntry = youGo.GetComponent<CollabListEntry>();
            if (youEntry != null) youEntry.BindAsYou();
            else Debug.LogError("[CollabListView] Entry-Prefab hat keine CollabListEntry-Komponente.");
        }

        if (!hasCollabs) return;

        foreach (var collab in collabs)
        {
            var entryGo = Instantiate(entryPrefab, entryContainer, false);
            spawnedEntries.Add(entryGo);
            var entry = entryGo.GetComponent<CollabListEntry>();
            if (entry == null)
            {
                Debug.LogError("[CollabListView] Entry-Prefab hat keine CollabListEntry-Komponente.");
                // The object was already added to spawnedEntries, so the next Clear still destroys
                // it.
                continue;
            }
            entry.Bind(collab);

            // Eigenes Vorschaubild aus dem CollabPreviewStudio.
            entry.SetPreviewTexture(CollabPreviewStudio.GetOrCreate(collab));
        }
    }

    // =========================================================
    // THE YOU (TY)
    // =========================================================

    /// <summary>Der „The You"-Einmaleintrag: nur über einer geladenen Karte ohne eigene Rolle.</summary>
    private bool ShouldShowYouEntry()
    {
        var mgr = RENRIRENManager.Instance;
        // Example: a map is loaded and HasYouRole is false, so the entry shows; once the role
        // exists, or no map is loaded, it does not.
        return mgr != null && mgr.CurrentMap != null && !mgr.HasYouRole;
    }

    private void Clear()
    {
        // Entries destroyed from elsewhere compare equal to null under Unity's object comparison
        // and are skipped.
        foreach (var go in spawnedEntries) if (go != null) Destroy(go);
        spawnedEntries.Clear();
    }
}
