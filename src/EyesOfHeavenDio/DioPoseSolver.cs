/*
 * Static pose helpers that move and turn a rig's root and bend two-bone limbs toward world-space
 * targets. Bone positions are read through VisualPosition, which rescales offsets from a
 * visual-space transform by its x scale, and Arm applies the inverse to its target before solving.
 * Each method places the root first and then calls Arm, because Arm reads the bones' current
 * positions. AimStand does the facing and placement that AimPunchBody builds on, while RollerPunch
 * and Handstand lay whole bodies against a surface point.
 */
using UnityEngine;

namespace EyesOfHeavenDio;

/// <summary>Inverse-kinematics helpers that aim, lay down and invert the character and Stand rigs.</summary>
public static class DioPoseSolver
{
    /// <summary>
    /// Turns the root to face direction and moves it so the shoulder midpoint, measured by
    /// VisualPosition, lands reach units ahead of origin; without both shoulders the root itself
    /// goes there.
    /// </summary>
    public static void AimStand(Transform root, Transform space, Transform leftShoulder, Transform rightShoulder,
        Vector3 origin, Vector3 direction, float reach = 1.5f)
    {
        // A near-zero direction leaves the root untouched.
        if (direction.sqrMagnitude < 0.0001f) return;
        direction.Normalize();
        var side = Vector3.Cross(Vector3.up, direction);
        // When direction is nearly straight up or down the cross product with world up vanishes,
        // so the root's own right axis is used, then world right.
        if (side.sqrMagnitude < 0.000001f) side = Vector3.ProjectOnPlane(root.right, direction);
        if (side.sqrMagnitude < 0.000001f) side = Vector3.right;
        // Cross(direction, side) is perpendicular to direction, so LookRotation gets an orthogonal
        // up; for direction (0,0,1) side is (1,0,0) and up comes out as (0,1,0).
        root.rotation = Quaternion.LookRotation(direction, Vector3.Cross(direction, side.normalized));
        // The shoulder offset is measured after the rotation, since turning the root moves the
        // shoulders.
        if (leftShoulder && rightShoulder)
            root.position += origin + direction * reach -
                ((VisualPosition(space, leftShoulder) + VisualPosition(space, rightShoulder)) * 0.5f);
        else root.position = origin + direction * reach;
    }

    /// <summary>
    /// Clamps the pelvis to within 30 degrees of its rest orientation relative to the root; a
    /// pelvis turned 50 degrees ends 30 degrees off, and one within 30 keeps its rotation.
    /// </summary>
    public static void LimitStandTurn(Transform root, Transform pelvis, Quaternion rest)
    {
        if (!pelvis) return;
        var restRotation = root.rotation * rest;
        pelvis.rotation = Quaternion.RotateTowards(restRotation, pelvis.rotation, 30f);
    }

    public static void AimPunchBody(Transform root, Transform space, Transform left, Transform right,
        Vector3 origin, Vector3 direction)
    {
        // A direction whose horizontal part is shorter than 0.05 falls back to the root's
        // flattened forward, then world forward.
        var flat = Vector3.ProjectOnPlane(direction, Vector3.up);
        if (flat.sqrMagnitude < 0.0025f) flat = Vector3.ProjectOnPlane(root.forward, Vector3.up);
        if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
        AimStand(root, space, left, right, origin, flat.normalized, 2f);
        // Adds back the vertical part, so the shoulders end at origin plus the full direction
        // times 2 while the body stays level.
        if (direction.sqrMagnitude > 0.0001f)
            root.position += (direction.normalized - flat.normalized) * 2f;
    }

    /// <summary>
    /// Bends the chain formed by the right bone's grandparent and parent so the right bone moves
    /// toward a point 2.8 units along direction; blend 0 keeps its current position, blend 1
    /// reaches the full point.
    /// </summary>
    public static void AlignPunch(Transform root, Transform space, Transform left, Transform right,
        Vector3 origin, Vector3 direction, float blend)
    {
        if (!left || !right || direction.sqrMagnitude < 0.0001f) return;
        direction.Normalize();
        var shoulder = VisualPosition(space, right);
        var upper = right.parent; var chest = upper ? upper.parent : null;
        if (!chest || !upper) return;
        var target = Vector3.Lerp(shoulder, origin + direction * 2.8f, Mathf.Clamp01(blend));
        Arm(chest, upper, right, target, root.right + Vector3.up * 0.2f, direction, space);
    }

