// The start: the host's part and no more. It starts the stand-in game with this machine as its
// server, loads the plugin as BepInEx does (a game object with the plugin added), wakes the
// game's scene with its prefabs and runs a few frames.
using AdvancedPortal;
using UnityEngine;

LocalGame.Start();
new GameObject("BepInEx_Manager").AddComponent<AdvancedPortalPlugin>();
LocalGame.WakeScene();
EngineLoop.Frames(10);
