/*
 * Turns a stationary NPC and the player to face each other when an interaction starts, and points
 * TutorialManager's speech bubble at this NPC before starting the given tutorial. StartInteraction
 * launches a coroutine that eases the player body, the NPC and the camera's local rotation
 * together, while isRotating blocks further interactions. After the turn, LateUpdate keeps the NPC
 * facing the player for as long as a tutorial is active.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Steuert die Interaktionen des statischen 3D-NPCs (z. B. Begrüßung/Blickkontakt).
/// </summary>
public class AnimalStaticNPC : MonoBehaviour
{
    [Header("Focus Settings")]
    [Tooltip("Dauer der Drehung in Sekunden.")]
    [SerializeField] private float rotationDuration = 1f;

    [Tooltip("Zieh hier die Main Camera rein.")]
    [SerializeField] private Transform playerCameraTransform;
    private Transform playerTransform;

    private bool isRotating = false;

    private void Start()
    {
        // Without an object tagged "Player", playerTransform stays null, so no turn happens and
        // LateUpdate never tracks anyone.
        GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
        if (playerObj != null)
        {
            playerTransform = playerObj.transform;
        }

        if (playerCameraTransform == null && Camera.main != null)
        {
            playerCameraTransform = Camera.main.transform;
        }
    }

    public void StartInteraction(string tutorialKey)
    {
        // A call that arrives during a turn is dropped entirely, including its tutorial key.
        if (isRotating) return;

        if (TutorialManager.Instance != null)
        {
            TutorialManager.Instance.SetCanvasTarget(transform);
        }

        if (playerTransform != null)
        {
            StartCoroutine(RotateBothToEachOther());
        }

        if (TutorialManager.Instance != null && !string.IsNullOrEmpty(tutorialKey))
        {
            TutorialManager.Instance.TryStartTutorial(tutorialKey, 0f);
        }
    }

    private IEnumerator RotateBothToEachOther()
    {
        isRotating = true;
        float elapsed = 0f;

        Quaternion startPlayerRot = playerTransform.rotation;
        Vector3 dirToPlayer = (transform.position - playerTransform.position);
        // Zeroing the height keeps both rotations to yaw only, so neither side tilts when they
        // stand at different heights.
        dirToPlayer.y = 0; 
        Quaternion targetPlayerRot = Quaternion.LookRotation(dirToPlayer);

        Quaternion startAnimalRot = transform.rotation;
        Vector3 dirToAnimal = (playerTransform.position - transform.position);
        dirToAnimal.y = 0; 
        Quaternion targetAnimalRot = Quaternion.LookRotation(dirToAnimal);

        Quaternion startCamRot = playerCameraTransform != null ? playerCameraTransform.localRotation : Quaternion.identity;

        while (elapsed < rotationDuration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases in and out: with a duration of 1, an elapsed time of 0.25 gives t =
            // 0.15625 and 0.5 gives 0.5. Values past 1 are clamped, so overshoot on the last frame
            // is harmless.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / rotationDuration);

            playerTransform.rotation = Quaternion.Slerp(startPlayerRot, targetPlayerRot, t);

            if (playerCameraTransform != null)
            {
                // Easing the camera's local rotation to identity levels the view straight along
                // the player's new heading.
                playerCameraTransform.localRotation = Quaternion.Slerp(startCamRot, Quaternion.identity, t);
            }

            transform.rotation = Quaternion.Slerp(startAnimalRot, targetAnimalRot, t);

            yield return null;
        }

        // The loop can end before t reaches 1, so the final rotations are snapped here. With a
        // duration of zero or less the loop is skipped, and this snap is the whole turn.
        playerTransform.rotation = targetPlayerRot;
        transform.rotation = targetAnimalRot;

        if (playerCameraTransform != null)
        {
            playerCameraTransform.localRotation = Quaternion.identity; 
        }

        isRotating = false;
    }

    private void LateUpdate()
    {
        if (!isRotating && playerTransform != null && TutorialManager.IsTutorialActive)
        {
            Vector3 direction = playerTransform.position - transform.position;
            direction.y = 0;
            // The 0.1 threshold on the squared distance (about 0.32 units) avoids calling
            // LookRotation on a near-zero vector when the player stands almost on the NPC.
            if (direction.sqrMagnitude > 0.1f)
            {
                transform.rotation = Quaternion.LookRotation(direction);
            }
        }
    }
}
