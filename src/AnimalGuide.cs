/*
 * Walks a guide creature through a list of waypoint transforms, then either starts a tutorial at
 * once or waits for the player to press E near it. StartPath copies the list and enters the
 * Rotating state. Update then alternates between turning in place and walking through the
 * CreatureMover, and several checks can mark a waypoint as reached: the stop zone, orbit tracking,
 * the miss test and the stuck timeout. After the last waypoint, StopAndStartTutorial stops the
 * mover and calls EvaluateArrival. That either turns guide and player toward each other and starts
 * the tutorial, or shows a blinking exclamation mark and stores the waiting flag in the session
 * data. Start computes modelRadius and dynamicStopDistance, which StartPath and every distance
 * check read.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ithappy.Animals_FREE;

/// <summary>
/// RequireComponent makes Unity add a CharacterController along with this component; Start resizes
/// that controller's radius and derives modelRadius from it.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class AnimalGuide : MonoBehaviour
{
    // Jetzt als private Verkapselung
    private enum GuideState { Idle, Rotating, Walking, Finished }
    
    /// <summary>
    /// Starts as Idle, and Update does nothing in Idle or Finished. Only StartPath, AdvanceWaypoint
    /// and RecalculateNearestWaypoint put the guide back into motion by setting Rotating.
    /// </summary>
    private GuideState currentState;
    /// <summary>
    /// StartPath replaces this with its own copy of the caller's list. Later changes to the
    /// caller's list therefore do not affect a running path.
    /// </summary>
    private List<Transform> currentWaypoints = new List<Transform>();
    /// <summary>
    /// Horizontal distance in metres that CalculateRepositioning enforces between guide and
    /// standing player before the tutorial starts.
    /// </summary>
    private float minTutorialDistance = 2f;

    // --- PERSISTENZ ---
    public bool IsWaitingForInteraction => isWaitingForPlayerInteraction;

    [Header("Movement Settings")]
    public float stopDistance = 0.5f; 
    /// <summary>
    /// Used as a Slerp fraction times deltaTime, so turning eases out instead of running at a fixed
    /// rate. At 60 fps, 8 × 0.0167 ≈ 0.13 of the remaining angle is covered each frame.
    /// </summary>
    [SerializeField] private float rotationSpeed = 8f; 
    /// <summary>
    /// The Rotating branch also accepts any angle up to 5°. Values below 5 therefore change
    /// nothing, and the default of 2 behaves like 5.
    /// </summary>
    [SerializeField] private float startMoveAngle = 2f; 
    
    private CreatureMover mover;
    /// <summary>
    /// Key handed to TutorialManager, to the chair lock and to PersistWaitingState; StartPath and
    /// RestoreWaitingState overwrite it.
    /// </summary>
    private string pendingTutorialKey = ""; 
    /// <summary>
    /// Position in currentWaypoints. A value equal to Count means the path is complete.
    /// </summary>
    private int currentWaypointIndex = 0;
    /// <summary>
    /// Seconds spent on the current waypoint while walking. AdvanceWaypoint and
    /// RecalculateNearestWaypoint reset it, and HandleWalking compares it with stuckTimeout.
    /// </summary>
    private float currentStepTimer = 0f;

    [Header("Stuck Prevention")]
    [SerializeField] private float stuckTimeout = 5f; 

    [Header("Focus Settings")]
    [SerializeField]
    private Transform playerCameraTransform;
    /// <summary>
    /// ApplySmoothStepLerp divides elapsed time by this value. With 0 or less its loop never runs
    /// and the end values are set directly.
    /// </summary>
    [SerializeField] private float rotationDuration = 1f; // In Sekunden (je kürzer, desto schneller)
    [Tooltip("Nur Rückfallwert: Liegt ein PlayerInteraction in der Szene, gilt stattdessen dessen 'Canvas Activation Distance'. So kann die E-Taste nicht auf einer anderen Distanz greifen als der ePress-Hinweis eingeblendet wird.")]
    [SerializeField] private float interactionDistance = 2.5f;
    /// <summary>
    /// Found by the "Player" tag. While it is null, RotateBothToEachOther skips all turning and
    /// starts the tutorial directly.
    /// </summary>
    private Transform playerTransform;

    [Header("Interaktions-Erweiterung")]
    [SerializeField] private GameObject exclamationMarkPrefab;
    /// <summary>
    /// World-space offset from the guide's pivot. HandleInteractionWaiting reapplies it each
    /// waiting frame, because the mark is not parented to the guide.
    /// </summary>
    [SerializeField] private Vector3 exclamationOffset = new Vector3(0, 2f, 0); 
    [SerializeField] private Vector3 exclamationScale = new Vector3(0.1f, 0.1f, 0.1f);
    /// <summary>
    /// Scales Time.time inside PingPong, so one fade out and back in takes 2 / blinkSpeed seconds,
    /// which is 0.5 s at 4.
    /// </summary>
    [SerializeField] private float blinkSpeed = 4f; 

    /// <summary>
    /// Created unparented in Start. It is moved manually while waiting and destroyed in OnDestroy
    /// together with the guide.
    /// </summary>
    private GameObject activeExclamationMark;
    private bool isWaitingForPlayerInteraction = false;
    private Renderer exclamationRenderer;
    /// <summary>
    /// Lets HandleInteractionWaiting change the mark's alpha per renderer without creating a new
    /// material instance.
    /// </summary>
    private MaterialPropertyBlock propertyBlock;

    /// <summary>
    /// stopDistance + modelRadius, computed once in Start. Both the Rotating skip and the Walking
    /// arrival test use it.
    /// </summary>
    private float dynamicStopDistance;
    /// <summary>
    /// Also widens the endpoint check in StartPath, so larger guides count as arrived from farther
    /// away.
    /// </summary>
    private float modelRadius; // Radius des Lauf-Colliders in Weltmaß
    private float interactionRadius; // Radius, ab dem der ePress-Hinweis greift - folgt der Anvisier-Hitbox, falls eine angelegt wurde
    /// <summary>
    /// Set only when CreateInteractionCollider builds the trigger. When it is set, hint distance is
    /// measured to its surface instead of to the capsule centre.
    /// </summary>
    private Collider interactionCollider;

    [Header("Orbiting Failsafe (Rotation Tracker)")]
    [SerializeField] private float maxAllowedOrbitRotation = 270f; // Kumulierte Drehung im Nahbereich (entspricht 1.5 Kreisen)
    /// <summary>
    /// Added to dynamicStopDistance to define the zone in which HandleWalking sums up orbit
    /// rotation.
    /// </summary>
    [SerializeField] private float orbitCheckDistance = 2.0f; // Distanz ab der wir anfangen Drehungen aufzusummieren
    /// <summary>
    /// Sum of the absolute frame-to-frame changes in the target's bearing relative to the guide's
    /// facing. Walking compares it with maxAllowedOrbitRotation, while Rotating uses a fixed 180°.
    /// ResetOrbitFailsafe clears it.
    /// </summary>
    private float accumulatedOrbitAngle = 0f;
    /// <summary>
    /// Bearing from the previous tracked frame, in degrees from -180 to 180. It is meaningful only
    /// while hasLastFrameRelativeAngle is true.
    /// </summary>
    private float lastFrameRelativeAngle = 0f;
    private bool hasLastFrameRelativeAngle = false; // erst ab dem zweiten Frame nach dem Zurücksetzen gibt es ein Delta

    [Header("Endpoint Failsafe")]
    [SerializeField] private float endpointArrivedDistance = 2.0f; // Sofortiger Stopp bei Start am letzten Wegpunkt
    [Header("Kollisionsgröße")]
    [Tooltip("Nur > 0: überschreibt zur Laufzeit den Radius des CharacterControllers (rein physisch, das sichtbare Modell bleibt unverändert). Damit passt der Guide auch durch Türöffnungen, die schmaler sind als sein regulärer Collider-Radius, ohne dass die Tür selbst vergrößert werden muss. <= 0 (Default) heißt NICHT 'unverändert': Dann greift automatisch der am Tiger erprobte Lauf-Radius von 14cm Weltmaß, sofern der den Collider verkleinert.")]
    [SerializeField] private float walkColliderRadius = -1f;

    // Fester Ziel-Laufradius der Kollisions-Kapsel in Weltmaß
    private const float TigerWalkColliderWorldRadius = 0.14f;
    [Tooltip("Nur wirksam, wenn der Lauf-Collider tatsächlich verkleinert wird: zusätzlicher Höhenversatz (Meter) für das Center des CharacterControllers. Ein kleinerer Radius kann die Ruheposition des Colliders auf dem Boden leicht nach unten verschieben (die Beine \"versinken\" dann sichtbar im Boden) - positive Werte heben das Center wieder an, um das auszugleichen. Am Guide im Play-Modus einfach so lange hochtasten, bis die Füße wieder exakt auf dem Boden stehen. 0 (Default) heißt: Das Center wird automatisch so gesetzt, dass der Kapselboden dort bleibt, wo er vor dem Verkleinern war - ein Wert ungleich 0 sticht diese Rechnung.")]
    [SerializeField] private float walkColliderCenterYOffset = 0f;
    [Tooltip("Nur wirksam, wenn walkColliderRadius den Collider tatsächlich verkleinert: legt zur Laufzeit eine zusätzliche, reine Trigger-Hitbox in der ursprünglichen Collider-Größe an. Ohne sie muss der Spieler den geschrumpften Lauf-Collider (beim Tiger nur noch ~14cm statt ~79cm Radius) exakt mit dem Fadenkreuz treffen, damit der ePress-Hinweis erscheint. Trigger heißt: blockiert nichts, der Guide passt weiterhin durch schmale Türen.")]
    [SerializeField] private bool buildInteractionCollider = true;
    [Tooltip("Vergrößert die Anvisier-Hitbox gegenüber der ursprünglichen Collider-Größe. 1 = exakt so groß wie vor dem Verkleinern, größere Werte machen das Ansprechen großzügiger.")]
    [SerializeField] private float interactionColliderRadiusMultiplier = 1f;

    /// <summary>
    /// Holds the same controller that Start resized. GetHintDistanceToPlayer uses its center as the
    /// guide's point for distance checks.
    /// </summary>
    private CharacterController characterController; // fuer das Center-Offset des kleineren Lauf-Colliders
    /// <summary>
    /// Looked up by EnsurePlayerInteraction. Its CanvasActivationDistance sets how close the player
    /// must be for the E key to work.
    /// </summary>
    private PlayerInteraction playerInteraction;
    /// <summary>
    /// Camera on the PlayerInteraction object. Its near-clip point is the origin for hint distance
    /// measurements.
    /// </summary>
    private Camera hintCamera;

    void Awake()
    {
        // May stay null. Every SetInput call checks for that, and StartPath retries the lookup.
        mover = GetComponent<CreatureMover>();
        propertyBlock = new MaterialPropertyBlock();
    }

    void Start()
    {
        // 1. References sichern
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        // Without a tagged player, playerTransform stays null; StartPath looks again later.
        if (player != null)
        {
            playerTransform = player.transform;
        }

        if (playerCameraTransform == null && Camera.main != null)
        {
            playerCameraTransform = Camera.main.transform;
        }

        // Called here and again before waiting, so HintDistance can switch to the scene's
        // PlayerInteraction value once one exists.
        EnsurePlayerInteraction();

        // 2. Größen-Check: Collider-Radius * Scaling.
        modelRadius = 0f;
        string sizeSource = "Collider unverändert"; // nur für die SizeCheck-Debug-Meldung unten - welcher Weg hier griff (Inspector-Wert / Tiger-Vorgabe / Collider unverändert)
        // RequireComponent normally guarantees this controller. The else branch below covers
        // objects without one.
        CharacterController cc = GetComponent<CharacterController>();
        characterController = cc;
        if (cc != null)
        {
            // The original size is captured before any change, because CreateInteractionCollider
            // rebuilds the hitbox at this original size.
            float originalRadius = cc.radius;
            float originalHeight = cc.height;
            Vector3 originalCenter = cc.center;

            // walkColliderRadius > 0: expliziter Inspector-Wert gewinnt immer. walkColliderRadius <= 0 (Default): der am Tiger erprobte Lauf-Radius greift automatisch, sofern er den Collider verkleinert.
            bool manualRadius = walkColliderRadius > 0f;
            // Taking the absolute value handles mirrored scale, and the lower bound avoids
            // dividing by zero for a scale of 0.
            float scaleX = Mathf.Max(0.0001f, Mathf.Abs(transform.localScale.x));
            // The fixed world radius is converted to local units. For example, at scale 0.5 the
            // local radius becomes 0.14 / 0.5 = 0.28.
            float targetRadius = manualRadius ? walkColliderRadius : TigerWalkColliderWorldRadius / scaleX;

            // A manual radius is always applied, even if it grows the collider. The automatic
            // radius is applied only when it is smaller than the current one.
            if (manualRadius || targetRadius < cc.radius)
            {
                // Kapselboden bleibt beim Verkleinern an derselben Höhe wie vor dem Eingriff.
                float bottom = originalCenter.y - Mathf.Max(originalHeight, originalRadius * 2f) * 0.5f;
                // Height is kept at least one diameter, matching the bottom calculation above,
                // which treats the capsule as never shorter than its diameter.
                float newHeight = Mathf.Max(originalHeight, targetRadius * 2f);
                cc.radius = targetRadius;
                // Re-centres so the bottom stays put. For example, with center.y 1, height 1 and
                // radius 0.79, the bottom is 1 − 0.79 = 0.21. With the new radius, the height
                // stays 1 and center.y becomes 0.21 + 0.5 = 0.71.
                cc.center = new Vector3(originalCenter.x, bottom + newHeight * 0.5f, originalCenter.z);
                // A nonzero offset discards the computed center and uses the original center
                // shifted by this offset instead.
                if (walkColliderCenterYOffset != 0f)
                {
                    cc.center = originalCenter + new Vector3(0f, walkColliderCenterYOffset, 0f); // Kosmetik-Feineinstellung
                }
                sizeSource = manualRadius ? "Inspector-Wert" : "Tiger-Vorgabe";
            }

            // Converts the final local radius back to metres with localScale.x. Stop distances and
            // the endpoint check build on this value.
            modelRadius = cc.radius * transform.localScale.x;
            // By default the hint zone equals the walking collider; CreateInteractionCollider
            // widens it when a trigger is built.
            interactionRadius = modelRadius;
            // The trigger is added only when the controller actually shrank, so an unchanged or
            // enlarged collider gets no extra hitbox.
            if (buildInteractionCollider && cc.radius < originalRadius)
            {
                CreateInteractionCollider(originalRadius, originalHeight, originalCenter);
            }
        }
        else
        {
            // Without a CharacterController, the radius is the larger horizontal half-extent of
            // any collider's world bounds; with no collider, it stays 0.
            Collider col = GetComponent<Collider>();
            if (col != null) modelRadius = Mathf.Max(col.bounds.extents.x, col.bounds.extents.z);
            interactionRadius = modelRadius;
        }

        // For example, stopDistance 0.5 with modelRadius 0.14 gives 0.64 m.
        dynamicStopDistance = stopDistance + modelRadius;
        Debug.Log($"<color=cyan>📐 [AnimalGuide SizeCheck]</color> {gameObject.name} läuft mit einem Radius von {modelRadius:F2}m ({sizeSource}). Neue Ziel-Stoppdistanz: {dynamicStopDistance:F2}m");

        // 3. Ausrufezeichen-Setup
        if (exclamationMarkPrefab != null)
        {
            // Not parented to the guide, so its local scale equals the inspector value and its
            // position must be updated by hand.
            activeExclamationMark = Instantiate(exclamationMarkPrefab);
            activeExclamationMark.transform.localScale = exclamationScale;
            activeExclamationMark.transform.position = transform.position + exclamationOffset;
            
            // The first Renderer found in the mark or its children; it is the only one that
            // blinks.
            exclamationRenderer = activeExclamationMark.GetComponentInChildren<Renderer>();
            // Stays hidden until EvaluateArrival or RestoreWaitingState activates it.
            activeExclamationMark.SetActive(false);
        }
    }

    // Additive, reine Trigger-Hitbox in der ursprünglichen Collider-Größe: wird vom Anvisier-Raycast gefunden, blockiert aber nichts, damit der Guide weiterhin durch schmale Türöffnungen passt.
    private void CreateInteractionCollider(float radiusLocal, float heightLocal, Vector3 centerLocal)
    {
        if (!Physics.queriesHitTriggers)
        {
            // Ohne 'Queries Hit Triggers' findet kein Raycast den Trigger - dann lieber laut warnen.
            Debug.LogWarning($"<color=orange>[AnimalGuide]</color> {gameObject.name}: 'Queries Hit Triggers' ist in den Physics-Settings deaktiviert - die Anvisier-Hitbox bleibt für den Raycast unsichtbar und der ePress-Hinweis erscheint weiterhin nur bei exaktem Treffer des Lauf-Colliders.");
            // Returning here leaves interactionCollider null, so GetHintDistanceToPlayer keeps
            // measuring from the capsule centre.
            return;
        }
        GameObject hitboxObj = new GameObject("GuideInteractionHitbox");
        hitboxObj.transform.SetParent(transform, false); // lokale Werte unten beziehen sich auf diesen Zustand
        hitboxObj.layer = gameObject.layer;              // Layer/Tag übernehmen, damit der Anvisier-Raycast den Trigger wie den Lauf-Collider behandelt
        hitboxObj.tag = gameObject.tag;
        // A separate child object carries the trigger, so the guide's own CharacterController is
        // not touched.
        CapsuleCollider trigger = hitboxObj.AddComponent<CapsuleCollider>();
        trigger.isTrigger = true;
        // Direction 1 is Y, matching the CharacterController's upright capsule.
        trigger.direction = 1; // Y-Achse
        // The multiplier is floored at 0.01, so zero or negative inspector values still produce a
        // tiny trigger rather than an invalid one.
        trigger.radius = radiusLocal * Mathf.Max(0.01f, interactionColliderRadiusMultiplier);
        // Height is raised to at least one diameter, so a wide multiplier cannot leave the capsule
        // shorter than it is wide.
        trigger.height = Mathf.Max(heightLocal, trigger.radius * 2f);
        // The child has identity local pose, so the guide's original local center places the
        // trigger exactly where the old capsule was.
        trigger.center = centerLocal;
        interactionCollider = trigger;
        // Overrides the walking radius used for hints. For example, original radius 0.79 ×
        // multiplier 1 × scale 1 gives 0.79 m.
        interactionRadius = trigger.radius * transform.localScale.x;
        Debug.Log($"<color=green>🎯 [AnimalGuide]</color> {gameObject.name}: Anvisier-Hitbox angelegt (Radius {interactionRadius:F2}m statt {modelRadius:F2}m des Lauf-Colliders).");
    }

    void EnsurePlayerInteraction()
    {
        // The scene search runs only while the reference is null, so repeated calls from Start,
        // waiting and restore are cheap.
        if (playerInteraction == null)
            playerInteraction = Object.FindFirstObjectByType<PlayerInteraction>();
        if (hintCamera == null && playerInteraction != null)
            hintCamera = playerInteraction.GetComponent<Camera>();
    }

    // Die E-Taste greift auf derselben Distanz, auf der PlayerInteraction den ePress-Hinweis einblendet ('Canvas Activation Distance'); ohne PlayerInteraction gilt interactionDistance.
    private float HintDistance => playerInteraction != null ? playerInteraction.CanvasActivationDistance : interactionDistance;

    // Abstand vom Hinweis-Strahlursprung zur Oberfläche der Anvisier-Hitbox; ohne Hitbox zur Kapselmitte abzüglich interactionRadius.
    private float GetHintDistanceToPlayer()
    {
        Vector3 rayOrigin = GetHintRayOrigin();
        // ClosestPoint returns the origin itself when it lies inside the trigger, which gives a
        // distance of 0.
        if (interactionCollider != null)
            return Vector3.Distance(rayOrigin, interactionCollider.ClosestPoint(rayOrigin));
        Vector3 myPos = characterController != null ? transform.TransformPoint(characterController.center) : transform.position;
        // Floored at 0 for origins inside the radius. For example, an origin 3 m from the centre
        // with radius 0.79 gives 2.21 m.
        return Mathf.Max(0f, Vector3.Distance(rayOrigin, myPos) - interactionRadius);
    }

    // Kamera-Vorderkante (Near-Clip-Ebene) als Ursprung, sonst der nächstbeste verfügbare Transform.
    private Vector3 GetHintRayOrigin()
    {
        // Measuring from the near-clip plane rather than the camera pivot keeps this distance in
        // line with what the view shows.
        if (hintCamera != null) return hintCamera.transform.position + hintCamera.transform.forward * hintCamera.nearClipPlane;
        if (playerInteraction != null) return playerInteraction.transform.position;
        if (playerCameraTransform != null) return playerCameraTransform.position;
        return playerTransform != null ? playerTransform.position : transform.position;
    }

    /// <summary>
    /// Public entry point that starts a new path. It clears any waiting state first, so a new path
    /// replaces an unanswered exclamation mark. A null or empty list returns without changing
    /// anything.
    /// </summary>
    public void StartPath(List<Transform> waypoints, string tutorialKey)
    {
        if (waypoints == null || waypoints.Count == 0) return;

        // StartPath may run before these references exist, so the lookups are repeated here.
        if (mover == null) mover = GetComponent<CreatureMover>();
        if (playerTransform == null)
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null) playerTransform = player.transform;
        }

        if (activeExclamationMark != null) activeExclamationMark.SetActive(false);
        isWaitingForPlayerInteraction = false;

        // Copied so the caller can reuse or change its list without affecting the running path.
        currentWaypoints = new List<Transform>(waypoints);
        pendingTutorialKey = tutorialKey;
        currentWaypointIndex = 0;
        currentStepTimer = 0f;

        // --- ENDPOINT FAILSAFE (Sofortiger Stopp, wenn Startposition < 2m vom Ziel) ---
        Transform finalTarget = currentWaypoints[currentWaypoints.Count - 1];
        // A null last entry skips both the diagnostics and the early-arrival check, and the path
        // starts normally.
        if (finalTarget != null)
        {
            // Diagnose: Weltpositionen von Guide, Endpunkt und allen Wegpunkten ausgeben.
            Debug.Log($"<color=magenta>🔎 [AnimalGuide Diag]</color> Guide-Weltpos: {transform.position} | Endpunkt '{finalTarget.name}' Weltpos: {finalTarget.position} | Parent: {(finalTarget.parent != null ? finalTarget.parent.name : "<null>")}");
            for (int i = 0; i < currentWaypoints.Count; i++)
            {
                Transform wp = currentWaypoints[i];
                // Null waypoints are only reported here. When Update reaches one, it returns early
                // every frame.
                if (wp == null)
                {
                    Debug.LogWarning($"<color=magenta>🔎 [AnimalGuide Diag]</color> Wegpunkt[{i}] ist NULL!");
                    continue;
                }
                float wpDist = Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(wp.position.x, wp.position.z));
                Debug.Log($"<color=magenta>🔎 [AnimalGuide Diag]</color> Wegpunkt[{i}] '{wp.name}' Weltpos: {wp.position} | Parent: {(wp.parent != null ? wp.parent.name : "<null>")} | Distanz(x,z): {wpDist:F2}m");
            }

            // Only x and z count, so height differences between guide and marker are ignored.
            float distToEndpoint = Vector2.Distance(new Vector2(transform.position.x, transform.position.z), new Vector2(finalTarget.position.x, finalTarget.position.z));
            // For example, 2 m plus a 0.14 m radius gives 2.14 m. A guide starting 1.5 m from the
            // endpoint never walks and goes straight to arrival handling.
            if (distToEndpoint <= endpointArrivedDistance + modelRadius)
            {
                Debug.Log($"<color=cyan>🏁 [AnimalGuide] Endpoint-Failsafe:</color> Guide steht bereits {distToEndpoint:F2}m vom Endpunkt entfernt (Limit: {(endpointArrivedDistance + modelRadius):F2}m). Überspringe Rotation und gehe direkt in den Waiting-State.");
                // Setting the index to Count marks the path complete, in case Update runs before
                // the state change below takes effect.
                currentWaypointIndex = currentWaypoints.Count; // Schleifen-Ende auslösen
                ResetOrbitFailsafe();
                StopAndStartTutorial();
                return;
            }
        }

        // Walking always begins with a turn toward waypoint 0.
        currentState = GuideState.Rotating;
        ResetOrbitFailsafe();
        Debug.Log($"<color=green>🚀 [AnimalGuide]</color> Pfad wurde direkt und sicher gestartet! State ist: {currentState}");
    }

    void Update()
    {
        // Waiting takes priority over movement, and the state machine is not advanced while the
        // exclamation mark is shown.
        if (isWaitingForPlayerInteraction)
        {
            HandleInteractionWaiting();
            return;
        }

        if (currentState == GuideState.Finished || currentState == GuideState.Idle) return;

        // An index past the end finishes the path here instead of indexing out of range.
        if (currentWaypointIndex >= currentWaypoints.Count)
        {
            StopAndStartTutorial();
            return;
        }

        Transform currentTarget = currentWaypoints[currentWaypointIndex];
        if (currentTarget == null) return;

        Vector3 targetPos = currentTarget.position;
        // The target is lifted or lowered to the guide's height, so LookRotation yields a level
        // heading.
        targetPos.y = transform.position.y;
        Vector3 directionToTarget = targetPos - transform.position;
        
        // USE FULL 2D DISTANCE!
        float distance2D = Vector2.Distance(
            new Vector2(transform.position.x, transform.position.z),
            new Vector2(currentTarget.position.x, currentTarget.position.z)
        );

        if (currentState == GuideState.Rotating)
        {
            // Ziel liegt bereits in Stoppdistanz: Wegpunkt sofort überspringen, ohne zu laufen.
            if (distance2D <= dynamicStopDistance)
            {
                // Targets already inside the stop zone are skipped without turning, which avoids
                // spinning in place on top of a waypoint.
                Debug.Log($"<color=cyan>[AnimalGuide]</color> Ziel bereits in Stoppdistanz beim Rotieren — überspringe direkt.");
                ResetOrbitFailsafe();
                AdvanceWaypoint();
                return;
            }

            // A near-zero vector has no direction for LookRotation, so it is handled in the else
            // branch.
            if (directionToTarget.sqrMagnitude > 0.001f)
            {
                Quaternion targetRot = Quaternion.LookRotation(directionToTarget);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, rotationSpeed * Time.deltaTime);

                // Planare Winkelprüfung (Y-Achse ignorieren) für Gelände/Hügel
                Vector3 forwardPlanar = transform.forward;
                forwardPlanar.y = 0; 
                forwardPlanar.Normalize();
                
                Vector3 directionPlanar = directionToTarget;
                directionPlanar.y = 0; 
                directionPlanar.Normalize();

                // An unsigned angle from 0 to 180 between the flattened forward and target
                // directions decides when turning is done.
                float angleDifference = Vector3.Angle(forwardPlanar, directionPlanar);

                // --- Winkel-Tracker im Rotating-Zweig (Überwachung der Drehung um den Ziel-Punkt) ---
                Vector3 relativeDirRot = transform.InverseTransformDirection(directionToTarget);
                // Signed bearing: 0 is straight ahead, +90 is to the right and −90 to the left.
                float currentRelativeAngleRot = Mathf.Atan2(relativeDirRot.x, relativeDirRot.z) * Mathf.Rad2Deg;
                
                // This branch uses a fixed 2 m margin, not orbitCheckDistance.
                if (distance2D < (dynamicStopDistance + 2.0f)) // Kleiner Puffer nahe am Ziel
                {
                    // DeltaAngle wraps around, so a bearing going from 170° to −170° adds 20°, not
                    // 340°. The first frame after a reset adds 0.
                    float deltaAngleRot = hasLastFrameRelativeAngle ? Mathf.DeltaAngle(lastFrameRelativeAngle, currentRelativeAngleRot) : 0f;
                    accumulatedOrbitAngle += Mathf.Abs(deltaAngleRot);

                    // Falls die Rotation im Nahbereich hier > 180 Grad (halber Kreis) ist, Wegpunkt als erreicht werten.
                    if (accumulatedOrbitAngle > 180f)
                    {
                        // More than half a circle of bearing change while still turning counts as
                        // circling, so the waypoint is treated as reached.
                        Debug.Log($"<color=red>🚨 [AnimalGuide] Orbiting im ROTATE-Zweig erkannt!</color> Erzwinge Wegpunkt-Erreicht.");
                        ResetOrbitFailsafe();
                        AdvanceWaypoint();
                        return;
                    }
                }
                lastFrameRelativeAngle = currentRelativeAngleRot;
                hasLastFrameRelativeAngle = true;

                // Sobald ein Schwellwert erreicht ist, loslaufen
                if (angleDifference <= startMoveAngle || angleDifference <= 5.0f)
                {
                    // The effective threshold is the larger of startMoveAngle and 5°.
                    Debug.Log($"<color=green>👣 [AnimalGuide]</color> Rotation abgeschlossen. Wechsle zu Walking!");
                    ResetOrbitFailsafe();
                    currentState = GuideState.Walking;
                }
            }
            else
            {
                // Ziel liegt exakt unter oder über dem Guide (Distanz ~0): Die Richtung ist nicht definiert,
                // aber der Guide steht faktisch schon am Ziel - direkt in den Geh-Modus wechseln, statt hier festzuhängen.
                ResetOrbitFailsafe();
                // Distance near zero here implies the target's horizontal position matches the
                // guide's; Walking's stop check then advances it.
                currentState = GuideState.Walking;
            }
        }
        else if (currentState == GuideState.Walking)
        {
            // All walking logic, including arrival, orbit, miss and stuck checks, lives in
            // HandleWalking.
            HandleWalking();
        }
    }

    // Stellt den Wartezustand wieder her (Ausrufezeichen aktiv, wartet auf die E-Taste), ohne einen Pfad zu laufen.
    public void RestoreWaitingState(string tutorialKey)
    {
        // Restores the saved waiting state without moving the guide and without writing it back
        // through PersistWaitingState.
        EnsurePlayerInteraction();
        pendingTutorialKey = tutorialKey;
        isWaitingForPlayerInteraction = true;
        if (activeExclamationMark != null)
        {
            activeExclamationMark.SetActive(true);
        }
    }

    /// <summary>
    /// Fire-and-forget write of the waiting flag and key into ToolSessionData.Instance. It creates
    /// the Guide entry if missing, then uploads the whole instance through ApiService when that
    /// service exists. A null key is stored as an empty string.
    /// </summary>
    private async void PersistWaitingState(bool isWaiting, string tutorialKey)
    {
        var instanceData = ToolSessionData.Instance;
        if (instanceData == null) return;

        if (instanceData.Guide == null)
        {
            instanceData.Guide = new Guide();
        }
        instanceData.Guide.IsWaitingForInteraction = isWaiting;
        instanceData.Guide.PendingTutorialKey = tutorialKey ?? "";

        if (ApiService.Instance != null)
        {
            await ApiService.Instance.UpdateToolInstanceAsync(instanceData);
        }
    }
    private void HandleInteractionWaiting()
    {
        if (activeExclamationMark != null)
        {
            // The mark is repositioned every waiting frame, because it is not a child of the
            // guide.
            activeExclamationMark.transform.position = transform.position + exclamationOffset;

            if (playerTransform != null)
            {
                // The direction is flattened so the mark turns only about Y along the line from
                // the player to the mark.
                Vector3 lookDir = activeExclamationMark.transform.position - playerTransform.position;
                lookDir.y = 0;
                if (lookDir.sqrMagnitude > 0.001f)
                {
                    activeExclamationMark.transform.rotation = Quaternion.LookRotation(lookDir);
                }
            }
        }

        if (exclamationRenderer != null)
        {
            // The existing block is read first, so other per-renderer overrides survive the colour
            // change.
            exclamationRenderer.GetPropertyBlock(propertyBlock);
            Color currentColor = exclamationRenderer.sharedMaterial.color;
            // Only alpha changes. For example, Time.time × 4 = 5.3 gives PingPong 0.7, because 5.3
            // mod 2 is 1.3, which maps to 2 − 1.3.
            currentColor.a = Mathf.PingPong(Time.time * blinkSpeed, 1f);
            propertyBlock.SetColor("_Color", currentColor);
            exclamationRenderer.SetPropertyBlock(propertyBlock);
        }

        // Check player interaction
        if (Input.GetKeyDown(KeyCode.E) && GetHintDistanceToPlayer() <= HintDistance)
        {
            // The flag is cleared first, so Update stops calling this method. The state is
            // Finished, so Update then does nothing while the coroutine runs.
            isWaitingForPlayerInteraction = false;
            if (activeExclamationMark != null) activeExclamationMark.SetActive(false);
            // Stores that the guide is no longer waiting; the key is saved as empty.
            PersistWaitingState(false, null);
            StartCoroutine(RotateBothToEachOther());
        }
    }

    private void HandleWalking()
    {
        // Check walking status
        Transform currentTarget = currentWaypoints[currentWaypointIndex];
        
        // Time accumulates only while walking, so turning does not count toward the stuck timeout.
        currentStepTimer += Time.deltaTime;
        
        if (currentStepTimer >= stuckTimeout)
        {
            Debug.Log($"<color=orange>[AnimalGuide]</color> Timeout! Suche nächsten Wegpunkt...");
            // Switches to Rotating without an orbit reset; the next Walking entry from Rotating
            // performs that reset.
            RecalculateNearestWaypoint();
            return;
        }

        Vector3 directionToTarget = currentTarget.position - transform.position;
        directionToTarget.y = 0;

        // USE 2D DISTANCE
        float distance2D = Vector2.Distance(
            new Vector2(transform.position.x, transform.position.z),
            new Vector2(currentTarget.position.x, currentTarget.position.z)
        );

        // WICHTIG: Stoppzone zwingend vor der Orbit-Prüfung und Rotation prüfen, da der Guide zum Stehen gezwungen/gedreht wird!
        if (distance2D <= dynamicStopDistance)
        {
            // The stop zone is checked before the orbit and miss tests, so reaching the target
            // normally always wins.
            Debug.Log($"<color=green>🎯 [AnimalGuide]</color> Wegpunkt erfolgreich erreicht! Distanz: {distance2D:F2}m (Ziel: {dynamicStopDistance:F2}m)");
            ResetOrbitFailsafe();
            AdvanceWaypoint();
            return;
        }

        if (directionToTarget.sqrMagnitude > 0.001f)
        {
            // --- Winkel-Tracker (Robustes Mathematisches Vorzeichen-Tracking) ---
            // Wir brechen den Winkel auf, in welche Richtung das Ziel dreht.
            // Wechselt das Vorzeichen (links -> rechts), drehen wir am Ziel vorbei (Orbiting).
            Vector3 relativeDir = transform.InverseTransformDirection(directionToTarget);
            // Same signed bearing as in the Rotating branch: 0 is ahead and positive is to the
            // right.
            float currentRelativeAngle = Mathf.Atan2(relativeDir.x, relativeDir.z) * Mathf.Rad2Deg;

            Debug.Log($"[Guide-Walking-Tick] Distanz zum Ziel: {distance2D:F2}m | Relativer Winkel zum Ziel: {currentRelativeAngle:F1}°");

            // Nur im Nahbereich (z.B. unter 2m) auf Kreisbewegung prüfen
            if (distance2D < (dynamicStopDistance + orbitCheckDistance))
            {
                // Wie stark hat sich die relative Ausrichtung im letzten Frame geändert?
                float deltaAngle = hasLastFrameRelativeAngle ? Mathf.DeltaAngle(lastFrameRelativeAngle, currentRelativeAngle) : 0f;
                // Each frame adds its absolute bearing change. With the default 270° limit, for
                // example, about 1.5 circles of net bearing change near the target trigger the
                // failsafe.
                accumulatedOrbitAngle += Mathf.Abs(deltaAngle);

                Debug.Log($"<color=yellow>⚠️ [Failsafe-Check]</color> Im Nahbereich! Frame-Winkeländerung (Delta): {deltaAngle:F1}° | Aufsummierte Drehung: {accumulatedOrbitAngle:F1}° / {maxAllowedOrbitRotation}°");

                // Wenn sich der Guide um das Ziel dreht (Kreisbewegung)
                if (accumulatedOrbitAngle >= maxAllowedOrbitRotation)
                {
                    Debug.Log($"<color=red>🚨 [AnimalGuide] Orbiting via Vektor-Tracking erkannt!</color> Kumulierte Drehung: {accumulatedOrbitAngle:F1}°. Erzwinge Wegpunkt-Erreicht.");
                    ResetOrbitFailsafe();
                    AdvanceWaypoint();
                    return;
                }
            }
            else
            {
                // Falls der Spieler den Guide wegschubst oder er sich etwas entfernt, Tracker zurücksetzen
                accumulatedOrbitAngle = 0f;
            }

            // Letzten Winkel für den nächsten Frame sichern
            lastFrameRelativeAngle = currentRelativeAngle;
            // Recorded even outside the near zone, so the first delta after entering the zone is a
            // real frame-to-frame change.
            hasLastFrameRelativeAngle = true;

            Vector3 forwardPlanar = transform.forward;
            forwardPlanar.y = 0; 
            forwardPlanar.Normalize();
            // directionToTarget was already flattened, so this angle is purely horizontal.
            float relativeAngle = Vector3.Angle(forwardPlanar, directionToTarget.normalized);
            
            // Tangenten-Check bei verfehlten Wegpunkten (Ziel fast erreicht, aber Winkel zu groß)
            if (distance2D < (dynamicStopDistance + 1.0f) && relativeAngle > 75f)
            {
                // For example, within the stop distance plus 1 m with the target more than 75°
                // off, the guide has passed beside it, so it counts as reached.
                Debug.Log($"<color=cyan>↩️ [AnimalGuide]</color> Wegpunkt verfehlt. Distanz: {distance2D:F2}m, Winkel zum Ziel: {relativeAngle:F1}°. Akzeptiere ihn als erreicht.");
                ResetOrbitFailsafe();
                AdvanceWaypoint();
                return;
            }
            
            // Kleinerer Rotations-Trigger für mehr Roboterhaftigkeit (25° statt 45°) 
            if (distance2D > (dynamicStopDistance + 1.5f) && relativeAngle > 25f)
            {
                // Between 1.0 and 1.5 m beyond the stop distance, a large angle triggers neither
                // rule, and the guide keeps walking.
                Debug.Log($"[AnimalGuide] Wechsle zurück zu Rotating. Winkel zum Ziel: {relativeAngle:F1}° ist zu groß.");
                ResetOrbitFailsafe();
                currentState = GuideState.Rotating;
                return;
            }
        }

        if (mover != null)
        {
            // Sends forward input with the waypoint position every walking frame; the mover steers
            // the actual motion.
            mover.SetInput(Vector2.up, currentTarget.position, false, false);
        }
    }

    /// <summary>
    /// Clears all orbit tracking. Every state change and waypoint advance calls it, so accumulated
    /// angles never carry over to the next target.
    /// </summary>
    private void ResetOrbitFailsafe() // Failsafe pro Wegpunkt zurücksetzen
    {
        accumulatedOrbitAngle = 0f;
        lastFrameRelativeAngle = 0f;
        hasLastFrameRelativeAngle = false;
    }

    private void AdvanceWaypoint()
    {
        currentStepTimer = 0f;
        // Orbit data is not reset here; every caller calls ResetOrbitFailsafe before this.
        currentWaypointIndex++;

        if (currentWaypointIndex < currentWaypoints.Count)
        {
            currentState = GuideState.Rotating;
        }
        else
        {
            StopAndStartTutorial();
        }
    }
    private void StopAndStartTutorial()
    {
        // Finished is set before arrival handling, so Update ignores movement even if
        // EvaluateArrival starts a coroutine.
        currentState = GuideState.Finished;
        if (mover != null)
        {
            // Zero input with the guide's own position as target halts the mover.
            mover.SetInput(Vector2.zero, transform.position, false, false);
        }

        EvaluateArrival();

        // Ankunftsposition des Guides in der Session sichern.
        if (GuideManager.Instance != null)
        {
            // The returned task is discarded on purpose; the position is saved without blocking
            // the frame.
            _ = GuideManager.Instance.UpdateGuidePositionInSessionAsync();
        }
    }

    /// <summary>
    /// Stuck recovery that searches only from the current index onward, so the guide never returns
    /// to earlier waypoints. It compares full 3D distance, unlike the 2D checks elsewhere. For
    /// example, at index 2 with remaining distances 6, 3 and 8 m, index 3 wins and waypoint 2 is
    /// skipped.
    /// </summary>
    private void RecalculateNearestWaypoint()
    {
        if (currentWaypoints == null || currentWaypoints.Count == 0) return;

        // Wir finden den nächsten Wegpunkt, der noch NICHT besucht wurde
        int nearestIndex = currentWaypointIndex;
        // If every remaining entry is null, nearestIndex stays at the current index and the walk
        // retries the same target.
        float minDistance = float.MaxValue;

        for (int i = currentWaypointIndex; i < currentWaypoints.Count; i++)
        {
            if (currentWaypoints[i] != null)
            {
                float dist = Vector3.Distance(transform.position, currentWaypoints[i].position);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    nearestIndex = i;
                }
            }
        }

        currentWaypointIndex = nearestIndex;
        currentStepTimer = 0f;
        currentState = GuideState.Rotating;
    }

    /// <summary>
    /// Evaluates whether to start the tutorial immediately (with mutual rotation) or to wait for the player's interaction.
    /// </summary>
    private void EvaluateArrival()
    {
        // When the tutorial should start immediately, the guide skips waiting: no exclamation
        // mark, and nothing is persisted.
        if (TutorialManager.Instance != null && TutorialManager.Instance.ShouldStartImmediately(pendingTutorialKey))
        {
            StartCoroutine(RotateBothToEachOther());
            return;
        }

        EnsurePlayerInteraction();
        isWaitingForPlayerInteraction = true;

        if (activeExclamationMark != null)
        {
            activeExclamationMark.SetActive(true);
        }

        // Stores the waiting state, so RestoreWaitingState can bring it back later with the same
        // key.
        PersistWaitingState(true, pendingTutorialKey);
    }

    /// <summary>
    /// Runs the facing sequence in a fixed order: detect the chair, compute the player's target
    /// position, compute the rotations, animate, set the end values, then start the tutorial. The
    /// rotations are computed from the player's position before any repositioning.
    /// </summary>
    private IEnumerator RotateBothToEachOther()
    {
        if (playerTransform == null) 
        {
            // With no player, no chair can be locked, so the defaults skip the lock.
            TriggerTutorialStart();
            yield break;
        }
        
        // 1. Check Sitzstatus
        bool isSitting;
        ChairController chair = CheckPlayerSittingState(out isSitting);
        
        Debug.Log($"<color=cyan>[AnimalGuide]</color> Drehung zum Spieler | sitzend: <b>{isSitting}</b> | Sessel: {(chair != null ? chair.gameObject.name : "<keiner>")}");
        
        // 2. Berechne Zielposition (Reposition falls nötig)
        Vector3 targetPlayerPos = CalculateRepositioning(isSitting);
        
        // 3. Ziel-Rotationen berechnen
        Quaternion targetPlayerRot;
        // Must run before the animation, because the start values are captured from the current
        // transforms.
        CalculateTargetRotations(chair, isSitting, out Quaternion startGuideRot, out Quaternion targetGuideRot, 
                                  out float startY, out float targetY, out Quaternion startCamRot, out targetPlayerRot);
        
        // 4. SmoothStep-Lerp ausführen
        yield return StartCoroutine(ApplySmoothStepLerp(chair, isSitting, targetPlayerPos, 
                                                        startGuideRot, targetGuideRot, 
                                                        startY, targetY, startCamRot));
        
        // 5. Finale Werte sicherstellen
        FinalizePositionsAndRotations(isSitting, targetPlayerPos, targetPlayerRot);
        
        // 6. Tutorial starten
        TriggerTutorialStart(chair, isSitting);
    }

    // Sitzt der Spieler, wird der Sessel für das Tutorial gesperrt.
    private void TriggerTutorialStart(ChairController chair = null, bool isSitting = false)
    {
        // The chair is locked only when the player is seated and a chair was found.
        if (isSitting && chair != null)
        {
            chair.LockForTutorial(pendingTutorialKey);
        }
        if (TutorialManager.Instance != null)
        {
            // The tutorial canvas is anchored to the guide before the tutorial starts.
            TutorialManager.Instance.SetCanvasTarget(transform);
            TutorialManager.Instance.TryStartTutorial(pendingTutorialKey, 0f);
        }
    }
    /// <summary>
    /// Returns the first occupied chair in the scene and whether the player is seated.
    /// </summary>
    private ChairController CheckPlayerSittingState(out bool isSitting)
    {
        // Any occupied chair counts as the player sitting, since the check does not look at who
        // occupies it.
        ChairController[] chairs = FindObjectsOfType<ChairController>();
        foreach (var c in chairs)
        {
            if (c != null && c.isOccupied)
            {
                isSitting = true;
                return c;
            }
        }
        isSitting = false;
        return null;
    }
    
    /// <summary>
    /// Only a standing player is moved. For example, at 1.2 m horizontal distance, which is under
    /// 2, the player is placed 2 m from the guide along the same line, at the player's own height.
    /// </summary>
    private Vector3 CalculateRepositioning(bool isSitting)
    {
        Vector3 targetPlayerPos = playerTransform.position;
        
        if (isSitting)
        {
            return targetPlayerPos; // Keine Reposition im Sitzen
        }
        
        Vector3 directionToPlayer = playerTransform.position - transform.position;
        directionToPlayer.y = 0;
        // The direction is flattened before normalizing, so the new spacing is purely horizontal.
        directionToPlayer.Normalize();
        
        float currentDist = Vector3.Distance(new Vector3(transform.position.x, 0, transform.position.z), 
                                              new Vector3(playerTransform.position.x, 0, playerTransform.position.z));
        
        if (currentDist < minTutorialDistance)
        {
            targetPlayerPos = transform.position + directionToPlayer * minTutorialDistance;
            targetPlayerPos.y = playerTransform.position.y;
        }
        
        return targetPlayerPos;
    }
    
    private void CalculateTargetRotations(ChairController chair, bool isSitting,
                                          out Quaternion startGuideRot, out Quaternion targetGuideRot,
                                          out float startY, out float targetY,
                                          out Quaternion startCamRot, out Quaternion targetPlayerRot)
    {
        // Start-Rotationen
        startGuideRot = transform.rotation;
        // The guide's yaw toward the player is flattened; if the two coincide horizontally, the
        // current rotation is kept.
        Vector3 dirToPlayerHorizontal = playerTransform.position - transform.position;
        dirToPlayerHorizontal.y = 0;
        targetGuideRot = dirToPlayerHorizontal.sqrMagnitude > 0.001f 
                            ? Quaternion.LookRotation(dirToPlayerHorizontal) : startGuideRot;
        
        Vector3 dirToGuideHorizontal = transform.position - playerTransform.position;
        dirToGuideHorizontal.y = 0;
        // The mirror direction gives the player's facing toward the guide, with the same fallback.
        targetPlayerRot = dirToGuideHorizontal.sqrMagnitude > 0.001f 
                           ? Quaternion.LookRotation(dirToGuideHorizontal) : playerTransform.rotation;
        
        // Kamera-Start
        startCamRot = playerCameraTransform != null ? playerCameraTransform.localRotation : Quaternion.identity;
        
        // Y-Achsen-Werte
        float currentY;
        if (isSitting)
        {
            // For a seated player, the chair base turns instead, so the world facing is converted
            // into the base parent's space to get a local Y angle.
            currentY = chair.chairBase.localEulerAngles.y;
            Quaternion parentRot = chair.chairBase.parent != null ? chair.chairBase.parent.rotation : Quaternion.identity;
            Quaternion targetLocalRot = Quaternion.Inverse(parentRot) * targetPlayerRot;
            targetY = targetLocalRot.eulerAngles.y;
        }
        else
        {
            currentY = playerTransform.eulerAngles.y;
            targetY = targetPlayerRot.eulerAngles.y;
        }
        
        // Takes the shortest turn. For example, current 350° and target 10° give DeltaAngle 20, so
        // startY is −10 and the lerp runs from −10 to 10.
        startY = targetY - Mathf.DeltaAngle(currentY, targetY);
    }
    
    /// <summary>
    /// Animates guide yaw, player position and yaw (or chair yaw), and camera pitch together with
    /// one eased t over rotationDuration. It restores the player controller at the end.
    /// </summary>
    private IEnumerator ApplySmoothStepLerp(ChairController chair, bool isSitting,
                                            Vector3 targetPlayerPos,
                                            Quaternion startGuideRot, Quaternion targetGuideRot,
                                            float startY, float targetY, Quaternion startCamRot)
    {
        float elapsed = 0f;
        Vector3 startPlayerPos = playerTransform.position;
        CharacterController playerCC = playerTransform.GetComponent<CharacterController>();
        
        // A seated player is neither moved nor has the controller touched. A standing player's
        // controller is disabled so direct position writes take effect.
        if (!isSitting && playerCC != null) playerCC.enabled = false;
        
        while (elapsed < rotationDuration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases in and out; t reaches 1 once elapsed is at least rotationDuration.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / rotationDuration);
            
            // Guide-Rotation
            transform.rotation = Quaternion.Slerp(startGuideRot, targetGuideRot, t);
            
            // Spieler-Position (nur außerhalb des Sessels)
            if (!isSitting)
            {
                // Both ends were fixed beforehand, so the motion is a straight horizontal slide.
                playerTransform.position = Vector3.Lerp(startPlayerPos, targetPlayerPos, t);
            }
            
            // Spieler / Sessel Y-Drehung
            float currentY = Mathf.Lerp(startY, targetY, t);
            
            if (isSitting)
            {
                // Seated players rotate through the chair, which receives the interpolated Y each
                // frame.
                chair.SyncRotation(0f, currentY);
            }
            else
            {
                playerTransform.rotation = Quaternion.Euler(0f, currentY, 0f);
            }
            
            // Kamera-Pitch
            if (playerCameraTransform != null && !isSitting)
            {
                // The camera's local rotation is eased back to identity, which levels the view for
                // a standing player.
                playerCameraTransform.localRotation = Quaternion.Slerp(startCamRot, Quaternion.identity, t);
            }
            
            yield return null;
        }
        
        // Endzustand sicherstellen
        transform.rotation = targetGuideRot;
        
        // After the loop, the exact end angles are set, because the last frame's t may fall just
        // short of 1.
        if (isSitting)
        {
            chair.SyncRotation(0f, targetY);
        }
        else if (playerCC != null)
        {
            // Re-enabled only for a standing player, matching the disable above.
            playerCC.enabled = true;
        }
    }
    
    /// <summary>
    /// Writes the exact end position and rotation for a standing player, with the controller
    /// briefly disabled again. Seated players are left as the chair placed them.
    /// </summary>
    private void FinalizePositionsAndRotations(bool isSitting, Vector3 targetPlayerPos, Quaternion targetPlayerRot)
    {
        if (!isSitting)
        {
            // CC deaktivieren, finale Werte setzen, CC aktivieren
            CharacterController pcc = playerTransform.GetComponent<CharacterController>();
            if (pcc != null) pcc.enabled = false;
            
            playerTransform.position = targetPlayerPos;
            playerTransform.rotation = targetPlayerRot;
            
            if (pcc != null) pcc.enabled = true;
            
            if (playerCameraTransform != null)
            {
                playerCameraTransform.localRotation = Quaternion.identity;
            }
        }
    }

    void OnDestroy()
    {
        // The mark lives outside the guide's hierarchy, so it must be destroyed explicitly.
        if (activeExclamationMark != null) Destroy(activeExclamationMark);
    }
}
