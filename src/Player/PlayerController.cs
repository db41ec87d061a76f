using UnityEngine;

// Ego-Steuerung des Spielers: Laufen mit WASD über den CharacterController (mit Schwerkraft),
// Umsehen mit der Maus (Drehung links/rechts am Spieler-Körper, Neigung hoch/runter an der Kamera).
// Andere Skripte (Tagebuch, Zeichentool, Pinnwand, Automat, Demo-Ende, Sessel) schalten die Komponente
// über "enabled" ab, solange sie die Steuerung brauchen – deaktiviert bewegt sich nichts.
[RequireComponent(typeof(CharacterController))]
public class PlayerController : MonoBehaviour
{
    [Header("Referenzen")]
    [Tooltip("Kamera des Spielers (Kind-Objekt). Wird für das Hoch-/Runterschauen geneigt.")]
    public Camera playerCamera;

    [Header("Bewegung")]
    [Tooltip("Laufgeschwindigkeit in Metern pro Sekunde.")]
    [SerializeField] private float walkSpeed = 4f;
    [Tooltip("Schwerkraft in m/s² (negativ = nach unten).")]
    [SerializeField] private float gravity = -9.81f;
    [Tooltip("Leichter Druck nach unten, solange der Spieler am Boden steht (hält ihn auf dem Boden).")]
    [SerializeField] private float groundedDownForce = -2f;

    [Header("Maus")]
    [Tooltip("Maus-Empfindlichkeit; wird zusätzlich mit GameSettings.LookSpeed multipliziert.")]
    [SerializeField] private float mouseSensitivity = 2f;
    [Tooltip("Wie weit man maximal nach oben bzw. unten schauen kann (Grad).")]
    [SerializeField] private float verticalClamp = 80f;

    private CharacterController controller;
    private float verticalVelocity;

    private void Awake()
    {
        controller = GetComponent<CharacterController>();
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>();
    }

    private void OnEnable()
    {
        // Solange die Steuerung läuft, ist die Maus gefangen und unsichtbar (Ego-Modus).
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        verticalVelocity = 0f;
    }

    private void Update()
    {
        if (PauseMenuManager.IsPaused) return;

        HandleLook();
        HandleMovement();
    }

    private void HandleLook()
    {
        float s = mouseSensitivity * GameSettings.LookSpeed;
        float mouseX = Input.GetAxis("Mouse X") * s;
        float mouseY = Input.GetAxis("Mouse Y") * s;

        // Links/rechts: den ganzen Spieler drehen
        if (mouseX != 0f) transform.Rotate(0f, mouseX, 0f);

        // Hoch/runter: nur die Kamera neigen. Die aktuelle Neigung wird von der Kamera gelesen,
        // damit Ausrichtungen von außen (z.B. CanvasInteractor, Zeichentool) erhalten bleiben.
        if (playerCamera != null)
        {
            float pitch = playerCamera.transform.localEulerAngles.x;
            if (pitch > 180f) pitch -= 360f;
            pitch = Mathf.Clamp(pitch - mouseY, -verticalClamp, verticalClamp);
            playerCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }
    }

    private void HandleMovement()
    {
        // Ein abgeschalteter CharacterController (z.B. beim Teleport) darf nicht bewegt werden
        if (controller == null || !controller.enabled) return;

        float h = Input.GetAxis("Horizontal");
        float v = Input.GetAxis("Vertical");

        Vector3 move = transform.right * h + transform.forward * v;
        move.y = 0f;
        if (move.sqrMagnitude > 1f) move.Normalize(); // diagonal nicht schneller

        if (controller.isGrounded && verticalVelocity < 0f) verticalVelocity = groundedDownForce;
        verticalVelocity += gravity * Time.deltaTime;

        Vector3 motion = move * walkSpeed + Vector3.up * verticalVelocity;
        controller.Move(motion * Time.deltaTime);
    }
}
