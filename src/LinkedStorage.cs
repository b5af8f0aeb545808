/*
 * Replaces the single container grid in the game's inventory screen with one scrollable,
 * filterable view over every chest in the current storage session, but only while that session has
 * more than one source. Tick drives it: when the InventoryGui or session id changes it calls Open,
 * which reuses and stretches the vanilla background panel, builds a filter bar, flattens all chest
 * cells into AllSlots, projects the matching ones into Slots and binds a small pool of cloned
 * vanilla slot elements to the rows currently in view. Clicks and drags on pooled slots read the
 * game's private drag state through reflection and route each move through StorageTransfer
 * locally, or through SharedTransfers and ChestLinkTransactions in multiplayer. All state is
 * static, so one view exists at a time, and Close restores every vanilla object it changed.
 */
namespace ChestLink.UI;

using System;
using System.Collections.Generic;
using System.Reflection;
using ChestLink.Compatibility;
using ChestLink.Networking;
using ChestLink.Storage;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal static class LinkedStoragePanel
{
    /// <summary>
    /// One reusable on-screen cell. LogicalIndex is its current index into Slots, or -1 while it is
    /// hidden; click and drag handlers read it at event time instead of capturing an index.
    /// </summary>
    private sealed class PooledSlot
    {
        internal GameObject Root;
        internal RectTransform Rect;
        internal InventoryElement Element;
        internal TMP_Text Label;
        internal int LogicalIndex = -1;
    }

    /// <summary>
    /// Pool index i always stands for row i / _columns and column i % _columns counted from
    /// _firstVisibleRow, so the pool is an on-screen window that UpdateVisibleSlots slides over
    /// Slots.
    /// </summary>
    private static readonly List<PooledSlot> Pool = new();
    private static readonly List<ChestGroupOutline> Outlines = new();
    /// <summary>
    /// Every physical cell of every source, in build order. AllSlotSourceIndices is a parallel list
    /// holding each cell's index into Sources, so both lists must always be cleared and filled
    /// together.
    /// </summary>
    private static readonly List<PhysicalSlotRef> AllSlots = new();
    private static readonly List<int> AllSlotSourceIndices = new();
    /// <summary>
    /// The filtered projection of AllSlots with the same parallel shape. A position in Slots is a
    /// slot's logical index, which fixes its row and column in the combined grid.
    /// </summary>
    private static readonly List<PhysicalSlotRef> Slots = new();
    private static readonly List<int> SlotSourceIndices = new();
    /// <summary>
    /// Only the session sources that had a non-null Inventory when the model was built, so an index
    /// here can differ from the same source's index in session.Sources.
    /// </summary>
    private static readonly List<StorageSource> Sources = new();
    private static string _filterText = "";
    /// <summary>
    /// FilterCategoryKeys, FilterCategoryLabels and FilterCategoryIconPrefabs are parallel arrays
    /// indexed by _filterCategoryIndex. Index 0 has an empty key, meaning no category restriction,
    /// and an empty prefab, so it shows the text label instead of an icon.
    /// </summary>
    private static readonly string[] FilterCategoryKeys =
    {
        "", "FoodDrink", "Equipment", "Materials", "Special", "Treasure", "Misc"
    };
    private static readonly string[] FilterCategoryLabels =
    {
        "ALL", "FOOD & DRINK", "EQUIPMENT", "MATERIALS", "SPECIAL", "TREASURE", "MISC"
    };
    private static readonly string[] FilterCategoryIconPrefabs =
    {
        "", "DeerMeat", "Hammer", "Wood", "SurtlingCore", "Coins", "BarberKit"
    };
    /// <summary>
    /// Reflection handles into private game members. Each one is null when the member is absent,
    /// and every use below checks for null before calling GetValue or Invoke.
    /// </summary>
    private static readonly FieldInfo SelectedVisualField =
        AccessTools.Field(typeof(InventoryElement), "m_selected");
    private static readonly FieldInfo DropFocusField =
        AccessTools.Field(typeof(InventoryElement), "m_dropFocus");
    private static readonly MethodInfo CreateItemTooltipMethod =
        AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip");
    /// <summary>
    /// The three-argument overload is selected by parameter types so that SetupDragItem below can
    /// pass item, inventory and amount.
    /// </summary>
    private static readonly MethodInfo SetupDragItemMethod =
        AccessTools.Method(
            typeof(InventoryGui),
            "SetupDragItem",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
    private static readonly MethodInfo ShowSplitDialogMethod =
        AccessTools.Method(
            typeof(InventoryGui),
            "ShowSplitDialog",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory) });
    private static readonly FieldInfo DragGoField =
        AccessTools.Field(typeof(InventoryGui), "m_dragGo");
    private static readonly FieldInfo DragItemField =
        AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo DragInventoryField =
        AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly FieldInfo DragAmountField =
        AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    /// <summary>
    /// The player grid's private element list, used only to hit-test the player's slots when a drag
    /// from a linked chest ends.
    /// </summary>
    private static readonly FieldInfo GridElementsField =
        AccessTools.Field(typeof(InventoryGrid), "m_elements");

    /// <summary>
    /// _gui together with _sessionId identify the view that is currently open; Tick reopens
    /// whenever either differs from what it is given.
    /// </summary>
    private static InventoryGui _gui;
    private static int _sessionId = -1;
    private static InventoryGrid _vanillaGrid;
    /// <summary>
    /// Set on the first suppression after an Open so the grid root's original active state is
    /// captured once and restored by Close.
    /// </summary>
    private static bool _vanillaGridRootSuppressed;
    private static bool _vanillaGridRootWasActive;
    private static GameObject _panelBackground;
    private static RectTransform _panelRect;
    private static Image _vanillaPanelImage;
    private static bool _vanillaPanelImageWasEnabled;
    /// <summary>
    /// Guards the captured panel geometry below, which is taken once per Open and written back by
    /// RestoreVanillaPanelRect.
    /// </summary>
    private static bool _vanillaPanelRectCaptured;
    private static Vector2 _vanillaPanelAnchorMin;
    private static Vector2 _vanillaPanelAnchorMax;
    private static Vector2 _vanillaPanelPivot;
    private static Vector2 _vanillaPanelAnchoredPosition;
    private static Vector2 _vanillaPanelSizeDelta;
    private static Vector3 _vanillaPanelLocalScale;
    private static GameObject _scrollRootObject;
    private static ScrollRect _scroll;
    private static RectTransform _scrollRoot;
    private static RectTransform _viewport;
    private static RectTransform _content;
    private static GameObject _filterRoot;
    private static TMP_InputField _filterInput;
    private static Button _filterCategoryButton;
    private static TMP_Text _filterCategoryText;
    private static Image _filterCategoryIcon;
    private static Button _filterClearButton;
    private static Button _filterSortButton;
    private static GameObject _filterCategoryPopup;
    private static int _filterCategoryIndex;
    private static bool _filterInputFocused;
    /// <summary>
    /// Number of columns in the combined grid, taken from the player inventory width on Open; at
    /// least 1, so every division by it is safe.
    /// </summary>
    private static int _columns = 1;
    private static int _totalRows;
    /// <summary>
    /// First logical row bound to pool row 0. The value -1 never equals a computed row, so setting
    /// it forces the next UpdateVisibleSlots call to rebind every slot.
    /// </summary>
    private static int _firstVisibleRow = -1;
    /// <summary>
    /// Distance between slot origins in content units, from the vanilla grid's element spacing,
    /// clamped to at least 1 so divisions by it are safe.
    /// </summary>
    private static float _pitch;
    private static float _borderThickness = 2f;
    private static Button _takeAllButton;
    /// <summary>
    /// The buttons' original click events and active states, kept so RestoreLinkedControls can put
    /// them back exactly.
    /// </summary>
    private static Button.ButtonClickedEvent _originalTakeAllClick;
    private static bool _takeAllHooked;
    private static bool _takeAllWasActive;
    private static Button _placeStacksButton;
    private static Button.ButtonClickedEvent _originalPlaceStacksClick;
    private static bool _placeStacksHooked;
    private static bool _placeStacksWasActive;
    /// <summary>
    /// Hash of the session layout from ComputeModelSignature; the model is rebuilt only when a
    /// fresh hash differs from this.
    /// </summary>
    private static int _lastModelSignature;
    /// <summary>
    /// Both timers start far in the past so the first Tick after an Open or Close counts as due for
    /// a model check and a visual refresh.
    /// </summary>
    private static double _lastModelRefreshTime = -1000d;
    private static double _lastVisualRefreshTime = -1000d;
    private static string _originalTitleText;
    private static bool _renderClampHooked;
    /// <summary>
    /// Re-entry guard for ApplyRuntimeScreenClamp while it is writing the panel rect.
    /// </summary>
    private static bool _applyingRenderClamp;
    /// <summary>
    /// Frame on which the panel was created, or -1 while no panel exists; ApplyRuntimeScreenClamp
    /// compares it with the current frame count.
    /// </summary>
    private static int _panelCreatedFrame = -1;
    private static bool _runtimeClampLogged;



    internal static void Tick(InventoryGui gui)
    {
        StorageSession session = StorageSessionManager.Current;
        // With zero or one source the combined view is torn down, leaving the vanilla single-chest
        // grid in charge.
        if (gui == null || session == null || session.Sources == null || session.Sources.Count <= 1)
        {
            Close();
            return;
        }

        // A different InventoryGui or a new session id means the cached objects belong to another
        // view, so everything is rebuilt.
        if (!ReferenceEquals(_gui, gui) || _sessionId != session.Id)
            Open(gui, session);

        // Open calls Close on failure, which nulls these fields, so this stops work until the next
        // gui or session change triggers another attempt.
        if (_gui == null || _vanillaGrid == null || _content == null)
            return;

        // Applied on every call; SuppressVanillaGrid only changes the grid root when it is active,
        // so repeated calls cost little.
        SuppressVanillaGrid();

        SetLinkedTitle(session);
        // While the linked sources are frozen the title is still kept current, but filter, clamp,
        // scroll and refresh work is skipped for this call.
        if (ChestLinkTransactions.ShouldFreezeLinkedView(Sources))
            return;
        UpdateFilterUi();
        ApplyRuntimeScreenClamp();
        HandleGlobalMouseWheel();

        // Model checks are throttled to once per 0.25 s of unscaled time. For chests this client
        // does not own, CheckForChanges is called first so the data read by RefreshModelIfNeeded
        // and later bindings is current.
        bool modelDue = Time.unscaledTimeAsDouble - _lastModelRefreshTime >= 0.25;
        if (modelDue)
        {
            foreach (StorageSource source in Sources)
                if (source.Container != null && source.Container.m_nview != null
                    && source.Container.m_nview.IsValid() && !source.Container.m_nview.IsOwner())
                        source.Container.CheckForChanges();
            RefreshModelIfNeeded(session);
            _lastModelRefreshTime = Time.unscaledTimeAsDouble;
        }

        // Visual rebinding is throttled to 0.1 s. The filter projection is only recomputed while
        // filtering, because an unfiltered projection holds every cell and cannot change between
        // model rebuilds.
        bool visualDue = Time.unscaledTimeAsDouble - _lastVisualRefreshTime >= 0.1;
        bool filterChanged = IsFilterActive() && visualDue && RebuildFilterProjection(false);
        if (filterChanged)
        {
            EnsurePool();
            RebuildOutlines();
            SetLinkedTitle(session);
        }
        // When neither refresh is due, UpdateVisibleSlots still runs but only rebinds if scrolling
        // moved the first visible row. For example, with the last visual refresh at 4.95 s and the
        // time now 5.00 s, a pass is skipped unless the view has scrolled a row.
        bool refresh = filterChanged || visualDue;
        UpdateVisibleSlots(refresh);
        if (refresh)
            _lastVisualRefreshTime = Time.unscaledTimeAsDouble;
    }

    /// <summary>
    /// Reports the screen-space centres of the hidden vanilla Take All and Place Stacks buttons. It
    /// returns false until HookLinkedControls has found both buttons, or when either has no
    /// positive screen area; for example, a button spanning x 100 to 200 has a centre x of 150.
    /// </summary>
    internal static bool TryGetVanillaStorageActionCenters(
        out float takeAllX,
        out float takeAllY,
        out float storeX,
        out float storeY)
    {
        takeAllX = 0f;
        takeAllY = 0f;
        storeX = 0f;
        storeY = 0f;

        RectTransform takeAllRect = _takeAllButton != null
            ? _takeAllButton.transform as RectTransform
            : null;
        RectTransform storeRect = _placeStacksButton != null
            ? _placeStacksButton.transform as RectTransform
            : null;
        if (takeAllRect == null || storeRect == null)
            return false;

        Camera camera = GetUiCamera();
        if (!TryGetScreenBounds(takeAllRect, camera, out float takeAllLeft, out float takeAllRight, out float takeAllBottom, out float takeAllTop) ||
            !TryGetScreenBounds(storeRect, camera, out float storeLeft, out float storeRight, out float storeBottom, out float storeTop))
        {
            return false;
        }

        takeAllX = (takeAllLeft + takeAllRight) * 0.5f;
        takeAllY = (takeAllBottom + takeAllTop) * 0.5f;
        storeX = (storeLeft + storeRight) * 0.5f;
        storeY = (storeBottom + storeTop) * 0.5f;
        return true;
    }

    /// <summary>
    /// Hides the container and the scroll view without destroying anything, so the view can
    /// reappear with its state intact.
    /// </summary>
    internal static void PrepareForInventoryHide()
    {
        if (_gui != null && _gui.m_container != null)
            _gui.m_container.gameObject.SetActive(false);

        if (_scrollRootObject != null)
            _scrollRootObject.SetActive(false);
    }

    /// <summary>
    /// Unlike PrepareForInventoryHide, this also tears the view down; the container is hidden first
    /// so it is not shown between the two steps.
    /// </summary>
    internal static void CloseForInventoryHide()
    {
        if (_gui != null && _gui.m_container != null)
            _gui.m_container.gameObject.SetActive(false);

        Close();
    }

    internal static void Close()
    {
        // PlayerInventoryTools is notified even when nothing is open, and the _gui check then
        // makes repeated Close calls harmless.
        PlayerInventoryTools.OnLinkedStorageClosed();
        if (_gui == null) return;
        // The render hook is removed and the vanilla buttons restored before any object is
        // destroyed, so no callback runs against a half-torn-down panel.
        UnhookRenderClamp();
        RestoreLinkedControls();

        foreach (PooledSlot slot in Pool)
            if (slot != null && slot.Root != null)
                UnityEngine.Object.Destroy(slot.Root);

        Pool.Clear();
        DestroyOutlines();
        AllSlots.Clear();
        AllSlotSourceIndices.Clear();
        Slots.Clear();
        SlotSourceIndices.Clear();
        Sources.Clear();

        // Restores the title captured in Open, or empty text if none was captured.
        if (_gui.m_containerName != null)
            _gui.m_containerName.text = _originalTitleText ?? "";

        RestoreVanillaGrid();
        // The panel rect is restored before the image's original enabled state; the geometry was
        // changed and the image forced on in CreateDedicatedPanel.
        if (_vanillaPanelImage != null)
        {
            RestoreVanillaPanelRect(_vanillaPanelImage.rectTransform);
            _vanillaPanelImage.enabled = _vanillaPanelImageWasEnabled;
        }

        if (_filterCategoryPopup != null)
            UnityEngine.Object.Destroy(_filterCategoryPopup);
        if (_filterRoot != null)
            UnityEngine.Object.Destroy(_filterRoot);
        if (_scrollRootObject != null)
            UnityEngine.Object.Destroy(_scrollRootObject);
        if (_panelBackground != null)
            UnityEngine.Object.Destroy(_panelBackground);

        _panelBackground = null;
        _panelRect = null;
        _vanillaPanelImage = null;
        _vanillaPanelRectCaptured = false;
        _scrollRootObject = null;
        _scroll = null;
        _scrollRoot = null;
        _viewport = null;
        _content = null;
        _filterRoot = null;
        _filterInput = null;
        _filterCategoryButton = null;
        _filterCategoryText = null;
        _filterCategoryIcon = null;
        _filterClearButton = null;
        _filterSortButton = null;
        _filterCategoryPopup = null;
        _filterText = "";
        _filterCategoryIndex = 0;
        _filterInputFocused = false;
        // Input button states are reset here as they are when the filter field gains or loses
        // focus.
        if (ZInput.instance != null)
            ZInput.ResetAllButtonStates();
        _gui = null;
        _vanillaGrid = null;
        _vanillaGridRootSuppressed = false;
        _vanillaGridRootWasActive = false;
        _sessionId = -1;
        _columns = 1;
        _totalRows = 0;
        _firstVisibleRow = -1;
        // Signature 0 and the far-past timers make the next Open start with a full model build and
        // immediate refreshes.
        _lastModelSignature = 0;
        _lastModelRefreshTime = -1000d;
        _lastVisualRefreshTime = -1000d;
        _panelCreatedFrame = -1;
        _runtimeClampLogged = false;
        _applyingRenderClamp = false;
        _originalTitleText = null;
    }

    // ---------------------------------------------------------------------
    // Construction
    // ---------------------------------------------------------------------

    private static void Open(InventoryGui gui, StorageSession session)
    {
        // Close runs first so a view left by another gui or session is fully restored before new
        // state is captured.
        Close();
        _gui = gui;
        _sessionId = session.Id;
        _vanillaGrid = gui.ContainerGrid;

        if (_vanillaGrid == null || _gui.m_container == null)
        {
            ChestLinkPlugin.Log.LogWarning("Combined view: vanilla container UI was not found.");
            Close();
            return;
        }

        if (_gui.m_containerName != null)
            _originalTitleText = _gui.m_containerName.text;
        // Slot spacing comes from the vanilla container grid, so pooled clones of its element
        // prefab sit exactly as they would in the vanilla grid.
        _pitch = Mathf.Max(1f, _vanillaGrid.m_elementSpace);
        Inventory anchorInventory = gui.m_playerGrid != null ? gui.m_playerGrid.GetInventory() : null;
        // The combined grid uses the player inventory's width so it lines up with the player grid;
        // 8 columns is the fallback when there is no player inventory.
        _columns = Mathf.Max(1, anchorInventory != null ? anchorInventory.GetWidth() : 8);
        // The configured border thickness is clamped to the 1 to 5 range before outlines use it.
        _borderThickness = Mathf.Clamp(Settings.ChestBorderThickness.Value, 1f, 5f);

        if (!CreateDedicatedPanel())
        {
            ChestLinkPlugin.Log.LogWarning("Combined view: failed to create dedicated storage panel.");
            Close();
            return;
        }

        // Order matters: the panel exists before the model is built; RebuildModel sets _totalRows,
        // which EnsurePool needs; canvases are updated so the scroll reset works on current
        // layout; and slots are bound before RebuildOutlines, which measures the first active
        // pooled slot.
        HookLinkedControls();
        SetLinkedTitle(session);
        RebuildModel(session);
        UpdateFilterUi();
        EnsurePool();
        SuppressVanillaGrid();

        Canvas.ForceUpdateCanvases();
        if (_scroll != null)
            _scroll.verticalNormalizedPosition = 1f;

        UpdateVisibleSlots(true);
        RebuildOutlines();
    }

    /// <summary>
    /// Turns the vanilla container background into the combined panel. It stretches the background
    /// down toward the screen bottom, builds the filter bar under the header, then builds the
    /// ScrollRect, masked Viewport and Content hierarchy. Any failure returns false so Open can
    /// undo everything through Close.
    /// </summary>
    private static bool CreateDedicatedPanel()
    {
        RectTransform container = _gui.m_container;
        Canvas guiCanvas = _gui.GetComponentInParent<Canvas>();
        if (container == null || guiCanvas == null || _vanillaGrid == null || _vanillaGrid.m_gridRoot == null)
            return false;

        // World corners are read below, so layout must be current first.
        Canvas.ForceUpdateCanvases();

        Image vanillaPanelImage = FindBestVanillaPanelImage(container);
        if (vanillaPanelImage == null)
        {
            ChestLinkPlugin.Log.LogWarning("Combined view: could not locate vanilla container Bkg.");
            return false;
        }

        RectTransform panelSource = vanillaPanelImage.rectTransform;
        RectTransform panelParent = panelSource.parent as RectTransform;
        RectTransform referenceSpace = guiCanvas.transform as RectTransform;
        if (panelParent == null || referenceSpace == null)
            return false;

        _vanillaPanelImage = vanillaPanelImage;
        // Original enabled state and rect are stored before anything is changed; Close writes them
        // back.
        _vanillaPanelImageWasEnabled = vanillaPanelImage.enabled;
        CaptureVanillaPanelRect(panelSource);
        vanillaPanelImage.enabled = true;

        GetBoundsInParent(panelSource, panelParent,
            out float panelLeft, out float panelRight, out float panelBottom, out float panelTop);

        GetBoundsInParent(referenceSpace, panelParent,
            out float guiLeft, out float guiRight, out float guiBottom, out float guiTop);

        // Parent-local units per screen pixel on each axis, from the canvas size measured in the
        // panel parent's space divided by the screen size. Screen sizes are clamped to 1 to avoid
        // division by zero.
        float guiPixelWidth = Mathf.Abs(guiRight - guiLeft) / Mathf.Max(1f, Screen.width);
        float guiPixelHeight = Mathf.Abs(guiTop - guiBottom) / Mathf.Max(1f, Screen.height);

        // Keep the wood Bkg geometry in parent-local space.
        float paddedLeft = panelLeft;
        float paddedRight = panelRight;
        float panelTopLocal = panelTop;
        Canvas rootCanvas = guiCanvas.rootCanvas != null ? guiCanvas.rootCanvas : guiCanvas;
        // RectTransformUtility expects a null camera for screen-space-overlay canvases and the
        // canvas camera otherwise; the same rule appears in GetUiCamera.
        Camera physicalCamera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : rootCanvas.worldCamera;
        Rect physicalPanelRect = rootCanvas.pixelRect;
        // A point 40 physical pixels above the bottom of the root canvas, converted into the panel
        // parent's space.
        float physicalBottomScreenY = physicalPanelRect.yMin + 40f;
        Vector2 physicalBottomPoint = new(physicalPanelRect.center.x, physicalBottomScreenY);
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                panelParent, physicalBottomPoint, physicalCamera, out Vector2 physicalBottomLocal))
        {
            ChestLinkPlugin.Log.LogWarning("Combined view: failed to convert physical bottom point.");
            return false;
        }

        // Extend the panel down to the physical screen's 40 px safe edge.
        float panelBottomPadded = Mathf.Min(panelBottom, physicalBottomLocal.y);
        // Min means the panel bottom only ever moves down; a vanilla panel that already reaches
        // lower is left as it is.
        SetParentLocalRect(panelSource, paddedLeft, paddedRight, panelTopLocal, panelBottomPadded);

        _panelBackground = null;

        // The stretched vanilla image itself becomes the combined panel; no separate background
        // object is created, so _panelBackground stays null.
        _panelRect = panelSource;
        _panelCreatedFrame = Time.frameCount;
        _runtimeClampLogged = false;
        // From here on ApplyRuntimeScreenClamp also runs before each canvas render to keep the
        // panel bottom pinned.
        HookRenderClamp();

        _scrollRootObject = new GameObject(
            "ChestLinkScrollRoot",
            typeof(RectTransform),
            typeof(ScrollRect));
        _scrollRootObject.transform.SetParent(panelSource, false);
        _scrollRoot = _scrollRootObject.GetComponent<RectTransform>();
        _scroll = _scrollRootObject.GetComponent<ScrollRect>();
        _scroll.horizontal = false;
        _scroll.vertical = true;
        _scroll.inertia = true;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        // The ScrollRect ignores the wheel; HandleGlobalMouseWheel scrolls by whole rows instead.
        _scroll.scrollSensitivity = 0f; // We own wheel handling.

        // Panel-local units per screen pixel, found by dividing the panel's local width by its
        // width on screen. For example, a local width of 600 shown across 900 pixels gives about
        // 0.67 units per pixel, so the 6-pixel scrollbar gutter below becomes 4 units.
        float localUnitsPerPixelX = Mathf.Max(
            0.001f,
            panelSource.rect.width / Mathf.Max(1f, (paddedRight - paddedLeft) / guiPixelWidth));

        float localUnitsPerPixelY = Mathf.Max(
            0.001f,
            panelSource.rect.height / Mathf.Max(1f, (panelTopLocal - panelBottomPadded) / guiPixelHeight));

        float scrollbarWidth = 6f * localUnitsPerPixelX;

        // Two screen points 100 pixels apart at the bottom of the canvas are converted into panel
        // space to measure local units per physical pixel directly; if either conversion fails the
        // estimate from the panel height is kept.
        float physicalUnitsPerPixelY = localUnitsPerPixelY;
        Vector2 bottomSample0 = new(physicalPanelRect.center.x, physicalPanelRect.yMin);
        Vector2 bottomSample1 = new(physicalPanelRect.center.x, physicalPanelRect.yMin + 100f);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                panelSource, bottomSample0, physicalCamera, out Vector2 local0) &&
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                panelSource, bottomSample1, physicalCamera, out Vector2 local1))
        {
            physicalUnitsPerPixelY = Mathf.Max(
                0.001f, Mathf.Abs(local1.y - local0.y) / 100f);
        }

        // Safe bottom margin lifts the scroll viewport away from the panel bottom.
        float safeBottomMargin = 44f * physicalUnitsPerPixelY;

        float headerBottomLocal = GetLinkedHeaderBottomLocal(panelSource, localUnitsPerPixelY);
        // Slot top used when no filter bar can be built: 8 pixels below the header bottom.
        float legacySlotsTop = headerBottomLocal - 8f * localUnitsPerPixelY;

        float slotsTopLocal = CreateFilterBar(container, panelSource, legacySlotsTop);

        // How far the slot area starts below the panel's top edge, never negative; it becomes the
        // scroll root's top offset.
        float topInset = Mathf.Max(0f, panelSource.rect.yMax - slotsTopLocal);

        _scrollRoot.anchorMin = Vector2.zero;
        _scrollRoot.anchorMax = Vector2.one;
        _scrollRoot.pivot = new Vector2(0.5f, 0.5f);
        // The scroll root fills the panel minus a scrollbar-width gutter on each side, the safe
        // bottom margin and the header and filter inset at the top.
        _scrollRoot.offsetMin = new Vector2(scrollbarWidth, safeBottomMargin);
        _scrollRoot.offsetMax = new Vector2(-scrollbarWidth, -topInset);
        _scrollRoot.localScale = Vector3.one;

        GameObject viewportObject = new(
            "Viewport",
            typeof(RectTransform),
            typeof(Image),
            typeof(RectMask2D));
        viewportObject.transform.SetParent(_scrollRoot, false);
        _viewport = viewportObject.GetComponent<RectTransform>();
        StretchToParent(_viewport);

        Image viewportImage = viewportObject.GetComponent<Image>();
        viewportImage.color = new Color(0f, 0f, 0f, 0.001f); // Needed for RectMask2D, invisible.
        viewportImage.raycastTarget = false;

        GameObject contentObject = new("Content", typeof(RectTransform));
        contentObject.transform.SetParent(_viewport, false);
        _content = contentObject.GetComponent<RectTransform>();
        // Content stretches horizontally and is anchored and pivoted at the top-left, so its
        // anchoredPosition.y equals the scrolled distance that UpdateVisibleSlots reads. Its
        // height is set later by RebuildFilterProjection.
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0f, 1f);
        _content.anchoredPosition = Vector2.zero;
        _content.sizeDelta = Vector2.zero;

        _scroll.viewport = _viewport;
        _scroll.content = _content;

        return true;
    }




    /// <summary>
    /// Builds the search field, category button, CLEAR and SORT buttons in screen-pixel terms, then
    /// returns the slot-area top in the wood panel's local space. The result is never higher than
    /// legacySlotsTopLocal, and that value is returned unchanged when the panel bounds or the bar
    /// placement cannot be resolved.
    /// </summary>
    private static float CreateFilterBar(RectTransform storageRoot, RectTransform woodPanel, float legacySlotsTopLocal)
    {
        if (storageRoot == null || woodPanel == null)
            return legacySlotsTopLocal;

        Camera camera = GetUiCamera();
        if (!TryGetScreenBounds(woodPanel, camera, out float panelLeft, out float panelRight, out float panelBottom, out float panelTop))
            return legacySlotsTopLocal;

        // Place the filter strip below the header title and the vanilla header buttons.
        float decorativeHeaderBottom = panelTop - 36f;
        // The header bottom starts 36 pixels below the panel top and moves down to the lowest of
        // the title and vanilla buttons. Only the buttons contribute to the bar height, since the
        // title is measured with useHeight false.
        float titleButtonHeight = 30f;
        MeasureHeaderControlScreenBounds(_gui != null ? _gui.m_containerName != null ? _gui.m_containerName.rectTransform : null : null, camera, ref decorativeHeaderBottom, ref titleButtonHeight, false);
        Button takeAllButton = FindContainerButton("take all", "takeall", "take_all");
        Button placeStacksButton = FindContainerButton("place stacks", "placestacks", "stackall", "stack_all");
        MeasureHeaderControlScreenBounds(takeAllButton != null ? takeAllButton.transform as RectTransform : null, camera, ref decorativeHeaderBottom, ref titleButtonHeight, true);
        MeasureHeaderControlScreenBounds(placeStacksButton != null ? placeStacksButton.transform as RectTransform : null, camera, ref decorativeHeaderBottom, ref titleButtonHeight, true);
        // The bar height follows the vanilla button height within 26 to 40 pixels. With 30-pixel
        // buttons the bar is 30 tall, sits max(4, 4.8) = 4.8 pixels below the header and leaves
        // max(8, 8.4) = 8.4 pixels above the slots.
        float filterHeight = Mathf.Clamp(titleButtonHeight, 26f, 40f);
        float decorationGapPx = Mathf.Max(4f, filterHeight * 0.16f);
        float slotsGapPx = Mathf.Max(8f, filterHeight * 0.28f);
        float filterTopPx = decorativeHeaderBottom - decorationGapPx;
        float filterBottomPx = filterTopPx - filterHeight;
        float sideInsetPx = 8f;
        float leftPx = panelLeft + sideInsetPx;
        float rightPx = panelRight - sideInsetPx;

        _filterRoot = new GameObject("ChestLinkFilterBar", typeof(RectTransform));
        RectTransform filterRect = _filterRoot.transform as RectTransform;
        filterRect.SetParent(storageRoot, false);
        // If the screen rectangle cannot be converted into the container's space, the bar is
        // discarded and the unfiltered layout is used.
        if (!SetRectFromScreenBounds(filterRect, storageRoot, leftPx, rightPx, filterBottomPx, filterTopPx, camera))
        {
            UnityEngine.Object.Destroy(_filterRoot);
            _filterRoot = null;
            return legacySlotsTopLocal;
        }

        // Horizontal anchor shares: input 0 to 0.46, category 0.46 to 0.72, clear 0.72 to 0.86,
        // sort 0.86 to 1.
        _filterInput = CreateFilterInput(filterRect);
        _filterCategoryButton = CreateFilterButton(filterRect, "Category", new Vector2(0.46f, 0f), new Vector2(0.72f, 1f), out _filterCategoryText);
        if (_filterCategoryButton != null)
        {
            _filterCategoryIcon = CreateFilterCategoryIcon(_filterCategoryButton.transform as RectTransform, "SelectedIcon");
        }
        _filterClearButton = CreateFilterButton(filterRect, "Clear", new Vector2(0.72f, 0f), new Vector2(0.86f, 1f), out TMP_Text clearLabel);
        _filterSortButton = CreateFilterButton(filterRect, "Sort", new Vector2(0.86f, 0f), new Vector2(1f, 1f), out TMP_Text sortLabel);
        clearLabel.text = "CLEAR";
        sortLabel.text = "SORT";

        if (_filterInput != null)
        {
            _filterInput.onValueChanged.AddListener(OnFilterTextChanged);
            _filterInput.onSelect.AddListener(OnFilterInputSelected);
            _filterInput.onEndEdit.AddListener(OnFilterInputEnded);
            _filterInput.onSubmit.AddListener(OnFilterInputSubmitted);
        }
        if (_filterCategoryButton != null)
        {
            _filterCategoryButton.onClick.AddListener(ToggleFilterCategoryPopup);
        }
        if (_filterClearButton != null)
        {
            _filterClearButton.onClick.AddListener(ClearFilter);
        }
        if (_filterSortButton != null)
        {
            _filterSortButton.onClick.AddListener(PlayerInventoryTools.SortLinkedStorage);
        }

        // The popup is parented to the container rather than the bar so it can extend below the
        // bar over the slots.
        CreateFilterCategoryPopup(storageRoot, filterRect, GetLocalUnitsPerScreenPixelY(storageRoot, camera));
        UpdateFilterUi();

        float slotsTopPx = filterBottomPx - slotsGapPx;
        float updatedLegacySlotsTopLocal = legacySlotsTopLocal;
        Vector2 screenPoint = new((panelLeft + panelRight) * 0.5f, slotsTopPx);
        // The slot top is converted into wood-panel space at the panel's horizontal centre; Min
        // keeps the slots from moving above the position used without a bar.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(woodPanel, screenPoint, camera, out Vector2 slotsTopLocal))
            updatedLegacySlotsTopLocal = Mathf.Min(legacySlotsTopLocal, slotsTopLocal.y);
        return updatedLegacySlotsTopLocal;
    }

    /// <summary>
    /// Lowers headerBottomPx to the rect's screen bottom and, when useHeight is set, raises
    /// vanillaButtonHeightPx to the rect's height. A null rect or one with no screen area leaves
    /// both values untouched.
    /// </summary>
    private static void MeasureHeaderControlScreenBounds(
        RectTransform rect,
        Camera camera,
        ref float headerBottomPx,
        ref float vanillaButtonHeightPx,
        bool useHeight)
    {
        if (rect == null)
            return;
        if (!TryGetScreenBounds(rect, camera, out _, out _, out float bottomPx, out float topPx))
            return;
        headerBottomPx = Mathf.Min(headerBottomPx, bottomPx);
        if (useHeight)
            vanillaButtonHeightPx = Mathf.Max(vanillaButtonHeightPx, topPx - bottomPx);
    }

    /// <summary>
    /// Projects the rect's four world corners to the screen and takes their min and max, which also
    /// covers rotated or scaled rects. Returns false for a null rect or a rect with zero width or
    /// height.
    /// </summary>
    private static bool TryGetScreenBounds(
        RectTransform rect,
        Camera camera,
        out float left,
        out float right,
        out float bottom,
        out float top)
    {
        top = bottom = right = left = 0f;
        if (rect == null) return false;
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        left = float.MaxValue; right = float.MinValue;
        bottom = float.MaxValue; top = float.MinValue;
        foreach (Vector3 world in corners)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, world);
            left = Mathf.Min(left, screen.x);
            right = Mathf.Max(right, screen.x);
            bottom = Mathf.Min(bottom, screen.y);
            top = Mathf.Max(top, screen.y);
        }
        return right > left && top > bottom;
    }

    /// <summary>
    /// Converts the screen-pixel box into parent-local coordinates through its bottom-left and
    /// top-right corners, then places the rect with SetParentLocalRect, which writes localPosition,
    /// so rect must already be a child of parent.
    /// </summary>
    private static bool SetRectFromScreenBounds(
        RectTransform rect,
        RectTransform parent,
        float leftPx,
        float rightPx,
        float bottomPx,
        float topPx,
        Camera camera)
    {
        if (rect == null || parent == null)
            return false;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(leftPx, bottomPx), camera, out Vector2 bottomLeft) ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(rightPx, topPx), camera, out Vector2 topRight))
        {
            return false;
        }
        SetParentLocalRect(rect, bottomLeft.x, topRight.x, topRight.y, bottomLeft.y);
        return true;
    }

    /// <summary>
    /// Measures how many of rect's local units one vertical screen pixel spans by converting two
    /// points 100 pixels apart at the canvas centre. It returns 1 when rect is null or either
    /// conversion fails, and at least 0.001.
    /// </summary>
    private static float GetLocalUnitsPerScreenPixelY(RectTransform rect, Camera camera)
    {
        if (rect == null)
            return 1f;
        Rect physicalRect = rect.GetComponentInParent<Canvas>() != null
            ? rect.GetComponentInParent<Canvas>().rootCanvas.pixelRect
            : new Rect(0f, 0f, Screen.width, Screen.height);
        Vector2 lower = new Vector2(physicalRect.center.x, physicalRect.center.y);
        Vector2 upper = new Vector2(physicalRect.center.x, physicalRect.center.y + 100f);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, lower, camera, out Vector2 lowerLocal) &&
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, upper, camera, out Vector2 upperLocal))
        {
            return Mathf.Max(0.001f, Mathf.Abs(upperLocal.y - lowerLocal.y) / 100f);
        }
        return 1f;
    }

    /// <summary>
    /// Builds a single-line TMP input field whose text and placeholder are clones of vanilla text
    /// objects. If either clone cannot be made, the whole object is destroyed and null is returned,
    /// which every caller checks before adding listeners.
    /// </summary>
    private static TMP_InputField CreateFilterInput(RectTransform parent)
    {
        GameObject root = new(
            "ChestLink_FilterInput",
            typeof(RectTransform),
            typeof(Image),
            typeof(Outline),
            typeof(TMP_InputField));
        RectTransform rect = root.transform as RectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(0.46f, 1f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = new Vector2(-3f, 0f);

        Image image = root.GetComponent<Image>();
        image.color = new Color(0.12f, 0.09f, 0.07f, 0.96f);
        image.raycastTarget = true;
        Outline outline = root.GetComponent<Outline>();
        outline.effectColor = new Color(0.65f, 0.38f, 0.12f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);

        TextMeshProUGUI textComponent = CreateVanillaTextClone(rect, "Text");
        if (textComponent == null)
        {
            UnityEngine.Object.Destroy(root);
            return null;
        }
        RectTransform textRect = textComponent.transform as RectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(7f, 1f);
        textRect.offsetMax = new Vector2(-7f, -1f);

        TextMeshProUGUI placeholder = CreateVanillaTextClone(rect, "Placeholder");
        if (placeholder == null)
        {
            UnityEngine.Object.Destroy(root);
            return null;
        }
        RectTransform placeholderRect = placeholder.transform as RectTransform;
        placeholderRect.anchorMin = Vector2.zero;
        placeholderRect.anchorMax = Vector2.one;
        placeholderRect.offsetMin = new Vector2(7f, 1f);
        placeholderRect.offsetMax = new Vector2(-7f, -1f);

        TMP_FontAsset font = _gui != null && _gui.m_containerName != null ? _gui.m_containerName.font : null;
        textComponent.font = font;
        // Font size is 62 percent of the title size with a floor of 13.5; a 30-point title gives
        // 18.6, while a 20-point title gives 12.4 and so uses 13.5.
        textComponent.fontSize = _gui != null && _gui.m_containerName != null
            ? Mathf.Max(13.5f, _gui.m_containerName.fontSize * 0.62f)
            : 13.5f;
        textComponent.alignment = TextAlignmentOptions.MidlineLeft;
        textComponent.color = new Color(1f, 0.86f, 0.62f, 1f);
        textComponent.raycastTarget = false;
        placeholder.font = font;
        placeholder.fontSize = textComponent.fontSize;
        placeholder.alignment = TextAlignmentOptions.MidlineLeft;
        placeholder.color = new Color(0.82f, 0.72f, 0.6f, 0.56f);
        placeholder.raycastTarget = false;
        placeholder.text = "FILTER ITEMS...";

        TMP_InputField input = root.GetComponent<TMP_InputField>();
        input.textViewport = textRect;
        input.textComponent = textComponent;
        input.placeholder = placeholder;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;
        // At most 64 characters; the field starts from the current _filterText.
        input.characterLimit = 64;
        input.text = _filterText ?? "";
        input.customCaretColor = true;
        input.caretColor = new Color(1f, 0.82f, 0.36f, 1f);
        input.selectionColor = new Color(0.75f, 0.46f, 0.16f, 0.55f);
        return input;
    }

    /// <summary>
    /// Clones a native TMP text so the new text gets the game's own font asset and material. The
    /// template is the first TMP text under the Take All button, including inactive children, or
    /// else the container title; anything that is not a TextMeshProUGUI yields null.
    /// </summary>
    private static TextMeshProUGUI CreateVanillaTextClone(RectTransform parent, string objectName)
    {
        if (parent == null)
            return null;

        // Cloning the Take All label keeps the native TMP font asset, material and sizing settings.
        TMP_Text template = null;
        Button native = FindContainerButton("take all", "takeall", "take_all");
        if (native != null)
        {
            template = native.GetComponentInChildren<TMP_Text>(true);
        }
        if (template == null && _gui != null && _gui.m_containerName != null)
        {
            // The container title is also a native TMP object and serves as a fallback.
            template = _gui.m_containerName;
        }
        if (!(template is TextMeshProUGUI nativeTextTemplate))
        {
            ChestLinkPlugin.Log.LogWarning("Filter UI could not clone a vanilla TMP text template.");
            return null;
        }

        TextMeshProUGUI clone = UnityEngine.Object.Instantiate(nativeTextTemplate, parent, false);
        clone.gameObject.name = objectName;
        clone.gameObject.SetActive(true);
        clone.transform.localScale = Vector3.one;
        return clone;
    }

    /// <summary>
    /// Creates a button named "ChestLink_Filter" plus name within the given anchor box, with 2
    /// units of horizontal inset. When the label clone fails, the button is destroyed, label is
    /// null and null is returned.
    /// </summary>
    private static Button CreateFilterButton(
        RectTransform parent,
        string name,
        Vector2 anchorMin,
        Vector2 anchorMax,
        out TMP_Text label)
    {
        GameObject root = new(
            "ChestLink_Filter" + name,
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(Outline));
        RectTransform rect = root.transform as RectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.offsetMin = new Vector2(2f, 0f);
        rect.offsetMax = new Vector2(-2f, 0f);

        Image image = root.GetComponent<Image>();
        Outline outline = root.GetComponent<Outline>();
        label = CreateVanillaTextClone(rect, "Label");
        if (label == null)
        {
            UnityEngine.Object.Destroy(root);
            return null;
        }
        StretchToParent(label.transform as RectTransform);
        if (_gui != null && _gui.m_containerName != null)
        {
            label.font = _gui.m_containerName.font;
        }
        label.fontSize = _gui != null && _gui.m_containerName != null
            ? Mathf.Max(13.5f, _gui.m_containerName.fontSize * 0.62f)
            : 13.5f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(1f, 0.78f, 0.35f, 1f);
        label.raycastTarget = false;

        Button button = root.GetComponent<Button>();
        button.targetGraphic = image;
        ApplyVanillaContainerButtonStyle(image, button, label, outline);
        return button;
    }

    /// <summary>
    /// Copies the Take All button's sprite, fill settings, transition, colours and label font onto
    /// a new button. Without a Take All button it uses fixed brown colours and keeps the Outline;
    /// with one, the Outline is turned off. The label size is recomputed last with the same 62
    /// percent rule used by the input.
    /// </summary>
    private static void ApplyVanillaContainerButtonStyle(Image image, Button button, TMP_Text label, Outline outline)
    {
        // Reuse the native Take All button's image, transition and label style.
        Button native = FindContainerButton("take all", "takeall", "take_all");
        if (native == null)
        {
            image.color = new Color(0.19f, 0.13f, 0.09f, 0.96f);
            if (outline != null)
            {
                outline.effectColor = new Color(0.65f, 0.38f, 0.12f, 0.9f);
                outline.effectDistance = new Vector2(1f, -1f);
            }
            return;
        }

        Image nativeImage = native.targetGraphic as Image;
        if (nativeImage == null)
            nativeImage = native.GetComponent<Image>();
        if (nativeImage != null)
        {
            image.sprite = nativeImage.sprite;
            image.overrideSprite = nativeImage.overrideSprite;
            image.material = nativeImage.material;
            image.color = nativeImage.color;
            image.type = nativeImage.type;
            image.preserveAspect = nativeImage.preserveAspect;
            image.fillCenter = nativeImage.fillCenter;
            image.fillMethod = nativeImage.fillMethod;
            image.fillAmount = nativeImage.fillAmount;
            image.fillClockwise = nativeImage.fillClockwise;
            image.fillOrigin = nativeImage.fillOrigin;
            image.pixelsPerUnitMultiplier = nativeImage.pixelsPerUnitMultiplier;
        }

        button.transition = native.transition;
        button.colors = native.colors;
        button.spriteState = native.spriteState;

        TMP_Text nativeLabel = native.GetComponentInChildren<TMP_Text>(true);
        if (nativeLabel != null)
        {
            label.font = nativeLabel.font;
            label.fontSharedMaterial = nativeLabel.fontSharedMaterial;
            label.fontStyle = nativeLabel.fontStyle;
            label.color = nativeLabel.color;
        }
        label.fontSize = _gui != null && _gui.m_containerName != null
            ? Mathf.Max(13.5f, _gui.m_containerName.fontSize * 0.62f)
            : 13.5f;

        if (outline != null)
            outline.enabled = false;
    }

    /// <summary>
    /// Builds the hidden category picker as a strip the width of the filter bar, placed 2 pixels
    /// below it and 72 pixels tall, with one icon button per entry in FilterCategoryKeys.
    /// </summary>
    private static void CreateFilterCategoryPopup(RectTransform panel, RectTransform filterRect, float localUnitsPerPixelY)
    {
        if (panel == null || filterRect == null)
            return;

        GetBoundsInParent(filterRect, panel,
            out float left, out float right, out float bottom, out float top);

        float popupTop = bottom - 2f * localUnitsPerPixelY;
        float popupBottom = popupTop - 72f * localUnitsPerPixelY;

        _filterCategoryPopup = new GameObject(
            "ChestLinkFilterCategories",
            typeof(RectTransform),
            typeof(Image),
            typeof(Outline));
        RectTransform popupRect = _filterCategoryPopup.transform as RectTransform;
        popupRect.SetParent(panel, false);
        SetParentLocalRect(popupRect, left, right, popupTop, popupBottom);

        Image popupImage = _filterCategoryPopup.GetComponent<Image>();
        popupImage.color = new Color(0.075f, 0.055f, 0.045f, 0.985f);
        popupImage.raycastTarget = true;
        Outline popupOutline = _filterCategoryPopup.GetComponent<Outline>();
        popupOutline.effectColor = new Color(0.65f, 0.38f, 0.12f, 0.95f);
        popupOutline.effectDistance = new Vector2(1f, -1f);

        // Each button takes 8/9 of the popup height, leaving 1/18 above and below. Its width is 64
        // pixels in local units as a share of the popup width, clamped to 7.5 to 14 percent.
        float iconHeightFraction = 0.8888889f;
        float iconSizeFraction = Mathf.Clamp(
            64f * localUnitsPerPixelY / Mathf.Max(1f, popupRect.rect.width), 0.075f, 0.14f);
        float iconInset = (1f - iconHeightFraction) * 0.5f;
        for (int i = 0; i < FilterCategoryKeys.Length; i++)
        {
            // A per-iteration copy, so each click listener keeps its own category index.
            int capturedIndex = i;
            // Buttons sit on a 0.14-wide pitch starting at 0.01: entry 0 is centred at 0.08 and
            // entry 6 at 0.92, so all seven fit within 0.01 to 0.99.
            float centerFraction = 0.01f + (i + 0.5f) * 0.14f;
            float minX = centerFraction - iconSizeFraction * 0.5f;
            float maxX = centerFraction + iconSizeFraction * 0.5f;
            Button button = CreateFilterButton(popupRect, "Category_" + i, new Vector2(minX, iconInset), new Vector2(maxX, 1f - iconInset), out TMP_Text label);
            if (button == null)
                continue;
            // Category buttons fill their anchor cell without the default side offsets.
            if (button.transform is RectTransform buttonRect)
            {
                buttonRect.offsetMin = Vector2.zero;
                buttonRect.offsetMax = Vector2.zero;
            }
            Image icon = CreateFilterCategoryIcon(button.transform as RectTransform, "Icon");
            ApplyFilterCategoryVisual(icon, label, i, true);
            button.onClick.AddListener(() => SetFilterCategory(capturedIndex));
        }

        _filterCategoryPopup.SetActive(false);
    }

    /// <summary>
    /// Creates a centred 24-by-24 image that ignores raycasts so clicks reach the button below;
    /// ApplyFilterCategoryVisual later sets its sprite and final size.
    /// </summary>
    private static Image CreateFilterCategoryIcon(RectTransform parent, string name)
    {
        if (parent == null)
            return null;

        GameObject root = new("ChestLink_" + name, typeof(RectTransform), typeof(Image));
        RectTransform rect = root.transform as RectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(24f, 24f);

        Image image = root.GetComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.color = Color.white;
        return image;
    }

    /// <summary>
    /// Shows the category's item icon when one resolves, clearing the label text; otherwise shows
    /// the upper-case name. Entry 0 has no prefab, so it always shows "ALL". Popup icons are 54
    /// units square and the bar icon 25, and only popup labels are set to 9.2-point text.
    /// </summary>
    private static void ApplyFilterCategoryVisual(Image icon, TMP_Text label, int index, bool popup)
    {
        index = Mathf.Clamp(index, 0, FilterCategoryKeys.Length - 1);
        Sprite sprite = GetItemIcon(FilterCategoryIconPrefabs[index]);
        bool hasIcon = sprite != null;
        if (icon != null)
        {
            icon.sprite = sprite;
            icon.enabled = hasIcon;
            RectTransform iconRect = icon.rectTransform;
            if (iconRect != null)
            {
                iconRect.sizeDelta = popup ? new Vector2(54f, 54f) : new Vector2(25f, 25f);
            }
        }

        if (label != null)
        {
            label.text = hasIcon ? "" : FilterCategoryLabels[index];
            label.fontSize = popup ? 9.2f : label.fontSize;
        }
    }

    /// <summary>
    /// Returns the icon of the item prefab with the given id, or null for an empty id, a missing
    /// ObjectDB, a prefab without an ItemDrop or icons, or any exception thrown during lookup.
    /// </summary>
    private static Sprite GetItemIcon(string prefabId)
    {
        if (string.IsNullOrEmpty(prefabId) || ObjectDB.instance == null)
            return null;
        try
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabId);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return itemDrop != null &&
                   itemDrop.m_itemData != null &&
                   itemDrop.m_itemData.m_shared != null &&
                   itemDrop.m_itemData.m_shared.m_icons != null &&
                   itemDrop.m_itemData.m_shared.m_icons.Length > 0
                ? itemDrop.m_itemData.GetIcon()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void ToggleFilterCategoryPopup()
    {
        if (_filterCategoryPopup == null)
            return;
        // When shown, the popup is moved to the last sibling so it draws over the slots beneath
        // it.
        bool show = !_filterCategoryPopup.activeSelf;
        _filterCategoryPopup.SetActive(show);
        if (show)
        {
            _filterCategoryPopup.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// The index is clamped before use, the popup closes, and the projection is rebuilt with the
    /// scroll reset to the top.
    /// </summary>
    private static void SetFilterCategory(int index)
    {
        _filterCategoryIndex = Mathf.Clamp(index, 0, FilterCategoryKeys.Length - 1);
        if (_filterCategoryPopup != null)
            _filterCategoryPopup.SetActive(false);
        UpdateFilterUi();
        ApplyFilterChange();
    }

    /// <summary>
    /// True only while both this class's own flag and the field's own focus agree.
    /// </summary>
    internal static bool IsFilterInputFocused()
    {
        return _filterInputFocused && _filterInput != null && _filterInput.isFocused;
    }

    /// <summary>
    /// Selecting the field clears any existing text, while the category stays. SetTextWithoutNotify
    /// does not raise OnFilterTextChanged, so the projection is refreshed here explicitly.
    /// </summary>
    private static void OnFilterInputSelected(string ignored)
    {
        _filterInputFocused = true;
        if (!string.IsNullOrEmpty(_filterText))
        {
            _filterText = "";
            if (_filterInput != null)
            {
                _filterInput.SetTextWithoutNotify("");
            }
            ApplyFilterChange();
        }
        SetFilterInputFocusVisual(true);
        if (ZInput.instance != null)
            ZInput.ResetAllButtonStates();
    }

    private static void OnFilterInputEnded(string value)
    {
        _filterInputFocused = false;
        SetFilterInputFocusVisual(false);
        if (ZInput.instance != null)
            ZInput.ResetAllButtonStates();
    }

    /// <summary>
    /// Submitting also deactivates the field and clears the EventSystem selection, so keyboard
    /// input stops going to it.
    /// </summary>
    private static void OnFilterInputSubmitted(string value)
    {
        _filterInputFocused = false;
        if (_filterInput != null)
            _filterInput.DeactivateInputField();
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
        SetFilterInputFocusVisual(false);
        if (ZInput.instance != null)
            ZInput.ResetAllButtonStates();
    }

    /// <summary>
    /// Switches the field between a brighter focused look and the unfocused colours, which match
    /// the ones set when the field was created.
    /// </summary>
    private static void SetFilterInputFocusVisual(bool focused)
    {
        if (_filterInput == null)
            return;

        Image background = _filterInput.GetComponent<Image>();
        if (background != null)
        {
            background.color = focused
                ? new Color(0.24f, 0.16f, 0.09f, 0.99f)
                : new Color(0.12f, 0.09f, 0.07f, 0.96f);
        }

        Outline outline = _filterInput.GetComponent<Outline>();
        if (outline != null)
        {
            outline.effectColor = focused
                ? new Color(1f, 0.62f, 0.16f, 1f)
                : new Color(0.65f, 0.38f, 0.12f, 0.9f);
        }

        if (_filterInput.placeholder is TMP_Text placeholder)
        {
            placeholder.text = focused ? "TYPE TO FILTER..." : "FILTER ITEMS...";
            placeholder.color = focused
                ? new Color(1f, 0.8f, 0.46f, 0.82f)
                : new Color(0.82f, 0.72f, 0.6f, 0.56f);
        }
    }

    /// <summary>
    /// Any typed change closes the category popup and rebuilds the projection with the scroll reset
    /// to the top.
    /// </summary>
    private static void OnFilterTextChanged(string value)
    {
        _filterText = value ?? "";
        if (_filterCategoryPopup != null)
            _filterCategoryPopup.SetActive(false);
        UpdateFilterUi();
        ApplyFilterChange();
    }

    /// <summary>
    /// Resets both the text and the category to "ALL"; the text is cleared without notification, so
    /// ApplyFilterChange runs only once.
    /// </summary>
    private static void ClearFilter()
    {
        _filterText = "";
        _filterCategoryIndex = 0;
        if (_filterInput != null)
        {
            _filterInput.SetTextWithoutNotify("");
        }
        if (_filterCategoryPopup != null)
            _filterCategoryPopup.SetActive(false);
        UpdateFilterUi();
        ApplyFilterChange();
    }

    /// <summary>
    /// Refreshes the category button visual, enables CLEAR only while a filter is active and
    /// enables SORT as StorageSorter allows for the current session.
    /// </summary>
    private static void UpdateFilterUi()
    {
        if (_filterCategoryText != null || _filterCategoryIcon != null)
        {
            int index = Mathf.Clamp(_filterCategoryIndex, 0, FilterCategoryLabels.Length - 1);
            ApplyFilterCategoryVisual(_filterCategoryIcon, _filterCategoryText, index, false);
        }
        if (_filterClearButton != null)
        {
            _filterClearButton.interactable = IsFilterActive();
        }
        if (_filterSortButton != null)
        {
            _filterSortButton.interactable = StorageSorter.CanSortCurrentSession();
        }
    }

    /// <summary>
    /// Rebuilds the projection with the scroll reset, resizes the pool to the new row count,
    /// rebinds slots, rebuilds or removes outlines and updates the match count in the title.
    /// Nothing happens before the content object exists.
    /// </summary>
    private static void ApplyFilterChange()
    {
        if (_content == null)
            return;

        RebuildFilterProjection(true);
        EnsurePool();
        UpdateVisibleSlots(true);
        RebuildOutlines();
        StorageSession session = StorageSessionManager.Current;
        if (session != null)
            SetLinkedTitle(session);
    }

    /// <summary>
    /// Whitespace-only text does not count as a filter.
    /// </summary>
    private static bool IsFilterActive()
    {
        return _filterCategoryIndex > 0 || !string.IsNullOrWhiteSpace(_filterText);
    }

    private static string GetSelectedFilterParent()
    {
        if (_filterCategoryIndex <= 0 || _filterCategoryIndex >= FilterCategoryKeys.Length)
        {
            return "";
        }
        return FilterCategoryKeys[_filterCategoryIndex];
    }

    /// <summary>
    /// Empty cells never match while a filter is active. The item must first fall under the
    /// selected parent category, compared case-insensitively. Then every whitespace-separated query
    /// token must be the prefix of some word of the localized name. For a name "Bronze nails", "br
    /// na" and "nails bronze" both match, while "ronze" does not.
    /// </summary>
    private static bool MatchesFilter(PhysicalSlotRef slot)
    {
        if (slot == null || slot.Inventory == null)
            return false;
        if (!IsFilterActive())
            return true;

        ItemDrop.ItemData item = slot.Inventory.GetItemAt(slot.X, slot.Y);
        if (item == null || item.m_shared == null)
            return false;

        string category = StorageSorter.CategorizeForFilter(item);
        string selectedParent = GetSelectedFilterParent();
        if (!string.IsNullOrEmpty(selectedParent) &&
            !string.Equals(StoragePlacementPolicy.GetParentCategory(category), selectedParent, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string query = (_filterText ?? "").Trim();
        if (query.Length == 0)
            return true;

        string rawName = item.m_shared.m_name ?? "";
        string localizedName = Localization.instance != null
            ? Localization.instance.Localize(rawName)
            : rawName;
        string[] nameTokens = localizedName.Split(
            new[] { ' ', '\t', '-', '_', '/', '\\', '.', ',', ':', ';', '(', ')', '[', ']', '{', '}', '\'', '"' },
            StringSplitOptions.RemoveEmptyEntries);
        string[] queryTokens = query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string queryToken in queryTokens)
        {
            bool foundToken = false;
            foreach (string nameToken in nameTokens)
            {
                if (nameToken.StartsWith(queryToken, StringComparison.OrdinalIgnoreCase))
                {
                    foundToken = true;
                    break;
                }
            }
            if (!foundToken)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Recomputes Slots from AllSlots and compares the result by reference and source index. When
    /// nothing changed and resetScroll is false it returns false with no side effects; otherwise it
    /// replaces the lists, recomputes the row count and content height and forces a rebind. It
    /// returns whether the projection differed, so a forced rebuild of an unchanged projection
    /// still returns false.
    /// </summary>
    private static bool RebuildFilterProjection(bool resetScroll)
    {
        List<PhysicalSlotRef> nextSlots = new();
        List<int> nextSourceIndices = new();
        bool filtering = IsFilterActive();
        for (int i = 0; i < AllSlots.Count; i++)
        {
            PhysicalSlotRef slot = AllSlots[i];
            if (filtering && !MatchesFilter(slot))
                continue;
            nextSlots.Add(slot);
            nextSourceIndices.Add(AllSlotSourceIndices[i]);
        }

        bool changed = nextSlots.Count != Slots.Count;
        if (!changed)
        {
            for (int i = 0; i < nextSlots.Count; i++)
            {
                if (!ReferenceEquals(nextSlots[i], Slots[i]) || nextSourceIndices[i] != SlotSourceIndices[i])
                {
                    changed = true;
                    break;
                }
            }
        }
        if (!changed && !resetScroll)
            return false;

        Slots.Clear();
        SlotSourceIndices.Clear();
        Slots.AddRange(nextSlots);
        SlotSourceIndices.AddRange(nextSourceIndices);
        // Rows are rounded up; 43 slots in 8 columns give 6 rows.
        _totalRows = Mathf.CeilToInt(Slots.Count / (float)_columns);
        if (_content != null)
        {
            // The content is at least one pitch tall even when nothing matches, so the viewport
            // never collapses to zero height.
            _content.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                Mathf.Max(_pitch, Mathf.Max(1, _totalRows) * _pitch));
            if (resetScroll)
            {
                _content.anchoredPosition = Vector2.zero;
            }
        }
        _firstVisibleRow = -1;
        if (resetScroll && _scroll != null)
        {
            _scroll.verticalNormalizedPosition = 1f;
        }
        return changed;
    }

    /// <summary>
    /// Records the panel's layout only once per open; Close clears the flag through
    /// RestoreVanillaPanelRect.
    /// </summary>
    private static void CaptureVanillaPanelRect(RectTransform rect)
    {
        if (rect == null || _vanillaPanelRectCaptured)
            return;

        _vanillaPanelAnchorMin = rect.anchorMin;
        _vanillaPanelAnchorMax = rect.anchorMax;
        _vanillaPanelPivot = rect.pivot;
        _vanillaPanelAnchoredPosition = rect.anchoredPosition;
        _vanillaPanelSizeDelta = rect.sizeDelta;
        _vanillaPanelLocalScale = rect.localScale;
        _vanillaPanelRectCaptured = true;
    }

    /// <summary>
    /// Writes back every captured layout value and clears the flag, so the next Open captures the
    /// geometry afresh.
    /// </summary>
    private static void RestoreVanillaPanelRect(RectTransform rect)
    {
        if (rect == null || !_vanillaPanelRectCaptured)
            return;

        rect.anchorMin = _vanillaPanelAnchorMin;
        rect.anchorMax = _vanillaPanelAnchorMax;
        rect.pivot = _vanillaPanelPivot;
        rect.localScale = _vanillaPanelLocalScale;
        rect.sizeDelta = _vanillaPanelSizeDelta;
        rect.anchoredPosition = _vanillaPanelAnchoredPosition;
        _vanillaPanelRectCaptured = false;
    }

    /// <summary>
    /// Identifies the sprite-backed background image that forms the principal layer
    /// behind the container's inventory elements, excluding button, slot and grid
    /// images and obvious selection/highlight flourishes.
    /// </summary>
    private static Image FindBestVanillaPanelImage(RectTransform vanillaContainer)
    {
        if (vanillaContainer == null)
            return null;

        // Score for each candidate: its world area, plus its share of the container's area times
        // 100000, plus bonuses for the woodpanel_container sprite, background-like names and
        // sliced images, minus 180000 for the container's own image. An image covering 80 percent
        // of the container gains 80000 from the share term alone.
        Image[] images = vanillaContainer.GetComponentsInChildren<Image>(true);
        Image containerImage = vanillaContainer.GetComponent<Image>();
        float containerArea = GetWorldArea(vanillaContainer);
        Image best = null;
        float bestScore = float.MinValue;

        foreach (Image image in images)
        {
            if (image == null || image.sprite == null)
            {
                continue;
            }

            // Never use a button, InventoryElement or grid image.
            if (image.GetComponentInParent<Button>() != null)
            {
                continue;
            }
            if (image.GetComponentInParent<InventoryElement>() != null)
            {
                continue;
            }
            if (image.GetComponentInParent<InventoryGrid>() != null)
            {
                continue;
            }

            string name = image.gameObject.name.ToLowerInvariant();
            string spriteName = image.sprite.name != null ? image.sprite.name.ToLowerInvariant() : "";

            if (name.Contains("selected") || name.Contains("selection") || name.Contains("highlight") ||
                name.Contains("hover") || name.Contains("focus") || name.Contains("mask") ||
                spriteName.Contains("selected") || spriteName.Contains("selection") ||
                spriteName.Contains("highlight") || spriteName.Contains("hover") ||
                spriteName.Contains("focus") || spriteName.Contains("mask"))
            {
                continue;
            }

            float area = GetWorldArea(image.rectTransform);
            if (area <= 1f)
            {
                continue;
            }

            float areaScore = containerArea > 1f ? area / containerArea : 0f;
            float score = area + areaScore * 100000f;

            if (spriteName.Contains("woodpanel_container"))
            {
                score += 1000000f;
            }
            if (name.Contains("background") || name.Contains("panel") || name.Contains("bkg") ||
                name.Contains("wood") || spriteName.Contains("wood") || spriteName.Contains("background") ||
                spriteName.Contains("panel"))
            {
                score += 250000f;
            }

            if (image.type == Image.Type.Sliced)
            {
                score += 50000f;
            }

            if (image == containerImage)
                score -= 180000f;

            if (score > bestScore)
            {
                bestScore = score;
                best = image;
            }
        }

        // When no child qualifies, the container's own image is used, which may be null.
        return best != null ? best : containerImage;
    }

    /// <summary>
    /// Area of the rect from its bottom-left, top-left and bottom-right world corners, which
    /// assumes the rect is not rotated.
    /// </summary>
    private static float GetWorldArea(RectTransform rect)
    {
        if (rect == null)
            return 0f;

        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);

        float width = Mathf.Abs(corners[3].x - corners[0].x);
        float height = Mathf.Abs(corners[1].y - corners[0].y);
        return width * height;
    }

    /// <summary>
    /// Distance in world units from panelLeft to the vanilla grid root's left edge. Values outside
    /// 6 to 40, or a missing grid, give the default of 10.
    /// </summary>
    private static float GetVanillaGridSidePadding(RectTransform vanillaContainer, float panelLeft)
    {
        if (_vanillaGrid == null || _vanillaGrid.m_gridRoot == null)
        {
            return 10f;
        }

        Vector3[] corners = new Vector3[4];
        _vanillaGrid.m_gridRoot.GetWorldCorners(corners);
        float gridLeft = Mathf.Min(corners[0].x, corners[1].x);

        // Match whatever padding the vanilla container system uses.
        float padding = gridLeft - panelLeft;
        if (padding < 6f || padding > 40f)
        {
            return 10f;
        }

        return padding;
    }

    /// <summary>
    /// Returns the first button under the container, in hierarchy order and including inactive
    /// ones, whose lower-case object name or label text contains any of the tokens. Tokens must
    /// therefore be given in lower case.
    /// </summary>
    private static Button FindContainerButton(params string[] tokens)
    {
        if (_gui == null || _gui.m_container == null)
        {
            return null;
        }

        Button[] buttons = _gui.m_container.GetComponentsInChildren<Button>(true);
        foreach (Button button in buttons)
        {
            if (button == null)
            {
                continue;
            }

            string haystack = button.gameObject.name.ToLowerInvariant();
            TMP_Text[] labels = button.GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text label in labels)
            {
                if (label != null && !string.IsNullOrEmpty(label.text))
                {
                    haystack += " " + label.text.ToLowerInvariant();
                }
            }

            foreach (string token in tokens)
            {
                if (haystack.Contains(token))
                    return button;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies the source image's look onto target but never preserves aspect and never receives
    /// raycasts; a null source gives a flat brown fill instead.
    /// </summary>
    private static void CopyVanillaPanelImage(Image source, Image target)
    {
        if (target == null)
            return;

        if (source == null)
        {
            target.color = new Color(0.2f, 0.12f, 0.07f, 0.96f);
            target.raycastTarget = false;
            return;
        }

        target.sprite = source.sprite;
        target.overrideSprite = source.overrideSprite;
        target.material = source.material;
        target.color = source.color;
        target.type = source.type;
        target.preserveAspect = false;
        target.fillCenter = source.fillCenter;
        target.fillMethod = source.fillMethod;
        target.fillAmount = source.fillAmount;
        target.fillClockwise = source.fillClockwise;
        target.fillOrigin = source.fillOrigin;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        target.raycastTarget = false;
    }

    private static void StretchToParent(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Expresses rect's four world corners in parent's local space and takes their min and max.
    /// Outputs stay 0 when either rect is null.
    /// </summary>
    private static void GetBoundsInParent(
        RectTransform rect,
        RectTransform parent,
        out float left,
        out float right,
        out float bottom,
        out float top)
    {
        left = 0f;
        right = 0f;
        bottom = 0f;
        top = 0f;

        if (rect == null || parent == null)
        {
            return;
        }

        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);

        left = float.MaxValue;
        right = float.MinValue;
        bottom = float.MaxValue;
        top = float.MinValue;

        foreach (Vector3 world in corners)
        {
            Vector3 local = parent.InverseTransformPoint(world);
            left = Mathf.Min(left, local.x);
            right = Mathf.Max(right, local.x);
            bottom = Mathf.Min(bottom, local.y);
            top = Mathf.Max(top, local.y);
        }
    }

    /// <summary>
    /// With anchors and pivot all at the centre, sizeDelta is the full size and localPosition the
    /// centre. For example, left -100, right 100, top 50 and bottom -150 give size 200 by 200
    /// centred at (0, -50). Note the argument order: left, right, top, bottom.
    /// </summary>
    private static void SetParentLocalRect(
        RectTransform rect,
        float left,
        float right,
        float top,
        float bottom)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.localScale = Vector3.one;

        rect.sizeDelta = new Vector2(right - left, top - bottom);

        Vector3 p = rect.localPosition;
        p.x = (left + right) * 0.5f;
        p.y = (bottom + top) * 0.5f;
        rect.localPosition = p;
    }

    /// <summary>
    /// Same header rule as CreateFilterBar but in the panel's local space: 36 pixels below the
    /// panel top, lowered to the bottom of the title and of the Take All and Place Stacks buttons
    /// when present.
    /// </summary>
    private static float GetLinkedHeaderBottomLocal(RectTransform panel, float localUnitsPerPixelY)
    {
        if (panel == null)
            return 0f;

        // Start from the native 36 px header row and move down below the title
        // and the header buttons, whichever reaches lowest.
        float headerBottomLocal = panel.rect.yMax - 36f * localUnitsPerPixelY;

        if (_gui != null && _gui.m_containerName != null)
        {
            GetBoundsInParent(
                _gui.m_containerName.rectTransform,
                panel,
                out _, out _,
                out float titleBottom,
                out _);

            headerBottomLocal = Mathf.Min(headerBottomLocal, titleBottom);
        }

        Button takeAllButton = FindContainerButton("take all", "takeall", "take_all");
        Button stackButton = FindContainerButton("place stacks", "placestacks", "stackall", "stack_all");
        RectTransform takeAllRect = takeAllButton != null
            ? takeAllButton.transform as RectTransform
            : null;
        if (takeAllRect != null)
        {
            GetBoundsInParent(
                takeAllRect,
                panel,
                out _, out _,
                out float bottom,
                out _);

            headerBottomLocal = Mathf.Min(headerBottomLocal, bottom);
        }

        RectTransform stackRect = stackButton != null
            ? stackButton.transform as RectTransform
            : null;
        if (stackRect != null)
        {
            GetBoundsInParent(
                stackRect,
                panel,
                out _, out _,
                out float bottom,
                out _);

            headerBottomLocal = Mathf.Min(headerBottomLocal, bottom);
        }

        return headerBottomLocal;
    }

    /// <summary>
    /// Scrolls the linked view with the mouse wheel whenever the pointer is over
    /// the panel, regardless of which child element is under the pointer.
    /// </summary>
    private static void HandleGlobalMouseWheel()
    {
        // Runs only after CreateDedicatedPanel has built the scroll hierarchy.
        if (_panelRect == null || _scroll == null || _content == null || _viewport == null)
        {
            return;
        }

        float scrollDeltaY = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scrollDeltaY) < 0.01f)
            return;

        Canvas canvas = _panelRect.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            return;
        }

        Canvas rootCanvas = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
        Camera eventCamera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : rootCanvas.worldCamera;

        Vector3 mouse = Input.mousePosition;
        Vector2 mousePosition = new Vector2(mouse.x, mouse.y);

        if (!RectTransformUtility.RectangleContainsScreenPoint(_panelRect, mousePosition, eventCamera))
        {
            return;
        }

        // Scrolling is impossible when the content is no taller than the viewport.
        float maxScroll = Mathf.Max(0f, _content.rect.height - _viewport.rect.height);
        if (maxScroll <= 0.01f)
            return;

        // One wheel unit moves the configured number of rows, at least one. With a 70-unit pitch,
        // 3 rows per tick and 700 units of scroll range, each unit moves 210 / 700 = 0.3 of the
        // normalized position; a positive delta raises it, which moves toward the top.
        float scrollPixels = _pitch * Mathf.Max(1f, Settings.ScrollRowsPerTick.Value);
        float normalizedStep = scrollPixels / maxScroll;

        // Inertia is stopped so the ScrollRect does not keep moving after the jump, and slots are
        // rebound at once instead of waiting for Tick.
        _scroll.StopMovement();
        _scroll.verticalNormalizedPosition = Mathf.Clamp01(
            _scroll.verticalNormalizedPosition + scrollDeltaY * normalizedStep);

        UpdateVisibleSlots(true);
    }



    /// <summary>
    /// The flag prevents subscribing the same handler twice to the static Canvas event.
    /// </summary>
    private static void HookRenderClamp()
    {
        if (_renderClampHooked)
            return;

        Canvas.willRenderCanvases += OnWillRenderCanvases;
        _renderClampHooked = true;
    }

    private static void UnhookRenderClamp()
    {
        if (!_renderClampHooked)
            return;

        Canvas.willRenderCanvases -= OnWillRenderCanvases;
        _renderClampHooked = false;
    }

    /// <summary>
    /// Canvas.willRenderCanvases fires before canvases are rendered, so the clamp also covers
    /// layout changes made after Tick.
    /// </summary>
    private static void OnWillRenderCanvases()
    {
        ApplyRuntimeScreenClamp();
    }

    /// <summary>
    /// Keeps the panel's sides and top fixed and moves its bottom to 40 physical pixels above the
    /// screen bottom, then keeps the scroll root's bottom margin at 44 screen pixels. It exits when
    /// the panel or its parent is gone or when it is already running.
    /// </summary>
    private static void ApplyRuntimeScreenClamp()
    {
        if (_applyingRenderClamp || _panelRect == null)
            return;

        RectTransform parentReference = _panelRect.parent as RectTransform;
        if (parentReference == null)
            return;

        Canvas canvas = _panelRect.GetComponentInParent<Canvas>();
        if (canvas == null)
            return;

        Canvas rootCanvas = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
        Camera eventCamera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : rootCanvas.worldCamera;

        Rect physicalRect = rootCanvas.pixelRect;
        float physicalBottomScreenY = physicalRect.yMin + 40f;

        Vector2 physicalBottomPoint = new(physicalRect.center.x, physicalBottomScreenY);

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentReference,
                physicalBottomPoint,
                eventCamera,
                out Vector2 physicalBottomLocal))
        {
            return;
        }

        GetBoundsInParent(
            _panelRect,
            parentReference,
            out float left,
            out float right,
            out float currentBottom,
            out float currentTop);

        float requestedBottom = physicalBottomLocal.y;

        // Keep at least roughly two rows of height.
        float minHeight = Mathf.Max(120f, _pitch * 2f);
        requestedBottom = Mathf.Min(requestedBottom, currentTop - minHeight);

        if (Mathf.Abs(currentBottom - requestedBottom) > 0.01f)
        {
            _applyingRenderClamp = true;
            try
            {
                SetParentLocalRect(_panelRect, left, right, currentTop, requestedBottom);
            }
            finally
            {
                _applyingRenderClamp = false;
            }
        }

        // Keep the scroll viewport anchored relative to the corrected physical panel bottom.
        if (_scrollRoot != null)
        {
            // The panel's world y scale is used as pixels per local unit, so 44 pixels at a scale
            // of 0.5 becomes 88 local units.
            float pixelsPerLocalUnit = Mathf.Max(
                0.001f,
                Mathf.Abs(_panelRect.lossyScale.y));

            float safeBottomMargin = 44f / pixelsPerLocalUnit;

            Vector2 scrollOffsetMin = _scrollRoot.offsetMin;
            if (Mathf.Abs(scrollOffsetMin.y - safeBottomMargin) > 0.01f)
            {
                scrollOffsetMin.y = safeBottomMargin;
                _scrollRoot.offsetMin = scrollOffsetMin;
            }
        }

        // After five frames past panel creation this sets the flag once; nothing else is done
        // here.
        if (!_runtimeClampLogged && _panelCreatedFrame >= 0 && Time.frameCount - _panelCreatedFrame >= 5)
        {
            _runtimeClampLogged = true;
        }
    }

    // ---------------------------------------------------------------------
    // Pool and slot rebinding
    // ---------------------------------------------------------------------

    private static void RefreshModelIfNeeded(StorageSession session)
    {
        // The signature covers only source count, container identities and inventory sizes, so
        // item moves do not rebuild the model. Item changes still appear because BindSlot reads
        // the live item from each inventory.
        int signature = ComputeModelSignature(session);
        if (signature == _lastModelSignature)
            return;

        RebuildModel(session);
        EnsurePool();

        UpdateVisibleSlots(true);
        RebuildOutlines();
    }

    /// <summary>
    /// Combines the source count and, for each source with an inventory, its container instance id
    /// and inventory width and height. unchecked lets the multiply-and-add wrap on overflow instead
    /// of throwing.
    /// </summary>
    private static int ComputeModelSignature(StorageSession session)
    {
        unchecked
        {
            int hash = 17;
            if (session == null || session.Sources == null)
                return hash;

            hash = hash * 31 + session.Sources.Count;
            foreach (StorageSource source in session.Sources)
            {
                if (source == null || source.Inventory == null)
                    continue;
                hash = hash * 31 + (source.Container != null ? source.Container.GetInstanceID() : 0);
                hash = hash * 31 + source.Inventory.GetWidth();
                hash = hash * 31 + source.Inventory.GetHeight();
            }
            return hash;
        }
    }

    /// <summary>
    /// Rebuilds Sources, AllSlots and the projection from the session, then stores the signature of
    /// what was built.
    /// </summary>
    private static void RebuildModel(StorageSession session)
    {
        AllSlots.Clear();
        AllSlotSourceIndices.Clear();
        Slots.Clear();
        SlotSourceIndices.Clear();
        Sources.Clear();
        int linearIndex = 0;

        foreach (StorageSource source in session.Sources)
        {
            if (source == null || source.Inventory == null)
                continue;

            // The source is added to Sources before its inventory is resolved, so a source whose
            // container returns no inventory keeps an index but contributes no cells.
            int sourceIndex = Sources.Count;
            Sources.Add(source);

            Inventory inventory = source.Container != null
                ? source.Container.GetInventory()
                : source.Inventory;
            if (inventory == null)
                continue;

            int width = inventory.GetWidth();
            int height = inventory.GetHeight();

            // Rows are read from the highest y down to 0 and x left to right; a 2 by 2 inventory
            // adds (0,1), (1,1), (0,0), (1,0). linearIndex keeps counting across sources.
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    AllSlots.Add(new PhysicalSlotRef(source, inventory, x, y, linearIndex, inventory.GetItemAt(x, y)));
                    AllSlotSourceIndices.Add(sourceIndex);
                    linearIndex++;
                }
            }
        }

        // The projection is rebuilt with the scroll reset to the top.
        RebuildFilterProjection(true);
        _lastModelSignature = ComputeModelSignature(session);
    }

    /// <summary>
    /// Sizes the pool to the rows that can be seen plus two, capped at the total row count and
    /// never below one row, then adds or destroys objects at the end of the pool. For example, a
    /// 500-unit viewport with a 70-unit pitch needs 8 + 2 = 10 rows, but with only 6 total rows and
    /// 8 columns the pool holds 48 slots.
    /// </summary>
    private static void EnsurePool()
    {
        // Canvas must have current geometry before viewport height is read.
        Canvas.ForceUpdateCanvases();

        float viewportHeight = Mathf.Max(_pitch, _viewport.rect.height);

        // One partial row above and below for smooth scrolling; never allocate
        // more pooled objects than the actual physical slot count.
        int desiredPooledRows = Mathf.Max(1, Mathf.CeilToInt(viewportHeight / _pitch) + 2);
        desiredPooledRows = Mathf.Min(desiredPooledRows, Mathf.Max(1, _totalRows));
        int desiredPooledSlots = desiredPooledRows * _columns;

        while (Pool.Count < desiredPooledSlots)
        {
            Pool.Add(CreatePooledSlot(Pool.Count));
        }

        while (Pool.Count > desiredPooledSlots)
        {
            int last = Pool.Count - 1;
            if (Pool[last] != null && Pool[last].Root != null)
            {
                UnityEngine.Object.Destroy(Pool[last].Root);
            }
            Pool.RemoveAt(last);
        }
    }

    /// <summary>
    /// Clones the vanilla slot prefab under the content object. Objects without an InventoryElement
    /// are destroyed and an exception is thrown. The key-binding text is blanked and selection
    /// visuals are hidden.
    /// </summary>
    private static PooledSlot CreatePooledSlot(int index)
    {
        GameObject go = UnityEngine.Object.Instantiate(_vanillaGrid.m_elementPrefab, _content);
        go.name = "ChestLinkSlot_" + index;

        RectTransform rect = go.transform as RectTransform;
        InventoryElement element = go.GetComponent<InventoryElement>();
        if (element == null)
        {
            UnityEngine.Object.Destroy(go);
            throw new InvalidOperationException("Vanilla inventory element prefab has no InventoryElement component.");
        }

        TMP_Text bindingText = go.transform.Find("binding")?.GetComponent<TMP_Text>();
        if (bindingText != null)
        {
            bindingText.enabled = false;
            bindingText.text = "";
        }

        SuppressVanillaSlotChrome(go, element);

        PooledSlot pooled = new()
        {
            Root = go,
            Rect = rect,
            Element = element
        };

        // Mouse input is attached per pooled slot so it always queries the current
        // logical index at the moment the click happens; the same pooled GameObject
        // is rebound as the viewport scrolls.
        UIInputHandler inputHandler = go.GetComponentInChildren<UIInputHandler>(true);
        if (inputHandler != null)
        {
            inputHandler.m_onLeftClick += _ => OnLinkedSlotLeftClick(pooled);
            inputHandler.m_onRightDown += _ => OnLinkedSlotRightClick(pooled);
        }
        else
        {
            ChestLinkPlugin.Log.LogWarning(
                $"Combined view slot {index} has no UIInputHandler; " +
                "mouse interaction will be unavailable for that pooled slot.");
        }

        // Drag-related events are also per-slot so a held drag can be released
        // over any linked item slot after scrolling rebinds the pooled objects.
        UIDragHandler dragHandler = go.GetComponentInChildren<UIDragHandler>(true);
        if (dragHandler != null)
        {
            dragHandler.m_onBeginDrag += _ => OnLinkedSlotBeginDrag(pooled);
            dragHandler.m_onEndDrag += _ => OnLinkedSlotEndDrag();
            dragHandler.m_onReleasedOn += _ => OnLinkedSlotReleasedOn(pooled);
        }
        else
        {
            ChestLinkPlugin.Log.LogWarning(
                $"Combined view slot {index} has no UIDragHandler; " +
                "held drag/release will be unavailable for that pooled slot.");
        }

        // Labels are created up front only when enabled; SetLabel can still create one later for a
        // pooled slot that lacks it.
        if (Settings.ShowChestLabels.Value)
            pooled.Label = CreateLabel(go.transform);

        return pooled;
    }

    /// <summary>
    /// Clones the container title object so labels share its font, at 48 percent of its size with
    /// an 8-point floor, top-left aligned and not raycast targets.
    /// </summary>
    private static TMP_Text CreateLabel(Transform parent)
    {
        if (_gui == null || _gui.m_containerName == null)
        {
            return null;
        }

        GameObject go = UnityEngine.Object.Instantiate(
            _gui.m_containerName.gameObject,
            parent);

        go.name = "ChestLinkLabel";

        TMP_Text label = go.GetComponent<TMP_Text>();
        if (label == null)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }

        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.TopLeft;
        label.fontSize = Mathf.Max(8f, _gui.m_containerName.fontSize * 0.48f);
        label.text = "";
        return label;
    }

    private static void UpdateVisibleSlots(bool force)
    {
        if (_content == null || _viewport == null || Pool.Count == 0)
        {
            return;
        }

        // The content's y position is the distance scrolled. Binding starts one row above the
        // first visible row, but never beyond one row after the last full screen. For example,
        // with a 70-unit pitch and 300 units scrolled, floor 4.28 = 4 gives row 3; with a 500-unit
        // viewport (8 rows) and 20 total rows, the first row is capped at 13.
        float contentY = Mathf.Max(0f, _content.anchoredPosition.y);
        int firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt(contentY / _pitch) - 1);
        int visibleRows = Mathf.Max(1, Mathf.CeilToInt(_viewport.rect.height / _pitch));
        int lastFirstRow = Mathf.Max(0, _totalRows - visibleRows);
        firstVisibleRow = Mathf.Min(firstVisibleRow, lastFirstRow + 1);

        // Without force, nothing is rebound unless the first row changed.
        if (!force && firstVisibleRow == _firstVisibleRow)
        {
            return;
        }

        _firstVisibleRow = firstVisibleRow;

        // Center the slot grid within the available content width.
        float gridWidth = _columns * _pitch;
        // Centres the grid horizontally; a content narrower than the grid gets no padding.
        float leftSlotPadding = Mathf.Max(0f, (_content.rect.width - gridWidth) * 0.5f);

        for (int i = 0; i < Pool.Count; i++)
        {
            PooledSlot pooled = Pool[i];

            int pooledRow = i / _columns;
            int pooledColumn = i % _columns;
            int logicalRow = firstVisibleRow + pooledRow;
            int logicalIndex = logicalRow * _columns + pooledColumn;

            // Pool cells that fall past the end of Slots are hidden and unbound, so their input
            // handlers ignore events.
            if (logicalIndex < 0 || logicalIndex >= Slots.Count)
            {
                pooled.Root.SetActive(false);
                pooled.LogicalIndex = -1;
                continue;
            }

            pooled.Root.SetActive(true);

            // Slots are anchored at their top-left corner on a fixed pitch.
            pooled.Rect.anchorMin = new Vector2(0f, 1f);
            pooled.Rect.anchorMax = new Vector2(0f, 1f);
            // Cells are placed at their real row in content space, so the scroll offset moves them
            // with the content.
            pooled.Rect.anchoredPosition = new Vector2(
                leftSlotPadding + pooledColumn * _pitch,
                -logicalRow * _pitch);
            pooled.LogicalIndex = logicalIndex;

            BindSlot(pooled, logicalIndex);
        }
    }

    /// <summary>
    /// Repaints one pooled element from the live item at its physical cell: icon, "stack/max"
    /// amount for stackables, quality when the item has several levels, a durability bar only when
    /// damaged and the no-teleport mark unless the TeleportAll global key is set. Equipped, queued
    /// and food marks are always off, and empty cells clear every visual and the tooltip.
    /// </summary>
    private static void BindSlot(PooledSlot pooled, int logicalIndex)
    {
        PhysicalSlotRef slot = Slots[logicalIndex];
        int sourceIndex = SlotSourceIndices[logicalIndex];
        StorageSource source = Sources[sourceIndex];
        ItemDrop.ItemData item = slot.Inventory.GetItemAt(slot.X, slot.Y);

        InventoryElement element = pooled.Element;
        // The element is initialised with its position in the combined grid, not in the chest it
        // belongs to.
        element.Initialize(logicalIndex % _columns, logicalIndex / _columns);

        // Remove vanilla selection/drop flourishes every bind, because pooled
        // InventoryElements are reused.
        SuppressVanillaSlotChrome(pooled.Root, element);

        element.m_used = item != null;
        // Drop highlighting depends on the drag state at bind time, so it is current only as of
        // the last rebind.
        element.m_canBeDroppedOn = CanDropOnLinkedSlot(slot, item);

        if (item != null)
        {
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = Color.white;
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            if (element.m_amount.enabled)
            {
                element.m_amount.text = string.Format("{0}/{1}", item.m_stack, item.m_shared.m_maxStackSize);
            }

            element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            if (element.m_quality.enabled)
            {
                element.m_quality.text = item.m_quality.ToString();
            }

            bool showDurability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(showDurability);
            if (showDurability)
            {
                element.m_durability.SetValue(item.GetDurabilityPercentage());
            }

            element.m_equiped.enabled = false;
            element.m_queued.enabled = false;

            bool noTeleport = !item.m_shared.m_teleportable &&
                              ZoneSystem.instance != null &&
                              !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);

            element.m_noteleport.enabled = noTeleport;
            element.m_food.enabled = false;

            if (element.m_tooltip != null)
            {
                PopulateVanillaItemTooltip(item, element.m_tooltip);
            }
        }
        else
        {
            element.m_icon.enabled = false;
            element.m_amount.enabled = false;
            element.m_quality.enabled = false;
            element.m_equiped.enabled = false;
            element.m_queued.enabled = false;
            element.m_noteleport.enabled = false;
            element.m_food.enabled = false;
            element.m_durability.gameObject.SetActive(false);

            if (element.m_tooltip != null)
            {
                element.m_tooltip.m_topic = "";
                element.m_tooltip.m_text = "";
            }
        }

        SetLabel(pooled, logicalIndex, sourceIndex, source);
    }

    // ---------------------------------------------------------------------
    // Public integration hooks
    // ---------------------------------------------------------------------

    internal static bool IsLinkedViewActive()
    {
        // Active only while the stored session id still matches and more than one source was
        // built.
        StorageSession session = StorageSessionManager.Current;
        return _gui != null && session != null && session.Id == _sessionId && Sources.Count > 1;
    }

    /// <summary>
    /// The live list, not a copy: it is rebuilt with the model and emptied by Close.
    /// </summary>
    internal static IList<StorageSource> ActiveSources => Sources;
    internal static bool CanMutateLinkedSource(StorageSource source) => CanMutateSource(source);

    /// <summary>
    /// Stores a player item into the best eligible linked chest.
    /// </summary>
    internal static bool TryStorePlayerItem(ItemDrop.ItemData item)
    {
        // Nothing is stored while the combined view is inactive.
        if (!IsLinkedViewActive() || item == null)
            return false;
        return StoreFromPlayer(item);
    }

    /// <summary>
    /// Toolbar Take All action for the combined view.
    /// </summary>
    internal static void TakeAllFromToolbar()
    {
        TakeAllLinked();
    }

    internal static void RefreshFromExternalAction()
    {
        // Only repaints; the model is not rebuilt.
        if (IsLinkedViewActive())
            ForceVisualRefresh();
    }

    /// <summary>
    /// Completes a held drag over the linked slot at the given screen point, if any.
    /// </summary>
    internal static bool TryCompleteHeldDragAtScreenPoint(Vector2 screenPoint)
    {
        // Returns true whenever a linked slot is under the point, even if the drop was refused;
        // any drag still held after the attempt is cleared. Returns false, leaving the drag
        // untouched, when no drag is active or no linked slot is hit.
        if (!IsLinkedViewActive())
            return false;

        if (!TryGetDragState(out ItemDrop.ItemData dragItem, out Inventory dragInventory, out int dragAmount))
            return false;

        if (!TryFindLinkedSlotAtScreenPoint(screenPoint, out PhysicalSlotRef targetSlot))
            return false;

        TryDropDraggedItem(targetSlot, dragItem, dragInventory, dragAmount);
        if (HasDraggedItem())
            ClearDragItem();
        return true;
    }

    /// <summary>
    /// Routes a quick-move from the player grid into the linked chests while no
    /// drag is in progress.
    /// </summary>
    internal static bool TryHandlePlayerQuickMove(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier modifier)
    {
        // Only a plain move-modifier click on this gui's player grid, with no drag in progress, is
        // taken. It returns true even if StoreFromPlayer stored nothing, so the caller treats the
        // click as handled.
        if (!IsLinkedViewActive() ||
            gui == null || gui != _gui ||
            grid == null || grid != gui.m_playerGrid ||
            modifier != InventoryGrid.Modifier.Move || item == null ||
            HasDraggedItem())
        {
            return false;
        }

        StoreFromPlayer(item);
        return true;
    }

    /// <summary>
    /// Routes a click on a player slot that drops an item dragged out of a
    /// linked chest, the same way as a drag ending on that slot.
    /// </summary>
    internal static bool TryHandlePlayerSlotDrop(InventoryGui gui, InventoryGrid grid, Vector2i pos)
    {
        // Only a drag that came out of one of the linked chests and targets this gui's player grid
        // is handled here.
        if (!IsLinkedViewActive() ||
            gui == null || gui != _gui ||
            grid == null || grid != gui.m_playerGrid ||
            !TryGetDragState(out ItemDrop.ItemData dragItem, out Inventory dragInventory, out int dragAmount) ||
            FindSourceForInventory(dragInventory) == null)
        {
            return false;
        }

        TryDropDraggedItemToPlayer(pos, dragItem, dragInventory, dragAmount);
        return true;
    }

    /// <summary>
    /// Hides the vanilla Take All and Place Stacks buttons, recording each button's click event and
    /// active state first. The hooked flags keep a second call from overwriting the originals.
    /// </summary>
    private static void HookLinkedControls()
    {
        if (_gui == null)
            return;
        _takeAllButton = FindContainerButton("take all", "takeall", "take_all");
        if (_takeAllButton != null && !_takeAllHooked)
        {
            _originalTakeAllClick = _takeAllButton.onClick;
            _takeAllWasActive = _takeAllButton.gameObject.activeSelf;
            _takeAllButton.gameObject.SetActive(false);
            _takeAllHooked = true;
        }

        _placeStacksButton = FindContainerButton("place stacks", "placestacks", "stackall", "stack_all");
        if (_placeStacksButton != null && !_placeStacksHooked)
        {
            _originalPlaceStacksClick = _placeStacksButton.onClick;
            _placeStacksWasActive = _placeStacksButton.gameObject.activeSelf;
            _placeStacksButton.gameObject.SetActive(false);
            _placeStacksHooked = true;
        }
    }

    /// <summary>
    /// Reassigns each button's original click event, or an empty one, and its original active
    /// state, then forgets the buttons so the next Open finds them again.
    /// </summary>
    private static void RestoreLinkedControls()
    {
        if (_takeAllHooked && _takeAllButton != null)
        {
            _takeAllButton.onClick = _originalTakeAllClick ?? new Button.ButtonClickedEvent();
            _takeAllButton.gameObject.SetActive(_takeAllWasActive);
        }
        _takeAllButton = null;
        _originalTakeAllClick = null;
        _takeAllHooked = false;
        _takeAllWasActive = false;

        if (_placeStacksHooked && _placeStacksButton != null)
        {
            _placeStacksButton.onClick = _originalPlaceStacksClick ?? new Button.ButtonClickedEvent();
            _placeStacksButton.gameObject.SetActive(_placeStacksWasActive);
        }
        _placeStacksButton = null;
        _originalPlaceStacksClick = null;
        _placeStacksHooked = false;
        _placeStacksWasActive = false;
    }

    /// <summary>
    /// Starts a native drag of the whole stack from a linked cell. It is skipped for unbound cells,
    /// while another drag is active, while Alt, Shift or Ctrl is held, for empty cells and for
    /// chests that cannot be changed now.
    /// </summary>
    private static void OnLinkedSlotBeginDrag(PooledSlot pooled)
    {
        if (pooled == null || pooled.LogicalIndex < 0 || pooled.LogicalIndex >= Slots.Count)
            return;
        if (HasDraggedItem())
            return;

        // Modifier-held drags belong to the click handlers, not to a drag start.
        if (IsAnyTransferModifierHeld())
            return;

        PhysicalSlotRef slot = Slots[pooled.LogicalIndex];
        if (slot == null || !CanMutateSource(slot.Source))
            return;
        ItemDrop.ItemData item = slot.Inventory.GetItemAt(slot.X, slot.Y);
        if (item == null)
            return;
        SetupDragItem(item, slot.Inventory, item.m_stack);
    }

    /// <summary>
    /// Releasing a drag onto a bound linked cell drops it there.
    /// </summary>
    private static void OnLinkedSlotReleasedOn(PooledSlot pooled)
    {
        if (pooled == null || pooled.LogicalIndex < 0 || pooled.LogicalIndex >= Slots.Count)
            return;

        if (!TryGetDragState(out ItemDrop.ItemData dragItem, out Inventory dragInventory, out int dragAmount))
            return;

        PhysicalSlotRef target = Slots[pooled.LogicalIndex];
        TryDropDraggedItem(target, dragItem, dragInventory, dragAmount);
    }

    /// <summary>
    /// At drag end the mouse position is tested against linked slots first, then player slots.
    /// </summary>
    private static void OnLinkedSlotEndDrag()
    {
        if (!TryGetDragState(out ItemDrop.ItemData dragItem, out Inventory dragInventory, out int dragAmount))
            return;

        Vector3 mouse = Input.mousePosition;
        Vector2 screenPoint = new(mouse.x, mouse.y);
        if (TryFindLinkedSlotAtScreenPoint(screenPoint, out PhysicalSlotRef targetSlot))
        {
            TryDropDraggedItem(targetSlot, dragItem, dragInventory, dragAmount);
        }
        else if (TryFindPlayerSlotAtScreenPoint(screenPoint, out Vector2i playerPosition))
        {
            TryDropDraggedItemToPlayer(playerPosition, dragItem, dragInventory, dragAmount);
        }

        // No valid destination leaves Valheim's native drag state active.
    }

    /// <summary>
    /// Only active, bound pool cells are tested, so the search covers just the rows currently on
    /// screen.
    /// </summary>
    private static bool TryFindLinkedSlotAtScreenPoint(Vector2 screenPoint, out PhysicalSlotRef slot)
    {
        slot = null;
        Camera eventCamera = GetUiCamera();
        foreach (PooledSlot pooled in Pool)
        {
            if (pooled == null || pooled.Root == null || !pooled.Root.activeInHierarchy || pooled.Rect == null)
                continue;
            if (pooled.LogicalIndex < 0 || pooled.LogicalIndex >= Slots.Count)
                continue;
            if (RectTransformUtility.RectangleContainsScreenPoint(pooled.Rect, screenPoint, eventCamera))
            {
                slot = Slots[pooled.LogicalIndex];
                return slot != null;
            }
        }
        return false;
    }

    /// <summary>
    /// Tests the mouse against the player grid's private element list and returns the grid position
    /// of the first active element containing the point, or (-1, -1) when none does.
    /// </summary>
    private static bool TryFindPlayerSlotAtScreenPoint(Vector2 screenPoint, out Vector2i position)
    {
        position = new Vector2i(-1, -1);
        if (_gui == null || _gui.m_playerGrid == null || GridElementsField == null)
            return false;

        object raw = GridElementsField.GetValue(_gui.m_playerGrid);
        if (!(raw is System.Collections.IList elements))
            return false;

        Camera eventCamera = GetUiCamera();
        foreach (object entry in elements)
        {
            if (!(entry is InventoryElement element) || element == null || element.gameObject == null)
                continue;
            if (!element.gameObject.activeInHierarchy)
                continue;
            if (!(element.transform is RectTransform rect) || rect == null)
                continue;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, eventCamera))
                continue;

            position = element.Position;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches by reference against each source's stored Inventory; the player's inventory or any
    /// other inventory outside the linked set gives null.
    /// </summary>
    private static StorageSource FindSourceForInventory(Inventory inventory)
    {
        if (inventory == null) return null;
        foreach (StorageSource candidate in Sources)
        {
            if (candidate != null && ReferenceEquals(candidate.Inventory, inventory))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks locks before mutability, reporting the source lock as MOVE-OUT and the target lock as
    /// MOVE-IN. reason holds the user message on failure. An inventory outside the linked set is
    /// not checked, so a player-to-chest move only tests the chest.
    /// </summary>
    private static bool CanRouteTransfer(Inventory sourceInventory, Inventory targetInventory, out string reason)
    {
        reason = "";
        StorageSource sourceContainer = FindSourceForInventory(sourceInventory);
        StorageSource targetContainer = FindSourceForInventory(targetInventory);
        ChestLinkTransactions.LockInfo blockedLock;
        if (sourceContainer != null && ChestLinkTransactions.TryGetBlockingLock(sourceContainer.Container, out blockedLock))
        {
            ChestLinkTransactions.ReportBlockedAttempt("MOVE-OUT", sourceContainer.Container, blockedLock);
            reason = ChestLinkTransactions.GetBlockedUserMessage(blockedLock);
            return false;
        }
        if (targetContainer != null && ChestLinkTransactions.TryGetBlockingLock(targetContainer.Container, out blockedLock))
        {
            ChestLinkTransactions.ReportBlockedAttempt("MOVE-IN", targetContainer.Container, blockedLock);
            reason = ChestLinkTransactions.GetBlockedUserMessage(blockedLock);
            return false;
        }
        if (sourceContainer != null && !CanMutateSource(sourceContainer))
        {
            reason = "Chest unavailable. Try again shortly.";
            return false;
        }
        if (targetContainer != null && !CanMutateSource(targetContainer))
        {
            reason = "Chest unavailable. Try again shortly.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shows the reason at screen centre and also logs it when debug logging is on; an empty reason
    /// shows nothing.
    /// </summary>
    private static void ShowTransferBlocked(string reason)
    {
        if (string.IsNullOrEmpty(reason))
            return;
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason);
        }
        if (Settings.DebugLogging.Value)
        {
            ChestLinkPlugin.Log.LogWarning(reason);
        }
    }

    /// <summary>
    /// Swaps two different item types between inventories. It refuses same-type items and
    /// partial-stack drags. In multiplayer the swap is sent as a move to the target slot for the
    /// owner to validate; locally both items are unequipped and InventoryTransaction.TrySwap
    /// exchanges them.
    /// </summary>
    private static bool TrySwapDifferentItems(
        Inventory sourceInventory,
        ItemDrop.ItemData sourceItem,
        int dragAmount,
        Inventory targetInventory,
        ItemDrop.ItemData targetItem,
        Vector2i targetPosition)
    {
        if (sourceInventory == null || sourceItem == null ||
            targetInventory == null || targetItem == null ||
            sourceItem.m_shared == null || targetItem.m_shared == null)
            return false;
        if (sourceItem.IsSameType(targetItem))
            return false;

        // Valheim swaps only when the dragged stack is the complete source slot.
        if (dragAmount < sourceItem.m_stack)
            return false;

        if (!CanRouteTransfer(sourceInventory, targetInventory, out string error))
        {
            ShowTransferBlocked(error);
            return false;
        }

        // In multiplayer, let the owner validate type and slot space instead of
        // rejecting the swap locally.
        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession())
        {
            bool networkResult = StorageTransfer.Move(
                targetInventory,
                sourceInventory,
                sourceItem,
                dragAmount,
                targetPosition.x,
                targetPosition.y);
            if (!networkResult && Settings.DebugLogging.Value)
                ChestLinkPlugin.Log.LogWarning("Linked item swap was rejected by the reserved inventory transaction.");
            return networkResult;
        }

        // Preserve native equipment semantics: neither swapped item stays equipped.
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            player.RemoveEquipAction(sourceItem);
            player.RemoveEquipAction(targetItem);
            player.UnequipItem(sourceItem, false);
            player.UnequipItem(targetItem, false);
        }

        var sourcePosition = sourceItem.m_gridPos;
        bool result = InventoryTransaction.TrySwap(
            sourceInventory,
            sourceItem,
            sourcePosition,
            targetInventory,
            targetItem,
            targetPosition,
            out error);
        if (!result && Settings.DebugLogging.Value && !string.IsNullOrEmpty(error))
        {
            ChestLinkPlugin.Log.LogWarning("Linked item swap rejected: " + error);
        }
        return result;
    }

    /// <summary>
    /// Drops a dragged stack onto a player slot. Same slot clears the drag; multiplayer drags from
    /// a linked chest go through SharedTransfers; quest items never cross inventories; a different
    /// item type triggers a swap; otherwise up to the dragged amount merges into or fills the slot.
    /// On a refused move, a drag that still has items is set up again with what remains.
    /// </summary>
    private static bool TryDropDraggedItemToPlayer(
        Vector2i position,
        ItemDrop.ItemData dragItem,
        Inventory dragInventory,
        int dragAmount)
    {
        Player player = Player.m_localPlayer;
        if (player == null || dragItem == null || dragInventory == null || dragAmount <= 0)
            return false;

        Inventory playerInventory = player.GetInventory();
        if (playerInventory == null)
            return false;

        // Dropping on the slot the item came from just ends the drag.
        if (ReferenceEquals(dragInventory, playerInventory) && dragItem.m_gridPos == position)
        {
            ClearDragItem();
            return true;
        }

        // In multiplayer, moves out of a linked chest go through the shared
        // transfer path so the chest and player inventory are committed together.
        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
        {
            StorageSource networkSource = FindSourceForInventory(dragInventory);
            if (networkSource != null)
            {
                bool networkResult = SharedTransfers.Move(
                    networkSource.Container,
                    dragInventory,
                    playerInventory,
                    dragItem,
                    dragAmount,
                    position);
                if (networkResult)
                    ClearDragItem();
                return networkResult;
            }
        }

        string routeError;
        if (!CanRouteTransfer(dragInventory, playerInventory, out routeError))
        {
            ShowTransferBlocked(routeError);
            return false;
        }

        ItemDrop.ItemData targetItem = playerInventory.GetItemAt(position.x, position.y);
        if ((dragItem.m_shared.m_questItem || (targetItem != null && targetItem.m_shared.m_questItem))
            && !ReferenceEquals(dragInventory, playerInventory))
        {
            return false;
        }

        if (targetItem != null && !targetItem.IsSameType(dragItem))
        {
            bool swapResult = TrySwapDifferentItems(
                dragInventory,
                dragItem,
                dragAmount,
                playerInventory,
                targetItem,
                position);
            if (swapResult)
            {
                ClearDragItem();
                ForceVisualRefresh();
            }
            return swapResult;
        }

        // Preserve native equipment semantics before modifying either inventory.
        player.RemoveEquipAction(targetItem);
        player.RemoveEquipAction(dragItem);
        player.UnequipItem(dragItem, false);
        player.UnequipItem(targetItem, false);

        // The move is limited to what the stack still holds, which may have shrunk since the drag
        // began.
        int amount = Mathf.Min(dragAmount, dragItem.m_stack);

        // The shared transfer targets the selected slot, merging stacks first.
        bool result = StorageTransfer.Move(
            playerInventory,
            dragInventory,
            dragItem,
            amount,
            position.x,
            position.y);

        if (result)
        {
            ClearDragItem();
        }
        else if (dragInventory.ContainsItem(dragItem) && dragItem.m_stack > 0)
        {
            SetupDragItem(dragItem, dragInventory, Mathf.Min(dragAmount, dragItem.m_stack));
        }
        else
        {
            ClearDragItem();
        }

        ForceVisualRefresh();
        return result;
    }

    /// <summary>
    /// Returns null for overlay canvases, as RectTransformUtility expects, or when no panel exists.
    /// </summary>
    private static Camera GetUiCamera()
    {
        if (_panelRect == null) return null;
        Canvas canvas = _panelRect.GetComponentInParent<Canvas>();
        if (canvas == null) return null;
        Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
        return root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
    }

    private static bool IsAnyTransferModifierHeld()
    {
        // Alt, Shift or Ctrl on either side of the keyboard counts.
        return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
            Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ||
            Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    /// <summary>
    /// Order of precedence: an active drag is dropped here; Ctrl moves the whole stack to the
    /// player; Shift on a stack of more than one opens the split dialog; any other click picks up
    /// the whole stack.
    /// </summary>
    private static void OnLinkedSlotLeftClick(PooledSlot pooled)
    {
        if (pooled == null || pooled.LogicalIndex < 0 || pooled.LogicalIndex >= Slots.Count)
            return;

        PhysicalSlotRef slot = Slots[pooled.LogicalIndex];

        // An active drag is dropped into this slot.
        if (TryGetDragState(out ItemDrop.ItemData dragItem, out Inventory dragInventory, out int dragAmount))
        {
            TryDropDraggedItem(slot, dragItem, dragInventory, dragAmount);
            return;
        }

        ItemDrop.ItemData item = slot.Inventory.GetItemAt(slot.X, slot.Y);
        if (item == null)
            return;

        bool controlHeld =
            Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool shiftHeld =
            Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        if (controlHeld)
        {
            MoveLinkedItemToPlayer(slot, item);
            return;
        }

        if (shiftHeld && item.m_stack > 1)
        {
            // Valheim's own split dialog selects the split amount for the owning inventory.
            ShowSplitDialog(item, slot.Inventory);
        }
        else
            SetupDragItem(item, slot.Inventory, item.m_stack);
    }

    /// <summary>
    /// Uses the item from its chest. It does nothing during a drag or on an empty cell, and in
    /// multiplayer the request goes through SharedTransfers.Use instead of direct use.
    /// </summary>
    private static void OnLinkedSlotRightClick(PooledSlot pooled)
    {
        if (pooled == null || pooled.LogicalIndex < 0 || pooled.LogicalIndex >= Slots.Count || Player.m_localPlayer == null)
        {
            return;
        }

        if (HasDraggedItem())
        {
            return;
        }

        PhysicalSlotRef slot = Slots[pooled.LogicalIndex];
        ItemDrop.ItemData item = slot.Inventory.GetItemAt(slot.X, slot.Y);
        if (item == null)
        {
            return;
        }

        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
        {
            SharedTransfers.Use(slot.Source.Container, item);
            return;
        }

        if (!CanMutateSource(slot.Source))
            return;

        // Use the item from its owning chest inventory with native UseItem behavior.
        Player.m_localPlayer.UseItem(slot.Inventory, item, true);
        ForceVisualRefresh();
    }

    /// <summary>
    /// Decides the drop highlight for a cell. The cell's own drag origin is always allowed;
    /// otherwise routing must pass, an empty cell always accepts, a same-type stack accepts while
    /// it is below its maximum, and a different item accepts only a full-stack drag for a swap. For
    /// example, dragging 5 of 20 onto a different item is refused.
    /// </summary>
    private static bool CanDropOnLinkedSlot(PhysicalSlotRef slot, ItemDrop.ItemData targetItem)
    {
        if (slot == null || !CanMutateSource(slot.Source))
            return false;

        // Ask Valheim's native drag state what it currently intends to move.
        if (!TryGetDragState(out ItemDrop.ItemData dragItem, out Inventory dragInventory, out int dragAmount))
            return false;
        if (dragItem == null || dragInventory == null || dragAmount <= 0)
            return false;

        // Dropping exactly back on the source slot leaves its stack unchanged.
        if (ReferenceEquals(dragInventory, slot.Inventory) &&
            dragItem.m_gridPos.x == slot.X && dragItem.m_gridPos.y == slot.Y)
        {
            return true;
        }

        if (!CanRouteTransfer(dragInventory, slot.Inventory, out _))
            return false;

        if (targetItem == null)
            return true;

        if (targetItem.IsSameType(dragItem))
            return targetItem.m_stack < targetItem.m_shared.m_maxStackSize;

        return dragAmount >= dragItem.m_stack;
    }

    /// <summary>
    /// Drops a dragged stack onto a linked cell. Same cell clears the drag. In multiplayer, drags
    /// from outside the linked set or within one chest use SharedTransfers, while chest-to-chest
    /// moves run as a mutation over both chests. Locally it follows the same checks as the player
    /// drop: routing, quest items, swap for different types, then a move of up to the dragged
    /// amount with the drag re-established on failure.
    /// </summary>
    private static void TryDropDraggedItem(
        PhysicalSlotRef slot,
        ItemDrop.ItemData dragItem,
        Inventory dragInventory,
        int dragAmount)
    {
        if (slot == null || dragItem == null || dragInventory == null || dragAmount <= 0)
            return;
        if (!CanMutateSource(slot.Source))
            return;
        if (ReferenceEquals(dragInventory, slot.Inventory) &&
            dragItem.m_gridPos.x == slot.X && dragItem.m_gridPos.y == slot.Y)
        {
            ClearDragItem();
            return;
        }

        // In multiplayer, moves into a chest from outside the linked set, or within
        // one chest, use the shared transfer; chest-to-chest moves run as a
        // transaction over both chests.
        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
        {
            StorageSource networkSource = FindSourceForInventory(dragInventory);
            if (networkSource == null || ReferenceEquals(dragInventory, slot.Inventory))
            {
                if (SharedTransfers.Move(slot.Source.Container, dragInventory, slot.Inventory, dragItem, dragAmount,
                    new Vector2i(slot.X, slot.Y)))
                    ClearDragItem();
                return;
            }

            StorageSource transactionSource = FindSourceForInventory(dragInventory);
            System.Collections.Generic.List<StorageSource> involvedSources =
                new System.Collections.Generic.List<StorageSource>();
            if (transactionSource != null)
                involvedSources.Add(transactionSource);
            // Pass one source per involved chest.
            if (slot.Source != null && !involvedSources.Contains(slot.Source))
                involvedSources.Add(slot.Source);
            Vector2i sourcePos = dragItem.m_gridPos;
            ItemDrop.ItemData expectedSource = dragItem.Clone();
            ItemDrop.ItemData expectedTarget = slot.Inventory.GetItemAt(slot.X, slot.Y);
            ItemDrop.ItemData expectedTargetClone = expectedTarget != null ? expectedTarget.Clone() : null;
            int requestedAmount = dragAmount;
            // The delegate re-reads the source and target cells, gives up if either no longer
            // matches its snapshot, and then calls this method again; when that call runs with
            // IsExecutingChestMutation set, it takes the local path below.
            bool accepted = ChestLinkTransactions.BeginMutation(
                involvedSources,
                transactionSource != null ? "MOVE-CHEST" : "MOVE-IN",
                delegate()
                {
                    ItemDrop.ItemData currentSource = transactionSource != null
                        ? dragInventory.GetItemAt(sourcePos.x, sourcePos.y)
                        : dragInventory.GetItemAt(sourcePos.x, sourcePos.y);
                    if (currentSource == null || !NetworkInventoryCommit.SameSnapshot(currentSource, expectedSource))
                        return false;
                    ItemDrop.ItemData currentTarget = slot.Inventory.GetItemAt(slot.X, slot.Y);
                    if (expectedTargetClone == null && currentTarget != null)
                        return false;
                    if (expectedTargetClone != null && (currentTarget == null || !NetworkInventoryCommit.SameSnapshot(currentTarget, expectedTargetClone)))
                        return false;
                    TryDropDraggedItem(slot, currentSource,
                        dragInventory, Mathf.Min(requestedAmount, currentSource.m_stack));
                    return true;
                },
                null);
            // Once the mutation is accepted the drag ends; the move itself is performed by the
            // delegate.
            if (accepted) ClearDragItem();
            return;
        }

        string reason;
        if (!CanRouteTransfer(dragInventory, slot.Inventory, out reason))
        {
            ShowTransferBlocked(reason);
            return;
        }

        ItemDrop.ItemData targetItem = slot.Inventory.GetItemAt(slot.X, slot.Y);
        if ((dragItem.m_shared.m_questItem || (targetItem != null && targetItem.m_shared.m_questItem))
            && !ReferenceEquals(dragInventory, slot.Inventory))
        {
            return;
        }

        if (targetItem != null && !targetItem.IsSameType(dragItem))
        {
            bool result = TrySwapDifferentItems(
                dragInventory,
                dragItem,
                dragAmount,
                slot.Inventory,
                targetItem,
                new Vector2i(slot.X, slot.Y));
            if (result)
            {
                ClearDragItem();
                ForceVisualRefresh();
            }
            return;
        }

        // Preserve native equipment semantics before modifying either inventory.
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            player.RemoveEquipAction(targetItem);
            player.RemoveEquipAction(dragItem);
            player.UnequipItem(dragItem, false);
            player.UnequipItem(targetItem, false);
        }

        int amount = Mathf.Min(dragAmount, dragItem.m_stack);

        // The transfer targets the requested grid coordinate directly and will
        // merge into or fill that exact physical slot.
        bool moved = StorageTransfer.Move(
            slot.Inventory,
            dragInventory,
            dragItem,
            amount,
            slot.X,
            slot.Y);

        if (moved)
        {
            ClearDragItem();
        }
        else if (dragInventory.ContainsItem(dragItem) && dragItem.m_stack > 0)
        {
            SetupDragItem(dragItem, dragInventory, Mathf.Min(dragAmount, dragItem.m_stack));
        }
        else
        {
            ClearDragItem();
        }

        ForceVisualRefresh();
    }

    /// <summary>
    /// Moves a whole linked-chest stack into the player's inventory, through the
    /// shared transfer path in multiplayer and directly otherwise.
    /// </summary>
    private static bool MoveLinkedItemToPlayer(PhysicalSlotRef slot, ItemDrop.ItemData item)
    {
        // Quest items are never moved out of the chest.
        Player player = Player.m_localPlayer;
        if (player == null || slot == null || item == null || item.m_shared == null || item.m_shared.m_questItem)
            return false;

        // The position (-1, -1) is passed as other calls in this class do when no particular
        // target slot is chosen.
        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
            return SharedTransfers.Move(slot.Source.Container, slot.Inventory, player.GetInventory(), item, item.m_stack,
                new Vector2i(-1, -1));

        ChestLinkTransactions.LockInfo lockInfo;
        if (slot.Source != null && ChestLinkTransactions.TryGetBlockingLock(slot.Source.Container, out lockInfo))
        {
            ChestLinkTransactions.ReportBlockedAttempt("QUICK-MOVE-OUT", slot.Source.Container, lockInfo);
            ShowTransferBlocked(ChestLinkTransactions.GetBlockedUserMessage(lockInfo));
            return false;
        }

        if (!CanMutateSource(slot.Source))
            return false;

        Inventory playerInventory = player.GetInventory();
        // The move is attempted only when the whole item fits in the player inventory.
        if (playerInventory == null || !playerInventory.CanAddItem(item))
            return false;

        // Move the live chest item reference rather than a clone.
        StorageTransfer.Move(playerInventory, slot.Inventory, item);
        ForceVisualRefresh();
        return true;
    }

    /// <summary>
    /// Stores a player item into the chest chosen by StoragePlacementPolicy. It refuses quest items
    /// and items no longer in the player inventory, and reports the first blocked source when no
    /// chest qualifies; locally the item is unequipped before the move.
    /// </summary>
    private static bool StoreFromPlayer(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (player == null || item == null || item.m_shared == null || item.m_shared.m_questItem)
            return false;

        Inventory playerInventory = player.GetInventory();
        // Ignore a cached item that the player inventory no longer contains.
        if (playerInventory == null || !playerInventory.ContainsItem(item))
            return false;

        StorageSource destination = FindStoreDestination(item);
        if (destination == null)
        {
            ChestLinkTransactions.ReportFirstBlockedAttempt("STORE", Sources);
            return false;
        }

        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
            return SharedTransfers.Move(destination.Container, playerInventory, destination.Inventory, item, item.m_stack,
                new Vector2i(-1, -1));

        player.RemoveEquipAction(item);
        player.UnequipItem(item);

        StorageTransfer.Move(destination.Inventory, playerInventory, item);
        ForceVisualRefresh();
        return true;
    }

    /// <summary>
    /// CanMutateSource is passed as the filter, so locked or unowned chests are never chosen.
    /// </summary>
    private static StorageSource FindStoreDestination(ItemDrop.ItemData item)
    {
        return StoragePlacementPolicy.FindStoreDestination(Sources, item, CanMutateSource);
    }

    /// <summary>
    /// Moves chest contents into the player inventory. In multiplayer the whole operation is
    /// wrapped in a mutation over every source, and the delegate calls this method again. Without a
    /// filter each chest is moved in full; with one, only matching non-quest stacks are moved.
    /// Locked or unchangeable chests are skipped and only counted for the debug log.
    /// </summary>
    private static void TakeAllLinked()
    {
        Player player = Player.m_localPlayer;
        if (!IsLinkedViewActive() || player == null)
            return;

        Inventory target = player.GetInventory();
        if (target == null)
            return;

        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
        {
            ChestLinkTransactions.BeginMutation(Sources, "TAKE-ALL", delegate()
            {
                TakeAllLinked();
                return true;
            }, null);
            return;
        }

        int requested = 0;
        int skipped = 0;
        if (!IsFilterActive())
        {
            int movedSources = 0;
            foreach (StorageSource source in Sources)
            {
                ChestLinkTransactions.LockInfo lockInfo;
                if (ChestLinkTransactions.TryGetBlockingLock(source.Container, out lockInfo))
                {
                    ChestLinkTransactions.ReportBlockedAttempt("TAKE-ALL", source.Container, lockInfo);
                    skipped++;
                    continue;
                }
                if (!CanMutateSource(source))
                {
                    skipped++;
                    continue;
                }

                StorageTransfer.MoveAll(target, source.Inventory);
                movedSources++;
            }

            if (Settings.DebugLogging.Value)
            {
                ChestLinkPlugin.Log.LogInfo(
                    $"Linked Take All requested across {movedSources} chest(s); " +
                    $"skipped {skipped} unsafe source(s); multiplayer=" +
                    $"{(ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() ? "yes" : "no")}.");
            }
            ForceVisualRefresh();
            return;
        }

        // Materialize the current filtered projection first so later transfers cannot
        // invalidate this loop's source references or change which stacks match.
        System.Collections.Generic.List<PhysicalSlotRef> matches = new System.Collections.Generic.List<PhysicalSlotRef>();
        // Matches come from AllSlots, not Slots, but use the same filter, and each one is checked
        // again before it moves.
        foreach (PhysicalSlotRef candidate in AllSlots)
        {
            if (candidate == null || candidate.Inventory == null || !MatchesFilter(candidate))
                continue;
            ItemDrop.ItemData candidateItem = candidate.Inventory.GetItemAt(candidate.X, candidate.Y);
            if (candidateItem == null || candidateItem.m_shared == null || candidateItem.m_shared.m_questItem)
                continue;
            matches.Add(candidate);
        }

        foreach (PhysicalSlotRef slot in matches)
        {
            ItemDrop.ItemData exact = slot.Inventory.GetItemAt(slot.X, slot.Y);
            if (exact == null || exact.m_shared == null || exact.m_shared.m_questItem || !MatchesFilter(slot))
                continue;
            StorageSource source = FindSourceForInventory(slot.Inventory);
            if (source == null)
            {
                skipped++;
                continue;
            }
            ChestLinkTransactions.LockInfo lockInfo;
            if (ChestLinkTransactions.TryGetBlockingLock(source.Container, out lockInfo))
            {
                ChestLinkTransactions.ReportBlockedAttempt("FILTERED-TAKE-ALL", source.Container, lockInfo);
                skipped++;
                continue;
            }
            if (!CanMutateSource(source))
            {
                skipped++;
                continue;
            }
            // Stacks that do not fit in the player inventory are left in place without counting as
            // skipped.
            if (!target.CanAddItem(exact))
                continue;
            StorageTransfer.Move(target, slot.Inventory, exact);
            requested++;
        }

        if (Settings.DebugLogging.Value)
        {
            ChestLinkPlugin.Log.LogInfo(
                $"Linked FILTERED Take All requested {requested} matching stack(s); " +
                $"skipped {skipped} unsafe source/stack(s); multiplayer=" +
                $"{(ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() ? "yes" : "no")}.");
        }
        ForceVisualRefresh();
    }

    /// <summary>
    /// Tops up stacks in every chest that can be changed from the player's inventory, using
    /// StackAll per chest. Multiplayer wraps the pass in one mutation over all sources, and locked
    /// or unchangeable chests are skipped and counted for the debug log.
    /// </summary>
    private static void PlaceStacksLinked()
    {
        Player player = Player.m_localPlayer;
        if (!IsLinkedViewActive() || player == null)
            return;

        Inventory source = player.GetInventory();
        if (source == null)
            return;

        if (ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
        {
            ChestLinkTransactions.BeginMutation(Sources, "PLACE-STACKS", delegate()
            {
                PlaceStacksLinked();
                return true;
            }, null);
            return;
        }

        int movedSources = 0;
        int skipped = 0;
        foreach (StorageSource destination in Sources)
        {
            ChestLinkTransactions.LockInfo lockInfo;
            if (ChestLinkTransactions.TryGetBlockingLock(destination.Container, out lockInfo))
            {
                ChestLinkTransactions.ReportBlockedAttempt("PLACE-STACKS", destination.Container, lockInfo);
                skipped++;
                continue;
            }
            if (!CanMutateSource(destination))
            {
                skipped++;
                continue;
            }

            StorageTransfer.StackAll(destination.Inventory, source);
            movedSources++;
        }

        if (Settings.DebugLogging.Value)
        {
            ChestLinkPlugin.Log.LogInfo(
                $"Linked Place Stacks requested across {movedSources} chest(s); " +
                $"skipped {skipped} unsafe source(s); multiplayer=" +
                $"{(ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession() ? "yes" : "no")}.");
        }
        ForceVisualRefresh();
    }

    /// <summary>
    /// Decides whether a chest may change now, in order: it needs a container and inventory; during
    /// a transaction commit only chests in that commit qualify; a chest in the current commit
    /// qualifies; a blocking lock disqualifies; offline any chest qualifies; in multiplayer the
    /// chest needs a network owner.
    /// </summary>
    private static bool CanMutateSource(StorageSource source)
    {
        if (source == null || source.Container == null || source.Inventory == null)
            return false;

        // While a transaction commit runs, only the chests in that commit may change.
        if (ChestLinkTransactions.IsExecutingChestMutation)
            return ChestLinkTransactions.IsCurrentCommitChest(source.Container);
        if (ChestLinkTransactions.IsCurrentCommitChest(source.Container))
            return true;
        if (ChestLinkTransactions.TryGetBlockingLock(source.Container, out _))
            return false;

        if (!ChestLink.Compatibility.MultiUserChestCompat.IsMultiplayerSession())
            return true;

        return ChestLink.Compatibility.MultiUserChestCompat.HasNetworkOwner(source.Container);
    }




    private static bool HasDraggedItem()
    {
        return TryGetDragState(out _, out _, out _);
    }

    /// <summary>
    /// A drag counts as active only when the drag object, item, inventory and a positive amount are
    /// all present. Any missing reflection member makes it report no drag.
    /// </summary>
    private static bool TryGetDragState(out ItemDrop.ItemData item, out Inventory inventory, out int amount)
    {
        item = null;
        inventory = null;
        amount = 0;

        if (_gui == null || DragGoField == null || DragItemField == null || DragInventoryField == null || DragAmountField == null)
            return false;

        GameObject dragGo = DragGoField.GetValue(_gui) as GameObject;
        item = DragItemField.GetValue(_gui) as ItemDrop.ItemData;
        inventory = DragInventoryField.GetValue(_gui) as Inventory;
        object raw = DragAmountField.GetValue(_gui);
        if (raw is int intAmount)
            amount = intAmount;
        return dragGo != null && item != null && inventory != null && amount > 0;
    }

    /// <summary>
    /// Calls the game's private SetupDragItem; an exception is logged and the drag state is left as
    /// the call left it.
    /// </summary>
    private static void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (_gui == null || SetupDragItemMethod == null)
            return;
        try
        {
            SetupDragItemMethod.Invoke(_gui, new object[] { item, inventory, amount });
        }
        catch (Exception e)
        {
            ChestLinkPlugin.Log.LogWarning("Linked slot drag setup failed: " + e.Message);
        }
    }

    private static void ClearDragItem()
    {
        // Passing a null item and inventory is how this class ends the native drag.
        SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// Opens InventoryGui's own split dialog for the item in its owning inventory,
    /// preserving vanilla split limits and placement.
    /// </summary>
    private static void ShowSplitDialog(ItemDrop.ItemData item, Inventory inventory)
    {
        // Nothing is opened without a gui, the reflected method, an item or an inventory.
        if (_gui == null || ShowSplitDialogMethod == null || item == null || inventory == null)
            return;
        try
        {
            ShowSplitDialogMethod.Invoke(_gui, new object[] { item, inventory });
        }
        catch (Exception e)
        {
            ChestLinkPlugin.Log.LogWarning("Linked slot split dialog failed: " + e.Message);
        }
    }

    /// <summary>
    /// Rebuilds and repaints the combined view immediately after a transaction,
    /// keeping the current scroll position.
    /// </summary>
    internal static void RefreshAfterTransaction()
    {
        // Needs an open view with content; with one source or none the call does nothing.
        StorageSession session = StorageSessionManager.Current;
        if (session == null || session.Sources == null || session.Sources.Count <= 1 || _gui == null || _content == null)
            return;

        // RebuildModel resets the scroll to the top, so the normalized position is saved first and
        // written back after the pool is resized.
        float oldScroll = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
        RebuildModel(session);
        EnsurePool();
        if (_scroll != null) _scroll.verticalNormalizedPosition = Mathf.Clamp01(oldScroll);
        _firstVisibleRow = -1;
        UpdateVisibleSlots(true);
        RebuildOutlines();
        // Both timers are set to now so the next Tick does not redo this work.
        _lastModelRefreshTime = Time.unscaledTimeAsDouble;
        _lastVisualRefreshTime = Time.unscaledTimeAsDouble;
    }

    /// <summary>
    /// Rebinds visible slots immediately and marks the visual refresh as overdue. The projection is
    /// only recomputed while filtering, and the pool and outlines only when it actually changed.
    /// </summary>
    private static void ForceVisualRefresh()
    {
        _lastVisualRefreshTime = -1000d;
        bool filterChanged = IsFilterActive() && RebuildFilterProjection(false);
        if (filterChanged)
        {
            EnsurePool();
            RebuildOutlines();
        }
        UpdateVisibleSlots(true);
    }

    /// <summary>
    /// Fills the slot tooltip through the vanilla grid's own item tooltip builder,
    /// falling back to the localized item name.
    /// </summary>
    private static void PopulateVanillaItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (tooltip == null)
            return;

        if (item == null || item.m_shared == null)
        {
            tooltip.m_topic = "";
            tooltip.m_text = "";
            return;
        }

        try
        {
            // The player grid is preferred as the tooltip builder, with the container grid as
            // fallback.
            InventoryGrid grid = _gui != null && _gui.m_playerGrid != null
                ? _gui.m_playerGrid
                : _vanillaGrid;
            if (grid != null && CreateItemTooltipMethod != null)
            {
                CreateItemTooltipMethod.Invoke(grid, new object[] { item, tooltip });
                return;
            }
        }
        catch (Exception ex)
        {
            // Keep storage fully usable; only the pooled slot's tooltip payload is lost.
            if (Settings.DebugLogging.Value)
                ChestLinkPlugin.Log.LogWarning("Linked item vanilla-tooltip generation failed: " + ex.Message);
        }

        tooltip.m_topic = Localization.instance != null
            ? Localization.instance.Localize(item.m_shared.m_name)
            : item.m_shared.m_name;
        tooltip.m_text = "";
    }

    /// <summary>
    /// Draws one border per chest around that chest's cells in the projection. The grid origin is
    /// derived from the first active pooled slot's real rectangle, because the slot graphic may be
    /// smaller than the pitch.
    /// </summary>
    private static void RebuildOutlines()
    {
        DestroyOutlines();

        // Borders identify physical containers; a filtered projection would make
        // them misleading, so they are suppressed while filtering.
        if (IsFilterActive())
            return;

        if (!Settings.ShowContainerDividers.Value || Sources.Count == 0 || Pool.Count == 0)
        {
            return;
        }

        // Use the first visible slot as the geometry reference.
        PooledSlot referenceSlot = null;
        foreach (PooledSlot pooled in Pool)
        {
            if (pooled != null && pooled.Root != null && pooled.Root.activeSelf && pooled.LogicalIndex >= 0)
            {
                referenceSlot = pooled;
                break;
            }
        }

        if (referenceSlot == null)
        {
            return;
        }

        Vector3[] corners = new Vector3[4];
        referenceSlot.Rect.GetWorldCorners(corners);

        float left = float.MaxValue;
        float right = float.MinValue;
        float top = float.MinValue;
        float bottom = float.MaxValue;

        foreach (Vector3 world in corners)
        {
            Vector3 local = _content.InverseTransformPoint(world);
            left = Mathf.Min(left, local.x);
            right = Mathf.Max(right, local.x);
            top = Mathf.Max(top, local.y);
            bottom = Mathf.Min(bottom, local.y);
        }

        float slotWidth = Mathf.Max(1f, right - left);
        float slotHeight = Mathf.Max(1f, top - bottom);

        // Half of the spare space between slot and pitch is added on each side. With a 70-unit
        // pitch and a 64-unit slot, the gap is 6 and the border sits 3 units outside the slot.
        float widthGap = Mathf.Max(0f, _pitch - slotWidth);
        float heightGap = Mathf.Max(0f, _pitch - slotHeight);

        int referenceColumn = referenceSlot.LogicalIndex % _columns;
        int referenceRow = referenceSlot.LogicalIndex / _columns;

        // The reference slot's column and row offsets are taken away to find the grid's top-left
        // corner in content space.
        float gridLeft = left - widthGap * 0.5f - referenceColumn * _pitch;
        float gridTop = top + heightGap * 0.5f + referenceRow * _pitch;

        for (int sourceIndex = 0; sourceIndex < Sources.Count; sourceIndex++)
        {
            List<Vector2Int> cells = new();
            // Cells come from the full projection, not just the pooled rows, so each border covers
            // the whole chest even where it is scrolled out of view.
            for (int logical = 0; logical < SlotSourceIndices.Count; logical++)
            {
                if (SlotSourceIndices[logical] != sourceIndex)
                    continue;

                int column = logical % _columns;
                int row = logical / _columns;
                cells.Add(new Vector2Int(column, row));
            }

            if (cells.Count == 0)
                continue;

            GameObject outlineGo = new(
                "ChestLinkOutline_" + sourceIndex,
                typeof(RectTransform),
                typeof(ChestGroupOutline));

            outlineGo.transform.SetParent(_content, false);

            RectTransform outlineRect = outlineGo.GetComponent<RectTransform>();
            outlineRect.anchorMin = new Vector2(0f, 1f);
            outlineRect.anchorMax = new Vector2(1f, 1f);
            outlineRect.pivot = new Vector2(0f, 1f);
            outlineRect.anchoredPosition = Vector2.zero;
            // Each outline spans the full content height and is drawn after the slots.
            outlineRect.sizeDelta = new Vector2(0f, _content.rect.height);

            ChestGroupOutline outline = outlineGo.GetComponent<ChestGroupOutline>();

            StorageSource source = Sources[sourceIndex];
            Color borderColor = GetBorderColor(source);
            float borderWidth = _borderThickness;
            if (source != null && source.IsAnchor)
            {
                // The anchor container receives an additional accent.
                borderColor = Color.Lerp(borderColor, Color.white, 0.28f);
                borderColor.a = Mathf.Max(borderColor.a, 0.98f);
                borderWidth *= 1.2f;
            }
            outline.Configure(cells, _pitch, gridLeft, gridTop, widthGap, heightGap,
                borderColor, borderWidth);

            outlineGo.transform.SetAsLastSibling();

            Outlines.Add(outline);
        }
    }

    /// <summary>
    /// Destroys every outline object and empties the list.
    /// </summary>
    private static void DestroyOutlines()
    {
        foreach (ChestGroupOutline outline in Outlines)
        {
            if (outline != null)
                UnityEngine.Object.Destroy(outline.gameObject);
        }
        Outlines.Clear();
    }

    /// <summary>
    /// A label appears only on the first cell of each chest's run, meaning logical index 0 or a
    /// cell whose predecessor belongs to another chest, and never while filtering. For example,
    /// with a first chest of 16 cells, labels sit on cells 0 and 16. The label box is 2.8 pitches
    /// wide, so it runs past its own cell.
    /// </summary>
    private static void SetLabel(
        PooledSlot pooled,
        int logicalIndex,
        int sourceIndex,
        StorageSource source)
    {
        bool showLabel =
            !IsFilterActive() &&
            Settings.ShowChestLabels.Value &&
            (logicalIndex == 0 || GetSourceIndex(logicalIndex - 1) != sourceIndex);

        if (!showLabel)
        {
            if (pooled.Label != null)
                pooled.Label.gameObject.SetActive(false);
            return;
        }

        if (pooled.Label == null)
            pooled.Label = CreateLabel(pooled.Root.transform);

        if (pooled.Label == null)
            return;

        pooled.Label.gameObject.SetActive(true);
        pooled.Label.text = GetSourceLabel(source);
        pooled.Label.color = GetBorderColor(source);

        RectTransform labelRect = pooled.Label.rectTransform;
        labelRect.anchorMin = new Vector2(0f, 1f);
        labelRect.anchorMax = new Vector2(0f, 1f);
        labelRect.pivot = new Vector2(0f, 1f);
        labelRect.anchoredPosition = new Vector2(2f, -2f);
        labelRect.sizeDelta = new Vector2(_pitch * 2.8f, _pitch * 0.35f);
        pooled.Label.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Returns -1 for an index outside the projection.
    /// </summary>
    private static int GetSourceIndex(int logicalIndex)
    {
        if (logicalIndex < 0 || logicalIndex >= SlotSourceIndices.Count)
        {
            return -1;
        }
        return SlotSourceIndices[logicalIndex];
    }

    /// <summary>
    /// Uses the localized inventory name, falling back to the source's DisplayName when that is
    /// blank, and to "Chest" when there is no source or inventory.
    /// </summary>
    private static string GetSourceLabel(StorageSource source)
    {
        if (source == null || source.Inventory == null)
        {
            return "Chest";
        }

        string name = source.Inventory.GetName();
        if (Localization.instance != null)
            name = Localization.instance.Localize(name);

        if (string.IsNullOrWhiteSpace(name))
            name = source.DisplayName;

        return name;
    }

    /// <summary>
    /// Returns a neutral brown unless colour coding is on. Otherwise the lower-cased container name
    /// with "(Clone)" removed is tested in a fixed order, and the first rule that matches wins;
    /// "piece_chest" must match exactly. For example, "piece_chest_wood(Clone)" fails the exact
    /// test and gets the wood colour. Unmatched names fall back on slot count: 32 or more, 24 or
    /// more, else a dark brown.
    /// </summary>
    private static Color GetBorderColor(StorageSource source)
    {
        if (!Settings.ColorCodeChestBorders.Value)
        {
            return new Color(0.58f, 0.42f, 0.25f, 0.94f);
        }

        string containerName = source != null && source.Container != null && source.Container.name != null
            ? source.Container.name.Replace("(Clone)", "").Trim().ToLowerInvariant()
            : "";

        if (containerName.Contains("grausten"))
            return new Color(0.72f, 0.73f, 0.70f, 0.96f); // gray
        if (containerName.Contains("blackmetal"))
            return new Color(0.18f, 0.38f, 0.28f, 0.97f); // deep green
        if (containerName == "piece_chest")
            return new Color(0.78f, 0.55f, 0.22f, 0.97f); // gold
        if (containerName.Contains("private"))
            return new Color(0.67f, 0.48f, 0.24f, 0.96f);
        if (containerName.Contains("barrel"))
            return new Color(0.43f, 0.27f, 0.13f, 0.95f);
        if (containerName.Contains("wood"))
            return new Color(0.50f, 0.32f, 0.15f, 0.97f);
        if (containerName.Contains("warderobe") || containerName.Contains("wardrobe"))
            return new Color(0.30f, 0.28f, 0.23f, 0.95f);

        int slots = source != null ? source.SlotCount : 0;
        if (slots >= 32) return new Color(0.18f, 0.38f, 0.28f, 0.95f);
        if (slots >= 24) return new Color(0.78f, 0.55f, 0.22f, 0.95f);

        return new Color(0.36f, 0.22f, 0.11f, 0.95f);
    }

    /// <summary>
    /// Hides the element's selection object and drop-focus graphic through reflection, then clears
    /// and disables any descendant graphic whose name contains selected, dropfocus, drop_focus or
    /// focus, or is exactly "border".
    /// </summary>
    private static void SuppressVanillaSlotChrome(GameObject root, InventoryElement element)
    {
        if (element != null)
        {
            object selected = SelectedVisualField?.GetValue(element);
            if (selected is GameObject selectedObject)
            {
                selectedObject.SetActive(false);
            }
            else if (selected is Component selectedComponent)
            {
                selectedComponent.gameObject.SetActive(false);
            }

            object dropFocus = DropFocusField?.GetValue(element);
            if (dropFocus is Graphic dropGraphic)
            {
                dropGraphic.color = Color.clear;
                dropGraphic.enabled = false;
            }
        }

        if (root == null) return;

        Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
        foreach (Graphic graphic in graphics)
        {
            if (graphic == null)
            {
                continue;
            }

            string name = graphic.gameObject.name.ToLowerInvariant();

            if (name.Contains("selected") || name.Contains("dropfocus") || name.Contains("drop_focus") ||
                name.Contains("focus") || name == "border")
            {
                graphic.color = Color.clear;
                graphic.enabled = false;
            }
        }
    }

    /// <summary>
    /// The title shows the session's source count; while filtering it adds the match count, for
    /// example "Storage (3 linked) • 1 match" or "• 12 matches".
    /// </summary>
    private static void SetLinkedTitle(StorageSession session)
    {
        if (_gui == null || _gui.m_containerName == null || session == null)
            return;

        if (!IsFilterActive())
        {
            _gui.m_containerName.text = $"Storage ({session.Sources.Count} linked)";
            return;
        }

        _gui.m_containerName.text =
            $"Storage ({session.Sources.Count} linked) • {Slots.Count} match" +
            (Slots.Count == 1 ? "" : "es");
    }

    /// <summary>
    /// Records the grid root's active state only on the first call after an Open, then keeps the
    /// root inactive.
    /// </summary>
    private static void SuppressVanillaGrid()
    {
        if (_vanillaGrid == null || _vanillaGrid.m_gridRoot == null)
            return;

        GameObject root = _vanillaGrid.m_gridRoot.gameObject;
        if (!_vanillaGridRootSuppressed)
        {
            _vanillaGridRootWasActive = root.activeSelf;
            _vanillaGridRootSuppressed = true;
        }

        if (root.activeSelf)
            root.SetActive(false);
    }

    /// <summary>
    /// Puts back the recorded active state only if suppression happened, then clears the record.
    /// </summary>
    private static void RestoreVanillaGrid()
    {
        if (!_vanillaGridRootSuppressed)
            return;

        if (_vanillaGrid != null && _vanillaGrid.m_gridRoot != null)
        {
            _vanillaGrid.m_gridRoot.gameObject.SetActive(_vanillaGridRootWasActive);
        }

        _vanillaGridRootSuppressed = false;
        _vanillaGridRootWasActive = false;
    }

    /// <summary>
    /// Deactivates each active element of the vanilla container grid.
    /// </summary>
    private static void HideVanillaElements()
    {
        if (_vanillaGrid == null)
            return;

        foreach (InventoryElement element in _vanillaGrid.m_elements)
        {
            if (element != null && element.gameObject.activeSelf)
            {
                element.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Activates every non-null vanilla element, whatever its state was before HideVanillaElements.
    /// </summary>
    private static void RestoreVanillaElements()
    {
        if (_vanillaGrid == null)
            return;

        foreach (InventoryElement element in _vanillaGrid.m_elements)
        {
            if (element != null)
                element.gameObject.SetActive(true);
        }
    }
}
