/*
 * This is one step of a five-step melee combo. The authority takes the step from the combo
 * tracker, records the aim direction, and asks the stand controller for a target. Those values,
 * including the locked hurtbox, are serialized so remote instances play the same visuals. When a
 * target exists, the stand carries the punch; otherwise the character punches along the aim. Each
 * tick a clock advances swingAge. While that time crosses the step's contact window, the authority
 * places a box hit volume and fires an OverlapAttack, and the first hit adds a brief pause. The
 * state ends at the chain point while primary is held, at full duration, or when the clock times
 * out.
 */
using EntityStates;
using LocalStandCombat;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EyesOfHeavenDio
{
    public sealed class DioPunch : BaseSkillState
    {
        private float duration;
        private int step;
        private bool fired;
        private float swingAge;
        private float pauseRemaining;
        private bool impactFeedback;
        private GameObject hitVolume;
        private OverlapAttack attack;
        /// <summary>
        /// These are fractions of the duration, one per step. The contact arrays are indexed by
        /// visualStep for hit timing; ChainPoint is indexed by step.
        /// </summary>
        private static readonly float[] ContactStart = { 0.15f, 0.20f, 0.23f, 0.13f, 0.37f };
        private static readonly float[] ContactEnd = { 0.25f, 0.30f, 0.34f, 0.30f, 0.47f };
        private static readonly float[] ChainPoint = { 0.52f, 0.55f, 0.58f, 0.56f, 0.70f };
        private readonly StandAttackClock clock = new StandAttackClock();
        private StandPrimaryController standPrimary;
        private HurtBoxReference lockedTarget;
        private bool targeted;
        private Vector3 punchDirection;
        private int visualStep;

        public override void OnEnter()
        {
            base.OnEnter();
            DioComboTracker tracker = GetComponent<DioComboTracker>();
            standPrimary = StandPrimaryController.Of(gameObject);
            if (isAuthority)
            {
                // Only the authority picks the step. Other instances get it from OnDeserialize,
                // and the clamp below keeps any value inside the five-entry arrays.
                step = tracker.Next();
                punchDirection = GetAimRay().direction;
                HurtBox target = standPrimary.Acquire(GetAimRay());
                targeted = target;
                lockedTarget = HurtBoxReference.FromHurtBox(target);
            }
            step = Mathf.Clamp(step, 0, 4);
            // Targeted steps 0 and 1 borrow the timing of steps 2 and 3. For example, targeted
            // step 1 uses index 3, so contact runs from 0.13 to 0.30.
            visualStep = targeted && step < 2 ? step + 2 : step;
            float[] baseDurations = { 1.10f, 1.15f, 1.25f, 1.30f, 1.60f };
            // Attack speed counts through its square root, capped at 1.25: a speed of 1.44 gives
            // 1.2, and a speed of 4 gives 1.25.
            duration = DioPlugin.MoveDuration(baseDurations[step], Mathf.Min(1.25f, Mathf.Sqrt(Mathf.Max(0.1f, attackSpeedStat))));
            // Extended again by the hit pause when a punch lands.
            tracker.ContinueWindow(duration);
            // The stand gets the target, the entry direction and the contact-start time.
            if (targeted) standPrimary.Begin(lockedTarget.ResolveHurtBox(), punchDirection, duration * ContactStart[visualStep]);
            if (targeted) GetComponent<DioVisualDriver>()?.IndependentPrimary(duration, step);
            else
            {
                // Animation names are built from step + 1, so step 2 plays "_atk_l3"; steps 2 and
                // up also show the stand punch.
                GetComponent<DioVisualDriver>()?.Action("_atk_l" + (step + 1), duration, step >= 2, false);
                if (step >= 2) GetComponent<DioVisualDriver>()?.StandPunch(duration, step);
            }
            if (!targeted) StartAimMode(1f);
            if (isAuthority)
            {
                // The hit volume and the attack exist only on the authority, and OnExit destroys
                // the volume.
                hitVolume = new GameObject("DioMeleeVolume");
                HitBoxGroup group = hitVolume.AddComponent<HitBoxGroup>();
                group.groupName = "DioPunch";
                group.hitBoxes = new[] { hitVolume.AddComponent<HitBox>() };
                attack = new OverlapAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    hitBoxGroup = group,
                    damage = damageStat * (step == 4 ? 7f : 2.8f),
                    pushAwayForce = step == 4 ? 1400f : 120f,
                    forceVector = step == 4 ? Vector3.up * 500f : Vector3.zero,
                    isCrit = RollCrit(),
                    procCoefficient = 1f,
                    hitEffectPrefab = DioContent.PunchImpact,
                    attackerFiltering = AttackerFiltering.NeverHitSelf | AttackerFiltering.AlwaysHit,
                    filterCallback = delegate (OverlapAttack.OverlapAttackFilterStruct target)
                    {
                        // Rejects dead targets, self, targets without a body or team, and
                        // teammates. Untargeted punches also need a clear world line from core to
                        // core, so walls block them.
                        HealthComponent health = target.healthComponent;
                        if (!health || !health.alive || health == characterBody.healthComponent ||
                            !health.body || !health.body.teamComponent || health.body.teamComponent.teamIndex == GetTeam())
                        {
                            return false;
                        }
                        if (targeted) return standPrimary.CanHit(health);
                        Vector3 origin = characterBody.corePosition;
                        Vector3 targetPoint = health.body.corePosition;
                        return !Physics.Linecast(origin, targetPoint,
                            LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore);
                    }
                };
            }
            DioPlugin.Log.LogInfo($"M1 begin step={step + 1} duration={duration} time={Time.time}");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The stand keeps ticking during the hit pause.
            if (targeted) standPrimary.Tick(Time.fixedDeltaTime);
            if (pauseRemaining > 0f)
            {
                // During a pause swingAge is frozen, so the visual time is given the same value
                // twice.
                pauseRemaining = Mathf.Max(0f, pauseRemaining - Time.fixedDeltaTime);
                if (targeted) GetComponent<DioVisualDriver>()?.PrimaryTime(swingAge, swingAge);
                return;
            }
            float previous = swingAge;
            // The clock is told the contact-start time and whether the stand is active and has
            // arrived.
            swingAge = clock.Advance(Time.fixedDeltaTime, duration * ContactStart[visualStep], targeted && standPrimary.Active, targeted && standPrimary.Arrived);
            if (targeted) GetComponent<DioVisualDriver>()?.PrimaryTime(previous, swingAge);
            if (clock.TimedOut)
            {
                // On timeout the stand is released, and the authority moves to the main state.
                standPrimary.Release();
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            if (!targeted && step >= 2)
            {
                float normalized = swingAge / duration;
                // Strength rises smoothly to 1 until contact start, holds until contact end, then
                // falls over 0.2 of normalized time. For step 2 it reaches 0 at 0.54.
                float strength = normalized < ContactStart[step] ? Mathf.SmoothStep(0f, 1f, normalized / ContactStart[step]) : 1f - Mathf.SmoothStep(0f, 1f, (normalized - ContactEnd[step]) / 0.20f);
                GetComponent<DioVisualDriver>()?.AimPunch(new Ray(characterBody.corePosition, GetAimRay().direction), strength);
            }
            // The attack can fire on every tick that crosses the window; the fired flag keeps the
            // swing sound and voice to one.
            if (isAuthority && StandPrimaryRules.CrossesContact(previous, swingAge, duration, ContactStart[visualStep], ContactEnd[visualStep]))
            {
                if (!fired)
                {
                    fired = true;
                    DioFeedback.Sound(gameObject, step >= 2 ? "stand-swing" : "swing", 0.8f);
                    GetComponent<DioAttackVoice>()?.Play(step == 4);
                }
                // A targeted punch uses the stand's pose and a 3.5-long box. An untargeted one
                // uses the core and aim, 7 long for stand steps and 6 otherwise.
                Vector3 facing = targeted ? standPrimary.Direction : GetAimRay().direction.normalized;
                Vector3 center = targeted ? standPrimary.Position : characterBody.corePosition;
                float length = targeted ? 3.5f : step >= 2 ? 7f : 6f;
                // Centring the box half its length ahead makes it span from the centre out to the
                // full length.
                hitVolume.transform.SetPositionAndRotation(
                    center + facing * (length * 0.5f),
                    Util.QuaternionSafeLookRotation(facing));
                hitVolume.transform.localScale = new Vector3(3f, 3f, length);
                // A targeted punch waits for the stand to arrive; Fire reports whether anything
                // was hit.
                if ((!targeted || standPrimary.Arrived) && attack.Fire())
                {
                    if (!impactFeedback)
                    {
                        impactFeedback = true;
                        DioFeedback.Impact(center + facing * (targeted ? StandPrimaryRules.Standoff : 3f), step == 4 ? 1.5f : 0.8f, false);
                        // The pause is 0 when targeted, 0.1 for the finisher and 0.045 otherwise,
                        // and the combo window grows by the same amount.
                        pauseRemaining = targeted ? 0f : step == 4 ? 0.10f : 0.045f;
                        DioFeedback.Sound(gameObject, step == 4 ? "impact-heavy" : "impact");
                        GetComponent<DioVisualDriver>()?.PauseAction(pauseRemaining);
                        GetComponent<DioComboTracker>()?.ContinueWindow(duration + pauseRemaining);
                        AddRecoil(step == 4 ? -4f : -1.5f, -0.5f, -0.5f, 0.5f);
                    }
                    DioPlugin.Log.LogInfo($"M1 contact step={step + 1} normalizedTime={swingAge / duration} time={Time.time}");
                }
            }
            bool continueHeld = inputBank && inputBank.skill1.down;
            // Holding primary ends the step early at its chain point, for example at 0.52 of the
            // duration for step 0.
            float finishTime = duration * (continueHeld ? ChainPoint[step] : 1f);
            if (isAuthority && swingAge >= finishTime) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (standPrimary && targeted) standPrimary.Release();
            GetComponent<DioVisualDriver>()?.EndPunch();
            if (hitVolume) Destroy(hitVolume);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order must match the read order in OnDeserialize.
            writer.Write(step);
            writer.Write(targeted);
            writer.Write(lockedTarget);
            writer.Write(punchDirection);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadInt32();
            targeted = reader.ReadBoolean();
            lockedTarget = reader.ReadHurtBoxReference();
            punchDirection = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
