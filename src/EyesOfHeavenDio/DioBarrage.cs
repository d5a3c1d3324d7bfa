/*
 * A skill state that lands a run of punches timed to the barrage sound, ending with a heavier
 * finisher. OnEnter sizes the state from the clip length and starts the sound, a looping animation
 * and aim tracking. FixedUpdate schedules punches evenly against the audio's playback position,
 * and the authority fires a short bullet for each punch. OnExit destroys the sound object and
 * plays the end pose.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    public sealed class DioBarrage : BaseSkillState
    {
        private int punches;
        private int totalPunches;
        private float duration;
        private float finisherTime;
        private float audioAge;
        private DioAudioPlayback barrageAudio;

        public override void OnEnter()
        {
            base.OnEnter();
            var songLength = DioFeedback.ClipDuration("barrage", 4.4f);
            duration = songLength + 0.25f;
            finisherTime = songLength + 0.1f;
            // Punches are spaced about 0.156 s apart. With the default 4.4 s clip, finisherTime is
            // 4.5, and (4.5 - 0.28) / 0.156 = 27.05 rounds to 27, so there are 28 punches. The
            // minimum of 2 keeps totalPunches - 1 in FixedUpdate from reaching zero.
            totalPunches = Mathf.Max(2, Mathf.RoundToInt((finisherTime - 0.28f) / 0.156f) + 1);
            barrageAudio = DioFeedback.Sound(gameObject, "barrage", 1f);
            GetComponent<DioVisualDriver>()?.Action("_spa_01_lp", duration + 1f, true, true);
            GetComponent<DioVisualDriver>()?.BeginBarrageAim(GetAimRay());
            StartAimMode(duration + 1f, false);
        }

        public override void Update()
        {
            base.Update();
            GetComponent<DioVisualDriver>()?.SetBarrageAim(GetAimRay());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The audio clock is followed while the playback object exists, which keeps punches on
            // the sound; without it, fixed time is added up. Past duration + 1 s, fixedAge takes
            // over so a stalled audio clock cannot hold the state open.
            audioAge = barrageAudio ? barrageAudio.PlaybackSeconds : audioAge + Time.fixedDeltaTime;
            if (fixedAge > duration + 1f) audioAge = fixedAge;
            // Punch n is due at a point between 0.28 s and finisherTime in proportion to n, so the
            // first lands at 0.28 s and the last at finisherTime. At most one punch fires per
            // tick, so late punches catch up one fixed step at a time.
            var due = Mathf.Lerp(0.28f, finisherTime, punches / (float)(totalPunches - 1));
            if (isAuthority && punches < totalPunches && audioAge >= due)
            {
                // The final punch deals 5x damage with 1200 force, against 1.1x and 30 for each
                // earlier one, and triggers the attack voice.
                var last = ++punches == totalPunches;
                if (last) GetComponent<DioAttackVoice>()?.Play(true);
                var aim = GetAimRay();
                DioFeedback.Sound(gameObject, "stand-swing", 0.12f);
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aim.origin,
                    aimVector = aim.direction,
                    maxDistance = 8f,
                    radius = 1.1f,
                    damage = damageStat * (last ? 5f : 1.1f),
                    force = last ? 1200 : 30,
                    isCrit = RollCrit(),
                    procCoefficient = 0.4f,
                    bulletCount = 1,
                    hitEffectPrefab = null,
                    falloffModel = BulletAttack.FalloffModel.None,
                    hitCallback = (BulletAttack attack, ref BulletAttack.BulletHit hit) =>
                    {
                        // Sound and impact effects play only for a living body on another team.
                        // The default callback still runs for every hit and applies the damage.
                        if (hit.hitHurtBox && hit.hitHurtBox.healthComponent && hit.hitHurtBox.healthComponent.alive &&
                            hit.hitHurtBox.healthComponent.body && hit.hitHurtBox.healthComponent.body.teamComponent &&
                            hit.hitHurtBox.healthComponent.body.teamComponent.teamIndex != GetTeam())
                        {
                            DioFeedback.Sound(gameObject, last ? "impact-heavy" : "impact", 0.55f);
                            DioFeedback.Impact(hit.point, last ? 0.8f : 0.35f, false);
                        }
                        return BulletAttack.defaultHitCallback(attack, ref hit);
                    }
                }.Fire();
            }
            // The state ends once the audio clock reaches duration, 0.15 s after the finisher is
            // due.
            if (isAuthority && audioAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (barrageAudio) Destroy(barrageAudio.gameObject);
            GetComponent<DioVisualDriver>()?.EndBarrageAim();
            GetComponent<DioVisualDriver>()?.Action("_spa_01_ed", 0.15f, true, false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
