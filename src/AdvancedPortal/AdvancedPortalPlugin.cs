/*
 * Sets up the mod when the plugin loads: it applies each Harmony patch class one at a time, calls
 * AdvancedPortals.Tick every frame, and ties asset creation and release to the life of ZNetScene.
 * Logging goes through a shared static logger, so Log must be set before any patch or helper
 * writes to it.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace AdvancedPortal;

[BepInPlugin(Id, "Advanced Portal", Version)]
public sealed class AdvancedPortalPlugin : BaseUnityPlugin
{
    public const string Id = "welbevik.advancedportal";

    public const string Version = "1.0.0";

    internal static ManualLogSource Log;

    private Harmony harmony;

    private void Awake()
    {
        Log = Logger;
        harmony = new Harmony(Id);

        // Each class is patched on its own. If one patch throws, it is logged and the rest are
        // still applied.
        foreach (System.Type type in new[]
                 {
                     typeof(RegisterPatch), typeof(UnregisterPatch), typeof(AdvancedPortals.UnlockPatch),
                     typeof(AdvancedPortals.TakeInputPatch), typeof(AdvancedPortals.VisiblePatch),
                     typeof(AdvancedPortals.MouseCapturePatch), typeof(AdvancedPortals.EscapePatch),
                     typeof(AdvancedPortals.BeforeGamePairsPatch), typeof(AdvancedPortals.KeepOurPairPatch)
                 })
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (System.Exception e)
            {
                Log.LogError("Patch " + type.Name + " failed: " + e);
            }
        }

        Log.LogInfo("Advanced Portal " + Version + " loaded.");
    }

    private void OnDestroy()
    {
        // The null check covers the case where Awake never got as far as creating the Harmony
        // instance.
        harmony?.UnpatchSelf();
    }

    private void Update()
    {
        AdvancedPortals.Tick();
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterPatch
    {
        /// <summary>
        /// Runs after the game's ZNetScene.Awake. CreateStorage runs first, so a fresh storage
        /// object exists while Register runs. Exceptions are caught so that a failure only logs and
        /// the scene still starts.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                Assets.CreateStorage(__instance);
                AdvancedPortals.Register(__instance);
            }
            catch (System.Exception e)
            {
                Log.LogError("Advanced Portal registration failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    private static class UnregisterPatch
    {
        /// <summary>
        /// Runs before ZNetScene is destroyed. It destroys every object the mod created.
        /// </summary>
        private static void Prefix()
        {
            Assets.Release();
        }
    }
}
