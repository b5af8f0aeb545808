// Stand-in for Valheim's inventory screen (assembly_valheim, global namespace): InventoryGui with
// the player and container panels, title, Take All / Place Stacks buttons, drag item and split
// dialog, built as the game's scene holds them; InventoryGrid laying out one InventoryElement per
// slot and turning clicks into OnSelectedItem / UseItem as vanilla does; UIInputHandler and
// UIDragHandler raising their events; UITooltip and GuiBar. Only members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A left or right press on a slot reaches InventoryGrid through the UIInputHandler that Rebuild
/// wires on each element. The grid passes the slot's item, position and Shift or Ctrl modifier on
/// to InventoryGui.OnSelectedItem or OnRightClickItem. InventoryGui holds the picked-up stack in
/// m_dragGo, m_dragItem, m_dragInventory and m_dragAmount, which SetupDragItem always sets or
/// clears together, and a later press drops that stack through InventoryGrid.DropItem. While the
/// animator's visible flag is set, Update redraws both grids from their inventories every frame and
/// clears the held stack once its inventory no longer contains it.
/// </summary>
public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftDown, m_onLeftUp, m_onLeftClick, m_onRightDown, m_onRightUp, m_onRightClick;
    public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this); else if (e.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this); }
    public void OnPointerUp(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) m_onLeftUp?.Invoke(this); else if (e.button == PointerEventData.InputButton.Right) m_onRightUp?.Invoke(this); }
    public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this); else if (e.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this); }
}

