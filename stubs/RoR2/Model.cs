// Stand-in for the game's character model parts: ModelLocator, CharacterModel (renderer infos, invisibility),
// ModelSkinController and SkinDef/SkinDefParams (skins baked to paths under the model, applied by index).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public int invisibilityCount;
        bool hidden;
        bool[] shown;
        // While invisibilityCount is above zero every base renderer is off; each gets its own state back afterwards.
        void LateUpdate()
        {
            if (invisibilityCount > 0 == hidden) return;
            hidden = !hidden;
            if (hidden) shown = new bool[baseRendererInfos.Length];
            for (int i = 0; i < baseRendererInfos.Length && i < shown.Length; i++)
            {
                var renderer = baseRendererInfos[i].renderer;
                if (!renderer) continue;
                if (hidden) { shown[i] = renderer.enabled; renderer.enabled = false; }
                else renderer.enabled = shown[i];
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex >= 0 && skinIndex < skins.Length) skins[skinIndex].Apply(gameObject);
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        List<(int[] path, bool active)> activations;
        List<(int[] path, CharacterModel.RendererInfo info)> renderers;

        // Records each activation and renderer as a child-index path from rootObject, so the skin applies to any copy of the model.
        public IEnumerator BakeAsync()
        {
            activations = new List<(int[], bool)>();
            renderers = new List<(int[], CharacterModel.RendererInfo)>();
            foreach (var a in skinDefParams.gameObjectActivations) if (a.gameObject && PathTo(a.gameObject.transform) is { } path) activations.Add((path, a.shouldActivate));
            foreach (var r in skinDefParams.rendererInfos) if (r.renderer && PathTo(r.renderer.transform) is { } path) renderers.Add((path, r));
            yield break;
        }
        int[] PathTo(Transform target)
        {
            var path = new List<int>();
            for (var t = target; t; t = t.parent)
            {
                if (t == rootObject.transform) { path.Reverse(); return path.ToArray(); }
                if (!t.parent) break;
                for (int i = 0; i < t.parent.childCount; i++) if (t.parent.GetChild(i) == t) { path.Add(i); break; }
            }
            return null;
        }
        static Transform Follow(Transform root, int[] path)
        {
            foreach (int i in path) { if (i >= root.childCount) return null; root = root.GetChild(i); }
            return root;
        }
        // The skin must be baked first.
        public void Apply(GameObject model)
        {
            foreach (var (path, active) in activations) Follow(model.transform, path)?.gameObject.SetActive(active);
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var (path, baked) in renderers)
            {
                var info = baked;
                info.renderer = Follow(model.transform, path)?.GetComponent<Renderer>();
                if (!info.renderer) continue;
                if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
                infos.Add(info);
            }
            var characterModel = model.GetComponent<CharacterModel>();
            if (characterModel && infos.Count > 0) characterModel.baseRendererInfos = infos.ToArray();
        }
    }
}
