using UnityEngine;

/// <summary>
/// Positions a dialogue panel at percentage-based screen coordinates.
/// 
/// SETUP (3 steps):
/// 1. Parent your DialoguePanel to this object
/// 2. Attach this script to this object
/// 3. Drag your camera into the "Target Camera" field
/// 
/// That's it! The panel will now appear at fixed screen percentages.
/// </summary>
public class DialogueUIAnchor : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Camera targetCamera;

    [Header("Screen Position (in viewport space)")]
    [SerializeField] [Range(0f, 1f)]
    private float horizontalPosition = 0.5f; // 0 = left, 0.5 = center, 1 = right
    
    [SerializeField] [Range(0f, 1f)]
    private float verticalPosition = 0.15f;  // 0 = bottom, 0.5 = center, 1 = top

    [Header("Distance from Camera")]
    [SerializeField] private float distanceFromCamera = 2.0f;

    [Header("Optional")]
    [SerializeField] private bool faceCamera = true;

    public float HorizontalPosition 
    { 
        get => horizontalPosition; 
        // Code writes are clamped to 0–1, matching the inspector Range.
        set => horizontalPosition = Mathf.Clamp01(value); 
    }
    
    public float VerticalPosition 
    { 
        get => verticalPosition; 
        set => verticalPosition = Mathf.Clamp01(value); 
    }
    
    public float DistanceFromCamera 
    { 
        get => distanceFromCamera; 
        // The 0.5 minimum applies only to code writes; the serialized field itself has no lower
        // bound. Setting 0.2 stores 0.5.
        set => distanceFromCamera = Mathf.Max(0.5f, value); 
    }

    void Awake()
    {
        Debug.Log($"[DialogueUIAnchor] Awake() auf {gameObject.name}");
        
        // Falls back to Camera.main. If neither exists, LateUpdate and SnapToPosition do nothing.
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        if (targetCamera == null)
        {
            Debug.LogError("❌ [DialogueUIAnchor] Keine Kamera gefunden!", this);
            return;
        }
        
        Debug.Log($"✅ [DialogueUIAnchor] Verwendet Kamera: {targetCamera.gameObject.name}");
    }

    /// <summary>
    /// LateUpdate runs after all Update calls, so camera movement from this frame is already
    /// applied before the panel follows it.
    /// </summary>
    void LateUpdate()
    {
        if (targetCamera == null) return;

        // Calculate world position from viewport coordinates
        Vector3 viewportPoint = new Vector3(horizontalPosition, verticalPosition, distanceFromCamera);
        // The z component is a world distance in front of the camera. With the defaults (0.5,
        // 0.15, 2) the panel sits horizontally centered, 15% up from the bottom, 2 units ahead.
        Vector3 worldPosition = targetCamera.ViewportToWorldPoint(viewportPoint);

        // Position the anchor
        transform.position = worldPosition;

        // Optional: Face camera
        if (faceCamera)
        {
            transform.rotation = Quaternion.LookRotation(transform.position - targetCamera.transform.position); // Vorderseite (-forward) zur Kamera, sonst erscheint der Text gespiegelt
        }
    }

    /// <summary>
    /// Call this to force an immediate position update
    /// </summary>
    public void SnapToPosition()
    {
        if (targetCamera == null) return;

        // Must match the LateUpdate calculation, otherwise snapping and per-frame placement would
        // disagree.
        Vector3 viewportPoint = new Vector3(horizontalPosition, verticalPosition, distanceFromCamera);
        Vector3 worldPosition = targetCamera.ViewportToWorldPoint(viewportPoint);
        transform.position = worldPosition;
        
        if (faceCamera)
        {
            transform.rotation = Quaternion.LookRotation(transform.position - targetCamera.transform.position); // Vorderseite (-forward) zur Kamera, sonst erscheint der Text gespiegelt
        }
        
        Debug.Log($"[DialogueUIAnchor] SnapToPosition → H:{horizontalPosition:F2} V:{verticalPosition:F2} Dist:{distanceFromCamera:F1}");
    }
}
