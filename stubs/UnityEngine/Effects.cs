// Stand-in for Unity's UnityEngine effects surface (ParticleSystem as a timeline, AudioSource and
// AudioClip as timers, renderers, meshes, materials, camera, gizmos, Debug). Nothing is rendered
// or played. Not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum ParticleSystemStopBehavior
{
    StopEmittingAndClear = 0, StopEmitting = 1,
}

public enum ParticleSystemCurveMode
{
    Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3,
}

public enum AudioRolloffMode
{
    Logarithmic = 0, Linear = 1, Custom = 2,
}

[Flags]
public enum DepthTextureMode
{
    None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4,
}

// A timeline: emits emission.rateOverTime particles a second (10 unless set) while emitting, each
// living main.startLifetime.constant seconds. No auto-play: Play() starts it.
public sealed class ParticleSystem : Component
{
    public struct MinMaxCurve
    {
        public MinMaxCurve(float constant)
        {
            mode = ParticleSystemCurveMode.Constant;
            this.constant = constant;
        }

        /// <summary>
        /// Mode can be set, but nothing reads it: every use here takes the constant. Unity
        /// evaluates curves and random ranges according to the mode.
        /// </summary>
        public ParticleSystemCurveMode mode { get; set; }
        public float constant { get; set; }

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    // Writes through to its system, as Unity's.
    public struct MainModule
    {
        private readonly ParticleSystem m_system;

        internal MainModule(ParticleSystem system) => m_system = system;

        public bool loop { get => m_system.m_loop; set => m_system.m_loop = value; }
        /// <summary>
        /// Duration can be changed at any time here. Unity refuses to change it while the system is
        /// playing.
        /// </summary>
        public float duration { get => m_system.m_duration; set => m_system.m_duration = value; }
        public MinMaxCurve startDelay { get => m_system.m_startDelay; set => m_system.m_startDelay = value; }
        public MinMaxCurve startLifetime { get => m_system.m_startLifetime; set => m_system.m_startLifetime = value; }
    }

    public struct EmissionModule
    {
        private readonly ParticleSystem m_system;

        internal EmissionModule(ParticleSystem system) => m_system = system;

        public bool enabled { get => m_system.m_emissionEnabled; set => m_system.m_emissionEnabled = value; }
        public MinMaxCurve rateOverTime { get => m_system.m_rate; set => m_system.m_rate = value; }
    }

    private bool m_loop = true;
    private float m_duration = 5f;
    private MinMaxCurve m_startDelay = 0f;
    private MinMaxCurve m_startLifetime = 5f;
    private bool m_emissionEnabled = true;
    private MinMaxCurve m_rate = 10f;
    private bool m_playing;
    private bool m_stopped;
    private double m_elapsed;
    private double m_clock;
    private double m_carry;
    private readonly List<double> m_deaths = new List<double>();

    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);

    private double Delay => Math.Max(0f, m_startDelay.constant);
    private double End => Delay + m_duration;

    // Playing, not stopped, and (looping or) before the end: the start delay counts.
    private bool Running => m_playing && !m_stopped && (m_loop || m_elapsed < End);

    // Seconds since Play including the start delay (wrapping by duration when looping); held at
    // delay + duration once a non-looping system ends; frozen once stopped.
    public float time
    {
        get => (float)(m_loop && m_duration > 0f && m_elapsed > Delay ? Delay + (m_elapsed - Delay) % m_duration : m_elapsed);
        set => m_elapsed = Math.Max(0f, value);
    }

    // Emitted particles still alive.
    public int particleCount => m_deaths.Count;
    public bool isPlaying => m_playing;
    public bool isEmitting => Running && m_emissionEnabled && m_elapsed >= Delay;

    private List<ParticleSystem> Children() => new List<ParticleSystem>(GetComponentsInChildren<ParticleSystem>(true)).FindAll(p => p != this);

    // Starts at time 0 unless already running; children too by default.
    public void Play(bool withChildren = true)
    {
        if (!Running)
        {
            m_playing = true;
            m_stopped = false;
            m_elapsed = m_carry = 0.0;
        }
        if (withChildren)
        {
            Children().ForEach(p => p.Play(false));
        }
    }

    // Emission ends and time freezes; live particles run out their lifetime unless cleared.
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        m_stopped = m_playing;
        if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
        {
            m_deaths.Clear();
        }
        m_playing = m_playing && m_deaths.Count > 0;
        if (withChildren)
        {
            Children().ForEach(p => p.Stop(false, stopBehavior));
        }
    }

    // Emitting (or in its start delay with emission on) or particles alive, or with withChildren a
    // system under it alive.
    public bool IsAlive(bool withChildren = true) =>
        (Running && m_emissionEnabled) || m_deaths.Count > 0 || (withChildren && Children().Exists(p => p.IsAlive(false)));

    // Once a frame, after coroutines, while its object is active.
    internal override void Tick(string phase, float dt)
    {
        if (phase != "Particles")
        {
            return;
        }
        double start = m_elapsed;
        if (m_playing && !m_stopped)
        {
            m_elapsed = m_loop ? m_elapsed + dt : Math.Min(m_elapsed + dt, End);
            double from = Math.Max(start, Delay);
            double to = m_loop ? m_elapsed : Math.Min(m_elapsed, End);
            if (m_emissionEnabled && to > from)
            {
                double carry = m_carry + (to - from) * Math.Max(0f, m_rate.constant);
                int count = (int)Math.Floor(carry + 1e-9);
                m_carry = carry - count;
                for (int i = 1; i <= count; i++)
                {
                    m_deaths.Add(m_clock + (from - start) + (to - from) * i / count + Math.Max(0f, m_startLifetime.constant));
                }
            }
        }
        m_clock += dt;
        m_deaths.RemoveAll(d => d <= m_clock + 1e-9);
        m_playing = m_playing && (m_deaths.Count > 0 || Running);
    }

    internal override void CopyFrom(Component source, Dictionary<Object, Object> map)
    {
        ParticleSystem p = (ParticleSystem)source;
        m_loop = p.m_loop;
        m_duration = p.m_duration;
        m_startDelay = p.m_startDelay;
        m_startLifetime = p.m_startLifetime;
        m_emissionEnabled = p.m_emissionEnabled;
        m_rate = p.m_rate;
    }
}

