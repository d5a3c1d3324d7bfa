// Stand-in for the game's character movement: CharacterMotor (gravity, walking, jumping, grounding on the world layer),
// KinematicCharacterController's motor, CharacterDirection (facing) and InputBankTest (the body's input buttons and aim).
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position) => transform.position = position;
    }
}

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public bool isGrounded;
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        public void Jump() { velocity.y = 16f; isGrounded = false; }

        void FixedUpdate()
        {
            if (!Motor.enabled) return;
            float dt = Time.fixedDeltaTime, foot = transform.position.y - GetComponent<CharacterBody>().footPosition.y;
            // Gravity is 30 m/s².
            if (!isGrounded) velocity.y -= 30f * dt;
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
            transform.position = to;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        internal float aimUntil;
        public Vector3 forward => targetTransform.forward;
        // Turns toward the aim while an aim mode runs, otherwise toward the movement, at 720 degrees a second.
        void FixedUpdate()
        {
            Vector3 want = Time.time < aimUntil ? GetComponent<InputBankTest>().aimDirection : moveVector;
            want.y = 0f;
            if (want.sqrMagnitude < 1e-6f) return;
            targetTransform.rotation = Quaternion.RotateTowards(targetTransform.rotation, Quaternion.LookRotation(want.normalized, Vector3.up), 720f * Time.fixedDeltaTime);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump;
        public Vector3 moveVector;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; } }
        public Vector3 aimOrigin => transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
