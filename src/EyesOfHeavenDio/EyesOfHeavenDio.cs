/*
 * Loads DIO and The World skin prefabs from an asset bundle beside the plugin assembly. It
 * converts every skinned mesh in them into per-submesh MeshRenderers driven by CPU skinning, then
 * builds three selectable skin variants on a character model. Load must run before Attach or
 * CreateSkins, because both instantiate the static prefabs it fills. Attach hides the body's own
 * renderers, builds the skins and hands the instances to a DioVisualDriver, while CreateSkins
 * registers SkinDefs that each switch one group on. DioCpuSkinning then bakes each hidden
 * SkinnedMeshRenderer every LateUpdate and copies the posed vertices into its section meshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    internal static class DioAssets
    {
        /// <summary>
        /// Bundle doubles as the loaded flag: once set, Load returns at once, so repeated calls
        /// neither reopen the bundle nor add a second set of skinning components and surfaces to
        /// the prefabs.
        /// </summary>
        internal static AssetBundle Bundle;
        internal static GameObject Dio, World, HeavenDio, HeavenWorld, ShadowDio, ShadowWorld;
        /// <summary>
        /// Scale given to the three World stand prefabs; the three DIO prefabs use 1.15 instead.
        /// </summary>
        internal const float StandScale = 1.25f;
        private static Sprite shadowIcon, heavenIcon;
        internal static void Load(Material gameMaterial)
        {
            if (Bundle) return;
            // Resolves a file named "eohdio" in the same folder as the plugin assembly.
            Bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(DioPlugin).Assembly.Location), "eohdio"));
            if (!Bundle) throw new InvalidOperationException("Missing eohdio asset bundle alongside EyesOfHeavenDio.dll.");
            Dio = Bundle.LoadAsset<GameObject>("Assets/Generated/3dio01Visual.prefab");
            World = Bundle.LoadAsset<GameObject>("Assets/Generated/3wld01Visual.prefab");
            HeavenDio = Bundle.LoadAsset<GameObject>("Assets/Generated/bdio01Visual.prefab");
            HeavenWorld = Bundle.LoadAsset<GameObject>("Assets/Generated/bwld01Visual.prefab");
            ShadowDio = Bundle.LoadAsset<GameObject>("Assets/Generated/3dio41Visual.prefab");
            ShadowWorld = Bundle.LoadAsset<GameObject>("Assets/Generated/shadowworldVisual.prefab");
            // Checks all six prefabs before PrepareVisual or the scaling touches any of them.
            if (!Dio || !World || !HeavenDio || !HeavenWorld || !ShadowDio || !ShadowWorld) throw new InvalidOperationException("A DIO or The World skin prefab is missing from the bundle.");
            PrepareVisual(Dio, gameMaterial);
            PrepareVisual(World, gameMaterial);
            PrepareVisual(HeavenDio, gameMaterial);
            PrepareVisual(HeavenWorld, gameMaterial);
            PrepareVisual(ShadowDio, gameMaterial);
            PrepareVisual(ShadowWorld, gameMaterial);
            // These scales are set on the prefab assets themselves, so every copy made later by
            // CreateSkins inherits them.
            Dio.transform.localScale = Vector3.one * 1.15f;
            World.transform.localScale = Vector3.one * StandScale;
            HeavenDio.transform.localScale = Vector3.one * 1.15f;
            HeavenWorld.transform.localScale = Vector3.one * StandScale;
            ShadowDio.transform.localScale = Vector3.one * 1.15f;
            ShadowWorld.transform.localScale = Vector3.one * StandScale;
            DioFeedback.LoadShaders();
            DioSpecialAssets.Load(gameMaterial);
        }
        /// <summary>
        /// Gives every SkinnedMeshRenderer under the visual, inactive children included, a
        /// DioCpuSkinning component and one child "DioSurface&lt;m&gt;" per submesh, each with a
        /// MeshFilter and a MeshRenderer. The filters stay empty until DioCpuSkinning.Start creates
        /// their meshes.
        /// </summary>
        private static void PrepareVisual(GameObject visual, Material gameMaterial)
        {
            foreach (SkinnedMeshRenderer source in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                DioCpuSkinning skinning = source.gameObject.AddComponent<DioCpuSkinning>();
                skinning.source = source;
                skinning.surfaces = new MeshFilter[source.sharedMesh.subMeshCount];
                for (int m = 0; m < source.sharedMesh.subMeshCount; m++)
                {
                    GameObject surface = new GameObject("DioSurface" + m);
                    surface.transform.SetParent(source.transform, false);
                    skinning.surfaces[m] = surface.AddComponent<MeshFilter>();
                    MeshRenderer surfaceRenderer = surface.AddComponent<MeshRenderer>();
                    // Clamps the index to the last material when there are more submeshes than
                    // materials; with 3 submeshes and 2 materials, submesh 2 reuses material 1.
                    Material original = source.sharedMaterials[Math.Min(m, source.sharedMaterials.Length - 1)];
                    // ShadowWorld keeps a copy of its own material; every other visual copies
                    // gameMaterial and takes only the original's main texture. The HasProperty
                    // checks let the same reset run on either shader: tint set to white, emission
                    // to black, and normal and emission maps cleared.
                    Material material = new Material(visual == ShadowWorld ? original : gameMaterial);
                    material.name = original.name + "_RoR2";
                    material.mainTexture = original.mainTexture;
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                    if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
                    if (material.HasProperty("_NormalTex")) material.SetTexture("_NormalTex", null);
                    if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", null);
                    surfaceRenderer.sharedMaterial = material;
                }
                // With the skinned renderer off, only the surface renderers draw the mesh.
                source.enabled = false;
            }
        }
        /// <summary>
        /// Expects the body to have a ModelLocator whose model carries a CharacterModel. Every
        /// existing renderer is collected and disabled before the skins are built, so the new
        /// surface renderers are not in that list. An empty ItemDisplayRuleSet replaces the model's
        /// own, so no item displays are shown. Returns the default DIO instance.
        /// </summary>
        internal static GameObject Attach(GameObject body)
        {
            Transform model = body.GetComponent<ModelLocator>().modelTransform;
            Renderer[] oldRenderers = model.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in oldRenderers) renderer.enabled = false;
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            ItemDisplayRuleSet hidden = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            hidden.name = "EOHDioHiddenItemDisplays";
            hidden.keyAssetRuleGroups = Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            characterModel.itemDisplayRuleSet = hidden;
            DioSkinVisuals visuals = CreateSkins(model.gameObject, false);
            var driver = body.AddComponent<DioVisualDriver>();
            driver.variants = visuals;
            // The driver starts on the default variant's instances and also receives all three
            // through variants.
            driver.dioRoot = visuals.dios[0];
            driver.worldRoot = visuals.worlds[0];
            driver.hiddenRenderers = oldRenderers;
            return driver.dioRoot;
        }

        /// <summary>
        /// Builds three groups under the model, indexed 0 default, 1 heaven and 2 shadow, each
        /// holding one DIO and one World instance. It adds a CharacterModel or ModelSkinController
        /// when the model lacks one. display is true for display models, which get
        /// DioDisplayAnimation on both instances, with the stand hovering.
        /// </summary>
        internal static DioSkinVisuals CreateSkins(GameObject model, bool display)
        {
            var visuals = model.AddComponent<DioSkinVisuals>();
            visuals.groups = new GameObject[3];
            visuals.dios = new GameObject[3];
            visuals.worlds = new GameObject[3];
            CharacterModel characterModel = model.GetComponent<CharacterModel>() ?? model.AddComponent<CharacterModel>();
            ModelSkinController controller = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
            var infos = new List<CharacterModel.RendererInfo>();
            for (int c = 0; c < 3; c++)
            {
                GameObject group = visuals.groups[c] = new GameObject(c == 1 ? "DioHeaven" : c == 0 ? "DioDefault" : "DioShadow");
                group.transform.SetParent(model.transform, false);
                GameObject dio = visuals.dios[c] = UnityEngine.Object.Instantiate(c == 1 ? HeavenDio : c == 0 ? Dio : ShadowDio, group.transform);
                GameObject world = visuals.worlds[c] = UnityEngine.Object.Instantiate(c == 1 ? HeavenWorld : c == 0 ? World : ShadowWorld, group.transform);
                dio.name = "DioVisual"; world.name = "TheWorldVisual";
                if (display)
                {
                    dio.AddComponent<DioDisplayAnimation>();
                    world.AddComponent<DioDisplayAnimation>().HoverStand = true;
                }
                // Renderers from all three groups go into one list, so baseRendererInfos covers
                // every skin, and each SkinDef below shares that array.
                foreach (MeshRenderer renderer in group.GetComponentsInChildren<MeshRenderer>(true))
                    infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false });
            }
            characterModel.baseRendererInfos = infos.ToArray();
            controller.skins = new SkinDef[3];
            for (int c = 0; c < 3; c++)
            {
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = c == 1 ? "EOHDioHeavenSkin" : c == 0 ? "EOHDioDefaultSkin" : "EOHDioShadowSkin";
                skin.nameToken = c == 1 ? "Heaven Ascension DIO" : c == 0 ? "DIO" : "Shadow DIO & First The World";
                skin.icon = c == 1 ? HeavenIcon() : c == 0 ? DioUi.Icon("DioCard") : ShadowIcon();
                skin.rootObject = model;
                skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skin.skinDefParams.name = skin.name + "Params";
                skin.skinDefParams.rendererInfos = characterModel.baseRendererInfos;
                // Each skin activates its own group and deactivates the other two; skin 2 turns
                // groups 0 and 1 off and group 2 on.
                skin.skinDefParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation { gameObject = visuals.groups[0], shouldActivate = c == 0 },
                    new SkinDefParams.GameObjectActivation { gameObject = visuals.groups[1], shouldActivate = c == 1 },
                    new SkinDefParams.GameObjectActivation { gameObject = visuals.groups[2], shouldActivate = c == 2 }
                };
                controller.skins[c] = skin;
            }
            // Only the default group starts active, which matches Selected returning 0 before any
            // skin is applied.
            visuals.groups[1].SetActive(false);
            visuals.groups[2].SetActive(false);
            return visuals;
        }

        /// <summary>
        /// Builds the sprite from the bundle texture on the first call and reuses it afterwards;
        /// Bundle must already be loaded.
        /// </summary>
        private static Sprite ShadowIcon()
        {
            if (shadowIcon) return shadowIcon;
            Texture2D artwork = Bundle.LoadAsset<Texture2D>("Assets/ShadowTextures/medal_img_costume_3dio_d_2p_0.png");
            return shadowIcon = Sprite.Create(artwork, new Rect(0f, 0f, artwork.width, artwork.height), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Draws a cached 64x64 icon: pixels whose Manhattan distance from (32,32) is under 20 are
        /// gold and the rest pale blue-white, which forms a diamond. For example, (40,40) gives
        /// 8+8=16 and is gold, while (50,40) gives 18+8=26 and is pale.
        /// </summary>
        private static Sprite HeavenIcon()
        {
            if (heavenIcon) return heavenIcon;
            const int resolution = 64;
            Texture2D icon = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++)
                    icon.SetPixel(x, y, Mathf.Abs(x - 32) + Mathf.Abs(y - 32) < 20 ? new Color(1f, .8f, .24f) : new Color(.88f, .9f, .96f));
            icon.Apply();
            return heavenIcon = Sprite.Create(icon, new Rect(0f, 0f, resolution, resolution), new Vector2(.5f, .5f));
        }
    }

    public sealed class DioSkinVisuals : MonoBehaviour
    {
        public GameObject[] groups, dios, worlds;
        /// <summary>
        /// Scans from the last group down to index 1 and returns the first one that is active, or 0
        /// if none is; group 0 is never checked. If groups 1 and 2 are both active, it returns 2.
        /// </summary>
        public int Selected { get { for (int c = groups.Length - 1; c > 0; c--) if (groups[c].activeSelf) return c; return 0; } }
    }

    /// <summary>
    /// Order 100 runs this LateUpdate after scripts at the default order 0, so the baked pose
    /// includes any bone changes those scripts make in their own LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class DioCpuSkinning : MonoBehaviour
    {
        public SkinnedMeshRenderer source;
        public MeshFilter[] surfaces;
        /// <summary>
        /// When either flag is set, only arm or leg triangles are kept; if both are set, the arm
        /// test is used.
        /// </summary>
        public bool legsOnly, armsOnly;
        private Mesh baked;
        private Mesh[] sections;
        /// <summary>
        /// Creates one section mesh per surface. Each is a full copy of the source mesh, cut down
        /// to a single submesh that holds the triangles of source submesh number surface. Because
        /// every section keeps the whole vertex array, LateUpdate can copy the baked vertex lists
        /// into each one unchanged.
        /// </summary>
        private void Start()
        {
            baked = new Mesh { name = "DioBakedPose" };
            baked.MarkDynamic();
            sections = new Mesh[surfaces.Length];
            for (int surface = 0; surface < sections.Length; surface++)
            {
                Mesh section = UnityEngine.Object.Instantiate(source.sharedMesh);
                section.name = "DioSection" + surface;
                section.subMeshCount = 1;
                int[] triangles = source.sharedMesh.GetTriangles(surface);
                if (legsOnly || armsOnly)
                {
                    BoneWeight[] weights = source.sharedMesh.boneWeights;
                    Transform[] bones = source.bones;
                    // Walks from the bone up through its parents, stopping at the root bone or a
                    // null, so a forearm under an upper arm also matches. The name test ignores
                    // case.
                    bool MatchingBone(int index)
                    {
                        for (Transform bone = bones[index]; bone && bone != source.rootBone; bone = bone.parent)
                            if (bone.name.IndexOf(armsOnly ? "upperarm" : "thigh", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                        return false;
                    }
                    bool MatchingVertex(int vertex)
                    {
                        BoneWeight weight = weights[vertex];
                        // A vertex matches when its weights on matching bones add up to at least
                        // 0.5. For example, 0.3 on a thigh plus 0.2 on a calf below it gives 0.5,
                        // so the vertex is kept, while 0.4 on a thigh alone is dropped.
                        return (MatchingBone(weight.boneIndex0) ? weight.weight0 : 0) + (MatchingBone(weight.boneIndex1) ? weight.weight1 : 0) + (MatchingBone(weight.boneIndex2) ? weight.weight2 : 0) + (MatchingBone(weight.boneIndex3) ? weight.weight3 : 0) >= .5f;
                    }
                    var kept = new List<int>();
                    // A triangle is kept only if all three of its vertices match; a partly
                    // matching triangle is dropped whole.
                    for (int c = 0; c < triangles.Length; c += 3)
                        if (MatchingVertex(triangles[c]) && MatchingVertex(triangles[c + 1]) && MatchingVertex(triangles[c + 2])) { kept.Add(triangles[c]); kept.Add(triangles[c + 1]); kept.Add(triangles[c + 2]); }
                    triangles = kept.ToArray();
                }
                // subMeshCount was set to 1 above, so this replaces the copy's only submesh with
                // the chosen triangles.
                section.SetTriangles(triangles, 0);
                section.MarkDynamic();
                surfaces[surface].sharedMesh = sections[surface] = section;
            }
        }
        private readonly List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        private readonly List<Vector4> tangents = new List<Vector4>();
        /// <summary>
        /// Bakes the current skinned pose into baked and copies its positions, normals and tangents
        /// into every section. Bounds are recalculated because the posed vertices move. The reused
        /// lists avoid allocating each frame. The method returns early if Start has not created
        /// baked yet or if the source is gone.
        /// </summary>
        private void LateUpdate()
        {
            if (!source || !baked) return;
            // Turning the source off again every frame keeps it from drawing alongside the
            // sections if something has re-enabled it.
            source.enabled = false;
            source.BakeMesh(baked);
            baked.GetVertices(vertices); baked.GetNormals(normals); baked.GetTangents(tangents);
            foreach (Mesh section in sections) { section.SetVertices(vertices); section.SetNormals(normals); section.SetTangents(tangents); section.RecalculateBounds(); }
        }
        /// <summary>
        /// Destroys only the meshes this component created; the shared source mesh is left alone.
        /// </summary>
        private void OnDestroy() { if (baked) UnityEngine.Object.Destroy(baked); if (sections != null) foreach (Mesh section in sections) if (section) UnityEngine.Object.Destroy(section); }
    }
}
