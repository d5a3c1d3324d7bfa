/*
 * Sets up the mod and implements DIO's Stand guard. The plugin binds config entries, registers two
 * network message types, installs the native input gate and the damage hook, adds the caption
 * component, loads audio and registers a content pack provider. Some of these steps depend on
 * entries bound earlier in Awake. DioStandBlock is a Weapon-machine state that raises
 * DioStandGuard.Blocking and keeps its Facing on the flat aim direction while the block input is
 * held. DioGuardHooks prefixes HealthComponent.TakeDamage and scales the damage of frontal hits on
 * a body whose guard is up.
 */
using System;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio {
    [BepInEx.BepInPlugin(Id, "Eyes of Heaven DIO — Prototype", "3.7.0")]
    [BepInEx.BepInDependency("com.bepis.r2api.networking")]
    public sealed class DioPlugin : BepInEx.BaseUnityPlugin {
        /// <summary>
        /// Also used as the prefix of the Harmony id in DioGuardHooks.
        /// </summary>
        public const string Id = "local.eyesofheaven.dio";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigEntry<bool> GamepadEnabled, Subtitles;
        internal static BepInEx.Configuration.ConfigEntry<int> GamepadIndex;
        internal static BepInEx.Configuration.ConfigEntry<ushort>[] GamepadMoves;
        internal static BepInEx.Configuration.ConfigEntry<float> MoveSpeed, TimeSkipRange, TimeStopBassTime, TimeResumeTickTime, SoundVolume, VoiceVolume, SfxVolume, PartyVolume;
        internal static BepInEx.Configuration.ConfigEntry<bool> SmoothPoses;
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> BarrageKey, DrainKey, StandJumpKey, RoadRollerKey, ExKnivesKey, StandBlockKey;
        /// <summary>
        /// MoveSpeed is only bound inside Awake, so this helper must not run before then. Attack
        /// speed is clamped to at least 0.1 to avoid dividing by zero. Example: 2 seconds at attack
        /// speed 1.5 and multiplier 1 gives 2 / 1.5 ≈ 1.33 seconds.
        /// </summary>
        internal static float MoveDuration(float seconds, float attackSpeed = 1f) { return seconds / (Mathf.Max(0.1f, attackSpeed) * MoveSpeed.Value); }

        void Awake() {
            Log = Logger;
            R2API.Networking.NetworkingAPI.RegisterMessageType<DioSoundMessage>();
            R2API.Networking.NetworkingAPI.RegisterMessageType<DioBarrageTargetMessage>();
            SmoothPoses = Config.Bind("Presentation", "SmoothPoseTransitions", true, "Blend attack and movement poses without changing damage or audio timing.");
            VoiceVolume = Config.Bind("Audio", "VoiceVolume", 1f, new BepInEx.Configuration.ConfigDescription("Voice and mixed callout level, multiplied by SoundVolume.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            SfxVolume = Config.Bind("Audio", "SfxVolume", 1f, new BepInEx.Configuration.ConfigDescription("Impact and movement effects level, multiplied by SoundVolume.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            PartyVolume = Config.Bind("Audio", "OtherPlayerVolume", 0.2f, new BepInEx.Configuration.ConfigDescription("Teammate sounds relative to your own. Fade with distance and stop beyond 80m.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            GamepadEnabled = Config.Bind("Gamepad", "Enabled", true, "Enable XInput extra moves, including Steam Input Xbox emulation. Main skills use the game controller settings.");
            GamepadIndex = Config.Bind("Gamepad", "ControllerIndex", 0, new BepInEx.Configuration.ConfigDescription("XInput controller slot.", new BepInEx.Configuration.AcceptableValueRange<int>(0, 3)));
            string[] labels = { "Barrage", "BloodDrain", "StandJump", "RoadRoller", "ExKnives", "StandBlock" };
            // Each default is a sum of the masks listed in the description, e.g. Barrage = R3
            // (128) + RT (2048).
            ushort[] defaults = { 128 | 2048, 128 | 1024, 64 | 256, 64 | 512, 128 | 512, 128 | 256 };
            GamepadMoves = new BepInEx.Configuration.ConfigEntry<ushort>[defaults.Length];
            // The label order fixes each move's index in GamepadMoves.
            for (int index = 0; index < defaults.Length; index++) GamepadMoves[index] = Config.Bind("Gamepad", labels[index], defaults[index], "XInput mask: L3=64, R3=128, LB=256, RB=512, LT=1024, RT=2048. Add for a chord; 0 disables. Hold the stick click, then the trigger or bumper.");
            BepInEx.Configuration.ConfigEntry<int> triggerChordRevision = Config.Bind("Gamepad", "TriggerChordRevision", 0, "Controller layout migration.");
            // A one-time migration that runs while the saved revision is below 1. Entries still
            // equal to their old default are replaced, while values the user changed are kept.
            if (triggerChordRevision.Value < 1) {
                ushort[] oldDefaults = { 4, 8, 2, 64 | 128, 1, 2 | 128 };
                for (int index = 0; index < defaults.Length; index++) if (GamepadMoves[index].Value == oldDefaults[index]) GamepadMoves[index].Value = defaults[index];
                triggerChordRevision.Value = 1;
            }
            // GamepadEnabled is bound before this, so a failed install can switch the extra pad
            // moves off.
            try { NativeSkillGate.Install(); }
            catch (Exception inputHookFailure) {
                GamepadEnabled.Value = false;
                Logger.LogError("Extra controller moves disabled because native input suppression failed: " + inputHookFailure);
            }
            Subtitles = Config.Bind("Presentation", "EnglishSubtitles", true, "English captions for DIO voice clips. Unverified speech is marked as Japanese dialogue rather than an invented translation.");
            gameObject.AddComponent<DioVoiceCaptions>();
            // Bound after the input gate and caption component are set up, so nothing earlier in
            // Awake may call MoveDuration.
            MoveSpeed = Config.Bind("Combat", "MoveSpeedMultiplier", 1f, new BepInEx.Configuration.ConfigDescription("Animation and attack timing speed. 1 uses the slower default timings; 0.75 is 25% slower; 1.25 is 25% faster. Cooldowns are unchanged.", new BepInEx.Configuration.AcceptableValueRange<float>(0.25f, 2f)));
            TimeSkipRange = Config.Bind("Combat", "TimeSkipRange", 80f, new BepInEx.Configuration.ConfigDescription("Maximum crosshair-aimed teleport distance in meters. Stops before solid terrain.", new BepInEx.Configuration.AcceptableValueRange<float>(10f, 200f)));
            BarrageKey = Config.Bind("Controls", "BarrageKey", KeyCode.V, "Hold for a travelling stand barrage; release to stop. 8 second cooldown after release.");
            DrainKey = Config.Bind("Controls", "BloodDrainKey", KeyCode.B, "Blood drain; 12 second cooldown.");
            StandJumpKey = Config.Bind("Controls", "StandJumpKey", KeyCode.C, "Grounded Stand jump; 8 second cooldown. Hold jump in the air afterward to hover indefinitely.");
            RoadRollerKey = Config.Bind("Controls", "RoadRollerKey", KeyCode.G, "Road Roller ultimate; 45 second cooldown.");
            ExKnivesKey = Config.Bind("Controls", "ExKnivesKey", KeyCode.X, "EX time-skip knife rush; 40 second cooldown. Does not pause the world or take over cameras.");
            StandBlockKey = Config.Bind("Controls", "StandBlockKey", KeyCode.F, "Hold to guard with The World. Reduces frontal attack damage by 90%; rear attacks, damage over time and unblockable damage bypass guard.");
            TimeStopBassTime = Config.Bind("Audio", "MainTimeStopSfxFreezeSeconds", 0.16f, new BepInEx.Configuration.ConfigDescription("Seconds into the main time-stop clip when the first heavy bass impact triggers world suspension and the screen pulse. Independent of attack speed.", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 3f)));
            TimeResumeTickTime = Config.Bind("Audio", "MainTimeResumeTickSeconds", 1.9f, new BepInEx.Configuration.ConfigDescription("Position of the clock-tick onset in the ending clip. The lead-in plays before the world resumes at this playback position.", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 2.8f)));
            SoundVolume = Config.Bind("Audio", "SoundVolume", 0.8f, new BepInEx.Configuration.ConfigDescription("DIO custom sound volume (Windows output, separate from Wwise game volume). 0 mutes custom sounds.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            // Runs after all volume and timing entries above are bound.
            DioFeedback.LoadAudio();
            // An exception thrown here leaves Awake, so the content pack registration below would
            // not happen.
            DioGuardHooks.Install();
            RoR2Application.isModded = true;
            RoR2.ContentManagement.ContentManager.collectContentPackProviders += Collect;
            Logger.LogInfo("DIO build 3.7.0: held 25m Stand targeting, travelling barrages and controller chords. Loaded from " + typeof(DioPlugin).Assembly.Location);
        }
        void Collect(RoR2.ContentManagement.ContentManager.AddContentPackProviderDelegate add) { add(new DioContent()); }
        /// <summary>
        /// Undoes both the content pack subscription and the damage patch.
        /// </summary>
        void OnDestroy() { RoR2.ContentManagement.ContentManager.collectContentPackProviders -= Collect; DioGuardHooks.Dispose(); }
    }

    /// <summary>
    /// On DIO's body: whether The World is guarding and the flat direction it guards.
    /// </summary>
    public sealed class DioStandGuard : MonoBehaviour {
        /// <summary>
        /// Set only by DioStandBlock on enter and exit, and read by the damage hook.
        /// </summary>
        public bool Blocking;
        /// <summary>
        /// Kept flat and normalized by DioStandBlock; the hook compares only its x and z.
        /// </summary>
        public Vector3 Facing = Vector3.forward;
    }

    /// <summary>
    /// Held on the Weapon machine while the block key or pad row 5 is held.
    /// </summary>
    public sealed class DioStandBlock : EntityStates.BaseSkillState {
        DioStandGuard guard;
        DioVisualDriver visual;
        public override void OnEnter() {
            base.OnEnter();
            // Either component may be absent, and every later use checks for null.
            guard = GetComponent<DioStandGuard>(); visual = GetComponent<DioVisualDriver>();
            // Facing is set before Blocking goes up, so the first blocked hit already uses the
            // current aim.
            Face();
            if (guard) guard.Blocking = true;
            if (visual) visual.BeginGuard();
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            Face();
            // Only the authority ends the state, when input is no longer allowed or the key or pad
            // chord is released.
            if (isAuthority && (!DioInput.Allowed(characterBody) || !DioInput.Held(DioPlugin.StandBlockKey.Value, 5))) outer.SetNextStateToMain();
        }
        public override void OnExit() {
            // Runs on every exit, including interruption, so the guard never stays up after the
            // state ends.
            if (guard) guard.Blocking = false;
            if (visual) visual.EndGuard();
            base.OnExit();
        }
        // Like DIO's other states: the combo, barrage and drain do not break a held guard; the
        // other skills and the two specials do.
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
        void Face() {
            Vector3 facing = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
            // Aiming straight up or down keeps the last facing.
            if (guard && facing.sqrMagnitude > .001f) guard.Facing = facing.normalized;
        }
    }

    /// <summary>
    /// Frontal hits on a blocking body take DioGuardMath.DamageMultiplier of their damage; rear
    /// hits, damage over time and unblockable damage pass whole.
    /// </summary>
    internal static class DioGuardHooks {
        static Harmony harmony;
        internal static void Install() {
            // Returns early once installed; harmony is only assigned after a successful patch, so
            // a failed attempt can be retried.
            if (harmony != null) return;
            var method = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamage), new[] { typeof(DamageInfo) }) ?? throw new MissingMethodException("HealthComponent.TakeDamage(DamageInfo)");
            var patcher = new Harmony(DioPlugin.Id + ".guard");
            patcher.Patch(method, prefix: new HarmonyMethod(typeof(DioGuardHooks), nameof(Guard)));
            harmony = patcher;
        }
        /// <summary>
        /// Unpatching by this instance's own id leaves other mods' patches in place.
        /// </summary>
        internal static void Dispose() { harmony?.UnpatchAll(harmony.Id); harmony = null; }
        /// <summary>
        /// __0 is Harmony's name for the first argument. The prefix returns nothing, so the
        /// original always runs, with the reduced damage.
        /// </summary>
        static void Guard(HealthComponent __instance, DamageInfo __0) {
            CharacterBody body = __instance.body;
            DioStandGuard guard = body ? body.GetComponent<DioStandGuard>() : null;
            // DoT or BypassBlock bits, a missing guard or a lowered guard leave damage unchanged.
            if (!guard || !guard.Blocking || __0 == null || (__0.damageType & (DamageType.DoT | DamageType.BypassBlock)) != 0) return;
            // Uses the attacker's position when there is one, otherwise the hit position, relative
            // to the body's core.
            Vector3 source = (__0.attacker ? __0.attacker.transform.position : __0.position) - body.corePosition;
            // Example: facing (1, 0) with source (1, 1) has cosine 0.707, so it is frontal; a
            // source at (0, 1) gives 0, so it is not.
            if (!DioGuardMath.InFront(guard.Facing.x, guard.Facing.z, source.x, source.z)) return;
            // Example: 100 damage becomes 10.
            __0.damage *= DioGuardMath.DamageMultiplier;
            DioStandParticles.Emit(__0.position, true);
        }
    }
}