public class UIDragHandler : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDropHandler
{
    public Action<UIDragHandler> m_onBeginDrag, m_onEndDrag, m_onReleasedOn;
    public void OnBeginDrag(PointerEventData e) => m_onBeginDrag?.Invoke(this);
    public void OnEndDrag(PointerEventData e) => m_onEndDrag?.Invoke(this);
    public void OnDrop(PointerEventData e) => m_onReleasedOn?.Invoke(this);
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    /// <summary>
    /// Only stores the value; the game's bar also resizes its fill to match it.
    /// </summary>
    public void SetValue(float value) => m_value = value;
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public GameObject m_selected;
    public GameObject m_dropFocus;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public bool m_used;
    public bool m_canBeDroppedOn = true;
    public Vector2i Position => m_pos;
    public void Initialize(int x, int y) => m_pos = new Vector2i(x, y);
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public List<InventoryElement> m_elements = new();
    Inventory m_inventory;
    int m_width, m_height;

    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        if (m_width != inventory.GetWidth() || m_height != inventory.GetHeight()) Rebuild(inventory.GetWidth(), inventory.GetHeight());
        foreach (var e in m_elements)
        {
            var item = inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = item != null;
            e.m_icon.enabled = item != null; e.m_icon.sprite = item?.GetIcon();
            e.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            e.m_amount.text = item != null ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            // The quality label is shown for items with more than one quality level, but its text
            // is never set, unlike the game, which writes the item's quality into it.
            e.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
            e.m_equiped.enabled = player != null && item != null && player.IsItemEquiped(item);
            // Always hidden here; the game shows this marker while an equip or unequip of the item
            // is queued.
            e.m_queued.enabled = false;
            e.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
            e.m_food.enabled = item != null && item.m_shared.m_food > 0f;
            e.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
            if (item != null) CreateItemTooltip(item, e.m_tooltip); else e.m_tooltip.Set("", "");
            e.m_icon.color = item != null && item == dragItem ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
        }
    }
    void Rebuild(int width, int height)
    {
        foreach (var e in m_elements) Destroy(e.gameObject);
        m_elements.Clear(); m_width = width; m_height = height;
        m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var go = Instantiate(m_elementPrefab, m_gridRoot);
                go.SetActive(true);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var e = go.GetComponent<InventoryElement>(); e.m_pos = new Vector2i(x, y);
                var input = go.GetComponentInChildren<UIInputHandler>(true);
                input.m_onLeftDown += OnLeftClick; input.m_onRightDown += OnRightClick;
                m_elements.Add(e);
            }
    }
    InventoryElement GetElement(UIInputHandler handler) => m_elements.FirstOrDefault(e => e.gameObject == handler.gameObject);
    void OnLeftClick(UIInputHandler handler)
    {
        var pos = GetElement(handler).m_pos;
        var mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? Modifier.Split
            : Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }
    void OnRightClick(UIInputHandler handler)
    {
        var pos = GetElement(handler).m_pos;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }
    void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) =>
        tooltip.Set(item.m_shared.m_name, item.m_shared.m_description);

    // Drops the held stack on a slot: moves, stacks, or swaps with a different item of the same amount.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality) || at.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
        {
            var from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, at, at.m_stack, from.x, from.y);
            m_inventory.AddItem(item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TextMeshProUGUI m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public GameObject m_dragItemPrefab;
    public Transform m_splitPanel;
    public TMP_Text m_splitAmount;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public Animator m_animator;
    ItemDrop.ItemData m_splitItem;
    Inventory m_splitInventory;
    int m_splitValue;
    public InventoryGrid ContainerGrid => m_containerGrid;

    void Awake()
    {
        instance = this;
        m_animator = gameObject.AddComponent<Animator>();
        BuildScreen();
        m_playerGrid.m_onSelected = OnSelectedItem; m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem; m_containerGrid.m_onRightClick = OnRightClickItem;
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_inventoryRoot.gameObject.SetActive(false);
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_animator.GetBool("visible");

    public void Show(Container container, int activeGroup = 1)
    {
        m_animator.SetBool("visible", true);
        m_inventoryRoot.gameObject.SetActive(true);
        if (container != null && m_currentContainer != container) { CloseContainer(); m_currentContainer = container; }
        var p = Player.m_localPlayer; if (p != null) m_playerGrid.UpdateInventory(p.GetInventory(), p, m_dragItem);
        UpdateContainer();
    }
    public void Hide()
    {
        if (!IsVisible()) return;
        m_animator.SetBool("visible", false);
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_splitPanel.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }
    void Update()
    {
        if (!IsVisible() || Player.m_localPlayer == null) return;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        UpdateContainer();
        if (m_dragGo != null) m_dragGo.transform.position = Input.mousePosition;
        if (m_dragItem != null && (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))) SetupDragItem(null, null, 1);
    }
    void UpdateContainer()
    {
        if (m_currentContainer == null) { m_container.gameObject.SetActive(false); return; }
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_dragInventory != null && Player.m_localPlayer != null && m_dragInventory != Player.m_localPlayer.GetInventory()) SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragGo != null)
        {
            if ((m_dragItem.m_shared.m_questItem || (item != null && item.m_shared.m_questItem)) && m_dragInventory != grid.GetInventory()) return;
            if (!m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
            player.UnequipItem(m_dragItem, false); player.UnequipItem(item, false);
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Select: SetupDragItem(item, grid.GetInventory(), item.m_stack); break;
            case InventoryGrid.Modifier.Split: if (item.m_stack > 1) ShowSplitDialog(item, grid.GetInventory()); break;
            case InventoryGrid.Modifier.Move:
                if (item.m_shared.m_questItem || m_currentContainer == null) return;
                player.UnequipItem(item, true);
                if (grid.GetInventory() == m_currentContainer.GetInventory()) player.GetInventory().MoveItemToThis(grid.GetInventory(), item);
                else m_currentContainer.GetInventory().MoveItemToThis(player.GetInventory(), item);
                break;
        }
    }
    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; m_dragItem = null; m_dragInventory = null; m_dragAmount = 0; }
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform);
        m_dragGo.SetActive(true);
        m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        m_dragGo.GetComponentInChildren<TMP_Text>(true).text = amount > 1 ? amount.ToString() : "";
    }
    void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        // The game offers a slider to choose the split amount. With no slider here, the amount
        // stays at half the stack, rounded down and at least 1, so a stack of 5 splits off 2.
        m_splitItem = item; m_splitInventory = fromInventory; m_splitValue = Math.Max(1, item.m_stack / 2);
        m_splitAmount.text = m_splitValue + "/" + item.m_stack;
        m_splitPanel.gameObject.SetActive(true);
    }
    void OnSplitOk()
    {
        m_splitPanel.gameObject.SetActive(false);
        if (m_splitItem != null && m_splitInventory != null && m_splitInventory.ContainsItem(m_splitItem)) SetupDragItem(m_splitItem, m_splitInventory, m_splitValue);
        m_splitItem = null; m_splitInventory = null;
    }
    // The held stack is dropped into the world; only a stack of the player or of the open container.
    public void OnDropOutside()
    {
        if (m_dragGo == null) return;
        var player = Player.m_localPlayer;
        if (!m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
        if (m_dragItem.m_shared.m_questItem) return;
        if (m_dragInventory != player.GetInventory() && (m_currentContainer == null || m_dragInventory != m_currentContainer.GetInventory())) return;
        if (player.DropItem(m_dragInventory, m_dragItem, m_dragAmount)) SetupDragItem(null, null, 1);
    }
    void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }
    void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    // The screen as the game's scene holds it: panels centred on a 1920x1080 canvas.
    void BuildScreen()
    {
        m_inventoryRoot = Rect("root", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_player = Rect("Player", m_inventoryRoot, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -40), new Vector2(600, 330));
        m_player.pivot = new Vector2(0.5f, 1);
        m_player.gameObject.AddComponent<Image>();
        m_playerGrid = Grid("PlayerGrid", m_player);
        m_container = Rect("Container", m_inventoryRoot, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -400), new Vector2(600, 330));
        m_container.pivot = new Vector2(0.5f, 1);
        m_container.gameObject.AddComponent<Image>();
        m_containerGrid = Grid("ContainerGrid", m_container);
        m_containerName = Text("container_name", m_container, new Vector2(-90, -6), "");
        m_takeAllButton = ButtonAt("TakeAll", m_container, new Vector2(-130, -4), "Take All");
        m_stackAllButton = ButtonAt("StackAll", m_container, new Vector2(-10, -4), "Place stacks");
        m_dragItemPrefab = new GameObject("drag_item", typeof(RectTransform));
        m_dragItemPrefab.SetActive(false);
        m_dragItemPrefab.AddComponent<Image>().raycastTarget = false;
        Text("amount", m_dragItemPrefab.transform, Vector2.zero, "").raycastTarget = false;
        m_splitPanel = Rect("SplitDialog", m_inventoryRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 0), new Vector2(300, 150));
        m_splitAmount = Text("split_amount", m_splitPanel, new Vector2(0, -20), "");
        ButtonAt("SplitOk", m_splitPanel, new Vector2(-95, 20), "OK").onClick.AddListener(OnSplitOk);
        m_splitPanel.gameObject.SetActive(false);
    }
    static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform; rt.SetParent(parent, false);
        rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.anchoredPosition = position; rt.sizeDelta = size;
        return rt;
    }
    static TextMeshProUGUI Text(string name, Transform parent, Vector2 position, string text)
    {
        var rt = Rect(name, parent, new Vector2(0.5f, 1), new Vector2(0.5f, 1), position, new Vector2(400, 30));
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>(); t.text = text; t.fontSize = 24; return t;
    }
    static Button ButtonAt(string name, Transform parent, Vector2 position, string label)
    {
        var rt = Rect(name, parent, new Vector2(1, 1), new Vector2(1, 1), position, new Vector2(110, 30));
        rt.pivot = new Vector2(1, 1);
        var b = rt.gameObject.AddComponent<Button>(); b.targetGraphic = rt.gameObject.AddComponent<Image>();
        var t = Text("Text", rt, Vector2.zero, label); t.raycastTarget = false; ((RectTransform)t.transform).anchorMin = Vector2.zero; ((RectTransform)t.transform).anchorMax = Vector2.one; ((RectTransform)t.transform).sizeDelta = Vector2.zero;
        return b;
    }
    InventoryGrid Grid(string name, RectTransform panel)
    {
        var rt = Rect(name, panel, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -50), new Vector2(560, 280));
        rt.pivot = new Vector2(0.5f, 1);
        var grid = rt.gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = Rect("Root", rt, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(560, 280));
        grid.m_gridRoot.pivot = new Vector2(0, 1);
        grid.m_elementPrefab = ElementPrefab();
        return grid;
    }
    static GameObject ElementPrefab()
    {
        var go = new GameObject("InventoryElement", typeof(RectTransform));
        go.SetActive(false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(64, 64);
        ((RectTransform)go.transform).pivot = new Vector2(0, 1);
        go.AddComponent<Image>();
        var e = go.AddComponent<InventoryElement>();
        go.AddComponent<UIInputHandler>(); go.AddComponent<UIDragHandler>();
        e.m_tooltip = go.AddComponent<UITooltip>();
        Image Child(string n) { var i = Rect(n, go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>(); i.raycastTarget = false; i.enabled = false; return i; }
        TMP_Text Label(string n) { var t = Text(n, go.transform, Vector2.zero, ""); t.raycastTarget = false; t.enabled = false; return t; }
        e.m_icon = Child("icon"); e.m_equiped = Child("equiped"); e.m_queued = Child("queued"); e.m_noteleport = Child("noteleport"); e.m_food = Child("foodicon");
        e.m_amount = Label("amount"); e.m_quality = Label("quality"); Label("binding");
        e.m_selected = Rect("selected", go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject; e.m_selected.SetActive(false);
        e.m_dropFocus = Rect("dropfocus", go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject; e.m_dropFocus.SetActive(false);
        e.m_durability = Rect("durability", go.transform, Vector2.zero, new Vector2(1, 0), Vector2.zero, new Vector2(0, 6)).gameObject.AddComponent<GuiBar>();
        return go;
    }
}
