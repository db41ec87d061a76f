/*
 * Returns balls to a spawn pose whenever they leave this trigger volume. A collider counts as a
 * ball when its rigidbody's object, or its own object if it has no rigidbody, carries the ball tag
 * or is in the reference list. Entering records the ball's pose once. Leaving clears its physics
 * state and moves it to the spawn point, or else to that recorded pose, or else to the zone's own
 * position.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Setzt durch ihren Trigger verlorene Bälle zurück an ihre Startposition.
/// Benötigt einen Collider mit aktivem "Is Trigger".
/// </summary>
[RequireComponent(typeof(Collider))]
public class BallResetZone : MonoBehaviour
{
    [Header("Ball-Erkennung")]
    [Tooltip("Tag, an dem der Ball erkannt wird.")]
    [SerializeField] private string ballTag = "Ball";

    [Tooltip("Optional: Direkte Referenz(en) auf Bälle. Wird zusätzlich zum Tag geprüft.")]
    [SerializeField] private List<GameObject> ballReferences = new();

    [Header("Spawn")]
    [Tooltip("Optionaler Spawn-Punkt. Leer lassen, um die Startposition des Balls zu verwenden.")]
    [SerializeField] private Transform spawnPoint;

    /// <summary>
    /// Holds the pose captured for each ball on its first entry. Entries are never removed, so the
    /// first recorded pose stays in use.
    /// </summary>
    private readonly Dictionary<GameObject, (Vector3 position, Quaternion rotation)> spawnStates = new();

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which switches the
    /// required collider to trigger mode automatically.
    /// </summary>
    private void Reset()
    {
        Collider col = GetComponent<Collider>();
        if (col != null)
        {
            col.isTrigger = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        GameObject ball = ResolveBall(other);
        if (ball == null)
        {
            return;
        }

        // Only the first entry writes the pose, so a ball that re-enters after a respawn keeps its
        // original spawn pose.
        if (!spawnStates.ContainsKey(ball))
        {
            spawnStates[ball] = (ball.transform.position, ball.transform.rotation);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        GameObject ball = ResolveBall(other);
        if (ball == null)
        {
            return;
        }

        // Leaving the volume, not entering it, triggers the respawn, so the collider must enclose
        // the area the ball is allowed in.
        RespawnBall(ball);
    }




    private GameObject ResolveBall(Collider other)
    {
        // Colliders on child objects resolve to the object that holds the rigidbody, so a ball
        // made of several colliders maps to a single key.
        GameObject target = other.attachedRigidbody != null
            ? other.attachedRigidbody.gameObject
            : other.gameObject;

        // An empty tag skips the tag test and leaves only the explicit reference list.
        if (!string.IsNullOrEmpty(ballTag) && target.CompareTag(ballTag))
        {
            return target;
        }

        if (ballReferences.Contains(target))
        {
            return target;
        }

        return null;
    }

    private void RespawnBall(GameObject ball)
    {
        Vector3 targetPosition;
        Quaternion targetRotation;

        if (spawnPoint != null)
        {
            targetPosition = spawnPoint.position;
            targetRotation = spawnPoint.rotation;
        }
        else if (spawnStates.TryGetValue(ball, out var state))
        {
            targetPosition = state.position;
            targetRotation = state.rotation;
        }
        else
        {
            // Last fallback, used when no spawn point is set and no pose was recorded: the zone's
            // transform position with the ball's current rotation.
            targetPosition = transform.position;
            targetRotation = ball.transform.rotation;
        }

        // Velocities are cleared, and gravity and rotation are re-enabled before the move, so the
        // ball keeps neither its exit momentum nor a frozen state.
        Rigidbody rb = ball.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.useGravity = true;
            rb.freezeRotation = false;
        }

        ball.transform.SetPositionAndRotation(targetPosition, targetRotation);
        Debug.Log($"<color=orange>[BallResetZone]</color> '{ball.name}' hat den Spielbereich verlassen und wurde neu gespawnt.");
    }
}
