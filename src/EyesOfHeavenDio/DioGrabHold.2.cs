/*
 * Holds a captured body still and keeps it in front of its captor until time runs out or either
 * side dies. Begin records captor, victim, aim, expiry and an optional fixed anchor, then disables
 * the victim's state machines, animations, animators, motors and AI. The shared paused set and
 * restore list record what was switched off. LateUpdate disables those again every frame, computes
 * a destination, writes it into motor, rigidbody and transform, and reports it to DioTimeWorld.
 * Release runs the restore actions once, either immediately or deferred through
 * DioTimeWorld.RestoreAfterStop.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order, so its
    /// position write comes after their movement in the same frame.
    /// </summary>
    [DefaultExecutionOrder(32001)]
    public sealed class DioGrabHold : MonoBehaviour
    {
        CharacterBody captor;
        public CharacterBody Victim { get; private set; }
        Vector3 direction;
        float expires;
        bool released;
        bool stationary;
        Vector3 anchor;
        bool hasContact;
        Vector3 contact;
        /// <summary>
        /// The set stops a component from getting a second restore action if it is paused again
        /// after something else re-enabled it.
        /// </summary>
        readonly HashSet<Behaviour> paused = new HashSet<Behaviour>();
        readonly List<System.Action> restore = new List<System.Action>();
        public void SetContact(Vector3 point) { hasContact = true; contact = point; }
        public void Begin(CharacterBody owner, CharacterBody victim, Vector3 aim, bool stayInPlace = false, float duration = 2f)
        {
            captor = owner; Victim = victim; direction = aim.normalized; expires = Time.time + duration;
            stationary = stayInPlace; anchor = victim.transform.position; Suspend();
        }
        void Pause(Behaviour component)
        {
            // Components that are missing or already disabled are skipped, so Release never turns
            // on something that was off before the grab.
            if (!component || !component.enabled) return;
            component.enabled = false;
            if (paused.Add(component)) restore.Add(() => { if (component) component.enabled = true; });
        }
        void Suspend()
        {
            foreach (var behaviour in Victim.GetComponents<EntityStateMachine>()) Pause(behaviour);
            // Animation components are searched under the model when there is one, otherwise under
            // the body's own transform.
            var root = Victim.modelLocator && Victim.modelLocator.modelTransform ? Victim.modelLocator.modelTransform : Victim.transform;
            foreach (var animation in root.GetComponentsInChildren<Animation>(true)) Pause(animation);
            foreach (var animator in root.GetComponentsInChildren<Animator>(true)) Pause(animator);
            Pause(Victim.characterMotor); Pause(Victim.GetComponent<CharacterDirection>()); Pause(Victim.GetComponent<RigidbodyMotor>());
            if (Victim.master) foreach (var ai in Victim.master.GetComponents<RoR2.CharacterAI.BaseAI>()) Pause(ai);
        }
        void LateUpdate()
        {
            if (released) return;
            // Death of either body, a destroyed body or reaching expires ends the hold; Release
            // runs before Destroy so restoration does not wait for OnDestroy.
            if (!captor || !Victim || !captor.healthComponent.alive || !Victim.healthComponent.alive || Time.time >= expires) { Release(); Destroy(this); return; }
            Suspend();

            // Keep the victim in front of the captor, never inside terrain.
            LayerIndex worldLayer = LayerIndex.world;
            Vector3 from = captor.corePosition;
            float radius = Mathf.Max(.4f, Victim.radius);
            // The distance is the larger of a fixed gap and touching radii; captor radius 1 and
            // victim radius .5 give max(1.25, 1.6) = 1.6.
            float desired = Mathf.Max(radius + .75f, captor.radius + radius + .1f);
            if (Physics.SphereCast(from, radius, direction, out var wall, desired, worldLayer.mask, QueryTriggerInteraction.Ignore))
                desired = Mathf.Max(0f, wall.distance - .1f);
            // Adding the transform-minus-core offset turns a target for the core into one for the
            // transform.
            Vector3 destination = from + direction * desired + (Victim.transform.position - Victim.corePosition);
            if (hasContact && !stationary)
                destination = contact + (Victim.transform.position - DioSpecialGeometry.TargetBounds(Victim).center);
            Vector3 travel = destination - Victim.transform.position;
            // Moves shorter than .01 skip the sweep; longer ones stop .1 before terrain along the
            // path from the victim's current core.
            if (travel.sqrMagnitude > .0001f && Physics.SphereCast(Victim.corePosition, radius, travel.normalized, out var hit, travel.magnitude, worldLayer.mask, QueryTriggerInteraction.Ignore))
                destination = Victim.transform.position + travel.normalized * Mathf.Max(0f, hit.distance - .1f);
            // A stationary hold ignores every computed target and returns to the position captured
            // in Begin.
            if (stationary) destination = anchor;
            if (Victim.characterMotor) { Victim.characterMotor.velocity = Vector3.zero; Victim.characterMotor.Motor.SetPosition(destination, true); }
            var body = Victim.GetComponent<Rigidbody>();
            if (body)
            {
                // Velocities are cleared only on non-kinematic bodies.
                if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.position = destination;
            }
            Victim.transform.position = destination;
            DioTimeWorld.UpdateHeldPosition(Victim.transform);
        }
        public void Release()
        {
            if (released) return; released = true;
            // The actions are copied into an array first because the list is cleared below while a
            // deferred call may still need them.
            var actions = restore.ToArray(); System.Action restoreAll = () => { foreach (var action in actions) action(); };
            // RestoreAfterStop returning false means it did not take the actions, so they run
            // right away.
            if (!DioTimeWorld.RestoreAfterStop(gameObject, restoreAll)) restoreAll();
            restore.Clear(); paused.Clear();
        }
        /// <summary>
        /// Release returns early after its first run, so disable followed by destroy restores only
        /// once.
        /// </summary>
        void OnDisable() { Release(); }
        void OnDestroy() { Release(); }
    }
}
