// Stand-in for Valheim's item classes (assembly_valheim, global namespace): ItemDrop and its
// ItemData/SharedData, the Inventory grid with the game's rules (stacking onto partial stacks
// first, then the first empty slot; moves, swaps and Save/Load through ZPackage), ObjectDB and
// Localization filled by the host from its item table. Only members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_questItem;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_food;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
        public bool IsEquipable() => m_shared.m_itemType is ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Hands or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch or ItemType.Utility or ItemType.Trinket or ItemType.Attach_Atgeir;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max <= 0 ? 1f : Mathf.Clamp01(m_durability / max); }
        public float GetWeight() => m_shared.m_weight * m_stack;
    }
}

public class Inventory
{
    public Action m_onChanged;
    string m_name;
    int m_width, m_height;
    List<ItemDrop.ItemData> m_inventory = new();
    float m_totalWeight;

    /// <summary>
    /// The background sprite is dropped in this stub, while the game's Inventory keeps it for its
    /// panel.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());
    public void Changed() => Changed(false, false);
    // Both flags are what the mod passes; the inventory recounts its weight and notifies its owner either way.
    public void Changed(bool flag1, bool flag2) { UpdateTotalWeight(); m_onChanged?.Invoke(); }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>
    /// In this stub topFirst is ignored and the scan always starts at the top row, while the game
    /// scans from the bottom row up when it is false.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_worldLevel == b.m_worldLevel && (a.m_shared.m_maxQuality <= 1 || a.m_quality == b.m_quality);
    ItemDrop.ItemData FindFreeStackItem(ItemDrop.ItemData like) =>
        m_inventory.FirstOrDefault(i => i != like && Stackable(i, like) && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = GetEmptySlots() * item.m_shared.m_maxStackSize;
        if (item.m_shared.m_maxStackSize > 1)
            free += m_inventory.Where(i => Stackable(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return free >= stack;
    }

    // Fills partial stacks of the same item first, then takes the first empty slot; on failure the
    // item keeps what did not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool result = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                var partial = FindFreeStackItem(item);
                if (partial == null) break;
                int n = Math.Min(item.m_stack, partial.m_shared.m_maxStackSize - partial.m_stack);
                partial.m_stack += n; item.m_stack -= n;
            }
        }
        if (item.m_stack > 0)
        {
            var slot = FindEmptySlot(true);
            if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
            else result = false;
        }
        Changed();
        return result;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        bool result;
        if (at != null)
        {
            if (!Stackable(at, item)) return false;
            int n = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (n <= 0) return false;
            at.m_stack += n; item.m_stack -= n;
            result = n == amount;
        }
        else
        {
            var copy = item.Clone(); copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy); item.m_stack -= amount;
            result = true;
        }
        Changed();
        return result;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || !fromInventory.ContainsItem(item)) return false;
        if (fromInventory == this && GetItemAt(x, y) == item) return true;
        bool result = AddItem(item, amount, x, y);
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed(); Changed();
        return result;
    }
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        Changed(); fromInventory.Changed();
    }
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToList())
            if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        Changed(); fromInventory.Changed();
    }
    // Moves the stackable items that this inventory already holds onto its partial stacks.
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (var item in fromInventory.m_inventory.ToList())
        {
            if (item.m_shared.m_maxStackSize <= 1 || !m_inventory.Any(i => Stackable(i, item))) continue;
            int before = item.m_stack;
            while (item.m_stack > 0)
            {
                var partial = FindFreeStackItem(item);
                if (partial == null) break;
                int n = Math.Min(item.m_stack, partial.m_shared.m_maxStackSize - partial.m_stack);
                partial.m_stack += n; item.m_stack -= n;
            }
            moved += before - item.m_stack;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        Changed(); fromInventory.Changed();
        if (message && moved > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
        return moved;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos); pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel); pkg.Write(i.m_pickedUp);
        }
    }
    // Rebuilds the items from their prefabs in ObjectDB; an unknown prefab is left out.
    public void Load(ZPackage pkg)
    {
        // This stub reads the format version and throws it away, then reads one fixed field
        // layout, while the game picks the fields to read by that version so older saves still
        // load.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); var pos = pkg.ReadVector2i(); bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(); int variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>(); int c = pkg.ReadInt();
            for (int k = 0; k < c; k++) custom[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            var go = ObjectDB.instance?.GetItemPrefab(prefab);
            if (go == null) { Debug.Log("Failed to find item prefab " + prefab); continue; }
            var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go; item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize); item.m_durability = durability; item.m_gridPos = pos;
            item.m_equipped = equipped; item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = custom; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g != null && g.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(g => g != null && g.name.GetStableHashCode() == hash);
}

public sealed class Localization
{
    public static Localization instance { get; } = new();
    readonly Dictionary<string, string> _words = new();
    public void AddWord(string key, string value) => _words[key] = value;
    // Replaces each "$token" with its translation; unknown tokens stay as written.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => _words.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);
    }
}
