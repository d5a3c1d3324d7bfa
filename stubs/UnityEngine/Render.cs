// Stand-in for Unity's rendering side: renderers, materials, shaders, textures, meshes (real vertex data,
// normals, bounds and CPU skinning), cameras with a perspective projection, and Graphics.Blit, which records
// what the camera drew this frame in FrameRecord. Nothing is rasterised.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Shader : Object
    {
        // The property names the shader declares; Material.HasProperty asks this list.
        public string[] properties = Array.Empty<string>();
        public bool isSupported => true;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<string, object>(source.values); }
        public bool HasProperty(string property) => shader && Array.IndexOf(shader.properties, property) >= 0;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out object value) ? value as Texture : null;
        // "name (shader) _A=1 _B=(...)" for the frame record.
        internal string Describe() => name + " (" + (shader ? shader.name : "no shader") + ")" + string.Concat(values.OrderBy(v => v.Key, StringComparer.Ordinal)
            .Select(v => " " + v.Key + "=" + (v.Value is float f ? f.ToString("0.###", CultureInfo.InvariantCulture) : v.Value is Texture t ? (t ? t.name : "none") : v.Value?.ToString() ?? "none")));
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        // Blank until written: the pixel array is made by the first SetPixel.
        private Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "white" };
                for (int i = 0; i < 16; i++) white.SetPixel(i % 4, i / 4, Color.white);
                return white;
            }
        }
        public void SetPixel(int x, int y, Color color) => (pixels ??= new Color[width * height])[y * width + x] = color;
        // There is no GPU copy for Apply to upload to.
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; name = "RenderTexture " + width + "x" + height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, name = texture ? texture.name : "" };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // Each setter stores a fresh array, so a copy made by Instantiate never shares data that changes later.
    public class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color[] m_Colors = Array.Empty<Color>();
        private int[][] m_SubMeshes = { Array.Empty<int>() };
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();
        public Bounds bounds;
        // A hint for the GPU upload; there is none here.
        public void MarkDynamic() { }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set { var resized = new int[value][]; for (int i = 0; i < value; i++) resized[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : Array.Empty<int>(); m_SubMeshes = resized; }
        }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void SetTriangles(IList<int> triangles, int submesh)
        {
            var copy = (int[][])m_SubMeshes.Clone();
            copy[submesh] = triangles.ToArray();
            m_SubMeshes = copy;
            RecalculateBounds();
        }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(m_Normals); }
        public void GetTangents(List<Vector4> into) { into.Clear(); into.AddRange(m_Tangents); }
        public void SetVertices(List<Vector3> values) => m_Vertices = values.ToArray();
        public void SetNormals(List<Vector3> values) => m_Normals = values.ToArray();
        public void SetTangents(List<Vector4> values) => m_Tangents = values.ToArray();
        public void SetColors(List<Color> values) => m_Colors = values.ToArray();
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        // Each vertex gets the area-weighted sum of the face normals around it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] triangles in m_SubMeshes)
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            m_Normals = sums.Select(n => n.normalized).ToArray();
        }
        // Copies this mesh's topology and colours with the given vertex stream (used by BakeMesh).
        internal void CopyInto(Mesh target, Vector3[] positions, Vector3[] normalStream, Vector4[] tangentStream)
        {
            target.m_Vertices = positions; target.m_Normals = normalStream; target.m_Tangents = tangentStream;
            target.m_Colors = m_Colors; target.m_SubMeshes = m_SubMeshes;
            target.RecalculateBounds();
        }
        internal Vector4[] tangentArray => m_Tangents;
        internal Vector3[] normalArray => m_Normals;
        internal Vector3[] vertexArray => m_Vertices;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        public bool enabled = true;
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { var copy = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1]; copy[0] = value; m_Materials = copy; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // The world-space box around the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((corner & 1) == 0 ? local.min.x : local.max.x, (corner & 2) == 0 ? local.min.y : local.max.y, (corner & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        protected override Mesh BoundsMesh => sharedMesh;
        // Linear blend skinning of the shared mesh into `target`: each vertex is moved by its weighted bones' current
        // world matrices times their bind poses, then brought into this renderer's local space. A mesh without weights
        // keeps its rest pose.
        public void BakeMesh(Mesh target)
        {
            Vector3[] source = sharedMesh.vertexArray, normals = sharedMesh.normalArray;
            Vector4[] tangents = sharedMesh.tangentArray;
            var positions = (Vector3[])source.Clone();
            var bakedNormals = (Vector3[])normals.Clone();
            var bakedTangents = (Vector4[])tangents.Clone();
            BoneWeight[] weights = sharedMesh.boneWeights;
            if (weights.Length == source.Length && bones.Length > 0 && sharedMesh.bindposes.Length >= bones.Length)
            {
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++) skin[b] = Matrix4x4.TRS(bones[b].position, bones[b].rotation, bones[b].lossyScale) * sharedMesh.bindposes[b];
                for (int v = 0; v < source.Length; v++)
                {
                    BoneWeight w = weights[v];
                    Vector3 p = Vector3.zero, n = Vector3.zero, t = Vector3.zero;
                    void Add(int bone, float weight)
                    {
                        if (weight <= 0f) return;
                        p += skin[bone].MultiplyPoint3x4(source[v]) * weight;
                        if (v < normals.Length) n += skin[bone].MultiplyVector(normals[v]) * weight;
                        if (v < tangents.Length) t += skin[bone].MultiplyVector(tangents[v]) * weight;
                    }
                    Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                    positions[v] = transform.InverseTransformPoint(p);
                    if (v < normals.Length) bakedNormals[v] = transform.InverseTransformDirection(n).normalized;
                    if (v < tangents.Length) { Vector3 d = transform.InverseTransformDirection(t).normalized; bakedTangents[v] = new Vector4(d.x, d.y, d.z, tangents[v].w); }
                }
            }
            sharedMesh.CopyInto(target, positions, bakedNormals, bakedTangents);
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true, loop;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => m_Positions.Length; set { var resized = new Vector3[value]; Array.Copy(m_Positions, resized, Math.Min(value, m_Positions.Length)); m_Positions = resized; } }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;
        public bool emitting = true;
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float fieldOfView = 60f;
        // Enabled cameras on active objects.
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToArray();
        // Pixels from the bottom left, z = distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * p.z;
            return new Vector3((p.x / (half * Screen.width / Screen.height) + 1f) * .5f * Screen.width, (p.y / half + 1f) * .5f * Screen.height, p.z);
        }
    }

    public static class Graphics
    {
        // There is no frame buffer: a Blit is recorded with what it read, wrote and which material it used.
        public static void Blit(Texture source, RenderTexture dest) =>
            FrameRecord.Camera.Add("Blit " + Name(source) + " -> " + Name(dest));
        public static void Blit(Texture source, RenderTexture dest, Material material) =>
            FrameRecord.Camera.Add("Blit " + Name(source) + " -> " + Name(dest) + " material=" + (material ? material.Describe() : "none"));
        private static string Name(Texture texture) => texture ? texture.name : "screen";
    }
}
