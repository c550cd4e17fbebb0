// Stand-in for the Unity engine: GameObject, Component, Behaviour and MonoBehaviour, with Unity's
// messages (Awake, OnEnable, Start, Update, OnDestroy, OnTriggerEnter) found by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public sealed class GameObject : Object
{
    // Every live GameObject, in creation order; the engine loop runs behaviours from it.
    internal static readonly List<GameObject> Live = new();

    [NonSerialized] internal readonly List<Component> components = new();
    private bool active = true;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name) : this(name, Type.EmptyTypes)
    {
    }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        this.components.Add(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform { owner = this } : new Transform { owner = this });
        Live.Add(this);
        foreach (Type type in components)
        {
            AddComponent(type);
        }
    }

    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public Transform transform => (Transform)components[0];
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);

    /// <summary>
    /// Turning an object off sends nothing in this stub, unlike Unity, which calls OnDisable on
    /// each enabled script that stops being active in the hierarchy; here only the change to active
    /// in hierarchy has an effect, through Wake.
    /// </summary>
    public void SetActive(bool value)
    {
        bool was = activeInHierarchy;
        active = value;
        if (!was && activeInHierarchy) Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform)) RectTransform.Ensure(this);
        if (typeof(Transform).IsAssignableFrom(type)) return transform;
        var component = (Component)Activator.CreateInstance(type, true);
        // What Unity's RequireComponent adds first (a RectTransform in place of the Transform).
        if (component.Requires != null && GetComponent(component.Requires) == null) AddComponent(component.Requires);
        component.owner = this;
        components.Add(component);
        if (activeInHierarchy) component.Activate();
        return component;
    }

    // an object active in the hierarchy with this name, as Unity's Find does for a plain name
    public static GameObject Find(string name) => Live.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    // Depth first from this object; without includeInactive only objects active in hierarchy count.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        if (!includeInactive && !activeInHierarchy) return new T[0];
        return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t is not null; t = t.parentTransform)
        {
            T found = includeInactive || t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default;
            if (found != null) return found;
        }
        return default;
    }

    // Called when the object has just become active in hierarchy: its components and those of its
    // active children get Awake (once) and OnEnable.
    internal static void Wake(GameObject go)
    {
        foreach (Component c in go.components.ToArray())
        {
            if (c != null && go.activeInHierarchy) c.Activate();
        }
        foreach (Transform child in go.transform.children.ToArray())
        {
            if (child != null && child.gameObject.active && go.activeInHierarchy) Wake(child.gameObject);
        }
    }

    internal override void DestroyObject()
    {
        List<GameObject> tree = GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
        foreach (MonoBehaviour b in tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
        {
            // Only OnDestroy is sent here, whereas Unity first calls OnDisable on each enabled
            // script of an active object it destroys and then OnDestroy.
            if (b.awoken && b != null) b.Send("OnDestroy");
        }
        foreach (GameObject go in tree)
        {
            go.components.ForEach(c => c.destroyed = true);
            go.destroyed = true;
        }
        Live.RemoveAll(g => g.destroyed);
        transform.parentTransform?.children.Remove(transform);
        transform.parentTransform = null;
    }

    // Copies the hierarchy: first the objects and blank components, then the fields, so that
    // references anywhere in it can be pointed at the copies.
    internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var pairs = new List<(Component from, Component to)>();
        GameObject root = CloneShell(source, map, pairs);
        pairs.ForEach(p => Serialization.CopyFields(p.from, p.to, map));
        return root;
    }

    private static GameObject CloneShell(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
        {
            layer = source.layer, tag = source.tag, active = source.active,
        };
        map[source] = copy;
        foreach (Component c in source.components)
        {
            Component to = c is Transform ? copy.transform : (Component)Activator.CreateInstance(c.GetType(), true);
            if (!(c is Transform))
            {
                to.owner = copy;
                copy.components.Add(to);
            }
            map[c] = to;
            pairs.Add((c, to));
        }
        foreach (Transform child in source.transform.children)
        {
            Transform childCopy = CloneShell(child.gameObject, map, pairs).transform;
            childCopy.parentTransform = copy.transform;
            copy.transform.children.Add(childCopy);
        }
        return copy;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject owner;

    public GameObject gameObject => owner;
    public Transform transform => owner.transform;
    public override string name { get => owner.name; set => owner.name = value; }

    internal virtual Type Requires => null;

    public T GetComponent<T>() => owner.GetComponent<T>();
    public Component GetComponent(Type type) => owner.GetComponent(type);
    public T[] GetComponents<T>() => owner.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);

    internal virtual void Activate()
    {
    }

    internal override void DestroyObject()
    {
        // A Transform is removed like any other component in this stub, unlike Unity, which
        // refuses to destroy a Transform and logs an error; no OnDisable comes before OnDestroy
        // here either.
        if (this is MonoBehaviour b && b.awoken) b.Send("OnDestroy");
        owner.components.Remove(this);
        destroyed = true;
    }
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            bool was = isEnabled;
            isEnabled = value;
            // Only switching on sends a message in this stub: setting enabled to false calls
            // nothing, whereas Unity calls OnDisable when an enabled script of an active object is
            // switched off.
            if (value && !was && this is MonoBehaviour b && b.awoken && gameObject.activeInHierarchy) b.Send("OnEnable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    [NonSerialized] internal bool awoken;
    [NonSerialized] internal bool started;

    internal override void Activate()
    {
        if (!awoken)
        {
            awoken = true;
            Send("Awake");
        }
        if (enabled && this != null && gameObject.activeInHierarchy) Send("OnEnable");
    }

    // Calls the method of that name (any access level, also on base classes). An exception is
    // logged and kept in EngineLoop.Exceptions, as Unity logs it and goes on.
    internal void Send(string message, object argument = null)
    {
        int arity = argument == null ? 0 : 1;
        if (!messages.TryGetValue((GetType(), message), out MethodInfo method))
        {
            for (Type t = GetType(); t != null && method == null; t = t.BaseType)
            {
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == arity);
            }
            messages[(GetType(), message)] = method;
        }
        try
        {
            method?.Invoke(this, arity == 0 ? null : new[] { argument });
        }
        catch (TargetInvocationException e)
        {
            EngineLoop.Report(e.InnerException, this, message);
        }
    }
}
