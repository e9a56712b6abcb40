// Stand-in for Valheim's assembly_valheim: creatures and the player (Character, Humanoid, Player):
// health and death, inventory and equipment, building, crafting, interaction and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 25f;
    public float m_maxHealth = 25f;

    protected bool m_dead;

    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;

    /// <summary>Health at or below zero kills the character.</summary>
    public void SetHealth(float health)
    {
        m_health = Mathf.Min(health, m_maxHealth);
        if (m_health <= 0f && !m_dead)
        {
            m_health = 0f;
            m_dead = true;
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        Console.WriteLine("[Character] " + m_name + " murió.");
    }

    /// <summary>Shown only for the local player.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Messages to any character other than the local player are dropped in this stub; in
        // Valheim the Player override sends them to that player's client over an RPC.
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private readonly Dictionary<string, ItemDrop.ItemData> m_slots = new Dictionary<string, ItemDrop.ItemData>();

    public Inventory GetInventory() => m_inventory;

    private static string SlotOf(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            // A two-handed weapon takes only the right slot in this stub, so a shield or bow in
            // the left slot stays equipped; Valheim empties both hands for it.
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return "right";
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
                return "left";
            default:
                return item.m_shared.m_itemType.ToString();
        }
    }

    public ItemDrop.ItemData GetRightItem() => m_slots.TryGetValue("right", out ItemDrop.ItemData item) ? item : null;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && m_slots.Values.Contains(item);
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        string slot = SlotOf(item);
        if (m_slots.TryGetValue(slot, out ItemDrop.ItemData old)) UnequipItem(old);
        m_slots[slot] = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        foreach (string slot in m_slots.Where(p => p.Value == item).Select(p => p.Key).ToList()) m_slots.Remove(slot);
        item.m_equipped = false;
    }

    /// <summary>Equips or unequips an equippable item, eats food, and refuses anything else.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f)
        {
            // Food heals at once by m_food here, capped at m_maxHealth; in Valheim eating raises
            // maximum health and stamina for the food's duration instead.
            SetHealth(m_health + item.m_shared.m_food);
            inventory.RemoveItem(item, 1);
            Message(MessageHud.MessageType.Center, "$msg_ate " + item.m_shared.m_name);
            return;
        }
        Message(MessageHud.MessageType.Center, "$msg_cantuseitem");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName = "Vikingo";
    /// <summary>Where TryPlacePiece puts a piece (the host sets it, as the ghost would).</summary>
    public Vector3 m_placementPosition;
    public Quaternion m_placementRotation = Quaternion.identity;

    private Piece m_selectedPiece;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    /// <summary>Building is on while a tool with a piece table is in the right hand.</summary>
    public bool InPlaceMode()
    {
        ItemDrop.ItemData right = GetRightItem();
        return right != null && right.m_shared.m_buildPieces;
    }

    public PieceTable GetBuildPieces()
    {
        ItemDrop.ItemData right = GetRightItem();
        return right != null ? right.m_shared.m_buildPieces : null;
    }

    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;

    public Piece GetSelectedPiece() => InPlaceMode() ? m_selectedPiece : null;

    /// <summary>Places the piece at the placement position with this player as its creator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        // Only ward access is checked here: unlike Valheim, there is no placement check, no
        // requirement check and no resource cost.
        if (!piece) return false;
        if (!PrivateArea.CheckAccess(m_placementPosition)) return false;
        GameObject go = Instantiate(piece.gameObject, m_placementPosition, m_placementRotation);
        Piece placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        PrivateArea area = go.GetComponent<PrivateArea>();
        if (area) area.Setup(GetPlayerName());
        Console.WriteLine("[Player] Colocó " + ZNetView.GetPrefabName(go.name) + " en " + m_placementPosition + ".");
        return true;
    }

    private static T FindInParents<T>(GameObject go) where T : class
    {
        for (Transform t = go ? go.transform : null; t != null; t = t.parent)
        {
            T found = t.GetComponents<Component>().OfType<T>().FirstOrDefault();
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Uses the Interactable of the object or of its parents.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = FindInParents<Interactable>(go);
        return interactable != null && !IsDead() && interactable.Interact(this, hold, alt);
    }

    /// <summary>What the hover tooltip of the object shows.</summary>
    public string GetHoverText(GameObject go)
    {
        Hoverable hoverable = FindInParents<Hoverable>(go);
        return hoverable != null ? hoverable.GetHoverText() : "";
    }

    public bool HaveRequirements(Piece.Requirement[] resources, int amountMultiplier = 1)
    {
        return resources.All(r => !r.m_resItem
            || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amountMultiplier);
    }

    /// <summary>The recipe's station is in range (if it needs one) and the inventory holds its resources.</summary>
    public bool CanCraft(Recipe recipe)
    {
        if (!recipe || !recipe.m_enabled || !recipe.m_item) return false;
        if (recipe.m_craftingStation
            && !CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position)) return false;
        return HaveRequirements(recipe.m_resources);
    }

    /// <summary>Takes the resources and adds the crafted item.</summary>
    public bool Craft(Recipe recipe)
    {
        if (!CanCraft(recipe))
        {
            Message(MessageHud.MessageType.Center, recipe && recipe.m_craftingStation
                && !CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position)
                ? "$msg_missingstation" : "$msg_missingrequirement");
            return false;
        }
        ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
        item.m_stack = recipe.m_amount;
        item.m_quality = 1;
        item.m_dropPrefab = recipe.m_item.gameObject;
        if (!m_inventory.CanAddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }
        foreach (Piece.Requirement r in recipe.m_resources.Where(r => r.m_resItem))
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        m_inventory.AddItem(item);
        Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + item.m_shared.m_name, item.m_stack);
        return true;
    }

    protected override void OnDeath()
    {
        // A player's death in this stub only hides the inventory window and shows a message; in
        // Valheim it also leaves a tombstone holding the inventory.
        base.OnDeath();
        if (InventoryGui.instance && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}
