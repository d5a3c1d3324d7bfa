/*
 * Moves a capsule from one point toward another in steps of at most 0.3 m, lifting each step onto
 * walkable ground. It stops at the last position whose sweep and overlap tests found no collider
 * in the mask and returns that position, which is from itself when the first step is blocked.
 */
using UnityEngine;

namespace EyesOfHeavenDio
{
    public static class DioDashCollision
    {
        public static Vector3 Move(Vector3 from, Vector3 desired, Vector3 center, float radius, float halfHeight, float feetOffset, int mask)
        {
            // A 1 m move takes 4 steps of 0.25 m; a zero-length move takes a single step.
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, desired) / 0.3f));
            var current = from;
            var castRadius = Mathf.Max(0.1f, radius - 0.03f);
            // The offset from the capsule centre to the centre of each end sphere.
            var axis = Vector3.up * (halfHeight - radius);
            for (var step = 1; step <= steps; step++)
            {
                var next = Vector3.Lerp(from, desired, step / (float)steps);
                var rayOrigin = new Vector3(next.x, Mathf.Max(next.y, current.y) + 1.5f, next.z);
                // The ray starts 1.5 m above the higher of next and current and reaches 4 m down.
                // A normal.y above 0.5 means a slope under 60°. The step can only be raised, never
                // lowered.
                if (Physics.Raycast(rayOrigin, Vector3.down, out var ground, 4f, mask, QueryTriggerInteraction.Ignore) && ground.normal.y > 0.5f)
                    next.y = Mathf.Max(next.y, ground.point.y + feetOffset + 0.08f);
                var delta = next - current;
                // The step is blocked if the sweep from current hits something or the capsule at
                // next overlaps something; tiny moves skip the sweep and use only the overlap
                // test.
                if ((delta.sqrMagnitude > 0.000001f && Physics.CapsuleCast(current + center + axis, current + center - axis, castRadius,
                    delta.normalized, out _, delta.magnitude, mask, QueryTriggerInteraction.Ignore)) ||
                    Physics.CheckCapsule(next + center + axis, next + center - axis,
                    castRadius, mask, QueryTriggerInteraction.Ignore))
                    break;
                current = next;
            }
            return current;
        }
    }
}
