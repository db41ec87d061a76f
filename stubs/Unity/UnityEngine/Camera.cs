// Stand-in for the Unity engine: a perspective Camera for screen/world conversions (screen 1920x1080). Nothing is rendered.
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public float depth { get; set; }
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        [field: SerializeField] public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        [field: SerializeField] public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Always the full screen or target texture width; Unity's pixelWidth also shrinks with the
        /// camera's viewport rect, which this stub does not have.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>Die aktive Kamera mit dem Tag MainCamera.</summary>
        public static Camera main =>
            Engine.AllObjects().Where(g => g.activeInHierarchy && g.CompareTag("MainCamera"))
                .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        // Kein Renderer: Render() zeichnet nichts in die Zieltextur.
        public void Render() { }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            if (orthographic)
            {
                float h = orthographicSize, w = h * aspect;
                Vector3 local = new Vector3((pos.x / pixelWidth * 2f - 1f) * w, (pos.y / pixelHeight * 2f - 1f) * h, nearClipPlane);
                return new Ray(transform.TransformPoint(Unscaled(local)), transform.forward);
            }
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 dir = new Vector3((pos.x / pixelWidth * 2f - 1f) * tan * aspect, (pos.y / pixelHeight * 2f - 1f) * tan, 1f);
            // The ray starts at the camera position; Unity's perspective ScreenPointToRay starts
            // it on the near clip plane instead.
            return new Ray(transform.position, transform.rotation * dir);
        }

        private Vector3 Unscaled(Vector3 local) { Vector3 s = transform.lossyScale; return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z); }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            if (orthographic)
            {
                float h = orthographicSize, w = h * aspect;
                return new Vector3((local.x / w + 1f) * 0.5f * pixelWidth, (local.y / h + 1f) * 0.5f * pixelHeight, local.z);
            }
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3((local.x / (z * tan * aspect) + 1f) * 0.5f * pixelWidth, (local.y / (z * tan) + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            if (orthographic)
            {
                float h = orthographicSize, w = h * aspect;
                return transform.position + transform.rotation * new Vector3((screen.x / pixelWidth * 2f - 1f) * w, (screen.y / pixelHeight * 2f - 1f) * h, screen.z);
            }
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((screen.x / pixelWidth * 2f - 1f) * tan * aspect * screen.z, (screen.y / pixelHeight * 2f - 1f) * tan * screen.z, screen.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 s = WorldToScreenPoint(world);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 pos) => ScreenToWorldPoint(new Vector3(pos.x * pixelWidth, pos.y * pixelHeight, pos.z));

        public Ray ViewportPointToRay(Vector3 pos) => ScreenPointToRay(new Vector3(pos.x * pixelWidth, pos.y * pixelHeight, pos.z));
    }
}
