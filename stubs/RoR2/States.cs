// Stand-in for the game's entity state system: EntityStateMachine (state, queued next state, interrupt priorities)
// and EntityStates.* (EntityState, BaseState, BaseSkillState, the main body state GenericCharacterMain, Idle).
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType mainStateType;
        public EntityStates.EntityState state { get; private set; }
        EntityStates.EntityState nextState;

        internal static EntityStates.EntityState Create(EntityStates.SerializableEntityStateType type) => (EntityStates.EntityState)Activator.CreateInstance(type.stateType);
        public void SetNextState(EntityStates.EntityState newState) => nextState = newState;
        public void SetNextStateToMain() => SetNextState(Create(mainStateType));
        internal bool CanInterrupt(EntityStates.InterruptPriority priority)
        {
            var current = nextState ?? state;
            return current == null || priority >= current.GetMinimumInterruptPriority();
        }
        public bool SetInterruptState(EntityStates.EntityState newState, EntityStates.InterruptPriority priority)
        {
            if (!CanInterrupt(priority)) return false;
            SetNextState(newState);
            return true;
        }
        void SetState(EntityStates.EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }
        void Start() { if (state == null) SetState(Create(mainStateType)); }
        void FixedUpdate() { if (nextState != null) SetState(nextState); state?.FixedUpdate(); }
        void Update() { if (nextState != null) SetState(nextState); state?.Update(); }
        void OnDestroy() { var last = state; state = null; last?.OnExit(); }
    }
}

namespace EntityStates
{
    /// <summary>
    /// This stub's enum has four members. The game's enum also has Pain, Stun, Frozen and Vehicle
    /// between PrioritySkill and Death, so Death is 3 here instead of 7.
    /// </summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public T GetComponent<T>() => outer.GetComponent<T>();
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public bool isAuthority { get { var body = characterBody; return !body || body.hasEffectiveAuthority; } }
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (body) { damageStat = body.damage; attackSpeedStat = body.attackSpeed; critStat = body.crit; moveSpeedStat = body.moveSpeed; }
        }
        public Ray GetAimRay() => inputBank.GetAimRay();
        // Turns the character to face the aim for the given time.
        protected void StartAimMode(float duration, bool snap = false) => characterDirection.aimUntil = Mathf.Max(characterDirection.aimUntil, Time.time + duration);
        protected bool RollCrit() => UnityEngine.Random.value * 100f < critStat;
        public TeamIndex GetTeam() => characterBody && characterBody.teamComponent ? characterBody.teamComponent.teamIndex : default;
        // Kicks the aim by a random pitch and yaw in degrees (negative pitch is up).
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax)
        {
            var bank = inputBank;
            if (!bank || !isAuthority) return;
            Vector3 aim = bank.aimDirection, right = Vector3.Cross(Vector3.up, aim);
            if (right.sqrMagnitude < 1e-6f) right = transform.right;
            bank.aimDirection = Quaternion.AngleAxis(UnityEngine.Random.Range(horizontalMin, horizontalMax), Vector3.up) * (Quaternion.AngleAxis(UnityEngine.Random.Range(verticalMin, verticalMax), right.normalized) * aim);
        }
    }

    public class BaseSkillState : BaseState { }

    // The body's main state: moves and jumps from the input bank and fires the four skills.
    public class GenericCharacterMain : BaseState
    {
        bool jumpQueued;
        public override void Update()
        {
            base.Update();
            var bank = inputBank;
            if (!isAuthority || !bank) return;
            if (bank.jump.justPressed) jumpQueued = true;
            var skills = skillLocator;
            if (!skills || characterBody && characterBody.allSkillsDisabled) return;
            Fire(skills.primary, bank.skill1); Fire(skills.secondary, bank.skill2); Fire(skills.utility, bank.skill3); Fire(skills.special, bank.skill4);
        }
        static void Fire(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var bank = inputBank;
            var motor = characterMotor;
            if (!isAuthority || !bank || !motor) return;
            Vector3 move = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(bank.moveVector, Vector3.up), 1f);
            var body = characterBody;
            motor.moveDirection = move * (body ? body.moveSpeed : 0f);
            if (jumpQueued && motor.isGrounded) motor.Jump();
            jumpQueued = false;
            if (characterDirection) characterDirection.moveVector = move;
        }
        public override void OnExit()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            base.OnExit();
        }
    }
}
