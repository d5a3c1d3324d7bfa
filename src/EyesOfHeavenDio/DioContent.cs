/*
 * Gives a playable character its voice captions, attack grunts, raw XInput gamepad input, a combo
 * counter and three skill states: a knife volley, a teleport punch and a time stop. Captions flow
 * through the static Show into a single registered component, whose Update drops finished lines
 * and whose OnGUI draws the newest ones. ExtraGamepad polls at most once per frame, moving the
 * last reading into previous so GamepadChordRules can detect presses. In the skill states, firing
 * and state exits run on the authority, and the time stop serializes its chosen voice line so
 * every copy plays the same cue.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;

namespace EyesOfHeavenDio;

/// <summary>
/// Only one instance is reachable: Awake registers it for the static Show, and the line list keeps
/// the newest entries at the end.
/// </summary>
public sealed class DioVoiceCaptions:MonoBehaviour
{
/// <summary>
/// Each caption is tied to its audio playback, so it lives only as long as the audio and its owner
/// allow.
/// </summary>
private sealed class Line{public DioAudioPlayback audio;public CharacterBody owner;public string cue;public float duration;}
private static DioVoiceCaptions instance;
private readonly List<Line>lines=new();
private GUIStyle style;
private void Awake(){instance=this;}
internal static string Text(string cue,float seconds)=>cue.StartsWith("za-warudo-voice-",StringComparison.Ordinal)?"The World!":cue.StartsWith("voice-muda",StringComparison.Ordinal)?"Useless, useless, useless!":cue=="voice-wryy"?"WRYYY!":cue=="shift-punch-voice"?"Die!":cue=="barrage"?"Useless, useless, useless!":cue=="blood-drain-voice"?"This is the greatest high!":cue=="road-roller-voice"?(seconds<2.5f?"It's a road roller!":seconds<DioSpecialMath.RollerVoicePunchStart?"It's too late! You can't escape!":seconds<11.559999f?"Useless! Useless! Useless!":"I'll smash you flat!"):cue=="death-voice"?"[DIO's dying cries]":null;
internal static void Show(GameObject owner,DioAudioPlayback audio,string cue,float duration)
{
// Passing 0 seconds here only tests whether the cue has a caption.
if(!instance||!DioPlugin.Subtitles.Value||!audio||Text(cue,0)==null)return;
CharacterBody body=owner?owner.GetComponent<CharacterBody>():null;
// Only the local player's own character gets captions.
if(!DioInput.IsLocal(body))return;
instance.lines.Add(new Line{owner=body,audio=audio,cue=cue,duration=duration});
// At most six lines are kept, and the oldest is dropped first.
if(instance.lines.Count>6)instance.lines.RemoveAt(0);
}
private void Update()
{
if(!Run.instance||!DioPlugin.Subtitles.Value){lines.Clear();return;}
for(int i=lines.Count-1;i>=0;i--)
{
// The loop runs backwards so RemoveAt does not skip entries. A line goes when its audio is gone or
// has played 0.2s past its duration, or when its owner is missing or dead. The death cue is exempt
// from the owner check because it must outlast its owner.
var line=lines[i];if(!line.audio||line.audio.PlaybackSeconds>line.duration+0.2f||(line.cue!="death-voice"&&(!line.owner||!line.owner.healthComponent||!line.owner.healthComponent.alive)))lines.RemoveAt(i);
}
}
private void OnGUI()
{
if(!DioPlugin.Subtitles.Value||!Run.instance||lines.Count==0)return;
// The style is built lazily because GUI.skin can only be read inside OnGUI.
if(style==null){style=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,wordWrap=true};style.normal.textColor=Color.white;}
// Sizes scale from a 1080p screen, clamped to the range 0.7 to 1.5. At 720p the scale is 0.667,
// which clamps to 0.7, giving a font size of 15.
float scale=Mathf.Clamp(Screen.height/1080f,.7f,1.5f);style.fontSize=Mathf.RoundToInt(22*scale);
int oldDepth=GUI.depth;GUI.depth=-1100;Color oldColor=GUI.color;
// Only the two newest lines are drawn, with the older one on the upper row and the newer 48*scale
// below it.
int count=Mathf.Min(2,lines.Count);
// The width is capped at 800*scale while leaving 16px of margin on each side.
float width=Mathf.Min(800*scale,Screen.width-32);
for(int n=0;n<count;n++)
{
var line=lines[lines.Count-count+n];
if(!line.audio)continue;
Rect rect=new((Screen.width-width)*.5f,Screen.height*.8f+n*48*scale,width,46*scale);
GUI.color=new Color(0,0,0,.72f);GUI.DrawTexture(rect,Texture2D.whiteTexture);
// The text is re-evaluated every frame from the current playback time, so the road roller caption
// advances with the audio.
GUI.color=Color.white;GUI.Label(rect,Text(line.cue,line.audio.PlaybackSeconds),style);
}
GUI.color=oldColor;GUI.depth=oldDepth;
}
/// <summary>
/// The static reference is cleared only if it still points at this component.
/// </summary>
private void OnDestroy(){lines.Clear();if(instance==this)instance=null;}
}

/// <summary>
/// Throttles the attack grunts so a new one waits until the previous one has ended plus a short
/// cooldown.
/// </summary>
public sealed class DioAttackVoice:MonoBehaviour
{
private DioAudioPlayback voice;
private float next;
public void Play(bool finisher=false)
{
// The guard skips the grunt during cooldown or while the previous playback object still exists.
if(Time.time<next||voice)return;
string cue=finisher?"voice-wryy":UnityEngine.Random.value<.5f?"voice-muda-01":"voice-muda-02";
voice=DioFeedback.Sound(gameObject,cue,.65f);
// The cooldown is the clip length plus 0.25s.
next=Time.time+DioFeedback.ClipDuration(cue,2)+.25f;
}
private void OnDestroy(){if(voice)Destroy(voice.gameObject);}
}

public static class ExtraGamepad
{
/// <summary>
/// These structs mirror XInput's native layout field for field, so Sequential order must stay as
/// written.
/// </summary>
[StructLayout(LayoutKind.Sequential)]private struct Pad{public ushort buttons;public byte leftTrigger,rightTrigger;public short lx,ly,rx,ry;}
[StructLayout(LayoutKind.Sequential)]private struct State{public uint packet;public Pad pad;}
[DllImport("xinput1_4.dll",EntryPoint="XInputGetState")]
private static extern uint Read(uint index,out State state);
[DllImport("xinput1_3.dll",EntryPoint="XInputGetState")]
private static extern uint ReadLegacy(uint index,out State state);
private static ushort current,previous;
private static bool legacy,unavailable;
private static float lastUse=-100;
/// <summary>
/// Returns true within 10 unscaled seconds of the last change to a nonzero button state, so pausing
/// does not affect it.
/// </summary>
public static bool RecentlyUsed{get{Poll();return Time.unscaledTime-lastUse<10;}}
/// <summary>
/// Builds the names of the set bits joined by "+". For example, 64|4096 gives "L3+A", and 64 alone
/// gives "L3+", which is trimmed to "L3". A mask with no named bits gives "Off" if it is 0, or hex
/// such as "0x8000".
/// </summary>
public static string Label(ushort mask)=>(((mask&64)!=0)?"L3+":"")+(((mask&128)!=0)?"R3+":"")+(((mask&1)!=0)?"Up":"")+(((mask&2)!=0)?"Down":"")+(((mask&4)!=0)?"Left":"")+(((mask&8)!=0)?"Right":"")+(((mask&256)!=0)?"LB":"")+(((mask&512)!=0)?"RB":"")+(((mask&1024)!=0)?"LT":"")+(((mask&2048)!=0)?"RT":"")+(((mask&4096)!=0)?"A":"")is string s&&s.Length>0?s.TrimEnd('+'):(mask==0?"Off":"0x"+mask.ToString("X"));
private static int frame=-1;
public static void PollFrame()=>Poll();
private static void Poll()
{
// The once-per-frame guard means every Held and Pressed call in a frame sees the same current and
// previous values.
if(frame==Time.frameCount)return;
// Current is cleared before reading, so a disabled or unavailable pad reads as nothing held.
frame=Time.frameCount;previous=current;current=0;
if(unavailable||!DioPlugin.GamepadEnabled.Value)return;
try
{
State state;
uint result=legacy?ReadLegacy((uint)DioPlugin.GamepadIndex.Value,out state):Read((uint)DioPlugin.GamepadIndex.Value,out state);
// A nonzero result leaves current at 0, so a disconnected pad reads as nothing held; triggers past XInput's 30 set LT/RT.
if(result==0)current=(ushort)(state.pad.buttons|(state.pad.leftTrigger>30?1024:0)|(state.pad.rightTrigger>30?2048:0));
if(current!=0&&current!=previous)lastUse=Time.unscaledTime;
}
catch(DllNotFoundException)
{
// If xinput1_4 is missing, the code switches to xinput1_3 and retries at once, with frame reset so
// the guard passes. If that library is missing too, it gives up for good.
if(legacy)unavailable=true;
else{legacy=true;frame=-1;Poll();}
}
catch(EntryPointNotFoundException){unavailable=true;}
}
public static bool Held(ushort mask){Poll();return GamepadChordRules.Held(current,mask);}
public static bool Pressed(ushort mask){Poll();return GamepadChordRules.Pressed(current,previous,mask);}
}

public static class GamepadChordRules
{
/// <summary>
/// A press requires every bit of the mask to be held, and an empty mask never counts as held.
/// </summary>
public static bool Held(ushort current,ushort mask)=>mask!=0&&(current&mask)==mask;
/// <summary>
/// Registers the rising edge of the whole chord. While L3 and R3 are both held, only the exact
/// L3+R3 chord can fire. A mask without R3 is suppressed while R3 is held, so an R3 chord does not
/// also trigger its plain counterpart. For example, R3+A held with mask A gives false.
/// </summary>
public static bool Pressed(ushort current,ushort previous,ushort mask)=>!((current&(64|128))==(64|128)&&mask!=(64|128))&&Held(current,mask)&&!Held(previous,mask)&&((mask&128)!=0||(current&128)==0);
}

public sealed class DioComboTracker:MonoBehaviour
{
private int step;
private float chainUntil=-10;
public void ContinueWindow(float duration)=>chainUntil=Time.time+duration+.8f;
/// <summary>
/// Returns the current step and then advances it, restarting at 0 once the window has lapsed. Five
/// calls inside the window return 0,1,2,3,4, and the sixth returns 0.
/// </summary>
public int Next(){if(Time.time>chainUntil)step=0;int value=step;step=(step+1)%5;return value;}
}

public sealed class DioKnives:BaseSkillState
{
private float duration;
private bool fired;
public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
public override void OnEnter()
{
base.OnEnter();StartAimMode(2);
duration=DioPlugin.MoveDuration(.75f,attackSpeedStat);
GetComponent<DioVisualDriver>()?.Action("_spa_02",duration,loop:true);
GetComponent<DioVisualDriver>()?.BeginBarrageAim(new Ray(characterBody.corePosition+Vector3.up*.45f,GetAimRay().direction));
}
private void Fire()
{
var ray=GetAimRay();
DioFeedback.Sound(gameObject,"swing",1);GetComponent<DioAttackVoice>()?.Play();
float distance=120;
// Range is 120, cut short at the first world hit.
if(Physics.Raycast(ray,out RaycastHit wallHit,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))distance=wallHit.distance;
foreach(var hit in Physics.RaycastAll(ray,distance,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
{
var hurtBox=hit.collider.GetComponent<HurtBox>();
var health=hurtBox?hurtBox.healthComponent:null;
// RaycastAll results are unordered, so Min picks the nearest living enemy, and the knives converge
// on it rather than on the wall behind it.
if(health&&health.alive&&health!=characterBody.healthComponent&&health.body&&health.body.teamComponent&&health.body.teamComponent.teamIndex!=GetTeam())distance=Mathf.Min(distance,hit.distance);
}
// Distance is kept at 0.2 or more so the convergence point never collapses onto the ray origin.
Vector3 target=ray.GetPoint(Mathf.Max(.2f,distance));
Quaternion rotation=Util.QuaternionSafeLookRotation(ray.direction);
for(int i=0;i<15;i++)
{
Vector2 spread=UnityEngine.Random.insideUnitCircle;
// Knives spawn in an ellipse 1.1 wide and 0.7 tall, 0.7 to 1.6 ahead. That depth is capped at 30%
// of the target distance so knives never spawn past a close target.
Vector3 spawn=ray.origin+rotation*new Vector3(spread.x*1.1f,spread.y*.7f,Mathf.Min(UnityEngine.Random.Range(.7f,1.6f),distance*.3f));
var blocked=Physics.Raycast(ray.origin,(spawn-ray.origin).normalized,out RaycastHit wall,Vector3.Distance(ray.origin,spawn),LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
// If a wall lies between the origin and the spawn point, the knife is pulled back to 0.2 short of
// it.
if(blocked)spawn=ray.origin+(spawn-ray.origin).normalized*Mathf.Max(0,wall.distance-.2f);
Vector2 converge=UnityEngine.Random.insideUnitCircle*.55f;
// Each knife aims at the target with up to 0.55 of sideways jitter, perpendicular to the aim.
Vector3 aim=target+rotation*new Vector3(converge.x,converge.y,0);
// Fifteen knives each deal 1.8 times damage and roll crit separately.
DioKnife.Launch(gameObject,spawn,(aim-spawn).normalized,damageStat*1.8f,RollCrit());
}
}
public override void FixedUpdate()
{
base.FixedUpdate();
GetComponent<DioVisualDriver>()?.SetBarrageAim(new Ray(characterBody.corePosition+Vector3.up*.45f,GetAimRay().direction));
// The volley fires once, at 45% of the duration, on the authority only.
if(isAuthority&&!fired&&fixedAge>=duration*.45f){fired=true;Fire();}
if(isAuthority&&fixedAge>=duration)outer.SetNextStateToMain();
}
public override void OnExit()
{
GetComponent<DioVisualDriver>()?.EndBarrageAim();
base.OnExit();
}
}
public sealed class DioDash:BaseSkillState
{
private bool teleported,punched;
private float impactPause;
/// <summary>
/// The aim is captured on entry, so both the teleport and the punch use the starting direction.
/// </summary>
private Ray aim;
public override void OnEnter()
{
base.OnEnter();aim=GetAimRay();StartAimMode(1);
GetComponent<DioVisualDriver>()?.Action("_sty_01_str",.6f,true);
DioFeedback.TimePulse(gameObject,characterBody.corePosition,isAuthority,true);
}
public override void FixedUpdate()
{
base.FixedUpdate();
if(!isAuthority)return;
if(!teleported&&fixedAge>=.18f)
{
teleported=true;
// The offset between the core and the transform is kept so the ring effect appears at the new core
// position.
Vector3 previous=transform.position,centreOffset=characterBody.corePosition-previous;
Vector3 destination=aim.origin+aim.direction*DioPlugin.TimeSkipRange.Value;
// On a wall hit, the destination is raised by the core-to-foot height (at least 0.5) and moved
// 0.15 off the surface.
if(Physics.Raycast(aim,out RaycastHit wall,DioPlugin.TimeSkipRange.Value,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))destination=wall.point+Vector3.up*Mathf.Max(.5f,characterBody.corePosition.y-characterBody.footPosition.y)+wall.normal*.15f;
// A missed raycast leaves the collider null, so the full range is used.
float distance=wall.collider?wall.distance:DioPlugin.TimeSkipRange.Value;
foreach(var candidate in Physics.SphereCastAll(aim,.7f,distance,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
{
var hurtBox=candidate.collider.GetComponent<HurtBox>();
var health=hurtBox?hurtBox.healthComponent:null;
if(!health||!health.alive||health==characterBody.healthComponent||!health.body||!health.body.teamComponent||health.body.teamComponent.teamIndex==GetTeam()||candidate.distance>=distance)continue;
distance=candidate.distance;
// The dash stops 2 units short of the nearest enemy along the sweep.
destination=aim.GetPoint(Mathf.Max(0,candidate.distance-2));
}
Vector3 offset=destination-characterBody.corePosition;
// The offset is measured from the core but applied from the transform position, clamped to the
// range.
float finalLength=Mathf.Min(offset.magnitude,DioPlugin.TimeSkipRange.Value);
Vector3 direction=offset.normalized;
// SafeExMove may shorten the move, so the real distance is recomputed for the log.
Vector3 requested=previous+direction*finalLength,actual=DioSpecialGeometry.SafeExMove(characterBody,previous,requested);
finalLength=Vector3.Distance(previous,actual);
TeleportHelper.TeleportGameObject(gameObject,actual);
// Velocity is zeroed so no momentum carries over after the teleport.
if(characterMotor)characterMotor.velocity=Vector3.zero;
DioFeedback.Rings(actual+centreOffset);
GetComponent<DioVisualDriver>()?.Action("_atk_l5",.8f,true);
DioFeedback.Sound(gameObject,"stand-swing",.9f);
DioPlugin.Log.LogInfo($"Time skip distance={finalLength} start={previous} destination={actual}");
}
if(teleported&&!punched&&fixedAge>=.48f)
{
punched=true;
DioFeedback.Sound(gameObject,"shift-punch-voice",1f);
// The punch is a blast of radius 3.5, placed 2.5 ahead, dealing 10 times damage with no falloff.
var attack=new BlastAttack{attacker=gameObject,inflictor=gameObject,teamIndex=GetTeam(),position=characterBody.corePosition+aim.direction*2.5f,radius=3.5f,baseDamage=damageStat*10f,baseForce=0,bonusForce=aim.direction*1800+Vector3.up*250,impactEffect=EffectCatalog.FindEffectIndexFromPrefab(DioContent.PunchImpact),crit=RollCrit(),procCoefficient=1,falloffModel=BlastAttack.FalloffModel.None,attackerFiltering=AttackerFiltering.NeverHitSelf};
var result=attack.Fire();
if(result.hitCount>0)
{
// A hit adds 0.2s of hitstop, which moves the state's end from 0.98s to 1.18s.
impactPause=.20f;
DioFeedback.Impact(characterBody.corePosition+aim.direction*2.5f,2.0f,false);
GetComponent<DioVisualDriver>()?.PauseAction(impactPause);
DioFeedback.Sound(gameObject,"impact-heavy",1);
AddRecoil(-5f,-1f,-.6f,.6f);
}
DioPlugin.Log.LogInfo($"Time skip punch hits={result.hitCount}");
}
if(fixedAge>=.98f+impactPause)outer.SetNextStateToMain();
}
public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
}
public sealed class DioTimeStop:BaseSkillState
{
private float duration;
private bool fired;
private DioAudioPlayback callout;
private float beatTime;
private float stageAge;
private float voiceLength;
private bool voiceStage;
private string selectedVoice;
public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
/// <summary>
/// The chosen voice is written so remote copies play the same line, with null sent as an empty
/// string.
/// </summary>
public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(selectedVoice??string.Empty);}
public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);selectedVoice=reader.ReadString();}
public override void OnEnter()
{
base.OnEnter();
beatTime=DioPlugin.TimeStopBassTime.Value;
duration=beatTime+.25f;
// An empty string, whether unset or deserialized from null, triggers a random pick.
string selected=selectedVoice;if(string.IsNullOrEmpty(selected))selected=DioFeedback.RandomTimeStopVoice();
selectedVoice=selected;
// Without a voice, the voice stage is skipped and the rewind sound plays at once.
voiceStage=selected!=null;voiceLength=voiceStage?DioFeedback.ClipDuration(selected,0):0;
callout=DioFeedback.Sound(gameObject,voiceStage?selected:"time-stop-r",1f);
GetComponent<DioVisualDriver>()?.Action("_sty_01_str",voiceLength+duration,true);
}
public override void FixedUpdate()
{
base.FixedUpdate();
stageAge+=Time.fixedDeltaTime;
// Timing follows the audio position while playback exists, and otherwise falls back to the stage
// timer.
float played=callout?callout.PlaybackSeconds:stageAge;
if(voiceStage)
{
// The state waits for the voice to finish, or for 1s past its length as a backstop.
if(played<voiceLength&&stageAge<voiceLength+1)return;
if(callout)Destroy(callout.gameObject);
voiceStage=false;stageAge=0;
callout=DioFeedback.Sound(gameObject,"time-stop-r",1f);
return;
}
// Past duration+1s, the timer takes over from audio so the state cannot stall.
if(stageAge>duration+1)played=stageAge;
if(!fired&&played>=beatTime)
{
fired=true;
// The freeze lasts 5s plus 1s per level above 1, capped at 15s. At level 4.7 the floor is 4,
// giving 8s. Level 11 or higher gives 15s.
DioFeedback.MainTimeTransition(false,DioInput.IsLocal(characterBody),Mathf.Min(15f,5f+Mathf.Max(0,Mathf.Floor(characterBody.level)-1)),true,characterBody);
// The local transition runs on every copy, but the world freeze starts only on the server.
if(NetworkServer.active)
{
float globalDuration=Mathf.Min(15f,5f+Mathf.Max(0,Mathf.Floor(characterBody.level)-1));
DioTimeWorld.Begin(characterBody,globalDuration);
DioPlugin.Log.LogInfo($"Time stop scaling: level={characterBody.level} duration={globalDuration}");
}
DioPlugin.Log.LogInfo($"Main time stop bass cue: audio={played} target={beatTime}");
}
if(isAuthority&&fired&&played>=duration)outer.SetNextStateToMain();
}
/// <summary>
/// The callout is cut only on an exit before the beat fires, and after that it plays out.
/// </summary>
public override void OnExit(){if(!fired&&callout)Destroy(callout.gameObject);base.OnExit();}
}
