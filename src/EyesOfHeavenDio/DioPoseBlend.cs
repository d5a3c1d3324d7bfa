using System.Collections.Generic;
using UnityEngine;

namespace EyesOfHeavenDio;

/// <summary>
/// Fades a rig from the pose it showed when Begin was called to the pose the animation sampled
/// this frame. Apply runs in DioVisualDriver's LateUpdate, after sampling.
/// </summary>
public sealed class DioPoseBlend
{
    readonly GameObject root;
    readonly List<Transform> bones = new List<Transform>();
    readonly List<Vector3> positions = new List<Vector3>(), scales = new List<Vector3>();
    readonly List<Quaternion> rotations = new List<Quaternion>();
    float started, seconds;

    public DioPoseBlend(GameObject root) => this.root = root;

    public void Begin(float seconds)
    {
        if (!root) return;
        bones.Clear(); positions.Clear(); rotations.Clear(); scales.Clear();
        // The root itself is left out: callers place it (aim, guard, roller) rather than animate it.
        foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
        {
            if (bone == root.transform) continue;
            bones.Add(bone);
            positions.Add(bone.localPosition);
            rotations.Add(bone.localRotation);
            scales.Add(bone.localScale);
        }
        started = Time.time;
        this.seconds = seconds;
    }

    public void Apply()
    {
        if (bones.Count == 0) return;
        // Linear, so at half the time each bone stands halfway between the two poses.
        float weight = seconds > 0f ? Mathf.Clamp01((Time.time - started) / seconds) : 1f;
        if (weight >= 1f)
        {
            bones.Clear();
            return;
        }
        for (int i = 0; i < bones.Count; i++)
        {
            Transform bone = bones[i];
            if (!bone) continue;
            bone.localPosition = Vector3.Lerp(positions[i], bone.localPosition, weight);
            bone.localRotation = Quaternion.Slerp(rotations[i], bone.localRotation, weight);
            bone.localScale = Vector3.Lerp(scales[i], bone.localScale, weight);
        }
    }
}
