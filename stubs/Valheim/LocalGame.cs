// Stand-in for the game Valheim: its own start-up, which the real game does from its scenes. Stub only: a host API for tests and examples.
using System;
using UnityEngine;

public static class LocalGame
{
    // Makes a local game in which this machine is the server, and spawns the local player at the origin.
    public static Player Start()
    {
        new ZDOMan();
        new ZRoutedRpc();
        _ = Localization.instance;

        var root = new GameObject("_Game");
        root.AddComponent<ZNet>();
        root.AddComponent<Game>();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<RandEventSystem>();
        root.AddComponent<MessageHud>();
        root.AddComponent<TextInput>();
        root.AddComponent<Menu>();
        root.AddComponent<GameCamera>();
        root.AddComponent<InventoryGui>();

        ZRoutedRpc.instance.Register<int, string>("ShowMessage", (sender, type, text) =>
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage((MessageHud.MessageType)type, text);
            }
        });

        var playerObject = new GameObject("Player");
        playerObject.transform.position = Vector3.zero;
        CapsuleCollider capsule = playerObject.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        Player player = playerObject.AddComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    // Makes the game's prefabs (all but those named in without) under an inactive holder, then wakes
    // the ZNetScene with m_prefabs already filled.
    public static ZNetScene WakeScene(params string[] without)
    {
        var sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        var holder = new GameObject("_GamePrefabs");
        holder.SetActive(false);
        holder.transform.SetParent(sceneObject.transform, false);
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(GamePrefabs.Make(holder.transform, without));
        sceneObject.SetActive(true);
        return scene;
    }

    // A piece built in the world: a copy of the prefab, whose ZNetView wakes and gets its ZDO.
    public static GameObject Build(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            throw new InvalidOperationException("The scene has no prefab named " + prefabName + ".");
        }
        return UnityEngine.Object.Instantiate(prefab, position, rotation);
    }
}
