/*
 * Spawns a short, one-shot burst of gold streak particles at a world position. The impact variant
 * is a tight, fast spray; the other is a wider, slower drift. Emit creates a new object and calls
 * Begin, which builds the ParticleSystem, fires a fixed count of particles and gives the object
 * its own material. Update ages the object and destroys it after 1.2 seconds, and OnDestroy
 * releases the material.
 */
using UnityEngine;
namespace EyesOfHeavenDio {
 public sealed class DioStandParticles:MonoBehaviour {
  Material material; ParticleSystem particles; float age;
  internal static void Emit(Vector3 position,bool impact=false){
   // Nothing is spawned while the shared ring shader is unavailable.
   if(!DioFeedback.RingShader)return;var made=new GameObject(impact?"DioGuardSparks":"DioSummonGold"){transform={position=position}};
   made.AddComponent<DioStandParticles>().Begin(impact);
  }
  void Begin(bool impact){
   // A freshly added ParticleSystem may already be playing, and Unity only allows settings such as
   // main.duration to change while the system is stopped, so it is stopped and cleared first.
   particles=gameObject.AddComponent<ParticleSystem>();particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var main=particles.main;
   main.loop=false;main.duration=.8f;main.startLifetime=new ParticleSystem.MinMaxCurve(.25f,.65f);main.startSpeed=new ParticleSystem.MinMaxCurve(impact?1.6f:.25f,impact?4f:1.2f);main.startSize=new ParticleSystem.MinMaxCurve(.025f,.065f);main.maxParticles=40;main.simulationSpace=ParticleSystemSimulationSpace.World;main.gravityModifier=new ParticleSystem.MinMaxCurve(-.12f);main.startColor=new ParticleSystem.MinMaxGradient(new Color(1,.65f,.1f,.8f),new Color(1,.92f,.5f,.9f));
   // Continuous emission is off, so only the manual Emit call below produces particles.
   var emission=particles.emission;emission.enabled=false;var shape=particles.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=impact?.12f:.7f;
   var colorOverLifetime=particles.colorOverLifetime;colorOverLifetime.enabled=true;var gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(1,.7f,.2f),1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)});colorOverLifetime.color=gradient;
   // The burst is 22 particles for an impact and 32 otherwise, both under the 40-particle cap.
   material=new Material(DioFeedback.RingShader);var renderer=GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;renderer.renderMode=ParticleSystemRenderMode.Stretch;renderer.lengthScale=1.5f;renderer.velocityScale=.08f;particles.Play();particles.Emit(impact?22:32);
  }
  /// <summary>
  /// While a time stop is active the age does not advance, so the burst stays alive until time
  /// resumes.
  /// </summary>
  void Update(){if(DioTimeWorld.Active)return;age+=Time.deltaTime;if(age>1.2f)Destroy(gameObject);}
  void OnDestroy(){if(material)Destroy(material);}
 }
}
