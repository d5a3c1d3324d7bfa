/*
 * This skill state throws one volley of fifteen knives at 45% of a duration scaled by attack
 * speed, then returns to the main state at the end of that duration. From entry to exit it keeps
 * the visual driver's barrage aim in sync with the aim ray, ending it in OnExit. Fire finds a
 * focus distance: first the nearest world hit within 120, then the nearest living enemy in front
 * of that. Every knife spawns just ahead of the aim origin and converges on a jittered point
 * around that focus. Only the authority fires and ends the state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using BepInEx.Logging;

namespace EyesOfHeavenDio
{
    public sealed class DioKnives : BaseSkillState
    {
        private float duration;
        private bool fired;

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(2f);
            duration = DioPlugin.MoveDuration(0.75f, attackSpeedStat);
            GetComponent<DioVisualDriver>()?.Action("_spa_02", duration, true, false);
            GetComponent<DioVisualDriver>()?.BeginBarrageAim(new Ray(characterBody.corePosition + Vector3.up * 0.45f, GetAimRay().direction));
        }

        private void Fire()
        {
            Ray aim = GetAimRay();
            DioFeedback.Sound(gameObject, "swing");
            GetComponent<DioAttackVoice>()?.Play(false);
            // Used as the focus distance when nothing is in the way.
            float aimDistance = 120f;
            RaycastHit wall;
            if (Physics.Raycast(aim, out wall, aimDistance,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                aimDistance = wall.distance;
            }
            foreach (RaycastHit possibleTarget in Physics.RaycastAll(
                aim, aimDistance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = possibleTarget.collider.GetComponent<HurtBox>();
                HealthComponent health = box ? box.healthComponent : null;
                if (health && health.alive && health != characterBody.healthComponent &&
                    health.body && health.body.teamComponent &&
                    health.body.teamComponent.teamIndex != GetTeam())
                {
                    // The nearest enemy in front of the wall shortens the focus distance.
                    aimDistance = Mathf.Min(aimDistance, possibleTarget.distance);
                }
            }
            // The floor of 0.2 keeps the target point off the ray origin.
            Vector3 targetPoint = aim.GetPoint(Mathf.Max(0.2f, aimDistance));
            Quaternion basis = Util.QuaternionSafeLookRotation(aim.direction);
            for (int i = 0; i < 15; i++)
            {
                Vector2 scatter = Random.insideUnitCircle;
                // A deep group, not one widening toward the camera: each knife
                // contacts the wall with its own small final offset.
                Vector3 spawn = aim.origin + basis * new Vector3(
                    scatter.x * 1.1f, scatter.y * 0.7f, Mathf.Min(Random.Range(0.7f, 1.6f), aimDistance * 0.3f));
                Vector3 spawnDelta = spawn - aim.origin;
                if (Physics.Raycast(aim.origin, spawnDelta.normalized, out RaycastHit wallHit,
                    spawnDelta.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // Pulls the spawn back to 0.2 before any wall between the origin and the
                    // spawn, so the knife does not start behind geometry.
                    spawn = aim.origin + spawnDelta.normalized * Mathf.Max(0f, wallHit.distance - 0.2f);
                }
                Vector2 focus = Random.insideUnitCircle * 0.55f;
                // Each knife aims within 0.55 of the target point, in the plane facing the aim
                // direction.
                Vector3 aimPoint = targetPoint + basis * new Vector3(focus.x, focus.y, 0f);
                // Each knife deals 1.8× damage and rolls crit on its own.
                DioKnife.Launch(gameObject, spawn, (aimPoint - spawn).normalized, damageStat * 1.8f, RollCrit());
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs on every instance, not only the authority, so remote visuals follow the aim
            // too.
            GetComponent<DioVisualDriver>()?.SetBarrageAim(new Ray(characterBody.corePosition + Vector3.up * 0.45f, GetAimRay().direction));
            if (isAuthority && !fired && fixedAge >= duration * 0.45f)
            {
                fired = true;
                Fire();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            GetComponent<DioVisualDriver>()?.EndBarrageAim();
            base.OnExit();
        }
    }
}
