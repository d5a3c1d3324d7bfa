/*
 * Loads 16-bit PCM WAV clips from an Audio folder and effect shaders and atlases from an asset
 * bundle, both beside the plugin assembly, and serves them to the rest of the mod. Sound and
 * ServerSound only check the clip name and hand off to DioAudioRelay. PlayLocal is the per-machine
 * end: it mixes a volume for the nearest local listener and starts a DioAudioPlayback. The visual
 * helpers spawn short-lived ring, burst and camera-pulse components, and Rings, Impact and the
 * ripple return early while their shader is null, so LoadShaders must run before any of them can
 * show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace EyesOfHeavenDio {
    internal static class DioFeedback {
        /// <summary>
        /// Set only by LoadShaders; each stays null when the bundle fails to load or lacks that
        /// asset, and the effect methods check for that.
        /// </summary>
        internal static Shader RippleShader,RingShader,TimeOverlayShader; internal static Texture2D StopAtlas,ResumeAtlas;
        /// <summary>
        /// Raw interleaved little-endian 16-bit samples as read from a WAV data chunk, with the
        /// channel count and sample rate from its fmt chunk.
        /// </summary>
        private sealed class PcmClip { public byte[] Data; public int Channels,Rate; }
        /// <summary>
        /// Clips are keyed by file name without extension, so a later file with the same name
        /// replaces an earlier one. The two floats are Time.time thresholds that throttle
        /// KnifeImpact across all knives.
        /// </summary>
        private static readonly Dictionary<string,PcmClip> clips=new Dictionary<string,PcmClip>(); private static float nextKnifeEffect,nextKnifeSound;
        /// <summary>
        /// Seconds = bytes / (channels * 2 bytes per sample * rate). For example, 384000 bytes of
        /// stereo at 48000 Hz gives 384000/(2*2*48000) = 2 s. Unknown names return the fallback.
        /// </summary>
        internal static float ClipDuration(string name,float fallback)=>!clips.TryGetValue(name,out PcmClip clip)?fallback:clip.Data.Length/(float)(clip.Channels*2*clip.Rate);
        internal static string RandomTimeStopVoice() {
            var names=new List<string>(); foreach(string name in clips.Keys) if(name.StartsWith("za-warudo-voice-",StringComparison.Ordinal))names.Add(name);
            // Ordinal sorting makes the candidate order independent of dictionary enumeration.
            // Range with int bounds excludes the upper one, so any index from 0 to Count-1 can be
            // picked. Returns null when no voice clip was loaded.
            names.Sort(StringComparer.Ordinal); return names.Count>0?names[UnityEngine.Random.Range(0,names.Count)]:null; }
        /// <summary>
        /// A missing folder only logs a warning and leaves the dictionary empty.
        /// </summary>
        internal static void LoadAudio() { string dir=Path.Combine(Path.GetDirectoryName(typeof(DioPlugin).Assembly.Location),"Audio");
            if(!Directory.Exists(dir)){DioPlugin.Log.LogWarning("DIO Audio folder missing.");return;}
            // Each file is parsed inside its own try, so a malformed file is logged and the loop
            // continues with the next one.
            foreach(string file in Directory.GetFiles(dir,"*.wav")) try {
                // Files that don't start with RIFF and WAVE are skipped silently, and the RIFF
                // size field is ignored. Each chunk has an 8-byte id and length header. The next
                // chunk starts after the body plus one pad byte when the length is odd, and a
                // negative or past-the-end length aborts the file.
                using(var r=new BinaryReader(File.OpenRead(file))){if(new string(r.ReadChars(4))!="RIFF")continue;r.ReadInt32();if(new string(r.ReadChars(4))!="WAVE")continue;int ch=0,rate=0,bits=0,format=0;byte[] data=null;
                while(r.BaseStream.Position+8<=r.BaseStream.Length){string id=new string(r.ReadChars(4));int len=r.ReadInt32();long next=r.BaseStream.Position+len+(len&1);if(len<0||next>r.BaseStream.Length)throw new InvalidDataException("Invalid WAV chunk.");
                // The fmt fields are read in order: format tag, channels, sample rate, byte rate
                // and block align (both skipped), then bits per sample. Any extra fmt bytes are
                // skipped by the later seek to next.
                if(id=="fmt "){format=r.ReadInt16();ch=r.ReadInt16();rate=r.ReadInt32();r.ReadInt32();r.ReadInt16();bits=r.ReadInt16();}
                else if(id=="data")data=r.ReadBytes(len);r.BaseStream.Position=next;}
                // Only uncompressed PCM (format tag 1) at 16 bits is accepted, and a data chunk
                // must have been found.
                if(format!=1||bits!=16||ch<1||rate<1||data==null)throw new InvalidDataException("Expected PCM16 WAV.");
                // The data must hold whole frames of ch*2 bytes; stereo, for example, needs a
                // multiple of 4. This keeps durations and playback on frame boundaries.
                if(data.Length==0||data.Length%(ch*2)!=0)throw new InvalidDataException("Invalid PCM sample alignment.");
                string key=Path.GetFileNameWithoutExtension(file); clips[key]=new PcmClip{Data=data,Channels=ch,Rate=rate}; }
            } catch(Exception e){DioPlugin.Log.LogWarning("DIO audio: "+file+": "+e.Message);}
            DioPlugin.Log.LogInfo("Loaded "+clips.Count+" DIO sound clips (EOH and user-provided audio)."); }
        /// <summary>
        /// If the bundle cannot be loaded, no asset is assigned and DioUi.Load is never called.
        /// </summary>
        internal static void LoadShaders() { string file=Path.Combine(Path.GetDirectoryName(typeof(DioPlugin).Assembly.Location),"diofeedback");
            // DioUi receives the bundle before the feedback assets are taken from it.
            AssetBundle bundle=AssetBundle.LoadFromFile(file); if(!bundle)return; DioUi.Load(bundle);
            RippleShader=bundle.LoadAsset<Shader>("Assets/Feedback/DioRipple.shader");
            RingShader=bundle.LoadAsset<Shader>("Assets/Feedback/DioRing.shader");
            TimeOverlayShader=bundle.LoadAsset<Shader>("Assets/Feedback/DioTimeOverlay.shader");
            StopAtlas=bundle.LoadAsset<Texture2D>("Assets/Feedback/DioStopAtlas.png");
            ResumeAtlas=bundle.LoadAsset<Texture2D>("Assets/Feedback/DioResumeAtlas.png");
            DioPlugin.Log.LogInfo("Time overlay loaded: shader="+(TimeOverlayShader!=null)+" start="+(StopAtlas!=null)+" end="+(ResumeAtlas!=null)); }
        internal static bool HasClip(string name)=>name!=null&&clips.ContainsKey(name);
        /// <summary>
        /// Owner events start where the body has authority, server events only on the server; the
        /// relay plays the local copy and sends the cue on. Null when nothing plays here.
        /// </summary>
        internal static DioAudioPlayback Sound(GameObject owner,string name,float volume=1f)=>Emit(owner,name,volume,false);
        internal static DioAudioPlayback ServerSound(GameObject owner,string name,float volume)=>Emit(owner,name,volume,true);
        /// <summary>
        /// Missing clips are logged here, so callers get null and nothing reaches the relay.
        /// </summary>
        private static DioAudioPlayback Emit(GameObject owner,string name,float volume,bool server) { if(!HasClip(name)){DioPlugin.Log.LogWarning("Missing DIO audio: "+name);return null;} return DioAudioRelay.Emit(owner,name,volume,server); }
        /// <summary>
        /// Plays a cue for this machine's listener: the nearest local player's body. Returns null
        /// when the clip is unknown or playback fails to start; the temporary object is then destroyed.
        /// </summary>
        internal static DioAudioPlayback PlayLocal(GameObject owner,string cue,float gain) { if(cue==null||!clips.TryGetValue(cue,out PcmClip clip))return null;
            // own is whether the body belongs to a local user. distance stays NaN when the owner
            // has no body or no local user has a live body.
            RoR2.CharacterBody body=owner?owner.GetComponent<RoR2.CharacterBody>():null; bool own=DioInput.IsLocal(body),teammate=false; float distance=float.NaN;
            // The nearest local listener body wins, and teammate is taken from that same listener,
            // so with split-screen users on different teams the closest one decides.
            if(body) foreach(var user in RoR2.LocalUserManager.readOnlyLocalUsersList){ var listener=user.cachedBody; if(!listener)continue; float d=Vector3.Distance(listener.transform.position,body.transform.position);
                if(float.IsNaN(distance)||d<distance){distance=d;teammate=listener.teamComponent&&body.teamComponent&&listener.teamComponent.teamIndex==body.teamComponent.teamIndex;} }
            // Listener gain (own body, teammate by distance, others silent) times the voice or
            // effects level and the master volume, clamped to 0..1. Own cues play even when muted,
            // since moves time themselves by their playback; silent cues of other bodies are skipped.
            float volume=Mathf.Clamp01(gain*LocalModAudio.AudioMixRules.ListenerGain(own,teammate,distance,DioPlugin.PartyVolume.Value)
                *(LocalModAudio.AudioMixRules.Voice(cue)?DioPlugin.VoiceVolume.Value:DioPlugin.SfxVolume.Value)*DioPlugin.SoundVolume.Value);
            if(volume<=0f&&!own)return null;
            var go=new GameObject("DioSound_"+cue); var playback=go.AddComponent<DioAudioPlayback>();
            // Captions get the same bytes/(channels*2*rate) duration as ClipDuration.
            if(playback.Begin(clip.Data,clip.Channels,clip.Rate,volume))
            { DioVoiceCaptions.Show(owner,playback,cue,clip.Data.Length/(float)(clip.Channels*2*clip.Rate)); return playback; }
            UnityEngine.Object.Destroy(go); return null; }
        internal static void TimePulse(GameObject owner,Vector3 origin,bool local,bool playSound=true)
        { if(playSound)Sound(owner,"time-stop",1f); Rings(origin);
            // Only cameras named Scene Camera receive the ripple. The pulse component is added on
            // first use and reused afterwards.
            if(local&&RippleShader) foreach(var cam in Camera.allCameras) if(cam.name=="Scene Camera"){ var pulse=cam.GetComponent<DioScreenPulse>(); if(!pulse)pulse=cam.gameObject.AddComponent<DioScreenPulse>(); pulse.Trigger(); } }
        /// <summary>
        /// Does nothing unless local. Every Scene Camera gets the grey overlay, and
        /// DioScreenPulse.TriggerMain derives its timing from ending and seconds.
        /// </summary>
        internal static void MainTimeTransition(bool ending,bool local,float seconds=15f,bool replay=true,RoR2.CharacterBody owner=null)
        { if(!local)return; foreach(var cam in Camera.allCameras) if(cam.name=="Scene Camera") {
            DioScreenPulse pulse=cam.GetComponent<DioScreenPulse>(); if(!pulse)pulse=cam.gameObject.AddComponent<DioScreenPulse>(); pulse.TriggerMain(ending,seconds,replay,owner); } }
        /// <summary>
        /// Unlike MainTimeTransition, this picks cameras by rig: only rigs that follow the owner
        /// and have a local viewer, and only when the owner has effective authority.
        /// </summary>
        internal static void ExTransition(RoR2.CharacterBody owner, bool ending) { if(!owner||!owner.hasEffectiveAuthority)return;
            foreach(var rig in UnityEngine.Object.FindObjectsOfType<RoR2.CameraRigController>()) {
                if(rig.targetBody==owner && rig.localUserViewer!=null && rig.sceneCam) { var pulse=rig.sceneCam.GetComponent<DioScreenPulse>(); if(!pulse)pulse=rig.sceneCam.gameObject.AddComponent<DioScreenPulse>(); pulse.TriggerEx(ending); } } }
        internal static void Rings(Vector3 origin) { if(!RingShader)return; var go=new GameObject("DioTimeRipple");go.transform.position=origin;go.AddComponent<DioTimeRings>(); }
        /// <summary>
        /// The object goes to DioTimeWorld.MarkRollerEffect before the burst is added. Size and
        /// Drain are set right after AddComponent, before the burst's first Update reads them.
        /// </summary>
        internal static void Impact(Vector3 origin,float scale,bool drain=false) { if(!RingShader)return; var go=new GameObject("DioImpact"); DioTimeWorld.MarkRollerEffect(go);go.transform.position=origin;
            var burst=go.AddComponent<DioImpactBurst>();burst.Size=scale;burst.Drain=drain; }
        internal static void KnifeImpact(GameObject owner,Vector3 point,float volume) {
            // Particles fire at most every 0.045 s and the sound at most every 0.065 s, shared by
            // all knives, so a volley landing in one frame yields one cue.
            if(Time.time>=nextKnifeEffect){nextKnifeEffect=Time.time+.045f;DioStandParticles.Emit(point,true);}
            if(Time.time>=nextKnifeSound){nextKnifeSound=Time.time+.065f;Sound(owner,"knife-impact",volume);} } } }
