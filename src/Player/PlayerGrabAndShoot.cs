using UnityEngine;
using DrawingSystem;

// Greifen, Tragen, Ablegen und Werfen von Gegenständen (z.B. die Bälle im Wurf-Tutorial, Bilder der Pinnwand).
// Liegt auf dem Spieler neben dem PlayerController.
// - E auf einen Gegenstand in Reichweite: aufnehmen. Gegenstände mit Pickup-Skript (Schlüssel, Tagebuch, Pflanze)
//   fragen zuerst ihr TryPickUp(); lose Rigidbodys werden vor der Kamera getragen.
// - E beim Tragen: ablegen – oder, wenn ein Bild getragen und auf eine Pinnwand geschaut wird, dort aufhängen.
// - Linke Maustaste beim Tragen: werfen.
// Was PlayerInteraction mit E bedient (Türen, Terminal, Sessel, Stifte, Prinzipien, Guide), wird hier nicht gegriffen.
public class PlayerGrabAndShoot : MonoBehaviour
{
    private const string PictureTag = "collabPicture";

    [Header("Referenzen")]
    [Tooltip("Kamera, aus deren Bildmitte gezielt wird. Leer = playerCamera des PlayerControllers.")]
    [SerializeField] private Camera playerCamera;

    [Header("Greifen")]
    [Tooltip("Maximale Entfernung (Meter), aus der ein Gegenstand aufgenommen werden kann.")]
    [SerializeField] private float grabDistance = 3f;
    [Tooltip("Layer, die der Greif-Strahl treffen kann. Der Layer 'Player' wird immer ausgenommen.")]
    [SerializeField] private LayerMask grabLayers = Physics.DefaultRaycastLayers;

    [Header("Tragen")]
    [Tooltip("Abstand (Meter) vor der Kamera, in dem der Gegenstand getragen wird.")]
    [SerializeField] private float holdDistance = 1.5f;
    [Tooltip("Wie schnell der Gegenstand dem Haltepunkt folgt.")]
    [SerializeField] private float holdFollowSpeed = 15f;
    [Tooltip("Entfernt sich der Gegenstand weiter als das vom Haltepunkt (hängt fest, wurde zurückgesetzt), wird er losgelassen.")]
    [SerializeField] private float breakDistance = 3f;

    [Header("Werfen")]
    [Tooltip("Wurf-Impuls in Blickrichtung.")]
    [SerializeField] private float throwForce = 10f;

    [Header("Tasten")]
    [Tooltip("Aufnehmen / Ablegen / Aufhängen (die Interaktionstaste des Spiels).")]
    [SerializeField] private KeyCode grabKey = KeyCode.E;
    [Tooltip("Maustaste zum Werfen (0 = links).")]
    [SerializeField] private int throwMouseButton = 0;

    [Tooltip("Gesperrt (z.B. im Sessel oder beim Zeichnen): kein Greifen, Tragen oder Werfen.")]
    public bool isLocked = false;

    // Der getragene Körper und sein Zustand vor dem Aufnehmen
    private Rigidbody heldBody;
    private bool heldUsedGravity;
    private RigidbodyConstraints heldConstraints;
    private Transform[] heldTransforms;
    private int[] heldLayers;
    private int ignoreRaycastLayer;

    private void Awake()
    {
        if (playerCamera == null)
        {
            PlayerController pc = GetComponent<PlayerController>();
            if (pc != null) playerCamera = pc.playerCamera;
        }
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>();

        // Den eigenen Spieler-Körper nie treffen
        int playerLayer = LayerMask.NameToLayer("Player");
        if (playerLayer != -1) grabLayers &= ~(1 << playerLayer);

        ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (ignoreRaycastLayer == -1) ignoreRaycastLayer = 2;
    }

    private void OnDisable()
    {
        // Spieler wird deaktiviert (z.B. beim Hinsetzen): nichts in der Luft hängen lassen
        if (heldBody != null || heldTransforms != null) Release();
    }

    private void Update()
    {
        // Getragener Gegenstand zerstört (z.B. Schlüssel an der Tür verbraucht) oder ausgeblendet?
        if (heldTransforms != null && heldBody == null) Release();
        else if (heldBody != null && !heldBody.gameObject.activeInHierarchy) Release();

        if (isLocked)
        {
            if (heldBody != null) Release();
            return;
        }

        if (playerCamera == null) return;

        bool allowInput = PlayerControllerManager.Instance == null || PlayerControllerManager.Instance.CanInteract;

        if (heldBody != null)
        {
            if (Vector3.Distance(heldBody.position, HoldPoint()) > breakDistance)
            {
                Release();
                return;
            }

            if (!allowInput) return;

            if (Input.GetMouseButtonDown(throwMouseButton))
            {
                Throw();
            }
            else if (Input.GetKeyDown(grabKey))
            {
                if (!TryHangOnPinboard()) Drop();
            }
            return;
        }

        if (allowInput && Input.GetKeyDown(grabKey)) TryGrab();
    }

    private void FixedUpdate()
    {
        if (heldBody == null || isLocked || playerCamera == null) return;

        // Den Gegenstand per Geschwindigkeit zum Haltepunkt ziehen (so bleibt er an Wänden hängen statt hindurchzugehen)
        heldBody.linearVelocity = (HoldPoint() - heldBody.position) * holdFollowSpeed;
        heldBody.angularVelocity = Vector3.zero;
    }

    private Vector3 HoldPoint() => playerCamera.transform.position + playerCamera.transform.forward * holdDistance;

