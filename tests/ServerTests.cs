// The server's jobs (J5 list, J6 destination, J7 name, J8 upkeep), driven through the plugin's
// routed RPCs and the stand-in game's own portal pairing; results read from the ZDOs.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static AdvancedPortal.AdvancedPortals;

namespace AdvancedPortal.Tests
{
    /// <summary>
    /// Requests go through the plugin's routed RPCs, and results are read straight from the portal
    /// ZDOs with AdvancedPortals' key constants, so each test checks what the server stored.
    /// </summary>
    public class ServerTests
    {
        private static World Start()
        {
            var world = new World();
            EngineLoop.Frame(); // the plugin registers its RPCs on its first Tick
            return world;
        }

        /// <summary>
        /// Advanced portals stand on the x axis at z = 0; Wood puts game portals at z = 5 with a
        /// tag, which is what the game pairs them by.
        /// </summary>
        private static GameObject Ours(float x, float yaw = 0f) => World.Build(new Vector3(x, 0f, 0f), yaw);

        private static GameObject Wood(float x, string tag)
        {
            var portal = World.Build(new Vector3(x, 0f, 5f), 0f, "portal_wood");
            // The game pairs two portals that share a tag on its own timer, which the tests wait
            // out with World.Seconds(6).
            World.Zdo(portal).Set(ZDOVars.s_tag, tag);
            return portal;
        }

        private static ZDOID Id(GameObject piece) => World.Zdo(piece).m_uid;
        /// <summary>
        /// Target reads the plugin's own destination key, Link the game's portal connection; a link
        /// to a game portal sets both.
        /// </summary>
        private static ZDOID Target(GameObject piece) => World.Zdo(piece).GetZDOID(TargetKey);
        private static ZDOID Link(GameObject piece) => World.Zdo(piece).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

