// Stand-in for Unity's rendering and physics bits the plugins touch: Sprite, Material, Shader, Resources,
// LineRenderer (keeps its points, draws nothing) and Physics.Raycast against flat ground at height 0.
using System.Linq;

namespace UnityEngine
{
    public partial class Sprite : Object
    {
        public Rect rect { get; set; }
    }

    public partial class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, where Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public partial class Material : Object
    {
        public Color color { get; set; } = Color.white;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : string.Empty; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
        /// <summary>
        /// Only _Color is reported, whatever the shader, unlike Unity, which asks the material's
        /// shader.
        /// </summary>
        public bool HasProperty(string propertyName) { return propertyName == "_Color"; }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Engine.FindAll<T>().ToArray(); }
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Material)) return (T)(Object)new Material(Shader.Find("Sprites/Default")) { name = path };
            return null;
        }
    }

    public partial class Renderer : Component
    {
        public Material material { get; set; }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; }
        public int positionCount
        {
            get => m_positions.Length;
            set { var p = new Vector3[value]; System.Array.Copy(m_positions, p, System.Math.Min(value, m_positions.Length)); m_positions = p; }
        }
        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public Vector3 GetPosition(int index) { return m_positions[index]; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static partial class Physics
    {
        /// <summary>The ground is flat at height 0; nothing else is solid.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (direction.y >= 0f || origin.y < 0f) return false;
            float t = origin.y / -direction.normalized.y;
            if (t > maxDistance) return false;
            hitInfo.point = origin + direction.normalized * t;
            hitInfo.point.y = 0f;
            hitInfo.distance = t;
            return true;
        }
    }
}
