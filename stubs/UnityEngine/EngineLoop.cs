// Stand-in for Unity's UnityEngine frame loop and time (Time, the player loop, Invoke, coroutines,
// Destroy and Instantiate bookkeeping). EngineLoop is the stand-in's own entry, since Unity has no
// public call that advances a frame. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    internal static double s_time;
    internal static double s_fixedTime;
    internal static float s_deltaTime;
    internal static float s_fixedDeltaTime = 0.02f;
    internal static bool s_inFixedStep;
    internal static int s_frameCount;

    // Inside FixedUpdate these read the fixed clock and step, as in Unity.
    public static float time => (float)(s_inFixedStep ? s_fixedTime : s_time);
    public static float deltaTime => s_inFixedStep ? s_fixedDeltaTime : s_deltaTime;
    public static float fixedDeltaTime { get => s_fixedDeltaTime; set => s_fixedDeltaTime = Math.Max(0.0001f, value); }
}

public static class EngineLoop
{
    private sealed class Pending
    {
        public Object Target;
        public string Method;
        public double Due;
    }

    internal static readonly List<GameObject> s_objects = new List<GameObject>();
    internal static readonly List<Component> s_components = new List<Component>();
    private static readonly List<Pending> s_invokes = new List<Pending>();
    private static readonly List<Pending> s_destroys = new List<Pending>();
    private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
    private static double s_accumulator;

    // One frame: Time.time += deltaTime; per fixed step (Start for new behaviours first) FixedUpdate
    // then hinge bookkeeping; Start, Update, due Invokes, coroutines, particle systems, LateUpdate,
    // and last the frame's due Destroys. Behaviours run in creation order.
    public static void Step(float deltaTime)
    {
        Time.s_frameCount++;
        // Time advances by exactly the deltaTime the caller passes to Step, unlike Unity, which
        // measures each frame itself and scales it by Time.timeScale, a member this stub's Time
        // does not have.
        Time.s_time += deltaTime;
        Time.s_deltaTime = deltaTime;
        // Every whole fixed step in the accumulator runs, however large deltaTime is: Step(1f) at
        // the default 0.02 runs 50 FixedUpdates. Unity limits this catch-up with
        // Time.maximumDeltaTime, which this stub does not have.
        for (s_accumulator += deltaTime; s_accumulator >= Time.s_fixedDeltaTime - 1e-7; s_accumulator -= Time.s_fixedDeltaTime)
        {
            Time.s_fixedTime += Time.s_fixedDeltaTime;
            Send("Start", 0f);
            Time.s_inFixedStep = true;
            try
            {
                Send("FixedUpdate", 0f);
            }
            finally
            {
                Time.s_inFixedStep = false;
            }
            Send("Physics", Time.s_fixedDeltaTime);
        }
        Send("Start", 0f);
        Send("Update", 0f);
        RunInvokes();
        RunCoroutines();
        Send("Particles", deltaTime);
        Send("LateUpdate", 0f);
        foreach (Pending d in s_destroys.FindAll(p => p.Due <= Time.s_time + 1e-9))
        {
            s_destroys.Remove(d);
            DestroyNow(d.Target);
        }
    }

    // Drops every object (no messages); time, frame count and accumulator 0, fixedDeltaTime 0.02,
    // gravity default, no ignored pairs, invokes, coroutines or pending destroys.
    public static void Reset()
    {
        s_objects.ForEach(o => o.m_destroyed = true);
        s_components.ForEach(c => c.m_destroyed = true);
        s_objects.Clear();
        s_components.Clear();
        s_invokes.Clear();
        s_destroys.Clear();
        s_coroutines.Clear();
        s_accumulator = 0.0;
        Time.s_time = Time.s_fixedTime = 0.0;
        Time.s_deltaTime = 0f;
        Time.s_fixedDeltaTime = 0.02f;
        Time.s_inFixedStep = false;
        Time.s_frameCount = 0;
        Physics.ResetState();
    }

    // A frame phase to every live component on an active object, in creation order.
    private static void Send(string phase, float dt)
    {
        foreach (Component c in s_components.ToArray())
        {
            if (c.IsNativeAlive && c.m_gameObject.activeInHierarchy)
            {
                c.Tick(phase, dt);
            }
        }
    }

    // The object and everything under it, parent first.
    internal static List<GameObject> Subtree(GameObject root)
    {
        List<GameObject> list = new List<GameObject> { root };
        for (int i = 0; i < list.Count; i++)
        {
            list.InsertRange(i + 1, list[i].m_transform.m_children.ConvertAll(t => t.m_gameObject));
        }
        return list;
    }

    // Runs a change of activeSelf or parent, then the messages of each object whose activeInHierarchy changed.
    internal static void ChangeHierarchy(GameObject root, Action change)
    {
        List<GameObject> subtree = Subtree(root);
        List<bool> was = subtree.ConvertAll(g => g.activeInHierarchy);
        change();
        List<GameObject> activated = new List<GameObject>();
        for (int i = 0; i < subtree.Count; i++)
        {
            bool now = subtree[i].activeInHierarchy;
            if (now && !was[i])
            {
                activated.Add(subtree[i]);
            }
            else if (!now && was[i])
            {
                foreach (Component c in subtree[i].m_components.ToArray())
                {
                    if (c is Behaviour b && b.m_enableSent)
                    {
                        b.SetEnableSent(false);
                    }
                    if (c is MonoBehaviour mb)
                    {
                        StopCoroutines(mb);
                    }
                }
            }
        }
        Activate(activated);
    }

