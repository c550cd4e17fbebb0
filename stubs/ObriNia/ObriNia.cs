// Stand-in for ObriNia, the maker's shared library for its Valheim plugins: the two members
// the Advanced Portal calls, written from their callers.
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ObriNia
{
    public static class Prefabs
    {
        // puts the piece into the hammer's table when there is a table
        public static void AddToHammer(PieceTable table, GameObject prefab)
        {
            if (table == null || prefab == null || table.m_pieces.Contains(prefab)) return;
            table.m_pieces.Add(prefab);
        }
    }

    // whether COAH is loaded; it then places the maker's pieces itself
    public static class CoahTakesOver
    {
        public static bool Active => Chainloader.PluginInfos.Values.Any(p => p.Metadata != null && p.Metadata.Name == "COAH");
    }
}
