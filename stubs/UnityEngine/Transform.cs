// Stand-in for the Unity engine: Transform (hierarchy, local and world placement) and
// RectTransform (its layout values kept as plain values).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    [System.NonSerialized] internal Transform parentTransform;
    [System.NonSerialized] internal readonly List<Transform> children = new();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public Transform root => parentTransform is null ? this : parentTransform.root;
    public int childCount => children.Count;
    /// <summary>
    /// Scales are multiplied axis by axis and rotation is left out, unlike Unity, which derives
    /// lossyScale from the world matrix. For example, a child turned 90 degrees about z under a
    /// parent scaled (2, 1, 1) gets (2, 1, 1) here, where Unity gives about (1, 2, 1).
    /// </summary>
    public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    // A direct child by name, or a path of names separated by '/'.
    public Transform Find(string path)
    {
        Transform current = this;
        foreach (string part in path.Split('/'))
        {
            current = current?.children.FirstOrDefault(c => c.name == part);
        }
        return current;
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 inParent = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
        return Divide(Quaternion.Inverse(localRotation) * (inParent - localPosition), localScale);
    }


    public void SetParent(Transform newParent) => SetParent(newParent, true);

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        for (Transform t = newParent; t is not null; t = t.parentTransform)
        {
            if (t != this) continue;
            Debug.LogError("Cannot parent " + name + " under itself or its own child.");
            return;
        }
        bool was = gameObject.activeInHierarchy;
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            localScale = newParent is null ? worldScale : Divide(worldScale, newParent.lossyScale);
        }
        if (!was && gameObject.activeInHierarchy) GameObject.Wake(gameObject);
    }

    internal override void DestroyObject() => Debug.LogError("Destroying the transform component is not allowed.");

    private static Vector3 Divide(Vector3 a, Vector3 b)
        => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
}

public sealed class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    /// <summary>
    /// This is kept as a plain value, so setting it leaves localPosition unchanged, unlike Unity,
    /// where changing anchoredPosition moves the transform within its parent.
    /// </summary>
    public Vector2 anchoredPosition { get; set; }

    // Puts a RectTransform in place of a plain Transform, keeping placement, parent and children.
    internal static void Ensure(GameObject go)
    {
        Transform old = go.transform;
        if (old is RectTransform) return;
        var rect = new RectTransform
        {
            owner = go, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale,
            parentTransform = old.parentTransform,
        };
        List<Transform> siblings = old.parentTransform?.children;
        if (siblings != null) siblings[siblings.IndexOf(old)] = rect;
        rect.children.AddRange(old.children);
        rect.children.ForEach(c => c.parentTransform = rect);
        go.components[0] = rect;
        old.destroyed = true;
    }
}
