/*
 * Builds the Advanced Portal piece once per scene from a copy of the stone wall prefab, gives it
 * its own mesh, hole collider, hidden swirl membrane, light and entry trigger, and adds it to the
 * hammer's build table. Destinations are held by the server: routed RPC handlers answer portal
 * list requests, and they write the target id, the cached position, yaw and exit distance, and the
 * target name into the portal's ZDO. Vanilla destinations are also linked back through the
 * engine's portal connection. Tick must be called repeatedly, because it registers the handlers
 * whenever a new ZRoutedRpc instance appears and runs the throttled server check that shuts
 * portals whose destination is gone. Harmony patches unlock the piece through trophy knowledge and
 * keep input, cursor and Escape with the portal window while it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AdvancedPortal;

/// The Advanced Portal piece: its prefab, the server's portal list and destination handling,
/// and the patches that keep the game's input off while the portal window is open.
internal static class AdvancedPortals
{
    /// <summary>
    /// Register matches stale hammer entries by this name and UnlockPatch matches the placed
    /// piece's game object name against it, so both depend on this exact string.
    /// </summary>
    internal const string PrefabName = "AdvancedPortal";
    /// <summary>
    /// Sink lowers every child of the prefab by 0.28 units, and Scale multiplies the meshes and the
    /// opening coordinates by 2.6, so the opening middle's y of 0.69 ends up at 0.69 * 2.6 - 0.28 =
    /// 1.514.
    /// </summary>
    internal const float Sink = 0.28f;
    internal const float Scale = 2.6f;

    /// <summary>
    /// ZDO keys written by OnSet: the player-given name, the destination id, the destination's
    /// cached position and yaw, the exit distance, and the destination's display name. Clear resets
    /// only the target and the target name.
    /// </summary>
    internal const string NameKey = "ap_name";
    internal const string TargetKey = "ap_target";
    internal const string PosKey = "ap_pos";
    internal const string YawKey = "ap_yaw";
    internal const string ExitKey = "ap_exit";
    internal const string TargetNameKey = "ap_tname";

    /// <summary>
    /// Exit distance stored when the destination is itself an Advanced Portal; vanilla destinations
    /// use their own TeleportWorld value instead.
    /// </summary>
    internal const float OwnExit = 2.2f;

    /// <summary>
    /// The same three trophies make up part of the build cost and are the unlock condition checked
    /// in UnlockPatch.
    /// </summary>
    internal const string TrophyEikthyr = "TrophyEikthyr";
    internal const string TrophyElder = "TrophyTheElder";
    internal const string TrophyBonemass = "TrophyBonemass";
    /// <summary>
    /// Given in unscaled mesh units; every use multiplies it by Scale and adds the sink offset.
    /// </summary>
    internal static readonly Vector3 OpeningMiddle = new(-0.036f, 0.69f, -0.23f);

    /// <summary>
    /// ZDOs are recognised as Advanced Portals by comparing GetPrefab() against this hash, so the
    /// literal must stay equal to PrefabName.
    /// </summary>
    internal static readonly int Hash = "AdvancedPortal".GetStableHashCode();

    /// <summary>
    /// Item prefab names with amounts; BuildCost turns them into requirements and drops any item
    /// the scene lacks.
    /// </summary>
    private static readonly Tuple<string, int>[] Cost =
    {
        Tuple.Create(TrophyEikthyr, 1), Tuple.Create(TrophyElder, 1), Tuple.Create(TrophyBonemass, 1),
        Tuple.Create("FineWood", 40),   Tuple.Create("Stone", 30),    Tuple.Create("SurtlingCore", 3),
    };

    /// x,y of the opening's outline, one point after another.
    private static readonly float[] HoleXY =
    {
        0.3897f, 0f, 0.3854f, 0.038f, 0.381f, 0.0758f, 0.3789f, 0.115f, 0.3774f, 0.1563f, 0.3955f, 0.2114f,
        0.3979f, 0.2658f, 0.3776f, 0.3099f, 0.3454f, 0.3454f, 0.3099f, 0.3776f, 0.2658f, 0.3979f, 0.2097f, 0.3922f,
        0.1654f, 0.3993f, 0.1262f, 0.416f, 0.0846f, 0.4252f, 0.0426f, 0.4327f, 0f, 0.441f, -0.0442f, 0.4488f,
        -0.0912f, 0.4583f, -0.1429f, 0.4711f, -0.2089f, 0.5044f, -0.2509f, 0.4694f, -0.2888f, 0.4322f, -0.3416f, 0.4163f,
        -0.3737f, 0.3737f, -0.3805f, 0.3123f, -0.3573f, 0.2388f, -0.3746f, 0.2002f, -0.3982f, 0.1649f, -0.4089f, 0.124f,
        -0.4129f, 0.0821f, -0.404f, 0.0398f, -0.391f, 0f, -0.3904f, -0.0384f, -0.3908f, -0.0777f, -0.3909f, -0.1186f,
        -0.3901f, -0.1616f, -0.3735f, -0.1996f, -0.3365f, -0.2249f, -0.3245f, -0.2663f, -0.3083f, -0.3083f, -0.2853f, -0.3477f,
        -0.254f, -0.3802f, -0.232f, -0.4341f, -0.2008f, -0.4848f, -0.1512f, -0.4986f, -0.0992f, -0.4987f, -0.0491f, -0.4986f,
        -0f, -0.501f, 0.0495f, -0.5023f, 0.1004f, -0.5049f, 0.1545f, -0.5093f, 0.2094f, -0.5056f, 0.2544f, -0.476f,
        0.2707f, -0.4051f, 0.3075f, -0.3747f, 0.3419f, -0.3419f, 0.368f, -0.302f, 0.3875f, -0.2589f, 0.4132f, -0.2208f,
        0.4109f, -0.1702f, 0.4053f, -0.1229f, 0.3994f, -0.0795f, 0.3953f, -0.0389f,
    };

    /// <summary>
    /// Runs against a ZNetScene and throws when Assets.Storage is missing. Calling it again is
    /// handled by first removing any earlier entry with the same name from the hammer table.
    /// </summary>
    internal static void Register(ZNetScene scene)
    {
        var storage = Assets.Storage ?? throw new InvalidOperationException("Advanced Portal storage missing.");
        var body = Assets.Need(scene, "stone_wall_1x1");
        var hammer = scene.GetPrefab("Hammer");
        // Stays null when there is no hammer, and the piece is then registered but cannot be
        // built.
        var table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;

        if (table != null)
        {
            // Removing earlier copies and null entries keeps a repeated registration from listing
            // the portal twice.
            table.m_pieces.RemoveAll(p => p == null || p.name == PrefabName);
        }

        // Both meshes come from one file: one is rendered, and the one named hole becomes the
        // collider.
        Assets.ReadMeshes("portal.bin", out var visual, out var hole);
        var membrane = Assets.Surface("portal.jpg", "portal_n.jpg", "portal_e.jpg", 0f);
        membrane.name = "Advanced Portal";
        // Each shader only gets the gloss properties it actually exposes, so any of these
        // properties may be missing.
        foreach (var property in new[] { "_Glossiness", "_MetalGloss" })
        {
            if (membrane.HasProperty(property)) { membrane.SetFloat(property, 0.25f); }
        }

        if (membrane.HasProperty("_Metallic")) { membrane.SetFloat("_Metallic", 0f); }

        // The copy keeps every component of the wall that is not destroyed below, and the Piece
        // read further down is one of them.
        var prefab = UnityEngine.Object.Instantiate(body, storage.transform, false);
        prefab.name = PrefabName;
        // Iterating backwards keeps the indices valid while children are destroyed.
        for (var i = prefab.transform.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
        }

        // DestroyImmediate takes the wall's wear, collision and rendering components away at once,
        // so the components added later are the only ones that GetComponent calls and the game
        // find.
        foreach (var oldWear in prefab.GetComponents<WearNTear>())
        {
            UnityEngine.Object.DestroyImmediate(oldWear);
        }

        foreach (var collider in prefab.GetComponents<Collider>())
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }

        foreach (var renderer in prefab.GetComponents<Renderer>())
        {
            UnityEngine.Object.DestroyImmediate(renderer);
        }

        foreach (var filter in prefab.GetComponents<MeshFilter>())
        {
            UnityEngine.Object.DestroyImmediate(filter);
        }

        foreach (var group in prefab.GetComponents<LODGroup>())
        {
            UnityEngine.Object.DestroyImmediate(group);
        }

        // Every new child is put on the piece layer so it is treated like other building parts.
        var pieceLayer = LayerMask.NameToLayer("piece");
        var sink = Vector3.down * Sink;

        var visualObject = new GameObject("visual");
        visualObject.transform.SetParent(prefab.transform, false);
        visualObject.layer = pieceLayer;
        // The visual and collider children share the same scale and sink, so the collision shape
        // lines up with the rendered mesh.
        visualObject.transform.localScale = Vector3.one * Scale;
        visualObject.transform.localPosition = sink;
        visualObject.AddComponent<MeshFilter>().sharedMesh = visual;
        var renderer2 = visualObject.AddComponent<MeshRenderer>();
        renderer2.sharedMaterial = membrane;

        var colliderObject = new GameObject("collider");
        colliderObject.transform.SetParent(prefab.transform, false);
        colliderObject.layer = pieceLayer;
        colliderObject.transform.localScale = Vector3.one * Scale;
        colliderObject.transform.localPosition = sink;
        colliderObject.AddComponent<MeshCollider>().sharedMesh = hole;

        /// the membrane in the opening: two swirl layers and a light, hidden until the portal is open
        var membraneGroup = new GameObject("membrane");
        membraneGroup.transform.SetParent(prefab.transform, false);
        // Centres the membrane in the opening: OpeningMiddle scaled by 2.6 and then lowered by the
        // sink.
        membraneGroup.transform.localPosition = OpeningMiddle * Scale + sink;

        // Falls back to Standard when the sprite shader cannot be found.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
        // The front layer covers the whole outline at full opacity with its texture spread over
        // 1.25, so it looks slightly enlarged. The second layer is shrunk to 93 %, set 0.104 units
        // deeper and drawn at 0.8 alpha.
        var layerA = HoleLayer(membraneGroup.transform, "vortex a", Assets.LoadTexture("vortex_a.png"), shader,
            1f, 0f, 1f, 1.25f);
        var layerB = HoleLayer(membraneGroup.transform, "vortex b", Assets.LoadTexture("vortex_b.png"), shader,
            0.93f, 0.104f, 0.8f);

        var lamp = new GameObject("light");
        lamp.transform.SetParent(membraneGroup.transform, false);
        lamp.transform.localPosition = new Vector3(0f, 0f, 0.9f);
        var light = lamp.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.3f, 0.65f, 1f);
        light.range = 9f;
        // Starts dark; the light is handed to the piece component as Lamp together with the
        // membrane.
        light.intensity = 0f;
        light.shadows = LightShadows.None;

        // The whole group, layers and light, starts inactive.
        membraneGroup.SetActive(false);

        var doorway = new GameObject("door");
        doorway.transform.SetParent(prefab.transform, false);
        // Uses the opening's scaled x and y but a fixed, unscaled depth of -0.31 in front of the
        // portal, plus the sink.
        doorway.transform.localPosition = new Vector3(OpeningMiddle.x * Scale, OpeningMiddle.y * Scale, -0.31f) + sink;
        var trigger = doorway.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // The trigger is a box covering the opening; entering it calls
        // AdvancedPortalDoor.OnTriggerEnter.
        trigger.size = new Vector3(1.872f, 2.34f, 0.98f);
        doorway.AddComponent<AdvancedPortalDoor>();

        // Taken from the stone wall copy; the settings below override whatever the wall had.
        var piece = prefab.GetComponent<Piece>();
        piece.m_name = "Advanced Portal";
        piece.m_description = "A portal that opens wherever its keeper chooses. Press E to choose the destination, Shift+E to name it.";
        piece.m_icon = Assets.LoadIcon("portal_icon.png");
        piece.m_category = Piece.PieceCategory.Misc;
        // No crafting station is needed, so the piece can be built anywhere.
        piece.m_craftingStation = null;
        piece.m_allowedInDungeons = false;
        piece.m_groundOnly = false;
        piece.m_groundPiece = false;
        piece.m_cultivatedGroundOnly = false;
        piece.m_waterPiece = false;
        piece.m_notOnWood = false;
        piece.m_notOnTiltingSurface = false;
        piece.m_inCeilingOnly = false;
        piece.m_notOnFloor = false;
        piece.m_onlyInTeleportArea = false;
        piece.m_onlyInBiome = Heightmap.Biome.None;
        piece.m_clipGround = true;
        piece.m_clipEverything = true;
        piece.m_noClipping = false;
        piece.m_comfort = 0;
        piece.m_enabled = true;
        piece.m_canBeRemoved = true;

        piece.m_resources = BuildCost(scene);

        // The vanilla wooden portal's WearNTear serves as a template when it exists.
        var landscape = scene.GetPrefab("portal_wood");
        var woodWear = landscape != null ? landscape.GetComponent<WearNTear>() : null;
        var wear = prefab.AddComponent<WearNTear>();
        if (woodWear != null)
        {
            // Copies every public instance field by reflection, including references into the
            // vanilla portal's own object.
            foreach (var field in typeof(WearNTear).GetFields(System.Reflection.BindingFlags.Public |
                                                              System.Reflection.BindingFlags.Instance))
            {
                field.SetValue(wear, field.GetValue(woodWear));
            }
        }

        // Those copied object references would point at the vanilla prefab's models and fragments,
        // so they are cleared and fragment creation is turned off.
        wear.m_new = null;
        wear.m_worn = null;
        wear.m_broken = null;
        wear.m_snow = null;
        wear.m_snowWorn = null;
        wear.m_snowBroken = null;
        wear.m_fragmentRoots = new GameObject[0];
        wear.m_autoCreateFragments = false;
        // Doubles the template's health, or uses 400 when no template exists, giving for example
        // 800.
        wear.m_health = (woodWear != null ? woodWear.m_health : 400f) * 2f;
        AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: health {wear.m_health}" +
                                         (woodWear == null
                                              ? " (the game's portal was not found, 400 assumed)."
                                              : " (twice the game's portal)."));

        // The piece component gets the rendered mesh, the membrane group, both swirl layers and
        // the light.
        var component = prefab.AddComponent<AdvancedPortalPiece>();
        component.Runes = renderer2;
        component.Membrane = membraneGroup;
        component.LayerA = layerA;
        component.LayerB = layerB;
        component.Lamp = light;

        // Registration happens before the hammer entry is added, so the table never lists a prefab
        // the scene does not know.
        Assets.RegisterScene(scene, prefab);

        if (table != null)
        {
            table.m_pieces.Add(prefab);
        }

        AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal registered{(table != null ? " (hammer, Misc tab)." : " (no hammer table found).")}");
    }

    /// <summary>
    /// One swirl layer: a fan mesh over the opening's outline, shrunk by the given factor,
    /// at depth z, with the texture spread over uvSpan.
    /// </summary>
    private static Transform HoleLayer(Transform parent, string name, Texture texture, Shader shader, float shrink,
        float z, float alpha, float uvSpan = 1f)
    {
        var host = new GameObject(name);
        host.transform.SetParent(parent, false);
        host.transform.localPosition = new Vector3(0f, 0f, z);

        // Each outline point takes two floats, so count is half the array length. Vertex 0 is the
        // centre, and each point becomes vertex i + 1.
        var count = HoleXY.Length / 2;
        var vertices = new Vector3[count + 1];
        var uvs = new Vector2[count + 1];
        var triangles = new int[count * 3];
        uvs[0] = new Vector2(0.5f, 0.5f);
        // Triangle i joins the centre to point i and the next point. The modulo wraps the last
        // one: with count = n and i = n - 1, (n) % n + 1 = 1 closes the fan at the first point.
        for (var i = 0; i < count; i++)
        {
            var x = HoleXY[i * 2] * shrink;
            var y = HoleXY[i * 2 + 1] * shrink;
            vertices[i + 1] = new Vector3(x * Scale, y * Scale, 0f);
            // The UV is centred at 0.5 and divided by uvSpan; with uvSpan 1.25 an x of 0.3897 maps
            // to 0.5 + 0.3118 = 0.8118, so a larger span shows less of the texture.
            uvs[i + 1] = new Vector2(0.5f + x / uvSpan, 0.5f + y / uvSpan);
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = i + 1;
            triangles[i * 3 + 2] = (i + 1) % count + 1;
        }

        var mesh = new Mesh { name = "AP membrane " + name, vertices = vertices, uv = uvs, triangles = triangles };
        mesh.RecalculateBounds();
        // The mesh is added to Assets.Owned along with the other created assets.
        Assets.Owned.Add(mesh);
        host.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = host.AddComponent<MeshRenderer>();
        // Each layer gets its own material, and its transparency comes from the colour's alpha.
        renderer.sharedMaterial = new Material(shader)
        {
            mainTexture = texture,
            color = new Color(1f, 1f, 1f, alpha),
        };
        return host.transform;
    }

    /// <summary>
    /// Returns only the requirements whose item prefab has an ItemDrop; a missing item is logged
    /// and skipped, so the cost can have fewer than six entries.
    /// </summary>
    private static Piece.Requirement[] BuildCost(ZNetScene scene)
    {
        var list = new List<Piece.Requirement>();
        foreach (var item in Cost)
        {
            var itemPrefab = scene.GetPrefab(item.Item1);
            var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                AdvancedPortalPlugin.Log.LogWarning($"Advanced Portal: requirement {item.Item1} not found, left out.");
                continue;
            }

            // m_recover marks each material to be given back when the piece is removed.
            list.Add(new Piece.Requirement { m_resItem = drop, m_amount = item.Item2, m_recover = true });
        }

        return list.ToArray();
    }

    /// <summary>
    /// Advanced portals read their own name key and vanilla portals read "tag". An empty value
    /// falls back to "Advanced Portal" or "(unnamed)".
    /// </summary>
    private static string NameOf(ZDO zdo, bool advanced)
    {
        var tag = zdo.GetString(advanced ? NameKey : "tag", "");
        return tag.Length > 0 ? tag : (advanced ? "Advanced Portal" : "(unnamed)");
    }

    /// <summary>
    /// An Advanced Portal is busy when its TargetKey points elsewhere, and a vanilla one when its
    /// engine portal connection does. A link to a ZDO that no longer exists, or to self, does not
    /// count as busy.
    /// </summary>
    internal static bool BusyFor(ZDO other, ZDOID self)
    {
        var pair = other.GetPrefab() == Hash ? other.GetZDOID(TargetKey) : other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return !pair.IsNone() && pair != self && ZDOMan.instance.GetZDO(pair) != null;
    }

    /// <summary>
    /// One row of the portal list, and also the field order of the list reply package.
    /// </summary>
    internal sealed class Entry
    {
        public ZDOID Id;
        public string Name;
        public Vector3 Pos;
        public float Yaw;
        public bool Advanced;
        public bool Busy;
    }

    /// <summary>
    /// The vanilla portals and the Advanced Portals the server knows, without the asking one.
    /// </summary>
    internal static List<Entry> KnownPortals(ZDOID self)
    {
        // With no ZDOMan the list is empty; if an exception occurs, the rows gathered so far are
        // still returned.
        var list = new List<Entry>();
        if (ZDOMan.instance == null)
        {
            return list;
        }

        try
        {
            // Vanilla portals come from the engine's portal list and Advanced Portals from a scan
            // of all ZDOs by prefab hash; the asking portal is skipped in both.
            foreach (var zdo in ZDOMan.instance.GetPortalList())
            {
                if (zdo == null || zdo.m_uid == self)
                {
                    continue;
                }

                list.Add(new Entry
                {
                    Id = zdo.m_uid, Name = NameOf(zdo, false), Pos = zdo.GetPosition(),
                    Yaw = zdo.GetRotation().eulerAngles.y, Advanced = false, Busy = BusyFor(zdo, self),
                });
            }

            foreach (var zdo in Assets.AllZdos())
            {
                if (zdo.GetPrefab() != Hash || zdo.m_uid == self)
                {
                    continue;
                }

                list.Add(new Entry
                {
                    Id = zdo.m_uid, Name = NameOf(zdo, true), Pos = zdo.GetPosition(),
                    Yaw = zdo.GetRotation().eulerAngles.y, Advanced = true, Busy = BusyFor(zdo, self),
                });
            }
        }
        catch (Exception e)
        {
            AdvancedPortalPlugin.Log.LogError($"Advanced Portal: the list failed: {e}");
        }

        return list;
    }

    /// <summary>
    /// Only the server answers; any other peer ignores the request.
    /// </summary>
    internal static void OnList(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
        {
            return;
        }

        // The request carries only the asking portal's id, which is left out of the list and used
        // in the busy test.
        var self = pkg.ReadZDOID();
        var list = KnownPortals(self);
        AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: {list.Count} portals sent to the player who asked.");
        var back = new ZPackage();
        // The count comes first, then six fields per entry, and OnListReply must read them in
        // exactly this order and with these types.
        back.Write(list.Count);
        foreach (var entry in list)
        {
            back.Write(entry.Id);
            back.Write(entry.Name);
            back.Write(entry.Pos);
            back.Write(entry.Yaw);
            back.Write(entry.Advanced);
            back.Write(entry.Busy);
        }

        // The reply goes only to the peer that asked.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "AP_PortalListReply", back);
    }

    internal static void OnListReply(long sender, ZPackage pkg)
    {
        // Reads each entry's fields in the order OnList wrote them; any mismatch would misread the
        // rest of the package.
        var count = pkg.ReadInt();
        var list = new List<Entry>();
        for (var i = 0; i < count; i++)
        {
            list.Add(new Entry
            {
                Id = pkg.ReadZDOID(), Name = pkg.ReadString(), Pos = pkg.ReadVector3(), Yaw = pkg.ReadSingle(),
                Advanced = pkg.ReadBool(), Busy = pkg.ReadBool(),
            });
        }

        AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: the server's list has {list.Count} portals.");
        // The received list is handed to PortalWindow.Fill with first set to true.
        PortalWindow.Fill(list, first: true);
    }

    /// <summary>
    /// The package holds the portal's id and then the target id; ZDOID.None as the target means
    /// disconnect.
    /// </summary>
    internal static void OnSet(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        var id = pkg.ReadZDOID();
        var target = pkg.ReadZDOID();
        var zdo = ZDOMan.instance.GetZDO(id);
        // Requests for ids that are missing or not Advanced Portals are ignored.
        if (zdo == null || zdo.GetPrefab() != Hash)
        {
            return;
        }

        // The server takes ownership before writing, and does the same for every other ZDO it
        // changes below.
        zdo.SetOwner(ZDOMan.GetSessionID());

        if (target.IsNone())
        {
            // When disconnecting, a former Advanced target that still points back here is cleared
            // too, so no one-sided link remains.
            var old = ZDOMan.instance.GetZDO(zdo.GetZDOID(TargetKey));
            if (old != null && old.GetPrefab() == Hash && old.GetZDOID(TargetKey) == id)
            {
                old.SetOwner(ZDOMan.GetSessionID());
                Clear(old);
            }

            Clear(zdo);
            return;
        }

        var dest = ZDOMan.instance.GetZDO(target);
        // A missing destination or the portal itself as its own target is silently ignored.
        if (dest == null || dest.m_uid == id)
        {
            return;
        }

        // A destination that is already linked to some other existing portal is refused, and the
        // sender gets a centred message.
        if (BusyFor(dest, id))
        {
            AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: {NameOf(dest, dest.GetPrefab() == Hash)} is connected to another portal already; refused.");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ShowMessage", (int)MessageHud.MessageType.Center, "That portal is already connected to another portal.");
            return;
        }

        var destAdvanced = dest.GetPrefab() == Hash;
        // For example, a vanilla destination whose prefab has no TeleportWorld gets an exit
        // distance of 1.
        var exit = OwnExit;
        if (!destAdvanced)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(dest.GetPrefab()) : null;
            var target0 = prefab != null ? prefab.GetComponentInChildren<TeleportWorld>(true) : null;
            exit = target0 != null ? target0.m_exitDistance : 1f;
        }

        // An earlier Advanced target that pointed back here is cleared before the new target is
        // written.
        var previous = ZDOMan.instance.GetZDO(zdo.GetZDOID(TargetKey));
        if (previous != null && previous.GetPrefab() == Hash && previous.GetZDOID(TargetKey) == id)
        {
            previous.SetOwner(ZDOMan.GetSessionID());
            Clear(previous);
        }

        // Unpair drops any engine link to an earlier vanilla destination before the new one is
        // linked.
        Unpair(zdo);
        zdo.Set(TargetKey, target);
        // Position and yaw are copies taken at this moment from the destination ZDO.
        zdo.Set(PosKey, dest.GetPosition());
        zdo.Set(YawKey, dest.GetRotation().eulerAngles.y);
        zdo.Set(ExitKey, exit);
        zdo.Set(TargetNameKey, NameOf(dest, destAdvanced));

        // Only vanilla destinations get the engine connection; Advanced ones are linked through
        // TargetKey alone.
        if (!destAdvanced)
        {
            Pair(zdo, dest);
        }

        /// an Advanced Portal without a destination of its own is pointed back here
        if (destAdvanced && dest.GetZDOID(TargetKey).IsNone())
        {
            // The link back uses OwnExit and this portal's current position, yaw and name.
            dest.SetOwner(ZDOMan.GetSessionID());
            dest.Set(TargetKey, id);
            dest.Set(PosKey, zdo.GetPosition());
            dest.Set(YawKey, zdo.GetRotation().eulerAngles.y);
            dest.Set(ExitKey, OwnExit);
            dest.Set(TargetNameKey, NameOf(zdo, true));
            AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: {NameOf(dest, true)} leads back here (paired).");
        }
        else if (destAdvanced)
        {
            // A destination that already has its own target keeps it, so the link stays one-way.
            AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: {NameOf(dest, true)} already leads somewhere ({dest.GetString(TargetNameKey, "?")}), it stays as it is.");
        }

        AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal at {zdo.GetPosition():F0} now leads to {NameOf(dest, destAdvanced)} at {dest.GetPosition():F0}.");
    }

    /// Links a vanilla destination back to the Advanced Portal through the engine's portal
    /// connection, unless it is already linked to another portal.
    private static void Pair(ZDO advanced, ZDO vanilla)
    {
        try
        {
            // A vanilla portal already connected to a different portal is left alone, and travel
            // from it does not lead back here.
            var other = vanilla.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (!other.IsNone() && other != advanced.m_uid)
            {
                AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: {NameOf(vanilla, false)} is paired with another portal already; it stays one-way.");
                return;
            }

            // The Advanced Portal takes the vanilla portal's tag, then both sides are connected
            // and sent out at once with ForceSendZDO.
            advanced.Set(ZDOVars.s_tag, vanilla.GetString(ZDOVars.s_tag, ""));
            advanced.SetConnection(ZDOExtraData.ConnectionType.Portal, vanilla.m_uid);
            vanilla.SetOwner(ZDOMan.GetSessionID());
            vanilla.SetConnection(ZDOExtraData.ConnectionType.Portal, advanced.m_uid);
            ZDOMan.instance.ForceSendZDO(vanilla.m_uid);
            ZDOMan.instance.ForceSendZDO(advanced.m_uid);
            AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal: {NameOf(vanilla, false)} is connected back to the Advanced Portal.");
        }
        catch (Exception e)
        {
            // A failure is only logged; the target fields written by OnSet stay in place.
            AdvancedPortalPlugin.Log.LogWarning($"Advanced Portal: the pairing with the game's portal failed ({e.Message})");
        }
    }

    private static void Unpair(ZDO advanced)
    {
        // With no engine connection there is nothing to undo.
        var other = advanced.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        if (other.IsNone())
        {
            return;
        }

        var zdo = ZDOMan.instance.GetZDO(other);
        // This portal's own side is always cleared. The other side is cleared only when it is a
        // vanilla portal that still points back here, so a link it has made to some other portal
        // is kept.
        advanced.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        if (zdo != null && zdo.GetPrefab() != Hash && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == advanced.m_uid)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }
    }

    private static void Clear(ZDO zdo)
    {
        // Only the target id and the target name are reset; the cached position, yaw and exit
        // distance stay in the ZDO.
        Unpair(zdo);
        zdo.Set(TargetKey, ZDOID.None);
        zdo.Set(TargetNameKey, "");
    }

    internal static void OnName(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        var id = pkg.ReadZDOID();
        var name = pkg.ReadString();
        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null || zdo.GetPrefab() != Hash)
        {
            return;
        }

        // Names are cut to 40 characters, so a 50-character name keeps its first 40.
        if (name.Length > 40)
        {
            name = name.Substring(0, 40);
        }

        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(NameKey, name);
    }

    /// <summary>The RPC handlers, registered once for each routed transport, and on the
    /// server the periodic check.</summary>
    private static ZRoutedRpc? registered;

    /// <summary>
    /// Handlers are registered again whenever ZRoutedRpc.instance changes to a new object, for
    /// example in a new session, and never twice on the same instance.
    /// </summary>
    internal static void Tick()
    {
        if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, registered))
        {
            registered = ZRoutedRpc.instance;
            registered.Register<ZPackage>("AP_PortalList", OnList);
            registered.Register<ZPackage>("AP_PortalListReply", OnListReply);
            registered.Register<ZPackage>("AP_PortalSet", OnSet);
            registered.Register<ZPackage>("AP_PortalName", OnName);
        }

        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            // Only the server runs the check; ServerCheck applies its own interval.
            ServerCheck();
        }
    }

    /// <summary>
    /// Seconds of unscaled time between checks.
    /// </summary>
    private const float ServerInterval = 15f;

    /// <summary>
    /// Starts at zero, so the first call after start runs the check at once.
    /// </summary>
    private static float nextCheck;

    /// <summary>
    /// Shuts every Advanced Portal whose destination no longer exists.
    /// </summary>
    internal static void ServerCheck()
    {
        if (Time.unscaledTime < nextCheck || ZDOMan.instance == null)
        {
            return;
        }

        nextCheck = Time.unscaledTime + ServerInterval;
        // ToList takes a snapshot first, so the ZDOs are written only after the scan is complete.
        foreach (var zdo in Assets.AllZdos().Where(z => z.GetPrefab() == Hash).ToList())
        {
            var target = zdo.GetZDOID(TargetKey);
            // A portal with no target is skipped; only a target whose ZDO cannot be found shuts
            // the portal.
            if (!target.IsNone() && ZDOMan.instance.GetZDO(target) == null)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                Clear(zdo);
                AdvancedPortalPlugin.Log.LogInfo($"Advanced Portal at {zdo.GetPosition():F0}: its destination is gone, the portal is shut.");
            }
        }
    }

    /// <summary>
    /// The piece counts as known as soon as any of the three trophies is known.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    internal static class UnlockPatch
    {
        /// <summary>
        /// Only changes a false result in IsKnown mode for this prefab; any one known trophy is
        /// enough, and other pieces and modes are left as they are.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result || mode != Player.RequirementMode.IsKnown || piece == null ||
                piece.gameObject.name != PrefabName || ObjectDB.instance == null)
            {
                return;
            }

            foreach (var trophy in new[] { TrophyEikthyr, TrophyElder, TrophyBonemass })
            {
                var itemPrefab = ObjectDB.instance.GetItemPrefab(trophy);
                var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop != null && __instance.IsMaterialKnown(drop.m_itemData.m_shared.m_name))
                {
                    __result = true;
                    return;
                }
            }
        }
    }

    /// <summary>The open portal window counts as a visible inventory window.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsVisible))]
    internal static class VisiblePatch
    {
        /// <summary>
        /// Reporting the inventory as visible while the window is open lets game code that checks
        /// IsVisible treat the portal window like an open inventory.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (PortalWindow.IsOpen)
            {
                __result = true;
            }
        }
    }

    /// The player takes no input while the portal window is open.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class TakeInputPatch
    {
        /// <summary>
        /// Overrides the original result only while the window is open.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (PortalWindow.IsOpen)
            {
                __result = false;
            }
        }
    }

    /// <summary>The cursor stays free and shown while the portal window is open.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MouseCapturePatch
    {
        /// <summary>
        /// Returning false skips the game's mouse capture for that frame, so the cursor stays
        /// unlocked and shown.
        /// </summary>
        private static bool Prefix()
        {
            if (!PortalWindow.IsOpen)
            {
                return true;
            }

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    /// <summary>Escape closes the portal window instead of opening the menu.</summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class EscapePatch
    {
        /// <summary>
        /// Only an Escape press is consumed, and it closes the window; on every other frame the
        /// menu update runs normally.
        /// </summary>
        private static bool Prefix()
        {
            if (!PortalWindow.IsOpen)
            {
                return true;
            }

            if (ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                PortalWindow.Close();
                return false;
            }

            return true;
        }
    }
}

/// <summary>The door: the local player entering the opening is sent through the portal.</summary>
public sealed class AdvancedPortalDoor : MonoBehaviour
{
    /// <summary>
    /// Each client reacts only to its own local player, so one player entering never sends another.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponentInParent<Player>();
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }

        // The piece component is on the prefab root, above the door child.
        var piece = GetComponentInParent<AdvancedPortalPiece>();
        if (piece != null)
        {
            piece.Enter(player);
        }
    }
}
