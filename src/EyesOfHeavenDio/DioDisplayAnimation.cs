/*
 * Plays a looping idle clip on a displayed DIO model, optionally lifts it to float beside its
 * parent, and adds a delayed logger for the model's renderers. DioDisplayAnimation starts the
 * first state whose name ends in "_bas_nut" or "_bas_s_nut". With HoverStand set, it measures the
 * baked mesh in the parent's space, moves the model to a fixed offset, and bobs it every
 * LateUpdate. DioVisualDiagnostics waits, then writes renderer, camera and material details to the
 * plugin log.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio;

public sealed class DioDisplayAnimation : MonoBehaviour
{
    /// <summary>
    /// Slows the idle clip to 0.65 speed and turns on the placement and bobbing below; it is read
    /// in Start, so it must be set before Start runs.
    /// </summary>
    public bool HoverStand;
    void Start()
    {
        gameObject.AddComponent<DioVisualDiagnostics>();
        var animation=GetComponentInChildren<Animation>();
        if (!animation)return;
        foreach (AnimationState state in animation)
        {
            // The first matching state wins; the loop breaks after it, and a model with no match
            // stays unanimated.
            if (!state.name.EndsWith("_bas_nut",StringComparison.Ordinal) && !state.name.EndsWith("_bas_s_nut",StringComparison.Ordinal))continue;
            state.wrapMode=WrapMode.Loop;state.speed=HoverStand?.65f:1f;animation.Play(state.name);animation.Sample();break;
        }
        if (HoverStand)
        {
            // Bounds are gathered in the parent's local space, so the offset below can be added
            // straight to localPosition.
            var bounds = new Bounds();
            var any=false;
            foreach(var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh=new Mesh();renderer.BakeMesh(mesh);
                foreach(var point in mesh.vertices)
                {
                    var local=transform.parent.InverseTransformPoint(renderer.transform.TransformPoint(point));
                    if(!any){bounds=new Bounds(local,Vector3.zero);any=true;}else bounds.Encapsulate(local);
                }
                Destroy(mesh);
            }
            // Puts the bounds' horizontal centre at (.7, -.8) and its bottom at y = .55; e.g.
            // centre y 1 with extents y 1 adds .55 + 1 - 1 = .55, moving the bottom from 0 to .55.
            if (any) transform.localPosition += new Vector3(.7f,.55f+bounds.extents.y,-.8f)-bounds.center;
            hoverOrigin=transform.localPosition;ready=true;
        }
    }
    void LateUpdate()
    {
        // Bobs 0.08 above and below the placed position on unscaled time, so pausing or slowing
        // the game does not stop it.
        if (HoverStand&&ready)transform.localPosition=hoverOrigin+Vector3.up*(.08f*Mathf.Sin(Time.unscaledTime*1.35f));
    }
    Vector3 hoverOrigin;bool ready;
}

/// <summary>Logs what a displayed DIO model actually exposes to Unity.</summary>
public sealed class DioVisualDiagnostics : MonoBehaviour
{
    private System.Collections.IEnumerator Start()
    {
        // WaitForSeconds uses scaled time, so the report is delayed while the game is paused.
        yield return new WaitForSeconds(12f);
        DioPlugin.Log.LogInfo("VISUAL " + name + " active=" + gameObject.activeInHierarchy + " position=" + transform.position + " scale=" + transform.lossyScale);
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = new Mesh();
            renderer.BakeMesh(mesh);
            Vector3[] vertices = mesh.vertices.Select(v => renderer.transform.TransformPoint(v)).ToArray();
            // An empty baked mesh logs a default zero bounds rather than failing.
            Bounds actual = vertices.Length == 0 ? default : new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 vertex in vertices) actual.Encapsulate(vertex);
            DioPlugin.Log.LogInfo("RENDER " + renderer.name + " active=" + renderer.gameObject.activeInHierarchy + " enabled=" + renderer.enabled + " layer=" + renderer.gameObject.layer + " bounds=" + renderer.bounds + " actual=" + actual + " material=" + renderer.sharedMaterial?.name + " shader=" + renderer.sharedMaterial?.shader?.name + " supported=" + renderer.sharedMaterial?.shader?.isSupported);
            Destroy(mesh);
        }
        foreach (Camera camera in Camera.allCameras) DioPlugin.Log.LogInfo("CAMERA " + camera.name + " mask=" + camera.cullingMask);
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
            DioPlugin.Log.LogInfo("SURFACE " + renderer.transform.parent.name + "/" + renderer.name + " id=" + renderer.GetInstanceID() + " mesh=" + renderer.GetComponent<MeshFilter>().sharedMesh?.name + " materials=" + renderer.sharedMaterials.Length + " material=" + renderer.sharedMaterial?.name + " enabled=" + renderer.enabled + " bounds=" + renderer.bounds);
        CharacterModel model = GetComponentInParent<CharacterModel>();
        if (model) foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
            DioPlugin.Log.LogInfo("REGISTERED " + info.renderer?.GetInstanceID() + " material=" + info.defaultMaterial?.name);
    }
}
