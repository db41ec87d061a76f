using UnityEngine;

/// <summary>
/// Billboard Component - Canvas schaut immer zum Spieler
/// </summary>
public class Billboard : MonoBehaviour
{
    private Transform playerTransform;

    private void Start()
    {
        if (Camera.main != null)
        {
            playerTransform = Camera.main.transform;
        }
    }

    private void LateUpdate()
    {
        if (playerTransform == null) return;

        Vector3 direction = playerTransform.position - transform.position;
        // Nur auf Y-Achse rotieren (nur horizontal zum Spieler drehen)
        direction.y = 0;

        // When the player is directly above or below, the flattened direction is zero and there is
        // nothing to face, so the rotation is kept.
        if (direction != Vector3.zero)
        {
            // Richtung umgekehrt, damit die UI-Vorderseite zur Kamera zeigt
            Quaternion look = Quaternion.LookRotation(-direction);
            // Only the yaw is kept, so the canvas never tilts up or down toward the camera.
            transform.rotation = Quaternion.Euler(0, look.eulerAngles.y, 0);
        }
    }
}
