/*
 * Drives one character's body model and its Stand model by playing legacy Animation clips chosen
 * by name suffix. Public calls from combat code set timers and modes. LateUpdate turns these into
 * Stand visibility and placement and, once no action timer is running, into a jump, run or idle
 * loop for the body. Placement follows a fixed priority: guard, then a visible primary Stand, then
 * punch aim, barrage aim and plain idle following. RefreshSkin runs on nearly every entry point,
 * so a change of skin variant swaps both roots and clears per-skin caches before anything plays.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace EyesOfHeavenDio;

/// <summary>
/// Runs Update and LateUpdate before components with the default order of 0.
/// </summary>
[DefaultExecutionOrder(-25)]
public sealed class DioVisualDriver : MonoBehaviour
{
    /// <summary>
    /// Selected indexes the parallel dios and worlds arrays used by RefreshSkin.
    /// </summary>
    public DioSkinVisuals variants;
    public GameObject dioRoot, worldRoot;
    public bool SuppressStand;
    /// <summary>
    /// These renderers are switched off again on every LateUpdate, so re-enabling them elsewhere
    /// does not last.
    /// </summary>
    public Renderer[] hiddenRenderers;
    public GameObject StandPrefab
    {
        // Maps Selected 2 to ShadowWorld, 1 to HeavenWorld, and any other value to World.
        get { RefreshSkin(); return variants.Selected == 2 ? DioAssets.ShadowWorld : (variants.Selected == 1 ? DioAssets.HeavenWorld : DioAssets.World); }
    }

    /// <summary>
    /// Meant to be called repeatedly: each call keeps the Stand visible for 0.25 s more. The clip
    /// restarts only when the barrage starts or switches between punching and waiting, so repeated
    /// calls do not reset it.
    /// </summary>
    public void SustainBarrage(Ray aim)
    {
        RefreshSkin();
        independentState = null;
        actionUntil = 0f;
        worldUntil = Time.time + 0.25f;
        returnPose = false;
        BeginBarrageAim(aim);
        // Punches when there is no primary controller, it is inactive, or it has arrived;
        // otherwise the Stand holds its idle while travelling.
        var shouldPunch=!standPrimary || !standPrimary.Active || standPrimary.Arrived;
        if (!sustainedBarrage || shouldPunch!=barragePunching)
        {
            if (DioPlugin.SmoothPoses.Value && standBlend!=null) standBlend.Begin(0.14f);
            Play(worldAnimation,shouldPunch?"_spa_01_lp":"_bas_s_nut",0f,true);
        }
        sustainedBarrage = true;barragePunching=shouldPunch;
    }

    public void StopBarrage()
    {
        sustainedBarrage=false;worldUntil=actionUntil=0f;current=null;EndBarrageAim();returnPose=false;
        if (DioPlugin.SmoothPoses.Value && standBlend!=null) standBlend.Begin(0.14f);
        Play(worldAnimation,"_bas_s_nut",0f,true);
    }

    /// <summary>
    /// Feeds the previous and current primary ages that LateUpdate interpolates between.
    /// </summary>
    public void PrimaryTime(float previous,float age) { primaryPrevious=previous;primaryAge=age; }
    public void AimPunch(Ray ray,float alignment)
    {
        punchAiming=true;punchAlignment=alignment;BeginBarrageAim(ray);
    }
    public void EndPunch()
    {
        punchAiming=false;EndBarrageAim();independentState=null;
        // Zeroing worldUntil leaves the Stand visible only while the primary reports itself
        // visible.
        if (standPrimary && standPrimary.TargetedAction) worldUntil=0f;
    }
    public void StandPunch(float duration,int step)
    {
        RefreshSkin();
        if (DioPlugin.SmoothPoses.Value && standBlend!=null) standBlend.Begin(Mathf.Min(0.16f,duration*0.22f));
        // Caches the first bone ending in " pelvis" for LimitStandTurn.
        foreach (var bone in worldRoot.GetComponentsInChildren<Transform>(true))
            if (bone.name.EndsWith(" pelvis")) { punchPelvis=bone;break; }
        // Samples the rest pose at time 0 so the pelvis rotation captured next is the rest one,
        // relative to worldRoot.
        var rest=FindClip(worldAnimation,"_bas_s_nut");if (rest!=null) worldAnimation[rest].clip.SampleAnimation(worldAnimation.gameObject,0f);
        if (punchPelvis) punchRestRotation=Quaternion.Inverse(worldRoot.transform.rotation)*punchPelvis.rotation;
        // Step 0 plays "_atk_l1", step 1 "_atk_l2", and so on.
        Play(worldAnimation,"_atk_l"+(step+1),duration,false);
    }
    public void IndependentPrimary(float duration,int step)
    {
        RefreshSkin();RestoreActionSpeed();actionUntil=0f;worldUntil=Time.time+duration;returnPose=false;
        if (!worldRoot.activeSelf) SummonFeedback(body? body.corePosition:transform.position);
        worldRoot.SetActive(true);
        // Steps 0 and 1 map to 2 and 3; e.g. step 0 plays "_atk_l3" and step 1 "_atk_l4".
        var punch=step<2?step+2:step;
        StandPunch(duration,punch);
        var clip=FindClip(worldAnimation,"_atk_l"+(punch+1));
        independentState=clip==null?null:worldAnimation[clip];
        if (independentState!=null)
        {
            // Speed 0 with ClampForever leaves playback to LateUpdate, which scrubs the state from
            // the primary's age.
            independentState.speed=0f;
            independentState.wrapMode=WrapMode.ClampForever;
        }
        primaryDuration=duration;
        primaryPrevious=primaryAge=0f;
    }
    public void EndExPose()
    {
        actionUntil=0f;
        current=null;
    }
    public void SetStandReach(float reach) => standReach=reach;

    public void ExThrust(Ray ray,float duration)
    {
        Action("_bas_nut",duration,false);
        var clip=FindClip(dioAnimation,"_bas_nut");
        // Freezes the body's idle so it holds still during the thrust.
        if (clip!=null) dioAnimation[clip].speed=0f;
        Play(worldAnimation,"_atk_l3",duration,false);worldUntil=Time.time+duration+0.15f;
        if (!worldRoot.activeSelf) SummonFeedback(ray.origin+ray.direction*2f);
        worldRoot.SetActive(true);
        BeginBarrageAim(ray);
    }

    public void BeginBarrageAim(Ray ray)
    {
        RefreshSkin();
        // The pose is cached only on the first call of an aim session, so EndBarrageAim restores
        // the pre-aim placement however often aim is refreshed.
        if (!barrageAiming)
        {
            barragePosition=worldRoot.transform.localPosition;
            barrageRotation=worldRoot.transform.localRotation;
            barrageSpace=barrageLeft=barrageRight=punchLeft=punchRight=null;
            foreach (var renderer in worldRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.name.EndsWith(" body"))
                {
                    barrageSpace=renderer.transform;
                    break;
                }
            foreach (var bone in worldRoot.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name.EndsWith(" l upperarm")) barrageLeft=bone;
                if (bone.name.EndsWith(" r upperarm")) barrageRight=bone;
                if (bone.name.EndsWith(" l hand")) punchLeft=bone;
                if (bone.name.EndsWith(" r hand")) punchRight=bone;
            }
        }
        barrageAiming=true;
        barrageRay=ray;
        // Each new aim resets reach to 2, so SetStandReach must be called after this to take
        // effect.
        standReach=2f;
    }

    public void SetBarrageAim(Ray ray) => barrageRay=ray;
    public void EndBarrageAim()
    {
        if (!barrageAiming) return;
        barrageAiming=false;
        if (worldRoot)
        {
            worldRoot.transform.localPosition=barragePosition;
            worldRoot.transform.localRotation=barrageRotation;
        }
    }

    public void SummonFeedback(Vector3 position)
    {
        // Throttles sound and particles to at most once per 0.6 s.
        if (Time.time<nextSummon) return;
        nextSummon=Time.time+0.6f;
        DioFeedback.Sound(gameObject,"stand-summon",.7f);DioStandParticles.Emit(position,false);
    }

    public void BeginGuard()
    {
        RefreshSkin();
        // Cancels the primary even when already guarding.
        if (standPrimary) standPrimary.Cancel();
        if (guarding) return;
        guarding=true;
        guardPosition=worldRoot.transform.localPosition;
        guardRotation=worldRoot.transform.localRotation;
        guardSpace=guardLeft=guardRight=null;
        foreach(var r in worldRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))if(r.name.EndsWith(" body")){guardSpace=r.transform;break;}
        foreach(var t in worldRoot.GetComponentsInChildren<Transform>(true))
        {
            if(t.name.EndsWith(" l hand"))guardLeft=t;
            if(t.name.EndsWith(" r hand"))guardRight=t;
        }
        RestoreActionSpeed();current=null;
        // An infinite action timer keeps LateUpdate from switching the body to locomotion clips
        // until EndGuard.
        actionUntil=float.PositiveInfinity;
        Play(dioAnimation,"_grd_nut_lp",0f,true);
        Play(worldAnimation,"_grd_s_nut_lp",0f,true);
        worldRoot.SetActive(true);
        SummonFeedback(transform.position+transform.forward*1.3f+Vector3.up);
    }

    public void EndGuard()
    {
        if (!guarding) return;
        guarding=false;actionUntil=0f;worldUntil=0f;current=null;
        if (worldRoot)
        {
            worldRoot.transform.localPosition=guardPosition;
            worldRoot.transform.localRotation=guardRotation;
            worldRoot.SetActive(false);
        }
    }

    public void PauseAction(float seconds)
    {
        // Restores speeds from any earlier pause first, so the recorded speeds are never the 0
        // from that pause.
        RestoreActionSpeed();
        foreach (var animation in new[]{dioAnimation,worldAnimation})
        {
            if (!animation)continue;
            foreach (AnimationState state in animation)
            {
                if (!state.enabled)continue;
                pausedStates[state]=state.speed;
                state.speed=0f;
            }
        }
        // Extends both timers by the pause; e.g. a 0.1 s pause moves an actionUntil of 2.0 to 2.1.
        pauseUntil=Time.time+seconds;actionUntil+=seconds;worldUntil+=seconds;
    }

    void RestoreActionSpeed()
    {
        foreach(var entry in pausedStates)entry.Key.speed=entry.Value;
        pausedStates.Clear();
    }

    void Start()
    {
        body=GetComponent<CharacterBody>();
        standPrimary=LocalStandCombat.StandPrimaryController.Of(gameObject);
        RefreshSkin();
        dioAnimation=dioRoot.GetComponentInChildren<Animation>(true);
        worldAnimation=worldRoot.GetComponentInChildren<Animation>(true);
        DioPlugin.Log.LogInfo("DIO visual instance ready: "+dioAnimation.GetClipCount()+" body clips, "+worldAnimation.GetClipCount()+" Stand clips.");
    }

    /// <summary>
    /// Returns early while the chosen root is current and its Animation exists. On a switch, it
    /// ends aim and restores pause speeds on the old objects before replacing roots, blends and
    /// cached bones. Clearing current makes LateUpdate replay the locomotion clip on the new body.
    /// </summary>
    void RefreshSkin()
    {
        if (!variants)return;
        var index = variants.Selected;
        if (dioRoot == variants.dios[index] && dioAnimation)return;
        EndBarrageAim();RestoreActionSpeed();
        dioRoot = variants.dios[index];
        worldRoot = variants.worlds[index];
        dioAnimation=dioRoot.GetComponentInChildren<Animation>(true);
        worldAnimation=worldRoot.GetComponentInChildren<Animation>(true);
        actorBlend=new DioPoseBlend(dioRoot);standBlend=new DioPoseBlend(worldRoot);
        normalStandSpace=normalStandLeft=normalStandRight=null;
        foreach(var r in worldRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))if(r.name.EndsWith(" body")){normalStandSpace=r.transform;break;}
        foreach(var t in worldRoot.GetComponentsInChildren<Transform>(true))
        {
            if(t.name.EndsWith(" l upperarm"))normalStandLeft=t;
            if(t.name.EndsWith(" r upperarm"))normalStandRight=t;
        }
        current=null;
    }

    void Update() => RefreshSkin();

    /// <summary>
    /// Returns the first state whose name ends with the suffix, compared ordinally, or null if none
    /// does or the Animation is missing.
    /// </summary>
    static string FindClip(Animation animation,string suffix)
    {
        if (!animation)return null;
        foreach (AnimationState state in animation)if(state.name.EndsWith(suffix,System.StringComparison.Ordinal))return state.name;
        return null;
    }

    /// <summary>
    /// A missing clip is ignored silently.
    /// </summary>
    void Play(Animation animation,string suffix,float duration,bool loop)
    {
        var clip = FindClip(animation, suffix);if (clip==null)return;
        var state = animation[clip];
        var blend=animation==dioAnimation?actorBlend:standBlend;
        // Blend time is 0.22 of the duration, capped at 0.16 s; e.g. 0.5 s gives 0.11 s, and
        // looping clips use 0.2 s.
        if (DioPlugin.SmoothPoses.Value && blend!=null) blend.Begin(duration>0f?Mathf.Min(0.16f,duration*0.22f):0.2f);
        state.wrapMode = loop ? WrapMode.Loop : WrapMode.Once;
        // Stretches the clip to fill the duration; e.g. a 1.2 s clip given 0.6 s plays at speed 2.
        state.speed = duration > 0f ? state.length / duration : 1f;
        state.time = 0f;
        // With SmoothPoses, DioPoseBlend does the smoothing, so the clip is cut in directly;
        // otherwise a 0.06 s crossfade is used.
        if (DioPlugin.SmoothPoses.Value) animation.Play(clip);else animation.CrossFade(clip, 0.06f);
    }

    /// <summary>
    /// Plays a body clip for the duration and, with summon, the same suffix on the Stand, which
    /// stays 0.2 s longer. Looping passes duration 0 so the clip keeps its own speed.
    /// </summary>
    public void Action(string suffix,float duration,bool summon=false,bool loop=false)
    {
        RefreshSkin();
        independentState=null;returnPose=false;
        if (standPrimary) standPrimary.Cancel();
        if (!dioAnimation)return;
        RestoreActionSpeed();
        actionUntil=Time.time+duration;current=null;
        Play(dioAnimation,suffix,loop?0f:duration,loop);
        if (summon)
        {
            if (!worldRoot.activeSelf) SummonFeedback(transform.position+Vector3.up);
            worldUntil=actionUntil+0.2f;
            worldRoot.SetActive(true);
            Play(worldAnimation,suffix,loop?0f:duration,loop);
        }
    }

    void LateUpdate()
    {
        if (!body || !dioAnimation)return;
        if (independentState!=null)
        {
            // Fraction of the fixed step elapsed since the last FixedUpdate; e.g. 0.01 s into a
            // 0.02 s step gives 0.5.
            var partial = Mathf.Clamp01((Time.time-Time.fixedTime)/Mathf.Max(0.001f,Time.fixedDeltaTime));
            // Interpolates the primary age and divides by duration; e.g. ages 0.2 and 0.22 at 0.5
            // give 0.21, and a duration of 0.42 gives progress 0.5.
            var progress = Mathf.Clamp01(Mathf.Lerp(primaryPrevious, primaryAge, partial) / Mathf.Max(0.01f, primaryDuration));
            independentState.time=progress*independentState.length;
            independentState.clip.SampleAnimation(worldAnimation.gameObject,independentState.time);
        }
        // returnPose makes the idle start once per return home, not every frame.
        if (standPrimary && standPrimary.ReturningHome && !standPrimary.Continuous && !returnPose)
        {
            returnPose=true;
            Play(worldAnimation,"_bas_s_nut",0f,true);
        }
        // Blends apply after the Animation update, so they act on this frame's sampled pose.
        if (DioPlugin.SmoothPoses.Value)
        {
            if (actorBlend!=null) actorBlend.Apply();
            if (standBlend!=null) standBlend.Apply();
        }
        if (pausedStates.Count>0 && Time.time>=pauseUntil) RestoreActionSpeed();
        foreach (var renderer in hiddenRenderers) if (renderer) renderer.enabled=false;
        if (guarding)
        {
            var guard=GetComponent<DioStandGuard>();
            var forward=guard?guard.Facing:transform.forward;
            worldRoot.SetActive(!SuppressStand);
            // The Stand is placed 1.3 ahead of the feet; if the hands are found, it is shifted so
            // their midpoint sits 1.6 ahead of and 0.25 above the body's core.
            worldRoot.transform.position=body.footPosition+forward*1.3f+Vector3.up*0.1f;
            worldRoot.transform.rotation=Quaternion.LookRotation(forward,Vector3.up);
            if(guardSpace&&guardLeft&&guardRight)
            {
                var handsCenter=(DioPoseSolver.VisualPosition(guardSpace,guardLeft)+DioPoseSolver.VisualPosition(guardSpace,guardRight))*0.5f;
                worldRoot.transform.position+=body.corePosition+forward*1.6f+Vector3.up*0.25f-handsCenter;
            }
            return;
        }
        var primaryVisible=standPrimary&&standPrimary.Visible;
        // Shown while worldUntil runs and no targeted primary action is active, or whenever the
        // primary is visible; SuppressStand hides it in every case.
        worldRoot.SetActive(!SuppressStand&&(Time.time<worldUntil&&(!standPrimary||!standPrimary.TargetedAction)||primaryVisible));
        if (primaryVisible&&!SuppressStand)
        {
            var forward=Vector3.ProjectOnPlane(standPrimary.RenderDirection,Vector3.up);
            // Falls back to the character's facing when the render direction is near vertical or
            // zero.
            if(forward.sqrMagnitude<.001f)forward=body.characterDirection?body.characterDirection.forward:transform.forward;
            DioPoseSolver.AimStand(worldRoot.transform,normalStandSpace,normalStandLeft,normalStandRight,standPrimary.RenderPosition,forward,0f);
            if (standPrimary.Active) DioPoseSolver.LimitStandTurn(worldRoot.transform,punchPelvis,punchRestRotation);
            // The solve runs again after LimitStandTurn so the final placement follows the clamped
            // rotation.
            DioPoseSolver.AimStand(worldRoot.transform,normalStandSpace,normalStandLeft,normalStandRight,standPrimary.RenderPosition,forward,0f);
        }
        else if (punchAiming && !SuppressStand)
        {
            DioPoseSolver.AimPunchBody(worldRoot.transform,barrageSpace,barrageLeft,barrageRight,barrageRay.origin+Vector3.up*0.45f,barrageRay.direction);
            DioPoseSolver.LimitStandTurn(worldRoot.transform,punchPelvis,punchRestRotation);
            DioPoseSolver.AimPunchBody(worldRoot.transform,barrageSpace,barrageLeft,barrageRight,barrageRay.origin+Vector3.up*0.45f,barrageRay.direction);
        }
        else if(barrageAiming && !SuppressStand)
        {
            DioPoseSolver.AimStand(worldRoot.transform,barrageSpace,barrageLeft,barrageRight,barrageRay.origin,barrageRay.direction,standReach);
        }
        else if(worldRoot.activeSelf && !SuppressStand)
        {
            DioPoseSolver.AimStand(worldRoot.transform,normalStandSpace,normalStandLeft,normalStandRight,body.corePosition+Vector3.up*0.45f,body.inputBank?body.inputBank.aimDirection:transform.forward,2f);
        }
        if (Time.time<actionUntil)return;
        // Airborne picks the jump loop, a speed above 1 unit per second picks the run, and
        // otherwise the idle.
        var suffix = body.characterMotor && !body.characterMotor.isGrounded
            ? "_bas_jump_lp"
            : body.characterMotor && body.characterMotor.velocity.sqrMagnitude > 1f ? "_bas_run_front" : "_bas_nut";
        // The clip restarts only when the chosen suffix changes.
        if (suffix != current)
        {
            current = suffix;
            Play(dioAnimation, suffix, 0f, true);
        }
    }

    /// <summary>
    /// Restores the pre-aim placement if the driver is disabled mid-aim.
    /// </summary>
    void OnDisable() => EndBarrageAim();

    CharacterBody body;
    Animation dioAnimation,worldAnimation;
    DioPoseBlend actorBlend,standBlend;
    /// <summary>
    /// actionUntil holds off locomotion clips, worldUntil keeps the Stand shown, and current is the
    /// last locomotion suffix played.
    /// </summary>
    float actionUntil,worldUntil;string current;
    float pauseUntil;
    /// <summary>
    /// Original speeds of states frozen by PauseAction, keyed by state.
    /// </summary>
    readonly Dictionary<AnimationState,float>pausedStates=new Dictionary<AnimationState,float>();
    bool guarding;
    Vector3 guardPosition;Quaternion guardRotation;
    Transform guardSpace,guardLeft,guardRight;
    float nextSummon;
    bool barrageAiming;
    Ray barrageRay;
    Transform barrageSpace,barrageLeft,barrageRight;
    /// <summary>
    /// Reach passed to AimStand while barrage aiming; reset to 2 on each BeginBarrageAim.
    /// </summary>
    Vector3 barragePosition;Quaternion barrageRotation;float standReach=2f;
    Transform normalStandSpace,normalStandLeft,normalStandRight;
    Transform punchLeft,punchRight,punchPelvis;
    Quaternion punchRestRotation;
    bool punchAiming;float punchAlignment;
    LocalStandCombat.StandPrimaryController standPrimary;
    AnimationState independentState;
    /// <summary>
    /// Primary ages from PrimaryTime and the duration set by IndependentPrimary, used to scrub
    /// independentState.
    /// </summary>
    float primaryPrevious,primaryAge,primaryDuration;
    bool returnPose;
    bool sustainedBarrage,barragePunching;
}
