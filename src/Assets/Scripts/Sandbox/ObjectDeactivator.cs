using UnityEngine;

public class ObjectDeactivator : MonoBehaviour
{
    [Header("Einstellungen")]
    [Tooltip("Das Objekt, das deaktiviert werden soll.")]
    [SerializeField] private GameObject targetObject;

    [Tooltip("Optional: Der Animator für die Ausschalt-Animation.")]
    [SerializeField] private Animator animator;

    [Tooltip("Der Name des Triggers in der Animation (z.B. 'Close' oder 'FadeOut').")]
    [SerializeField] private string animationTrigger = "FadeOut";

    /// <summary>
    /// This timer is independent of the animation; if they differ, the object disappears early or
    /// late.
    /// </summary>
    [Tooltip("Wie lange soll gewartet werden, bis das Objekt deaktiviert wird? (Sollte der Animationslänge entsprechen)")]
    [SerializeField] private float delayBeforeDeactivate = 1.0f;

    /// <summary>
    /// Deaktiviert das Objekt sofort.
    /// </summary>
    public void DeactivateImmediately()
    {
        if (targetObject != null)
        {
            targetObject.SetActive(false);
        }
    }

    /// <summary>
    /// Spielt eine Animation ab und deaktiviert das Objekt danach.
    /// </summary>
    public void DeactivateWithAnimation()
    {
        // Does nothing without a target, even when an animator is set.
        if (targetObject == null) return;

        if (animator != null && !string.IsNullOrEmpty(animationTrigger))
        {
            // Animator starten
            animator.SetTrigger(animationTrigger);

            // Coroutine starten, um nach der Animation zu deaktivieren
            StartCoroutine(DeactivateAfterDelay(delayBeforeDeactivate));
        }
        else
        {
            // Fallback: Keine Animation vorhanden, also sofort weg
            DeactivateImmediately();
        }
    }

    /// <summary>
    /// Runs on this component, so deactivating this object before the delay ends stops the
    /// coroutine and leaves the target active.
    /// </summary>
    private System.Collections.IEnumerator DeactivateAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        targetObject.SetActive(false);
    }
}
