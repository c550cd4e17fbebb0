// Stand-in for the game Valheim: its characters (Character, Humanoid, Player) and the items they carry (Inventory).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Shown through MessageHud when this character is the local player; others see nothing here.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // Moves the character there at once (there is no loading of distant places here), facing rot.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsTeleportable(bool silent)
    {
        return m_inventory.IsTeleportable();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item)
    {
        m_items.Add(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_items.Remove(item);
    }

    public int CountItems(string name)
    {
        return m_items.FindAll(item => item.m_shared.m_name == name).Count;
    }

    // False while any carried item may not go through a portal.
    public bool IsTeleportable()
    {
        return m_items.TrueForAll(item => item.m_shared.m_teleportable);
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;

    private static readonly System.Random s_random = new System.Random();

    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();

    private long m_playerID;

    private void Awake()
    {
        m_playerID = s_random.Next(1, int.MaxValue) * 1000L + s_random.Next(0, 1000);
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    // IsKnown: the piece is a known recipe. CanBuild: its station is known and every resource is
    // carried in full. CanAlmostBuild: its station is known and some of every resource is carried.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown)
        {
            return m_knownRecipes.Contains(piece.m_name);
        }
        if (piece.m_craftingStation != null && !KnowStationLevel(piece.m_craftingStation.m_name, 1))
        {
            return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }
            int have = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (have < (mode == RequirementMode.CanBuild ? requirement.m_amount : 1))
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool KnowStationLevel(string name, int level)
    {
        return m_knownStations.TryGetValue(name, out int known) && known >= level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Menu.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible();
    }
}
