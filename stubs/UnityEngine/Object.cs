// Stand-in for Unity's UnityEngine object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, coroutine types, attributes). Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's object model in plain C#. Null comparison treats destroyed objects, and
/// components with no GameObject, as null. Each GameObject holds a component list and a Transform,
/// and Transforms form a parent/child hierarchy. MonoBehaviour messages are looked up by reflection
/// and sent when EngineLoop reports a frame phase. Destruction, activation changes, invokes and
/// coroutines are passed to EngineLoop, and Instantiate is passed to Cloner.
/// </summary>
public class Object
{
    private static int s_nextId = 1;

    internal bool m_destroyed;
    private string m_name = "";
    private readonly int m_instanceId = s_nextId++;

    public virtual string name { get => m_name; set => m_name = value ?? ""; }

    internal virtual bool IsNativeAlive => !m_destroyed;

    public int GetInstanceID() => m_instanceId;

    // As Unity: a destroyed object (or a component never added) equals null.
    private static bool CompareBaseObjects(Object a, Object b)
    {
        if ((object)a == null || (object)b == null)
        {
            return ((object)a == null || !a.IsNativeAlive) && ((object)b == null || !b.IsNativeAlive);
        }
        return ReferenceEquals(a, b);
    }

    public static bool operator ==(Object a, Object b) => CompareBaseObjects(a, b);
    public static bool operator !=(Object a, Object b) => !CompareBaseObjects(a, b);
    public static implicit operator bool(Object o) => !CompareBaseObjects(o, null);

    public override bool Equals(object other) => (other == null || other is Object) && CompareBaseObjects(this, other as Object);
    public override int GetHashCode() => m_instanceId;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    // Takes effect at the end of the frame (EngineLoop.Step), after t seconds if given.
    public static void Destroy(Object obj, float t = 0f)
    {
        // A Transform is skipped silently here, unlike Unity, which logs an error saying the
        // Transform cannot be destroyed and the GameObject should be destroyed instead.
        if (obj != null && !(obj is Transform))
        {
            EngineLoop.QueueDestroy(obj, t);
        }
    }

    public static Object Instantiate(Object original) => Cloner.Clone(original, false, Vector3.zero, Quaternion.identity);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, true, position, rotation);
    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();
    internal readonly Transform m_transform;
    internal bool m_activeSelf = true;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        EngineLoop.s_objects.Add(this);
        m_transform = new Transform();
        m_transform.Attach(this);
    }

    public GameObject gameObject => this;
    public Transform transform => m_transform;
    /// <summary>
    /// Any int is stored here, unlike Unity, which logs an error for a layer outside 0 to 31.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is stored here, unlike Unity, which throws when the tag is not defined in the tag
    /// manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);

    // OnEnable / OnDisable (and first Awake) down the hierarchy.
    public void SetActive(bool value)
    {
        if (m_activeSelf != value && !m_destroyed)
        {
            EngineLoop.ChangeHierarchy(this, () => m_activeSelf = value);
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // Awake then OnEnable at once when the object is active in the hierarchy.
    public Component AddComponent(Type componentType)
    {
        if (componentType == typeof(Transform))
        {
            return m_transform;
        }
        Component c = (Component)Activator.CreateInstance(componentType, true);
        c.Attach(this);
        if (activeInHierarchy)
        {
            EngineLoop.Activate(new List<GameObject> { this });
        }
        return c;
    }

    public T GetComponent<T>() => m_transform.GetComponent<T>();
    public T[] GetComponents<T>() => m_transform.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_transform.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_transform.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_transform.GetComponentInParent<T>(includeInactive);
}

public class Component : Object
{
    internal GameObject m_gameObject;
    internal bool m_awoken;

    internal override bool IsNativeAlive => !m_destroyed && (object)m_gameObject != null;

    internal void Attach(GameObject go)
    {
        m_gameObject = go;
        go.m_components.Add(this);
        EngineLoop.s_components.Add(this);
        RecordPose();
    }

    // Awake for scripts; nothing for built-in components.
    internal virtual void InternalAwake()
    {
    }

    // Instantiate: a built-in component copies its settings (the public read-write properties of its
    // own classes), references going through map.
    internal virtual void CopyFrom(Component source, Dictionary<Object, Object> map)
    {
        for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
        {
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                {
                    object v = p.GetValue(source, null);
                    v = v is Transform[] ts ? Array.ConvertAll(ts, x => Cloner.MapRef(x, map)) : v is Object o ? Cloner.MapRef(o, map) : v;
                    p.SetValue(this, v, null);
                }
            }
        }
    }

    // A frame phase from EngineLoop: Start, FixedUpdate, Physics, Update, Particles, LateUpdate.
    internal virtual void Tick(string phase, float dt)
    {
    }

    // When added, and once an Instantiate copy is built and placed.
    internal virtual void RecordPose()
    {
    }

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.m_transform;

    public override string name
    {
        get => (object)m_gameObject != null ? m_gameObject.name : base.name;
        set => m_gameObject.name = value;
    }

    public string tag => m_gameObject.tag;

    private static T First<T>(T[] all) => all.Length > 0 ? all[0] : default(T);

    public T GetComponent<T>() => First(GetComponents<T>());

    public T[] GetComponents<T>() => Collect<T>(new List<GameObject> { m_gameObject }, true);

    public T GetComponentInChildren<T>(bool includeInactive = false) => First(GetComponentsInChildren<T>(includeInactive));

    // Includes this object; inactive objects only with includeInactive.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(EngineLoop.Subtree(m_gameObject), includeInactive);

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t != null; t = t.m_parent)
        {
            T[] found = Collect<T>(new List<GameObject> { t.m_gameObject }, includeInactive);
            if (found.Length > 0)
            {
                return found[0];
            }
        }
        return default(T);
    }

    private static T[] Collect<T>(List<GameObject> objects, bool includeInactive)
    {
        List<T> list = new List<T>();
        foreach (GameObject go in objects)
        {
            if (includeInactive || go.activeInHierarchy)
            {
                foreach (Component c in go.m_components)
                {
                    if (c is T t && c.IsNativeAlive)
                    {
                        list.Add(t);
                    }
                }
            }
        }
        return list.ToArray();
    }
}