public sealed class AudioClip : Object
{
    private AudioClip()
    {
    }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

    public float length => frequency > 0 ? (float)samples / frequency : 0f;
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
}

// A timer in frame time: a non-looping Play or PlayOneShot lasts its clip's length; a looping Play
// lasts until Stop. Disabling stops it. No auto-play.
public sealed class AudioSource : Behaviour
{
    private bool m_playing;
    private double m_endTime;
    private double m_oneShotEnd = double.NegativeInfinity;

    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public bool playOnAwake { get; set; } = true;
    public AudioRolloffMode rolloffMode { get; set; }

    public bool isPlaying => isActiveAndEnabled && ((m_playing && (loop || Time.time < m_endTime)) || Time.time < m_oneShotEnd);

    // Ignored on a disabled source or without a clip, as Unity's.
    public void Play()
    {
        m_playing = isActiveAndEnabled && clip != null;
        m_endTime = Time.time + (m_playing ? clip.length : 0f);
    }

    public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
    {
        if (isActiveAndEnabled && clip != null)
        {
            m_oneShotEnd = Math.Max(m_oneShotEnd, Time.time + clip.length);
        }
    }

    public void Stop()
    {
        m_playing = false;
        m_oneShotEnd = double.NegativeInfinity;
    }

    internal override void EnableChanged(bool on)
    {
        if (!on)
        {
            Stop();
        }
    }
}

public class Shader : Object
{
    private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

    private Shader()
    {
    }

    // One id per name.
    public static int PropertyToID(string name)
    {
        if (!s_ids.TryGetValue(name, out int id))
        {
            s_ids[name] = id = s_ids.Count + 1;
        }
        return id;
    }

    /// <summary>
    /// Any name gives a new Shader here, even one that exists nowhere. Unity's Find returns null
    /// for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
    public Material(Shader shader)
    {
        this.shader = shader;
        name = shader?.name;
    }

    public Shader shader { get; set; }
}

public sealed class MaterialPropertyBlock
{
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();


    public void Clear() => m_floats.Clear();
    public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
    public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float v) ? v : 0f;
}

public class Renderer : Component
{
    private readonly Dictionary<int, float> m_block = new Dictionary<int, float>();

    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }

    // Copies the renderer's values into the block / the block's values into the renderer.
    public void GetPropertyBlock(MaterialPropertyBlock properties)
    {
        properties.Clear();
        foreach (KeyValuePair<int, float> kv in m_block)
        {
            properties.m_floats[kv.Key] = kv.Value;
        }
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        m_block.Clear();
        foreach (KeyValuePair<int, float> kv in properties?.m_floats ?? m_block)
        {
            m_block[kv.Key] = kv.Value;
        }
    }

    internal override void CopyFrom(Component source, Dictionary<Object, Object> map)
    {
        base.CopyFrom(source, map);
        foreach (KeyValuePair<int, float> kv in ((Renderer)source).m_block)
        {
            m_block[kv.Key] = kv.Value;
        }
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// Here mesh is just sharedMesh, so edits through it reach every user of that mesh. Unity's
    /// mesh getter gives the filter its own copy of the shared mesh on first read, so edits change
    /// only this object.
    /// </summary>
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public struct BoneWeight
{
    public int boneIndex0;
    public int boneIndex1;
    public int boneIndex2;
    public int boneIndex3;
    public float weight0;
    public float weight1;
    public float weight2;
    public float weight3;
}

// Arrays are copied in and out, as Unity's.
public sealed class Mesh : Object
{
    private Vector3[] m_vertices = new Vector3[0];
    private BoneWeight[] m_boneWeights = new BoneWeight[0];
    private Matrix4x4[] m_bindposes = new Matrix4x4[0];

    public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
    public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
    public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
    public Bounds bounds { get; set; }

    public void RecalculateBounds()
    {
        Bounds b = new Bounds(m_vertices.Length > 0 ? m_vertices[0] : Vector3.zero, Vector3.zero);
        foreach (Vector3 v in m_vertices)
        {
            b.Encapsulate(v);
        }
        bounds = b;
    }
}

public sealed class Camera : Behaviour
{
    public DepthTextureMode depthTextureMode { get; set; }

    // The first enabled camera on an active object tagged MainCamera.
    public static Camera main => (Camera)EngineLoop.s_components.Find(c => c is Camera cam && cam.isActiveAndEnabled && cam.gameObject.tag == "MainCamera");
}

// Editor-only drawing: nothing is drawn.
public static class Gizmos
{
    public static Color color { get; set; }

    public static void DrawLine(Vector3 from, Vector3 to)
    {
    }

    public static void DrawSphere(Vector3 center, float radius)
    {
    }
}

// One line on Console.Out per call; warnings and errors prefixed with their level.
public static class Debug
{
    private static void Write(string prefix, object message, Object context) =>
        Console.Out.WriteLine(prefix + (message ?? "Null") + (context != null ? " [" + context.name + "]" : ""));

    public static void Log(object message, Object context = null) => Write("", message, context);
    public static void LogWarning(object message, Object context = null) => Write("Warning: ", message, context);
    public static void LogError(object message, Object context = null) => Write("Error: ", message, context);
}
