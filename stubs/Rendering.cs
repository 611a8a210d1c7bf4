/*
 * Stand-in for the Unity engine's mesh, rendering, physics and animation components: plain data
 * holders that keep what the mod writes so its effect can be read back. No renderer or physics
 * engine is needed or used.
 */
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] meshVertices = new Vector3[0];

        public Vector3[] vertices
        {
            get => meshVertices;
            set
            {
                meshVertices = value;
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// Unity's Mesh.tangents is a publicly settable Vector4 array whose w holds the bitangent
        /// sign; this stub keeps plain Vector3 directions that only RecalculateTangents can set.
        /// </summary>
        public Vector3[] tangents { get; private set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (meshVertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = meshVertices[0], max = meshVertices[0];
            foreach (Vector3 v in meshVertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Per-vertex direction of increasing u, from the triangles, vertices and uvs.
        /// </summary>
        public void RecalculateTangents()
        {
            // Unlike Unity's RecalculateTangents, this uses no normals and no handedness: each
            // triangle's tangent is added unweighted to its three vertices, triangles with a zero
            // uv determinant are skipped, and each sum is then normalized.
            var sums = new Vector3[meshVertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 e1 = meshVertices[b] - meshVertices[a], e2 = meshVertices[c] - meshVertices[a];
                float du1 = uv[b].x - uv[a].x, dv1 = uv[b].y - uv[a].y;
                float du2 = uv[c].x - uv[a].x, dv2 = uv[c].y - uv[a].y;
                float det = du1 * dv2 - du2 * dv1;
                if (det == 0f) continue;
                Vector3 tangent = (e1 * dv2 - e2 * dv1) / det;
                sums[a] += tangent;
                sums[b] += tangent;
                sums[c] += tangent;
            }
            for (int i = 0; i < sums.Length; i++)
                sums[i] = sums[i].normalized;
            tangents = sums;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock ownBlock = new MaterialPropertyBlock();

        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>
        /// Fills the given block with this renderer's own values.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(ownBlock);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => ownBlock.CopyFrom(properties);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        private readonly List<(string Name, ShaderPropertyType Type)> properties;

        /// <summary>
        /// Unity shaders have no public constructor and come from Shader.Find or assets; here the
        /// name and a fixed property list are given directly.
        /// </summary>
        public Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            this.properties = new List<(string, ShaderPropertyType)>(properties);
        }

        public int GetPropertyCount() => properties.Count;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].Type;
        public string GetPropertyName(int index) => properties[index].Name;
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public bool HasProperty(string propertyName)
        {
            for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyName(i) == propertyName) return true;
            return false;
        }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public bool HasFloat(string name) => floats.ContainsKey(name);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            floats.Clear();
            foreach (var pair in other.colors) colors[pair.Key] = pair.Value;
            foreach (var pair in other.floats) floats[pair.Key] = pair.Value;
        }
    }

    public class BoxCollider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool isTrigger { get; set; }
    }

    public class Sprite : Object
    {
    }

    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;

        /// <summary>
        /// Velocity changes at once, scaled by Time.deltaTime for Force and Acceleration, while
        /// Unity applies the force in the next physics step using the fixed timestep.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: velocity += force * (Time.deltaTime / mass); break;
                case ForceMode.Acceleration: velocity += force * Time.deltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }
    }

    /// <summary>
    /// Plays one still clip: each frame it writes back the rotations the bones under it had on
    /// its first frame, before LateUpdate runs.
    /// </summary>
    public class Animator : MonoBehaviour
    {
        private readonly List<(Transform Bone, Quaternion Rotation)> clip = new List<(Transform, Quaternion)>();
        private bool recorded;

        private void Update()
        {
            if (!recorded)
            {
                Record(transform);
                recorded = true;
            }
            foreach (var (bone, rotation) in clip)
                bone.localRotation = rotation;
        }

        private void Record(Transform parent)
        {
            foreach (Transform bone in parent)
            {
                clip.Add((bone, bone.localRotation));
                Record(bone);
            }
        }
    }
}
