/*
 * Stops time around a caster. While one instance is Active, enemy characters and their AI, hostile
 * projectiles, combat directors and scene effects are frozen, and each change is recorded as an
 * undo action. Begin attaches the component to the caster, pauses the run stopwatch and runs full
 * scans. FixedUpdate rescans actors every physics step, while Update rescans one effect family
 * every 0.05 s and ends the stop on its timer, on the resume audio cue, or when the caster dies.
 * LateUpdate pins captured roots to their saved poses. Resume replays the undo list and destroys
 * the component, and OnDestroy and OnDisable also call it, so at most one stop is live.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.VFX;
namespace EyesOfHeavenDio {
 /// <summary>
 /// Runs late in the frame so the pose pinning in LateUpdate overrides movement applied earlier in
 /// the same frame.
 /// </summary>
 [DefaultExecutionOrder(32000)]
 public sealed class DioTimeWorld:MonoBehaviour {
  /// <summary>
  /// Reflected handle to DestroyOnTimer's non-public age field; the null-conditional call in
  /// ScanEffects skips the write if the field is not found.
  /// </summary>
  static readonly FieldInfo timerAge=typeof(DestroyOnTimer).GetField("age",BindingFlags.NonPublic|BindingFlags.Instance);
  public static DioTimeWorld Active{get;private set;}
  /// <summary>
  /// captured prevents an object from being paused twice and supplies the count in the logs.
  /// restore holds the undo actions and is replayed last-first. positions holds the pinned poses,
  /// and exemptRoots holds the transforms of allies and of ally projectiles.
  /// </summary>
  CharacterBody owner;readonly HashSet<UnityEngine.Object>captured=new HashSet<UnityEngine.Object>();readonly List<Action>restore=new List<Action>();readonly Dictionary<Transform,Pose>positions=new Dictionary<Transform,Pose>();readonly HashSet<GameObject>capturedRoots=new HashSet<GameObject>();readonly HashSet<Transform>exemptRoots=new HashSet<Transform>();readonly List<ProjectileController>projectiles=new List<ProjectileController>();float ends,nextScan;int effectFamily;double scanMilliseconds;int scanCount;
  float resumeCue;bool endingStarted;DioAudioPlayback endingAudio;
  public static void Begin(CharacterBody body,float seconds){
   // An existing stop is fully resumed first, so its undo list runs before anything new is
   // captured.
   if(Active)Active.Resume();
   var world=body.gameObject.AddComponent<DioTimeWorld>();Active=world;world.owner=body;world.ends=Time.time+seconds;body.GetComponent<DioNetworkPresentation>()?.ServerTimeStop(true,seconds);
   // The resume cue is clamped to the stop length; for example, a setting of 2 with a 1.5 s stop
   // gives 1.5.
   world.resumeCue=Mathf.Min(DioPlugin.TimeResumeTickTime.Value,seconds);
   // The stopwatch's previous pause flag is captured, so resuming restores exactly that flag
   // instead of simply unpausing.
   if(Run.instance) {var run=Run.instance;var paused=run.NetworkisRunStopwatchForcePaused;run.SetForcePauseRunStopwatch(true);world.restore.Add(()=>{if(run)run.SetForcePauseRunStopwatch(paused);});}
   // Family -1 scans every effect kind at once; after that, Update rotates through the kinds one
   // at a time.
   world.ScanActors();world.ScanEffects(-1);world.nextScan=Time.time+.05f;DioPlugin.Log.LogInfo("Time stop started: "+seconds+"s; suspended objects="+world.captured.Count);
  }
  /// <summary>
  /// Because Resume runs the list from the end, inserting at index 0 makes this cleanup run after
  /// every other restore. The method returns false when no stop is active or the root was never
  /// captured, which leaves cleanup to the caller.
  /// </summary>
  internal static bool RestoreAfterStop(GameObject root,Action cleanup){if(!Active||!Active.capturedRoots.Contains(root))return false;Active.restore.Insert(0,cleanup);return true;}
  /// <summary>
  /// Lets code that moves a held object update its pin; otherwise LateUpdate would snap the object
  /// back to the old pose.
  /// </summary>
  internal static void UpdateHeldPosition(Transform target){if(Active&&Active.positions.ContainsKey(target))Active.positions[target]=new Pose(target.position,target.rotation);}
  /// <summary>
  /// An ally is the owner, any player-controlled body, or a body on the owner's team; a null or
  /// destroyed body is never an ally.
  /// </summary>
  bool IsAlly(CharacterBody body){return body && (body==owner||body.isPlayerControlled||(body.teamComponent&&owner.teamComponent&&body.teamComponent.teamIndex==owner.teamComponent.teamIndex));}
  internal static bool StopsProjectileOf(GameObject shooter)
  {
   if(!Active)return false;
   CharacterBody body=shooter?shooter.GetComponent<CharacterBody>():null;
   // Projectiles with no shooter body are stopped, and so are the owner's own; only projectiles
   // from other allies keep flying.
   return !body||body==Active.owner||!Active.IsAlly(body);
  }
  internal static void MarkRollerEffect(GameObject effect)
  {
   // The effect becomes exempt if any body has Road Roller active, not only the owner.
   foreach(var body in CharacterBody.readOnlyInstancesList)if(body&&(body.GetComponent<DioExtraMoves>()?.RoadRollerActive??false)) {effect.AddComponent<DioTimeStopExempt>();return;}
  }
  /// <summary>
  /// Walks up the parent chain; a component is exempt if any ancestor is an ally root or carries
  /// the marker.
  /// </summary>
  bool IsExempt(Component component){for(var transform=component.transform;transform;transform=transform.parent)if(exemptRoots.Contains(transform)||transform.GetComponent<DioTimeStopExempt>())return true;return false;}
  /// <summary>
  /// Only enabled behaviours are paused, so restoring never enables something that was already off;
  /// captured.Add also rejects duplicates.
  /// </summary>
  void Pause(Behaviour component){if(!component||!component.enabled||!captured.Add(component))return;component.enabled=false;restore.Add(()=>{if(component)component.enabled=true;});}
  void CaptureRoot(GameObject root,bool projectile){
   // The pose is recorded only the first time, so later scans never overwrite the pinned pose.
   if(!root||IsExempt(root.transform)||!capturedRoots.Add(root))return;if(!positions.ContainsKey(root.transform))positions.Add(root.transform,new Pose(root.transform.position,root.transform.rotation));
   // Only motion and state-machine behaviours are paused, plus anything in the RoR2.Projectile
   // namespace when the root is a projectile; other scripts keep running. A null namespace is
   // treated as empty.
   foreach(var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)){var ns=behaviour.GetType().Namespace??"";if(behaviour is EntityStateMachine||behaviour is CharacterMotor||behaviour is CharacterDirection||behaviour is RigidbodyMotor||ns=="KinematicCharacterController"||(projectile&&ns.StartsWith("RoR2.Projectile")))Pause(behaviour);}
   // Rigidbodies become kinematic. Their velocities are put back on restore only if they were
   // dynamic before.
   foreach(var rb in root.GetComponentsInChildren<Rigidbody>(true))if(captured.Add(rb)){bool kinematic=rb.isKinematic;Vector3 velocity=rb.velocity,angular=rb.angularVelocity;rb.isKinematic=true;restore.Add(()=>{if(rb){rb.isKinematic=kinematic;if(!kinematic){rb.velocity=velocity;rb.angularVelocity=angular;}}});}
   // Colliders are disabled only on projectiles.
   if(projectile)foreach(var collider in root.GetComponentsInChildren<Collider>(true))if(collider.enabled&&captured.Add(collider)){collider.enabled=false;restore.Add(()=>{if(collider)collider.enabled=true;});}
  }
  void ScanActors(){
   // Ally roots are added to exemptRoots before any capture, so CaptureRoot and ScanEffects skip
   // them. The set only grows until Resume clears it.
   foreach(var body in CharacterBody.readOnlyInstancesList)if(IsAlly(body)){exemptRoots.Add(body.transform);if(body.modelLocator&&body.modelLocator.modelTransform)exemptRoots.Add(body.modelLocator.modelTransform);}
   // Only living enemies are captured. Their AI runs on the master object, so it is paused
   // separately.
   foreach(var body in CharacterBody.readOnlyInstancesList)if(body&&!IsAlly(body)&&body.healthComponent&&body.healthComponent.alive&&!capturedRoots.Contains(body.gameObject)){CaptureRoot(body.gameObject,false);if(body.master)foreach(var ai in body.master.GetComponents<BaseAI>())Pause(ai);}
   projectiles.Clear();projectiles.AddRange(InstanceTracker.GetInstancesList<ProjectileController>());
   // Projectiles from allies other than the owner, along with their ghosts, are marked exempt. All
   // others, the owner's included, are captured.
   foreach(var projectile in projectiles)if(projectile){var sourceBody=projectile.owner?projectile.owner.GetComponent<CharacterBody>():null;if(sourceBody&&sourceBody!=owner&&IsAlly(sourceBody)){exemptRoots.Add(projectile.transform);if(projectile.ghost)exemptRoots.Add(projectile.ghost.transform);continue;}CaptureRoot(projectile.gameObject,true);}
  }
  void ScanEffects(int family)
  {
   // The elapsed time is added to the totals reported when time resumes.
   long start=Stopwatch.GetTimestamp();
   if(family<0||family==0)foreach(var director in FindObjectsOfType<CombatDirector>())Pause(director);
   // Pause(false) pauses only this system; child systems are listed by FindObjectsOfType on their
   // own. Only systems that are currently playing are resumed later.
   if(family<0||family==1)foreach(var particle in FindObjectsOfType<ParticleSystem>())if(!captured.Contains(particle)&&particle.isPlaying&&!IsExempt(particle)){captured.Add(particle);particle.Pause(false);restore.Add(()=>{if(particle)particle.Play(false);});}
   if(family<0||family==2)foreach(var effect in FindObjectsOfType<VisualEffect>())if(!captured.Contains(effect)&&!effect.pause&&!IsExempt(effect)){captured.Add(effect);effect.pause=true;restore.Add(()=>{if(effect)effect.pause=false;});}
   if(family<0||family==3)foreach(var animator in FindObjectsOfType<Animator>())if(!captured.Contains(animator)&&!IsExempt(animator)){captured.Add(animator);float speed=animator.speed;animator.speed=0f;restore.Add(()=>{if(animator)animator.speed=speed;});}
   if(family<0||family==4)foreach(var animation in FindObjectsOfType<Animation>())if(!captured.Contains(animation)&&!IsExempt(animation)){captured.Add(animation);foreach(AnimationState state in animation){float speed=state.speed;state.speed=0f;restore.Add(()=>{if(animation)state.speed=speed;});}}
   // The age is read before Pause disables the timer and then written back through the reflected
   // field.
   if(family<0||family==5)foreach(var timer in FindObjectsOfType<DestroyOnTimer>())if(!captured.Contains(timer)&&timer.enabled&&!IsExempt(timer)){float age=timer.GetAge();Pause(timer);timerAge?.SetValue(timer,age);}
   // Emission stops and the trail lifetime is stretched to 100000 s, so existing segments stay
   // visible instead of fading out.
   if(family<0||family==6)foreach(var trail in FindObjectsOfType<TrailRenderer>())if(!captured.Contains(trail)&&!IsExempt(trail)){captured.Add(trail);float lifetime=trail.time;bool emitting=trail.emitting;trail.time=100000f;trail.emitting=false;restore.Add(()=>{if(trail){trail.time=lifetime;trail.emitting=emitting;}});}
   if(family<0||family==7)foreach(var director in FindObjectsOfType<PlayableDirector>())if(!captured.Contains(director)&&director.state==PlayState.Playing&&!IsExempt(director)){captured.Add(director);director.Pause();restore.Add(()=>{if(director)director.Resume();});}
   // Stopwatch ticks are converted to milliseconds with ticks * 1000 / Frequency.
   scanMilliseconds+=(Stopwatch.GetTimestamp()-start)*1000.0/Stopwatch.Frequency;scanCount++;
  }
  void FixedUpdate(){if(owner&&owner.healthComponent&&owner.healthComponent.alive)ScanActors();}
  /// <summary>
  /// If the caster is missing or dead, time resumes immediately.
  /// </summary>
  void Update(){if(!owner||!owner.healthComponent||!owner.healthComponent.alive){Resume();return;}
   // The resume sound starts resumeCue + 0.15 s before the end; for example, with the end at 10 s
   // and a cue of 1.5 s, it starts at 8.35 s.
   if(!endingStarted&&Time.time>=ends-resumeCue-.15f){endingStarted=true;endingAudio=DioFeedback.Sound(owner.gameObject,"time-resume",1f);}
   // When the sound reaches the cue, time resumes, possibly before the timer runs out, so the
   // resume lines up with the audio.
   if(endingStarted&&endingAudio&&endingAudio.PlaybackSeconds>=resumeCue){DioPlugin.Log.LogInfo("Time resume tick cue: audio="+endingAudio.PlaybackSeconds+" target="+resumeCue);Resume();return;}
   // Each call scans one effect family, and the families rotate through 0 to 7, so each one is
   // rescanned every 0.4 s.
   if(Time.time>=ends){Resume();return;}if(Time.time>=nextScan){nextScan=Time.time+.05f;ScanEffects(effectFamily);effectFamily=(effectFamily+1)%8;}}
  /// <summary>
  /// Only transforms that have drifted are rewritten; destroyed keys are skipped.
  /// </summary>
  void LateUpdate(){foreach(var entry in positions){if(entry.Key&&(entry.Key.position!=entry.Value.position||entry.Key.rotation!=entry.Value.rotation))entry.Key.SetPositionAndRotation(entry.Value.position,entry.Value.rotation);}}
  /// <summary>
  /// The Active check makes repeat calls from OnDestroy or OnDisable do nothing. Undo actions run
  /// newest-first, and each exception is logged so one failure does not stop the rest. captured is
  /// kept intact so the log can report its count.
  /// </summary>
  void Resume(){if(Active!=this)return;Active=null;for(int i=restore.Count-1;i>=0;i--){try{restore[i]();}catch(Exception e){DioPlugin.Log.LogWarning("Time resume: "+e.Message);}}restore.Clear();positions.Clear();capturedRoots.Clear();exemptRoots.Clear();projectiles.Clear();if(owner){owner.GetComponent<DioNetworkPresentation>()?.ServerTimeStop(false,0);DioFeedback.MainTimeTransition(true,DioInput.IsLocal(owner),15f,true,null);}DioPlugin.Log.LogInfo("Time resumed; restored "+captured.Count+" objects. Effect scans="+scanCount+" totalMs="+scanMilliseconds.ToString("F2"));Destroy(this);}
  void OnDestroy(){Resume();}
  void OnDisable(){Resume();}
 }
}
