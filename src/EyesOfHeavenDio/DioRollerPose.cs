/*
 * Overrides the visible body's pose each late frame for one of three modes and puts it back
 * afterwards. Begin must run first: it caches the driver and the root's local placement, finds the
 * limb bones and visual body, captures a fist pose for the fingers and suppresses the normal
 * Stand. LateUpdate, at execution order 25, rebuilds the pose from the saved placement every
 * frame, hides the world root and creates Stand copies on demand. Restore runs once, from a call
 * or from OnDisable or OnDestroy, returning the root and suppress flag and destroying the copies;
 * DioStandLegPose, at order 30, keeps those copies on the posed root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EyesOfHeavenDio;

/// <summary>Temporarily poses the visible body for the roller handstand, the grounded
/// punch or the escape. The normal Stand is suppressed meanwhile.</summary>
[DefaultExecutionOrder(25)]
public sealed class DioRollerPose : MonoBehaviour
{
    public int Mode; // 0 = inverted stand, 1 = grounded punch, 2 = escape with companion Stand
    /// <summary>
    /// A negative value makes the punch phase the time since the first grounded-punch frame.
    /// </summary>
    public float PunchPhase = -1f;
    public bool Finisher;
    private DioVisualDriver driver;
    private readonly Transform[] upper = new Transform[2], lower = new Transform[2],
        hands = new Transform[2], thighs = new Transform[2], calves = new Transform[2],
        feet = new Transform[2];
    private float punchStarted = -1f;
    /// <summary>
    /// Finger bones mapped to local rotations sampled from the special clip at 0.2 s.
    /// </summary>
    private readonly Dictionary<Transform, Quaternion> fists = new();
    private Transform visualSpace;
    private Vector3 savedPosition;
    private Quaternion savedRotation;
    private GameObject arms, companion;
    /// <summary>
    /// Once restored, LateUpdate stops and Restore does nothing.
    /// </summary>
    private bool savedSuppress, restored;
    private Transform pelvis, spine;
    private Animation poseAnimation;
    private AnimationClip idle;

    public void Begin()
    {
        driver = GetComponent<DioVisualDriver>();
        // Saved before anything changes, so Restore can put the root back.
        savedPosition = driver.dioRoot.transform.localPosition;
        savedRotation = driver.dioRoot.transform.localRotation;
        foreach (var mesh in driver.dioRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (mesh.name.EndsWith(" body")) { visualSpace = mesh.transform; break; }
        savedSuppress = driver.SuppressStand;
        driver.SuppressStand = true;
        // Find the idle clip, then sample the special animation once to record its finger pose.
        poseAnimation = driver.dioRoot.GetComponentInChildren<Animation>(true);
        if (poseAnimation)
            foreach (AnimationState state in poseAnimation)
                if (state.name.EndsWith("_bas_nut")) { idle = state.clip; break; }
        if (poseAnimation)
            foreach (AnimationState state in poseAnimation)
                if (state.name.EndsWith("_spa_01_lp"))
                {
                    // Sampling overwrites the live pose, so the fingers are read right after and
                    // the idle clip is then sampled to reset the body.
                    state.clip.SampleAnimation(poseAnimation.gameObject, .2f);
                    // Keep the sampled fist pose for the fingers.
                    foreach (var finger in driver.dioRoot.GetComponentsInChildren<Transform>(true))
                        if (finger.name.Contains(" finger")) fists[finger] = finger.localRotation;
                    if (idle) idle.SampleAnimation(poseAnimation.gameObject, .1f);
                    break;
                }
        // For each slot the last matching bone wins; unmatched slots stay null, and the solver
        // methods then skip them.
        foreach (var bone in driver.dioRoot.GetComponentsInChildren<Transform>(true))
        {
            if (bone.name.EndsWith(" pelvis")) pelvis = bone;
            if (bone.name.EndsWith(" spine")) spine = bone;
            for (int n = 0; n < 2; n++)
            {
                string side = n == 0 ? " l " : " r ";
                if (bone.name.EndsWith(side + "upperarm")) upper[n] = bone;
                if (bone.name.EndsWith(side + "forearm")) lower[n] = bone;
                if (bone.name.EndsWith(side + "hand")) hands[n] = bone;
                if (bone.name.EndsWith(side + "thigh")) thighs[n] = bone;
                if (bone.name.EndsWith(side + "calf")) calves[n] = bone;
                if (bone.name.EndsWith(side + "foot")) feet[n] = bone;
            }
        }
    }

    private GameObject MakeStand(bool handsOnly)
    {
        // The copy is a sibling of the visible root; DioStandLegPose moves it.
        var go = Instantiate(driver.StandPrefab, driver.dioRoot.transform.parent);
        go.name = handsOnly ? "RoadRollerStandHands" : "RoadRollerEscapeStand";
        driver.SummonFeedback(transform.position + Vector3.up);
        // A hands-only copy renders just its arms.
        foreach (var skinning in go.GetComponentsInChildren<DioCpuSkinning>(true)) skinning.armsOnly = handsOnly;
        go.AddComponent<DioStandLegPose>().Bind(driver.dioRoot.transform);
        return go;
    }

    private void LateUpdate()
    {
        // Nothing happens before Begin or after Restore.
        if (!driver || restored) return;
        var root = driver.dioRoot.transform;
        // Raise and invert the root for the handstand; other modes keep the saved placement.
        root.localPosition = savedPosition + (Mode == 0 ? Vector3.up * 2.3f : Vector3.zero);
        root.localRotation = savedRotation * Quaternion.Euler(Mode == 0 ? 180 : 0, 0, 0);
        if (Mode == 0) DioPoseSolver.Handstand(root, savedRotation, upper, lower, hands,
            transform.position, transform.right, transform.forward, visualSpace);
        if (Mode == 1)
        {
            // The grounded punch faces this object's forward with world up.
            root.rotation = Quaternion.LookRotation(transform.forward, Vector3.up);
            if (punchStarted < 0f) punchStarted = Time.time;
            // Resampling idle resets the body each frame, so the spine rotation the solver
            // multiplies on does not accumulate; the stored fists are then reapplied.
            if (idle) idle.SampleAnimation(poseAnimation.gameObject, .1f);
            foreach (var pair in fists) if (pair.Key) pair.Key.localRotation = pair.Value;
            DioPoseSolver.RollerPunch(root, pelvis, spine, thighs, calves, feet,
                upper, lower, hands,
                transform.position, transform.right, transform.forward,
                PunchPhase >= 0 ? PunchPhase : Time.time - punchStarted, visualSpace, Finisher);
        }
        // The world root is hidden on every posed frame.
        driver.worldRoot.SetActive(false);
        // Each copy is made on first need and afterwards only toggled, the arms in mode 1 and the
        // companion in mode 2.
        if (Mode == 1 && !arms) arms = MakeStand(true);
        if (arms) arms.SetActive(Mode == 1);
        if (Mode == 2 && !companion) companion = MakeStand(false);
        if (companion)
        {
            companion.SetActive(Mode == 2);
            // Stand beside the shoulder, slightly behind.
            companion.GetComponent<DioStandLegPose>().Offset =
                transform.right * .9f - transform.forward * .4f;
        }
    }

    /// <summary>
    /// Wraps Arm with this object's forward and the cached visual space.
    /// </summary>
    private void PlaceHand(int i, Vector3 target, Vector3 bend) => DioPoseSolver.Arm(
        upper[i], lower[i], hands[i], target, bend, transform.forward, visualSpace);

    public void Restore()
    {
        if (restored) return;
        restored = true;
        // Without a driver, Begin never ran, so only the copies are cleaned up.
        if (driver)
        {
            driver.dioRoot.transform.localPosition = savedPosition;
            driver.dioRoot.transform.localRotation = savedRotation;
            driver.SuppressStand = savedSuppress;
        }
        if (arms) Destroy(arms);
        if (companion) Destroy(companion);
    }
    private void OnDisable() => Restore();
    private void OnDestroy() => Restore();
}

/// <summary>Keeps a Stand copy made by MakeStand on DIO's visible root plus Offset. It runs after
/// DioRollerPose has placed the root for the frame.</summary>
[DefaultExecutionOrder(30)]
public sealed class DioStandLegPose : MonoBehaviour
{
    /// <summary>
    /// A world-space offset added to the root's position.
    /// </summary>
    public Vector3 Offset;
    private Transform dioRoot;

    public void Bind(Transform root)
    {
        dioRoot = root;
        // Placed at once, so the copy never shows a frame at the prefab's own position.
        LateUpdate();
    }

    private void LateUpdate()
    {
        // Follows the root's position plus offset and takes its rotation unchanged.
        if (dioRoot) transform.SetPositionAndRotation(dioRoot.position + Offset, dioRoot.rotation);
    }
}
