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
            // Uses the first state ending in either idle suffix. The hovering model plays it
            // slower.
            foreach(AnimationState state in animation)
                if(state.name.EndsWith("_bas_nut", System.StringComparison.Ordinal) || state.name.EndsWith("_bas_s_nut", System.StringComparison.Ordinal))
                {
                    state.wrapMode=WrapMode.Loop;
                    state.speed=HoverStand?0.65f:1f;
                    animation.Play(state.name);
                    // Sample applies the pose immediately, so the meshes baked below measure the
                    // idle pose rather than the bind pose.
                    animation.Sample();
                    break;
                }
            if(HoverStand)
            {
                Bounds bounds=default;
                // This local tracks whether any vertex has been seen yet. The field of the same
                // name gates hovering.
                bool ready=false;
                foreach(SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Mesh mesh=new Mesh();
                    renderer.BakeMesh(mesh);
                    foreach(Vector3 vertex in mesh.vertices)
                    {
                        // Vertices are taken into the parent's space because localPosition is
                        // adjusted in that space.
                        Vector3 point=transform.parent.InverseTransformPoint(renderer.transform.TransformPoint(vertex));
                        if(!ready){bounds=new Bounds(point,Vector3.zero);ready=true;}
                        else bounds.Encapsulate(point);
                    }
                    Object.Destroy(mesh);
                }
                // Moves the bounds centre to (0.7, 0.55 + extents.y, -0.8), so the lowest point
                // rests at height 0.55. For example, extents.y of 1 puts the centre at 1.55.
                if(ready) transform.localPosition+=new Vector3(0.7f,0.55f+bounds.extents.y,-0.8f)-bounds.center;
                hoverOrigin=transform.localPosition; this.ready=true;
            }
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the bob going when timeScale is 0. It moves ±0.08 with a period
            // of about 4.65 s (2π/1.35).
            if (HoverStand && ready) transform.localPosition=hoverOrigin+Vector3.up*(0.08f*Mathf.Sin(Time.unscaledTime*1.35f));
        }
    }

    /// <summary>Logs what a displayed DIO model actually exposes to Unity.</summary>
    public sealed class DioVisualDiagnostics : MonoBehaviour
    {
        private System.Collections.IEnumerator Start()
        {
            // Logs once, 12 s after the component starts.
            yield return new WaitForSeconds(12f);
            DioPlugin.Log.LogInfo("VISUAL " + name + " active=" + gameObject.activeInHierarchy + " position=" + transform.position + " scale=" + transform.lossyScale);
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = new Mesh();
                renderer.BakeMesh(mesh);
                // World-space vertices give the posed extent to set beside renderer.bounds.
                Vector3[] vertices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(mesh.vertices, v => renderer.transform.TransformPoint(v)));
                // An empty mesh leaves default bounds at the origin.
                Bounds actual = vertices.Length == 0 ? default : new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 vertex in vertices) actual.Encapsulate(vertex);
                DioPlugin.Log.LogInfo("RENDER " + renderer.name + " active=" + renderer.gameObject.activeInHierarchy + " enabled=" + renderer.enabled + " layer=" + renderer.gameObject.layer + " bounds=" + renderer.bounds + " actual=" + actual + " material=" + renderer.sharedMaterial?.name + " shader=" + renderer.sharedMaterial?.shader?.name + " supported=" + renderer.sharedMaterial?.shader?.isSupported);
                UnityEngine.Object.Destroy(mesh);
            }
            foreach (Camera camera in Camera.allCameras) DioPlugin.Log.LogInfo("CAMERA " + camera.name + " mask=" + camera.cullingMask);
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
                DioPlugin.Log.LogInfo("SURFACE " + renderer.transform.parent.name + "/" + renderer.name + " id=" + renderer.GetInstanceID() + " mesh=" + renderer.GetComponent<MeshFilter>().sharedMesh?.name + " materials=" + renderer.sharedMaterials.Length + " material=" + renderer.sharedMaterial?.name + " enabled=" + renderer.enabled + " bounds=" + renderer.bounds);
            CharacterModel model = GetComponentInParent<CharacterModel>();
            // These instance IDs can be matched against the SURFACE ids logged above.
            if (model) foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                DioPlugin.Log.LogInfo("REGISTERED " + info.renderer?.GetInstanceID() + " material=" + info.defaultMaterial?.name);
        }
    }
}
