/*
 * Supplies the DIO survivor as a content pack. LoadStaticContentAsync loads the Merc body prefab,
 * a material and an impact effect through Addressables, then clones the prefab under a hidden
 * holder. It gives the clone its own network asset id, changes its stats, adds DIO's components,
 * replaces its four skill families and bakes its skins. A survivor def with its own display model
 * follows, and everything is added to the pack. GenerateContentPackAsync copies that pack into the
 * output, so it depends on the loading step having filled it.
 */
using System.Collections;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EyesOfHeavenDio
{
    internal sealed class DioContent : IContentPackProvider
    {
        internal static GameObject PunchImpact;
        readonly ContentPack pack = new ContentPack();
        GameObject holder;
        public string identifier => DioPlugin.Id;
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            var operation = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab");
            yield return operation;
            // A missing body or material throws and stops the load.
            if (!operation.Result) throw new System.InvalidOperationException("MercBody could not be loaded.");
            var materialOperation = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>("RoR2/Base/Merc/matMerc.mat");
            yield return materialOperation;
            if (!materialOperation.Result) throw new System.InvalidOperationException("RoR2 character material is unavailable.");
            DioAssets.Load(materialOperation.Result);
            var impact = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Loader/ImpactLoaderFistSmall.prefab");
            yield return impact;
            // Unlike the two loads above, this result is stored without a check.
            PunchImpact = impact.Result;

            holder = new GameObject("DioPrefabStorage");
            // Children of an inactive parent stay inactive, so the cloned prefab's components do
            // not run; the holder also persists across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var prefab = UnityEngine.Object.Instantiate(operation.Result, holder.transform);
            prefab.name = "EOHDioBody";
            // Without this, the clone would keep Merc's asset id on the network; a separate id
            // lets spawn messages refer to the DIO prefab.
            var identityField = typeof(NetworkIdentity).GetField("m_AssetId", BindingFlags.NonPublic | BindingFlags.Instance);
            identityField.SetValue(prefab.GetComponent<NetworkIdentity>(), NetworkHash128.Parse("04dab906e13c42a1af117c828410d104"));
            var body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = "DIO (EOH Prototype)"; body.subtitleNameToken = "The World";
            body.portraitIcon = DioUi.Texture("DioPortrait");
            body.baseMaxHealth = 140f; body.levelMaxHealth = 42f; body.baseDamage = 12f; body.levelDamage = 2.4f;
            // These two multiply Merc's existing values by 1.15 and 1.25, while the stats above
            // are replaced outright.
            body.baseMoveSpeed *= 1.15f; body.sprintingSpeedMultiplier *= 1.25f;
            body.bodyColor = new Color(1f, .8f, .1f);
            prefab.AddComponent<DioNetworkPresentation>();
            prefab.AddComponent<DioComboTracker>();
            prefab.AddComponent<DioAttackVoice>();
            prefab.AddComponent<DioDeathVoice>();
            prefab.AddComponent<DioExtraMoves>();
            prefab.AddComponent<DioStandJump>();
            DioAssets.Attach(prefab);
            prefab.AddComponent<DioStandGuard>();
            // The loop yields on each skin's bake in turn, so loading waits for all of them.
            foreach (var skin in prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins)
                yield return skin.BakeAsync();
            var locator = prefab.GetComponent<SkillLocator>();
            // The primary has no cooldown and does not need a fresh press, so holding the button
            // repeats it; the other three need a new press each time.
            SetSkill(locator.primary, "DIO Combo", "Five heavy strikes with extended reach. Deal 280% damage per strike and 700% on the launching finisher.", typeof(DioPunch), 0f, false);
            SetSkill(locator.secondary, "Knife Volley", "Fifteen traveling knives, 180% damage each, thrown from irregular positions toward a shared crosshair target. Knives hang in stopped time.", typeof(DioKnives), 4f, true);
            SetSkill(locator.utility, "Time Skip", "Teleport toward your crosshair up to 80 meters, stopping before terrain or an aimed enemy. The World delivers a heavy arrival punch for 1000% damage with strong knockback.", typeof(DioDash), 6f, true);
            SetSkill(locator.special, "The World", "Stop enemies, projectiles, particles and animations across the stage for 5 seconds at level 1, plus 1 second per additional level. DIO and teammates remain free to act.", typeof(DioTimeStop), 20f, true);

            var survivor = ScriptableObject.CreateInstance<SurvivorDef>(); survivor.name = "EOHDioSurvivor";
            survivor.bodyPrefab = prefab;
            survivor.displayPrefab = new GameObject("EOHDioDisplay");
            survivor.displayPrefab.transform.SetParent(holder.transform, false);
            DioAssets.CreateSkins(survivor.displayPrefab, true);
            foreach (var skin in survivor.displayPrefab.GetComponent<ModelSkinController>().skins) yield return skin.BakeAsync();
            survivor.displayNameToken = "DIO (EOH Prototype)";
            survivor.descriptionToken = "DIO and The World. Independent survivor using Eyes of Heaven models and animations. Development build: moveset integration and single-player validation in progress.";
            survivor.outroFlavorToken = "And time moves once more."; survivor.primaryColor = body.bodyColor; survivor.desiredSortPosition = 100f;

            pack.bodyPrefabs.Add(new[] { prefab });
            pack.survivorDefs.Add(new[] { survivor });
            // The listed state types are registered with the game here.
            pack.entityStateTypes.Add(new[] { typeof(DioPunch), typeof(DioKnives), typeof(DioDash), typeof(DioTimeStop), typeof(DioBarrage), typeof(DioBloodDrain), typeof(DioRoadRoller), typeof(DioExKnives), typeof(DioStandBlock) });
            DioPlugin.Log.LogInfo("DIO content loaded: survivor, four skills, four entity states.");
            args.ReportProgress(1f);
        }
        /// <summary>
        /// Each call builds one SkillDef and a family containing only that skill, puts the family
        /// into the slot's private _skillFamily field by reflection, and adds both to the pack.
        /// Names lose their spaces, so "Knife Volley" becomes "KnifeVolley" and its family
        /// "EOHKnifeVolleyFamily".
        /// </summary>
        void SetSkill(GenericSkill slot, string name, string description, System.Type state, float cooldown, bool press)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>(); def.name = name.Replace(" ", "");
            def.skillName = name; def.skillNameToken = name; def.skillDescriptionToken = description;
            def.activationState = new SerializableEntityStateType(state); def.activationStateMachineName = "Weapon";
            // DioPunch gets InterruptPriority.Skill, and every other state passed here gets
            // PrioritySkill.
            def.interruptPriority = state == typeof(DioPunch) ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
            // Each skill holds, recharges, requires and uses exactly one stock.
            def.baseRechargeInterval = cooldown; def.baseMaxStock = def.rechargeStock = def.requiredStock = def.stockToConsume = 1;
            def.fullRestockOnAssign = true; def.cancelSprintingOnActivation = true; def.isCombatSkill = true; def.mustKeyPress = press;
            def.keywordTokens = new string[0]; def.icon = DioUi.SkillIcon(state);
            var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = "EOH" + name.Replace(" ", "") + "Family";
            family.variants = new SkillFamily.Variant[] { new SkillFamily.Variant { skillDef = def } };
            var field = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance);
            field.SetValue(slot, family); pack.skillDefs.Add(new[] { def }); pack.skillFamilies.Add(new[] { family });
        }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }
}
