/*
 * While a victim is held, holds Dio's model in one frame of the drain grab animation and passes
 * the hand's visual position to the victim's DioGrabHold as the contact point. Begin finds the
 * clip, the body renderer and the left hand by name suffix, disables the Animation so it cannot
 * override the sampled pose, and records the root rotation. LateUpdate samples the clip again and
 * restores that rotation each frame. OnDisable restores the Animation's enabled state and the
 * local rotation, then plays the idle action.
 */
using UnityEngine;

namespace EyesOfHeavenDio
{
    /// <summary>
    /// A higher execution order runs this LateUpdate after scripts at the default order, so its
    /// sampled pose wins.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class DioDrainPose : MonoBehaviour
    {
        private RoR2.CharacterBody victim;
        private DioGrabHold hold;
        private Transform space;
        private Transform hand;
        private Transform root;
        private Animation animation;
        private AnimationClip contact;
        private Quaternion rotation;
        private Quaternion localRotation;
        private bool wasEnabled;

        public void Begin(RoR2.CharacterBody target)
        {
            victim = target;
            hold = target.GetComponent<DioGrabHold>();
            root = GetComponent<DioVisualDriver>().dioRoot.transform;
            rotation = root.rotation;
            localRotation = root.localRotation;
            animation = root.GetComponentInChildren<Animation>(true);
            if (animation)
            {
                wasEnabled = animation.enabled;
                foreach (AnimationState state in animation)
                    if (state.name.EndsWith("_atk_l2")) { contact = state.clip; break; }
                // The Animation is disabled only when the clip was found; without the clip,
                // LateUpdate returns early and leaves the model alone.
                if (contact) animation.enabled = false;
            }
            foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.name.EndsWith(" body")) { space = renderer.transform; break; }
            foreach (var candidate in root.GetComponentsInChildren<Transform>(true))
                if (candidate.name.EndsWith(" l hand")) { hand = candidate; break; }
            // Running one pass at once sets the pose and contact point before the first frame.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (!victim || !victim.healthComponent.alive || !hand || !contact || !animation) return;
            // The clip is frozen at a quarter of its length each frame.
            contact.SampleAnimation(animation.gameObject, contact.length * 0.25f);
            root.rotation = rotation;
            if (hold) hold.SetContact(DioPoseSolver.VisualPosition(space, hand));
        }

        private void OnDisable()
        {
            if (animation) animation.enabled = wasEnabled;
            if (root) root.localRotation = localRotation;
            GetComponent<DioVisualDriver>()?.Action("_bas_nut", 0.15f, false, false);
        }
    }
}
