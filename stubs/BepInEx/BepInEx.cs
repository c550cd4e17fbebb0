// Stand-in for BepInEx, the mod loader that loads this plugin into the game: the plugin
// attribute and base class, the plugin list and the log. Only what the plugin calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // A plugin is a component: the loader adds it to a game object, and Unity wakes it.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // the loaded plugins by their GUID
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    // Writes each entry to the console as "[Level  :Source] text".
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace HarmonyLib
{
    // BepInEx ships HarmonyX, whose UnpatchSelf the plugin calls; Lib.Harmony does the same
    // through UnpatchAll with the instance's id.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
