/*
 * Three self-destroying MonoBehaviours draw the mod's hit and time-stop visuals. DioImpactBurst
 * and DioTimeRings build child LineRenderers on a private material made from
 * DioFeedback.RingShader, expand and fade them over a fixed lifetime, then destroy themselves
 * along with the material. DioScreenPulse sits on a scene camera and post-processes each rendered
 * image. It uses either the time overlay shader (a grey tint plus a frame from the stop or resume
 * atlas) or the short ripple shader, and disables itself once no effect is running.
 */
using UnityEngine;
using RoR2;
namespace EyesOfHeavenDio {
    public sealed class DioImpactBurst : MonoBehaviour {
        public float Size = 1f; public bool Drain; private Material material; private float age; private LineRenderer[] rays;
        /// <summary>
        /// Twelve rays spread by stepping Euler angles of 137.5° and 73° per index. Even rays reach
        /// 2 units and odd rays 1.2, all starting 0.15 out. Local space lets the root's scale grow
        /// them.
        /// </summary>
        private void Start() { material=new Material(DioFeedback.RingShader);rays=new LineRenderer[12];for(int i=0;i<rays.Length;i++){var ray=new GameObject("ImpactRay");ray.transform.SetParent(transform,false);rays[i]=ray.AddComponent<LineRenderer>();rays[i].sharedMaterial=material;rays[i].useWorldSpace=false;rays[i].positionCount=2;Vector3 direction=Quaternion.Euler(i*137.5f,i*73f,0)*Vector3.forward;rays[i].SetPosition(0,direction*.15f);rays[i].SetPosition(1,direction*(i%2==0?2f:1.2f));rays[i].startWidth=.18f;rays[i].endWidth=0f;}}
        /// <summary>
        /// The burst freezes while time is stopped unless its object carries DioTimeStopExempt. It
        /// lives 0.22 s: at age 0.11, p = 0.5, so scale = Size*Lerp(0.4,1.5,0.5) = Size*0.95 and
        /// alpha is 0.5.
        /// </summary>
        private void Update() { if(DioTimeWorld.Active&&!GetComponent<DioTimeStopExempt>())return; age+=Time.deltaTime; float p=age/.22f; if(p>=1f){Destroy(gameObject);return;} transform.localScale=Vector3.one*Size*Mathf.Lerp(.4f,1.5f,p); foreach(var ray in rays){var col=Drain?new Color(.9f,.05f,.2f,1-p):new Color(1,.8f,.2f,1-p);ray.startColor=ray.endColor=col;} }
        /// <summary>
        /// Each burst owns its material instance, so the material is destroyed with it.
        /// </summary>
        private void OnDestroy(){ if(material) Destroy(material); } }
    public sealed class DioTimeRings : MonoBehaviour {
        private Material material; private LineRenderer[] rings; private float age;
        private void Awake() { material=new Material(DioFeedback.RingShader);rings=new LineRenderer[3];
            // Each ring is a closed loop of 97 points on a unit circle in the XY plane. Ring 1 is
            // turned 90° about X and ring 2 90° about Y, giving three perpendicular circles.
            for(int r=0;r<rings.Length;r++){GameObject go=new GameObject("Ring"+r);go.transform.SetParent(transform,false);var lr=go.AddComponent<LineRenderer>();rings[r]=lr;lr.sharedMaterial=material;lr.useWorldSpace=false;lr.loop=true;lr.positionCount=97;lr.widthMultiplier=.15f;
                for(int i=0;i<97;i++){float ang=i*Mathf.PI*2f/97f;Vector3 p=new Vector3(Mathf.Cos(ang),Mathf.Sin(ang),0);if(r==1)p=Quaternion.Euler(90,0,0)*p;if(r==2)p=Quaternion.Euler(0,90,0)*p;lr.SetPosition(i,p);}}}
        /// <summary>
        /// Grows from 0.3 to 12 times its size over 0.6 s while fading; the middle ring is purple
        /// and the others gold. There is no time-stop check here, so the rings keep expanding
        /// during a stop.
        /// </summary>
        private void Update() { age+=Time.deltaTime;float p=age/.6f;if(p>=1f){Destroy(gameObject);return;}transform.localScale=Vector3.one*Mathf.Lerp(.3f,12f,p);for(int i=0;i<rings.Length;i++){Color c=i==1?new Color(.65f,.2f,1f,1-p):new Color(1f,.8f,.15f,1-p);rings[i].startColor=rings[i].endColor=c;} } private void OnDestroy(){ if(material) Destroy(material); } }
    public sealed class DioScreenPulse : MonoBehaviour { 
        /// <summary>
        /// started times the ripple and overlayStarted times the atlas animation; -100 marks either
        /// as long past.
        /// </summary>
        private Material material; private Material overlayMaterial; private float started=-100f,overlayStarted=-100f;
        private bool overlayEnding, mainGrey; private float mainGreyEnds=float.PositiveInfinity, overlaySpeed=1f, exGreyUntil=-100f;
        private CharacterBody mainOwner; private bool trackedOwner;
        public void Trigger() { started=Time.time; enabled=true; } 
        public void TriggerMain(bool ending,float seconds=15f,bool replay=true,CharacterBody owner=null) {
            if(owner) { mainOwner=owner; trackedOwner=true; }
            overlaySpeed=1f; exGreyUntil=-100f;
            // A start greys for the clamped duration plus one second; for example, seconds 20
            // gives 15+1 = 16 s. An ending greys only for the 19 frames of the resume animation at
            // 24 fps.
            mainGrey=true; mainGreyEnds=ending ? Time.time+19f/24f : Time.time+Mathf.Clamp(seconds,0f,15f)+1f;
            // With replay off, a start call on a running pulse only refreshes the grey timing and
            // keeps the current animation, unless that animation began within the last 0.01 s.
            if(!ending && !replay && enabled && Time.time-overlayStarted>.01f) return;
            overlayStarted=Time.time;overlayEnding=ending;enabled=true;started=-100f; }
        /// <summary>
        /// Speed 6 plays the 20 stop frames in 20/(24*6) ≈ 0.14 s. Grey then holds 1.5 s, or 0.06 s
        /// when ending.
        /// </summary>
        public void TriggerEx(bool ending) { overlayStarted=Time.time;overlayEnding=ending;enabled=true;started=-100f;overlaySpeed=6f;exGreyUntil=ending?Time.time+.06f:Time.time+1.5f; }
        /// <summary>
        /// Outside a run everything is reset. A tracked owner that dies or vanishes forces the
        /// ending animation. When grey time runs out, the start phase becomes the ending phase, and
        /// the end of the ending phase clears mainGrey. The component disables itself only when the
        /// ripple, the overlay and both greys are all over.
        /// </summary>
        private void Update(){if(!Run.instance){mainGrey=false;exGreyUntil=-100f;overlayStarted=-100f;started=-100f;} if(mainGrey&&!overlayEnding&&trackedOwner&&(!mainOwner||!mainOwner.healthComponent||!mainOwner.healthComponent.alive))TriggerMain(true,15f,true,null); if(mainGrey&&Time.time>=mainGreyEnds){if(!overlayEnding)TriggerMain(true); else mainGrey=false;} if(Time.time-started>.65f&&Time.time-overlayStarted>=(overlayEnding?19f:20f)/(24f*overlaySpeed)&&Time.time>=exGreyUntil&&!mainGrey)enabled=false;} 
        /// <summary>
        /// Frames advance at 24 per second times overlaySpeed; the stop atlas plays 20 frames and
        /// the resume atlas 19.
        /// </summary>
        private void OnRenderImage(RenderTexture source,RenderTexture destination) { int frame=Mathf.FloorToInt((Time.time-overlayStarted)*24f*overlaySpeed);bool overlay=frame>=0&&frame<(overlayEnding?19:20);
            if((overlay||mainGrey||Time.time<exGreyUntil)&&DioFeedback.TimeOverlayShader){ if(!overlayMaterial)overlayMaterial=new Material(DioFeedback.TimeOverlayShader);
                var sheet=overlayEnding?DioFeedback.ResumeAtlas:DioFeedback.StopAtlas;
                overlayMaterial.SetFloat("_Stopped",1);overlayMaterial.SetFloat("_HasOverlay",overlay&&sheet?1:0);
                if(overlay&&sheet){
                    overlayMaterial.SetTexture("_OverlayTex",sheet);
                    // The atlas is a 5x4 grid read from the top row. Frame 7 is column 2, row 1,
                    // so the rect starts at x = 0.4 and y = 1 - 2/4 = 0.5, and is 0.2 wide and
                    // 0.25 tall. Half a texel is trimmed on each side to avoid sampling
                    // neighbouring frames.
                    overlayMaterial.SetVector("_FrameRect",new Vector4((frame%5)/5f+.5f/sheet.width,1f-((frame/5)+1)/4f+.5f/sheet.height,.2f-1f/sheet.width,.25f-1f/sheet.height));
                }
                Graphics.Blit(source,destination,overlayMaterial);return;} 
            // The overlay wins when both apply. Otherwise the ripple runs for 0.65 s, after which
            // frames pass through unchanged.
            float elapsed=Time.time-started; if(elapsed>.65f||!DioFeedback.RippleShader){Graphics.Blit(source,destination);return;} 
            if(!material)material=new Material(DioFeedback.RippleShader);material.SetFloat("_Progress",Mathf.Clamp01(elapsed/.65f));material.SetFloat("_Stopped",DioTimeWorld.Active?1:0);Graphics.Blit(source,destination,material); }
        private void OnDestroy(){ if(material) Destroy(material);if(overlayMaterial)Destroy(overlayMaterial); } } }
