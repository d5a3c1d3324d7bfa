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
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock, rechargeStock, requiredStock, stockToConsume;
        public bool fullRestockOnAssign, cancelSprintingOnActivation, isCombatSkill, mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; }
        public Variant[] variants;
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
        // The family's default (first) variant; a newly assigned def restocks and restarts the cooldown.
        public SkillDef skillDef
        {
            get
            {
                var def = _skillFamily ? _skillFamily.variants[0].skillDef : null;
                if (def != assigned) { assigned = def; stock = def ? def.baseMaxStock : 0; rechargeStopwatch = 0f; }
                return def;
            }
        }

        void FixedUpdate()
        {
            var def = skillDef;
            if (!def || stock >= def.baseMaxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < def.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Mathf.Min(def.baseMaxStock, stock + def.rechargeStock);
        }
        // With stock, and when the named machine's state allows the interrupt, queues the def's state there and takes the stock.
        public void ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || stock < def.requiredStock) return;
            foreach (var machine in GetComponents<EntityStateMachine>())
            {
                if (machine.customName != def.activationStateMachineName) continue;
                if (!machine.CanInterrupt(def.interruptPriority)) return;
                machine.SetNextState(EntityStateMachine.Create(def.activationState));
                stock -= def.stockToConsume;
                return;
            }
        }
    }
}
