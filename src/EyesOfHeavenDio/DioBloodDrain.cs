/*
 * A grab skill. At 0.3 s the server casts a short zero-damage bullet; the first living, non-player
 * enemy hit that is not already held is pinned by a DioGrabHold and posed against by a
 * DioDrainPose, and the user is healed to full. While the hold lasts, the server deals six damage
 * ticks 0.25 s apart and heals to full again after the sixth. The authority picks the exit time,
 * and OnExit removes the pose and releases the hold.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EyesOfHeavenDio
{
    public sealed class DioBloodDrain : BaseSkillState
    {
        private bool fired;
        private DioGrabHold hold;
        private DioDrainPose grabPose;
        private float caughtAt;
        private float nextDrain;
        private int ticks;
        private bool crit;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(2.5f, false);
            GetComponent<DioVisualDriver>()?.Action("_atk_l2", 2.1f, false, false);
            DioFeedback.Sound(gameObject, "swing", 0.8f);
            // Crit is rolled once, so all six ticks share it.
            crit = RollCrit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && !fired && fixedAge >= 0.3f)
            {
                fired = true;
                var ray = GetAimRay();
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = ray.origin,
                    aimVector = ray.direction,
                    maxDistance = 5f,
                    radius = 0.8f,
                    damage = 0f,
                    procCoefficient = 0f,
                    bulletCount = 1,
                    hitCallback = (BulletAttack attack, ref BulletAttack.BulletHit hit) =>
                    {
                        var health = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
                        var target = health ? health.body : null;
                        // Skipping targets that already carry a DioGrabHold keeps any victim from
                        // being grabbed twice.
                        if (target && health.alive && !target.isPlayerControlled && target.teamComponent &&
                            target.teamComponent.teamIndex != GetTeam() && !target.GetComponent<DioGrabHold>())
                        {
                            hold = target.gameObject.AddComponent<DioGrabHold>();
                            hold.Begin(characterBody, target, ray.direction, false, 2f);
                            grabPose = gameObject.AddComponent<DioDrainPose>();
                            grabPose.Begin(target);
                            caughtAt = fixedAge;
                            // The callback runs inside Fire during this same FixedUpdate, so the
                            // first tick lands at once. The ticks fall at caughtAt + 0, 0.25 …
                            // 1.25, all before the exit at caughtAt + 1.5.
                            nextDrain = fixedAge;
                            HealToFull();
                            DioFeedback.Sound(gameObject, "blood-drain-voice", 1f);
                            DioFeedback.Impact(target.corePosition, 1.4f, true);
                        }
                        return hit.collider == null;
                    }
                }.Fire();
            }
            // Ticks stop early if the hold is gone or the victim dies; the cap of 6 ends them
            // otherwise.
            if (NetworkServer.active && hold && hold.Victim && hold.Victim.healthComponent.alive &&
                fixedAge >= nextDrain && ticks < 6)
            {
                var victim = hold.Victim;
                ticks++;
                nextDrain += 0.25f;
                DioFeedback.Impact(victim.corePosition, 0.65f, true);
                victim.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageStat,
                    crit = crit,
                    procCoefficient = 0.2f,
                    position = victim.corePosition
                });
                if (ticks == 6) HealToFull();
            }
            // The hold lasts 1.5 s after a catch. A miss ends at 1.1 s. A client authority never
            // sees the server's catch, so it waits out a catch at 0.3 s: 1.8 s.
            if (isAuthority && (hold && fixedAge >= caughtAt + 1.5f || !hold && fixedAge >= (NetworkServer.active ? 1.1f : 1.8f)))
                outer.SetNextStateToMain();
        }

        private void HealToFull()
        {
            var health = characterBody.healthComponent;
            // The heal amount is the missing health, floored at 0, so a body already at full
            // health is healed by nothing.
            if (health && health.alive)
                health.Heal(Mathf.Max(0f, health.fullHealth - health.health), default(ProcChainMask), true);
        }

        public override void OnExit()
        {
            if (grabPose)
            {
                // The pose is disabled before Destroy so that its OnDisable restores the animation
                // and rotation immediately rather than at the end of the frame.
                grabPose.enabled = false;
                Destroy(grabPose);
            }
            if (hold)
            {
                // The victim is released before the component that holds it is destroyed.
                hold.Release();
                Destroy(hold);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
