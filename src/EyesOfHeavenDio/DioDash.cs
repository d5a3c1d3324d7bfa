/*
 * On the authority, this skill state teleports the character along the aim ray captured at entry,
 * stopping short of world geometry or the nearest enemy on that ray. It then fires a blast punch
 * in the same direction and returns to the main state. Three timestamps drive it: teleport at 0.18
 * s, punch at 0.48 s, and exit at 0.98 s plus any hit pause. The teleported and punched flags make
 * each event happen once. impactPause pushes the exit back when the punch lands.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    public sealed class DioDash : BaseSkillState
    {
        private bool teleported;
        private bool punched;
        private float impactPause;
        /// <summary>
        /// Captured once in OnEnter, so turning the camera afterwards changes neither the teleport
        /// line nor the punch direction.
        /// </summary>
        private Ray aim;

        public override void OnEnter()
        {
            base.OnEnter();
            aim = GetAimRay();
            StartAimMode(1f);
            GetComponent<DioVisualDriver>()?.Action("_sty_01_str", 0.6f, true, false);
            DioFeedback.TimePulse(gameObject, characterBody.corePosition, isAuthority, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Non-authority instances stop here, so the teleport, the punch and the state exit are
            // all driven only by the authority.
            if (!isAuthority) return;
            if (!teleported && fixedAge >= 0.18f)
            {
                teleported = true;
                Vector3 previous = transform.position;
                // Keeps the core's height above the transform so the rings at the destination
                // appear at core height rather than at the feet.
                Vector3 localOffset = characterBody.corePosition - previous;
                Vector3 destination = aim.origin + aim.direction * DioPlugin.TimeSkipRange.Value;
                if (Physics.Raycast(aim, out RaycastHit hit, DioPlugin.TimeSkipRange.Value,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // Lifts the landing point by the core-to-foot height, at least 0.5, and moves
                    // it 0.15 off the surface. For example, a core 1.2 above the feet lands 1.2
                    // above the hit point.
                    destination = hit.point + Vector3.up * Mathf.Max(0.5f, characterBody.corePosition.y - characterBody.footPosition.y) + hit.normal * 0.15f;
                }
                // A missed raycast leaves hit.collider null. In that case the enemy search covers
                // the full range; otherwise it stops at the wall, so enemies behind it are
                // ignored.
                float maximum = hit.collider ? hit.distance : DioPlugin.TimeSkipRange.Value;
                foreach (RaycastHit candidate in Physics.SphereCastAll(aim, 0.7f, maximum,
                    LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox box = candidate.collider.GetComponent<HurtBox>();
                    HealthComponent health = box ? box.healthComponent : null;
                    bool enemy = health && health.alive && health != characterBody.healthComponent && health.body &&
                        health.body.teamComponent && health.body.teamComponent.teamIndex != GetTeam();
                    // Keeps the nearest enemy and stops 2 units before it. An enemy at 10 gives a
                    // stop at 8; one at 1.5 gives the ray origin.
                    if (enemy && candidate.distance < maximum)
                    {
                        maximum = candidate.distance;
                        destination = aim.GetPoint(Mathf.Max(0f, candidate.distance - 2f));
                    }
                }
                Vector3 delta = destination - characterBody.corePosition;
                // The distance is measured from the core but applied from the transform position,
                // and it is capped at the configured range.
                float exactDistance = Mathf.Min(delta.magnitude, DioPlugin.TimeSkipRange.Value);
                Vector3 direction = delta.normalized;
                Vector3 safe = DioSpecialGeometry.SafeExMove(
                    characterBody, previous, previous + direction * exactDistance);
                // Recomputed after SafeExMove so the logged distance is the move actually made.
                exactDistance = Vector3.Distance(previous, safe);
                TeleportHelper.TeleportGameObject(gameObject, safe);
                // Clears momentum so the character does not keep sliding after arriving.
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                DioFeedback.Rings(safe + localOffset);
                GetComponent<DioVisualDriver>()?.Action("_atk_l5", 0.8f, true, false);
                DioFeedback.Sound(gameObject, "stand-swing", 0.9f);
                DioPlugin.Log.LogInfo($"Time skip distance={exactDistance} start={previous} destination={safe}");
            }
            if (teleported && !punched && fixedAge >= 0.48f)
            {
                punched = true;
                DioFeedback.Sound(gameObject, "shift-punch-voice");
                // Centred 2.5 ahead of the core along the entry aim, radius 3.5, 10× damage, with
                // no falloff.
                BlastAttack.Result result = new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = characterBody.corePosition + aim.direction * 2.5f,
                    radius = 3.5f,
                    baseDamage = damageStat * 10f,
                    baseForce = 0f,
                    bonusForce = aim.direction * 1800f + Vector3.up * 250f,
                    impactEffect = EffectCatalog.FindEffectIndexFromPrefab(DioContent.PunchImpact),
                    crit = RollCrit(),
                    procCoefficient = 1f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
                if (result.hitCount > 0)
                {
                    // Extends the exit check below. With a hit, the state ends at 1.18 s instead
                    // of 0.98 s.
                    impactPause = 0.20f;
                    DioFeedback.Impact(characterBody.corePosition + aim.direction * 2.5f, 2f, false);
                    GetComponent<DioVisualDriver>()?.PauseAction(impactPause);
                    DioFeedback.Sound(gameObject, "impact-heavy");
                    AddRecoil(-5f, -1f, -0.6f, 0.6f);
                }
                DioPlugin.Log.LogInfo($"Time skip punch hits={result.hitCount}");
            }
            if (fixedAge >= 0.98f + impactPause) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