public class Behaviour : Component
{
    internal bool m_enabled = true;
    internal bool m_enableSent;

    // OnEnable / OnDisable when it changes while the object is active.
    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value)
            {
                return;
            }
            m_enabled = value;
            if (value ? IsNativeAlive && m_awoken && !m_enableSent && m_gameObject.activeInHierarchy : m_enableSent)
            {
                SetEnableSent(value);
            }
        }
    }

    public bool isActiveAndEnabled => m_enableSent && IsNativeAlive;

    // OnEnable (true) or OnDisable (false).
    internal void SetEnableSent(bool on)
    {
        m_enableSent = on;
        EnableChanged(on);
    }

    internal virtual void EnableChanged(bool on)
    {
    }
}

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

    private readonly Dictionary<string, Action> m_actions = new Dictionary<string, Action>();
    internal bool m_started;

    // The parameterless method of that name on the most derived type that declares one.
    private static MethodInfo FindMessage(Type type, string methodName)
    {
        if (!s_messages.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
        {
            s_messages[type] = byName = new Dictionary<string, MethodInfo>();
        }
        if (byName.TryGetValue(methodName, out MethodInfo found))
        {
            return found;
        }
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            found = Array.Find(t.GetMethods(flags), m => m.Name == methodName && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition);
        }
        return byName[methodName] = found;
    }

    // Sends a message through a delegate, so exceptions reach the caller unwrapped; false when none.
    internal bool SendMessageInternal(string methodName)
    {
        if (!m_actions.TryGetValue(methodName, out Action action))
        {
            MethodInfo m = FindMessage(GetType(), methodName);
            if (m != null && m.ReturnType == typeof(void))
            {
                action = (Action)Delegate.CreateDelegate(typeof(Action), this, m);
            }
            else if (m != null && typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Func<IEnumerator> routine = (Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), this, m);
                action = () => StartCoroutine(routine());
            }
            m_actions[methodName] = action;
        }
        action?.Invoke();
        return action != null;
    }

    internal override void InternalAwake() => SendMessageInternal("Awake");
    internal override void EnableChanged(bool on) => SendMessageInternal(on ? "OnEnable" : "OnDisable");

    // Start once, before the first FixedUpdate or Update; then the frame's messages while enabled.
    internal override void Tick(string phase, float dt)
    {
        if (m_enableSent && (phase == "Start") != m_started && phase != "Physics" && phase != "Particles")
        {
            m_started = true;
            SendMessageInternal(phase);
        }
    }

    internal override void CopyFrom(Component source, Dictionary<Object, Object> map)
    {
        m_enabled = ((Behaviour)source).m_enabled;
        Cloner.CopySerializedFields(source, this, typeof(MonoBehaviour), map, 0);
    }

    public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time);
    public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);
    public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);

    // Runs to the first yield at once; null when the object is inactive, as Unity refuses.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!IsNativeAlive || !m_gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return null;
        }
        return EngineLoop.StartCoroutine(this, routine);
    }

}