    // Awake for every component not yet awoken (objects parent first, components in order), then OnEnable.
    internal static void Activate(List<GameObject> objects)
    {
        foreach (GameObject go in objects)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (go.activeInHierarchy && c.IsNativeAlive && !c.m_awoken)
                {
                    c.m_awoken = true;
                    c.InternalAwake();
                }
            }
        }
        foreach (GameObject go in objects)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is Behaviour b && b.IsNativeAlive && b.m_awoken && b.m_enabled && !b.m_enableSent && go.activeInHierarchy)
                {
                    b.SetEnableSent(true);
                }
            }
        }
    }

    internal static void QueueDestroy(Object obj, float delay) =>
        s_destroys.Add(new Pending { Target = obj, Due = Time.s_time + Math.Max(0f, delay) });

    // OnDisable, then OnDestroy (for scripts that woke), then it is gone; a GameObject takes everything under it.
    private static void DestroyNow(Object obj)
    {
        if (!obj.IsNativeAlive)
        {
            return;
        }
        List<GameObject> objects = obj is GameObject go ? Subtree(go) : new List<GameObject>();
        List<Component> comps = obj is Component one ? new List<Component> { one } : new List<Component>();
        objects.ForEach(g => comps.AddRange(g.m_components));
        foreach (Component c in comps)
        {
            if (c is Behaviour b && b.m_enableSent)
            {
                b.SetEnableSent(false);
            }
        }
        foreach (Component c in comps)
        {
            if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed)
            {
                mb.SendMessageInternal("OnDestroy");
            }
        }
        if (obj is GameObject root)
        {
            root.m_transform.m_parent?.m_children.Remove(root.m_transform);
        }
        else if (obj is Component single)
        {
            single.m_gameObject.m_components.Remove(single);
        }
        foreach (Component c in comps)
        {
            c.m_destroyed = true;
            s_components.Remove(c);
            if (c is MonoBehaviour mb)
            {
                CancelInvokes(mb, null);
                StopCoroutines(mb);
            }
        }
        objects.ForEach(g => s_objects.Remove(g));
        objects.ForEach(g => g.m_destroyed = true);
        obj.m_destroyed = true;
    }

    internal static void AddInvoke(MonoBehaviour owner, string method, float delay) =>
        s_invokes.Add(new Pending { Target = owner, Method = method, Due = Time.time + Math.Max(0f, delay) });

    internal static void CancelInvokes(MonoBehaviour owner, string method) =>
        s_invokes.RemoveAll(p => ReferenceEquals(p.Target, owner) && (method == null || p.Method == method));

    private static void RunInvokes()
    {
        foreach (Pending p in s_invokes.ToArray())
        {
            if (p.Due > Time.s_time + 1e-6 || !s_invokes.Remove(p) || !p.Target.IsNativeAlive)
            {
                continue;
            }
            if (!((MonoBehaviour)p.Target).SendMessageInternal(p.Method))
            {
                Debug.LogError("Trying to Invoke method: " + p.Target.GetType().Name + "." + p.Method + " couldn't be called.");
            }
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Coroutine co = new Coroutine { m_owner = owner };
        co.m_stack.Push(routine);
        s_coroutines.Add(co);
        Resume(co);
        return co;
    }

    internal static void StopCoroutines(MonoBehaviour owner)
    {
        foreach (Coroutine c in s_coroutines.FindAll(c => ReferenceEquals(c.m_owner, owner)))
        {
            c.m_done = true;
            s_coroutines.Remove(c);
        }
    }

    private static void RunCoroutines()
    {
        foreach (Coroutine co in s_coroutines.ToArray())
        {
            if (co.m_done || Time.s_frameCount < co.m_resumeFrame || Time.s_time + 1e-6 < co.m_resumeTime)
            {
                continue;
            }
            Resume(co);
        }
    }

    // Runs to the next yield: WaitForSeconds waits that long, anything else a frame; a yielded
    // IEnumerator runs nested.
    private static void Resume(Coroutine co)
    {
        co.m_resumeTime = 0.0;
        co.m_resumeFrame = Time.s_frameCount + 1;
        while (co.m_stack.Count > 0)
        {
            IEnumerator top = co.m_stack.Peek();
            if (!top.MoveNext())
            {
                co.m_stack.Pop();
                continue;
            }
            if (top.Current is IEnumerator nested)
            {
                co.m_stack.Push(nested);
                continue;
            }
            // Any other yielded value only waits for the next frame's coroutine pass here. In
            // Unity, a yielded Coroutine waits until that coroutine ends, WaitForFixedUpdate
            // resumes after the next fixed step, and WaitForEndOfFrame resumes at the end of the
            // frame.
            co.m_resumeTime = top.Current is WaitForSeconds wait ? Time.time + wait.m_Seconds : 0.0;
            return;
        }
        co.m_done = true;
        s_coroutines.Remove(co);
    }
}

