/*
 * Builds the Advanced Portal piece from a copy of the stone wall and runs the server side of
 * linking it to other portals. Register assembles the prefab once per scene, with a two-layer
 * membrane, a light and a trigger door, and adds it to the hammer. Clients ask the server for a
 * portal list and send link or rename requests through four routed calls that Tick registers; the
 * server answers in OnList, OnSet and OnName and stores links as ZDO values under the ap_ keys.
 * Links to the game's own portals are mirrored as game portal connections, tracked in vanillaPairs
 * and restored by ServerCheck every 15 seconds and again before the game connects its portals.
 * Harmony patches tie the unlock to workbench level, stop those connections from being undone, and
 * hold player input while PortalWindow is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ObriNia;
using UnityEngine;

namespace AdvancedPortal
{
    /// <summary>
    /// Static holder for the prefab's constants, its registration, the RPC handlers and the
    /// patches; the two hash sets, the check timer and the registered RPC field are shared by every
    /// call.
    /// </summary>
    internal static class AdvancedPortals
    {
        /// <summary>
        /// The prefab name is also what UnlockPatch compares against piece.gameObject.name and what
        /// Register uses to drop earlier hammer entries, so the three stay tied to this one value.
        /// </summary>
        internal const string PrefabName = "AdvancedPortal";
        /// <summary>
        /// Stable hash of the prefab name, compared with ZDO.GetPrefab() throughout to tell an
        /// Advanced Portal from the game's own portals.
        /// </summary>
        internal static readonly int Hash = PrefabName.GetStableHashCode();

        // requirements to build the Advanced Portal
        private static readonly Tuple<string, int>[] Cost =
        {
            Tuple.Create("Guck", 10), Tuple.Create("Thistle", 20), Tuple.Create("SurtlingCore", 5),
            Tuple.Create("FineWood", 40), Tuple.Create("Stone", 30), Tuple.Create("Ectoplasm", 3),
        };

        private const string BenchStation = "$piece_workbench";
        /// <summary>
        /// Player.KnowStationLevel is looked up by name through reflection once; if the lookup
        /// fails the field is null and UnlockPatch leaves the game's answer unchanged.
        /// </summary>
        private static readonly MethodInfo KnowLevel = AccessTools.Method(typeof(Player), "KnowStationLevel");

        /// <summary>
        /// Only the IsKnown check for this one piece is replaced: the portal counts as known once
        /// the player knows a workbench at BenchLevel (5), while checks in the other modes are
        /// untouched.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        internal static class UnlockPatch
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                if (mode != Player.RequirementMode.IsKnown) return;
                if (piece == null || piece.gameObject.name != PrefabName || KnowLevel == null) return;
                __result = (bool)KnowLevel.Invoke(__instance, new object[] { BenchStation, BenchLevel });
            }
        }

        // outline of the portal opening, as pairs of x and y
        private static readonly float[] HoleXY =
        {
            0.3897f, 0.0000f, 0.3854f, 0.0380f, 0.3810f, 0.0758f, 0.3789f, 0.1150f, 0.3774f, 0.1563f,
            0.3955f, 0.2114f, 0.3979f, 0.2658f, 0.3776f, 0.3099f, 0.3454f, 0.3454f, 0.3099f, 0.3776f,
            0.2658f, 0.3979f, 0.2097f, 0.3922f, 0.1654f, 0.3993f, 0.1262f, 0.4160f, 0.0846f, 0.4252f,
            0.0426f, 0.4327f, 0.0000f, 0.4410f, -0.0442f, 0.4488f, -0.0912f, 0.4583f, -0.1429f, 0.4711f,
            -0.2089f, 0.5044f, -0.2509f, 0.4694f, -0.2888f, 0.4322f, -0.3416f, 0.4163f, -0.3737f, 0.3737f,
            -0.3805f, 0.3123f, -0.3573f, 0.2388f, -0.3746f, 0.2002f, -0.3982f, 0.1649f, -0.4089f, 0.1240f,
            -0.4129f, 0.0821f, -0.4040f, 0.0398f, -0.3910f, 0.0000f, -0.3904f, -0.0384f, -0.3908f, -0.0777f,
            -0.3909f, -0.1186f, -0.3901f, -0.1616f, -0.3735f, -0.1996f, -0.3365f, -0.2249f, -0.3245f, -0.2663f,
            -0.3083f, -0.3083f, -0.2853f, -0.3477f, -0.2540f, -0.3802f, -0.2320f, -0.4341f, -0.2008f, -0.4848f,
            -0.1512f, -0.4986f, -0.0992f, -0.4987f, -0.0491f, -0.4986f, 0.0000f, -0.5010f, 0.0495f, -0.5023f,
            0.1004f, -0.5049f, 0.1545f, -0.5093f, 0.2094f, -0.5056f, 0.2544f, -0.4760f, 0.2707f, -0.4051f,
            0.3075f, -0.3747f, 0.3419f, -0.3419f, 0.3680f, -0.3020f, 0.3875f, -0.2589f, 0.4132f, -0.2208f,
            0.4109f, -0.1702f, 0.4053f, -0.1229f, 0.3994f, -0.0795f, 0.3953f, -0.0389f,
        };

        /// <summary>
        /// Centre of the opening in the model's unscaled space; wherever it is used it is
        /// multiplied by Scale and lowered by Sink, so its height becomes 0.69 * 2.6 - 0.28 =
        /// 1.514.
        /// </summary>
        internal static readonly Vector3 OpeningMiddle = new Vector3(-0.036f, 0.69f, -0.23f);

        // one membrane layer: a fan mesh over the opening's outline with a single texture
        private static Transform HoleLayer(Transform parent, string name, Texture texture, Shader shader,
            float shrink, float z, float alpha, float uvSpan)
        {
            // Each layer object is offset only along local z, so the two layers sit at different
            // depths over the same outline.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, z);

            // HoleXY holds 128 numbers, so count is 64 outline points; with the extra centre
            // vertex at index 0 that gives 65 vertices and 64 triangles, 192 indices.
            var count = HoleXY.Length / 2;
            var verts = new Vector3[count + 1];
            var uvs = new Vector2[count + 1];
            var tris = new int[count * 3];
            // The centre vertex keeps the default position (0,0,0) and maps to the middle of the
            // texture.
            uvs[0] = new Vector2(0.5f, 0.5f);

            for (var i = 0; i < count; i++)
            {
                // shrink scales the outline before both the position and the UV are derived, so
                // layer B at 0.93 lies slightly inside layer A.
                var x = HoleXY[i * 2] * shrink;
                var y = HoleXY[i * 2 + 1] * shrink;
                // Positions are scaled by Scale to match the enlarged model but UVs are not: the
                // first point (0.3897, 0) on layer A becomes x = 1.013 and u = 0.5 + 0.3897 / 1.25
                // = 0.812.
                verts[i + 1] = new Vector3(x * AdvancedPortals.Scale, y * AdvancedPortals.Scale, 0f);
                uvs[i + 1] = new Vector2(0.5f + x / uvSpan, 0.5f + y / uvSpan);
                tris[i * 3] = 0;
                tris[i * 3 + 1] = i + 1;
                // The modulo closes the fan: for i = 63 the triangle is (0, 64, 1), joining the
                // last outline point back to the first.
                tris[i * 3 + 2] = (i + 1) % count + 1;
            }

            var mesh = new Mesh();
            mesh.name = "AP membrane " + name;
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            // Bounds are recomputed only after vertices and triangles are set; the mesh is then
            // added to Assets.Owned with the other created assets.
            mesh.RecalculateBounds();
            Assets.Owned.Add(mesh);

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each layer gets a new material of its own, so its texture and alpha tint (1 for
            // layer A, 0.8 for layer B) stay separate.
            go.AddComponent<MeshRenderer>().sharedMaterial =
                new Material(shader) { mainTexture = texture, color = new Color(1f, 1f, 1f, alpha) };
            return go.transform;
        }

        /// <summary>
        /// ZDO keys written by OnSet and OnName: the portal's own name, the target's id, and the
        /// target's position, yaw, exit distance and name, copied at the moment of linking.
        /// </summary>
        internal const string NameKey = "ap_name";
        internal const string TargetKey = "ap_target";
        internal const string PosKey = "ap_pos";
        internal const string YawKey = "ap_yaw";
        internal const string ExitKey = "ap_exit";
        internal const string TargetNameKey = "ap_tname";
        /// <summary>
        /// Exit distance stored when the target is an Advanced Portal; targets that are the game's
        /// portals take theirs from TeleportWorld instead.
        /// </summary>
        internal const float OwnExit = 2.2f;
        /// <summary>
        /// Workbench level that UnlockPatch asks the player to know.
        /// </summary>
        internal const int BenchLevel = 5;
        /// <summary>
        /// Sink lowers the model, collider, membrane and door by the same amount, which keeps them
        /// aligned with one another.
        /// </summary>
        internal const float Sink = 0.28f;

        /// <summary>
        /// Scale enlarges the model, collider and membrane outline; the door uses it for its x and
        /// y only, its depth and box size being fixed.
        /// </summary>
        internal const float Scale = 2.6f;

        /// <summary>
        /// Builds the prefab in a fixed order: clean the hammer, load assets, copy and strip the
        /// wall, add the children, set up Piece, requirements and wear, then attach
        /// AdvancedPortalPiece and register. It throws when Assets.Storage is null, so storage must
        /// exist first.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            var storage = Assets.Storage ?? throw new InvalidOperationException("Advanced Portal storage missing.");
            var stone = Assets.Need(scene, "stone_wall_1x1");

            // drop any earlier registration from the hammer
            var hammer = scene.GetPrefab("Hammer");
            // A missing hammer prefab leaves pieceTable null; both the cleanup and the final log
            // message handle that case.
            var pieceTable = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (pieceTable != null)
            {
                // Null entries and any entry with this name are removed, so running Register again
                // does not list the piece twice.
                pieceTable.m_pieces.RemoveAll(p => p == null || p.name == PrefabName);
            }

            Assets.ReadMeshes("portal.bin", out var visual, out var collision);

            var material = Assets.Surface("portal.jpg", "portal_n.jpg", "portal_e.jpg", 0f);
            material.name = "Advanced Portal";
            // Each gloss and metal property is set only when the shader has it, so a different
            // shader is left alone instead of raising errors.
            foreach (var prop in new[] { "_Glossiness", "_MetalGloss" })
                if (material.HasProperty(prop)) material.SetFloat(prop, 0.25f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);

            // a copy of the stone wall, stripped of its children, wear, colliders and visuals
            var portal = UnityEngine.Object.Instantiate(stone, storage.transform, false);
            portal.name = PrefabName;
            // Children are removed last to first, since each removal shifts the indices of the
            // rest; DestroyImmediate takes them out at once, so the GetComponent and AddComponent
            // calls further down only see what remains.
            for (var i = portal.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(portal.transform.GetChild(i).gameObject);
            // Every WearNTear of the wall goes; a single new one is added further down and filled
            // from the wood portal's values.
            foreach (var extraWear in portal.GetComponents<WearNTear>())
                UnityEngine.Object.DestroyImmediate(extraWear);
            foreach (var collider in portal.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (var renderer in portal.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (var filter in portal.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(filter);
            foreach (var group in portal.GetComponents<LODGroup>())
                UnityEngine.Object.DestroyImmediate(group);

            // model and collision as two separate children
            var pieceLayer = LayerMask.NameToLayer("piece");
            // Both children share the same scale and sink, so collision matches the visible mesh:
            // a model point at height 1 ends up at 2.6 - 0.28 = 2.32.
            var sink = Vector3.down * Sink;

            var visualChild = new GameObject("visual");
            visualChild.transform.SetParent(portal.transform, false);
            visualChild.layer = pieceLayer;
            visualChild.transform.localScale = Vector3.one * Scale;
            visualChild.transform.localPosition = sink;
            visualChild.AddComponent<MeshFilter>().sharedMesh = visual;
            // This renderer is later handed to AdvancedPortalPiece as Runes.
            var runeRenderer = visualChild.AddComponent<MeshRenderer>();
            runeRenderer.sharedMaterial = material;

            var collisionChild = new GameObject("collider");
            collisionChild.transform.SetParent(portal.transform, false);
            collisionChild.layer = pieceLayer;
            collisionChild.transform.localScale = Vector3.one * Scale;
            collisionChild.transform.localPosition = sink;
            collisionChild.AddComponent<MeshCollider>().sharedMesh = collision;

            // the membrane: two textured layers and a light, hidden at first
            var membrane = new GameObject("membrane");
            membrane.transform.SetParent(portal.transform, false);
            membrane.transform.localPosition = OpeningMiddle * Scale + sink;

            // Falls back to the Standard shader when Sprites/Default cannot be found.
            var cutoutShader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            // Layer A covers the full outline at depth 0 with full alpha and UV span 1.25; layer B
            // covers 93% of it at depth 0.104 with alpha 0.8 and UV span 1, so the two textures
            // are drawn at different sizes over the hole.
            var layerA = HoleLayer(membrane.transform, "vortex a", Assets.LoadTexture("vortex_a.png"), cutoutShader, 1.00f, 0.000f, 1f, 1.25f);
            var layerB = HoleLayer(membrane.transform, "vortex b", Assets.LoadTexture("vortex_b.png"), cutoutShader, 0.93f, 0.104f, 0.8f, 1.00f);

            var lampChild = new GameObject("light");
            lampChild.transform.SetParent(membrane.transform, false);
            lampChild.transform.localPosition = new Vector3(0f, 0f, 0.90f);
            var lamp = lampChild.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(0.30f, 0.65f, 1.00f);
            lamp.range = 9f;
            lamp.intensity = 0f;
            lamp.shadows = LightShadows.None;
            // The light starts at intensity 0 and the whole membrane starts inactive; both are
            // handed to AdvancedPortalPiece as Lamp and Membrane.
            membrane.SetActive(false);

            // trigger in front of the opening
            var door = new GameObject("door");
            door.transform.SetParent(portal.transform, false);
            // The door shares the opening's scaled x and y but sits at z -0.31; with Sink added
            // its position is (-0.094, 1.514, -0.31).
            door.transform.localPosition = new Vector3(
                OpeningMiddle.x * Scale, OpeningMiddle.y * Scale, -0.31f) + sink;
            var cover = door.AddComponent<BoxCollider>();
            // As a trigger the box reports the player entering to AdvancedPortalDoor without
            // blocking movement.
            cover.isTrigger = true;
            cover.size = new Vector3(1.872f, 2.34f, 0.98f);
            door.AddComponent<AdvancedPortalDoor>();

            // The Piece comes from the stone wall copy; every placement rule is set here
            // explicitly rather than kept from the wall.
            var piece = portal.GetComponent<Piece>();
            piece.m_name = "Advanced Portal";
            piece.m_description = "A portal that opens wherever its keeper chooses. Press E to choose the destination, Shift+E to name it.";
            piece.m_icon = Assets.LoadIcon("portal_icon.png");
            piece.m_category = Piece.PieceCategory.Misc;
            // No crafting station is required at build time; the workbench level is checked
            // through UnlockPatch instead.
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

            // a requirement whose item is not found is left out
            var resources = new List<Piece.Requirement>();
            // Each name in Cost is looked up in the scene; a prefab that is missing or has no
            // ItemDrop is logged and skipped, so the piece may end up costing fewer items. Every
            // requirement that is kept has m_recover set.
            foreach (var entry in Cost)
            {
                var prefab = scene.GetPrefab(entry.Item1);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    AdvancedPortalPlugin.Log.LogWarning("Advanced Portal: requirement " + entry.Item1 + " not found, left out.");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = entry.Item2, m_recover = true });
            }
            piece.m_resources = resources.ToArray();

            // wear copied from the wood portal, with twice its health (400 assumed if it is missing)
            var woodPortal = scene.GetPrefab("portal_wood");
            var portalWear = woodPortal != null ? woodPortal.GetComponent<WearNTear>() : null;
            // Every public instance field of the wood portal's WearNTear is copied by reflection;
            // the object references just after are then cleared so none of them refers to the wood
            // portal's own objects.
            var wear = portal.AddComponent<WearNTear>();
            if (portalWear != null)
                foreach (var field in typeof(WearNTear).GetFields(BindingFlags.Instance | BindingFlags.Public))
                    field.SetValue(wear, field.GetValue(portalWear));
            wear.m_new = null;
            wear.m_worn = null;
            wear.m_broken = null;
            wear.m_snow = null;
            wear.m_snowWorn = null;
            wear.m_snowBroken = null;
            wear.m_fragmentRoots = new GameObject[0];
            wear.m_autoCreateFragments = false;
            // Health doubles the copied value; when there is no wood portal it is 400 * 2 = 800.
            wear.m_health = (portalWear != null ? portalWear.m_health : 400f) * 2f;
            AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: health " + wear.m_health
                + (portalWear == null ? " (the game's portal was not found, 400 assumed)" : " (twice the game's portal)") + ".");

            // AdvancedPortalPiece receives the runes renderer, the membrane, both layers and the
            // light built above.
            var component = portal.AddComponent<AdvancedPortalPiece>();
            component.Runes = runeRenderer;
            component.Membrane = membrane;
            component.LayerA = layerA;
            component.LayerB = layerB;
            component.Lamp = lamp;

            Assets.RegisterScene(scene, portal);
            // The piece goes into the hammer only when CoahTakesOver.Active is false; the log line
            // reports which of the three cases applied.
            if (!CoahTakesOver.Active) ObriNia.Prefabs.AddToHammer(pieceTable, portal);
            AdvancedPortalPlugin.Log.LogInfo("Advanced Portal registered"
                + (CoahTakesOver.Active ? " (not in the hammer: COAH is installed)."
                    : pieceTable != null ? " (hammer, Misc tab)." : " (no hammer table found)."));
        }

        /// <summary>
        /// Advanced Portals keep their name under NameKey and the game's portals under "tag"; an
        /// empty value becomes a default label, so an untagged game portal reads "(unnamed)".
        /// </summary>
        private static string NameOf(ZDO zdo, bool advanced)
        {
            var name = zdo.GetString(advanced ? NameKey : "tag", "");
            return name.Length > 0 ? name : (advanced ? "Advanced Portal" : "(unnamed)");
        }

        // whether the portal is already linked to another portal that still exists
        internal static bool BusyFor(ZDO other, ZDOID self)
        {
            // An Advanced Portal's link is its TargetKey, a game portal's is its portal
            // connection. A link back to self, or to an object that can no longer be found, does
            // not count, so a portal can be chosen again by the one it already points at.
            var linked = other.GetPrefab() == Hash
                ? other.GetZDOID(TargetKey)
                : other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            return !linked.IsNone() && linked != self && ZDOMan.instance.GetZDO(linked) != null;
        }

        /// <summary>
        /// One row of the portal list, built by KnownPortals on the server and rebuilt from the
        /// reply package on the player's side.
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

        internal static List<Entry> KnownPortals(ZDOID self)
        {
            var result = new List<Entry>();
            // Without ZDOMan the list is empty; an exception partway through is logged and the
            // rows gathered so far are still returned.
            if (ZDOMan.instance == null) return result;
            try
            {
                // the game's portals first, then ours
                foreach (var zdo in ZDOMan.instance.GetPortalList())
                {
                    // self is the requesting portal and is left out of both loops.
                    if (zdo == null || zdo.m_uid == self) continue;
                    result.Add(new Entry
                    {
                        Id = zdo.m_uid, Name = NameOf(zdo, false), Pos = zdo.GetPosition(),
                        Yaw = zdo.GetRotation().eulerAngles.y, Advanced = false, Busy = BusyFor(zdo, self),
                    });
                }
                foreach (var zdo in Assets.AllZdos())
                {
                    // From Assets.AllZdos only objects carrying the Advanced Portal hash are
                    // taken.
                    if (zdo.GetPrefab() != Hash || zdo.m_uid == self) continue;
                    result.Add(new Entry
                    {
                        Id = zdo.m_uid, Name = NameOf(zdo, true), Pos = zdo.GetPosition(),
                        Yaw = zdo.GetRotation().eulerAngles.y, Advanced = true, Busy = BusyFor(zdo, self),
                    });
                }
            }
            catch (Exception ex)
            {
                AdvancedPortalPlugin.Log.LogError("Advanced Portal: the list failed: " + ex);
            }
            return result;
        }

        // a player's window asks for the list (its own portal is left out)
        internal static void OnList(long sender, ZPackage pkg)
        {
            // Only the server answers; the package carries the requesting portal's id, and the
            // reply goes back to sender alone.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            var entries = KnownPortals(pkg.ReadZDOID());
            AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: " + entries.Count + " portals sent to the player who asked.");
            var reply = new ZPackage();
            // The count comes first, then six fields per entry; OnListReply reads them in exactly
            // this order, so both must change together.
            reply.Write(entries.Count);
            foreach (var entry in entries)
            {
                reply.Write(entry.Id);
                reply.Write(entry.Name);
                reply.Write(entry.Pos);
                reply.Write(entry.Yaw);
                reply.Write(entry.Advanced);
                reply.Write(entry.Busy);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "AP_PortalListReply", reply);
        }

        /// <summary>
        /// Runs on the player's side with the server's reply and passes the rebuilt list to
        /// PortalWindow.Fill; it has no server check.
        /// </summary>
        internal static void OnListReply(long sender, ZPackage pkg)
        {
            var count = pkg.ReadInt();
            var entries = new List<Entry>();
            for (var i = 0; i < count; i++)
                entries.Add(new Entry
                {
                    Id = pkg.ReadZDOID(), Name = pkg.ReadString(), Pos = pkg.ReadVector3(),
                    Yaw = pkg.ReadSingle(), Advanced = pkg.ReadBool(), Busy = pkg.ReadBool(),
                });
            AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: the server's list has " + entries.Count + " portals.");
            PortalWindow.Fill(entries);
        }

        /// <summary>
        /// Server handler for a destination choice: the package holds the portal's id and the
        /// target id, where ZDOID.None means disconnect. The portal must exist and be an Advanced
        /// Portal, and the server takes ownership before writing anything.
        /// </summary>
        internal static void OnSet(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var uid = pkg.ReadZDOID();
            var target = pkg.ReadZDOID();

            var portal = ZDOMan.instance.GetZDO(uid);
            if (portal == null || portal.GetPrefab() != Hash) return;
            portal.SetOwner(ZDOMan.GetSessionID());

            // Disconnecting clears the far side too, but only when it is an Advanced Portal
            // pointing back here; a target linked elsewhere keeps its link.
            if (target.IsNone())
            {
                var other = ZDOMan.instance.GetZDO(portal.GetZDOID(TargetKey));
                if (other != null && other.GetPrefab() == Hash && other.GetZDOID(TargetKey) == uid)
                {
                    other.SetOwner(ZDOMan.GetSessionID());
                    Clear(other);
                }
                Clear(portal);
            }
            else
            {
                var other = ZDOMan.instance.GetZDO(target);
                // A target that cannot be found, or the portal itself, is ignored without a
                // message.
                if (other == null || other.m_uid == uid) return;
                // a portal already linked elsewhere is refused
                if (BusyFor(other, uid))
                {
                    // A refused choice is logged and shown to the sender as a centre message; no
                    // value is changed.
                    AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: " + NameOf(other, other.GetPrefab() == Hash) + " is connected to another portal already; refused.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ShowMessage", (int)MessageHud.MessageType.Center,
                        "That portal is already connected to another portal.");
                    return;
                }
                var advancedTarget = other.GetPrefab() == Hash;
                // the game's portals take the exit distance from their prefab
                var exit = OwnExit;
                // A game portal target takes its exit distance from the TeleportWorld on its
                // prefab, searched even on inactive children; if the prefab or component is
                // missing, 1 is used.
                if (!advancedTarget)
                {
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(other.GetPrefab()) : null;
                    var teleport = prefab != null ? prefab.GetComponentInChildren<TeleportWorld>(true) : null;
                    exit = teleport != null ? teleport.m_exitDistance : 1f;
                }
                // drop the old pairing first, and an Advanced Portal that led back here
                var previous = ZDOMan.instance.GetZDO(portal.GetZDOID(TargetKey));
                // The old target is cleared only if it is an Advanced Portal whose own target is
                // this portal, so a one-way link from elsewhere survives the change.
                if (previous != null && previous.GetPrefab() == Hash && previous.GetZDOID(TargetKey) == uid)
                {
                    previous.SetOwner(ZDOMan.GetSessionID());
                    Clear(previous);
                }
                // Unpair drops any game connection held before, and only then are the new target's
                // id, position, yaw, exit distance and name written.
                Unpair(portal);
                portal.Set(TargetKey, target);
                portal.Set(PosKey, other.GetPosition());
                portal.Set(YawKey, other.GetRotation().eulerAngles.y);
                portal.Set(ExitKey, exit);
                portal.Set(TargetNameKey, NameOf(other, advancedTarget));
                // Only targets that are the game's portals get a mirrored connection through Pair.
                if (!advancedTarget) Pair(portal, other);
                // A target Advanced Portal with no link of its own is pointed back here with
                // OwnExit; one that is already linked keeps its link, leaving the route one-way.
                if (advancedTarget && other.GetZDOID(TargetKey).IsNone())
                {
                    // an unlinked Advanced Portal leads back here
                    other.SetOwner(ZDOMan.GetSessionID());
                    other.Set(TargetKey, uid);
                    other.Set(PosKey, portal.GetPosition());
                    other.Set(YawKey, portal.GetRotation().eulerAngles.y);
                    other.Set(ExitKey, OwnExit);
                    other.Set(TargetNameKey, NameOf(portal, true));
                    AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: " + NameOf(other, true) + " leads back here (paired).");
                }
                else if (advancedTarget)
                {
                    AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: " + NameOf(other, true)
                        + " already leads somewhere (" + other.GetString(TargetNameKey, "?") + "), it stays as it is.");
                }
                AdvancedPortalPlugin.Log.LogInfo("Advanced Portal at " + portal.GetPosition().ToString("F0")
                    + " now leads to " + NameOf(other, advancedTarget) + " at " + other.GetPosition().ToString("F0") + ".");
            }
        }

        // Advanced Portals whose target is one of the game's portals, paired back to them
        private static readonly HashSet<ZDOID> vanillaPairs = new HashSet<ZDOID>();

        /// <summary>
        /// Sets the game connection in both directions and copies the game portal's tag onto the
        /// Advanced Portal, the tag being what KeepPaired compares. The id enters vanillaPairs
        /// before any check, so it stays tracked even when the game portal is already connected
        /// elsewhere and the link stays one-way. Any failure is logged as a warning.
        /// </summary>
        private static void Pair(ZDO advanced, ZDO vanilla)
        {
            try
            {
                vanillaPairs.Add(advanced.m_uid);
                var other = vanilla.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (!other.IsNone() && other != advanced.m_uid)
                {
                    AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: " + NameOf(vanilla, false) + " is paired with another portal already; it stays one-way.");
                    return;
                }
                advanced.Set(ZDOVars.s_tag, vanilla.GetString(ZDOVars.s_tag, ""));
                advanced.SetConnection(ZDOExtraData.ConnectionType.Portal, vanilla.m_uid);
                vanilla.SetOwner(ZDOMan.GetSessionID());
                vanilla.SetConnection(ZDOExtraData.ConnectionType.Portal, advanced.m_uid);
                ZDOMan.instance.ForceSendZDO(vanilla.m_uid);
                ZDOMan.instance.ForceSendZDO(advanced.m_uid);
                AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: " + NameOf(vanilla, false) + " is connected back to the Advanced Portal.");
            }
            catch (Exception ex)
            {
                AdvancedPortalPlugin.Log.LogWarning("Advanced Portal: the pairing with the game's portal failed (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Removes the tracking entry and this portal's connection, and clears the other side only
        /// when it is a game portal still connected back here.
        /// </summary>
        private static void Unpair(ZDO advanced)
        {
            vanillaPairs.Remove(advanced.m_uid);
            var old = advanced.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (old.IsNone()) return;
            var other = ZDOMan.instance.GetZDO(old);
            advanced.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            if (other != null && other.GetPrefab() != Hash && other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == advanced.m_uid)
            {
                other.SetOwner(ZDOMan.GetSessionID());
                other.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                ZDOMan.instance.ForceSendZDO(other.m_uid);
            }
        }

        /// <summary>
        /// Unpairs and empties TargetKey and TargetNameKey; PosKey, YawKey and ExitKey keep their
        /// last values.
        /// </summary>
        private static void Clear(ZDO zdo)
        {
            Unpair(zdo);
            zdo.Set(TargetKey, ZDOID.None);
            zdo.Set(TargetNameKey, "");
        }

        /// <summary>
        /// Server handler for renaming: only Advanced Portals take a name, names over 40 characters
        /// are cut to the first 40, and an empty name makes NameOf fall back to "Advanced Portal".
        /// </summary>
        internal static void OnName(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var uid = pkg.ReadZDOID();
            var name = pkg.ReadString();
            var zdo = ZDOMan.instance.GetZDO(uid);
            if (zdo == null || zdo.GetPrefab() != Hash) return;
            if (name.Length > 40) name = name.Substring(0, 40);
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(NameKey, name);
        }

        /// <summary>
        /// The routed RPC instance the four handlers were last registered on.
        /// </summary>
        private static ZRoutedRpc registered;

        // registers the calls once per routed RPC instance; the server also runs its checks
        internal static void Tick()
        {
            // Comparing with registered registers the handlers again when ZRoutedRpc.instance is
            // replaced, and never twice on the same instance.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != registered)
            {
                registered = ZRoutedRpc.instance;
                registered.Register<ZPackage>("AP_PortalList", OnList);
                registered.Register<ZPackage>("AP_PortalListReply", OnListReply);
                registered.Register<ZPackage>("AP_PortalSet", OnSet);
                registered.Register<ZPackage>("AP_PortalName", OnName);
            }
            // On the server ServerCheck is called every time, but it returns early until its
            // 15-second timer has run out.
            if (ZNet.instance != null && ZNet.instance.IsServer()) ServerCheck();
        }

        /// <summary>
        /// Next unscaled time at which ServerCheck may run; it starts at 0, so the first call on
        /// the server runs at once.
        /// </summary>
        private static float nextCheck;

        // Every 15 seconds: pairings with the game's portals are restored, and a portal
        // whose destination is gone is shut.
        internal static void ServerCheck()
        {
            if (Time.unscaledTime < nextCheck || ZDOMan.instance == null) return;
            nextCheck = Time.unscaledTime + 15f;
            // ToList takes a snapshot of the matching objects before the loop starts changing
            // them.
            foreach (var zdo in Assets.AllZdos().Where(z => z.GetPrefab() == Hash).ToList())
            {
                var target = zdo.GetZDOID(TargetKey);
                // Portals without a target are dropped from vanillaPairs.
                if (target.IsNone())
                {
                    vanillaPairs.Remove(zdo.m_uid);
                    continue;
                }
                var other = ZDOMan.instance.GetZDO(target);
                if (other != null)
                {
                    // A target that is a game portal is tracked and its connection restored; an
                    // Advanced Portal target is untracked, since no game connection is kept for
                    // it.
                    if (other.GetPrefab() != Hash)
                    {
                        vanillaPairs.Add(zdo.m_uid);
                        KeepPaired(zdo, other);
                    }
                    else
                    {
                        vanillaPairs.Remove(zdo.m_uid);
                    }
                }
                else
                {
                    // the destination is gone
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    Clear(zdo);
                    AdvancedPortalPlugin.Log.LogInfo("Advanced Portal at " + zdo.GetPosition().ToString("F0")
                        + ": its destination is gone, the portal is shut.");
                }
            }
        }

        // restores all known pairings with the game's portals
        internal static void KeepAllPaired()
        {
            if (ZDOMan.instance == null) return;
            // Works on a copy so entries can be removed during the loop; an entry goes when either
            // object is gone or the target is now an Advanced Portal.
            foreach (var uid in vanillaPairs.ToList())
            {
                var advanced = ZDOMan.instance.GetZDO(uid);
                var vanilla = advanced != null ? ZDOMan.instance.GetZDO(advanced.GetZDOID(TargetKey)) : null;
                if (advanced == null || vanilla == null || vanilla.GetPrefab() == Hash)
                {
                    vanillaPairs.Remove(uid);
                    continue;
                }
                KeepPaired(advanced, vanilla);
            }
        }

        /// <summary>
        /// A game portal connected to another portal that still exists is left alone; a connection
        /// to an object that is gone is cleared first. Nothing is written when both connections
        /// already point at each other and the tags match; otherwise Pair runs again and the repair
        /// is logged.
        /// </summary>
        private static void KeepPaired(ZDO advanced, ZDO vanilla)
        {
            var current = vanilla.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (!current.IsNone() && current != advanced.m_uid)
            {
                // linked to another portal that still exists: it stays so
                if (ZDOMan.instance.GetZDO(current) != null) return;
                vanilla.SetOwner(ZDOMan.GetSessionID());
                vanilla.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            }
            if (current == advanced.m_uid
                && advanced.GetString(ZDOVars.s_tag, "") == vanilla.GetString(ZDOVars.s_tag, "")
                && advanced.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == vanilla.m_uid) return;
            advanced.SetOwner(ZDOMan.GetSessionID());
            Pair(advanced, vanilla);
            AdvancedPortalPlugin.Log.LogInfo("Advanced Portal at " + advanced.GetPosition().ToString("F0")
                + ": the way back through " + NameOf(vanilla, false) + " was lost, connected back again.");
        }

        // whether the portal's connection is an Advanced Portal that leads to it
        internal static bool IsOurPair(ZDO portal)
        {
            // Recognises connections this code made: true only when the connected object is an
            // Advanced Portal whose TargetKey names this portal.
            if (portal == null || ZDOMan.instance == null) return false;
            var other = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (other.IsNone()) return false;
            var otherZdo = ZDOMan.instance.GetZDO(other);
            return otherZdo != null && otherZdo.GetPrefab() == Hash && otherZdo.GetZDOID(TargetKey) == portal.m_uid;
        }

        /// <summary>
        /// Ids already reported by KeepOurPairPatch, so each portal's message is logged once.
        /// </summary>
        private static readonly HashSet<ZDOID> told = new HashSet<ZDOID>();

        // our pairings are restored before the game connects its portals
        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        internal static class BeforeGamePairsPatch
        {
            /// <summary>
            /// Runs on the server before Game.ConnectPortals; an exception is logged and the game's
            /// method still runs.
            /// </summary>
            private static void Prefix()
            {
                try
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer()) AdvancedPortals.KeepAllPaired();
                }
                catch (Exception ex)
                {
                    AdvancedPortalPlugin.Log.LogWarning("Advanced Portal: the pairs could not be put in order (" + ex.Message + ")");
                }
            }
        }

        // the game may not disconnect one of its portals from the Advanced Portal that leads to it
        [HarmonyPatch(typeof(Game), "SetConnection",
            new[] { typeof(ZDO), typeof(ZDOID), typeof(bool) })]
        internal static class KeepOurPairPatch
        {
            // Only a disconnect (connection None) of a portal that IsOurPair recognises is
            // blocked, by returning false to skip the game's SetConnection; every other call, and
            // any exception, lets the game's method run.
            private static bool Prefix(ZDO portal, ZDOID connection)
            {
                try
                {
                    if (!connection.IsNone() || !AdvancedPortals.IsOurPair(portal)) return true;
                    if (AdvancedPortals.told.Add(portal.m_uid))
                        AdvancedPortalPlugin.Log.LogInfo("Advanced Portal: the game tried to disconnect " + NameOf(portal, false)
                            + " at " + portal.GetPosition().ToString("F0") + " from the Advanced Portal that leads to it; it stays connected.");
                    return false;
                }
                catch (Exception) { return true; }
            }
        }

        // while the window is open the player takes no input and the inventory counts as visible
        [HarmonyPatch(typeof(Player), "TakeInput")]
        internal static class TakeInputPatch
        {
            /// <summary>
            /// The player's input is reported as off for as long as the window is open.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (PortalWindow.IsOpen) __result = false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsVisible))]
        internal static class VisiblePatch
        {
            private static void Postfix(ref bool __result)
            {
                if (PortalWindow.IsOpen) __result = true;
            }
        }

        // free cursor while the window is open
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        internal static class MouseCapturePatch
        {
            private static bool Prefix()
            {
                // Skips the camera's own capture, and unlocks and shows the cursor each time it
                // would have run.
                if (!PortalWindow.IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        // Escape closes the window instead of opening the menu
        [HarmonyPatch(typeof(Menu), "Update")]
        internal static class EscapePatch
        {
            private static bool Prefix()
            {
                if (!PortalWindow.IsOpen) return true;
                // Only Escape is intercepted; on any other frame Menu.Update runs normally even
                // with the window open.
                if (ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    PortalWindow.Close();
                    return false;
                }
                return true;
            }
        }
    }

    // the door: the local player entering the opening is sent through the portal
    public sealed class AdvancedPortalDoor : MonoBehaviour
    {
        /// <summary>
        /// Only the local player is handled, found through the entering collider's parents; the
        /// portal piece is looked up from the door's parents and given the player through Enter.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            var player = other.GetComponentInParent<Player>();
            if (player == null || player != Player.m_localPlayer) return;
            var piece = GetComponentInParent<AdvancedPortalPiece>();
            if (piece != null) piece.Enter(player);
        }
    }
}
