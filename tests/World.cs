// A fresh local game for each test: the stand-in game with this machine as its server, the plugin
// loaded as BepInEx loads it and the scene woken; the plugin's log is read from the console.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedPortal.Tests
{
    public sealed class World : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public readonly Player Player;
        public readonly AdvancedPortalPlugin Plugin;
        public readonly ZNetScene Scene;

        public World(params string[] without) : this(true, without)
        {
        }

        public World(bool wake, params string[] without)
        {
            EngineLoop.DestroyAll();
            Chainloader.PluginInfos.Clear();
            Console.SetOut(log);
            Player = LocalGame.Start();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<AdvancedPortalPlugin>();
            if (wake)
            {
                Scene = LocalGame.WakeScene(without);
            }
        }

        public string Log => log.ToString();

        public static GameObject Build(Vector3 position, float yaw = 0f, string prefab = AdvancedPortals.PrefabName)
        {
            return LocalGame.Build(prefab, position, Quaternion.Euler(0f, yaw, 0f));
        }

        public static ZDO Zdo(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();

        // frames of one second each, so that the server's 15-second check comes round
        public static void Seconds(int count) => EngineLoop.Frames(count, 1f);

        public void Dispose()
        {
            EngineLoop.DestroyAll();
            Console.SetOut(console);
        }
    }
}