// Instantiate: copies a hierarchy and each component's serialized fields, as Unity's serializer does.
internal static class Cloner
{
    internal static Object Clone(Object original, bool placed, Vector3 position, Quaternion rotation)
    {
        if ((object)original == null || !original.IsNativeAlive)
        {
            throw new ArgumentException("The Object you want to instantiate is null.");
        }
        GameObject source = original as GameObject ?? (original as Component)?.m_gameObject;
        if (source == null)
        {
            // An instantiated Object that is neither a GameObject nor a Component comes back as a
            // new default instance, with none of its fields or its name copied. Unity copies its
            // serialized data and names the copy with a (Clone) suffix.
            return (Object)Activator.CreateInstance(original.GetType(), true);
        }
        Dictionary<Object, Object> map = new Dictionary<Object, Object>();
        List<Component> originals = new List<Component>();
        GameObject root = BuildShell(source.m_transform, map, originals);
        root.name = source.name + "(Clone)";
        originals.ForEach(c => ((Component)map[c]).CopyFrom(c, map));
        root.m_transform.position = placed ? position : source.m_transform.position;
        root.m_transform.rotation = placed ? rotation : source.m_transform.rotation;
        originals.ForEach(c => ((Component)map[c]).RecordPose());
        if (root.activeInHierarchy)
        {
            EngineLoop.Activate(EngineLoop.Subtree(root).FindAll(g => g.activeInHierarchy));
        }
        return map[original];
    }

    private static GameObject BuildShell(Transform source, Dictionary<Object, Object> map, List<Component> originals)
    {
        GameObject src = source.m_gameObject;
        GameObject copy = new GameObject(src.name) { m_activeSelf = src.m_activeSelf, layer = src.layer, tag = src.tag };
        map[src] = copy;
        foreach (Component c in src.m_components.FindAll(c => c.IsNativeAlive))
        {
            Component cc = c is Transform ? copy.m_transform : (Component)Activator.CreateInstance(c.GetType(), true);
            if (!(c is Transform))
            {
                cc.Attach(copy);
            }
            map[c] = cc;
            originals.Add(c);
        }
        foreach (Transform child in source.m_children)
        {
            Transform childCopy = BuildShell(child, map, originals).m_transform;
            childCopy.m_parent = copy.m_transform;
            copy.m_transform.m_children.Add(childCopy);
        }
        return copy;
    }

    internal static T MapRef<T>(T value, Dictionary<Object, Object> map) where T : Object =>
        (object)value != null && map.TryGetValue(value, out Object mapped) ? (T)mapped : value;

    // The fields Unity serializes: public or [SerializeField], not static, readonly or [NonSerialized],
    // of a serializable type, declared on the type or its bases below stopAt.
    internal static void CopySerializedFields(object source, object target, Type stopAt, Dictionary<Object, Object> map, int depth)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = source.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(flags))
            {
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && IsSerializable(f.FieldType, true))
                {
                    f.SetValue(target, CopyValue(f.GetValue(source), f.FieldType, map, depth));
                }
            }
        }
    }

    private static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsValueType && t.Namespace == "UnityEngine");

    private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

    private static bool IsSerializable(Type t, bool allowCollections)
    {
        if (IsPlain(t) || typeof(Object).IsAssignableFrom(t))
        {
            return true;
        }
        if (t.IsArray || IsList(t))
        {
            return allowCollections && (t.IsArray ? t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false) : IsSerializable(t.GetGenericArguments()[0], false));
        }
        return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract && !t.IsGenericTypeDefinition
            && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal) && !typeof(Delegate).IsAssignableFrom(t);
    }

    private static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth)
    {
        if (IsPlain(declared))
        {
            return value;
        }
        if (typeof(Object).IsAssignableFrom(declared))
        {
            return MapRef((Object)value, map);
        }
        if (declared.IsArray || IsList(declared))
        {
            IList src = (IList)value ?? new object[0];
            Type et = declared.IsArray ? declared.GetElementType() : declared.GetGenericArguments()[0];
            IList dst = declared.IsArray ? Array.CreateInstance(et, src.Count) : (IList)Activator.CreateInstance(declared);
            for (int i = 0; i < src.Count; i++)
            {
                object v = CopyValue(src[i], et, map, depth);
                if (declared.IsArray)
                {
                    dst[i] = v;
                }
                else
                {
                    dst.Add(v);
                }
            }
            return dst;
        }
        // A [Serializable] class or struct, copied by value (a null class field gets a fresh instance, as Unity's).
        if (depth >= 10)
        {
            return declared.IsValueType ? value : null;
        }
        object copy = Activator.CreateInstance(value?.GetType() ?? declared, true);
        if (value != null)
        {
            CopySerializedFields(value, copy, typeof(object), map, depth + 1);
        }
        return copy;
    }
}
