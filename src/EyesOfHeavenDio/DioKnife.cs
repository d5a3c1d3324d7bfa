/*
 * A thrown knife moves itself in FixedUpdate at 65 units per second. Each step it fires a
 * one-bullet BulletAttack covering just the distance it is about to move, so hits are found along
 * its path. A knife is destroyed on its first hit, after 120 units, or once its owner is gone.
 * Knives made by ThrowStaged first glide to a staging point while facing their target, then at the
 * release time lock a direction onto the target and fly straight. During a time stop that affects
 * its owner, a knife creeps at most 3 units and then hangs until the stop ends.
 */
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    public sealed class DioKnife : MonoBehaviour
    {
        private GameObject owner;
        private Vector3 direction;
        private float damage;
        private float traveled;
        /// <summary>
        /// Distance covered in the current time stop, plus the DioTimeWorld that stop belongs to; a
        /// different instance restarts the 3-unit allowance.
        /// </summary>
        private float stoppedTravel;
        private DioTimeWorld stopWindow;
        private bool staged;
        private Vector3 stagePoint;
        private float releaseAt;
        private CharacterBody exTarget;
        private Vector3 targetOffset;
        private bool crit;
        /// <summary>
        /// Passed to KnifeImpact as the sound volume; staged knives use 0.22.
        /// </summary>
        private float hitVolume = 0.6f;
        /// <summary>
        /// Shared by all knives and created on the first Launch.
        /// </summary>
        private static Material material;
        private static Mesh mesh;

        public static DioKnife ThrowStaged(GameObject owner, Vector3 hand, Vector3 point,
            CharacterBody target, float release, float damage, bool crit,
            Vector3 targetOffset = default(Vector3))
        {
            // A staged knife starts aimed at the staging point; its real direction is chosen only
            // at release.
            DioKnife knife = Launch(owner, hand, (point - hand).normalized, damage, crit);
            knife.hitVolume = 0.22f;
            knife.staged = true;
            knife.stagePoint = point;
            knife.releaseAt = release;
            knife.exTarget = target;
            knife.targetOffset = targetOffset;
            return knife;
        }

        public static DioKnife Launch(GameObject owner, Vector3 origin, Vector3 direction, float damage, bool crit)
        {
            GameObject go = new GameObject("DioKnife");
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.name = "DioKnife";
            go.transform.position = origin;
            // A random roll of up to 50° either way about the flight axis varies each knife's look
            // without changing its direction.
            go.transform.rotation = Util.QuaternionSafeLookRotation(direction) * Quaternion.AngleAxis(
                Random.Range(-50f, 50f), Vector3.forward);
            go.transform.localScale = Vector3.one;

            DioKnife knife = go.AddComponent<DioKnife>();
            knife.owner = owner;
            knife.direction = direction;
            knife.damage = damage;
            knife.crit = crit;
            if (!material) { material = new Material(DioFeedback.RingShader); }
            go.GetComponent<Renderer>().sharedMaterial = material;
            if (!mesh) { mesh = DioKnifeMesh.Create(); }
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            return knife;
        }

        private void FixedUpdate()
        {
            if (!owner)
            {
                Destroy(gameObject);
                return;
            }
            if (staged)
            {
                // A staged knife whose target is gone or dead is removed rather than released.
                if (!exTarget || !exTarget.healthComponent.alive)
                {
                    Destroy(gameObject);
                    return;
                }
                if (Time.time < releaseAt)
                {
                    // Before release it moves toward the stage point at the same 65 units per
                    // second. It is destroyed if the next spot fails ClearKnife or world geometry
                    // blocks the step.
                    Vector3 next = Vector3.MoveTowards(transform.position, stagePoint, 65f * Time.fixedDeltaTime);
                    if (!DioSpecialGeometry.ClearKnife(next) || Physics.Linecast(
                        transform.position, next, LayerIndex.world.mask))
                    { Destroy(gameObject); return; }
                    transform.position = next;
                    transform.rotation = Util.QuaternionSafeLookRotation(
                        exTarget.corePosition + targetOffset - transform.position);
                    return;
                }
                if (!DioSpecialGeometry.ClearKnife(transform.position))
                { Destroy(gameObject); return; }
                staged = false;
                // The direction is fixed once here from the target's core position plus offset;
                // after this the knife does not home.
                direction = (exTarget.corePosition + targetOffset - transform.position).normalized;
                transform.rotation = Util.QuaternionSafeLookRotation(direction);
            }
            float travel = 65f * Time.fixedDeltaTime;
            if (DioTimeWorld.StopsProjectileOf(owner))
            {
                if (stopWindow != DioTimeWorld.Active) { stopWindow = DioTimeWorld.Active; stoppedTravel = 0f; }
                // With a 0.02 s fixed step it moves 1.3, 1.3, then 0.4 units. After that travel is
                // 0, and the knife waits in place without attacking.
                travel = Mathf.Min(travel, Mathf.Max(0f, 3f - stoppedTravel));
                if (travel <= 0f) { return; }
                stoppedTravel += travel;
            }
            else { stopWindow = null; stoppedTravel = 0f; }
            bool collided = false;
            // The sweep length equals this step's travel, so consecutive steps cover the path with
            // no gaps.
            new BulletAttack
            {
                owner = owner,
                weapon = owner,
                origin = transform.position,
                aimVector = direction,
                maxDistance = travel,
                radius = 0.18f,
                damage = damage,
                isCrit = crit,
                procCoefficient = 0.7f,
                bulletCount = 1u,
                hitEffectPrefab = null,
                falloffModel = BulletAttack.FalloffModel.None,
                hitCallback = delegate (BulletAttack attack, ref BulletAttack.BulletHit hit)
                {
                    if (hit.collider)
                    {
                        // Only the first collider hit in a sweep plays the impact cue; the default
                        // callback still runs for every hit.
                        if (!collided) { DioFeedback.KnifeImpact(owner, hit.point, hitVolume); }
                        collided = true;
                    }
                    return BulletAttack.defaultHitCallback(attack, ref hit);
                }
            }.Fire();

            transform.position += direction * travel;
            traveled += travel;
            // Creep during a time stop also counts toward the 120-unit limit.
            if (collided || traveled >= 120f) { Destroy(gameObject); }
        }
    }
}
