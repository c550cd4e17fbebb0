// J1 to J4: the plugin loading, registering its piece, releasing it and its unlock rule.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AdvancedPortal.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Counts only methods whose patch owners include the plugin's Harmony id, so patches made
        /// under any other id, such as the "test.refuse" one below, never change the number.
        /// </summary>
        private static List<MethodBase> Patched() => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(AdvancedPortalPlugin.Id)).ToList();

        /// <summary>
        /// Reads the Hammer item's build list and keeps the entries named like the portal prefab; p
        /// != null uses Unity's equality, so entries whose objects were destroyed are skipped as
        /// well.
        /// </summary>
        private static List<GameObject> HammerPortals() => ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>()
            .m_itemData.m_shared.m_buildPieces.m_pieces.Where(p => p != null && p.name == AdvancedPortals.PrefabName).ToList();

        [Fact]
        public void LoadAppliesEveryPatchAndDestroyTakesThemOff()
        {
            using var world = new World(false);
            Assert.Contains("Advanced Portal 1.0.0 loaded.", world.Log);
            // Nine is the plugin's full set of patched methods; the next test expects eight when
            // one patch class is refused.
            Assert.Equal(9, Patched().Count);

            // Unity's Destroy takes effect at the end of the frame, so the frame below must run
            // before the plugin's teardown shows as all nine patches gone.
            UnityEngine.Object.Destroy(world.Plugin.gameObject);
            EngineLoop.Frame();
            Assert.Empty(Patched());
        }

        /// <summary>
        /// Used as a Harmony prefix on PatchClassProcessor.Patch: it reads the private
        /// containerType field to see which patch class is being applied and throws only for
        /// EscapePatch, so every other class passes through.
        /// </summary>
        private static void RefuseEscapePatch(PatchClassProcessor __instance)
        {
            if (Traverse.Create(__instance).Field<Type>("containerType").Value == typeof(AdvancedPortals.EscapePatch))
            {
                throw new InvalidOperationException("refused");
            }
        }

        [Fact]
        public void AFailingPatchClassIsLoggedAndTheRestStillApply()
        {
            // A separate Harmony id keeps this prefix out of Patched(), whose owner filter counts
            // only the plugin's id.
            var refuse = new Harmony("test.refuse");
            refuse.Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                new HarmonyMethod(typeof(LoadTests), nameof(RefuseEscapePatch)));
            try
            {
                using var world = new World(false);
                // The log names the class that failed and the count drops from nine to eight, so
                // one failing class stops neither the load nor the other classes.
                Assert.Contains("Patch EscapePatch failed", world.Log);
                Assert.Equal(8, Patched().Count);
            }
            finally
            {
                // Kept in finally so the refusing prefix comes off even when an assertion fails;
                // left on, it would go on refusing EscapePatch in every later test in the same
                // process.
                refuse.UnpatchAll(refuse.Id);
            }
        }

        [Fact]
        public void TheSceneRegistersThePortalPiece()
        {
            using var world = new World();
            GameObject portal = ZNetScene.instance.GetPrefab(AdvancedPortals.PrefabName);
            Assert.NotNull(portal);
            Assert.Contains(portal, world.Scene.m_prefabs);
            // Assert.Single returns the one hammer entry, so this checks that the portal is in the
            // hammer exactly once and that it is the very prefab the scene holds.
            Assert.Same(portal, Assert.Single(HammerPortals()));
            Assert.Contains("Advanced Portal registered (hammer, Misc tab).", world.Log);

            Assert.NotNull(portal.transform.Find("visual").GetComponent<MeshRenderer>());
            Assert.NotNull(portal.transform.Find("collider").GetComponent<MeshCollider>().sharedMesh);
            Transform membrane = portal.transform.Find("membrane");
            // The membrane starts inactive on the prefab; the piece tests show it switched on only
            // once the portal is linked.
            Assert.False(membrane.gameObject.activeSelf);
            Assert.NotNull(membrane.Find("vortex a").GetComponent<MeshFilter>());
            Assert.NotNull(membrane.Find("vortex b").GetComponent<MeshFilter>());
            Assert.NotNull(membrane.Find("light").GetComponent<Light>());
            Transform door = portal.transform.Find("door");
            Assert.True(door.GetComponent<BoxCollider>().isTrigger);
            Assert.NotNull(door.GetComponent<AdvancedPortalDoor>());

            Piece piece = portal.GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
            Assert.Equal(new[] { "Guck", "Thistle", "SurtlingCore", "FineWood", "Stone", "Ectoplasm" },
                piece.m_resources.Select(r => r.m_resItem.name));
            // Health is read from the game's wooden portal rather than fixed, so the doubling
            // holds whatever that prefab is set to; Assert.Single also requires exactly one
            // WearNTear on the piece.
            float woodHealth = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<WearNTear>().m_health;
            Assert.Equal(woodHealth * 2f, Assert.Single(portal.GetComponents<WearNTear>()).m_health);
        }

        [Fact]
        public void MissingPartsOfTheGameAreLeftOutOrAssumed()
        {
            // The names given to World are parts of the game absent for this run: without
            // Ectoplasm the recipe is cut from six items to five, and without portal_wood its
            // health falls back to the assumed 400, doubled to 800.
            using (var world = new World("Ectoplasm", "portal_wood"))
            {
                Piece piece = ZNetScene.instance.GetPrefab(AdvancedPortals.PrefabName).GetComponent<Piece>();
                Assert.Equal(5, piece.m_resources.Length);
                Assert.Contains("requirement Ectoplasm not found, left out.", world.Log);
                Assert.Equal(800f, piece.GetComponent<WearNTear>().m_health);
                Assert.Contains("400 assumed", world.Log);
            }

            // Without stone_wall_1x1 the whole registration fails: the log reports it and no
            // portal prefab exists, yet the game's own portal_wood still builds, so the failure
            // stays inside the plugin.
            using (var world = new World("stone_wall_1x1"))
            {
                Assert.Contains("Advanced Portal registration failed", world.Log);
                Assert.Null(ZNetScene.instance.GetPrefab(AdvancedPortals.PrefabName));
                Assert.NotNull(World.Build(Vector3.zero, 0f, "portal_wood"));
            }
        }

        [Fact]
        public void WithCoahLoadedTheHammerStaysWithoutThePortal()
        {
            using var world = new World(false);
            // The "coah" entry is put into BepInEx's Chainloader before the scene wakes, so
            // registration sees it: the prefab is still made, but it is kept out of the hammer.
            Chainloader.PluginInfos["coah"] = new PluginInfo { Metadata = new BepInPlugin("coah", "COAH", "1.0.0") };
            LocalGame.WakeScene();
            Assert.NotNull(ZNetScene.instance.GetPrefab(AdvancedPortals.PrefabName));
            Assert.Empty(HammerPortals());
            Assert.Contains("not in the hammer: COAH is installed", world.Log);
        }

        [Fact]
        public void DestroyingTheSceneReleasesEverythingAndANewSceneRegistersOnce()
        {
            using var world = new World();
            // Copied now, so that after teardown each object can still be checked; Unity's ==
            // reports a destroyed object as null.
            List<UnityEngine.Object> owned = Assets.Owned.ToList();
            GameObject storage = Assets.Storage;
            Assert.NotEmpty(owned);

            // the game's prefabs are assets that outlive the scene, so they are kept for the next
            Transform prefabs = world.Scene.transform.Find("_GamePrefabs");
            // Destroying a GameObject destroys its children too, so the prefabs are detached first
            // to survive into the next scene.
            prefabs.SetParent(null, false);
            UnityEngine.Object.Destroy(world.Scene.gameObject);
            EngineLoop.Frame();
            Assert.All(owned, o => Assert.True(o == null));
            Assert.True(storage == null);

            // The new scene object is made inactive so that m_prefabs can be filled before the
            // component's Awake; Awake then runs on SetActive(true), with the prefabs already in
            // place.
            var next = new GameObject("_ZNetScene");
            next.SetActive(false);
            ZNetScene scene = next.AddComponent<ZNetScene>();
            // The != null filter drops every entry destroyed with the old scene, which leaves the
            // new scene to register the portal again; Assert.Single then shows it lands in the
            // hammer once, not twice.
            scene.m_prefabs.AddRange(world.Scene.m_prefabs.Where(p => p != null));
            next.SetActive(true);
            Assert.Single(HammerPortals());
        }

        [Fact]
        public void ThePortalIsKnownOnlyWithTheWorkbenchAtLevelFive()
        {
            using var world = new World();
            Piece piece = ZNetScene.instance.GetPrefab(AdvancedPortals.PrefabName).GetComponent<Piece>();
            // m_knownStations maps a station to the level the player knows it at: level 4 does not
            // unlock the portal, while level 5 does.
            world.Player.m_knownStations["$piece_workbench"] = 4;
            Assert.False(world.Player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
            world.Player.m_knownStations["$piece_workbench"] = 5;
            Assert.True(world.Player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
        }
    }
}
