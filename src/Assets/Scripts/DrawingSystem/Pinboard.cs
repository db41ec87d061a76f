/*
 * Hangs a finished drawing on the board. PrepareHanging freezes the picture, pins it flat at the
 * hit point and opens a name prompt. ConfirmHang then writes the entered or localised fallback
 * name onto the picture, restores player control and cursor, and spawns a fresh picture on the
 * table. The fresh picture's drawing tool becomes the board's current tool, and every brush in the
 * scene is pointed at it. PrepareHanging must run before ConfirmHang, which does nothing without a
 * pending image.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using DrawingSystem;
using UnityEngine.Localization;
using UnityEngine.UI;
namespace DrawingSystem
{
    public class Pinboard : MonoBehaviour
    {
        private static readonly LocalizedString UnnamedPictureName = new LocalizedString("UI", "collab_unnamed");

        [Header("UI Referenzen")]
        public GameObject nameInputCanvas;
        public TMP_InputField nameInputField;

        [Header("Ausrichtung Wand")]
        public float stickOffset = 0.01f;

        [Header("Nachspawnen")]
        public GameObject picturePrefab;
        public Transform tableSpawnPoint;

        /// <summary>
        /// Holds the picture between PrepareHanging and ConfirmHang; cleared once the name is
        /// confirmed.
        /// </summary>
        private GameObject pendingImage;
        private Vector3 pendingHitPoint;

        /// <summary>
        /// Always the tool of the newest spawned picture, replaced in SpawnNewPicture.
        /// </summary>
        public Drawing2DTool drawingTool;
        public void PrepareHanging(GameObject image, Vector3 hitPos)
        {
            pendingImage = image;
            pendingHitPoint = hitPos;

            GameObject pictureRoot = FindPictureRoot(pendingImage);
            if (pictureRoot != null)
            {
                Rigidbody rb = pictureRoot.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Kinematic and gravity off so the picture stays on the wall instead of
                    // falling or being pushed.
                    rb.isKinematic = true;
                    rb.useGravity = false;
                    rb.linearVelocity = Vector3.zero;
                }
                // The -90° turn about X lays the picture flat against the board's facing.
                // stickOffset moves it slightly along the board's forward axis so it sits just in
                // front of the surface.
                pictureRoot.transform.rotation = transform.rotation * Quaternion.Euler(-90, 0, 0);
                pictureRoot.transform.position = pendingHitPoint + transform.forward * stickOffset;
            }

            if (nameInputCanvas != null)
            {
                nameInputCanvas.SetActive(true);
                nameInputField.text = "";
                nameInputField.Select();
                nameInputField.ActivateInputField();

                // The player is frozen only when the prompt exists, so typing the name doesn't
                // move the player.
                if (drawingTool.player != null)
                    drawingTool.player.enabled = false;


                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        public void ConfirmHang()
        {
            if (pendingImage == null) return;

            // An empty field falls back to the localised unnamed label.
            string pName = !string.IsNullOrEmpty(nameInputField.text) ? nameInputField.text : UnnamedPictureName.GetLocalizedString();

            GameObject pictureRoot = FindPictureRoot(pendingImage);
            if (pictureRoot != null)
            {
                TextMeshProUGUI nameText = pictureRoot.GetComponentInChildren<TextMeshProUGUI>();
                if (nameText != null)
                {
                    nameText.text = pName;
                    nameText.raycastTarget = false;
                }

                // A new blank picture is spawned only when the pending object has a tagged picture
                // root.
                SpawnNewPicture();
            }

            // UI ausblenden ohne Destroy (hält das UI-Element am Leben)
            nameInputCanvas.SetActive(false);

            if (drawingTool.player != null)
            {
                // Player wieder freigeben
                drawingTool.player.enabled = true;

                // Crosshair wieder einschalten
                PlayerInteraction pInteraction = drawingTool.player.GetComponentInChildren<PlayerInteraction>();
                if (pInteraction != null)
                {
                    pInteraction.ToggleCrosshair(true);
                }
            }

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            // Clears UI focus so the input field doesn't keep capturing keys after it is hidden.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            pendingImage = null;
        }

        private void SpawnNewPicture()
        {
            if (picturePrefab == null || tableSpawnPoint == null) return;

            GameObject newPicture = Instantiate(picturePrefab, tableSpawnPoint.position, tableSpawnPoint.rotation);
            // Wir holen uns die Referenz auf den ToolScript AUS DEM PREFAB
            Drawing2DTool newToolScript = newPicture.GetComponentInChildren<Drawing2DTool>();

            if (newToolScript != null)
            {
                // WICHTIG: Den Clone MIT der zentralen Manager-Referenz füttern!
                if (drawingTool != null)
                {
                    // The player and camera anchor are copied from the old tool, so the spawned
                    // canvas can lock the player and move the camera like its predecessor.
                    newToolScript.player = drawingTool.player;
                    newToolScript.drawingCameraAnchor = drawingTool.drawingCameraAnchor;
                }

                // Gives the clone a fresh texture and sprite of its own instead of whatever the
                // prefab shows.
                newToolScript.ResetForNewPicture();

                // UPDATE DIE ZENTRALE REFERENZ: Jetzt zeigt die Pinnwand auf die NEUE Zeichenfläche!
                drawingTool = newToolScript;

                // Brushes updaten, damit sie auf das neue Template gehen
                UpdateBrushes(newToolScript);
            }

            TextMeshProUGUI newListText = newPicture.GetComponentInChildren<TextMeshProUGUI>();
            if (newListText != null)
            {
                // Blanks the new picture's name label until it is hung and named.
                newListText.text = "";
            }
        }

        private void UpdateBrushes(Drawing2DTool newTool)
        {
            // Every Brush in the scene, active ones only, is retargeted so later strokes land on
            // the new canvas.
            Brush[] allBrushes = FindObjectsByType<Brush>(FindObjectsSortMode.None);
            foreach (Brush b in allBrushes)
            {
                b.drawing2DTool = newTool;
            }
        }

        public void FinalizeAndSavePicture(Vector3 pos, Quaternion rot, string pName) { }

        /// <summary>
        /// Walks up from the object itself to the first ancestor tagged collabPicture; returns null
        /// when there is none or obj is null.
        /// </summary>
        private GameObject FindPictureRoot(GameObject obj)
        {
            if (obj == null) return null;
            Transform t = obj.transform;
            while (t != null)
            {
                if (t.CompareTag("collabPicture")) return t.gameObject;
                t = t.parent;
            }
            return null;
        }
    }
}
