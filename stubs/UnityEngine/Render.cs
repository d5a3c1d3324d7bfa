// Stand-in for Unity's rendering side: renderers, materials, shaders, textures, meshes (vertex positions,
// triangles, bounds and CPU skinning), cameras, and Graphics.Blit, which records what the camera drew this frame
// in FrameRecord. Nothing is rasterised, so what only a rasteriser reads (pixels, line points, normals, tangents,
// vertex colours) is accepted and dropped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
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
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4) { name = "white" };
        public void SetPixel(int x, int y, Color color) { }
        // There is no GPU copy for Apply to upload to.
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; name = "RenderTexture " + width + "x" + height; }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite();
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // A mesh never changes one of its arrays in place, so a copy made by Instantiate may share them.
    public class Mesh : Object
    {
        private int[][] m_SubMeshes = { Array.Empty<int>() };
        public Vector3[] vertices = Array.Empty<Vector3>();
        public BoneWeight[] boneWeights = Array.Empty<BoneWeight>();
        public Bounds bounds;
        // A hint for the GPU upload; there is none here.
        public void MarkDynamic() { }
        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set { var resized = new int[value][]; for (int i = 0; i < value; i++) resized[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : Array.Empty<int>(); m_SubMeshes = resized; }
        }
        public int[] GetTriangles(int submesh) => m_SubMeshes[submesh];
        public void SetTriangles(IList<int> triangles, int submesh)
        {
            var copy = (int[][])m_SubMeshes.Clone();
            copy[submesh] = triangles.ToArray();
            m_SubMeshes = copy;
        }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(vertices); }
        public void SetVertices(List<Vector3> values) => vertices = values.ToArray();
        public void GetNormals(List<Vector3> into) => into.Clear();
        public void GetTangents(List<Vector4> into) => into.Clear();
        public void SetNormals(List<Vector3> values) { }
        public void SetTangents(List<Vector4> values) { }
        public void SetColors(List<Color> values) { }
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Material[] sharedMaterials => sharedMaterial is null ? Array.Empty<Material>() : new[] { sharedMaterial };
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
        // The placeholder meshes (see Assets.cs) hold one vertex at each bone, fully weighted to it: baking puts each
        // vertex at its bone's current position, in this renderer's local space.
        public void BakeMesh(Mesh target)
        {
            target.vertices = sharedMesh.boneWeights.Select(w => transform.InverseTransformPoint(bones[w.boneIndex0].position)).ToArray();
            target.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true, loop;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount;
        public void SetPosition(int index, Vector3 position) { }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;
        public bool emitting = true;
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        // Enabled cameras on active objects.
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToArray();
    }

    public static class Graphics
    {
        // There is no frame buffer: a Blit is recorded with what it read, wrote and which material it used.
        public static void Blit(Texture source, RenderTexture dest, Material material = null) =>
            FrameRecord.Camera.Add("Blit " + Name(source) + " -> " + Name(dest) + (material ? " material=" + material.Describe() : ""));
        private static string Name(Texture texture) => texture ? texture.name : "screen";
    }
}
