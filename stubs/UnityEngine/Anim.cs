// Stand-in for Unity's animation and effects: the legacy Animation component with its AnimationStates (time, speed,
// weight, wrap, cross-fades), AnimationClip, Animator, a small particle simulation (ParticleSystem with its modules),
// VisualEffect and PlayableDirector.
// Placeholder clips carry a name and a length but no keyframes, so sampling one leaves the bones where they are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, ClampForever = 8 }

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
        public float weight { get { owner.Sync(); return m_Weight; } set { owner.Sync(); m_Weight = value; } }
        public bool enabled { get { owner.Sync(); return m_Enabled; } set { owner.Sync(); m_Enabled = value; } }
        public WrapMode wrapMode;
        public float length => clip ? clip.length : 0f;
        // Where the clip is sampled for the current time.
        internal float SampleTime => wrapMode == WrapMode.Loop ? (length > 0f ? Mathf.Repeat(m_Time, length) : 0f) : Mathf.Min(m_Time, length);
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
            if ((wrapMode == WrapMode.Once || wrapMode == WrapMode.Default) && m_Time >= length) { m_Enabled = false; m_Time = 0f; }
        }
    }

    // The engine's loop only runs scripts, so an Animation advances its states lazily: whenever it or one of its states
    // is used, by the game time that passed since the last use while it was enabled on an active object.
    public class Animation : Behaviour, IEnumerable
    {
        [SerializeField] private AnimationClip[] m_Clips = Array.Empty<AnimationClip>();
        [SerializeField] private string[] m_Names = Array.Empty<string>();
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
                    states = new List<AnimationState>();
                    for (int i = 0; i < m_Clips.Length; i++) states.Add(new AnimationState { owner = this, clip = m_Clips[i], name = m_Names[i] });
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
        public void AddClip(AnimationClip clip, string newName)
        {
            States.Add(new AnimationState { owner = this, clip = clip, name = newName });
            m_Clips = m_Clips.Append(clip).ToArray();
            m_Names = m_Names.Append(newName).ToArray();
        }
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
        // Poses the bones from every playing state, heaviest last.
        public void Sample()
        {
            foreach (AnimationState state in States.Where(s => s.m_Enabled && s.m_Weight > 0f).OrderBy(s => s.m_Weight).ToList())
                state.clip.SampleAnimation(gameObject, state.SampleTime);
        }
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale;
    }

    // Particles are simulated lazily: every call first advances them by the time that passed since the last call.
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
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public float duration { get => system.duration; set => system.duration = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public MinMaxCurve gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public ParticleSystemShapeType shapeType { get => system.shapeType; set => system.shapeType = value; }
            public float radius { get => system.shapeRadius; set => system.shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.colorOverLifetimeEnabled; set => system.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.lifetimeColor; set => system.lifetimeColor = value; }
        }

        private struct Particle { public Vector3 position, velocity; public float age, lifetime, gravity; }

        private bool loop = true, emissionEnabled = true, colorOverLifetimeEnabled, playing, paused;
        private float duration = 5f, shapeRadius = 1f, playTime, syncedAt;
        private MinMaxCurve startLifetime = new MinMaxCurve(5f), startSpeed = new MinMaxCurve(5f), startSize = new MinMaxCurve(1f), gravityModifier;
        private MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white), lifetimeColor;
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private readonly List<Particle> particles = new List<Particle>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public bool isPlaying { get { Sync(); return playing && !paused; } }
        public int particleCount { get { Sync(); return particles.Count; } }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.Sync(); if (!s.playing) s.playTime = 0f; s.playing = true; s.paused = false; } }
        public void Pause(bool withChildren = true) { foreach (var s in Systems(withChildren)) { s.Sync(); s.paused = s.playing; } }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.Sync(); s.playing = s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles.Clear();
            }
        }
        // Spawns particles on the shape, flying outwards at the start speed.
        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
            {
                Vector3 direction;
                do direction = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)); while (direction.sqrMagnitude > 1f || direction.sqrMagnitude < 1e-4f);
                Vector3 offset = shapeType == ParticleSystemShapeType.Sphere ? direction * shapeRadius : Vector3.zero;
                particles.Add(new Particle
                {
                    position = (simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero) + offset,
                    velocity = direction.normalized * startSpeed.Pick(),
                    lifetime = startLifetime.Pick(),
                    gravity = gravityModifier.Pick(),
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
            if (!loop && playTime >= duration && particles.Count == 0) playing = false;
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
        public void Play() => state = PlayState.Playing;
        public void Pause() => state = PlayState.Paused;
        public void Resume() => state = PlayState.Playing;
    }
}
