// Stand-in for the game's skill system: SkillDef, SkillFamily, SkillLocator and GenericSkill (stock, cooldown recharge,
// activation of the def's state on the named EntityStateMachine at the def's interrupt priority).
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, cancelSprintingOnActivation = true, isCombatSkill = true, mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; }
        public Variant[] variants = new Variant[0];
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[0].skillDef : null;
    }
}

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] SkillFamily _skillFamily;
        SkillDef assigned;
        public int stock;
        public float rechargeStopwatch;
        public SkillFamily skillFamily => _skillFamily;
        // The family's default variant; a newly assigned def restocks (fullRestockOnAssign) and restarts the cooldown.
        public SkillDef skillDef
        {
            get
            {
                var def = _skillFamily ? _skillFamily.defaultSkillDef : null;
                if (def != assigned) { assigned = def; stock = def && def.fullRestockOnAssign ? def.baseMaxStock : 0; rechargeStopwatch = 0f; }
                return def;
            }
        }
        public float cooldownRemaining { get { var def = skillDef; return def && stock < def.baseMaxStock ? Mathf.Max(0f, def.baseRechargeInterval - rechargeStopwatch) : 0f; } }

        void FixedUpdate()
        {
            var def = skillDef;
            if (!def || stock >= def.baseMaxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < def.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Mathf.Min(def.baseMaxStock, stock + def.rechargeStock);
        }
        EntityStateMachine Machine(SkillDef def)
        {
            foreach (var machine in GetComponents<EntityStateMachine>()) if (machine.customName == def.activationStateMachineName) return machine;
            return null;
        }
        public bool CanExecute()
        {
            var def = skillDef;
            var machine = def ? Machine(def) : null;
            return machine && stock >= def.requiredStock && machine.CanInterrupt(def.interruptPriority);
        }
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            var def = skillDef;
            if (!Machine(def).SetInterruptState(EntityStateMachine.Create(def.activationState), def.interruptPriority)) return false;
            stock -= def.stockToConsume;
            return true;
        }
    }
}
