/*
 * Loops the first idle clip found on a character-select display model. When HoverStand is set, it
 * also moves the model beside its parent using its baked mesh bounds, then bobs it each frame.
 * Start does the one-time setup and records the resting position, and LateUpdate moves the model
 * only once Start has set ready.
 */
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    /// <summary>Animates a character-select display model and optionally lets it hover.</summary>
    public sealed class DioDisplayAnimation : MonoBehaviour
    {
        public bool HoverStand;
        private Vector3 hoverOrigin;
        private bool ready;

        private void Start()
        {
            gameObject.AddComponent<DioVisualDiagnostics>();
            Animation animation=GetComponentInChildren<Animation>();
            if(!animation) return;
            foreach(AnimationState state in animation)
                if(state.name.EndsWith("_bas_nut", System.StringComparison.Ordinal) || state.name.EndsWith("_bas_s_nut", System.StringComparison.Ordinal))
                {
                    state.wrapMode=WrapMode.Loop;
                    state.speed=HoverStand?0.65f:1f;
                    animation.Play(state.name);
                    // Sampling applies the idle's current frame now, so the mesh baked below
                    // measures that pose.
                    animation.Sample();
                    break;
                }
            if(HoverStand)
            {
                Bounds bounds=default;
                // This local tracks whether any vertex has been seen yet; the ready field gates
                // hovering.
                bool any=false;
                foreach(SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Mesh mesh=new Mesh();
                    renderer.BakeMesh(mesh);
                    foreach(Vector3 vertex in mesh.vertices)
                    {
                        // Vertices go into the parent's local space, the same space as
                        // localPosition, so the bounds can shift this transform directly.
                        Vector3 point=transform.parent.InverseTransformPoint(renderer.transform.TransformPoint(vertex));
                        if(!any){bounds=new Bounds(point,Vector3.zero);any=true;}
                        else bounds.Encapsulate(point);
                    }
                    Object.Destroy(mesh);
                }
                // Moves the bounds centre to (0.7, 0.55 + half height, -0.8), which puts the mesh
                // bottom at 0.55. For example, centre y 1.0 with extents y 1.0 moves up by 0.55.
                if(any) transform.localPosition+=new Vector3(0.7f,0.55f+bounds.extents.y,-0.8f)-bounds.center;
                hoverOrigin=transform.localPosition; ready=true;
            }
        }

        private void LateUpdate()
        {
            // Bobs 0.08 above and below hoverOrigin on unscaled time, so the bob keeps running
            // while game time is paused or slowed.
            if (HoverStand && ready) transform.localPosition=hoverOrigin+Vector3.up*(0.08f*Mathf.Sin(Time.unscaledTime*1.35f));
        }
    }
}
