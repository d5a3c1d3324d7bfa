/*
 * Drives DIO's body and Stand animations for the selected skin variant, rebinding roots and
 * Animation references whenever variants.Selected changes. Public calls start clips and set
 * deadlines: actionUntil for the body and worldUntil for Stand visibility. LateUpdate enforces
 * these each frame. It shows or hides the Stand, places it for guard or aiming through
 * DioPoseSolver, and falls back to jump, run or idle loops once the action deadline passes. Aim
 * and guard calls capture the Stand's rest transform, and the matching end calls restore it.
 * PauseAction freezes playing states and extends both deadlines. The saved speeds come back when
 * the pause expires or before any new action.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EyesOfHeavenDio
{
    /// <summary>Owns every runtime variant bound to DIO's interchangeable model root.</summary>
    [DefaultExecutionOrder(-25)]
    public sealed class DioVisualDriver : MonoBehaviour
    {
        /// <summary>
        /// When set, roots are taken from variants.dios and variants.worlds at index Selected. When
        /// null, dioRoot and worldRoot stay as assigned.
        /// </summary>
        public DioSkinVisuals variants;
        public GameObject dioRoot;
        public GameObject worldRoot;

        public GameObject StandPrefab
        {
            get
            {
                RefreshSkin();
                // Selected 2 maps to the shadow prefab, 1 to the heaven prefab, and any other
                // value to the default.
                return variants.Selected == 2 ? DioAssets.ShadowWorld : variants.Selected == 1 ? DioAssets.HeavenWorld : DioAssets.World;
            }
        }
        /// <summary>
        /// Sets the flag that makes LateUpdate use the punch solver, then captures bones and rest
        /// transform through BeginBarrageAim.
        /// </summary>
        public void AimPunch(Ray ray, float alignment)
        { punchAiming=true; punchAlignment=alignment; BeginBarrageAim(ray); }

        public void EndPunch()
        { punchAiming=false; EndBarrageAim(); }

        public void StandPunch(float duration, int step)
        {
            RefreshSkin();
            foreach (Transform transform in worldRoot.GetComponentsInChildren<Transform>(true))
                if (transform.name.EndsWith(" pelvis")) { punchPelvis=transform; break; }
            // The Stand idle is sampled at time 0 before reading the pelvis, so punchRestRotation
            // is the idle pelvis rotation relative to the Stand root. LimitStandTurn later clamps
            // against it.
            string pose=FindClip(worldAnimation, "_bas_s_nut");
            if (pose!=null) worldAnimation[pose].clip.SampleAnimation(worldAnimation.gameObject,0f);
            if (punchPelvis) punchRestRotation=Quaternion.Inverse(worldRoot.transform.rotation)*punchPelvis.rotation;
            // step is zero-based, so step 0 plays the clip ending in _atk_l1.
            Play(worldAnimation,"_atk_l"+(step+1),duration,false);
        }
        public void EndExPose()
        { actionUntil=0f; current=null; }

        public void SetStandReach(float reach)
        { standReach=reach; }
        public void ExThrust(Ray ray, float duration)
        {
            // Starts the body idle under the action deadline and then freezes it at speed 0,
            // holding the body still during the thrust.
            Action("_bas_nut", duration, false, false);
            string idle = FindClip(dioAnimation, "_bas_nut");
            if (idle != null) dioAnimation[idle].speed = 0f;
            Play(worldAnimation, "_atk_l3", duration, false);
            worldUntil = Time.time + duration + 0.15f;
            // Feedback plays only when the Stand was hidden, so thrusts while it is already out
            // don't replay it.
            if (!worldRoot.activeSelf) SummonFeedback(ray.origin + ray.direction * 2f);
            worldRoot.SetActive(true);
            BeginBarrageAim(ray);
        }
        public void BeginBarrageAim(Ray ray)
        {
            RefreshSkin();
            // Rest transform and bones are captured only on the first call of an aim. Later calls
            // just replace the ray, so an aimed pose is never saved as the rest pose.
            if (!barrageAiming)
            {
                barragePosition = worldRoot.transform.localPosition;
                barrageRotation = worldRoot.transform.localRotation;
                barrageSpace = barrageLeft = barrageRight = punchLeft = punchRight = null;
                foreach (SkinnedMeshRenderer renderer in worldRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (renderer.name.EndsWith(" body")) { barrageSpace = renderer.transform; break; }
                foreach (Transform transform in worldRoot.GetComponentsInChildren<Transform>(true))
                {
                    if (transform.name.EndsWith(" l upperarm")) barrageLeft = transform;
                    if (transform.name.EndsWith(" r upperarm")) barrageRight = transform;
                    if (transform.name.EndsWith(" l hand")) punchLeft = transform;
                    if (transform.name.EndsWith(" r hand")) punchRight = transform;
                }
            }
            barrageAiming = true;
            barrageRay = ray;
            // Every aim call resets reach to 2, and SetStandReach changes it afterwards for the
            // current aim.
            standReach = 2f;
        }

        public void SetBarrageAim(Ray ray)
        { barrageRay = ray; }

        public void EndBarrageAim()
        {
            if (!barrageAiming) return;
            barrageAiming = false;
            if (worldRoot)
            {
                worldRoot.transform.localPosition = barragePosition;
                worldRoot.transform.localRotation = barrageRotation;
            }
        }

        public void SummonFeedback(Vector3 position)
        {
            // The sound plays on every call, while the particle burst is limited to once per 0.6
            // s.
            DioFeedback.Sound(gameObject, "stand-summon", 0.7f);
            if (Time.time < nextSummon) return;
            nextSummon = Time.time + 0.6f;
            DioStandParticles.Emit(position, false);
        }

        public void BeginGuard()
        {
            RefreshSkin();
            // RefreshSkin runs before the early return, so repeated calls still pick up a skin
            // change. The capture happens once per guard.
            if (guarding) return;
            guarding = true;
            guardPosition=worldRoot.transform.localPosition;
            guardRotation=worldRoot.transform.localRotation;
            guardSpace=guardLeft=guardRight=null;
            foreach (SkinnedMeshRenderer renderer in worldRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.name.EndsWith(" body")) { guardSpace=renderer.transform; break; }
            foreach (Transform transform in worldRoot.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name.EndsWith(" l hand")) guardLeft = transform;
                if (transform.name.EndsWith(" r hand")) guardRight = transform;
            }
            RestoreActionSpeed();
            current=null;
            // An infinite deadline stops LateUpdate from swapping the guard loop for locomotion
            // until EndGuard sets it back to 0.
            actionUntil=float.PositiveInfinity;
            Play(dioAnimation,"_grd_nut_lp",0f,true);
            Play(worldAnimation,"_grd_s_nut_lp",0f,true);
            worldRoot.SetActive(true);
            SummonFeedback(transform.position+transform.forward*1.3f+Vector3.up);
        }

        public void EndGuard()
        {
            if (!guarding) return;
            guarding=false;
            actionUntil=0f;
            // Zeroing both deadlines makes the next LateUpdate hide the Stand and return to
            // locomotion.
            worldUntil=0f;
            current=null;
            if(worldRoot)
            {
                worldRoot.transform.localPosition=guardPosition;
                worldRoot.transform.localRotation=guardRotation;
                worldRoot.SetActive(false);
            }
        }

        private float standReach = 2f;
        /// <summary>
        /// Maps each frozen state to its speed before the pause, for RestoreActionSpeed.
        /// </summary>
        private readonly Dictionary<AnimationState,float> pausedStates = new Dictionary<AnimationState,float>();
        /// <summary>
        /// When set, LateUpdate keeps the Stand hidden and skips aiming, leaving deadlines
        /// unchanged.
        /// </summary>
        public bool SuppressStand;
        /// <summary>
        /// Disabled on every LateUpdate, so turning one back on elsewhere lasts at most one frame.
        /// </summary>
        public Renderer[] hiddenRenderers;

        public void PauseAction(float seconds)
        {
            // An earlier pause is undone first, so overlapping pauses never record 0 as a saved
            // speed.
            RestoreActionSpeed();
            foreach (Animation animation in new[] { dioAnimation, worldAnimation })
            {
                if (!animation) continue;
                foreach (AnimationState state in animation)
                {
                    // Only enabled, that is playing, states are frozen.
                    if (!state.enabled) continue; pausedStates[state]=state.speed; state.speed=0f;
                }
            }
            pauseUntil=Time.time+seconds;
            // Deadlines grow by the pause length so the action keeps its remaining time. For
            // example, 0.5 s left plus a 0.1 s pause now ends 0.6 s from now.
            actionUntil+=seconds;
            worldUntil+=seconds;
        }

        private void RestoreActionSpeed()
        {
            foreach (KeyValuePair<AnimationState,float> entry in pausedStates) entry.Key.speed=entry.Value;
            pausedStates.Clear();
        }
        private Animation dioAnimation, worldAnimation;
        private CharacterBody body;
        private float actionUntil, worldUntil;
        private string current;
        private float pauseUntil;
        private bool guarding;
        private Vector3 guardPosition;
        private Quaternion guardRotation;
        private Transform guardSpace,guardLeft,guardRight;
        private float nextSummon;
        private bool barrageAiming;
        private Ray barrageRay;
        private Transform barrageSpace;
        private Transform barrageLeft, barrageRight;
        private Vector3 barragePosition;
        private Quaternion barrageRotation;
        private Transform normalStandSpace,normalStandLeft,normalStandRight;
        private Transform punchLeft,punchRight,punchPelvis;
        private Quaternion punchRestRotation;
        private bool punchAiming;
        private float punchAlignment;

        private void Start()
        {
            body=GetComponent<CharacterBody>();
            RefreshSkin();
            dioAnimation=dioRoot.GetComponentInChildren<Animation>(true);
            worldAnimation=worldRoot.GetComponentInChildren<Animation>(true);
            DioPlugin.Log.LogInfo("DIO visual instance ready: "+dioAnimation.GetClipCount()+" body clips, "+worldAnimation.GetClipCount()+" Stand clips.");
        }

        private void RefreshSkin()
        {
            if (!variants) return;
            int selected=variants.Selected;
            // Returns while the selected variant is already bound. The dioAnimation check forces
            // the first bind.
            if (dioRoot==variants.dios[selected] && dioAnimation) return;
            // Aim and pause are ended on the old variant first, so its rest transform and speeds
            // are restored before the references move.
            EndBarrageAim();
            RestoreActionSpeed();
            dioRoot=variants.dios[selected];
            worldRoot=variants.worlds[selected];
            dioAnimation=dioRoot.GetComponentInChildren<Animation>(true);
            worldAnimation=worldRoot.GetComponentInChildren<Animation>(true);
            normalStandSpace=normalStandLeft=normalStandRight=null;
            foreach (SkinnedMeshRenderer renderer in worldRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.name.EndsWith(" body")) {normalStandSpace=renderer.transform; break;}
            foreach (Transform transform in worldRoot.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name.EndsWith(" l upperarm")) normalStandLeft=transform;
                if (transform.name.EndsWith(" r upperarm")) normalStandRight=transform;
            }
            // Clearing current makes LateUpdate restart the locomotion loop on the new body.
            current=null;
        }

        private void Update() { RefreshSkin(); }
        /// <summary>
        /// Returns the first state whose name ends with the suffix (ordinal comparison), or null
        /// when the Animation is missing or nothing matches.
        /// </summary>
        private static string FindClip(Animation animation, string suffix) { if (!animation) return null; foreach (AnimationState state in animation) if (state.name.EndsWith(suffix,System.StringComparison.Ordinal)) return state.name; return null; }
        /// <summary>
        /// Scales speed so the clip spans duration. For example, a 1.2 s clip with duration 0.4
        /// plays at 3x, and a duration of 0 or less plays at speed 1. The clip restarts at 0 with a
        /// 0.06 s cross-fade, and a missing clip is ignored.
        /// </summary>
        private static void Play(Animation animation, string suffix, float duration, bool loop) { string name=FindClip(animation,suffix); if (name==null) return; var state=animation[name]; state.wrapMode=loop?WrapMode.Loop:WrapMode.Once; state.speed=duration>0?state.length/duration:1f; state.time=0f; animation.CrossFade(name,0.06f); }
        /// <summary>
        /// With summon, the Stand plays the same suffix and stays visible 0.2 s past the body.
        /// Looping clips play at speed 1, but actionUntil still uses duration.
        /// </summary>
        public void Action(string suffix, float duration, bool summon,bool loop=false)
        {
            RefreshSkin();
            if (!dioAnimation) return;
            RestoreActionSpeed();
            actionUntil = Time.time + duration; current=null; Play(dioAnimation, suffix, loop?0f:duration, loop);
            if (summon)
            {
                if (!worldRoot.activeSelf) SummonFeedback(transform.position + Vector3.up);
                worldUntil = actionUntil + 0.2f; worldRoot.SetActive(true);
                Play(worldAnimation, suffix, loop?0f:duration, loop);
            }
        }

        private void LateUpdate()
        {
            if (!body || !dioAnimation) return;
            // A pause ends here once its time is up, even when no new action starts.
            if (pausedStates.Count > 0 && Time.time >= pauseUntil) RestoreActionSpeed();
            foreach (Renderer renderer in hiddenRenderers)
                if (renderer) renderer.enabled=false;
            if (guarding)
            {
                DioStandGuard guard = GetComponent<DioStandGuard>();
                // Facing comes from DioStandGuard when present, otherwise from this body's
                // forward.
                Vector3 facing=guard?guard.Facing:transform.forward;
                worldRoot.SetActive(!SuppressStand);
                worldRoot.transform.position=body.footPosition+facing*1.3f+Vector3.up*0.1f;
                worldRoot.transform.rotation=Quaternion.LookRotation(facing,Vector3.up);
                if (guardSpace && guardLeft && guardRight)
                {
                    Vector3 center = (DioPoseSolver.VisualPosition(guardSpace, guardLeft)+DioPoseSolver.VisualPosition(guardSpace, guardRight))*0.5f;
                    // Shifts the Stand so its hands' midpoint lands 1.6 ahead of the core and 0.25
                    // up, replacing the foot-based offset set above.
                    worldRoot.transform.position+=body.corePosition+facing*1.6f+Vector3.up*0.25f-center;
                }
                return;
            }
            // Outside guard, the Stand stays visible only until worldUntil.
            worldRoot.SetActive(!SuppressStand && Time.time<worldUntil);
            if (punchAiming && !SuppressStand)
            {
                // Aims, clamps the pelvis turn against the rest rotation, then aims again so the
                // arms still follow the ray after the clamp.
                DioPoseSolver.AimPunchBody(worldRoot.transform,barrageSpace,barrageLeft,barrageRight,barrageRay.origin+Vector3.up*0.45f,barrageRay.direction);
                DioPoseSolver.LimitStandTurn(worldRoot.transform,punchPelvis,punchRestRotation);
                DioPoseSolver.AimPunchBody(worldRoot.transform,barrageSpace,barrageLeft,barrageRight,barrageRay.origin+Vector3.up*0.45f,barrageRay.direction);
            }
            else if (barrageAiming && !SuppressStand) DioPoseSolver.AimStand(worldRoot.transform, barrageSpace, barrageLeft, barrageRight, barrageRay.origin, barrageRay.direction, standReach);
            else if (worldRoot.activeSelf && !SuppressStand) DioPoseSolver.AimStand(worldRoot.transform, normalStandSpace, normalStandLeft, normalStandRight, body.corePosition+Vector3.up*0.45f, body.inputBank?body.inputBank.aimDirection:transform.forward, 2f);
            // While an action runs its clip is left alone. Locomotion is chosen only after the
            // deadline.
            if (Time.time < actionUntil) return;
            // Airborne wins over running, and running needs a squared speed above 1. Without a
            // motor, idle is chosen.
            string pose = body.characterMotor && !body.characterMotor.isGrounded ? "_bas_jump_lp" : body.characterMotor && body.characterMotor.velocity.sqrMagnitude>1f ? "_bas_run_front" : "_bas_nut";
            // Plays only when the pose changes, so the loop isn't restarted every frame.
            if (pose != current) { current=pose; Play(dioAnimation, pose, 0f, true); }
        }

        /// <summary>
        /// Restores the Stand's rest transform if an aim was active when the component is disabled.
        /// </summary>
        private void OnDisable() { EndBarrageAim(); }
    }
}
