/*
 * Stand-in for the game's own classes that the plug-in compiles against and patches: the player
 * with its build, resource and repair calls, pieces and their wear, items and the inventory, the
 * crafting station, the game camera, world keys and effects. None of the game's code is here; each
 * member does the plain work its callers expect. Methods that Harmony patches are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public enum RequirementMode
    {
        CanBuild = 0
    }

    public enum MessageType
    {
        TopLeft = 1
    }

    private const float WalkSpeed = 4f;
    private const float RunSpeed = 8f;
    public static Player m_localPlayer;
    public GameObject m_placementGhost;
    public float m_maxPlaceDistance = 8f;
    public bool m_noPlacementCost;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    /// <summary>The selected piece of the equipped build tool; null without one.</summary>
    public Piece GetSelectedPiece()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            if (item.m_shared.m_buildPieces != null)
            {
                return item.m_shared.m_buildPieces.m_selectedPiece;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks along movedir turned by the camera's heading, then places the selected piece at the
    /// ghost on attack when it is in reach and affordable.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        float heading = GameCamera.instance != null ? GameCamera.instance.m_yaw : 0f;
        transform.position += Quaternion.Euler(0f, heading, 0f) * movedir * ((run ? RunSpeed : WalkSpeed) * Time.deltaTime);
        Piece piece = GetSelectedPiece();
        if (!attack || piece == null || m_placementGhost == null)
        {
            return;
        }

        Transform ghost = m_placementGhost.transform;
        if ((ghost.position - transform.position).magnitude > m_maxPlaceDistance)
        {
            Message(MessageType.TopLeft, "Too far away to place " + piece.name);
        }
        else if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageType.TopLeft, "Missing materials for " + piece.name);
        }
        else
        {
            PlacePiece(piece, ghost.position, ghost.rotation, true);
            if (!m_noPlacementCost)
            {
                ConsumeResources(piece.m_resources, 0, -1, 1);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = new GameObject(piece.name + "(Clone)");
        placed.transform.position = pos;
        placed.transform.rotation = rot;
        Piece copy = placed.AddComponent<Piece>();
        copy.m_resources = piece.m_resources;
        copy.m_placeEffect = piece.m_placeEffect;
        placed.AddComponent<WearNTear>();
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (m_noPlacementCost)
        {
            return true;
        }

        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                return false;
            }
        }

        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount * multiplier);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        WearNTear wear = repairPiece.GetComponent<WearNTear>();
        Message(MessageType.TopLeft, (wear != null && wear.Repair() ? "Repaired " : "Nothing to repair on ") + repairPiece.name);
    }

    public void Message(MessageType type, string text)
    {
        Console.WriteLine("[Message] " + text);
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    /// <summary>The world key under which building this piece costs nothing.</summary>
    public string FreeBuildKey() => "nobuildcost";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class PieceTable
{
    public List<Piece> m_pieces = new List<Piece>();
    public Piece m_selectedPiece;
}

public class WearNTear : MonoBehaviour
{
    public float m_maxHealth = 100f;
    public float m_health = 100f;

    public float GetHealthPercentage() => m_health / m_maxHealth;

    /// <summary>Restores full health; false when the piece is already whole.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (m_health >= m_maxHealth)
        {
            return false;
        }

        m_health = m_maxHealth;
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Moves the item into the character's inventory and removes the drop.</summary>
    public bool Interact(Player character, bool repeat, bool alt)
    {
        character.GetInventory().AddItem(m_itemData);
        Destroy(gameObject);
        return true;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;

        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory.FindAll(item => item.m_shared.m_name == name))
        {
            count += item.m_stack;
        }

        return count;
    }

    /// <summary>Stacks onto an item of the same name, else adds it.</summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.Find(held => held.m_shared.m_name == item.m_shared.m_name);
        if (stack != null)
        {
            stack.m_stack += item.m_stack;
        }
        else
        {
            m_inventory.Add(item);
        }
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.FindAll(item => item.m_shared.m_name == name))
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
            {
                m_inventory.Remove(item);
            }
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public float m_rangeBuild = 20f;
}

/// <summary>Follows the local player from behind and above, facing the view the host turns it to.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_yaw;
    public float m_pitch;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }

        transform.rotation = Quaternion.Euler(m_pitch, m_yaw, 0f);
        transform.position = Player.m_localPlayer.transform.position + Vector3.up * 2f - transform.forward * 4f;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<string> m_globalKeys = new List<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class EffectList
{
    /// <summary>Spawns an effect object at that pose under the parent, if any.</summary>
    public GameObject Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant)
    {
        GameObject effect = new GameObject("PlaceEffect");
        effect.transform.SetParent(baseParent, false);
        effect.transform.position = basePos;
        effect.transform.rotation = baseRot;
        return effect;
    }
}
