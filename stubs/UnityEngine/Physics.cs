// Stand-in for the Unity engine: the colliders, and trigger boxes sending OnTriggerEnter.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    internal virtual Bounds LocalBounds => default;

    internal Vector3 WorldCenter => transform.TransformPoint(LocalBounds.center);
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds LocalBounds => new Bounds(center, size);
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;

    internal override Bounds LocalBounds => new Bounds(center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
}

public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }

    internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
}

// Each frame: an enabled trigger BoxCollider on an active object gets OnTriggerEnter once for each
// enabled collider of another hierarchy whose centre has come inside its box.
internal static class Triggers
{
    private static HashSet<(Collider trigger, Collider other)> inside = new();

    internal static void Reset() => inside.Clear();

    internal static void Step()
    {
        List<Collider> colliders = GameObject.Live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled).ToList();
        var now = new HashSet<(Collider, Collider)>();
        var entered = new List<(Collider trigger, Collider other)>();
        foreach (BoxCollider trigger in colliders.OfType<BoxCollider>().Where(c => c.isTrigger))
        {
            Transform root = trigger.transform.root;
            foreach (Collider other in colliders)
            {
                // Only the centre of the other collider is tested here, and no Rigidbody is
                // needed; Unity tests the overlap of the whole shapes and sends trigger messages
                // only when one of the two has a Rigidbody.
                if (other.transform.root == root || !Contains(trigger, other.WorldCenter)) continue;
                now.Add((trigger, other));
                if (!inside.Contains((trigger, other))) entered.Add((trigger, other));
            }
        }
        inside = now;
        foreach ((Collider trigger, Collider other) in entered)
        {
            foreach (MonoBehaviour b in trigger.gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                if (b.awoken && b != null && trigger != null && other != null) b.Send("OnTriggerEnter", other);
            }
        }
    }

    private static bool Contains(BoxCollider box, Vector3 point)
    {
        Vector3 local = box.transform.InverseTransformPoint(point) - box.center;
        Vector3 half = box.size * 0.5f;
        return Mathf.Abs(local.x) <= Mathf.Abs(half.x) && Mathf.Abs(local.y) <= Mathf.Abs(half.y) && Mathf.Abs(local.z) <= Mathf.Abs(half.z);
    }
}
