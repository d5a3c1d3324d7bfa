// Stand-in for Unity's asset loading: AssetBundle (reading the plain-text placeholder bundles that ship beside the
// plug-in) and Addressables (serving the game's own content).
//
// Placeholder bundle format: one asset a line; blank lines and lines starting with # are skipped. Fields are
// separated by " | ":
//   <asset path> | Texture2D | <width>x<height>             a blank texture of that size
//   <asset path> | Shader | <property> <property> ...       a shader declaring those material properties
//   <asset path> | GameObject | <node> | <node> ... [| clips: <name>=<seconds> <name>=<seconds> ...]
// A prefab's root object is named after the asset file (no extension). Each node adds one object:
//   <name> [< <parent name>] [@ x,y,z] [: <Component> <Component> ...]
// The parent (an earlier node of the line) defaults to the root. x,y,z is the local position. Components are
// UnityEngine types, by name. A Renderer gets a blank material (<name>_mat: a blank _MainTex on a shader declaring
// _MainTex _Color _BumpMap). A SkinnedMeshRenderer's bones are the prefab's objects without a renderer (the first is
// the root bone); its mesh has no triangles, just one vertex at each bone, fully weighted to it, so posing and
// baking show the rig. A MeshFilter gets an empty mesh. The clips (name and length, no keyframes) go into an
// Animation added to the root. LoadAsset takes the full asset path. Prefabs live under an inactive holder object,
// so they never run scripts themselves; Instantiate makes live copies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject holder = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] fields = line.Split(" | ");
                string assetName = Path.GetFileNameWithoutExtension(fields[0]);
                Object asset;
                switch (fields[1])
                {
                    case "Texture2D":
                        string[] size = fields[2].Split('x');
                        asset = new Texture2D(int.Parse(size[0]), int.Parse(size[1])) { name = assetName };
                        break;
                    case "Shader":
                        asset = new Shader { name = assetName, properties = fields.Length > 2 ? fields[2].Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>() };
                        break;
                    case "GameObject":
                        if (!holder) holder = Holder("AssetBundle " + bundle.name);
                        asset = Prefab(assetName, fields.Skip(2).ToArray(), holder.transform);
                        break;
                    default: throw new InvalidDataException(path + ": unknown asset type " + fields[1]);
                }
                bundle.assets.Add(fields[0], asset);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.GetValueOrDefault(name) as T;

        // An inactive object kept across scene loads, for prefabs that must not run scripts.
        internal static GameObject Holder(string name)
        {
            var holder = new GameObject(name);
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            return holder;
        }

        private static Shader blankShader;

        private static GameObject Prefab(string name, string[] fields, Transform holder)
        {
            var root = new GameObject(name);
            root.transform.SetParent(holder, false);
            var nodes = new Dictionary<string, GameObject>();
            var skinned = new List<SkinnedMeshRenderer>();
            var clips = new List<AnimationClip>();
            foreach (string field in fields)
            {
                if (field.StartsWith("clips:"))
                {
                    foreach (string clip in field.Substring(6).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        clips.Add(new AnimationClip { name = clip.Split('=')[0], length = float.Parse(clip.Split('=')[1], CultureInfo.InvariantCulture) });
                    continue;
                }
                string[] parts = field.Split(':'), at = parts[0].Split('@'), names = at[0].Split('<');
                string nodeName = names[0].Trim();
                GameObject node = nodes[nodeName] = new GameObject(nodeName);
                node.transform.SetParent(names.Length > 1 ? nodes[names[1].Trim()].transform : root.transform, false);
                if (at.Length > 1)
                {
                    float[] xyz = at[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    node.transform.localPosition = new Vector3(xyz[0], xyz[1], xyz[2]);
                }
                if (parts.Length < 2) continue;
                foreach (string typeName in parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    Component component = node.AddComponent(typeof(Component).Assembly.GetType("UnityEngine." + typeName, true));
                    if (component is Renderer renderer)
                    {
                        if (!blankShader) blankShader = new Shader { name = "Placeholder/Lit", properties = new[] { "_MainTex", "_Color", "_BumpMap" } };
                        renderer.sharedMaterial = new Material(blankShader) { name = nodeName + "_mat", mainTexture = new Texture2D(4, 4) { name = nodeName + "_tex" } };
                    }
                    if (component is SkinnedMeshRenderer skin) { skin.sharedMesh = new Mesh { name = nodeName }; skinned.Add(skin); }
                    if (component is MeshFilter filter) filter.sharedMesh = new Mesh { name = nodeName };
                }
            }
            Transform[] bones = nodes.Values.Where(n => !n.GetComponent<Renderer>()).Select(n => n.transform).ToArray();
            foreach (SkinnedMeshRenderer skin in skinned)
            {
                skin.bones = bones; skin.rootBone = bones.FirstOrDefault();
                skin.sharedMesh.vertices = bones.Select(bone => skin.transform.InverseTransformPoint(bone.position)).ToArray();
                skin.sharedMesh.boneWeights = bones.Select((bone, i) => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
                skin.sharedMesh.RecalculateBounds();
            }
            if (clips.Count > 0)
            {
                Animation animation = root.AddComponent<Animation>();
                foreach (AnimationClip clip in clips) animation.AddClip(clip);
            }
            return root;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads finish at once: yielding the handle waits for nothing.
    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result) { Result = result; }
        public TObject Result { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    // The game's content by key: "...Body.prefab" is a generic survivor body from RoR2.BodyFactory, "....mat" a
    // material, anything else an empty object named after the key (kept under an inactive holder, like a prefab).
    // Each key is made once and then served again.
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        private static GameObject holder;
        private static Shader gameShader;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(string key)
        {
            if (!loaded.TryGetValue(key, out Object asset) || !asset)
                loaded[key] = asset = Make(key);
            return new AsyncOperationHandle<TObject>(asset is TObject result ? result : default);
        }

        private static Object Make(string key)
        {
            string name = Path.GetFileNameWithoutExtension(key);
            if (key.EndsWith(".mat", StringComparison.Ordinal))
            {
                if (!gameShader) gameShader = new Shader { name = "Placeholder/Game", properties = new[] { "_MainTex", "_Color", "_EmColor", "_EmTex", "_NormalTex" } };
                return new Material(gameShader) { name = name };
            }
            if (key.EndsWith("Body.prefab", StringComparison.Ordinal)) return RoR2.BodyFactory.Create(key);
            if (!holder) holder = AssetBundle.Holder("Addressables");
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }
    }
}