public class Transform : Component
{
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new List<Transform>();

    internal Transform()
    {
    }

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
    public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

    public Vector3 position
    {
        get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Matrix4x4 localToWorldMatrix =>
        m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale)
            : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public Transform root => m_parent == null ? this : m_parent.root;

    // True for itself and anything under parent.
    public bool IsChildOf(Transform parent) => ReferenceEquals(this, parent) || (m_parent != null && m_parent.IsChildOf(parent));

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        if (ReferenceEquals(parent, m_parent) || (parent != null && parent.IsChildOf(this)))
        {
            return;
        }
        Vector3 pos = position;
        Quaternion rot = rotation;
        Vector3 scale = lossyScale;
        EngineLoop.ChangeHierarchy(m_gameObject, () =>
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        });
    }

    private static float Div(float a, float b) => b != 0f ? a / b : a;
    private Vector3 InverseScale(Vector3 v) => new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 local = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
        return m_parent == null ? local : m_parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 p) =>
        InverseScale(Quaternion.Inverse(m_localRotation) * ((m_parent == null ? p : m_parent.InverseTransformPoint(p)) - m_localPosition));

    public Vector3 TransformVector(Vector3 v)
    {
        Vector3 local = m_localRotation * Vector3.Scale(m_localScale, v);
        return m_parent == null ? local : m_parent.TransformVector(local);
    }

    public Vector3 InverseTransformVector(Vector3 v) =>
        InverseScale(Quaternion.Inverse(m_localRotation) * (m_parent == null ? v : m_parent.InverseTransformVector(v)));

    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    internal override void CopyFrom(Component source, Dictionary<Object, Object> map)
    {
        Transform t = (Transform)source;
        m_localPosition = t.m_localPosition;
        m_localRotation = t.m_localRotation;
        m_localScale = t.m_localScale;
    }
}

/// <summary>
/// Here this class derives only from object, whereas Unity's Coroutine derives from
/// YieldInstruction.
/// </summary>
public sealed class Coroutine
{
    internal MonoBehaviour m_owner;
    internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
    internal int m_resumeFrame;
    internal double m_resumeTime;
    internal bool m_done;

    internal Coroutine()
    {
    }
}

public class YieldInstruction
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;

    public WaitForSeconds(float seconds) => m_Seconds = seconds;
}

public static class Application
{
    /// <summary>
    /// This stub always returns true, unlike Unity, where it is false in the editor outside play
    /// mode.
    /// </summary>
    public static bool isPlaying => true;
}

// Plain attributes: the inspector and serializer markers src/ uses.
[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class HideInInspector : Attribute
{
}

/// <summary>
/// Unity's HeaderAttribute derives from PropertyAttribute, not directly from Attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class HeaderAttribute : Attribute
{
    /// <summary>
    /// The header text is dropped here, unlike Unity, which keeps it in a public header field.
    /// </summary>
    public HeaderAttribute(string header)
    {
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class TooltipAttribute : Attribute
{
    /// <summary>
    /// The tooltip text is dropped here, unlike Unity, which keeps it in a public tooltip field.
    /// </summary>
    public TooltipAttribute(string tooltip)
    {
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class RangeAttribute : Attribute
{
    /// <summary>
    /// min and max are dropped here, unlike Unity's RangeAttribute, which keeps them as public
    /// fields and derives from PropertyAttribute.
    /// </summary>
    public RangeAttribute(float min, float max)
    {
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ExecuteInEditMode : Attribute
{
}
