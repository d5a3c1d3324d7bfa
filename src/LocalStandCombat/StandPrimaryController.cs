/*
 * Drives a companion figure that flies from a rest spot beside its owner to a standoff point in
 * front of an enemy, holds there while the attack lands, then returns home. Acquire picks an enemy
 * with a BullseyeSearch scored by aim angle and distance. Begin locks that enemy, and Tick moves
 * the figure while the target stays valid. Release starts the trip back, and FixedUpdate carries
 * it out. A recent target is kept for 0.85 seconds, or for as long as primary stays held or
 * continuous mode is on, so quick repeat attacks stay on one enemy. Continuous mode retargets on
 * its own, and Update smooths the facing and shows a tracking indicator for local players.
 */
using System.Collections.ObjectModel;
using RoR2;
using UnityEngine;

namespace LocalStandCombat;

internal sealed class StandPrimaryController : MonoBehaviour
{
    private CharacterBody body;
    private HurtBox target;
    private Vector3 approach;
    private Vector3? pointOverride;
    private float travelSpeed;
    private float returnStarts;
    private float nextSearch;
    /// <summary>
    /// retainedTarget stays preferred until retainUntil, even after the figure stops attacking it.
    /// </summary>
    private float retainUntil;
    private HurtBox retainedTarget;
    private Vector3 previousPosition;
    private Indicator indicator;
    private HurtBox tracking;
    /// <summary>
    /// Set when the lock was made while primary was held or during continuous mode; Acquire then
    /// keeps the lock whatever the aim.
    /// </summary>
    private bool heldLock;
    private bool continuous;
    /// <summary>
    /// Last known target position; with a held lock, Acquire picks the replacement nearest to it.
    /// </summary>
    private Vector3 lastTargetPoint;
    private float nextRetarget;
    internal bool Continuous => continuous;
    private bool PrimaryHeld => body && body.inputBank && body.inputBank.skill1.down;
    internal bool Active { get; private set; }
    internal bool TargetedAction { get; private set; }
    internal bool Returning { get; private set; }
    internal bool Visible => Active || Returning;
    internal Vector3 Position { get; private set; }
    /// <summary>
    /// Interpolates between the last two fixed-step positions: with a 0.02 s fixed step and 0.01 s
    /// past the last one, it returns the midpoint.
    /// </summary>
    internal Vector3 RenderPosition => Vector3.Lerp(
        previousPosition,
        Position,
        Mathf.Clamp01((Time.time - Time.fixedTime) / Mathf.Max(0.001f, Time.fixedDeltaTime)));
    internal Vector3 Direction { get; private set; }
    internal Vector3 RenderDirection => renderDirection;
    /// <summary>
    /// Returning also covers the combo grace before returnStarts, during which the figure hovers in
    /// place.
    /// </summary>
    internal bool ReturningHome => Returning && Time.time >= returnStarts;
    internal HurtBox Target => target;
    private readonly BullseyeSearch search = new();
    private Vector3 renderDirection = Vector3.forward;
    private void Awake() => body = GetComponent<CharacterBody>();
    internal static StandPrimaryController Of(GameObject owner) =>
        owner.GetComponent<StandPrimaryController>() ?? owner.AddComponent<StandPrimaryController>();
    /// <summary>
    /// Accepts only a live hurtbox on another body whose team is neither the owner's, Neutral nor
    /// None. It must also be within Range of the owner's core with no world geometry in between.
    /// </summary>
    internal bool ValidTarget(HurtBox candidate)
    {
        if (!body || !body.healthComponent || !body.healthComponent.alive || !candidate)
            return false;
        HealthComponent health = candidate.healthComponent;
        if (!health || !health.alive || health == body.healthComponent ||
            !health.body || !health.body.teamComponent || !body.teamComponent)
            return false;
        TeamIndex team = health.body.teamComponent.teamIndex;
        if (team == body.teamComponent.teamIndex || team == TeamIndex.Neutral || team == TeamIndex.None)
            return false;
        Vector3 point = candidate.transform.position;
        return StandPrimaryRules.InRange((point - body.corePosition).sqrMagnitude) &&
            !Physics.Linecast(body.corePosition, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }
    internal HurtBox Acquire(Ray aim)
    {
        if (!body || !body.teamComponent)
            return null;
        // The current target while active, otherwise the recently retained one until retainUntil
        // passes.
        HurtBox retained = Active ? target : Time.time < retainUntil ? retainedTarget : null;
        // The target is kept when the lock is held, or when it still lies within about 33 degrees
        // of the aim (dot of at least 0.84).
        if (ValidTarget(retained) && ((heldLock && (PrimaryHeld || continuous)) ||
            Vector3.Dot((retained.transform.position - aim.origin).normalized,
                aim.direction.normalized) >= 0.84f))
        {
            return retained;
        }
        bool preserve = heldLock && (PrimaryHeld || continuous);
        TeamMask filter = TeamMask.all;
        filter.RemoveTeam(body.teamComponent.teamIndex);
        filter.RemoveTeam(TeamIndex.Neutral);
        search.teamMaskFilter = filter;
        search.filterByLoS = true;
        // A held lock searches all the way around the owner's core; otherwise the search covers a
        // cone of AimAngle around the aim.
        search.searchOrigin = preserve ? body.corePosition : aim.origin;
        search.searchDirection = aim.direction;
        search.sortMode = BullseyeSearch.SortMode.Angle;
        // ValidTarget measures range from the core, so the search reach adds the gap between the
        // aim origin and the core.
        search.maxDistanceFilter = StandPrimaryRules.Range + Vector3.Distance(aim.origin, body.corePosition);
        search.maxAngleFilter = preserve ? 180f : StandPrimaryRules.AimAngle;
        search.RefreshCandidates();
        search.FilterOutGameObject(gameObject);
        HurtBox best = null;
        float bestScore = float.PositiveInfinity;
        foreach (HurtBox candidate in search.GetResults())
        {
            if (!ValidTarget(candidate)) continue;
            Vector3 point = candidate.transform.position;
            // With a held lock, the nearest enemy to the lost target's last point wins. Otherwise
            // angle dominates: an enemy dead ahead and 10 m from the core scores 1.2, while one at
            // dot 0.95 and 5 m scores 20.3, so the centred enemy wins.
            float score = preserve ? (point - lastTargetPoint).sqrMagnitude :
                (1f - Vector3.Dot((point - aim.origin).normalized, aim.direction.normalized)) * 400f +
                (point - body.corePosition).sqrMagnitude * 0.012f;
            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }
    private Vector3 Forward()
    {
        Vector3 forward = body && body.characterDirection ? body.characterDirection.forward : transform.forward;
        forward.y = 0f;
        return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
    }
    private Vector3 Rest()
    {
        Vector3 forward = Forward();
        // 0.8 m to the owner's right, 0.8 m behind and 0.3 m up, relative to the flattened facing.
        return body.corePosition + Vector3.Cross(Vector3.up, forward) * 0.8f - forward * 0.8f + Vector3.up * 0.3f;
    }
    internal bool Begin(HurtBox locked, Vector3 aim, float windup)
    {
        // Set even when the target is rejected, so a failed start still counts as a targeted
        // action until the return finishes; with no return to make it clears at once.
        TargetedAction = true;
        if (!ValidTarget(locked))
        {
            Release();
            if (!Returning) TargetedAction = false;
            return false;
        }
        // Starting from hidden, the figure appears at rest with zero speed rather than where it
        // last stopped.
        if (!Visible)
        {
            Position = Rest();
            travelSpeed = 0f;
        }
        previousPosition = Position;
        // Re-locking the same target keeps the old approach direction, so repeated strikes come
        // from the same side instead of swinging around.
        bool sameTarget = locked == retainedTarget;
        target = locked;
        retainedTarget = locked;
        lastTargetPoint = locked.transform.position;
        heldLock = PrimaryHeld || continuous;
        retainUntil = Time.time + 0.85f;
        pointOverride = null;
        if (!sameTarget || approach.sqrMagnitude < 0.001f)
        {
            // The horizontal direction from owner to target; if the two are stacked vertically,
            // the owner's facing is used instead.
            approach = locked.transform.position - body.corePosition;
            approach.y = 0f;
            approach = approach.sqrMagnitude > 0.001f ? approach.normalized : Forward();
        }
        Direction = approach;
        Active = true;
        Returning = false;
        return true;
    }
    internal void SetPoint(Vector3 point) => pointOverride = point;
    private Vector3 TargetPoint() =>
        pointOverride ?? target.transform.position;
    private Vector3 Destination()
    {
        // Stops Standoff metres short along the approach. For a target with a character motor, and
        // with no SetPoint override, the destination is held at least 1.4 m above the target's
        // feet.
        Vector3 destination = TargetPoint() - approach * StandPrimaryRules.Standoff;
        CharacterBody victim = target ? target.healthComponent.body : null;
        if (pointOverride == null && victim && victim.characterMotor)
            destination.y = Mathf.Max(destination.y, victim.footPosition.y + 1.4f);
        return destination;
    }
    internal void Tick(float deltaTime)
    {
        if (!Active)
            return;
        if (!ValidTarget(target))
        {
            Release();
            return;
        }
        lastTargetPoint = target.transform.position;
        Vector3 destination = Destination();
        // Speed ramps toward a distance-based goal at Acceleration per second, so it eases off as
        // the gap closes: from 2 m away the goal is 24 m/s.
        travelSpeed = Mathf.MoveTowards(travelSpeed,
            StandPrimaryRules.TravelSpeed(Vector3.Distance(Position, destination)),
            StandPrimaryRules.Acceleration * deltaTime);
        Vector3 next = Vector3.MoveTowards(Position, destination, travelSpeed * deltaTime);
        Vector3 movement = next - Position;
        // A 0.15 m sphere sweep ends the step 0.03 m before any world surface, so the figure halts
        // at walls and may fall short of its destination.
        if (movement.sqrMagnitude > 0.000001f &&
            Physics.SphereCast(Position, 0.15f, movement.normalized, out RaycastHit hit,
                movement.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            next = Position + movement.normalized * Mathf.Max(0f, hit.distance - 0.03f);
        previousPosition = Position;
        Position = next;
        Vector3 direction = TargetPoint() - Position;
        if (direction.sqrMagnitude > 0.001f)
            Direction = direction.normalized;
    }
    /// <summary>
    /// True when the figure is within 0.8 m of the destination.
    /// </summary>
    internal bool Arrived => Active && ValidTarget(target) &&
        (Position - Destination()).sqrMagnitude <= 0.64f;
    internal bool TryAttackRay(out Ray ray)
    {
        ray = new Ray(Position, Direction);
        // The ray is filled in even when the result is false; it is meant for use only after
        // arrival with a clear line to the target.
        return Arrived && !Physics.Linecast(Position, target.transform.position,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }
    internal bool CanHit(HealthComponent health)
    {
        if (!health || !health.body)
            return false;
        // A health other than the locked target's is checked through its body's main hurtbox.
        HurtBox hurtBox = target && target.healthComponent == health ? target : health.body.mainHurtBox;
        return Arrived && ValidTarget(hurtBox) && !Physics.Linecast(Position, hurtBox.transform.position,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }
    internal void Release()
    {
        if (Active)
        {
            Returning = true;
            // While primary is held or in continuous mode, the trip home waits ComboGrace seconds,
            // so a follow-up Begin can resume from where the figure is.
            returnStarts = Time.time + (PrimaryHeld || continuous ? StandPrimaryRules.ComboGrace : 0f);
            retainUntil = Time.time + 0.85f;
        }
        // With no active attack, this only clears the target and starts no return.
        Active = false;
        target = null;
        pointOverride = null;
    }
    internal void BeginContinuous(Ray aim, bool selectTarget = true)
    {
        continuous = true;
        HurtBox candidate = selectTarget ? Acquire(aim) : null;
        if (candidate)
            Begin(candidate, aim.direction, 0f);
        // Retarget attempts are limited to one every 0.12 s.
        nextRetarget = Time.time + 0.12f;
    }
    internal void TickContinuous(Ray aim, float deltaTime, bool selectTarget = true)
    {
        if (!continuous)
            return;
        if (!Active || !ValidTarget(target))
        {
            Release();
            if (selectTarget && Time.time >= nextRetarget)
            {
                nextRetarget = Time.time + 0.12f;
                HurtBox candidate = Acquire(aim);
                if (candidate)
                    Begin(candidate, aim.direction, 0f);
            }
        }
        Tick(deltaTime);
    }
    internal void FollowContinuous(HurtBox locked)
    {
        // Follows a lock chosen elsewhere; an invalid lock ends the current attack.
        if (!continuous || locked == target)
            return;
        if (ValidTarget(locked))
            Begin(locked, Direction, 0f);
        else
            Release();
    }
    internal void StopContinuous()
    {
        continuous = false;
        heldLock = false;
        retainedTarget = null;
        retainUntil = 0f;
        Release();
        // Overrides the grace set by Release, so the figure heads home at once.
        returnStarts = Time.time;
    }
    internal void Cancel()
    {
        // A hard reset with no return trip: the figure disappears from wherever it was.
        TargetedAction = continuous = heldLock = Returning = Active = false;
        target = retainedTarget = null;
        pointOverride = null;
        travelSpeed = 0f;
    }
    private bool IsLocal()
    {
        ReadOnlyCollection<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
        for (int index = 0; index < users.Count; index++)
        {
            if (users[index].cachedBody == body)
                return true;
        }
        return false;
    }
    private void FixedUpdate()
    {
        if (!body || !body.healthComponent || !body.healthComponent.alive)
        {
            Cancel();
            return;
        }
        // Letting go of primary outside continuous mode drops the retained lock; holding it keeps
        // pushing retainUntil forward.
        if (!PrimaryHeld && !continuous)
        {
            heldLock = false;
            retainedTarget = null;
            retainUntil = 0f;
        }
        else if (heldLock && retainedTarget)
        {
            retainUntil = Time.time + 0.85f;
        }
        if (ReturningHome)
        {
            previousPosition = Position;
            Vector3 home = Rest();
            // Adds the owner's move speed to the goal so the figure can catch up with a running
            // owner.
            travelSpeed = Mathf.MoveTowards(travelSpeed,
                StandPrimaryRules.TravelSpeed(Vector3.Distance(Position, home)) + body.moveSpeed,
                StandPrimaryRules.Acceleration * Time.fixedDeltaTime);
            Position = Vector3.MoveTowards(Position, home, travelSpeed * Time.fixedDeltaTime);
            Direction = Forward();
            // Within 0.1 m of home, the return ends and the targeted action is over.
            if ((Position - home).sqrMagnitude < 0.01f)
                Returning = TargetedAction = false;
        }
        else if (Returning)
            previousPosition = Position;
    }
    private void Update()
    {
        if (Visible && Direction.sqrMagnitude > 0.001f)
            renderDirection = Vector3.Lerp(renderDirection, Direction,
                1f - Mathf.Exp(-14f * Time.deltaTime)).normalized;
        // The indicator and the tracking search run only for a body controlled by a local user.
        if (!body || !body.inputBank || !IsLocal())
            return;
        if (indicator == null)
        {
            GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
            if (prefab)
                indicator = new Indicator(gameObject, prefab);
        }
        // The tracking search runs at most ten times a second.
        if (Time.time >= nextSearch)
        {
            nextSearch = Time.time + 0.1f;
            tracking = Acquire(new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection));
        }
        if (indicator != null)
        {
            // Marks the attacked target while active, otherwise the candidate under the aim.
            HurtBox marked = Active ? target : tracking;
            indicator.targetTransform = marked ? marked.transform : null;
            indicator.active = ValidTarget(marked);
        }
    }
    private void OnDisable()
    {
        Cancel();
        if (indicator != null)
            indicator.active = false;
    }
    private void OnDestroy()
    {
        if (indicator != null)
            indicator.active = false;
    }
}
