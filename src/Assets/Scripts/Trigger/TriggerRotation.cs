/*
 * Eases an object's local rotation toward a fixed offset while the player is inside the trigger,
 * and back to its start when the player leaves. While the linked chair is occupied, the rotation
 * freezes, but the inside/outside state keeps updating.
 */
using UnityEngine;

/// <summary>
/// Dreht das zugewiesene Objekt, solange sich der Spieler im Trigger befindet.
/// </summary>
public class TriggerRotation : MonoBehaviour
{
    [Header("Ziel-Objekt")]
    [SerializeField] private Transform objectToRotate;

    [Header("Rotationseinstellungen")]
    [SerializeField] private Vector3 rotationOffset = new Vector3(0f, 90f, 0f); 
    [SerializeField] private float speed = 3f;

    [Header("Referenzen")]
    [SerializeField] private ChairController chairController; 

    private bool isActive = false;
    private Quaternion startRotation;
    private Quaternion targetRotation;

    private void Awake()
    {
        if (objectToRotate != null)
        {
            startRotation = objectToRotate.localRotation;
            // Multiplying on the right applies the offset in the object's own start frame. With an
            // identity start and the default (0, 90, 0), the target is a 90° turn about local Y.
            targetRotation = startRotation * Quaternion.Euler(rotationOffset);
        }
    }

    private void Update()
    {
        if (objectToRotate == null) return;

        if (chairController != null && chairController.IsOccupied())
        {
            return; // Rotation pausiert komplett, solange jemand sitzt
        }

        Quaternion desiredRotation = isActive ? targetRotation : startRotation;
        // Each frame covers a fixed share of the remaining angle, so motion slows as it nears the
        // target. At 60 fps and speed 3, t = 0.05, so 5% of the gap closes per frame. Slerp clamps
        // t at 1 on long frames.
        objectToRotate.localRotation = Quaternion.Slerp(objectToRotate.localRotation, desiredRotation, Time.deltaTime * speed);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
            isActive = true;
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player"))
            isActive = false;
    }
}
