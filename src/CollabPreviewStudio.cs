/*
 * For each collab, this finds a model in the scene and clones it at its own spot far below the
 * scene. It puts the clone on a dedicated layer and films it with a camera that sees only that
 * layer, into a 256×256 RenderTexture that is cached by collab Id. Callers bracket their use with
 * Acquire and Release, and the shared users counter lets the last Release call ClearAll. ClearAll
 * destroys every camera and copy, frees every texture, and resets the slot counter that chooses
 * layers and positions.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Сцена-«студия»: для каждого коллаба строится копия его модели, повёрнутая
/// к камере, и снимается в RenderTexture. Отдельный слой и слоевая камера —
/// картинка не накладывается на игру. Модель ищется по имени клона
/// (TargetModel_Klon_ + Id), запасной вариант — объект с именем коллаба.
/// </summary>
public static class CollabPreviewStudio
{
    /// <summary>
    /// Preview layers run from 20 to 29, because slot % 10 cycles through ten values.
    /// </summary>
    private const int StartLayer = 20;
    /// <summary>
    /// Each copy is placed 10 units lower than the previous one, counting down from this height.
    /// </summary>
    private const float BaseY = -1500f;
    private const float CameraDistance = 2.2f;
    private const float CameraHeightOffset = 0.2f;
    private const int Resolution = 256;

    /// <summary>
    /// A texture is reused only while it is non-null, so a texture that has been destroyed makes
    /// GetOrCreate build a fresh studio for that Id.
    /// </summary>
    private static readonly Dictionary<System.Guid, RenderTexture> cache =
        new Dictionary<System.Guid, RenderTexture>();
    /// <summary>
    /// Holds every camera and copy that has been created, so ClearAll can destroy them together.
    /// </summary>
    private static readonly List<GameObject> studioObjects = new List<GameObject>();

    /// <summary>
    /// Counts the previews built since the last ClearAll, and decides both the layer and the
    /// vertical spot of the next one.
    /// </summary>
    private static int slot;
    // Счётчик тех, кто запросил превью: последний ушедший сносит студию.
    private static int users;

    /// <summary>Сказать, что кто-то намерен просить превью. Пара: <see cref="Release"/>.</summary>
    public static void Acquire()
    {
        users++;
    }

    /// <summary>
    /// Отказаться от запроса. Последний отказавшийся сносит студию.
    /// </summary>
    public static void Release()
    {
        // The count is clamped at zero, so an unmatched Release still reaches zero and clears the
        // whole studio.
        users = Mathf.Max(0, users - 1);
        if (users == 0) ClearAll();
    }

    public static RenderTexture GetOrCreate(Collab collab)
    {
        if (collab == null) return null;

        // A destroyed Unity texture compares equal to null, so it falls through here and is
        // rebuilt instead of being returned.
        if (cache.TryGetValue(collab.Id, out RenderTexture cached) && cached != null)
            return cached;

        // The clone name is tried first and the collab name second; if neither is found, nothing
        // is created and slot is not advanced.
        var source = GameObject.Find("TargetModel_Klon_" + collab.Id);
        if (source == null && !string.IsNullOrEmpty(collab.Name))
            source = GameObject.Find(collab.Name);
        if (source == null) return null;

        // Example: with slot at 12, the layer is 20 + 2 = 22, slot becomes 13, and spot.y is -1500
        // - 12·10 = -1620. The eleventh preview shares layer 20 with the first one.
        int layer = StartLayer + (slot % 10);
        slot++;

        // The 24-bit depth buffer lets the copy's own faces sort correctly.
        var rt = new RenderTexture(Resolution, Resolution, 24, RenderTextureFormat.ARGB32);
        rt.Create();

        // Каждая копия стоит на своём месте ниже BaseY.
        var spot = new Vector3(0f, BaseY - (slot - 1) * 10f, 0f);

        var camObj = new GameObject("CollabPreviewCam_" + collab.Name);
        var cam = camObj.AddComponent<Camera>();
        cam.targetTexture = rt;
        cam.clearFlags = CameraClearFlags.SolidColor;
        // The clear colour is fully transparent, so only the model shows wherever the texture is
        // drawn.
        cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        cam.cullingMask = 1 << layer;
        // The camera sits 2.2 units along +Z and 0.2 units up from the spot, so after LookAt it
        // faces back along -Z toward the copy.
        camObj.transform.position = spot + Vector3.forward * CameraDistance + Vector3.up * CameraHeightOffset;
        studioObjects.Add(camObj);

        var copy = Object.Instantiate(source, spot, Quaternion.identity);
        copy.name = "CollabPreviewCopy_" + collab.Name;
        // The copy ignores the source's rotation, so its local +Z side faces the camera.
        copy.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
        studioObjects.Add(copy);

        // The whole hierarchy must be on the preview layer, or any child left on another layer
        // would be culled by this camera.
        SetLayerRecursively(copy, layer);
        Neutralize(copy);

        // The camera aims at a point one unit above the copy's origin.
        camObj.transform.LookAt(spot + Vector3.up * 1f);

        cache[collab.Id] = rt;
        return rt;
    }

    public static void ClearAll()
    {
        foreach (var obj in studioObjects)
            if (obj != null) Object.Destroy(obj);
        studioObjects.Clear();

        foreach (var rt in cache.Values)
            if (rt != null)
            {
                rt.Release();
                Object.Destroy(rt);
            }
        cache.Clear();
        slot = 0;
        // Any Acquire still outstanding is forgotten here, so the next Release simply clamps at
        // zero.
        users = 0;
    }

    /// <summary>
    /// Копия — только картинка: без скриптов, физики, навигации, звука и надписей.
    /// </summary>
    private static void Neutralize(GameObject copy)
    {
        // Passing true includes inactive children, so scripts that are enabled later are switched
        // off as well.
        foreach (var mono in copy.GetComponentsInChildren<MonoBehaviour>(true))
            mono.enabled = false;

        foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
        {
            // Making the body kinematic and disabling gravity stops the copy from falling away
            // from its spot under the camera.
            body.isKinematic = true;
            body.useGravity = false;
        }

        foreach (var controller in copy.GetComponentsInChildren<CharacterController>(true))
            controller.enabled = false;

        foreach (var agent in copy.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
            agent.enabled = false;

        foreach (var source in copy.GetComponentsInChildren<AudioSource>(true))
            source.enabled = false;

        foreach (var canvas in copy.GetComponentsInChildren<Canvas>(true))
            canvas.gameObject.SetActive(false);

        foreach (var child in copy.GetComponentsInChildren<Transform>(true))
        {
            // The name check is a case-sensitive substring match on every descendant.
            if (child.name.Contains("Billboard") || child.name.Contains("NameTag") || child.name.Contains("Shield"))
                child.gameObject.SetActive(false);
        }
    }

    private static void SetLayerRecursively(GameObject obj, int newLayer)
    {
        obj.layer = newLayer;
        foreach (Transform child in obj.transform)
            SetLayerRecursively(child.gameObject, newLayer);
    }
}
