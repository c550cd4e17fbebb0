// Issue 5: the piece on a placed portal as the game and the engine drive it (J7, J10-J13), then
// the rules those jobs rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AdvancedPortal.Tests
{
    /// <summary>
    /// The tests drive the piece through the same hooks the game uses, Interact and GetHoverText,
    /// and through routed RPCs and engine frames, then read back what the game shows or stores.
    /// </summary>
    public class PieceTests
    {
        /// <summary>
        /// Ten metres out along z, 60 m from where Walk first parks the player and well apart from
        /// the x = 60 target that Linked uses.
        /// </summary>
        private static readonly Vector3 Here = new Vector3(0f, 0f, 10f);

        // A fresh game whose plugin has had its first frame, so its RPC handlers are registered.
        private static World Start()
        {
            var world = new World();
            EngineLoop.Frame();
            return world;
        }

        private static AdvancedPortalPiece Piece(GameObject portal) => portal.GetComponent<AdvancedPortalPiece>();

        private static List<string> Messages => MessageHud.instance.m_messages;

        /// <summary>
        /// Expected messages go through Localization, so the tests compare against whatever text
        /// the keys resolve to.
        /// </summary>
        private static string Text(string key) => Localization.instance.Localize(key);

        // As the window does: AP_PortalSet with the portal and its target (none to unlink).
        private static void Link(GameObject portal, GameObject target)
        {
            // The package holds the portal's ZDOID, then the target's ZDOID, or ZDOID.None to
            // unlink.
            var pkg = new ZPackage();
            pkg.Write(World.Zdo(portal).m_uid);
            pkg.Write(target != null ? World.Zdo(target).m_uid : ZDOID.None);
            ZRoutedRpc.instance.InvokeRoutedRPC("AP_PortalSet", pkg);
        }

        private static GameObject Linked()
        {
            GameObject portal = World.Build(Here);
            Link(portal, World.Build(new Vector3(60f, 0f, 0f)));
            return portal;
        }

        // The local player steps out of every door, then into this portal's; returns where it stood.
        private static Vector3 Walk(World world, GameObject portal)
        {
            // Parking the player at z = -50 first makes every Walk a fresh entry into the door
            // trigger, so two Walks in a row count as two tries.
            world.Player.transform.position = new Vector3(0f, 0f, -50f);
            EngineLoop.Frame();
            // 0.9 m below the door's centre; the spot is returned so callers can check afterwards
            // whether the player was moved.
            Vector3 spot = portal.transform.Find("door").position - Vector3.up * 0.9f;
            world.Player.transform.position = spot;
            EngineLoop.Frame();
            return spot;
        }

        // How far this portal's membrane layer has turned from the prefab's, in degrees.
        private static float Turned(GameObject portal, string layer)
        {
            // The UV of vertex 1 taken relative to the texture centre (0.5, 0.5); turning a
            // layer's UVs rotates this vector.
            Vector2 Uv(GameObject p) => p.transform.Find("membrane/" + layer).GetComponent<MeshFilter>().sharedMesh.uv[1] - new Vector2(0.5f, 0.5f);
            Vector2 a = Uv(ZNetScene.instance.GetPrefab(AdvancedPortals.PrefabName)), b = Uv(portal);
            // Atan2 of the cross and dot products gives the signed angle from the prefab's vector
            // to the portal's; for a = (0.5, 0) and b = (0, 0.5) the cross is 0.25 and the dot 0,
            // giving +90, counter-clockwise.
            return MathF.Atan2(a.x * b.y - a.y * b.x, a.x * b.x + a.y * b.y) * Mathf.Rad2Deg;
        }

        private static float Hue(Color c)
        {
            // Unity's hue runs from 0 to 1, so the 0.58 in these tests is about 209 degrees, a
            // blue.
            Color.RGBToHSV(c, out float h, out _, out _);
            return h;
        }

        [Fact]
        public void ShiftENamesThePortalOnTheServerAndItsHoverTextShowsTheName()
        {
            using World world = Start();
            AdvancedPortalPiece piece = Piece(World.Build(Here));

            // The third argument selects the alternate (Shift) use, which opens the text input;
            // once the name is typed, the hover text begins with it.
            piece.Interact(world.Player, false, true);
            TextInput.instance.Type("Home");
            Assert.StartsWith("Advanced Portal \"Home\" ", piece.GetHoverText());
        }

        [Fact]
        public void AnUnlinkedPortalHoversAsNoDestinationWithTheKeyHints()
        {
            using World world = Start();

            Assert.Equal("Advanced Portal <color=orange>(no destination)</color>"
                + "\n[<color=yellow><b>E</b></color>] Choose destination"
                + "\n[<color=yellow><b>Shift + E</b></color>] Name", Piece(World.Build(Here)).GetHoverText());
        }

        [Fact]
        public void WalkingIntoALinkedDoorLandsAheadOfTheDestinationFacingItsWay()
        {
            using World world = Start();
            GameObject portal = World.Build(Here);
            // The target sits at (40, 2, -30) turned 90 degrees, so its forward is +x: the exit is
            // 40 + 2.2 = 42.2 on x and 2 + 1 = 3 on y.
            Link(portal, World.Build(new Vector3(40f, 2f, -30f), 90f));

            Walk(world, portal);

            // its exit distance (2.2 m for an Advanced Portal) ahead of it, a metre up
            Assert.True(new Vector3(42.2f, 3f, -30f) == world.Player.transform.position, world.Player.transform.position.ToString());
            Assert.Equal(90f, world.Player.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void LinkingShowsTheMembraneAndTurnsThisPortalsOwnLayersOppositeWays()
        {
            using World world = Start();
            GameObject portal = World.Build(Here);
            GameObject membrane = portal.transform.Find("membrane").gameObject;
            // Thirty frames while unlinked leave the membrane hidden and the layer unturned, so
            // the turning runs only while the portal is linked.
            EngineLoop.Frames(30);
            Assert.False(membrane.activeSelf);
            Assert.Equal(0f, Turned(portal, "vortex a"));

            Link(portal, World.Build(new Vector3(60f, 0f, 0f)));
            EngineLoop.Frames(30);

            Assert.True(membrane.activeSelf);
            // the game's "connected" effect played, blue
            Assert.Equal(0.58f, Hue(GameObject.Find("vfx_portal_connected(Clone)").GetComponent<Light>().color), 3);
            // measured from the prefab's mesh, which stays as it was
            Assert.True(Turned(portal, "vortex a") > 1f);
            // Opposite signs: layer a turns counter-clockwise and layer b clockwise.
            Assert.True(Turned(portal, "vortex b") < -1f);
        }

        [Fact]
        public void BlueTurnsASaturatedParticleColourBlueAndLeavesAGrey()
        {
            using World world = Start();
            var effect = new GameObject("effect");
            ParticleSystem.MainModule main = effect.AddComponent<ParticleSystem>().main;
            Color grey = new Color(0.6f, 0.5f, 0.5f, 1f); // a reddish grey: saturation 0.17
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0.1f, 0.8f), grey);

            // The orange minimum (1, 0.5, 0.1) has saturation 0.9 and value 1; it comes out at hue
            // 0.58 with the same saturation, value and alpha, while the low-saturation grey
            // maximum stays exactly as it was.
            PortalBlue.Apply(effect);

            Color blue = main.startColor.colorMin;
            Color.RGBToHSV(blue, out float hue, out float saturation, out float value);
            Assert.Equal(new[] { 0.58f, 0.9f, 1f, 0.8f }, new[] { hue, saturation, value, blue.a }.Select(f => MathF.Round(f, 3)));
            Assert.Equal(grey, main.startColor.colorMax);
        }

        [Fact]
        public void InsideAWardWithoutAccessInteractGivesNoAccessAndOpensNothing()
        {
            using World world = Start();
            AdvancedPortalPiece piece = Piece(World.Build(Here));
            // A ward at the portal's own spot; the player has no access to it until added to
            // m_permittedPlayers below.
            var ward = new GameObject("ward");
            ward.transform.position = Here;
            PrivateArea area = ward.AddComponent<PrivateArea>();

            piece.Interact(world.Player, false, false);
            piece.Interact(world.Player, false, true);

            // Plain E and Shift + E each give one no-access message, and neither the window nor
            // the text input opens.
            Assert.Equal(new[] { Text("$piece_noaccess"), Text("$piece_noaccess") }, Messages);
            Assert.False(PortalWindow.IsOpen);
            Assert.False(TextInput.IsVisible());

            area.m_permittedPlayers.Add(world.Player.GetPlayerID());
            piece.Interact(world.Player, false, false);
            Assert.True(PortalWindow.IsOpen);
        }

        [Fact]
        public void GoingThroughIsRefusedByTheWorldsRulesWithOneTryPerTwoSeconds()
        {
            using World world = Start();
            GameObject portal = Linked();

            // Walks in twice: the first try gets the game's message, the second, within 2 s,
            // nothing; the player stays; then the rule is lifted and the 2 s waited out.
            void Refused(string message, Action lift)
            {
                // Counting the messages first lets the check look only at those the two walks add.
                int before = Messages.Count;
                Vector3 spot = Walk(world, portal);
                Walk(world, portal);
                Assert.Equal(new[] { Text(message) }, Messages.Skip(before));
                Assert.True(spot == world.Player.transform.position);
                lift();
                World.Seconds(2);
            }

            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
            Refused("$msg_blocked", () => ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoPortals));

            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBossPortals);
            // With NoBossPortals set, a boss event running at the portal's spot refuses the trip.
            RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "Eikthyr", m_bossEvent = true }, Here);
            Refused("$msg_blockedbyboss", () => ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBossPortals));

            // An item marked not teleportable in the inventory refuses the trip until it is
            // removed.
            var item = new ItemDrop.ItemData { m_shared = { m_name = "$item_copperore", m_teleportable = false } };
            world.Player.GetInventory().AddItem(item);
            Refused("$msg_noteleport", () => world.Player.GetInventory().RemoveItem(item));
        }

        [Fact]
        public void AnUnlinkedPortalSendsNobodyAnywhere()
        {
            using World world = Start();

            Vector3 spot = Walk(world, World.Build(Here));

            // Unlinked, the door neither moves the player nor shows a message.
            Assert.True(spot == world.Player.transform.position);
            Assert.Empty(Messages);
        }

        [Fact]
        public void TheNearEffectShowsBlueWithinFiveMetresAndGoesWhenUnlinked()
        {
            using World world = Start();
            GameObject portal = Linked();
            Transform membrane = portal.transform.Find("membrane");
            EngineLoop.Frames(30);
            Assert.Null(membrane.Find("near"));

            // 2.8 m from the membrane, out of the door
            world.Player.transform.position = new Vector3(0f, 0f, 7f);
            EngineLoop.Frames(30);
            Transform near = membrane.Find("near");
            Assert.True(near.GetComponent<EffectFade>().m_active);
            // The near effect's particles are tinted to the same blue hue as the connected effect.
            Assert.Equal(0.58f, Hue(near.GetComponentInChildren<ParticleSystem>().main.startColor.color), 3);

            // Unlinking removes the near effect within one frame, not merely deactivating it.
            Link(portal, null);
            EngineLoop.Frame();
            Assert.Null(membrane.Find("near"));
        }
    }
}