        /// <summary>
        /// Every request starts with the asking portal's ZDOID, followed by the request's own
        /// fields.
        /// </summary>
        private static void Send(string rpc, GameObject piece, System.Action<ZPackage> rest)
        {
            var pkg = new ZPackage();
            pkg.Write(Id(piece));
            rest(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(rpc, pkg);
        }

        private static void Choose(GameObject piece, GameObject target) =>
            Send("AP_PortalSet", piece, p => p.Write(target != null ? Id(target) : ZDOID.None));

        private static void Name(GameObject piece, string name) => Send("AP_PortalName", piece, p => p.Write(name));

        /// <summary>
        /// The reply holds a count, then for each entry its id, name, position, yaw, advanced flag
        /// and busy flag, read in that order.
        /// </summary>
        private static List<(ZDOID Id, string Name, Vector3 Pos, float Yaw, bool Advanced, bool Busy)> List(GameObject asking)
        {
            var got = new List<(ZDOID, string, Vector3, float, bool, bool)>();
            // The handler is registered before sending, and the list is returned right after
            // sending, so the reply has already been read in by then.
            ZRoutedRpc.instance.Register<ZPackage>("AP_PortalListReply", (sender, pkg) =>
            {
                for (var n = pkg.ReadInt(); n > 0; n--)
                    got.Add((pkg.ReadZDOID(), pkg.ReadString(), pkg.ReadVector3(), pkg.ReadSingle(), pkg.ReadBool(), pkg.ReadBool()));
            });
            Send("AP_PortalList", asking, p => { });
            return got;
        }

        // the game's private Game.ConnectPortals / Game.SetConnection, where the game would call them
        private static void GameCall(string method, params object[] args) =>
            AccessTools.Method(typeof(Game), method).Invoke(Game.instance, args);

        [Fact]
        public void TheAskingPortalGetsTheGamesPortalsThenAdvancedOnes()
        {
            using var world = Start();
            var asking = Ours(0f);
            var other = Ours(10f, 90f);
            var wood = Wood(20f, "Home");
            var list = List(asking);
            // Game portals come first, then advanced ones; the asking portal a is left out.
            Assert.Equal(new[] { Id(wood), Id(other) }, list.Select(e => e.Id));
            Assert.Equal(("Home", false), (list[0].Name, list[0].Advanced));
            Assert.Equal(("Advanced Portal", new Vector3(10f, 0f, 0f), true, false),
                (list[1].Name, list[1].Pos, list[1].Advanced, list[1].Busy));
            // Yaw is compared to three decimals rather than exactly.
            Assert.Equal(90f, list[1].Yaw, 3);
        }

        [Fact]
        public void TheAskingPortalIsNeverListedAndLinkedOnesAreBusy()
        {
            using var world = Start();
            var (a, b, c) = (Ours(0f), Ours(10f), Ours(20f));
            var (g, h) = (Wood(30f, "x"), Wood(40f, "x"));
            World.Seconds(6); // the game pairs g and h
            Choose(b, c);
            var busy = List(a).ToDictionary(e => e.Id, e => e.Busy);
            Assert.False(busy.ContainsKey(Id(a)));
            Assert.True(busy[Id(b)] && busy[Id(c)] && busy[Id(g)] && busy[Id(h)]);
            // c leads to b itself, so b sees it free
            Assert.False(List(b).Single(e => e.Id == Id(c)).Busy);
        }

        [Fact]
        public void LinkingToAnUnlinkedAdvancedPortalLeadsBack()
        {
            using var world = Start();
            var (a, b) = (Ours(0f), Ours(10f, 90f));
            Name(b, "Beta");
            Choose(a, b);
            var (za, zb) = (World.Zdo(a), World.Zdo(b));
            // Linking a to b stores b's id, position, exit distance and name on a; b, unlinked
            // until now, gets a back with a's default name.
            Assert.Equal((Id(b), new Vector3(10f, 0f, 0f), OwnExit, "Beta"),
                (Target(a), za.GetVec3(PosKey, Vector3.zero), za.GetFloat(ExitKey), za.GetString(TargetNameKey)));
            Assert.Equal(90f, za.GetFloat(YawKey), 3);
            Assert.Equal((Id(a), Vector3.zero, OwnExit, "Advanced Portal"),
                (Target(b), zb.GetVec3(PosKey, Vector3.one), zb.GetFloat(ExitKey), zb.GetString(TargetNameKey)));
            // a leads elsewhere: b no longer leads back to it
            Choose(a, Ours(20f));
            Assert.True(Target(b).IsNone());
        }

        [Fact]
        public void ABusyTargetIsRefusedWithAMessageToTheSender()
        {
            using var world = Start();
            var (a, b, c) = (Ours(0f), Ours(10f), Ours(20f));
            Choose(b, c);
            // c already leads to b, so a's choice is refused: a stays unlinked and c keeps b.
            Choose(a, c);
            Assert.True(Target(a).IsNone());
            Assert.Equal(Id(b), Target(c));
            Assert.Contains("That portal is already connected to another portal.", MessageHud.instance.m_messages);
        }

        [Fact]
        public void ALinkedAdvancedTargetKeepsItsOwnDestination()
        {
            using var world = Start();
            var (a, b, away) = (Ours(0f), Ours(10f), Ours(20f));
            Choose(b, away);
            var awayId = Id(away);
            Object.DestroyImmediate(away); // gone, so b counts as free until the next check
            Choose(a, b);
            Assert.Equal(Id(b), Target(a));
            // b already had a destination, so a's link is one way: b keeps away's id even though
            // away is gone.
            Assert.Equal(awayId, Target(b));
        }

        [Fact]
        public void AGamePortalIsPairedBackWithItsTagOrStaysOneWayWhilePairedElsewhere()
        {
            using var world = Start();
            // The exit distance of the game's wooden prefab is copied onto a link to a game
            // portal, so 3 shows up on a.
            ZNetScene.instance.GetPrefab("portal_wood").GetComponent<TeleportWorld>().m_exitDistance = 3f;
            var (a, b) = (Ours(0f), Ours(10f));
            var (home, x1, x2) = (Wood(20f, "Home"), Wood(30f, "x"), Wood(40f, "x"));
            World.Seconds(6); // the game pairs x1 and x2
            Object.DestroyImmediate(x2); // x1 still holds its pairing, to a portal now gone
            Choose(a, home);
            Choose(b, x1);
            Assert.Equal((Id(home), Id(a), "Home", 3f),
                (Link(a), Link(home), World.Zdo(a).GetString(ZDOVars.s_tag), World.Zdo(a).GetFloat(ExitKey)));
            Assert.Equal(Id(x1), Target(b));
            // x1 is still paired with the destroyed x2, so b leads to x1 one way only.
            Assert.True(Link(b).IsNone());
            Assert.NotEqual(Id(b), Link(x1));
            Game.instance.enabled = false; // only the server's check: it drops the dead pairing and pairs back
            World.Seconds(16);
            // The server's check drops x1's dead pairing and pairs it back with b.
            Assert.Equal(Id(b), Link(x1));
        }

        [Fact]
        public void NoDestinationUnlinksBothSides()
        {
            using var world = Start();
            var (a, b, c, home) = (Ours(0f), Ours(10f), Ours(20f), Wood(30f, "Home"));
            Choose(a, b);
            Choose(c, home);
            Choose(a, null);
            Choose(c, null);
            Assert.True(Target(a).IsNone() && Target(b).IsNone() && Target(c).IsNone());
            Assert.True(Link(c).IsNone() && Link(home).IsNone());
            // The "?" default shows the target name was stored as empty rather than left unset.
            Assert.Equal("", World.Zdo(a).GetString(TargetNameKey, "?"));
        }

        [Fact]
        public void TheServerStoresAPortalsName()
        {
            using var world = Start();
            var (a, b) = (Ours(0f), Ours(10f));
            Name(b, "North gate");
            Assert.Equal("North gate", World.Zdo(b).GetString(NameKey));
            Assert.Equal("North gate", List(a).Single().Name);
        }

        [Fact]
        public void ANameOverFortyCharactersIsCut()
        {
            using var world = Start();
            var a = Ours(0f);
            Name(a, new string('n', 45));
            // Forty-five characters go in and the first forty are stored.
            Assert.Equal(new string('n', 40), World.Zdo(a).GetString(NameKey));
        }

        [Fact]
        public void APortalWhoseDestinationIsDestroyedIsShutByTheNextCheck()
        {
            using var world = Start();
            var (a, b) = (Ours(0f), Ours(10f));
            Choose(a, b);
            Object.Destroy(b);
            World.Seconds(16);
            Assert.True(Target(a).IsNone());
            // Destroy takes effect at the end of the frame; sixteen seconds later the server's
            // check has cleared a's target and logged why.
            Assert.Contains("its destination is gone, the portal is shut", world.Log);
        }

        [Fact]
        public void TheGameMayNotDisconnectItsPortalFromTheAdvancedPortalLeadingToIt()
        {
            using var world = Start();
            var (a, home, x1, x2) = (Ours(0f), Wood(10f, "Home"), Wood(20f, "x"), Wood(30f, "x"));
            World.Seconds(6); // the game pairs x1 and x2
            Choose(a, home);
            // On home, which a leads to, the game's SetConnection leaves the pairing in place; on
            // x1, which the game paired itself, it goes through.
            GameCall("SetConnection", World.Zdo(home), ZDOID.None, false);
            GameCall("SetConnection", World.Zdo(x1), ZDOID.None, false);
            Assert.Equal(Id(a), Link(home));
            Assert.True(Link(x1).IsNone()); // its own pairs the game still undoes
        }

        [Fact]
        public void ALostPairingIsRestoredBeforeTheGamePairsAndByTheNextCheck()
        {
            using var world = Start();
            var (a, home) = (Ours(0f), Wood(10f, "Home"));
            Choose(a, home);
            var stray = Wood(20f, "Home"); // the game would pair it with home were home free
            World.Zdo(home).SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            // The game's pairing runs right after home's link is cleared, yet home ends up linked
            // to a again and stray stays unpaired, so the link is restored before the game pairs.
            GameCall("ConnectPortals");
            Assert.Equal((Id(a), ZDOID.None), (Link(home), Link(stray)));
            Game.instance.enabled = false; // from here on only the server's check
            World.Zdo(home).SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            World.Seconds(16);
            Assert.Equal(Id(a), Link(home));
        }
    }
}
