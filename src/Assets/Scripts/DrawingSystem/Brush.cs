using UnityEngine;

namespace DrawingSystem
{
    /// <summary>
    /// Brush logic - attach to brush GameObject
    /// Picks up brush via raycast, changes 2D tool settings, keeps settings
    /// </summary>
    public class Brush : MonoBehaviour
    {

        [Header("Drawing 2D Tool")]
        public Drawing2DTool drawing2DTool;

        [Header("Brush Settings")]
        public Color brushColor = Color.white;
        public int brushSize = 10;

        [Header("Status")]
        public bool brushClicked = false;


        private bool canClick = true;
        private Vector3 startPos;
        private Quaternion startRot;

        // Adjust this value to move the brush further to the right (e.g. 0.1f, 0.2f, 0.3f)
        public float horizontalOffset = -0.1f;

        /// <summary>
        /// The home pose is captured once here. ResetPosition always returns the brush to it.
        /// </summary>
        private void Awake()
        {
            // Store the original hierarchy position
            startPos = transform.position;
            startRot = transform.rotation;
        }

        private void Update()
        {
            if (brushClicked)
            {
                // Find the player's camera
                Camera cam = (drawing2DTool != null && drawing2DTool.GetPlayerCamera() != null) ?
                             drawing2DTool.GetPlayerCamera() : Camera.main;

                if (cam == null) return;

                Vector3 mousePos = Input.mousePosition;
                float dist = Vector3.Distance(cam.transform.position, drawing2DTool.transform.position);

                // This puts the brush just in front of the tool plane, on the camera side. For
                // example, a distance of 2 gives a depth of 1.95.
                mousePos.z = dist - 0.05f;

                // 1. Calculate the mouse world position
                Vector3 mouseWorldPos = cam.ScreenToWorldPoint(mousePos);

                // 2. Calculate the offset vector to the Right
                // Multiplying the camera's right vector by the offset gives us the shift distance
                Vector3 rightOffset = cam.transform.right * horizontalOffset;

                // 3. Apply the offset to the brush position
                transform.position = mouseWorldPos + rightOffset;
            }
        }

        public void PickUpViaKey()
        {
            // Disable colliders so we don't hit ourselves
            if (GetComponent<Collider>() != null)
            {
                GetComponent<Collider>().enabled = false;
            }
            // Child colliders are disabled too, so clicks and raycasts pass through the held
            // brush.
            foreach (var collider in GetComponentsInChildren<Collider>())
            {
                collider.enabled = false;
            }

            brushClicked = true;

            // Apply the saved settings to the 2D tool
            drawing2DTool.SetColor(brushColor);
            drawing2DTool.SetSize(brushSize);
        }

        /// <summary>
        /// This leaves the tool's activeBrush and isBrushHand as they are; DropBrush clears those.
        /// </summary>
        public void ResetPosition()
        {
            // Re-enable colliders
            if (GetComponent<Collider>() != null)
            {
                GetComponent<Collider>().enabled = true;
            }
            foreach (var collider in GetComponentsInChildren<Collider>())
            {
                collider.enabled = true;
            }

            // Move back to original spot
            transform.position = startPos;
            transform.rotation = startRot;

            brushClicked = false;
        }

        public void DropBrush()
        {
            brushClicked = false;
            drawing2DTool.isBrushHand = false;
            drawing2DTool.activeBrush = null;
            // The tool's state is cleared first; ResetPosition only restores the brush itself.
            ResetPosition();
        }

        private void OnMouseDown()
        {
            if (!canClick) return;

            // If another brush is already held, put it back first
            if (drawing2DTool.activeBrush != null && drawing2DTool.activeBrush != this)
            {
                // Only one brush is held at a time, so the previous one goes home and gets its
                // colliders back.
                drawing2DTool.activeBrush.ResetPosition();
            }

            drawing2DTool.activeBrush = this;
            drawing2DTool.isBrushHand = true;
            PickUpViaKey();

            // Clicks are ignored for 0.2 s so that one press can't trigger a second pickup.
            StartCoroutine(ClickDelay());
        }

        private System.Collections.IEnumerator ClickDelay()
        {
            canClick = false;
            yield return new WaitForSeconds(0.2f);
            canClick = true;
        }
    }
}
