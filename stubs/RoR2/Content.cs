// Stand-in for the game's content loading: ContentManager (collects the providers and runs their coroutines to the end),
// ContentPack, SurvivorDef, and BodyFactory, which builds the generic survivor body the game's addressable "...Body.prefab" keys serve.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new();
        public readonly NamedAssetCollection<Skills.SkillDef> skillDefs = new();
        public readonly NamedAssetCollection<Skills.SkillFamily> skillFamilies = new();
        public readonly NamedAssetCollection<Type> entityStateTypes = new();
        // Only the survivors are read back (ContentManager.survivorDefs).
        public static void Copy(ContentPack src, ContentPack dest) => dest.survivorDefs.Add(src.survivorDefs.ToArray());
    }

    public interface IContentPackProvider
    {
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    /// <summary>
    /// ReportProgress has an empty body in this stub, so the fractions that providers pass are
    /// dropped. In the game, they drive the content loading progress.
    /// </summary>
    public class ContentLoadArgs { public void ReportProgress(float fraction) { } }
    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class GetContentPackAsyncArgs : ContentLoadArgs { public ContentPack output; }
    public class FinalizeAsyncArgs : ContentLoadArgs { }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static readonly List<ContentPack> loadedContentPacks = new List<ContentPack>();
        public static SurvivorDef[] survivorDefs => loadedContentPacks.SelectMany(p => p.survivorDefs).ToArray();

        // The host's loading call: every phase of every provider runs to its end before the next phase; exceptions propagate.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            loadedContentPacks.Clear();
            foreach (var provider in providers) Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Run(provider.GenerateContentPackAsync(args));
                loadedContentPacks.Add(args.output);
            }
            foreach (var provider in providers) Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
        }
        // Steps a coroutine synchronously, descending into yielded IEnumerators (nested coroutines, asset load handles).
        static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
        }
    }
}

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class BodyFactory
    {
        static GameObject holder;
        // Builds a generic survivor body for an addressable key such as "RoR2/Base/Merc/MercBody.prefab". The body is kept
        // under an inactive holder, like a prefab asset: it never runs, and Instantiate without a parent gives a live copy.
        public static GameObject Create(string key)
        {
            if (!holder) { holder = new GameObject("BodyPrefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            string name = System.IO.Path.GetFileNameWithoutExtension(key);
            var body = new GameObject(name);
            body.transform.SetParent(holder.transform, false);
            body.AddComponent<NetworkIdentity>();
            var characterBody = body.AddComponent<CharacterBody>();
            var health = body.AddComponent<HealthComponent>();
            body.AddComponent<TeamComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            body.AddComponent<CharacterMotor>();
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = .5f; capsule.height = 2f;
            var skills = body.AddComponent<SkillLocator>();
            skills.primary = body.AddComponent<GenericSkill>(); skills.secondary = body.AddComponent<GenericSkill>();
            skills.utility = body.AddComponent<GenericSkill>(); skills.special = body.AddComponent<GenericSkill>();
            var main = body.AddComponent<EntityStateMachine>();
            main.customName = "Body"; main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = body.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon"; weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));

            // The model's origin is at the feet, one metre below the body's centre.
            var model = new GameObject("mdl" + (name.EndsWith("Body") ? name.Substring(0, name.Length - 4) : name));
            model.transform.SetParent(body.transform, false);
            model.transform.localPosition = new Vector3(0f, -1f, 0f);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            body.AddComponent<CharacterDirection>().targetTransform = model.transform;
            model.AddComponent<CharacterModel>();
            var box = new GameObject("HurtBox");
            box.layer = LayerIndex.entityPrecise.intVal;
            box.transform.SetParent(model.transform, false);
            box.transform.localPosition = new Vector3(0f, 1f, 0f);
            var shape = box.AddComponent<CapsuleCollider>();
            shape.radius = .5f; shape.height = 2f;
            characterBody.mainHurtBox = box.AddComponent<HurtBox>();
            characterBody.mainHurtBox.healthComponent = health;
            return body;
        }
    }
}
