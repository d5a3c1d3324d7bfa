/*
 * Pins a victim body in front of its captor, or at the spot where the hold began, for a limited
 * time while its state machines, animation, motor, turning and AI components are switched off.
 * Begin records the captor, aim and timeout and runs the first Suspend. Each LateUpdate then
 * checks whether the hold should end, disables again anything that was turned back on, and moves
 * the victim's motor, rigidbody and transform to the computed point. Release runs the recorded
 * re-enable actions once, either at once or through DioTimeWorld.RestoreAfterStop. The high
 * execution order makes this LateUpdate run after scripts with a lower order value.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio {
    [DefaultExecutionOrder(32001)]
    public sealed class DioGrabHold : MonoBehaviour {
        public CharacterBody Victim { get; private set; }
        /// <summary>
        /// Tracks which components this hold disabled, so a component paused again on a later frame
        /// does not get a second restore action.
        /// </summary>
        readonly HashSet<Behaviour> paused = new HashSet<Behaviour>();
        readonly List<System.Action> restore = new List<System.Action>();
        CharacterBody captor;
        Vector3 direction, anchor, contact;
        float expires;
        bool released, stationary, hasContact;

        public void SetContact(Vector3 point) {
            hasContact = true;
            contact = point;
        }

        public void Begin(CharacterBody owner, CharacterBody victim, Vector3 aim, bool stayInPlace = false, float duration = 2f) {
            captor = owner;
            Victim = victim;
            direction = aim.normalized;
            expires = Time.time + duration;
            stationary = stayInPlace;
            anchor = victim.transform.position;
            Suspend();
        }

        void Pause(Behaviour component) {
            // Components that are missing or already off are skipped, so release never turns on
            // something that was off before the hold.
            if (!component || !component.enabled) return;
            component.enabled = false;
            if (paused.Add(component)) restore.Add(() => {
                if (component) component.enabled = true;
            });
        }

        void Suspend() {
            foreach (var machine in Victim.GetComponents<EntityStateMachine>()) Pause(machine);
            // Falls back to the body's own transform when there is no model transform.
            Transform model = Victim.modelLocator && Victim.modelLocator.modelTransform ? Victim.modelLocator.modelTransform : Victim.transform;
            foreach (var legacy in model.GetComponentsInChildren<Animation>(true)) Pause(legacy);
            foreach (var animator in model.GetComponentsInChildren<Animator>(true)) Pause(animator);
            Pause(Victim.characterMotor);
            Pause(Victim.GetComponent<CharacterDirection>());
            Pause(Victim.GetComponent<RigidbodyMotor>());
            if (Victim.master) foreach (var ai in Victim.master.GetComponents<RoR2.CharacterAI.BaseAI>()) Pause(ai);
        }

        void LateUpdate() {
            if (released) return;
            if (!captor || !Victim || !captor.healthComponent.alive || !Victim.healthComponent.alive || Time.time >= expires) {
                Release();
                Destroy(this);
                return;
            }
            // Suspending every frame disables again any paused component that something else
            // re-enabled.
            Suspend();
            Vector3 origin = captor.corePosition;
            // Example: victim radius 0.3 is raised to 0.4; with captor radius 1, distance =
            // max(1.15, 1.5) = 1.5.
            float victimRadius = Mathf.Max(0.4f, Victim.radius), distance = Mathf.Max(victimRadius + 0.75f, captor.radius + victimRadius + 0.1f);
            // A wall in the way shortens the hold so the victim sits 0.1 short of it.
            if (Physics.SphereCast(origin, victimRadius, direction, out RaycastHit wall, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) distance = Mathf.Max(0f, wall.distance - 0.1f);
            Vector3 target = origin + direction * distance + (Victim.transform.position - Victim.corePosition);
            // With a contact point, the victim's bounds centre is placed on that point instead.
            if (hasContact && !stationary) target = contact + (Victim.transform.position - DioSpecialGeometry.TargetBounds(Victim).center);
            Vector3 move = target - Victim.transform.position;
            // Sweeps from the victim's current core toward the target and stops 0.1 short of world
            // geometry.
            if (move.sqrMagnitude > 0.0001f && Physics.SphereCast(Victim.corePosition, victimRadius, move.normalized, out RaycastHit blocker, move.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) target = Victim.transform.position + move.normalized * Mathf.Max(0f, blocker.distance - 0.1f);
            // Stationary holds ignore everything above and pin to the position captured in Begin.
            if (stationary) target = anchor;
            if (Victim.characterMotor) {
                Victim.characterMotor.velocity = Vector3.zero;
                Victim.characterMotor.Motor.SetPosition(target);
            }
            Rigidbody body = Victim.GetComponent<Rigidbody>();
            // Velocities are only cleared on non-kinematic bodies.
            if (body) { if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; } body.position = target; }
            Victim.transform.position = target;
            DioTimeWorld.UpdateHeldPosition(Victim.transform);
        }

        public void Release() {
            if (released) return;
            released = true;
            // Copies the actions because the lists are cleared right after, while the callback may
            // run later.
            System.Action[] actions = restore.ToArray();
            System.Action restoreAll = () => {
                foreach (var action in actions) action();
            };
            // When that call returns false, the components are re-enabled immediately.
            if (!DioTimeWorld.RestoreAfterStop(gameObject, restoreAll)) restoreAll();
            restore.Clear(); paused.Clear();
        }
        /// <summary>
        /// The released flag turns repeated calls from here, OnDestroy and LateUpdate into no-ops.
        /// </summary>
        void OnDisable() { Release(); }
        void OnDestroy() { Release(); }
    }
}
