// Stand-in for the Unity engine: renderers, Animator and Font. Nothing is drawn or animated; they hold their state.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        [field: SerializeField] public bool enabled { get; set; } = true;

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }

        // Wie Unity: der Zugriff auf material legt eine eigene Kopie für diesen Renderer an.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) m_Materials = new[] { new Material((Shader)null) };
                else if (m_Materials[0] != null && !owned.Contains(m_Materials[0])) { m_Materials[0] = new Material(m_Materials[0]); owned.Add(m_Materials[0]); }
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }

        /// <summary>
        /// Unlike Unity, reading materials returns a copy of the shared array and does not give
        /// this renderer its own material instances.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// Unity reports whether any camera sees the renderer, but this stub only checks that the
        /// renderer is enabled and its object is active in the hierarchy.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// The box is centred on the position and sized by the lossy scale, unlike Unity, which
        /// bounds the rendered mesh.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        private readonly HashSet<Material> owned = new HashSet<Material>();
        private MaterialPropertyBlock block;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); block.CopyFrom(properties); }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); if (other != null) foreach (var kv in other.values) values[kv.Key] = kv.Value; }
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void Clear() => values.Clear();
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }

    public class SpriteRenderer : Renderer
    {
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Color color { get; set; } = Color.white;

        // Wie Unity: die Weltbox um das gedrehte, skalierte Rechteck des Sprites (flach, ohne Tiefe).
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = sprite.bounds;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                world.Encapsulate(transform.TransformPoint(local.max));
                world.Encapsulate(transform.TransformPoint(new Vector3(local.min.x, local.max.y, 0f)));
                world.Encapsulate(transform.TransformPoint(new Vector3(local.max.x, local.min.y, 0f)));
                return world;
            }
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;

        /// <summary>Gesetzte Trigger bleiben stehen, bis jemand sie zurücksetzt (wie ohne Zustandsautomaten).</summary>
        public void SetTrigger(string name) => parameters[name] = true;
        public void ResetTrigger(string name) => parameters.Remove(name);
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        internal IEnumerable<string> RaisedParameters => parameters.Where(p => p.Value is bool b && b).Select(p => p.Key);
    }

    public class Font : Object { }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}