    private bool RaycastFromCenter(out RaycastHit hit)
    {
        Ray ray = playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        return Physics.Raycast(ray, out hit, grabDistance, grabLayers, QueryTriggerInteraction.Ignore);
    }

    // --- Aufnehmen ---

    private void TryGrab()
    {
        if (!RaycastFromCenter(out RaycastHit hit)) return;

        GameObject target = hit.collider.gameObject;
        if (IsHandledByPlayerInteraction(target)) return;

        // Gegenstände mit eigener Aufnahme-Logik entscheiden selbst, ob sie schon genommen werden dürfen
        KeyPickup key = FindOn<KeyPickup>(target);
        if (key != null)
        {
            if (!key.TryPickUp()) return;
        }
        DiaryBookPickup diary = FindOn<DiaryBookPickup>(target);
        if (diary != null)
        {
            if (!diary.TryPickUp()) return;
        }
        PlantPickup plant = FindOn<PlantPickup>(target);
        if (plant != null)
        {
            if (!plant.TryPickUp()) return;
        }

        // Das Pickup kann sich beim Aufnehmen selbst ausgeblendet oder dem Spieler die Steuerung genommen haben
        // (die Pflanze zeigt das Demo-Ende)
        if (!target.activeInHierarchy) return;
        if (PlayerControllerManager.Instance != null && !PlayerControllerManager.Instance.CanInteract) return;

        // Getragen wird nur, was lose herumliegt (nicht kinematisch, z.B. kein schon aufgehängtes Bild)
        Rigidbody body = hit.collider.attachedRigidbody;
        if (body == null || body.isKinematic) return;

        Hold(body);
    }

    // Dinge, die PlayerInteraction mit derselben Taste bedient, bleiben ihm überlassen
    private static bool IsHandledByPlayerInteraction(GameObject target)
    {
        return Has<TerminalInteraction>(target) || Has<DoorInteraction>(target) || Has<Brush>(target) ||
               Has<PrincipleTarget>(target) || Has<ChairController>(target) || Has<TutorialChairController>(target) ||
               Has<AnimalGuide>(target);
    }

    private static bool Has<T>(GameObject target) where T : Component => FindOn<T>(target) != null;

    // Komponente am getroffenen Objekt, an einem Eltern- oder an einem Kind-Objekt (wie in PlayerInteraction).
    // Bewusst ohne "??", weil Unity für fehlende Komponenten im Editor ein "falsches null" liefern kann.
    private static T FindOn<T>(GameObject target) where T : Component
    {
        T found = target.GetComponentInParent<T>();
        if (found == null) found = target.GetComponentInChildren<T>();
        return found;
    }

    private void Hold(Rigidbody body)
    {
        heldBody = body;
        heldUsedGravity = body.useGravity;
        heldConstraints = body.constraints;

        body.useGravity = false;
        body.freezeRotation = true;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;

        // Während des Tragens ignorieren die Sicht-Strahlen den Gegenstand (sonst verdeckt er Pinnwand, Türen ...)
        heldTransforms = body.GetComponentsInChildren<Transform>(true);
        heldLayers = new int[heldTransforms.Length];
        for (int i = 0; i < heldTransforms.Length; i++)
        {
            heldLayers[i] = heldTransforms[i].gameObject.layer;
            heldTransforms[i].gameObject.layer = ignoreRaycastLayer;
        }

        Debug.Log($"<color=green>[PlayerGrabAndShoot]</color> '{body.name}' aufgenommen.");
    }

    // --- Loslassen ---

    // Stellt den Zustand des Gegenstands wieder her und vergisst ihn (auch, wenn er inzwischen zerstört wurde).
    private Rigidbody Release()
    {
        Rigidbody body = heldBody;
        heldBody = null;

        if (body != null)
        {
            body.useGravity = heldUsedGravity;
            body.constraints = heldConstraints;
        }

        if (heldTransforms != null)
        {
            for (int i = 0; i < heldTransforms.Length; i++)
            {
                if (heldTransforms[i] != null) heldTransforms[i].gameObject.layer = heldLayers[i];
            }
        }
        heldTransforms = null;
        heldLayers = null;
        return body != null ? body : null;
    }

    private void Drop()
    {
        Rigidbody body = Release();
        if (body == null) return;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        Debug.Log($"<color=green>[PlayerGrabAndShoot]</color> '{body.name}' abgelegt.");
    }

    private void Throw()
    {
        Rigidbody body = Release();
        if (body == null) return;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.AddForce(playerCamera.transform.forward * throwForce, ForceMode.Impulse);
        Debug.Log($"<color=green>[PlayerGrabAndShoot]</color> '{body.name}' geworfen.");
    }

    // --- Bild an die Pinnwand hängen ---

    private bool TryHangOnPinboard()
    {
        if (!IsPicture(heldBody.transform)) return false;
        if (!RaycastFromCenter(out RaycastHit hit)) return false;

        Pinboard pinboard = hit.collider.GetComponentInParent<Pinboard>();
        if (pinboard == null) return false;

        GameObject image = heldBody.gameObject;
        Release();
        pinboard.PrepareHanging(image, hit.point);
        Debug.Log($"<color=green>[PlayerGrabAndShoot]</color> '{image.name}' an die Pinnwand '{pinboard.name}' gehängt.");
        return true;
    }

    // Ein Bild ist, was (wie in Pinboard.FindPictureRoot) selbst oder über einen Eltern das Tag "collabPicture" trägt.
    private static bool IsPicture(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            if (t.CompareTag(PictureTag)) return true;
        }
        return false;
    }
}
