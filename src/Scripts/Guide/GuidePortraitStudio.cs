using UnityEngine;

/// <summary>
/// Portrait des AKTIVEN Guides für den GuidePanel-RawImage.
///
/// Statt des Szenen-Modells (GuideManager.ActiveGuideInstance) wird eine ANIMIERTE,
/// NEUTRALE KOPIE des Modells weit weg von der Szene gebaut und von einer
/// RenderTexture-Kamera gerendert, die nur die Portrait-Ebene sieht.
/// </summary>
public static class GuidePortraitStudio
{
    private const int Layer = 30;
    private const float BaseY = -1400f; // weit weg von der Spielszene
    private const float FrameFactor = 2.2f;
    private const int Resolution = 512;

    private static RenderTexture texture;
    private static GameObject cameraObject, modelCopy;

    /// <summary>Liefert das Portrait-Bild; baut es beim ersten Aufruf der Reihe nach auf.</summary>
    public static RenderTexture GetOrCreate()
    {
        // The texture doubles as the built-once flag. Later calls return the same portrait even if
        // the active guide changes, until Clear resets it.
        if (texture != null) return texture;

        GameObject original = GuideManager.Instance != null ? GuideManager.Instance.ActiveGuideInstance : null;
        if (original == null)
        {
            Debug.LogWarning("<color=orange>[GuidePortraitStudio]</color> Kein aktives Guide-Modell gefunden – kein Portrait möglich.");
            // No state is set on this path, so the next call tries again.
            return null;
        }

        Vector3 basePos = new Vector3(0f, BaseY, 0f);
        modelCopy = Object.Instantiate(original, basePos, Quaternion.identity);
        modelCopy.name = "GuidePortraitCopy_" + original.name;
        // The whole copy must be on the portrait layer, or the camera's culling mask skips it.
        SetLayerRecursively(modelCopy, Layer);
        Neutralize(modelCopy);

        Bounds bounds = CalculateBounds(modelCopy, basePos);
        // Example: extents magnitude 0.8 × 2.2 gives a distance of 1.76. Very small models are
        // floored at 1.
        float distance = Mathf.Max(1.0f, bounds.extents.magnitude * FrameFactor);

        texture = new RenderTexture(Resolution, Resolution, 24, RenderTextureFormat.ARGB32);
        texture.Create();

        cameraObject = new GameObject("GuidePortraitCam");
        Camera cam = cameraObject.AddComponent<Camera>();
        cam.targetTexture = texture;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        // This camera renders only layer 30, so anything else on that layer within its view would
        // also appear in the portrait.
        cam.cullingMask = 1 << Layer;
        // The camera sits on +Z of the bounds centre and looks back along -Z. With the copy at
        // identity rotation, it sees the side facing +Z.
        cameraObject.transform.position = bounds.center + Vector3.forward * distance;
        cameraObject.transform.LookAt(bounds.center);

        return texture;
    }

    /// <summary>Räumt Kamera, Kopie und Bild auf (z. B. beim Szenenende).</summary>
    public static void Clear()
    {
        if (cameraObject != null) Object.Destroy(cameraObject);
        if (modelCopy != null) Object.Destroy(modelCopy);
        cameraObject = null;
        modelCopy = null;
        if (texture != null)
        {
            // Release frees the GPU buffer before the object itself is destroyed.
            texture.Release();
            Object.Destroy(texture);
            texture = null;
        }
    }

    private static Bounds CalculateBounds(GameObject obj, Vector3 fallbackCenter)
    {
        Renderer[] rs = obj.GetComponentsInChildren<Renderer>(false);
        // With no active renderer, a unit box one unit above the base stands in.
        if (rs.Length == 0) return new Bounds(fallbackCenter + Vector3.up, Vector3.one);

        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
        return b;
    }

    /// <summary>
    /// Macht die Kopie zum reinen Bildmodell: Logik, Physik, Audio, Anzeigen aus,
    /// der Animator bleibt an.
    /// </summary>
    private static void Neutralize(GameObject copy)
    {
        // Every MonoBehaviour is disabled, including those on inactive children. Animator is not a
        // MonoBehaviour, so the copy keeps animating.
        foreach (MonoBehaviour m in copy.GetComponentsInChildren<MonoBehaviour>(true)) m.enabled = false;
        foreach (Rigidbody r in copy.GetComponentsInChildren<Rigidbody>(true))
        {
            r.isKinematic = true;
            r.useGravity = false;
        }
        foreach (CharacterController cc in copy.GetComponentsInChildren<CharacterController>(true)) cc.enabled = false;
        foreach (UnityEngine.AI.NavMeshAgent a in copy.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true)) a.enabled = false;
        foreach (AudioSource a in copy.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
        foreach (Canvas c in copy.GetComponentsInChildren<Canvas>(true)) c.gameObject.SetActive(false);

        // Anzeige-Attrappen mit festem Namen weg (Schild, Ausrufezeichen, Namenstafel)
        foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
        {
            // This is a case-sensitive substring match, and the whole matching subtree is hidden.
            if (t.name.Contains("Billboard") || t.name.Contains("NameTag") ||
                t.name.Contains("Shield") || t.name.Contains("Exclamation"))
                t.gameObject.SetActive(false);
        }
    }

    private static void SetLayerRecursively(GameObject obj, int newLayer)
    {
        obj.layer = newLayer;
        foreach (Transform child in obj.transform) SetLayerRecursively(child.gameObject, newLayer);
    }
}
