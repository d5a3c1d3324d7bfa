// Stand-in for Unity's animation and effects: the legacy Animation component with its AnimationStates (time, speed,
// wrap, cross-fades), AnimationClip, Animator, a small particle simulation (ParticleSystem and its settings),
// VisualEffect and PlayableDirector.
// Placeholder clips carry a name and a length but no keyframes, so sampling one leaves the bones where they are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, ClampForever = 8 }

    public class AnimationClip : Object
    {
        public float length;
        public void SampleAnimation(GameObject go, float time) { }
    }

    // Reading or writing a state first brings its Animation up to the current time.
    public class AnimationState
    {
        internal Animation owner;
        internal float m_Time, m_Speed = 1f, m_Weight, fadeTo = -1f, fadeRate;
        internal bool m_Enabled;
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public float time { get { owner.Sync(); return m_Time; } set { owner.Sync(); m_Time = value; } }
        public float speed { get { owner.Sync(); return m_Speed; } set { owner.Sync(); m_Speed = value; } }
        public bool enabled { get { owner.Sync(); return m_Enabled; } }
        public WrapMode wrapMode;
        public float length => clip ? clip.length : 0f;
        // Moves the state on by `delta` seconds of game time.
        internal void Advance(float delta)
        {
            if (!m_Enabled) return;
            m_Time += delta * m_Speed;
            if (fadeTo >= 0f)
            {
                m_Weight = Mathf.MoveTowards(m_Weight, fadeTo, fadeRate * delta);
                if (m_Weight == fadeTo) { m_Enabled = fadeTo > 0f; fadeTo = -1f; }
            }
            // A clip that plays once stops at its end and rewinds.
            if (wrapMode == WrapMode.Once && m_Time >= length) { m_Enabled = false; m_Time = 0f; }
        }
    }

    // The engine's loop only runs scripts, so an Animation advances its states lazily: whenever it or one of its states
    // is used, by the game time that passed since the last use while it was enabled on an active object.
    public class Animation : Behaviour, IEnumerable
    {
        [SerializeField] private AnimationClip[] m_Clips = Array.Empty<AnimationClip>();
        private List<AnimationState> states;
        private int statesOwner;
        private float advancedAt;
        private List<AnimationState> States
        {
            get
            {
                // A copy made by Instantiate shares the clip list but builds its own states.
                if (states == null || statesOwner != GetInstanceID())
                {
                    statesOwner = GetInstanceID();
                    advancedAt = Time.time;
                    states = m_Clips.Select(clip => new AnimationState { owner = this, clip = clip, name = clip.name }).ToList();
                }
                Sync();
                return states;
            }
        }
        internal void Sync()
        {
            float delta = Time.time - advancedAt;
            if (delta <= 0f) return;
            advancedAt = Time.time;
            if (isActiveAndEnabled) foreach (AnimationState state in states) state.Advance(delta);
        }
        // Each state is named after its clip. Clips are added while a prefab is built, before its states are used.
        public void AddClip(AnimationClip clip) { m_Clips = m_Clips.Append(clip).ToArray(); states = null; }
        public AnimationState this[string name] => States.Find(state => state.name == name);
        public int GetClipCount() => m_Clips.Length;
        public IEnumerator GetEnumerator() => States.ToList().GetEnumerator();
        // Plays one state at full weight and stops the others; the time is left where it is.
        public bool Play(string name)
        {
            AnimationState target = this[name];
            if (target == null) return false;
            foreach (AnimationState state in States) { state.m_Enabled = state == target; state.m_Weight = state == target ? 1f : 0f; state.fadeTo = -1f; }
            return true;
        }
        // Fades the named state in and every other playing state out over fadeLength seconds.
        public void CrossFade(string name, float fadeLength)
        {
            AnimationState target = this[name];
            if (target == null) return;
            if (fadeLength <= 0f) { Play(name); return; }
            foreach (AnimationState state in States)
            {
                if (state == target && !state.m_Enabled) { state.m_Enabled = true; state.m_Weight = 0f; }
                if (!state.m_Enabled) continue;
                state.fadeTo = state == target ? 1f : 0f;
                state.fadeRate = 1f / fadeLength;
            }
        }
        // The placeholder clips have no keyframes, so there is no pose to sample.
        public void Sample() { }
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemShapeType { Sphere }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemRenderMode { Stretch = 1 }

    // Colours are not simulated: gradients and their keys are accepted and dropped.
    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale;
    }

    // Particles are simulated lazily: every call first advances them by the time that passed since the last call.
    // They are emitted on a sphere in world space; size, colour and the emission rate are not simulated.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            internal float Pick() => Random.Range(constantMin, constantMax);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max) { }
            public static implicit operator MinMaxGradient(Gradient gradient) => default;
        }

        // What main, emission, shape and colorOverLifetime set: one object here.
        public class Settings
        {
            public bool loop = true, enabled;
            public float duration = 5f, radius = 1f;
            public MinMaxCurve startLifetime = new MinMaxCurve(5f), startSpeed = new MinMaxCurve(5f), startSize, gravityModifier;
            public MinMaxGradient startColor, color;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType;
        }

        private struct Particle { public Vector3 position, velocity; public float age, lifetime, gravity; }

        private bool playing, paused;
        private float playTime, syncedAt;
        private readonly Settings settings = new Settings();
        private readonly List<Particle> particles = new List<Particle>();

        public Settings main => settings;
        public Settings emission => settings;
        public Settings shape => settings;
        public Settings colorOverLifetime => settings;
        public bool isPlaying { get { Sync(); return playing && !paused; } }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.Sync(); if (!s.playing) s.playTime = 0f; s.playing = true; s.paused = false; } }
        public void Pause(bool withChildren) { foreach (var s in Systems(withChildren)) { s.Sync(); s.paused = s.playing; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var s in Systems(withChildren)) { s.Sync(); s.playing = s.paused = false; s.particles.Clear(); } }
        // Spawns particles on the shape, flying outwards at the start speed.
        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count && particles.Count < settings.maxParticles; i++)
            {
                Vector3 direction;
                do direction = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)); while (direction.sqrMagnitude > 1f || direction.sqrMagnitude < 1e-4f);
                particles.Add(new Particle
                {
                    position = transform.position + direction * settings.radius,
                    velocity = direction.normalized * settings.startSpeed.Pick(),
                    lifetime = settings.startLifetime.Pick(),
                    gravity = settings.gravityModifier.Pick(),
                });
            }
        }
        private void Sync()
        {
            // The renderer comes with the system; AddComponent wakes only scripts, so the system's first call adds it.
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            float delta = Time.time - syncedAt;
            if (delta <= 0f) return;
            syncedAt = Time.time;
            if (!playing || paused) return;
            playTime += delta;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                float step = Mathf.Min(delta, p.lifetime - p.age);
                Vector3 acceleration = new Vector3(0f, -9.81f, 0f) * p.gravity;
                p.position += p.velocity * step + acceleration * (.5f * step * step);
                p.velocity += acceleration * step;
                p.age += delta;
                if (p.age >= p.lifetime) particles.RemoveAt(i); else particles[i] = p;
            }
            if (!settings.loop && playTime >= settings.duration && particles.Count == 0) playing = false;
        }
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        public bool pause;
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }

    public class PlayableDirector : Behaviour
    {
        public PlayState state { get; private set; }
        public void Pause() => state = PlayState.Paused;
        public void Resume() => state = PlayState.Playing;
    }
}
