// Stand-in for the Unity engine: UnityEngine.Object (null semantics, Destroy, Instantiate), the
// field copying Instantiate does, SerializeField, UnityException and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine;

public class Object
{
    private static int nextId;
    private static readonly List<(Object target, float due)> pending = new();

    [NonSerialized] private string objectName = "";
    [NonSerialized] internal bool destroyed;
    [NonSerialized] private readonly int id = ++nextId;

    public virtual string name { get => objectName; set => objectName = value; }

    public override bool Equals(object other) => other is null ? destroyed : other is Object o && this == o;
    public override int GetHashCode() => id;
    public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;

    // Queued: carried out at the end of the frame (the first frame end after the delay).
    public static void Destroy(Object obj, float t = 0f)
    {
        if (obj != null) pending.Add((obj, Time.time + t));
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj != null) obj.DestroyObject();
    }

    internal virtual void DestroyObject() => destroyed = true;

    internal static void FlushDestroys(bool all = false)
    {
        // OnDestroy may queue more destroys, which are carried out in the same flush.
        List<Object> due;
        while ((due = pending.Where(p => all || p.due <= Time.time).Select(p => p.target).ToList()).Count > 0)
        {
            pending.RemoveAll(p => all || p.due <= Time.time);
            due.ForEach(DestroyImmediate);
        }
    }

    /// <summary>
    /// Here any Object type that does not override CloneAsset throws when instantiated, while Unity
    /// can instantiate any Object, such as a ScriptableObject or a Texture.
    /// </summary>
    internal virtual Object CloneAsset() => throw new ArgumentException("Cannot instantiate a " + GetType().Name);

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => (T)Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        => (T)Clone(original, parent, true, position, rotation);

    private static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source is null)
        {
            Object asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            return asset;
        }
        var map = new Dictionary<Object, Object>();
        GameObject root = GameObject.CloneTree(source, map);
        root.name = source.name + "(Clone)";
        Transform t = root.transform;
        if (!position.HasValue && worldPositionStays)
        {
            t.localPosition = source.transform.position;
            t.localRotation = source.transform.rotation;
            t.localScale = source.transform.lossyScale;
        }
        t.SetParent(parent, worldPositionStays && !position.HasValue);
        if (position.HasValue)
        {
            t.position = position.Value;
            t.rotation = rotation.Value;
        }
        if (root.activeInHierarchy) GameObject.Wake(root);
        return original is Component ? map[original] : root;
    }
}

// Copies what Unity serializes: for engine types every field not marked [NonSerialized], for
// scripts the public and [SerializeField] ones. References into the copied hierarchy are
// pointed at the copies; arrays, lists, structs and [Serializable] classes are copied by value.
internal static class Serialization
{
    private static readonly Dictionary<Type, FieldInfo[]> fields = new();
    private static readonly Dictionary<Type, bool> plain = new();
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
    {
        for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
        {
            if (!fields.TryGetValue(type, out FieldInfo[] found))
            {
                bool engine = type.Assembly == typeof(Object).Assembly;
                fields[type] = found = type.GetFields(Instance | BindingFlags.DeclaredOnly).Where(f => !f.IsNotSerialized
                    && (engine || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))))).ToArray();
            }
            foreach (FieldInfo field in found)
            {
                field.SetValue(target, CopyValue(field.GetValue(source), map, depth + 1));
            }
        }
    }

    // Whether values of the type hold nothing that needs copying or remapping.
    private static bool Plain(Type type)
    {
        if (!plain.TryGetValue(type, out bool result))
        {
            plain[type] = result = type.IsPrimitive || type.IsEnum || type == typeof(string)
                || (type.IsValueType && type.GetFields(Instance).All(f => Plain(f.FieldType)));
        }
        return result;
    }

    private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
    {
        // Delegates are returned as the same instance, so the clone shares them with the original;
        // Unity does not serialize plain delegate fields, so its clone keeps what its own field
        // initializer sets.
        if (value == null || value is Delegate || depth > 10 || Plain(value.GetType())) return value;
        if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
        Type type = value.GetType();
        if (value is Array array && array.Rank == 1)
        {
            var result = (Array)array.Clone();
            for (int i = 0; i < result.Length; i++)
            {
                result.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
            }
            return result;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type);
            foreach (object item in (IList)value)
            {
                list.Add(CopyValue(item, map, depth + 1));
            }
            return list;
        }
        // A boxed struct is already a copy, so its fields are rewritten in place.
        object target = type.IsValueType ? value
            : !type.IsSerializable ? null
            : type.GetConstructor(Instance, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(type, true)
            : FormatterServices.GetUninitializedObject(type);
        // An object of a class without [Serializable] also goes to the clone as the same
        // reference; Unity does not serialize such a field, so its clone keeps the value from its
        // own field initializer.
        if (target == null) return value;
        CopyFields(value, target, map, depth);
        return target;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public class UnityException : Exception
{
    public UnityException(string message) : base(message)
    {
    }
}

public static class Debug
{
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
}
