// Stand-in for Valheim's world classes (assembly_valheim, global namespace): Character, Humanoid
// and Player (inventory, custom data, using, eating, equipping and dropping items, centre
// messages), Container (inventory kept in its ZDO, opened through InventoryGui, access rules),
// build pieces with usage flags, wards (PrivateArea), tombstones, ships and carts, MessageHud,
// the console (Terminal), TextInput and PlayerController. Only members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    // Dungeon and cave interiors stand high above the world, as in the game.
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    public List<ItemDrop.ItemData> m_equipped = new();
    // Patched by mods: never inlined into Player.Awake.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void Awake() { base.Awake(); }
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_equipped.Contains(item);

    /// <summary>
    /// This stub ignores triggerEquipEffects and unequips only items of the same ItemType, while
    /// the game also clears conflicting hand slots, such as the shield when a two-handed weapon is
    /// equipped.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        foreach (var other in m_equipped.Where(e => e.m_shared.m_itemType == item.m_shared.m_itemType).ToList()) UnequipItem(other, false);
        item.m_equipped = true; m_equipped.Add(item);
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_equipped.Remove(item)) return;
        item.m_equipped = false;
    }

    // Right-click use: eats a consumable, toggles an equipable (taken into the own inventory first).
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) { UnequipItem(item); return; }
            if (inventory != m_inventory)
            {
                if (!m_inventory.CanAddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return; }
                inventory.RemoveItem(item);
                if (!m_inventory.AddItem(item)) return;
            }
            EquipItem(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
    }
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) => false;

    // Drops the amount next to the humanoid as an ItemDrop in the world.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null || item.m_shared.m_questItem || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + new Vector3(0, 0, 1), Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public partial class ItemDrop
{
    /// <summary>
    /// This stub builds a bare GameObject named after the prefab, while the game instantiates the
    /// drop prefab itself, so this drop has no model, physics or ZNetView.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount; drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new();
    public List<ItemDrop.ItemData> m_foods = new();
    protected override void Awake() { base.Awake(); }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public long GetPlayerID() => m_playerID;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    /// <summary>
    /// The body is empty in this stub, while the game removes queued equip actions for the item.
    /// </summary>
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    // Food needs a free food slot and may not be eaten again while it lasts.
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (item.m_shared.m_food > 0f && (m_foods.Count >= 3 || m_foods.Any(f => f.m_shared.m_name == item.m_shared.m_name)))
        {
            Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        return true;
    }
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        // Eaten food stays in m_foods for good in this stub, while in the game it runs out over
        // time and frees its slot.
        if (item.m_shared.m_food > 0f) { var eaten = item.Clone(); eaten.m_stack = 1; m_foods.Add(eaten); }
        inventory.RemoveItem(item, 1);
        return true;
    }
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    // Every shown message goes here; the host prints them.
    public static Action<MessageType, string> Listener = (t, m) => Console.WriteLine($"[{t}] {m}");
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Listener(type, Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));
}

public sealed class Piece : MonoBehaviour
{
    [Flags]
    public enum UsageTagFlags { None = 0, Building = 1, Floor = 2, Wall = 4, Roof = 8, Architecture = 16, Doors = 32, Stairs = 64, Storage = 128, Crafting = 256, Furniture = 512 }
    public string m_name = "";
    public UsageTagFlags m_usage;
    public long m_creator;
    public long GetCreator() => m_creator;
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;
    public uint m_lastRevision = uint.MaxValue;
    Inventory m_inventory;
    Piece m_piece;
    bool m_loading;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }
    void Update() => CheckForChanges();
    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        var player = character as Player;
        if (player == null) return false;
        if (!CheckAccess(player.GetPlayerID())) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (player == Player.m_localPlayer) InventoryGui.instance?.Show(this);
        return true;
    }

    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || (m_piece != null ? m_piece.GetCreator() == playerID : m_privacy != PrivacySetting.Private);

    // Reloads the inventory when the ZDO's data changed since it was last read or written here.
    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
    }
    /// <summary>
    /// The body is empty in this stub, while the game switches the chest's open and closed visuals.
    /// </summary>
    public void UpdateUseVisual() { }

    void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Save();
    }
    void Save()
    {
        var pkg = new ZPackage(); m_inventory.Save(pkg);
        var zdo = m_nview.GetZDO(); zdo.Set(ZDOVars.s_items, pkg.GetArray()); m_lastRevision = zdo.DataRevision;
    }
    void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
        m_lastRevision = zdo.DataRevision;
        if (bytes == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(bytes)); }
        finally { m_loading = false; }
    }
}

// A ward: inside its radius only its creator and the permitted players get access while it is on.
public sealed class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_creator;
    public List<long> m_permitted = new();
    void Awake() { m_allAreas.Add(this); }
    void OnDestroy() { m_allAreas.Remove(this); }
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(new Vector3(point.x, 0, point.z), new Vector3(transform.position.x, 0, transform.position.z)) < m_radius + radius;
    /// <summary>
    /// This stub ignores flash and wardCheck and shows no shield flash or message, unlike the game.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (var area in m_allAreas)
            if (area != null && area.m_enabled && area.gameObject.activeInHierarchy && area.IsInside(point, radius) && area.m_creator != me && !area.m_permitted.Contains(me))
                return false;
        return true;
    }
}

public sealed class TombStone : MonoBehaviour { }
public sealed class Ship : MonoBehaviour { }
public sealed class Vagon : MonoBehaviour { }

public class Terminal : MonoBehaviour
{
    // Every console line goes here; the host prints them.
    public static Action<string> Listener = Console.WriteLine;
    public void AddString(string text) => Listener(text);
}

public static class TextInput
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public sealed class PlayerController : MonoBehaviour
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool TakeInput(bool look = false) => !InventoryGui.IsVisible() || look;
}
