/*
 * Paints freehand strokes onto a generated texture that is shown as this object's sprite. It keeps
 * three layers: a background colour, an optional template picked with the arrow keys, and the
 * player's strokes. The strokes are stored separately so that the template can change without
 * losing them. While brush mode is on, each mouse-held frame raycasts onto the collider, stamps
 * circles into the stroke layer and rebuilds the whole canvas; the GPU upload is deferred to
 * LateUpdate. Toggling brush mode moves the player camera to an anchor and back, and also swaps
 * the cursor and brush state.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using DrawingSystem;
using System.Collections;
using System.IO;

namespace DrawingSystem
{
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof(BoxCollider))]
    public class Drawing2DTool : MonoBehaviour
    {
        [Header("Template Settings")]
        [Tooltip("Füge hier deine transparenten PNG-Templates (z.B. Strichmännchen) hinzu.")]
        public Texture2D[] templates;

        [Header("Sprite Settings")]
        public int spriteWidth = 1024;
        public int spriteHeight = 1024;
        public Color backgroundColor = Color.white;

        [Header("Brush Settings")]
        public int brushRadius = 5; // Höherer Wert = dickerer Pinsel
        public Color brushColor = Color.black; // Auf Schwarz gesetzt

        public bool isBrushHand = false;
        public Brush activeBrush;

        [Header("Camera Anchor")]
        public Transform drawingCameraAnchor;
        public PlayerController player;

        private Vector3 originalCameraPos;
        private Quaternion originalCameraRot;
        /// <summary>
        /// -1 means no template (blank canvas); 0 and up index into templates.
        /// </summary>
        private int currentTemplateIndex = -1;

        private Texture2D drawingTexture;
        private SpriteRenderer spriteRenderer;
        /// <summary>
        /// Last stamped pixel while the button is held; null starts a new stroke, so separate
        /// clicks aren't joined by a line.
        /// </summary>
        private Vector2Int? lastPixelCoord = null;
        /// <summary>
        /// Time.time after which leaving brush mode is allowed again; set on entry.
        /// </summary>
        private float exitDelayTimer = 0f;
        private const float cooldownDuration = 1.0f;

        /// <summary>
        /// Set by RedrawCanvas so that several redraws in one frame cost only one Apply in
        /// LateUpdate.
        /// </summary>
        private bool textureNeedsUpdate = false;
        /// <summary>
        /// Stroke layer, row-major with index y * spriteWidth + x; Color.clear marks pixels the
        /// player hasn't painted.
        /// </summary>
        private Color[] userDrawnPixels;

        private Coroutine cameraMovementCoroutine;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            InitializeTexture();
        }

        private void Start()
        {
            if (player == null) player = FindFirstObjectByType<PlayerController>();
        }

        private void Update()
        {
            // Input is read only in brush mode, so E can only leave brush mode from here; entering
            // goes through ToggleDrawingMode called from outside.
            if (!isBrushHand) return;

            HandleTemplateSelection();

            if (Input.GetMouseButton(0)) HandleManualDrawing();
            else if (Input.GetMouseButtonUp(0)) lastPixelCoord = null;

            if (Input.GetKeyDown(KeyCode.E)) ToggleDrawingMode();
        }

        private void LateUpdate()
        {
            if (textureNeedsUpdate)
            {
                drawingTexture.Apply();
                textureNeedsUpdate = false;
            }
        }

        private void InitializeTexture()
        {
            // No mipmaps, so Apply only has to upload the base level.
            drawingTexture = new Texture2D(spriteWidth, spriteHeight, TextureFormat.RGBA32, false);
            drawingTexture.filterMode = FilterMode.Bilinear;
            drawingTexture.wrapMode = TextureWrapMode.Clamp;

            // Initialisiere die Zeichenebene mit durchsichtig
            userDrawnPixels = new Color[spriteWidth * spriteHeight];
            // Allocating a new array and clearing it means a reinitialised canvas drops all
            // earlier strokes.
            ClearUserPixels();

            // Zeichne das initiale Template
            RedrawCanvas();

            // PPU-Berechnung
            float pixelsPerUnit = 100f;
            // Without a RectTransform the sprite uses 100 pixels per unit, so a 1024-pixel canvas
            // spans 10.24 units; with a rect 2 units wide it becomes 512 and the sprite spans
            // exactly 2 units.
            RectTransform rect = GetComponent<RectTransform>();
            if (rect != null)
            {
                pixelsPerUnit = spriteWidth / rect.rect.width;
            }

            spriteRenderer.sprite = Sprite.Create(drawingTexture, new Rect(0, 0, spriteWidth, spriteHeight), new Vector2(0.5f, 0.5f), pixelsPerUnit);

            spriteRenderer.material.mainTexture = drawingTexture;
            spriteRenderer.color = Color.white;
        }

        private void ClearUserPixels()
        {
            for (int i = 0; i < userDrawnPixels.Length; i++)
            {
                userDrawnPixels[i] = Color.clear;
            }
        }

        private void HandleTemplateSelection()
        {
            // Nur wenn templates zugewiesen sind
            if (templates == null || templates.Length == 0) return;

            // Remembered so the costly full redraw runs only when a key actually changed the
            // index.
            int oldIndex = currentTemplateIndex;

            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                currentTemplateIndex++;
                // Stepping right past the last template wraps to -1, the blank canvas; with 3
                // templates the cycle is -1, 0, 1, 2, -1.
                if (currentTemplateIndex >= templates.Length)
                    currentTemplateIndex = -1; // Option: Leere Leinwand im Zyklus
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                currentTemplateIndex--;
                // Stepping left from -1 gives -2, which wraps to the last template.
                if (currentTemplateIndex < -1)
                    currentTemplateIndex = templates.Length - 1;
            }

            if (currentTemplateIndex != oldIndex)
            {
                RedrawCanvas();
            }
        }

        /// <summary>
        /// Setzt die Leinwand komplett neu zusammen (Hintergrund -> Template -> Zeichnung)
        /// </summary>
        private void RedrawCanvas()
        {
            // Rebuilt from scratch on every call, so cost scales with spriteWidth * spriteHeight;
            // 1024x1024 is about a million pixels per redraw.
            Color[] finalPixels = new Color[spriteWidth * spriteHeight];

            // 1. Hintergrund füllen
            for (int i = 0; i < finalPixels.Length; i++)
                finalPixels[i] = backgroundColor;

            // 2. Template Pixels einlesen und mittig platzieren
            if (currentTemplateIndex >= 0 && currentTemplateIndex < templates.Length)
            {
                Texture2D t = templates[currentTemplateIndex];
                int tWidth = t.width;
                int tHeight = t.height;
                Color[] tPixels = t.GetPixels();

                // Mittig platzieren
                int startX = (spriteWidth - tWidth) / 2;
                // Centres the template: a 512-pixel template on a 1024-pixel canvas starts at 256.
                // A template larger than the canvas gives a negative start, and the bounds check
                // below crops it.
                int startY = (spriteHeight - tHeight) / 2;

                for (int y = 0; y < tHeight; y++)
                {
                    for (int x = 0; x < tWidth; x++)
                    {
                        int mainX = x + startX;
                        int mainY = y + startY;

                        if (mainX >= 0 && mainX < spriteWidth && mainY >= 0 && mainY < spriteHeight)
                        {
                            // Both arrays are row-major from the bottom row up, the order
                            // Texture2D.GetPixels returns, so the indices line up.
                            int tIndex = y * tWidth + x;
                            int mIndex = mainY * spriteWidth + mainX;

                            // Alpha-Blending: Template über Hintergrund legen
                            Color tCol = tPixels[tIndex];
                            // Lerping by the template alpha keeps the background where the
                            // template is transparent (a = 0) and replaces it fully where a = 1.
                            finalPixels[mIndex] = Color.Lerp(finalPixels[mIndex], tCol, tCol.a);
                        }
                    }
                }
            }

            // 3. Benutzergezeichnete Pixel oben drauflegen (Ganz oben!)
            for (int i = 0; i < finalPixels.Length; i++)
            {
                // Unpainted pixels stay Color.clear with alpha 0, so they are skipped and the
                // template shows through.
                if (userDrawnPixels[i].a > 0f)
                {
                    // Überschreibt Hintergrund UND Template exakt dort, wo der Spieler malt
                    finalPixels[i] = Color.Lerp(finalPixels[i], userDrawnPixels[i], userDrawnPixels[i].a);
                }
            }

            // This only writes CPU-side data; the texture shows the change after LateUpdate calls
            // Apply.
            drawingTexture.SetPixels(finalPixels);
            textureNeedsUpdate = true;
        }

        private void HandleManualDrawing()
        {
            Camera cam = GetPlayerCamera();
            // Uses the player camera, or Camera.main when no player is set.
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            RaycastHit hit;

            // Only hits within 10 units count, and the hit must be this canvas's own collider;
            // another collider in front blocks the stroke.
            if (Physics.Raycast(ray, out hit, 10f))
            {
                if (hit.collider.gameObject != gameObject) return;

                Vector3 local = transform.InverseTransformPoint(hit.point);
                float width = spriteRenderer.sprite.bounds.size.x;
                float height = spriteRenderer.sprite.bounds.size.y;

                // Local coordinates run from -width/2 to +width/2 around the centred pivot. Adding
                // 0.5 after dividing maps them to 0..1: local.x = 0 gives pixel 512 on a 1024
                // canvas, and local.x = -width/2 gives 0.
                int pixelX = (int)((local.x / width + 0.5f) * spriteWidth);
                int pixelY = (int)((local.y / height + 0.5f) * spriteHeight);
                Vector2Int currentPixel = new Vector2Int(pixelX, pixelY);

                // The first frame of a stroke stamps one circle; later frames join to the previous
                // pixel so fast mouse moves leave no gaps. If the pixel is unchanged, nothing new
                // is stamped.
                if (lastPixelCoord == null)
                {
                    DrawCircle(currentPixel.x, currentPixel.y);
                }
                else if (lastPixelCoord != currentPixel)
                {
                    DrawSmoothLine(lastPixelCoord.Value, currentPixel);
                }

                lastPixelCoord = currentPixel;
                // The canvas is recomposed on every frame the canvas is hit, even if nothing new
                // was stamped.
                RedrawCanvas();
            }
        }

        /// <summary>
        /// Bresenham line walk that stamps a brush circle at every step, both endpoints included.
        /// From (0,0) to (3,1): dx = 3, dy = 1, err = 2, and it visits (0,0), (1,0), (2,1), (3,1).
        /// </summary>
        private void DrawSmoothLine(Vector2Int start, Vector2Int end)
        {
            int dx = Mathf.Abs(end.x - start.x);
            int dy = Mathf.Abs(end.y - start.y);
            int sx = start.x < end.x ? 1 : -1;
            int sy = start.y < end.y ? 1 : -1;
            int err = dx - dy;

            while (true)
            {
                DrawCircle(start.x, start.y);
                if (start.x == end.x && start.y == end.y) break;
                int e2 = 2 * err;
                if (e2 > -dy) { err -= dy; start.x += sx; }
                if (e2 < dx) { err += dx; start.y += sy; }
            }
        }

        /// <summary>
        /// Writes only into the stroke layer, so RedrawCanvas must run afterwards for the change to
        /// show. Radius 5 scans an 11x11 square and keeps offsets with dx²+dy² ≤ 25; radius 0
        /// paints one pixel, and a negative radius paints nothing.
        /// </summary>
        private void DrawCircle(int x, int y)
        {
            for (int dx = -brushRadius; dx <= brushRadius; dx++)
            {
                for (int dy = -brushRadius; dy <= brushRadius; dy++)
                {
                    if (dx * dx + dy * dy <= brushRadius * brushRadius)
                    {
                        int px = x + dx;
                        int py = y + dy;
                        if (px >= 0 && px < spriteWidth && py >= 0 && py < spriteHeight)
                        {
                            // Pixels outside the canvas are dropped, so a stroke near the edge is
                            // clipped instead of wrapping into the next row.
                            int index = py * spriteWidth + px;
                            // Hier bleibt Color ZWINGEND da userDrawnPixels ein Color[] ist!
                            userDrawnPixels[index] = brushColor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ClearSprite, this also resets the template and rebuilds the texture and sprite
        /// objects.
        /// </summary>
        public void ResetForNewPicture()
        {
            // Template-Index resetten, damit die neue Leinwand clean startet
            currentTemplateIndex = -1;

            // Alte Leinwand freigeben, InitializeTexture legt Textur und Sprite neu an
            if (spriteRenderer.sprite != null) Destroy(spriteRenderer.sprite);
            if (drawingTexture != null) Destroy(drawingTexture);
            InitializeTexture();
            lastPixelCoord = null;
            Debug.Log("<color=cyan>[DrawingTool]</color> Leinwand inklusive Templates neu initialisiert.");
        }

        /// <summary>
        /// Removes only the strokes; the current template and background stay.
        /// </summary>
        public void ClearSprite()
        {
            ClearUserPixels();
            RedrawCanvas();
        }

        public void ToggleDrawingMode()
        {
            // Leaving is ignored until cooldownDuration (1 s) after entering; entering is never
            // blocked.
            if (isBrushHand && Time.time < exitDelayTimer) return;

            isBrushHand = !isBrushHand;

            if (isBrushHand)
            {
                exitDelayTimer = Time.time + cooldownDuration;
                LockPlayer(true);

                // Re-applies the held brush's colour and size to this tool.
                if (activeBrush != null) activeBrush.PickUpViaKey();

                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                LockPlayer(false);
                // DropBrush sets isBrushHand to false again and clears activeBrush, so the brush
                // returns to its start spot.
                if (activeBrush != null) activeBrush.DropBrush();

                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                lastPixelCoord = null;
            }
        }

        private void LockPlayer(bool locked)
        {
            if (player == null)
            {
                player = FindFirstObjectByType<PlayerController>();
            }
            if (player == null) return;

            PlayerGrabAndShoot grabSystem = player.GetComponent<PlayerGrabAndShoot>();
            Camera playerCam = player.playerCamera;

            // Stops any running camera move so an enter and an exit can't drive the camera at the
            // same time.
            if (cameraMovementCoroutine != null) StopCoroutine(cameraMovementCoroutine);

            if (locked)
            {
                // The pose is saved before the move, and the exit move later returns to it;
                // drawingCameraAnchor must be assigned here.
                originalCameraPos = playerCam.transform.position;
                originalCameraRot = playerCam.transform.rotation;
                player.enabled = false;
                if (grabSystem != null) grabSystem.isLocked = true;

                cameraMovementCoroutine = StartCoroutine(SmoothCameraMove(playerCam.transform, drawingCameraAnchor.position, drawingCameraAnchor.rotation));
            }
            else
            {
                // Grabbing stays locked during the return move; SmoothCameraMove releases it 0.1 s
                // after the player is re-enabled.
                if (grabSystem != null) grabSystem.isLocked = true;
                cameraMovementCoroutine = StartCoroutine(SmoothCameraMove(playerCam.transform, originalCameraPos, originalCameraRot, true, grabSystem));
            }
        }

        private IEnumerator SmoothCameraMove(Transform camTransform, Vector3 targetPos, Quaternion targetRot, bool reactivatePlayer = false, PlayerGrabAndShoot grabSystem = null)
        {
            float t = 0;
            float speed = 3f;
            Vector3 startPos = camTransform.position;
            Quaternion startRot = camTransform.rotation;

            while (t < 1f)
            {
                // At speed 3 the move takes about a third of a second whatever the frame rate;
                // SmoothStep eases the start and end.
                t += Time.deltaTime * speed;
                float s = Mathf.SmoothStep(0f, 1f, t);
                camTransform.position = Vector3.Lerp(startPos, targetPos, s);
                camTransform.rotation = Quaternion.Slerp(startRot, targetRot, s);
                yield return null;
            }
            // Snaps to the exact target, because the last step can overshoot t = 1.
            camTransform.position = targetPos;
            camTransform.rotation = targetRot;

            if (reactivatePlayer)
            {
                player.enabled = true;
                yield return new WaitForSeconds(0.1f);
                if (grabSystem != null) grabSystem.isLocked = false;
            }
        }

        public string SaveDrawingToDisk(string fileName)
        {
            // Encodes the current texture and writes
            // persistentDataPath/SavedPictures/<fileName>.png, replacing any file with that name;
            // the returned path is relative to persistentDataPath.
            byte[] bytes = drawingTexture.EncodeToPNG();
            string path = Path.Combine(Application.persistentDataPath, "SavedPictures");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            File.WriteAllBytes(Path.Combine(path, fileName + ".png"), bytes);
            return "SavedPictures/" + fileName + ".png";
        }

        public Camera GetPlayerCamera()
        {
            if (player != null)
                return player.playerCamera;
            return Camera.main;
        }

        public void SetColor(Color c) => brushColor = c;
        public void SetSize(int s) => brushRadius = s;
    }
}
