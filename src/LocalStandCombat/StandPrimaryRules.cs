/*
 * Tuning limits and timing helpers for the figure's attacks, including a clock that holds an
 * attack short of contact while the figure is still travelling.
 */
using UnityEngine;

namespace LocalStandCombat;

internal static class StandPrimaryRules
{
    internal const float Range = 25f, AimAngle = 32f, Standoff = 1.3f, MaxTravelSpeed = 34f;
    internal const float Acceleration = 100f, ComboGrace = 0.18f;
    /// <summary>
    /// Squared distance up to 625, which is 25 m.
    /// </summary>
    internal static bool InRange(float distanceSquared) => distanceSquared is >= 0f and <= Range * Range;
    /// <summary>
    /// True when this step reaches the window from start to end of duration: with duration 1, a
    /// window of 0.4 to 0.6, previous 0.35 and current 0.42, the result is true.
    /// </summary>
    internal static bool CrossesContact(float previous, float current, float duration, float start, float end) =>
        duration > 0f && current >= previous && current >= duration * start && previous < duration * end;
    internal static float TravelSpeed(float distance) => Mathf.Min(MaxTravelSpeed, Mathf.Max(3f, distance * 12f));
    internal static float AnimationSpeed(float attackSpeed) => Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.1f, attackSpeed)), 0.4f, 2f);
}

internal sealed class StandAttackClock
{
    internal float Age { get; private set; }
    internal float Previous { get; private set; }
    internal float Waited { get; private set; }
    internal bool TimedOut => Waited >= 1.5f;
    /// <summary>
    /// While tracking and not yet arrived, age stops at 55% of contact, and the held-back time goes
    /// to Waited: contact 0.5, age 0.25 and delta 0.05 give age 0.275 with 0.025 waited.
    /// </summary>
    internal float Advance(float delta, float contact, bool tracking, bool arrived)
    {
        Previous = Age;
        float advanced = Age + Mathf.Max(0f, delta);
        if (tracking && !arrived && Age < contact)
        {
            float freeze = Mathf.Max(Age, contact * 0.55f);
            float capped = Mathf.Min(advanced, freeze);
            Waited += advanced - capped;
            Age = capped;
        }
        else
            Age = advanced;
        return Age;
    }
}
