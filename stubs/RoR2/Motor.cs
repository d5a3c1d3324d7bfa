// Stand-in for the game's character movement: CharacterMotor (gravity, walking, jumping, grounding on the world layer),
// KinematicCharacterController's motor, CharacterDirection (facing) and InputBankTest (the body's input buttons and aim).
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection, gravity = new Vector3(0f, -30f, 0f);
        public float jumpSpeed = 16f;
        public bool isGrounded;
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        public void Jump() { velocity.y = jumpSpeed; isGrounded = false; }
        // Height of the transform above the feet: the bottom of the body's capsule.
        float FootOffset() { var capsule = GetComponent<CapsuleCollider>(); return capsule ? (capsule.height * .5f - capsule.center.y) * transform.lossyScale.y : 0f; }

        void FixedUpdate()
        {
            var motor = Motor;
            if (motor && !motor.enabled) return;
            float dt = Time.fixedDeltaTime, foot = FootOffset();
            if (!isGrounded) velocity += gravity * dt;
            Vector3 from = transform.position, to = from + (velocity + moveDirection) * dt;
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (velocity.y <= 0f)
            {
                // Casts from above the step down past the feet; a grounded body snaps down small drops.
                Vector3 origin = new Vector3(to.x, Mathf.Max(from.y, to.y), to.z);
                float reach = origin.y - to.y + foot + (wasGrounded ? .3f : .05f);
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    to.y = hit.point.y + foot;
                    velocity.y = 0f;
                    isGrounded = true;
                }
            }
            if (motor) motor.SetPosition(to); else transform.position = to;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        internal float aimUntil;
        Transform Target => targetTransform ? targetTransform : transform;
        public Vector3 forward
        {
            get => Target.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) Target.rotation = Quaternion.LookRotation(value.normalized, Vector3.up); }
        }
        // Turns toward the aim while an aim mode runs, otherwise toward the movement.
        void FixedUpdate()
        {
            var bank = GetComponent<InputBankTest>();
            Vector3 want = Time.time < aimUntil && bank ? bank.aimDirection : moveVector;
            want.y = 0f;
            if (want.sqrMagnitude < 1e-6f) return;
            Target.rotation = Quaternion.RotateTowards(Target.rotation, Quaternion.LookRotation(want.normalized, Vector3.up), turnSpeed * Time.fixedDeltaTime);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; } }
        public Vector3 aimOrigin { get { var body = GetComponent<CharacterBody>(); return body ? body.corePosition : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
