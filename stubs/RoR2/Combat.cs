// Stand-in for the game's combat: DamageInfo/DamageType/DamageReport and the death event, BulletAttack (sphere casts),
// BlastAttack (sphere overlap), OverlapAttack (hitbox boxes), BullseyeSearch, effects, DestroyOnTimer, projectiles, Util,
// TeleportHelper and LayerIndex. Attacks hit the hurtboxes (entityPrecise layer) of living bodies on other teams, never the attacker.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    [Flags] public enum DamageType : uint { Generic = 0, DoT = 1, BypassBlock = 2 }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient;
        public bool crit;
        public Vector3 position;
        public DamageType damageType;
    }

    public class DamageReport
    {
        public readonly CharacterBody victimBody;
        public DamageReport(HealthComponent victim) => victimBody = victim.body;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathServer;
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
    }

    [Flags] public enum AttackerFiltering { AlwaysHit = 1, NeverHitSelf = 2 }

    static class AttackRules
    {
        // A living victim that is not the attacker and not on the attacker's team.
        internal static bool CanHit(HealthComponent victim, GameObject attacker, TeamIndex team) =>
            victim && victim.alive && victim.gameObject != attacker && TeamComponent.GetObjectTeam(victim.gameObject) != team;
        internal static HealthComponent Health(Collider collider)
        {
            var hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
            return hurtBox ? hurtBox.healthComponent : null;
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None }
        public struct BulletHit
        {
            public Vector3 point;
            public Collider collider;
            public HurtBox hitHurtBox;
        }
        // Returns true to stop the bullet at this hit.
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner, weapon, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float maxDistance, radius, damage, force, procCoefficient;
        public bool isCrit, smartCollision;
        public uint bulletCount;
        public LayerMask stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public FalloffModel falloffModel;
        public HitCallback hitCallback;

        // Damages a hittable hurtbox and stops on a stopper layer.
        public static readonly HitCallback defaultHitCallback = (BulletAttack bullet, ref BulletHit hit) =>
        {
            var victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (AttackRules.CanHit(victim, bullet.owner, TeamComponent.GetObjectTeam(bullet.owner)))
                victim.TakeDamage(new DamageInfo { attacker = bullet.owner, damage = bullet.damage, crit = bullet.isCrit, position = hit.point });
            return (bullet.stopperMask.value & (1 << hit.collider.gameObject.layer)) != 0;
        };

        // One bullet casts a sphere along aimVector over hurtboxes and stopper layers; the owner's hurtboxes are skipped, each
        // body is met once, and the bullet ends where the callback says so or on a stopper layer.
        public void Fire()
        {
            // This stub fires one bullet and ignores bulletCount, force, falloffModel and
            // hitEffectPrefab, unlike the game's BulletAttack, which fires bulletCount bullets and
            // pushes what it hits by force.
            var self = owner ? owner.GetComponent<HealthComponent>() : null;
            var met = new HashSet<HealthComponent>();
            var ray = new Ray(origin, aimVector.normalized);
            foreach (var cast in Physics.SphereCastAll(ray, radius, maxDistance, stopperMask.value | LayerIndex.entityPrecise.mask.value, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                var hurtBox = cast.collider.GetComponent<HurtBox>();
                bool stopper = (stopperMask.value & (1 << cast.collider.gameObject.layer)) != 0;
                if (hurtBox && hurtBox.healthComponent && (hurtBox.healthComponent == self || !met.Add(hurtBox.healthComponent)) || !hurtBox && !stopper) continue;
                var hit = new BulletHit { collider = cast.collider, hitHurtBox = hurtBox, point = cast.distance > 0f ? cast.point : cast.collider.ClosestPoint(origin) };
                if (hitCallback(this, ref hit) || stopper) break;
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient;
        public bool crit;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        // Damages every hittable body with a hurtbox inside the sphere once.
        public Result Fire()
        {
            var done = new HashSet<HealthComponent>();
            var effect = EffectCatalog.GetEffectPrefab(impactEffect);
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var victim = AttackRules.Health(collider);
                if (!AttackRules.CanHit(victim, attacker, teamIndex) || !done.Add(victim)) continue;
                Vector3 point = collider.ClosestPoint(position);
                // baseForce, bonusForce and procCoefficient are ignored in this stub, and the
                // damage is not reduced by distance, unlike the game's BlastAttack, which pushes
                // its victims with that force.
                victim.TakeDamage(new DamageInfo { attacker = attacker, damage = baseDamage, crit = crit, position = point });
                if (effect) EffectManager.SimpleEffect(effect, point, Util.QuaternionSafeLookRotation(point - position));
            }
            return new Result { hitCount = done.Count };
        }
    }

    // A box attack: each HitBox is a unit cube scaled and turned by its transform.
    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes;
    }

    public class OverlapAttack
    {
        public struct OverlapAttackFilterStruct { public HealthComponent healthComponent; }
        public GameObject attacker, inflictor, hitEffectPrefab;
        public TeamIndex teamIndex;
        public HitBoxGroup hitBoxGroup;
        public float damage, pushAwayForce, procCoefficient;
        public Vector3 forceVector;
        public bool isCrit;
        public AttackerFiltering attackerFiltering;
        public Func<OverlapAttackFilterStruct, bool> filterCallback;
        readonly HashSet<HealthComponent> ignored = new HashSet<HealthComponent>();

        // Damages the hittable bodies whose hurtboxes touch a hitbox; each body at most once over the attack's life.
        public bool Fire()
        {
            bool hit = false;
            foreach (var box in hitBoxGroup.hitBoxes)
            {
                if (!box.gameObject.activeInHierarchy) continue;
                Transform t = box.transform;
                Vector3 half = t.lossyScale * .5f;
                foreach (var collider in Physics.OverlapSphere(t.position, half.magnitude, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    var victim = AttackRules.Health(collider);
                    if (!AttackRules.CanHit(victim, attacker, teamIndex) || ignored.Contains(victim) || !Touches(collider, t.position, t.rotation, half, out Vector3 point)) continue;
                    if (!filterCallback(new OverlapAttackFilterStruct { healthComponent = victim })) continue;
                    ignored.Add(victim);
                    hit = true;
                    // pushAwayForce and forceVector are ignored here, while the game's
                    // OverlapAttack passes a force with the damage.
                    victim.TakeDamage(new DamageInfo { attacker = attacker, damage = damage, crit = isCrit, position = point });
                    if (hitEffectPrefab) EffectManager.SimpleEffect(hitEffectPrefab, point, t.rotation);
                }
            }
            return hit;
        }

        // Alternating projection between the (convex) collider and the box finds a shared point when they overlap.
        static bool Touches(Collider collider, Vector3 center, Quaternion rotation, Vector3 half, out Vector3 point)
        {
            point = center;
            for (int i = 0; i < 16; i++)
            {
                Vector3 local = Quaternion.Inverse(rotation) * (collider.ClosestPoint(point) - center);
                Vector3 inside = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                point = center + rotation * inside;
                if ((local - inside).sqrMagnitude < 1e-6f) return true;
            }
            return false;
        }
    }

    // Finds the main hurtboxes of living bodies on the filtered teams within distance and angle of a direction, optionally in
    // sight, nearest angle first.
    public class BullseyeSearch
    {
        public enum SortMode { Angle }
        public TeamMask teamMaskFilter;
        public bool filterByLoS;
        public Vector3 searchOrigin, searchDirection;
        public SortMode sortMode;
        public float maxDistanceFilter, maxAngleFilter;
        readonly List<(HurtBox hurtBox, float angle)> candidates = new List<(HurtBox, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                var hurtBox = body && body.healthComponent && body.healthComponent.alive && teamMaskFilter.HasTeam(TeamComponent.GetObjectTeam(body.gameObject)) ? body.mainHurtBox : null;
                if (!hurtBox) continue;
                Vector3 to = hurtBox.transform.position - searchOrigin;
                float distance = to.magnitude, angle = searchDirection.sqrMagnitude > 0f && distance > 0f ? Vector3.Angle(searchDirection, to) : 0f;
                if (distance > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, hurtBox.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((hurtBox, angle));
            }
            candidates.Sort((a, b) => a.angle.CompareTo(b.angle));
        }
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(c => c.hurtBox.healthComponent && c.hurtBox.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToArray();
    }

    public enum EffectIndex { Invalid = -1 }

    // Effect prefabs get their index the first time they are looked up.
    public static class EffectCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            if (!prefab) return EffectIndex.Invalid;
            int index = prefabs.IndexOf(prefab);
            if (index < 0) { index = prefabs.Count; prefabs.Add(prefab); }
            return (EffectIndex)index;
        }
        internal static GameObject GetEffectPrefab(EffectIndex index) => index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null;
    }

    public static class EffectManager
    {
        // A copy of the effect at the point, with a timer.
        public static void SimpleEffect(GameObject prefab, Vector3 position, Quaternion rotation) =>
            UnityEngine.Object.Instantiate(prefab, position, rotation).AddComponent<DestroyOnTimer>();
    }

    // Removes its object after two seconds.
    public class DestroyOnTimer : MonoBehaviour
    {
        private float age;
        public float GetAge() => age;
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            // The lifetime is fixed at two seconds in this stub, unlike the game's DestroyOnTimer,
            // which reads it from a duration field.
            if (age >= 2f) Destroy(gameObject);
        }
    }

    public static class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }

    public static class TeleportHelper
    {
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition) => gameObject.transform.position = newPosition;
    }

    public struct LayerIndex
    {
        public readonly int intVal;
        public LayerMask mask => 1 << intVal;
        LayerIndex(int layer) { intVal = layer; }
        public static readonly LayerIndex world = new LayerIndex(11), entityPrecise = new LayerIndex(22);
    }
}

namespace RoR2.Projectile
{
    // Owner is who fired it, ghost its visual; nothing here fires one.
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public ProjectileGhostController ghost;
    }

    public class ProjectileGhostController : MonoBehaviour { }
}