    public static void RollerPunch(Transform root, Transform pelvis, Transform spine,
        Transform[] thighs, Transform[] calves, Transform[] feet,
        Transform[] upper, Transform[] lower, Transform[] hands,
        Vector3 surface, Vector3 right, Vector3 forward, float phase, Transform space,
        bool finisher = false)
    {
        if (!pelvis || !spine) return;
        // ramp eases from 0 to 1 over phase 0 to 0.25; punch is a sine with a 0.3 period, so at
        // phase 0.325 the argument is pi/2 and punch is 1.
        float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase / 0.25f));
        float punch = Mathf.Sin((phase - 0.25f) * Mathf.PI / 0.15f) * ramp;
        var pelvisPosition = VisualPosition(space, pelvis);
        // Shifts the root so the pelvis sits 0.18 behind the surface point, sways sideways with
        // the punch, and sinks from 1.12 to 0.68 high as ramp grows.
        root.position += surface - forward * 0.18f + right * punch * 0.065f +
            Vector3.up * (Mathf.Lerp(1.12f, 0.68f, ramp) - Mathf.Abs(punch) * 0.035f) - pelvisPosition;
        // Pitches the spine forward about right by up to 76 degrees plus 7 per unit of punch, and
        // twists it up to 13 degrees about world up, on top of its current rotation.
        spine.rotation = Quaternion.AngleAxis(punch * 13f, Vector3.up) *
            Quaternion.AngleAxis((76f + Mathf.Abs(punch) * 7f) * ramp, right) * spine.rotation;
        // Keep the lowered body in its fully laid-down posture, close enough to the
        // surface for the stretched arms to reach it. A rig missing an arm bone skips this.
        if (ramp > 0.99f && upper[0] && upper[1] && lower[0] && lower[1] && hands[0] && hands[1])
        {
            // Shoulder midpoint and the mean length of the two arms, upper plus lower segment
            // each.
            float armLength = 0f; var shoulders = Vector3.zero;
            for (int i = 0; i < 2; i++)
            {
                shoulders += VisualPosition(space, upper[i]) * 0.5f;
                armLength += (Vector3.Distance(VisualPosition(space, upper[i]), VisualPosition(space, lower[i])) +
                    Vector3.Distance(VisualPosition(space, lower[i]), VisualPosition(space, hands[i]))) * 0.5f;
            }
            // Lowers the root by how far the shoulders rise above surface + 0.13 + 0.88 arm
            // lengths, between 0 and 0.12; with shoulders 0.9 up and arms 0.6 long the excess
            // 0.242 clamps to 0.12.
            root.position -= Vector3.up * Mathf.Clamp(shoulders.y - surface.y - 0.13f - armLength * 0.88f, 0f, 0.12f);
        }
        // Plant the legs and the stretched arms on the surface.
        for (int side = 0; side < 2; side++)
        {
            // Side 0 goes toward -right, side 1 toward +right.
            float sign = side == 0 ? -1 : 1;
            // The foot's world rotation is saved because bending thigh and calf would swing it,
            // and it is put back afterwards.
            var footRotation = feet[side] ? feet[side].rotation : Quaternion.identity;
            // Feet go 0.38 sideways, 0.25 back and 0.24 up from the surface point, with knees bent
            // forward.
            Arm(thighs[side], calves[side], feet[side], surface + right * sign * 0.38f - forward * 0.25f +
                Vector3.up * 0.24f, forward, right, space);
            if (feet[side]) feet[side].rotation = footRotation;
            // The arms rise in turn with the punch rhythm; the finisher keeps them down.
            float raise = finisher ? 0f :
                phase < 0.25f ? 0.45f : Mathf.Max(0f, Mathf.Sin((phase - 0.25f) * Mathf.PI / 0.15f + side * Mathf.PI)) * 0.42f;
            // Hands go 0.55 ahead, 0.28 sideways and 0.13 plus the raise above the surface, with
            // elbows bent outward and slightly back.
            var target = surface + right * sign * 0.28f + forward * 0.55f + Vector3.up * (0.13f + raise);
            Arm(upper[side], lower[side], hands[side], target, right * sign - forward * 0.2f, forward, space);
        }
    }

    /// <summary>Rotates the complete standing rig, lets its limbs follow, then
    /// anchors both visible wrists, so elbows and IK-driven fingers stay correct.</summary>
    public static Vector3 Handstand(Transform root, Quaternion rotation,
        Transform[] upper, Transform[] lower, Transform[] hands, Vector3 surface,
        Vector3 right, Vector3 forward, Transform visualSpace = null)
    {
        // Overwrites the root's local rotation with the given rotation flipped 180 degrees about
        // x.
        root.localRotation = rotation * Quaternion.Euler(180f, 0f, 0f);
        // Without all six arm bones the rig is only flipped and the surface point is returned.
        if (!upper[0] || !upper[1] || !lower[0] || !lower[1] || !hands[0] || !hands[1])
            return surface;
        var shoulder = (VisualPosition(visualSpace, upper[0]) + VisualPosition(visualSpace, upper[1])) * 0.5f;
        float armLength = 0f;
        for (int i = 0; i < 2; i++)
            armLength += Vector3.Distance(VisualPosition(visualSpace, upper[i]), VisualPosition(visualSpace, lower[i])) +
                         Vector3.Distance(VisualPosition(visualSpace, lower[i]), VisualPosition(visualSpace, hands[i]));
        armLength *= 0.5f;
        // Puts the shoulder midpoint 0.9 arm lengths plus 0.08 above the surface; arms 0.6 long
        // give 0.62.
        root.position += surface + Vector3.up * (armLength * 0.9f + 0.08f) - shoulder;
        // Hands are placed about shoulder width apart, at most 60 centimetres.
        float width = Mathf.Clamp(Vector3.Distance(VisualPosition(visualSpace, upper[0]), VisualPosition(visualSpace, upper[1])) * 0.55f, 0.18f, 0.6f);
        var handTarget = surface;
        for (int side = 0; side < 2; side++)
        {
            float sign = side == 0 ? -1f : 1f;
            handTarget = surface + right * sign * width + forward * 0.04f + Vector3.up * 0.08f;
            Arm(upper[side], lower[side], hands[side], handTarget, right * sign, forward, visualSpace);
        }
        // Returns the target of the +right hand, the last one placed.
        return handTarget;
    }

    /// <summary>Bones are on the scaled visual body. Convert to root space.</summary>
    public static Vector3 VisualPosition(Transform visualSpace, Transform bone)
    {
        // Without a visual space the bone's world position is used as is; otherwise its offset
        // from the space is scaled by the absolute x scale, so a bone 1 unit away under scale 0.01
        // maps to 0.01.
        if (!visualSpace) return bone.position;
        return visualSpace.position + (bone.position - visualSpace.position) * Mathf.Abs(visualSpace.lossyScale.x);
    }

    /// <summary>Analytic two-bone solver: arm lengths do not bend or stretch.</summary>
    public static void Arm(Transform upper, Transform lower, Transform hand,
        Vector3 target, Vector3 bend, Vector3 forward, Transform visualSpace = null)
    {
        if (!upper || !lower || !hand) return;
        // Maps the target back into the bones' unscaled world positions, the inverse of
        // VisualPosition, guarding against a zero scale.
        if (visualSpace) target = visualSpace.position + (target - visualSpace.position) / Mathf.Max(0.0001f, Mathf.Abs(visualSpace.lossyScale.x));
        var p0 = upper.position;
        var gap = target - p0;
        float a = Vector3.Distance(p0, lower.position), b = Vector3.Distance(lower.position, hand.position);
        // Zero-length bones or a target at the shoulder leave the arm unchanged.
        if (a < 0.000001f || b < 0.000001f || gap.sqrMagnitude < 0.0000000001f) return;
        // Keeping the distance strictly between |a-b| and a+b makes a valid triangle, so an
        // unreachable target gives a straight arm pointing at it and a too-close one a folded arm.
        float d = Mathf.Clamp(gap.magnitude, Mathf.Abs(a - b) + 0.000001f, a + b - 0.000001f);
        var axis = gap.normalized;
        // Law of cosines: x is how far along the axis the elbow lies; with a = b = 1 and d = 1.6,
        // x = 0.8 and the elbow sits sqrt(1 - 0.64) = 0.6 off the axis.
        float x = (a * a - b * b + d * d) / (2 * d);
        // The bend hint, flattened against the axis, picks which side the elbow goes; if the hint
        // lies along the axis, Cross(axis, forward) is used.
        var side = Vector3.ProjectOnPlane(bend, axis).normalized;
        if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(axis, forward).normalized;
        var p1 = p0 + axis * x + side * Mathf.Sqrt(Mathf.Max(0, a * a - x * x));
        // Upper turns first so the elbow moves to p1; the forearm rotation then reads the moved
        // elbow and points the hand at the clamped target.
        upper.rotation = Quaternion.FromToRotation(lower.position - p0, p1 - p0) * upper.rotation;
        lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, p0 + axis * d - lower.position) * lower.rotation;
    }
}
