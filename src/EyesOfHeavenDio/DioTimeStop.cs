/*
 * This skill state plays an optional random voice callout and then the "time-stop-r" cue. When
 * that cue's playback reaches beatTime, it runs the time-stop screen transition on every instance
 * and starts the world freeze on the server. The chosen voice is serialized so remote instances
 * play the same one. Timing follows the audio playback position when a callout exists and falls
 * back to the state's own timer otherwise.
 */
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Logging;

namespace EyesOfHeavenDio
{
    public sealed class DioTimeStop : BaseSkillState
    {
        private float duration;
        private bool fired;
        private DioAudioPlayback callout;
        private float beatTime;
        private float stageAge;
        private float voiceLength;
        private bool voiceStage;
        private string selectedVoice;

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // A null voice is sent as an empty string, which OnEnter treats as unset.
            writer.Write(selectedVoice ?? string.Empty);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            selectedVoice = reader.ReadString();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            beatTime = DioPlugin.TimeStopBassTime.Value;
            // The state runs 0.25 s past the beat.
            duration = beatTime + 0.25f;
            string voice = string.IsNullOrEmpty(selectedVoice) ? DioFeedback.RandomTimeStopVoice() : selectedVoice;
            selectedVoice = voice;
            // With no voice available, the voice stage is skipped and the cue plays at once.
            voiceStage = voice != null;
            voiceLength = voiceStage ? DioFeedback.ClipDuration(voice, 0f) : 0f;
            callout = DioFeedback.Sound(gameObject, voiceStage ? voice : "time-stop-r");
            GetComponent<DioVisualDriver>()?.Action("_sty_01_str", voiceLength + duration, true, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stageAge += Time.fixedDeltaTime;
            float playbackTime = callout ? callout.PlaybackSeconds : stageAge;

            if (voiceStage)
            {
                // Waits for the voice to finish, or 1 s past its length if playback stalls, then
                // swaps to the cue and restarts the stage timer.
                if (playbackTime < voiceLength && stageAge < voiceLength + 1.0f) return;
                if (callout) Destroy(callout.gameObject);
                voiceStage = false;
                stageAge = 0f;
                callout = DioFeedback.Sound(gameObject, "time-stop-r");
                return;
            }
            // If playback stalls more than a second past the duration, the stage timer takes over.
            if (stageAge > duration + 1f) playbackTime = stageAge;
            if (!fired && playbackTime >= beatTime)
            {
                fired = true;
                bool ownerLocal = DioInput.IsLocal(characterBody);
                int level = Mathf.FloorToInt(characterBody.level);
                // The freeze lasts 5 s at level 1, plus 1 s per level, up to 15 s: level 6 gives
                // 10 s, and level 11 or above gives 15 s.
                float screenSeconds = Mathf.Min(15f, 5f + Mathf.Max(0f, level - 1));
                DioFeedback.MainTimeTransition(false, ownerLocal, screenSeconds, true, characterBody);
                // Only the server starts the world freeze.
                if (NetworkServer.active)
                {
                    float seconds = Mathf.Min(15f, 5f + Mathf.Max(0f, level - 1));
                    DioTimeWorld.Begin(characterBody, seconds);
                    DioPlugin.Log.LogInfo("Time stop scaling: level=" +
                        characterBody.level + " duration=" + seconds);
                }
                DioPlugin.Log.LogInfo($"Main time stop bass cue: audio={playbackTime} target={beatTime}");
            }
            if (isAuthority && fired && playbackTime >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // After the beat fires, the cue is left to finish playing.
            if (!fired && callout) Destroy(callout.gameObject);
            base.OnExit();
        }
    }
}
