/*
 * Adds favorite marking and storage action buttons to the player inventory panel, and is driven by
 * Tick on every frame. Tick rebinds its state when a new InventoryGui appears, loads the local
 * character's favorites from Player.m_customData, builds the button group once, places it beside
 * the detected player panel, and repaints dashed favorite borders at most ten times a second.
 * Favorites are two ordinal string sets, item keys ("P:" prefab or "N:" shared name) and slot keys
 * ("x,y"), and each toggle writes both back. Store and Restock move stacks between the player
 * inventory and the linked storage sources. Grid drag hooks start full-stack drags and finish them
 * through the game's private selection method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ChestLink.Compatibility;
using ChestLink.Networking;
using ChestLink.Storage;

namespace ChestLink.UI
{
    /// <summary>
    /// All state here is static, so one set of controls and one favorite set exist per process.
    /// ResetForGui discards the UI references when the gui instance changes, while the favorite
    /// sets persist until the local player object changes.
    /// </summary>
    internal static class PlayerInventoryTools
    {
        /// <summary>
        /// Chooses what a left click on the player grid toggles while editing; None lets clicks
        /// reach normal handling.
        /// </summary>
        private enum FavoriteEditMode
        {
            None,
            Item,
            Slot
        }

        /// <summary>
        /// Keys into the player's custom-data dictionary. Items are saved newline-separated and
        /// slots semicolon-separated, and LoadFavorites splits on the same characters.
        /// </summary>
        private const string FavoriteItemsDataKey = "ChestLink.FavoriteItems.v1";
        private const string FavoriteSlotsDataKey = "ChestLink.FavoriteSlots.v1";
        /// <summary>
        /// Its presence alone means the hotbar row was seeded once, so the defaults are not added
        /// again after the player unfavorites those slots.
        /// </summary>
        private const string HotbarDefaultsAppliedDataKey = "ChestLink.HotbarDefaultsApplied.v1";

        /// <summary>
        /// Reflection handles for private game members. AccessTools yields null when a member is
        /// not found, and every method that reads one of these checks for null first.
        /// </summary>
        private static readonly FieldInfo GridElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// Exact parameter types pick this overload. ClearDragItem relies on it accepting a null
        /// item and a null inventory with amount 1.
        /// </summary>
        private static readonly MethodInfo SetupDragItemMethod = AccessTools.Method(
            typeof(InventoryGui),
            "SetupDragItem",
            new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        private static readonly MethodInfo InventoryGuiIsVisibleMethod = AccessTools.Method(typeof(InventoryGui), "IsVisible");
        private static readonly FieldInfo InventoryGuiAnimatorField = AccessTools.Field(typeof(InventoryGui), "m_animator");
        private static readonly FieldInfo InventoryGuiRootField = AccessTools.Field(typeof(InventoryGui), "m_inventoryRoot");
        /// <summary>
        /// Invoked with Modifier.Select so that a finished drag drops the held stack the way a
        /// plain left click on a slot would.
        /// </summary>
        private static readonly MethodInfo OnSelectedItemMethod = AccessTools.Method(
            typeof(InventoryGui),
            "OnSelectedItem",
            new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) });
        private static readonly FieldInfo DragGoField = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragAmountField = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        private static readonly FieldInfo PlayerCustomDataField = AccessTools.Field(typeof(Player), "m_customData");

        /// <summary>
        /// Ordinal comparison matches the ordinal sort in SaveFavorites, so equal keys compare the
        /// same way when loaded and when saved.
        /// </summary>
        private static readonly HashSet<string> FavoriteItems = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> FavoriteSlots = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Instance IDs of InventoryElements whose drag handler already has this class's begin and
        /// end delegates, so each element is subscribed only once per gui.
        /// </summary>
        private static readonly HashSet<int> WiredDragElements = new HashSet<int>();
        /// <summary>
        /// Border objects keyed by element instance ID; EnsureFavoriteVisual rebuilds an entry
        /// whose element or borders no longer match.
        /// </summary>
        private static readonly Dictionary<int, FavoriteVisual> FavoriteVisuals = new Dictionary<int, FavoriteVisual>();

        /// <summary>
        /// The InventoryGui that the cached controls were built under; when Tick sees a different
        /// instance it calls ResetForGui.
        /// </summary>
        private static InventoryGui _gui;
        /// <summary>
        /// Compared by reference in Tick, so a new Player object reloads favorites from its own
        /// custom data.
        /// </summary>
        private static Player _favoritePlayer;
        private static FavoriteEditMode _editMode = FavoriteEditMode.None;
        private static GameObject _controlsRoot;
        private static Button _itemFavoriteButton;
        private static Button _slotFavoriteButton;
        private static Button _takeAllButton;
        private static Button _storeButton;
        private static Button _restockButton;
        private static Button _sortButton;
        private static Image _itemFavoriteButtonImage;
        private static Image _slotFavoriteButtonImage;
        private static Image _takeAllButtonImage;
        private static Image _storeButtonImage;
        private static Image _restockButtonImage;
        private static Image _sortButtonImage;
        private static TMP_Text _itemFavoriteButtonText;
        private static TMP_Text _slotFavoriteButtonText;
        private static TMP_Text _takeAllButtonText;
        private static TMP_Text _storeButtonText;
        private static TMP_Text _restockButtonText;
        private static TMP_Text _sortButtonText;
        /// <summary>
        /// Starts far in the past so the first eligible Tick repaints at once; resetting it to this
        /// value forces the next Tick to repaint.
        /// </summary>
        private static double _lastVisualRefresh = -1000.0;
        /// <summary>
        /// int.MinValue as the starting value makes sure the first layout diagnostic is always
        /// logged.
        /// </summary>
        private static int _lastLayoutDiagnosticSignature = int.MinValue;
        /// <summary>
        /// Keeps the custom-data warning to a single log line per process.
        /// </summary>
        private static bool _warnedCustomData;
        /// <summary>
        /// Set by OnInventoryShown and cleared by OnInventoryHidden; Tick needs it together with
        /// the visibility probe before it shows any controls.
        /// </summary>
        private static bool _inventoryGuiExplicitlyOpen;

        /// <summary>
        /// Fallback button colours, used when no game button is found to copy styling from.
        /// </summary>
        private static readonly Color ButtonIdle = new Color(0.19f, 0.13f, 0.09f, 0.94f);
        private static readonly Color ButtonDisabled = new Color(0.10f, 0.10f, 0.10f, 0.72f);
        private static readonly Color ItemModeActive = new Color(0.72f, 0.45f, 0.08f, 0.98f);
        private static readonly Color SlotModeActive = new Color(0.12f, 0.48f, 0.70f, 0.98f);
        private static readonly Color ButtonTextColor = new Color(1.00f, 0.78f, 0.35f, 1.00f);

        /// <summary>
        /// Only the RGB part of these colours shows: ApplyFavoriteBorderColor replaces alpha with
        /// the configured opacity before RefreshFavoriteVisuals activates any border.
        /// </summary>
        private static readonly Color ItemBorderColor = new Color(1.00f, 0.67f, 0.12f, 0.52f);
        private static readonly Color SlotBorderColor = new Color(0.22f, 0.76f, 1.00f, 0.52f);

        /// <summary>
        /// Runs in a fixed order: reset on a new gui, reload favorites on a new player, decide
        /// visibility, build and place the controls, hook drag handlers, set which action buttons
        /// show, then repaint borders on a throttle. TAKE ALL, STORE and RESTOCK show only in
        /// linked view; SORT shows only outside it and only when StorageSorter allows.
        /// </summary>
        internal static void Tick(InventoryGui gui)
        {
            // With no grid root the UI is not ready yet, and nothing, including the active state
            // of the controls, is changed.
            if (gui == null || gui.m_playerGrid == null || gui.m_playerGrid.m_gridRoot == null)
            {
                return;
            }

            // Self-heal if Valheim rebuilds the open inventory UI without closing it.
            if (!ReferenceEquals(_gui, gui))
            {
                ResetForGui(gui);
            }

            // The gui check comes before this so that a replaced gui is still reset even when no
            // local player exists.
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                return;
            }

            // Replacing the sets when the Player reference changes keeps one character's favorites
            // from leaking into another's.
            if (!ReferenceEquals(_favoritePlayer, player))
            {
                _favoritePlayer = player;
                LoadFavorites(player);
            }

            // All three signals must agree; if any one is false the whole group is hidden this
            // frame.
            bool showControls = _inventoryGuiExplicitlyOpen &&
                IsInventoryGuiActuallyVisible(gui) &&
                gui.m_playerGrid.m_gridRoot.gameObject.activeInHierarchy;
            bool linked = LinkedStoragePanel.IsLinkedViewActive();

            // Build only while the real inventory is open. This mod's left player panel is
            // limited to the actual character inventory, so equipment/recipe UI is not touched.
            if (showControls)
            {
                EnsureControls(gui);
            }

            // Runs even when the controls are hidden, so a group that was already built gets
            // deactivated.
            if (_controlsRoot != null)
            {
                _controlsRoot.SetActive(showControls);

                RectTransform controlsRootRect = _controlsRoot.transform as RectTransform;
                if (showControls && controlsRootRect != null)
                {
                    // Positions are recomputed on every visible frame, so changes in resolution or
                    // panel layout are followed.
                    PositionControlGroups(gui, controlsRootRect, gui.m_playerGrid.m_gridRoot);
                }
            }

            if (!showControls)
            {
                return;
            }

            // Hooking is idempotent through WiredDragElements, so each frame only subscribes
            // elements created since the last call.
            EnsureGridDragHooks(gui.m_playerGrid);

            // The game's container grid is hooked only when the linked panel is not replacing it.
            if (!linked && gui.ContainerGrid != null && gui.ContainerGrid.m_gridRoot != null && gui.ContainerGrid.m_gridRoot.gameObject.activeInHierarchy)
            {
                EnsureGridDragHooks(gui.ContainerGrid);
            }

            if (_takeAllButton != null)
            {
                _takeAllButton.gameObject.SetActive(linked);
                _takeAllButton.interactable = linked;
            }

            if (_storeButton != null)
            {
                _storeButton.gameObject.SetActive(linked);
                _storeButton.interactable = linked;
            }

            if (_restockButton != null)
            {
                _restockButton.gameObject.SetActive(linked);
                _restockButton.interactable = linked;
            }

            if (_sortButton != null)
            {
                // Sorting is offered only outside linked view, and only when StorageSorter accepts
                // the current session.
                bool canSort = !linked && StorageSorter.CanSortCurrentSession();
                _sortButton.gameObject.SetActive(canSort);
                _sortButton.interactable = canSort;
            }

            UpdateButtonVisuals(linked);

            // Limits the border repaint to once per 0.1 s. Unscaled time keeps it running while
            // the game is paused with a time scale of zero.
            if (Time.unscaledTimeAsDouble - _lastVisualRefresh >= 0.10d)
            {
                RefreshFavoriteVisuals();
                _lastVisualRefresh = Time.unscaledTimeAsDouble;
            }
        }


        /// <summary>
        /// Each of the three reflective probes can only veto. A probe whose member is missing or
        /// whose call throws is skipped, and if nothing vetoes, the gui GameObject's
        /// activeInHierarchy decides.
        /// </summary>
        private static bool IsInventoryGuiActuallyVisible(InventoryGui gui)
        {
            if (gui == null)
            {
                return false;
            }

            // A cached InventoryGui and primed prefab can exist while m_animator.visible is false.
            try
            {
                Animator animator = InventoryGuiAnimatorField != null
                    ? InventoryGuiAnimatorField.GetValue(gui) as Animator
                    : null;

                // Reads the animator's "visible" parameter; false counts as hidden.
                if (animator != null && !animator.GetBool("visible"))
                {
                    return false;
                }
            }
            catch
            {
                // Keep scanning other signals.
            }

            try
            {
                Transform root = InventoryGuiRootField != null
                    ? InventoryGuiRootField.GetValue(gui) as Transform
                    : null;

                // An inactive inventory root means the panel is closed even when the animator
                // reports otherwise.
                if (root != null && !root.gameObject.activeInHierarchy)
                {
                    return false;
                }
            }
            catch
            {
                // Keep scanning other signals.
            }

            if (InventoryGuiIsVisibleMethod != null)
            {
                try
                {
                    object result = InventoryGuiIsVisibleMethod.Invoke(gui, null);
                    // Only a bool false counts as a veto; null or a result of another type is
                    // ignored.
                    if (result is bool && !((bool)result))
                    {
                        return false;
                    }
                }
                catch
                {
                    // Fall through to the Unity hierarchy check below.
                }
            }

            return gui.gameObject != null && gui.gameObject.activeInHierarchy;
        }

        internal static void OnInventoryShown()
        {
            // Only sets the flag; Tick builds and shows the controls on its next visible frame.
            _inventoryGuiExplicitlyOpen = true;
        }

        internal static void OnInventoryHidden()
        {
            _inventoryGuiExplicitlyOpen = false;
            // Leaving edit mode here means reopening the inventory never starts with clicks
            // captured by favorite toggling.
            _editMode = FavoriteEditMode.None;
            if (_controlsRoot != null) _controlsRoot.SetActive(false);
            UpdateButtonVisuals(false);
        }

        internal static void OnLinkedStorageClosed()
        {
            // Hides only the linked-view buttons; the next visible Tick sets them again from
            // IsLinkedViewActive.
            if (_takeAllButton != null) _takeAllButton.gameObject.SetActive(false);
            if (_storeButton != null) _storeButton.gameObject.SetActive(false);
            if (_restockButton != null) _restockButton.gameObject.SetActive(false);
            UpdateButtonVisuals(false);
        }

        /// <summary>
        /// Returns true when favorite editing takes the click. Only a player-grid click with no
        /// item held can be taken, and only while an edit mode is active.
        /// </summary>
        internal static bool TryHandlePlayerSelection(
            InventoryGui gui,
            InventoryGrid grid,
            ItemDrop.ItemData item,
            Vector2i pos,
            InventoryGrid.Modifier modifier)
        {
            // Container-grid clicks and clicks that would drop a held item always pass through
            // untouched.
            if (_editMode == FavoriteEditMode.None ||
                gui == null ||
                grid == null ||
                gui.m_playerGrid == null ||
                !ReferenceEquals(grid, gui.m_playerGrid) ||
                HasDraggedItem())
            {
                return false;
            }

            if (_editMode == FavoriteEditMode.Item)
            {
                if (item != null)
                {
                    ToggleFavoriteItem(item);
                }

                // Edit mode owns the click in both outcomes. Ctrl+double-click must never
                // reach vanilla's equip/unequip or quick-transfer behavior.
                return true;
            }

            // Slot mode toggles by position, so empty slots can also be marked.
            if (_editMode == FavoriteEditMode.Slot)
            {
                ToggleFavoriteSlot(pos);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops the references without destroying the objects, which sit under the previous gui's
        /// hierarchy, so EnsureControls builds a fresh group under the new gui. The open flag is
        /// taken again from the visibility probe because the new gui may already be on screen.
        /// </summary>
        private static void ResetForGui(InventoryGui gui)
        {
            _gui = gui;
            _inventoryGuiExplicitlyOpen = IsInventoryGuiActuallyVisible(gui);
            WiredDragElements.Clear();
            FavoriteVisuals.Clear();
            _controlsRoot = null;
            _itemFavoriteButton = null;
            _slotFavoriteButton = null;
            _takeAllButton = null;
            _storeButton = null;
            _restockButton = null;
            _sortButton = null;
            _itemFavoriteButtonImage = null;
            _slotFavoriteButtonImage = null;
            _takeAllButtonImage = null;
            _storeButtonImage = null;
            _restockButtonImage = null;
            _sortButtonImage = null;
            _itemFavoriteButtonText = null;
            _slotFavoriteButtonText = null;
            _takeAllButtonText = null;
            _storeButtonText = null;
            _restockButtonText = null;
            _sortButtonText = null;
            _lastVisualRefresh = -1000.0;
        }

        /// <summary>
        /// Builds the group once per gui. The root stretches over the whole parent so that screen
        /// points anywhere near the player panel can be converted into its local space. Listeners
        /// are added only after all six buttons exist, and the root is made the last sibling so it
        /// draws above and receives clicks ahead of the game's panels.
        /// </summary>
        private static void EnsureControls(InventoryGui gui)
        {
            if (_controlsRoot != null)
            {
                return;
            }

            RectTransform playerGrid = gui.m_playerGrid.m_gridRoot;
            RectTransform parent = gui.transform as RectTransform;
            // Falls back to the grid's parent when the gui transform is not a RectTransform;
            // without either, nothing is built and the next Tick tries again.
            if (parent == null)
            {
                parent = playerGrid.parent as RectTransform;
            }

            if (parent == null)
            {
                return;
            }

            // The "ChestLink" in the name lets FindOuterPlayerPanel skip this group when it looks
            // for the panel.
            _controlsRoot = new GameObject("ChestLinkPlayerTools", typeof(RectTransform));

            RectTransform root = _controlsRoot.transform as RectTransform;
            root.SetParent(parent, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.pivot = new Vector2(0.5f, 0.5f);

            _itemFavoriteButton = CreateSmallButton(
                gui,
                root,
                "FavoriteItem",
                "☆ ITEM",
                out _itemFavoriteButtonImage,
                out _itemFavoriteButtonText);

            _slotFavoriteButton = CreateSmallButton(
                gui,
                root,
                "FavoriteSlot",
                "☆ SLOT",
                out _slotFavoriteButtonImage,
                out _slotFavoriteButtonText);

            _takeAllButton = CreateSmallButton(
                gui,
                root,
                "TakeAll",
                "TAKE ALL",
                out _takeAllButtonImage,
                out _takeAllButtonText);

            _storeButton = CreateSmallButton(
                gui,
                root,
                "StoreAll",
                "STORE",
                out _storeButtonImage,
                out _storeButtonText);

            _restockButton = CreateSmallButton(
                gui,
                root,
                "Restock",
                "RESTOCK",
                out _restockButtonImage,
                out _restockButtonText);

            _sortButton = CreateSmallButton(
                gui,
                root,
                "Sort",
                "SORT",
                out _sortButtonImage,
                out _sortButtonText);

            PositionControlGroups(gui, root, playerGrid);

            _itemFavoriteButton.onClick.AddListener(ToggleItemEditMode);
            _slotFavoriteButton.onClick.AddListener(ToggleSlotEditMode);
            _takeAllButton.onClick.AddListener(LinkedStoragePanel.TakeAllFromToolbar);
            _storeButton.onClick.AddListener(StoreAllNonFavorites);
            _restockButton.onClick.AddListener(RestockFavorites);
            _sortButton.onClick.AddListener(SortLinkedStorage);

            // As the last sibling, the group renders over the inventory and is hit-tested before
            // the siblings beneath it.
            _controlsRoot.transform.SetAsLastSibling();
            // Sets the star labels to match the current edit mode as soon as the buttons exist.
            UpdateButtonVisuals(LinkedStoragePanel.IsLinkedViewActive());
        }

        /// <summary>
        /// Creates a 90x30 button anchored at its parent's center; PositionControlGroups later
        /// moves it by local position. When no text template can be cloned, the out label is null
        /// and the button keeps a plain Image with its default Outline.
        /// </summary>
        private static Button CreateSmallButton(
            InventoryGui gui,
            RectTransform parent,
            string name,
            string labelText,
            out Image image,
            out TMP_Text label)
        {
            GameObject buttonObject = new GameObject(
                "ChestLink_" + name,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline));

            RectTransform rect = buttonObject.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(90f, 30f);

            image = buttonObject.GetComponent<Image>();
            image.raycastTarget = true;

            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;

            // A null label skips all styling below; UpdateButtonVisuals checks the label fields
            // for null for this reason.
            label = CreateVanillaTextClone(gui, rect, "Label");
            if (label == null)
            {
                return button;
            }

            RectTransform labelRect = label.transform as RectTransform;
            // Stretches the label over the whole button so centered text stays centered at any
            // button size.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            label.fontSize = 12.1f;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.text = labelText;

            ApplyVanillaButtonStyle(gui, image, button, label, buttonObject.GetComponent<Outline>());
            return button;
        }

        /// <summary>
        /// Prefers the text inside the template button, then the container name label. The clone is
        /// forced active and given unit scale because the template may be hidden or scaled in its
        /// own hierarchy.
        /// </summary>
        private static TMP_Text CreateVanillaTextClone(InventoryGui gui, RectTransform parent, string objectName)
        {
            TMP_Text template = null;
            Button templateButton = FindVanillaButtonTemplate(gui);

            if (templateButton != null)
            {
                template = templateButton.GetComponentInChildren<TMP_Text>(true);
            }

            if (template == null && gui != null && gui.m_containerName != null)
            {
                template = gui.m_containerName;
            }

            if (template == null || parent == null)
            {
                ChestLinkPlugin.Log.LogWarning("Player tool label could not clone a vanilla TMP text template.");
                return null;
            }

            TMP_Text clone = UnityEngine.Object.Instantiate(template, parent, false);
            clone.gameObject.name = objectName;
            clone.gameObject.SetActive(true);
            clone.transform.localScale = Vector3.one;
            return clone;
        }

        /// <summary>
        /// With a template, it copies the sprite and image fill settings, the colour transition and
        /// the label font. Without one, it uses the hardcoded idle colour, an orange outline and
        /// the container name font.
        /// </summary>
        private static void ApplyVanillaButtonStyle(
            InventoryGui gui,
            Image image,
            Button button,
            TMP_Text label,
            Outline outline)
        {
            Button templateButton = FindVanillaButtonTemplate(gui);
            if (templateButton == null)
            {
                image.color = ButtonIdle;
                if (outline != null)
                {
                    outline.effectColor = new Color(0.65f, 0.38f, 0.12f, 0.90f);
                    outline.effectDistance = new Vector2(1f, -1f);
                }

                if (gui != null && gui.m_containerName != null)
                {
                    label.font = gui.m_containerName.font;
                }

                label.color = ButtonTextColor;
                return;
            }

            // Uses the button's target graphic first and otherwise any Image on the same object.
            Image sourceImage = templateButton.targetGraphic as Image;
            if (sourceImage == null)
            {
                sourceImage = templateButton.GetComponent<Image>();
            }

            if (sourceImage != null)
            {
                image.sprite = sourceImage.sprite;
                image.overrideSprite = sourceImage.overrideSprite;
                image.material = sourceImage.material;
                image.color = sourceImage.color;
                image.type = sourceImage.type;
                image.preserveAspect = sourceImage.preserveAspect;
                image.fillCenter = sourceImage.fillCenter;
                image.fillMethod = sourceImage.fillMethod;
                image.fillAmount = sourceImage.fillAmount;
                image.fillClockwise = sourceImage.fillClockwise;
                image.fillOrigin = sourceImage.fillOrigin;
                image.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
            }

            button.transition = templateButton.transition;
            button.colors = templateButton.colors;
            button.spriteState = templateButton.spriteState;

            TMP_Text sourceLabel = templateButton.GetComponentInChildren<TMP_Text>(true);
            if (sourceLabel != null)
            {
                label.font = sourceLabel.font;
                label.fontSharedMaterial = sourceLabel.fontSharedMaterial;
                label.fontStyle = sourceLabel.fontStyle;
                label.color = sourceLabel.color;
            }
            else if (gui != null && gui.m_containerName != null)
            {
                label.font = gui.m_containerName.font;
            }

            // The cloned vanilla button already supplies the outline. Extra outlines reduce the
            // button area and make each visually resize when text changes between ITEM/SLOT states.
            if (outline != null)
            {
                outline.enabled = false;
            }
        }

        // We do not search globally for a random SORT button. We search only within the actual
        // InventoryGui hierarchy for a vanilla Button whose visible label is TAKE ALL. If none
        // is found, the first button in that hierarchy is used as the template.
        private static Button FindVanillaButtonTemplate(InventoryGui gui)
        {
            // Searches under m_container when set, otherwise the whole gui. A button whose object
            // name or child text contains "take all" or "takeall", in any case, wins at once.
            // Otherwise the first non-null button found is returned, or null when there are none.
            if (gui == null)
            {
                return null;
            }

            Transform root = gui.m_container != null ? gui.m_container : gui.transform;
            Button[] buttons = root.GetComponentsInChildren<Button>(true);
            Button firstButton = null;

            for (int i = 0; i < buttons.Length; i++)
            {
                Button candidate = buttons[i];
                if (candidate == null)
                {
                    continue;
                }

                if (firstButton == null)
                {
                    firstButton = candidate;
                }

                // Object name and every non-empty child text are joined in lowercase, so a match
                // in either one counts.
                string searchable = candidate.gameObject.name.ToLowerInvariant();
                TMP_Text[] texts = candidate.GetComponentsInChildren<TMP_Text>(true);
                for (int t = 0; t < texts.Length; t++)
                {
                    if (texts[t] != null && !string.IsNullOrEmpty(texts[t].text))
                    {
                        searchable += " " + texts[t].text.ToLowerInvariant();
                    }
                }

                if (searchable.Contains("take all") || searchable.Contains("takeall"))
                {
                    return candidate;
                }
            }

            return firstButton;
        }

        /// <summary>
        /// All layout is done in screen pixels, then turned into local positions by
        /// SetButtonScreenCenter. ITEM and SLOT sit in one row just above the panel's top-right
        /// corner, and the action buttons sit in a column beside the panel. Every position is kept
        /// at least 4 px inside the screen.
        /// </summary>
        private static void PositionControlGroups(InventoryGui gui, RectTransform root, RectTransform playerGrid)
        {
            if (gui == null || root == null || playerGrid == null)
            {
                return;
            }

            // Forces a layout pass so the world corners read below match the current frame.
            Canvas.ForceUpdateCanvases();

            // The screen rectangle is only for identifying the actual left player panel.
            // The buttons themselves are parented to that panel, so their screen positions are
            // converted into the panel's local coordinate space before they are applied.
            float gridLeft;
            float gridRight;
            float gridBottom;
            float gridTop;
            // When the grid bounds can't be read, the buttons keep their previous positions.
            if (!TryGetScreenBounds(playerGrid, out gridLeft, out gridRight, out gridBottom, out gridTop))
            {
                return;
            }

            string candidatesText;
            RectTransform outer = FindOuterPlayerPanel(gui, playerGrid, gridLeft, gridRight, gridBottom, gridTop, out candidatesText);

            float panelLeft = gridLeft;
            float panelRight = gridRight;
            float panelBottom = gridBottom;
            float panelTop = gridTop;

            // When no outer panel is found, the grid's own bounds stand in for the panel's.
            if (outer != null)
            {
                TryGetScreenBounds(outer, out panelLeft, out panelRight, out panelBottom, out panelTop);
            }

            float itemWidth, itemHeight;
            // Each button is measured from its current screen rect, so canvas scaling is included;
            // the 74.8x26.4 fallback applies only when a button or its rect is missing.
            GetButtonScreenSize(_itemFavoriteButton, 74.8f, 26.4f, out itemWidth, out itemHeight);

            float slotWidth, slotHeight;
            GetButtonScreenSize(_slotFavoriteButton, 74.8f, 26.4f, out slotWidth, out slotHeight);

            float takeWidth, takeHeight;
            GetButtonScreenSize(_takeAllButton, 74.8f, 26.4f, out takeWidth, out takeHeight);

            float storeWidth, storeHeight;
            GetButtonScreenSize(_storeButton, 74.8f, 26.4f, out storeWidth, out storeHeight);

            float restockWidth, restockHeight;
            GetButtonScreenSize(_restockButton, 74.8f, 26.4f, out restockWidth, out restockHeight);

            float sortWidth, sortHeight;
            GetButtonScreenSize(_sortButton, 74.8f, 26.4f, out sortWidth, out sortHeight);

            const float edgeGap = 0f;
            const float itemSlotGap = 6f;
            const float sideGap = 10f;

            // ITEM and SLOT form one row just above the player panel's top-right corner.
            float slotX = panelRight - edgeGap - slotWidth * 0.5f;
            // Example with panelRight 800 and both buttons 75 px wide: slotX = 800 - 0 - 37.5 =
            // 762.5, and itemX = 800 - 75 - 6 - 37.5 = 681.5, which leaves a 6 px gap between
            // them.
            float itemX = panelRight - edgeGap - slotWidth - itemSlotGap - itemWidth * 0.5f;
            float favoriteRowHeight = Mathf.Max(itemHeight, slotHeight);
            // The row's center sits 10 px plus half the row height above the panel top, so the
            // bottom edge of the row clears the panel by 10 px.
            float favoriteY = panelTop + sideGap + favoriteRowHeight * 0.5f;

            // The action buttons share one column beside the player panel, centered vertically.
            float actionColumnWidth = Mathf.Max(restockWidth, sortWidth);
            // The column width comes from RESTOCK and SORT only; TAKE ALL and STORE may be placed
            // elsewhere in linked view.
            float actionX = panelRight + sideGap + actionColumnWidth * 0.5f;
            float panelHeight = Mathf.Max(1f, panelTop - panelBottom);
            // Clamp01(0.5) is 0.5, so the column is centred on the midpoint of the panel. The
            // height is floored at 1 so a collapsed panel still gives a finite center.
            float actionCenterY = panelBottom + panelHeight * Mathf.Clamp01(0.5f);

            // Both edges are taken once here, and each shift below moves ITEM and SLOT by the same
            // amount, so the 6 px gap is kept.
            float itemScreenLeft = itemX - itemWidth * 0.5f;
            float slotScreenRight = slotX + slotWidth * 0.5f;

            // Keep the favorite row fully visible on narrow or high-DPI screens.
            if (slotScreenRight > Screen.width - 4f)
            {
                // Example: with Screen.width 1920 and slotScreenRight 1950, shift is 34, and both
                // buttons move left until SLOT's right edge sits 4 px from the screen edge.
                float shift = slotScreenRight - (Screen.width - 4f);
                itemX -= shift;
                slotX -= shift;
            }

            if (itemScreenLeft < 4f)
            {
                float shift = 4f - itemScreenLeft;
                itemX += shift;
                slotX += shift;
            }

            float favoriteHalf = favoriteRowHeight * 0.5f;
            // Keeps the whole row at least 4 px from the top and bottom of the screen.
            favoriteY = Mathf.Clamp(favoriteY, favoriteHalf + 4f, Screen.height - favoriteHalf - 4f);

            // If the column would leave the screen on the right, place it left of the panel.
            float actionHalfWidth = actionColumnWidth * 0.5f;
            // When the column would run past the right edge, it moves to the panel's left side
            // with the same 10 px gap.
            if (actionX + actionHalfWidth > Screen.width - 4f)
            {
                actionX = panelLeft - sideGap - actionHalfWidth;
            }

            // The final clamp keeps the column on screen even when the left-side placement also
            // overflows.
            actionX = Mathf.Clamp(actionX, actionHalfWidth + 4f, Screen.width - actionHalfWidth - 4f);

            float restockHalf = restockHeight * 0.5f;
            float sortHalf = sortHeight * 0.5f;
            // RESTOCK and SORT share one center point. Tick never shows both at once: RESTOCK
            // needs linked view and SORT needs its absence.
            float restockY = Mathf.Clamp(actionCenterY, restockHalf + 4f, Screen.height - restockHalf - 4f);
            float sortY = Mathf.Clamp(actionCenterY, sortHalf + 4f, Screen.height - sortHalf - 4f);

            SetButtonScreenCenter(_itemFavoriteButton, root, itemX, favoriteY);
            SetButtonScreenCenter(_slotFavoriteButton, root, slotX, favoriteY);

            bool linked = LinkedStoragePanel.IsLinkedViewActive();

            bool externalBoundsAvailable = false;
            if (linked)
            {
                float takeLeft;
                float takeCenterY;
                float storeLeft;
                float storeCenterY;
                // In linked view, LinkedStoragePanel supplies screen points for TAKE ALL and
                // STORE, and they are used directly as button centers.
                externalBoundsAvailable = LinkedStoragePanel.TryGetVanillaStorageActionCenters(
                    out takeLeft,
                    out takeCenterY,
                    out storeLeft,
                    out storeCenterY);

                if (externalBoundsAvailable)
                {
                    SetButtonScreenCenter(_takeAllButton, root, takeLeft, takeCenterY);
                    SetButtonScreenCenter(_storeButton, root, storeLeft, storeCenterY);
                }
            }

            // Fallback stacking centred on the column. Example with both heights 26: group height
            // 58, takeY = center + 29 - 13 = center + 16, and storeY = center + 16 - 13 - 6 - 13 =
            // center - 16.
            if (!externalBoundsAvailable)
            {
                const float storageActionGap = 6f;
                float storageGroupHeight = takeHeight + storageActionGap + storeHeight;
                float takeY = actionCenterY + storageGroupHeight * 0.5f - takeHeight * 0.5f;
                float storeY = takeY - takeHeight * 0.5f - storageActionGap - storeHeight * 0.5f;
                SetButtonScreenCenter(_takeAllButton, root, actionX, takeY);
                SetButtonScreenCenter(_storeButton, root, actionX, storeY);
            }

            SetButtonScreenCenter(_restockButton, root, actionX, restockY);
            SetButtonScreenCenter(_sortButton, root, actionX, sortY);
        }

        /// <summary>
        /// Outputs the fallback size whenever the button, its rect or its bounds are missing;
        /// measured sizes are floored at 1 px.
        /// </summary>
        private static void GetButtonScreenSize(
            Button button,
            float fallbackWidth,
            float fallbackHeight,
            out float width,
            out float height)
        {
            width = fallbackWidth;
            height = fallbackHeight;

            if (button == null)
            {
                return;
            }

            RectTransform rect = button.transform as RectTransform;
            if (rect == null)
            {
                return;
            }

            float left;
            float right;
            float bottom;
            float top;
            if (!TryGetScreenBounds(rect, out left, out right, out bottom, out top))
            {
                return;
            }

            width = Mathf.Max(1f, right - left);
            height = Mathf.Max(1f, top - bottom);
        }

        /// <summary>
        /// Screen bounds of one possible player panel, with its score (lower is better) and reason
        /// tags that go into the diagnostic text.
        /// </summary>
        private sealed class PlayerPanelCandidate
        {
            internal RectTransform Rect;
            internal float Left;
            internal float Right;
            internal float Bottom;
            internal float Top;
            internal float Score;
            internal string Reason;
        }

        // Find the full primary player-inventory module, not merely a backing column.
        // Choose the best-scoring plausible rectangle that contains the player grid.
        // Very large backgrounds around the whole window are rejected by the area limits.
        private static RectTransform FindOuterPlayerPanel(
            InventoryGui gui,
            RectTransform playerGrid,
            float gridLeft,
            float gridRight,
            float gridBottom,
            float gridTop,
            out string candidatesText)
        {
            // Three stages, in order: a named "Player" ancestor that fits around the grid; else
            // the best-scoring enabled Graphic under the gui that contains the grid; else the
            // nearest ancestor with a plausible area ratio, scored 9999. candidatesText lists up
            // to six scored candidates, best first, for logging.
            candidatesText = "none";

            if (gui == null || playerGrid == null)
            {
                return null;
            }

            // First preference: a named ancestor in the known player-module hierarchy.
            Transform semanticWalk = playerGrid.parent;
            // The walk stops before the gui transform itself, so the whole window is never picked
            // up by name.
            while (semanticWalk != null && !ReferenceEquals(semanticWalk, gui.transform))
            {
                RectTransform semanticCandidate = semanticWalk as RectTransform;
                if (semanticCandidate != null &&
                    string.Equals(semanticCandidate.name, "Player", StringComparison.OrdinalIgnoreCase) &&
                    semanticCandidate.gameObject.activeInHierarchy)
                {
                    float semanticLeft;
                    float semanticRight;
                    float semanticBottom;
                    float semanticTop;
                    if (TryGetScreenBounds(semanticCandidate, out semanticLeft, out semanticRight, out semanticBottom, out semanticTop))
                    {
                        float semanticWidth = semanticRight - semanticLeft;
                        float semanticGridWidth = Mathf.Max(1f, gridRight - gridLeft);

                        // Example with a 400 px wide grid: the panel must be 360 to 500 px wide,
                        // reach within 20 px of both grid sides, and have its top between 30 px
                        // below and 120 px above the grid top.
                        bool fitsAroundGrid =
                            semanticWidth >= semanticGridWidth * 0.90f &&
                            semanticWidth <= semanticGridWidth * 1.25f &&
                            semanticLeft <= gridLeft + 20f &&
                            semanticRight >= gridRight - 20f &&
                            semanticTop >= gridTop - 30f &&
                            semanticTop <= gridTop + 120f;

                        if (fitsAroundGrid)
                        {
                            candidatesText = "semantic:Player='" + GetTransformPath(semanticCandidate) + "'";
                            return semanticCandidate;
                        }
                    }
                }

                semanticWalk = semanticWalk.parent;
            }

            // Floored at 1 so the area ratio below never divides by zero.
            float gridWidth = Mathf.Max(1f, gridRight - gridLeft);
            float gridHeight = Mathf.Max(1f, gridTop - gridBottom);

            PlayerPanelCandidate bestOuter = null;
            List<PlayerPanelCandidate> exactCandidates = new List<PlayerPanelCandidate>();

            RectTransform interfaceLayer = gui.transform as RectTransform;
            if (interfaceLayer != null)
            {
                RectTransform[] rects = interfaceLayer.GetComponentsInChildren<RectTransform>(true);

                for (int i = 0; i < rects.Length; i++)
                {
                    RectTransform rect = rects[i];
                    if (rect == null)
                    {
                        continue;
                    }

                    // The grid and its own children would always contain the grid's bounds, so
                    // they are left out.
                    if (ReferenceEquals(rect, playerGrid))
                    {
                        continue;
                    }

                    if (rect.IsChildOf(playerGrid))
                    {
                        continue;
                    }

                    // Never allow this control group to become a recursive ancestor of itself.
                    if ((rect.name ?? "").IndexOf("ChestLink", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    if (!rect.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // Only rects with an enabled Graphic count, so invisible layout-only
                    // containers can't be chosen as the visible panel.
                    UnityEngine.UI.Graphic graphic = rect.GetComponent<UnityEngine.UI.Graphic>();
                    if (graphic == null || !graphic.enabled)
                    {
                        continue;
                    }

                    float left;
                    float right;
                    float bottom;
                    float top;
                    if (!TryGetScreenBounds(rect, out left, out right, out bottom, out top))
                    {
                        continue;
                    }

                    // A 3 px tolerance absorbs rounding between the grid and a panel drawn flush
                    // against it.
                    bool containsGrid =
                        left <= gridLeft + 3f &&
                        right >= gridRight - 3f &&
                        bottom <= gridBottom + 3f &&
                        top >= gridTop - 3f;

                    if (!containsGrid)
                    {
                        continue;
                    }

                    float width = right - left;
                    float height = top - bottom;
                    if (width <= 0f || height <= 0f)
                    {
                        continue;
                    }

                    // Example: a 400x300 grid inside a 424x348 candidate gives a ratio of about
                    // 1.23, which passes; a full-screen background fails the 3.5 ratio and the
                    // width and height limits.
                    float areaRatio = (width * height) / (gridWidth * gridHeight);

                    bool plausibleArea =
                        areaRatio >= 1.01f &&
                        areaRatio <= 3.50f &&
                        width <= gridWidth * 2.20f &&
                        height <= gridHeight * 2.60f;

                    if (!plausibleArea)
                    {
                        continue;
                    }

                    float widthGrowth = width - gridWidth;
                    float heightGrowth = height - gridHeight;
                    float topGrowth = top - gridTop;

                    string name = ((rect.name ?? "").ToLowerInvariant());
                    // Prefers a panel about 24 px wider, 48 px taller and 24 px higher at the top
                    // than the grid. Example: those exact growths at ratio 1.23 score about 7.4,
                    // and an "inventory" name lowers that by 35 to about -27.6.
                    float score =
                        Mathf.Abs(widthGrowth - 24f) +
                        Mathf.Abs(heightGrowth - 48f) * 0.75f +
                        Mathf.Abs(topGrowth - 24f) * 0.50f +
                        areaRatio * 6f;

                    string reason = "graphic";
                    if (name.Contains("player") || name.Contains("inventory"))
                    {
                        score -= 35f;
                        reason += "+name";
                    }

                    if (name.Contains("bkg") || name.Contains("background") || name.Contains("panel"))
                    {
                        score -= 20f;
                        reason += "+panel";
                    }

                    PlayerPanelCandidate candidate = new PlayerPanelCandidate
                    {
                        Rect = rect,
                        Left = left,
                        Right = right,
                        Bottom = bottom,
                        Top = top,
                        Score = score,
                        Reason = reason
                    };

                    exactCandidates.Add(candidate);

                    // The strict less-than keeps the earlier candidate in hierarchy order when two
                    // scores tie.
                    if (bestOuter == null || score < bestOuter.Score)
                    {
                        bestOuter = candidate;
                    }
                }
            }

            // The ancestor fallback checks only containment and area ratio, with no Graphic
            // requirement and no width or height caps, and it stops after testing the gui
            // transform.
            if (bestOuter == null)
            {
                Transform parentWalk = playerGrid.parent;
                while (parentWalk != null)
                {
                    RectTransform parentRect = parentWalk as RectTransform;
                    if (parentRect != null &&
                        (parentRect.name ?? "").IndexOf("ChestLink", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        float left;
                        float right;
                        float bottom;
                        float top;
                        if (TryGetScreenBounds(parentRect, out left, out right, out bottom, out top))
                        {
                            float width = right - left;
                            float height = top - bottom;
                            float areaRatio = (width * height) / (gridWidth * gridHeight);

                            if (left <= gridLeft + 3f &&
                                right >= gridRight - 3f &&
                                bottom <= gridBottom + 3f &&
                                top >= gridTop - 3f &&
                                areaRatio >= 1.01f &&
                                areaRatio <= 3.50f)
                            {
                                bestOuter = new PlayerPanelCandidate
                                {
                                    Rect = parentRect,
                                    Left = left,
                                    Right = right,
                                    Bottom = bottom,
                                    Top = top,
                                    Score = 9999f,
                                    Reason = "ancestor-fallback"
                                };

                                break;
                            }
                        }
                    }

                    if (ReferenceEquals(parentWalk, gui.transform))
                    {
                        break;
                    }

                    parentWalk = parentWalk.parent;
                }
            }

            // Sorting affects only the diagnostic text; the chosen rect was already decided by
            // score.
            exactCandidates.Sort(delegate(PlayerPanelCandidate a, PlayerPanelCandidate b)
            {
                return a.Score.CompareTo(b.Score);
            });

            int max = Mathf.Min(6, exactCandidates.Count);
            List<string> parts = new List<string>();

            for (int i = 0; i < max; i++)
            {
                PlayerPanelCandidate candidate = exactCandidates[i];
                parts.Add(
                    "'" + GetTransformPath(candidate.Rect) + "' " +
                    string.Format(
                        "[{0:0},{1:0},{2:0},{3:0}] ",
                        candidate.Left,
                        candidate.Right,
                        candidate.Bottom,
                        candidate.Top) +
                    string.Format("score={0:0.0} {1}", candidate.Score, candidate.Reason));
            }

            candidatesText = parts.Count > 0
                ? string.Join(" || ", parts.ToArray())
                : "no graphic candidates";

            return bestOuter == null ? null : bestOuter.Rect;
        }

        /// <summary>
        /// Projects the four world corners to screen space with the canvas camera (null for overlay
        /// canvases) and takes their min and max. Returns false only for a null source; otherwise
        /// the four projected corners always replace the sentinel starting values.
        /// </summary>
        private static bool TryGetScreenBounds(
            RectTransform source,
            out float left,
            out float right,
            out float bottom,
            out float top)
        {
            left = right = bottom = top = 0f;

            if (source == null)
            {
                return false;
            }

            Vector3[] corners = new Vector3[4];
            source.GetWorldCorners(corners);

            Camera camera = GetUiCamera(source);

            left = float.MaxValue;
            right = float.MinValue;
            bottom = float.MaxValue;
            top = float.MinValue;

            for (int i = 0; i < corners.Length; i++)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                left = Mathf.Min(left, p.x);
                right = Mathf.Max(right, p.x);
                bottom = Mathf.Min(bottom, p.y);
                top = Mathf.Max(top, p.y);
            }

            return left != float.MaxValue && right != float.MinValue;
        }

        /// <summary>
        /// Converts the screen point into root's local space and sets the button's localPosition
        /// there, keeping its z. When the conversion fails, the button stays where it was.
        /// </summary>
        private static void SetButtonScreenCenter(
            Button button,
            RectTransform root,
            float screenX,
            float screenY)
        {
            if (button == null || root == null)
            {
                return;
            }

            RectTransform rect = button.transform as RectTransform;
            if (rect == null)
            {
                return;
            }

            Vector2 localPoint;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                root,
                new Vector2(screenX, screenY),
                GetUiCamera(root),
                out localPoint))
            {
                return;
            }

            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localPosition = new Vector3(localPoint.x, localPoint.y, rect.localPosition.z);
        }


        /// <summary>
        /// Logs the layout only when a hash of screen size, rounded grid and panel edges and the
        /// panel's instance ID changes, so it doesn't repeat every frame. The 17/31 hash arithmetic
        /// wraps on overflow in the default unchecked context.
        /// </summary>
        private static void LogPlayerLayoutDiagnostics(
            InventoryGui gui,
            RectTransform root,
            RectTransform playerGrid,
            RectTransform outer,
            float gridLeft,
            float gridRight,
            float gridBottom,
            float gridTop,
            float outerLeft,
            float outerRight,
            float outerBottom,
            float outerTop,
            string candidatesText)
        {
            int signature = 17;
            signature = signature * 31 + Screen.width;
            signature = signature * 31 + Screen.height;
            signature = signature * 31 + Mathf.RoundToInt(gridLeft);
            signature = signature * 31 + Mathf.RoundToInt(gridRight);
            signature = signature * 31 + Mathf.RoundToInt(gridTop);
            signature = signature * 31 + Mathf.RoundToInt(outerLeft);
            signature = signature * 31 + Mathf.RoundToInt(outerRight);
            signature = signature * 31 + Mathf.RoundToInt(outerTop);
            signature = signature * 31 + (outer != null ? outer.GetInstanceID() : 0);

            if (signature == _lastLayoutDiagnosticSignature)
            {
                return;
            }

            _lastLayoutDiagnosticSignature = signature;

            Canvas canvas = root.GetComponentInParent<Canvas>();
            // Uses the root canvas scale when there is one, otherwise the nearest canvas's scale,
            // otherwise 1.
            float scale = canvas != null && canvas.rootCanvas != null ? canvas.rootCanvas.scaleFactor : (canvas != null ? canvas.scaleFactor : 1f);

            string outerPath = outer != null ? GetTransformPath(outer) : "<grid fallback>";

            string buttonRects =
                DescribeButtonScreenRect("ITEM", _itemFavoriteButton) + " | " +
                DescribeButtonScreenRect("SLOT", _slotFavoriteButton) + " | " +
                DescribeButtonScreenRect("TAKE", _takeAllButton) + " | " +
                DescribeButtonScreenRect("STORE", _storeButton) + " | " +
                DescribeButtonScreenRect("RESTOCK", _restockButton);

            ChestLinkPlugin.Log.LogInfo(
                string.Format("[UI-LAYOUT] screen={0}x{1} ", Screen.width, Screen.height) +
                string.Format("canvasScale={0:0.###} ", scale) +
                string.Format("grid=[L{0:0.0} R{1:0.0} B{2:0.0} T{3:0.0}] ", gridLeft, gridRight, gridBottom, gridTop) +
                "outer='" + outerPath + "' " +
                string.Format("outerBounds=[L{0:0.0} R{1:0.0} B{2:0.0} T{3:0.0}]", outerLeft, outerRight, outerBottom, outerTop));

            ChestLinkPlugin.Log.LogInfo("[UI-LAYOUT] buttons " + buttonRects);
            ChestLinkPlugin.Log.LogInfo("[UI-LAYOUT] candidates " + candidatesText);

            List<string> ancestors = new List<string>();
            Transform walk = playerGrid;
            int guard = 0;

            // Lists at most 10 transforms, starting at the grid and stopping after the gui
            // transform.
            while (walk != null && guard < 10)
            {
                RectTransform rect = walk as RectTransform;
                if (rect != null)
                {
                    float left;
                    float right;
                    float bottom;
                    float top;
                    if (TryGetScreenBounds(rect, out left, out right, out bottom, out top))
                    {
                        UnityEngine.UI.Graphic graphic = rect.GetComponent<UnityEngine.UI.Graphic>();
                        ancestors.Add(
                            string.Format("{0}:'{1}' ", guard, GetTransformPath(rect)) +
                            string.Format("[{0:0},{1:0},{2:0},{3:0}] ", left, right, bottom, top) +
                            "graphic=" + (graphic != null ? graphic.GetType().Name : "no"));
                    }
                }

                if (ReferenceEquals(walk, gui.transform))
                {
                    break;
                }

                walk = walk.parent;
                guard++;
            }

            ChestLinkPlugin.Log.LogInfo("[UI-LAYOUT] ancestors " + string.Join(" || ", ancestors.ToArray()));
        }

        private static string DescribeButtonScreenRect(string name, Button button)
        {
            // Returns a placeholder string instead of failing when the button or its bounds are
            // missing, so one missing button does not break the log line.
            RectTransform rect = button != null ? button.transform as RectTransform : null;
            if (rect == null)
            {
                return name + "=<none>";
            }

            float left;
            float right;
            float bottom;
            float top;
            if (!TryGetScreenBounds(rect, out left, out right, out bottom, out top))
            {
                return name + "=<no-bounds>";
            }

            return string.Format("{0}=[{1:0},{2:0},{3:0},{4:0}]", name, left, right, bottom, top);
        }

        /// <summary>
        /// Builds a root-first path of at most 12 names by walking up from the transform and
        /// reversing; deeper hierarchies lose their topmost names.
        /// </summary>
        private static string GetTransformPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            List<string> parts = new List<string>();
            Transform walk = transform;
            int guard = 0;

            while (walk != null && guard < 12)
            {
                parts.Add(walk.name ?? "<unnamed>");
                walk = walk.parent;
                guard++;
            }

            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Works like TryGetScreenBounds but maps corners into root's local space with
        /// InverseTransformPoint; returns true whenever both transforms are non-null.
        /// </summary>
        private static bool TryGetBoundsInRoot(
            RectTransform source,
            RectTransform root,
            out float left,
            out float right,
            out float bottom,
            out float top)
        {
            left = right = bottom = top = 0f;

            if (source == null || root == null)
            {
                return false;
            }

            Vector3[] corners = new Vector3[4];
            source.GetWorldCorners(corners);

            left = float.MaxValue;
            right = float.MinValue;
            bottom = float.MaxValue;
            top = float.MinValue;

            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 p = root.InverseTransformPoint(corners[i]);
                left = Mathf.Min(left, p.x);
                right = Mathf.Max(right, p.x);
                bottom = Mathf.Min(bottom, p.y);
                top = Mathf.Max(top, p.y);
            }

            return true;
        }

        /// <summary>
        /// Sets anchoredPosition, which is measured from the button's anchors (its parent's center
        /// as set by CreateSmallButton), not from a screen point.
        /// </summary>
        private static void SetButtonCenter(Button button, float x, float y)
        {
            if (button == null)
            {
                return;
            }

            RectTransform rect = button.transform as RectTransform;
            if (rect == null)
            {
                return;
            }

            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Only the favorite labels change: a filled star marks the active edit mode and a hollow
        /// one the inactive mode.
        /// </summary>
        private static void UpdateButtonVisuals(bool linked)
        {
            if (_itemFavoriteButtonText != null)
            {
                _itemFavoriteButtonText.text = _editMode == FavoriteEditMode.Item ? "★ ITEM" : "☆ ITEM";
            }

            if (_slotFavoriteButtonText != null)
            {
                _slotFavoriteButtonText.text = _editMode == FavoriteEditMode.Slot ? "★ SLOT" : "☆ SLOT";
            }
        }

        private static void ToggleItemEditMode()
        {
            // Clicking the active mode's button turns editing off; clicking the other one switches
            // straight to this mode.
            _editMode = _editMode == FavoriteEditMode.Item
                ? FavoriteEditMode.None
                : FavoriteEditMode.Item;

            UpdateButtonVisuals(LinkedStoragePanel.IsLinkedViewActive());
        }

        private static void ToggleSlotEditMode()
        {
            _editMode = _editMode == FavoriteEditMode.Slot
                ? FavoriteEditMode.None
                : FavoriteEditMode.Slot;

            UpdateButtonVisuals(LinkedStoragePanel.IsLinkedViewActive());
        }

        /// <summary>
        /// HashSet.Add returns false when the key is already present, and that case removes it, so
        /// one call flips membership. Items that yield an empty key can't be marked. Saves, then
        /// repaints at once instead of waiting for the throttle.
        /// </summary>
        private static void ToggleFavoriteItem(ItemDrop.ItemData item)
        {
            string key = GetItemKey(item);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (!FavoriteItems.Add(key))
            {
                FavoriteItems.Remove(key);
            }

            SaveFavorites();
            RefreshFavoriteVisuals();
        }

        private static void ToggleFavoriteSlot(Vector2i pos)
        {
            // Slot keys are never empty, so any clicked position can be toggled, empty or not.
            string key = GetSlotKey(pos);

            if (!FavoriteSlots.Add(key))
            {
                FavoriteSlots.Remove(key);
            }

            SaveFavorites();
            RefreshFavoriteVisuals();
        }

        /// <summary>
        /// Clears both sets first so the previous character's marks never carry over. If custom
        /// data can't be reached, the sets stay empty, and later toggles live only in memory
        /// because SaveFavorites has nowhere to write.
        /// </summary>
        private static void LoadFavorites(Player player)
        {
            FavoriteItems.Clear();
            FavoriteSlots.Clear();

            Dictionary<string, string> data = GetPlayerCustomData(player, true);
            if (data == null)
            {
                return;
            }

            string rawItems;
            if (data.TryGetValue(FavoriteItemsDataKey, out rawItems) && !string.IsNullOrEmpty(rawItems))
            {
                // The separator matches SaveFavorites; trimming also drops stray whitespace such
                // as a carriage return left by edited data.
                string[] parts = rawItems.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    string key = parts[i].Trim();
                    if (!string.IsNullOrEmpty(key))
                    {
                        FavoriteItems.Add(key);
                    }
                }
            }

            string rawSlots;
            if (data.TryGetValue(FavoriteSlotsDataKey, out rawSlots) && !string.IsNullOrEmpty(rawSlots))
            {
                string[] parts = rawSlots.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    string key = parts[i].Trim();
                    if (!string.IsNullOrEmpty(key))
                    {
                        FavoriteSlots.Add(key);
                    }
                }
            }

            // Seeding runs after loading, so the defaults merge into any saved slots rather than
            // replacing them.
            EnsureDefaultHotbarFavorites(player, data);

            _lastVisualRefresh = -1000.0;
        }

        /// <summary>
        /// Marks every slot in row 0 on first load. Example: an inventory 8 wide adds "0,0" through
        /// "7,0"; when the inventory is null, 8 is assumed. The marker goes straight into the
        /// dictionary and is kept even if the slots are later unmarked.
        /// </summary>
        private static void EnsureDefaultHotbarFavorites(Player player, Dictionary<string, string> data)
        {
            if (player == null || data == null || data.ContainsKey(HotbarDefaultsAppliedDataKey))
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            int width = inventory != null ? Mathf.Max(1, inventory.GetWidth()) : 8;

            for (int x = 0; x < width; x++)
            {
                FavoriteSlots.Add(GetSlotKey(new Vector2i(x, 0)));
            }

            data[HotbarDefaultsAppliedDataKey] = "1";
            SaveFavorites();

            if (Settings.DebugLogging.Value)
            {
                ChestLinkPlugin.Log.LogInfo(string.Format(
                    "Seeded {0} default hotbar SLOT favorite(s) for this character.",
                    width));
            }
        }

        /// <summary>
        /// Writes into the live custom-data dictionary of Player.m_localPlayer. Keys are sorted
        /// ordinally so the same set always yields the same string, and an empty set removes its
        /// entry instead of storing an empty value.
        /// </summary>
        private static void SaveFavorites()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Dictionary<string, string> data = GetPlayerCustomData(player, true);
            if (data == null)
            {
                return;
            }

            if (FavoriteItems.Count == 0)
            {
                data.Remove(FavoriteItemsDataKey);
            }
            else
            {
                List<string> keys = new List<string>(FavoriteItems);
                keys.Sort(StringComparer.Ordinal);
                data[FavoriteItemsDataKey] = string.Join("\n", keys.ToArray());
            }

            if (FavoriteSlots.Count == 0)
            {
                data.Remove(FavoriteSlotsDataKey);
            }
            else
            {
                List<string> keys = new List<string>(FavoriteSlots);
                keys.Sort(StringComparer.Ordinal);
                data[FavoriteSlotsDataKey] = string.Join(";", keys.ToArray());
            }
        }

        /// <summary>
        /// Reads the private dictionary and, when create is true and none exists yet, installs a
        /// new one on the player. A missing player or missing field returns null and logs the
        /// warning only once.
        /// </summary>
        private static Dictionary<string, string> GetPlayerCustomData(Player player, bool create)
        {
            if (player == null || PlayerCustomDataField == null)
            {
                if (!_warnedCustomData)
                {
                    ChestLinkPlugin.Log.LogWarning("ChestLink could not access Player.m_customData; favorites will work for this session but cannot persist.");
                    _warnedCustomData = true;
                }

                return null;
            }

            Dictionary<string, string> data = PlayerCustomDataField.GetValue(player) as Dictionary<string, string>;

            if (data == null && create)
            {
                data = new Dictionary<string, string>();
                PlayerCustomDataField.SetValue(player, data);
            }

            return data;
        }

        /// <summary>
        /// Example: a drop prefab named "Stone(Clone)" gives "P:Stone". Without a usable prefab
        /// name, "N:" plus the shared name is used, and with neither it returns an empty string,
        /// which means the item can't be a favorite. The prefixes keep prefab keys and name keys
        /// from ever being equal.
        /// </summary>
        private static string GetItemKey(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return "";
            }

            // Prefer the original prefab name so favoriting follows the actual item
            // rather than its current display label.
            if (item.m_dropPrefab != null)
            {
                string prefab = item.m_dropPrefab.name ?? "";
                if (prefab.EndsWith("(Clone)", StringComparison.Ordinal))
                {
                    prefab = prefab.Substring(0, prefab.Length - "(Clone)".Length);
                }

                prefab = prefab.Trim();

                if (!string.IsNullOrEmpty(prefab))
                {
                    return "P:" + prefab;
                }
            }

            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                return "N:" + item.m_shared.m_name;
            }

            return "";
        }

        /// <summary>
        /// Example: (3,0) gives "3,0"; ParseFavoriteSlotPositions reads that form back with
        /// int.TryParse.
        /// </summary>
        private static string GetSlotKey(Vector2i pos)
        {
            return pos.x.ToString() + "," + pos.y.ToString();
        }

        private static bool IsFavoriteItem(ItemDrop.ItemData item)
        {
            string key = GetItemKey(item);
            // An empty key is never counted as a favorite, even if an empty string ended up in the
            // set.
            return !string.IsNullOrEmpty(key) && FavoriteItems.Contains(key);
        }

        private static bool IsFavoriteSlot(Vector2i pos)
        {
            return FavoriteSlots.Contains(GetSlotKey(pos));
        }

        /// <summary>
        /// For each grid element, the item at its position decides the item border and the position
        /// itself decides the slot border, so both can show at once. Their dashes use opposite
        /// phases so they interleave instead of covering each other.
        /// </summary>
        private static void RefreshFavoriteVisuals()
        {
            if (_gui == null || _gui.m_playerGrid == null)
            {
                return;
            }

            Inventory inventory = _gui.m_playerGrid.GetInventory();
            if (inventory == null)
            {
                return;
            }

            IList elements = GetGridElements(_gui.m_playerGrid);

            if (elements == null)
            {
                return;
            }

            foreach (object raw in elements)
            {
                InventoryElement element = raw as InventoryElement;
                if (element == null)
                {
                    continue;
                }

                FavoriteVisual visual = EnsureFavoriteVisual(element);
                if (visual == null)
                {
                    continue;
                }

                Vector2i pos = element.Position;
                // Reads the item from the inventory by the element's position rather than from the
                // element itself.
                ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);

                // Colors are applied after Valheim's own slot/item refresh so their
                // vanilla rarity gradients and border colors cannot repaint these borders.
                ApplyFavoriteBorderColor(visual.ItemBorder, ItemBorderColor);
                ApplyFavoriteBorderColor(visual.SlotBorder, SlotBorderColor);

                visual.ItemBorder.SetActive(IsFavoriteItem(item));
                visual.SlotBorder.SetActive(IsFavoriteSlot(pos));
            }
        }

        /// <summary>
        /// Paints every Image under the border root with the base colour, using the configured
        /// opacity clamped to 0..1, or 0.30 when that setting object is null.
        /// </summary>
        private static void ApplyFavoriteBorderColor(GameObject root, Color baseColor)
        {
            if (root == null)
            {
                return;
            }

            Color color = baseColor;
            color.a = Settings.FavoriteBorderOpacity != null
                ? Mathf.Clamp01(Settings.FavoriteBorderOpacity.Value)
                : 0.30f;

            Image[] images = root.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null)
                {
                    continue;
                }

                image.color = color;
            }
        }

        /// <summary>
        /// Links one grid element to its two border roots, so EnsureFavoriteVisual can tell when a
        /// cached entry belongs to a different element.
        /// </summary>
        private sealed class FavoriteVisual
        {
            internal InventoryElement Element;
            internal GameObject ItemBorder;
            internal GameObject SlotBorder;
        }

        /// <summary>
        /// A cached entry is reused only when it points at this exact element and both border
        /// objects are still alive; Unity's null check also catches destroyed objects. Otherwise
        /// both borders are built again and the entry is overwritten.
        /// </summary>
        private static FavoriteVisual EnsureFavoriteVisual(InventoryElement element)
        {
            int key = element.GetInstanceID();
            FavoriteVisual visual;

            if (FavoriteVisuals.TryGetValue(key, out visual) &&
                visual != null &&
                ReferenceEquals(visual.Element, element) &&
                visual.ItemBorder != null &&
                visual.SlotBorder != null)
            {
                return visual;
            }

            visual = new FavoriteVisual
            {
                Element = element,
                ItemBorder = CreateDashedBorderSet(
                    element.transform,
                    "ChestLink_ItemFavoriteBorder",
                    ItemBorderColor,
                    2.5f,
                    1.6f,
                    0),
                SlotBorder = CreateDashedBorderSet(
                    element.transform,
                    "ChestLink_SlotFavoriteBorder",
                    SlotBorderColor,
                    2.5f,
                    1.6f,
                    1)
            };

            FavoriteVisuals[key] = visual;
            return visual;
        }

        /// <summary>
        /// The container reaches outset px past the element on every side, and each edge is split
        /// into 16 segments of which half are drawn. Phase 0 draws segments 0, 2 … 14 and phase 1
        /// draws 1, 3 … 15. The set starts inactive and is made the last sibling so it draws above
        /// the slot's contents.
        /// </summary>
        private static GameObject CreateDashedBorderSet(
            Transform parent,
            string name,
            Color color,
            float outset,
            float thickness,
            int phase)
        {
            const int segments = 16;

            GameObject root = new GameObject(name, typeof(RectTransform));
            RectTransform rect = root.transform as RectTransform;

            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-outset, -outset);
            rect.offsetMax = new Vector2(outset, outset);

            AddDashedHorizontalEdge(rect, "Top", color, 1f, thickness, segments, phase);
            AddDashedHorizontalEdge(rect, "Bottom", color, 0f, thickness, segments, phase);
            AddDashedVerticalEdge(rect, "Left", color, 0f, thickness, segments, phase);
            AddDashedVerticalEdge(rect, "Right", color, 1f, thickness, segments, phase);

            root.SetActive(false);
            root.transform.SetAsLastSibling();
            return root;
        }

        private static void AddDashedHorizontalEdge(
            RectTransform parent,
            string name,
            Color color,
            float yAnchor,
            float thickness,
            int segmentCount,
            int phase)
        {
            for (int i = 0; i < segmentCount; i++)
            {
                // Keeps only segments whose index parity matches the phase, which turns the edge
                // into a dashed line.
                if ((i & 1) != (phase & 1))
                {
                    continue;
                }

                // Example: segment 2 of 16 spans from 0.125 to 0.1875 of the container's width.
                float minX = i / (float)segmentCount;
                float maxX = (i + 1) / (float)segmentCount;

                GameObject segment = new GameObject(
                    name + "_" + i,
                    typeof(RectTransform),
                    typeof(Image));

                RectTransform rect = segment.transform as RectTransform;
                rect.SetParent(parent, false);
                rect.anchorMin = new Vector2(minX, yAnchor);
                rect.anchorMax = new Vector2(maxX, yAnchor);
                // The pivot's y equals the anchor's y, so the thickness grows inward: down from
                // the top edge and up from the bottom edge.
                rect.pivot = new Vector2(0.5f, yAnchor);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(0f, thickness);

                Image image = segment.GetComponent<Image>();
                image.color = color;
                image.raycastTarget = false;
            }
        }

        private static void AddDashedVerticalEdge(
            RectTransform parent,
            string name,
            Color color,
            float xAnchor,
            float thickness,
            int segmentCount,
            int phase)
        {
            for (int i = 0; i < segmentCount; i++)
            {
                if ((i & 1) != (phase & 1))
                {
                    continue;
                }

                float minY = i / (float)segmentCount;
                float maxY = (i + 1) / (float)segmentCount;

                GameObject segment = new GameObject(
                    name + "_" + i,
                    typeof(RectTransform),
                    typeof(Image));

                RectTransform rect = segment.transform as RectTransform;
                rect.SetParent(parent, false);
                rect.anchorMin = new Vector2(xAnchor, minY);
                rect.anchorMax = new Vector2(xAnchor, maxY);
                // The pivot's x equals the anchor's x, so the left and right dashes grow inward
                // from their edges.
                rect.pivot = new Vector2(xAnchor, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(thickness, 0f);

                Image image = segment.GetComponent<Image>();
                image.color = color;
                image.raycastTarget = false;
            }
        }

        /// <summary>
        /// Sorts through StorageSorter, then repaints borders, because items may have moved in or
        /// out of marked slots.
        /// </summary>
        internal static void SortLinkedStorage()
        {
            StorageSorter.SortCurrentSession();
            RefreshFavoriteVisuals();
        }

        /// <summary>
        /// In multiplayer, a call made outside an executing mutation only requests one and returns;
        /// the delegate calls this method again, and while IsExecutingChestMutation is set, the
        /// check skips this branch and the store runs.
        /// </summary>
        private static void StoreAllNonFavorites()
        {
            if (!LinkedStoragePanel.IsLinkedViewActive())
            {
                return;
            }

            if (MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
            {
                ChestLinkTransactions.BeginMutation(
                    LinkedStoragePanel.ActiveSources,
                    "STORE",
                    delegate
                    {
                        StoreAllNonFavorites();
                        return true;
                    },
                    null);

                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null)
            {
                return;
            }

            // Iterates over a copy because each successful store removes the item from the
            // player's inventory.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(playerInventory.GetAllItems());

            // Nulls go last, then StorageSorter order, then top row first, then left to right,
            // which fixes the order in which stacks claim space in storage.
            items.Sort(
                delegate(ItemDrop.ItemData a, ItemDrop.ItemData b)
                {
                    if (a == null && b == null) return 0;
                    if (a == null) return 1;
                    if (b == null) return -1;

                    int order = StorageSorter.CompareForStorageOrder(a, b);
                    if (order != 0) return order;

                    int rowCompare = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
                    if (rowCompare != 0) return rowCompare;

                    return a.m_gridPos.x.CompareTo(b.m_gridPos.x);
                });

            int moved = 0;

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];

                // Quest items, equipped items, favorite item types and anything in a favorite slot
                // are always kept in the player's inventory.
                if (item == null ||
                    item.m_shared == null ||
                    item.m_shared.m_questItem ||
                    item.m_equipped ||
                    IsFavoriteItem(item) ||
                    IsFavoriteSlot(item.m_gridPos))
                {
                    continue;
                }

                // moved counts stacks that were accepted, not the items inside them.
                if (LinkedStoragePanel.TryStorePlayerItem(item))
                {
                    moved++;
                }
            }

            if (Settings.DebugLogging.Value)
            {
                ChestLinkPlugin.Log.LogInfo(
                    "Favorite-aware Store All requested " + moved + " stack(s). " +
                    "ProtectedItems=" + FavoriteItems.Count + ", " +
                    "ProtectedSlots=" + FavoriteSlots.Count + ".");
            }

            LinkedStoragePanel.RefreshFromExternalAction();
            RefreshFavoriteVisuals();
        }

        /// <summary>
        /// Follows the same multiplayer re-entry pattern as StoreAllNonFavorites. Pass 1 tops up
        /// existing stacks in marked slots. Pass 2 brings each favorite item type up to one full
        /// stack, counted across the whole player inventory.
        /// </summary>
        private static void RestockFavorites()
        {
            if (!LinkedStoragePanel.IsLinkedViewActive())
            {
                return;
            }

            if (MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingChestMutation)
            {
                ChestLinkTransactions.BeginMutation(
                    LinkedStoragePanel.ActiveSources,
                    "RESTOCK",
                    delegate
                    {
                        RestockFavorites();
                        return true;
                    },
                    null);

                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null)
            {
                return;
            }

            int totalMoved = 0;

            // Pass 1: top up partial stacks already sitting in protected SLOT positions.
            List<Vector2i> protectedSlots = ParseFavoriteSlotPositions();
            protectedSlots.Sort(delegate(Vector2i a, Vector2i b)
            {
                int compareY = a.y.CompareTo(b.y);
                return compareY != 0 ? compareY : a.x.CompareTo(b.x);
            });

            for (int index = 0; index < protectedSlots.Count; index++)
            {
                Vector2i pos = protectedSlots[index];
                // Saved slot keys aren't tied to the current grid size, so positions outside it
                // are skipped.
                if (pos.x < 0 || pos.y < 0 || pos.x >= playerInventory.GetWidth() || pos.y >= playerInventory.GetHeight())
                {
                    continue;
                }

                ItemDrop.ItemData occupant = playerInventory.GetItemAt(pos.x, pos.y);
                // Empty and non-stackable slots are skipped; this pass never fills an empty marked
                // slot.
                if (occupant == null || occupant.m_shared == null || occupant.m_shared.m_maxStackSize <= 1)
                {
                    continue;
                }

                // Example: a maximum of 50 with 32 in the slot gives a capacity of 18.
                int capacity = Mathf.Max(0, occupant.m_shared.m_maxStackSize - occupant.m_stack);
                if (capacity <= 0)
                {
                    continue;
                }

                totalMoved += PullIntoPlayerSlot(
                    playerInventory,
                    pos,
                    GetItemKey(occupant),
                    occupant,
                    capacity);
            }

            // Pass 2: refill or create protected ITEM stacks. Iterate a copied key set so
            // the favorite set is never mutated while enumerating.
            List<string> protectedItemKeys = new List<string>(FavoriteItems);
            protectedItemKeys.Sort(StringComparer.Ordinal);

            for (int keyIndex = 0; keyIndex < protectedItemKeys.Count; keyIndex++)
            {
                string key = protectedItemKeys[keyIndex];

                // The player's own stack is tried first and linked storage second; a template is
                // needed only for its maximum stack size and type.
                ItemDrop.ItemData template = FindPlayerItemByKey(playerInventory, key, false);
                if (template == null)
                {
                    template = FindLinkedItemByKey(key);
                }

                if (template == null || template.m_shared == null || template.m_shared.m_maxStackSize <= 1)
                {
                    continue;
                }

                int playerCount = CountPlayerItemKey(playerInventory, key);
                int maxStack = template.m_shared.m_maxStackSize;
                // Example: a maximum of 50 with stacks of 30 and 10 gives 40 held, so 10 is
                // requested, even though the two stacks sit in separate slots.
                int requested = Mathf.Max(0, maxStack - playerCount);

                if (requested <= 0)
                {
                    continue;
                }

                // If a favorite is already below maximum in any backpack slot, top that
                // stack up first. Otherwise, create one stack in the first empty slot.
                ItemDrop.ItemData targetItem = FindPlayerItemByKey(playerInventory, key, true);

                Vector2i target;
                if (targetItem != null)
                {
                    target = targetItem.m_gridPos;
                }
                else if (!TryFindEmptyPlayerSlot(playerInventory, out target))
                {
                    continue;
                }

                // When targetItem is null, the empty slot accepts the first source item with a
                // matching key, and that item then becomes the template.
                totalMoved += PullIntoPlayerSlot(playerInventory, target, key, targetItem, requested);
            }

            if (Settings.DebugLogging.Value)
            {
                ChestLinkPlugin.Log.LogInfo(
                    "Favorite Restock requested up to " + totalMoved + " item(s). " +
                    "FavoriteItems=" + FavoriteItems.Count + ", " +
                    "FavoriteSlots=" + FavoriteSlots.Count + ".");
            }

            LinkedStoragePanel.RefreshFromExternalAction();
            RefreshFavoriteVisuals();
        }

        /// <summary>
        /// Walks the active sources in order, skipping locked ones and ones LinkedStoragePanel
        /// won't allow to change, and moves items with the matching key into one target slot. It
        /// stops once requested is met and returns the number of items moved.
        /// </summary>
        private static int PullIntoPlayerSlot(
            Inventory playerInventory,
            Vector2i targetPos,
            string key,
            ItemDrop.ItemData targetTemplate,
            int requested)
        {
            if (requested <= 0)
            {
                return 0;
            }

            int remaining = requested;
            int moved = 0;
            IList<StorageSource> sources = LinkedStoragePanel.ActiveSources;
            if (sources == null)
            {
                return 0;
            }

            for (int sourceIndex = 0; sourceIndex < sources.Count && remaining > 0; sourceIndex++)
            {
                StorageSource source = sources[sourceIndex];
                if (source == null || source.Inventory == null)
                {
                    continue;
                }

                ChestLinkTransactions.LockInfo blockingLock;
                // A lock held by another transaction blocks this source; the attempt is reported
                // and the next source is tried.
                if (ChestLinkTransactions.TryGetBlockingLock(source.Container, out blockingLock))
                {
                    ChestLinkTransactions.ReportBlockedAttempt("RESTOCK", source.Container, blockingLock);
                    continue;
                }

                if (!LinkedStoragePanel.CanMutateLinkedSource(source))
                {
                    continue;
                }

                // Copied because StorageTransfer.Move can take items out of the list the source
                // inventory owns.
                List<ItemDrop.ItemData> sourceItems = new List<ItemDrop.ItemData>(source.Inventory.GetAllItems());

                for (int itemIndex = 0; itemIndex < sourceItems.Count && remaining > 0; itemIndex++)
                {
                    ItemDrop.ItemData sourceItem = sourceItems[itemIndex];

                    if (sourceItem == null || sourceItem.m_shared == null)
                    {
                        continue;
                    }

                    if (GetItemKey(sourceItem) != key)
                    {
                        continue;
                    }

                    // Read again on every pass because each move changes what occupies the target
                    // slot.
                    ItemDrop.ItemData currentTarget = playerInventory.GetItemAt(targetPos.x, targetPos.y);
                    // The slot may hold a different item type than the source item, which can
                    // happen after earlier moves or when it has a different occupant.
                    if (currentTarget != null && !currentTarget.IsSameType(sourceItem))
                    {
                        continue;
                    }

                    // Skips items with an equal key that the game doesn't treat as the same type,
                    // so a pull never mixes stacks.
                    if (targetTemplate != null && !targetTemplate.IsSameType(sourceItem))
                    {
                        continue;
                    }

                    // An empty target can take up to one full stack of the source item.
                    int currentCapacity = currentTarget != null
                        ? currentTarget.m_shared.m_maxStackSize - currentTarget.m_stack
                        : sourceItem.m_shared.m_maxStackSize;

                    // A full target can't take any more from this source, so the scan over its
                    // items stops here.
                    if (currentCapacity <= 0)
                    {
                        break;
                    }

                    // Example: with 18 remaining, capacity 18 and a source stack of 10, this moves
                    // 10; the next matching stack then supplies the remaining 8.
                    int amount = Mathf.Min(remaining, Mathf.Min(currentCapacity, sourceItem.m_stack));
                    if (amount <= 0)
                    {
                        continue;
                    }

                    bool movedOk = StorageTransfer.Move(
                        playerInventory,
                        source.Inventory,
                        sourceItem,
                        amount,
                        targetPos.x,
                        targetPos.y);

                    // A failed move leaves the counters unchanged and moves on to the next item.
                    if (!movedOk)
                    {
                        continue;
                    }

                    moved += amount;
                    remaining -= amount;

                    currentTarget = playerInventory.GetItemAt(targetPos.x, targetPos.y);
                    if (currentTarget != null)
                    {
                        // Once the first move fills an empty slot, the new stack becomes the
                        // template that later source items must match.
                        targetTemplate = currentTarget;
                    }
                }
            }

            return moved;
        }

        /// <summary>
        /// Returns the first match in GetAllItems order; with requireFreeStackSpace, full stacks
        /// and items without shared data are passed over.
        /// </summary>
        private static ItemDrop.ItemData FindPlayerItemByKey(
            Inventory inventory,
            string key,
            bool requireFreeStackSpace)
        {
            if (inventory == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || GetItemKey(item) != key)
                {
                    continue;
                }

                if (requireFreeStackSpace &&
                    (item.m_shared == null || item.m_stack >= item.m_shared.m_maxStackSize))
                {
                    continue;
                }

                return item;
            }

            return null;
        }

        /// <summary>
        /// Returns the first match across the active sources in order without checking locks,
        /// because the result is only read as a template.
        /// </summary>
        private static ItemDrop.ItemData FindLinkedItemByKey(string key)
        {
            IList<StorageSource> sources = LinkedStoragePanel.ActiveSources;
            if (sources == null)
            {
                return null;
            }

            for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                StorageSource source = sources[sourceIndex];
                if (source == null || source.Inventory == null)
                {
                    continue;
                }

                List<ItemDrop.ItemData> items = source.Inventory.GetAllItems();
                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    ItemDrop.ItemData item = items[itemIndex];
                    if (item != null && GetItemKey(item) == key)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the stack sizes of every player item with the key, so a type spread over several
        /// slots counts as one total.
        /// </summary>
        private static int CountPlayerItemKey(Inventory inventory, string key)
        {
            int count = 0;

            if (inventory == null)
            {
                return count;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && GetItemKey(item) == key)
                {
                    count += item.m_stack;
                }
            }

            return count;
        }

        /// <summary>
        /// Scans row by row from the top, left to right, so the first free hotbar slot in row 0 is
        /// used before the backpack rows.
        /// </summary>
        private static bool TryFindEmptyPlayerSlot(Inventory inventory, out Vector2i pos)
        {
            pos = new Vector2i(-1, -1);

            if (inventory == null)
            {
                return false;
            }

            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        pos = new Vector2i(x, y);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns "x,y" keys back into positions; any key that isn't exactly two integer parts is
        /// skipped.
        /// </summary>
        private static List<Vector2i> ParseFavoriteSlotPositions()
        {
            List<Vector2i> positions = new List<Vector2i>();

            foreach (string raw in FavoriteSlots)
            {
                string[] parts = raw.Split(new char[] { ',' });

                if (parts.Length != 2)
                {
                    continue;
                }

                int x;
                int y;

                if (!int.TryParse(parts[0], out x) || !int.TryParse(parts[1], out y))
                {
                    continue;
                }

                positions.Add(new Vector2i(x, y));
            }

            return positions;
        }

        /// <summary>
        /// Each delegate captures its own grid and element through fresh locals made in each loop
        /// pass. The ID is recorded before the handler lookup, so an element without a
        /// UIDragHandler is not searched again on later frames.
        /// </summary>
        private static void EnsureGridDragHooks(InventoryGrid grid)
        {
            IList elements = GetGridElements(grid);

            if (elements == null)
            {
                return;
            }

            foreach (object rawElement in elements)
            {
                InventoryElement element = rawElement as InventoryElement;
                if (element == null)
                {
                    continue;
                }

                int key = element.GetInstanceID();
                if (!WiredDragElements.Add(key))
                {
                    continue;
                }

                UIDragHandler handler = element.GetComponentInChildren<UIDragHandler>(true);
                if (handler == null)
                {
                    continue;
                }

                InventoryGrid capturedGrid = grid;
                InventoryElement capturedElement = element;

                handler.m_onBeginDrag += delegate(UIDragHandler _)
                {
                    OnGridBeginDrag(capturedGrid, capturedElement);
                };

                handler.m_onEndDrag += delegate(UIDragHandler _)
                {
                    OnGridEndDrag();
                };
            }
        }

        /// <summary>
        /// Reads the grid's private element list; returns null when the grid or the reflected field
        /// is missing.
        /// </summary>
        private static IList GetGridElements(InventoryGrid grid)
        {
            if (grid == null || GridElementsField == null)
            {
                return null;
            }

            return GridElementsField.GetValue(grid) as IList;
        }

        /// <summary>
        /// Starts a full-stack drag only for a plain left-button drag with nothing already held.
        /// Any Ctrl, Alt or Shift modifier leaves the drag to normal handling, and player-grid
        /// drags are ignored while favorite editing is active.
        /// </summary>
        private static void OnGridBeginDrag(InventoryGrid grid, InventoryElement element)
        {
            if (_gui == null ||
                grid == null ||
                element == null ||
                HasDraggedItem() ||
                IsAnyTransferModifierHeld() ||
                !Input.GetMouseButton(0))
            {
                return;
            }

            if (ReferenceEquals(grid, _gui.m_playerGrid) && _editMode != FavoriteEditMode.None)
            {
                return;
            }

            Inventory inventory = grid.GetInventory();
            if (inventory == null)
            {
                return;
            }

            Vector2i pos = element.Position;
            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);

            if (item == null)
            {
                return;
            }

            SetupDragItem(item, inventory, item.m_stack);
        }

        /// <summary>
        /// Drop targets are tried in order: the linked panel first, then a player-grid slot, then a
        /// container-grid slot (only outside linked view). When none takes the stack, the drag is
        /// cleared so no item is left held.
        /// </summary>
        private static void OnGridEndDrag()
        {
            ItemDrop.ItemData item;
            Inventory sourceInventory;
            int amount;

            if (_gui == null ||
                !TryGetDragState(out item, out sourceInventory, out amount))
            {
                return;
            }

            Vector3 mouse = Input.mousePosition;
            Vector2 screenPoint = new Vector2(mouse.x, mouse.y);
            Vector2i targetPos;

            // Allow stack dragging between the linked panel and the player panel.
            if (LinkedStoragePanel.IsLinkedViewActive() &&
                LinkedStoragePanel.TryCompleteHeldDragAtScreenPoint(screenPoint))
            {
                return;
            }

            if (TryFindGridSlotAtScreenPoint(_gui.m_playerGrid, screenPoint, out targetPos))
            {
                InvokeVanillaDrop(_gui.m_playerGrid, targetPos);

                return;
            }

            if (!LinkedStoragePanel.IsLinkedViewActive() &&
                _gui.ContainerGrid != null &&
                _gui.ContainerGrid.m_gridRoot != null &&
                _gui.ContainerGrid.m_gridRoot.gameObject.activeInHierarchy &&
                TryFindGridSlotAtScreenPoint(_gui.ContainerGrid, screenPoint, out targetPos))
            {
                InvokeVanillaDrop(_gui.ContainerGrid, targetPos);

                return;
            }

            ClearDragItem();
        }

        /// <summary>
        /// Returns the first active element whose rect contains the point, using the camera of the
        /// grid root's canvas.
        /// </summary>
        private static bool TryFindGridSlotAtScreenPoint(
            InventoryGrid grid,
            Vector2 screenPoint,
            out Vector2i pos)
        {
            pos = new Vector2i(-1, -1);
            IList elements = GetGridElements(grid);

            if (elements == null)
            {
                return false;
            }

            Camera camera = GetUiCamera(grid.m_gridRoot);
            foreach (object raw in elements)
            {
                InventoryElement element = raw as InventoryElement;
                if (element == null || !element.gameObject.activeInHierarchy)
                {
                    continue;
                }

                RectTransform rect = element.transform as RectTransform;
                if (rect == null)
                {
                    continue;
                }

                if (!RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, camera))
                {
                    continue;
                }

                pos = element.Position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hands the drop to the game's selection method as a plain select on the target slot.
        /// Anything still held afterwards is cleared; a reflection failure is logged and then
        /// handled by the same clearing step.
        /// </summary>
        private static void InvokeVanillaDrop(InventoryGrid targetGrid, Vector2i pos)
        {
            if (_gui == null || targetGrid == null || OnSelectedItemMethod == null)
            {
                ClearDragItem();
                return;
            }

            try
            {
                Inventory targetInventory = targetGrid.GetInventory();
                ItemDrop.ItemData targetItem = targetInventory != null
                    ? targetInventory.GetItemAt(pos.x, pos.y)
                    : null;

                OnSelectedItemMethod.Invoke(
                    _gui,
                    new object[]
                    {
                        targetGrid,
                        targetItem,
                        pos,
                        InventoryGrid.Modifier.Select
                    });
            }
            catch (Exception ex)
            {
                ChestLinkPlugin.Log.LogWarning("Held inventory drag completion failed: " + ex.Message);
            }

            if (HasDraggedItem())
            {
                ClearDragItem();
            }
        }

        /// <summary>
        /// Does nothing when the gui or the reflected method is missing; an exception from the call
        /// is logged instead of being passed up.
        /// </summary>
        private static void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
        {
            if (_gui == null || SetupDragItemMethod == null)
            {
                return;
            }

            try
            {
                SetupDragItemMethod.Invoke(_gui, new object[] { item, inventory, amount });
            }
            catch (Exception ex)
            {
                ChestLinkPlugin.Log.LogWarning("Held inventory drag setup failed: " + ex.Message);
            }
        }

        private static void ClearDragItem()
        {
            // A null item and null inventory make the game's drag setup empty the held state.
            SetupDragItem(null, null, 1);
        }

        private static bool HasDraggedItem()
        {
            ItemDrop.ItemData item;
            Inventory inventory;
            int amount;

            return TryGetDragState(out item, out inventory, out amount);
        }

        /// <summary>
        /// Counts as dragging only when the drag object, item and inventory are all present and the
        /// amount is positive. A missing reflected field, or an amount that is not an int, gives
        /// false.
        /// </summary>
        private static bool TryGetDragState(
            out ItemDrop.ItemData item,
            out Inventory inventory,
            out int amount)
        {
            item = null;
            inventory = null;
            amount = 0;

            if (_gui == null ||
                DragGoField == null ||
                DragItemField == null ||
                DragInventoryField == null ||
                DragAmountField == null)
            {
                return false;
            }

            GameObject dragGo = DragGoField.GetValue(_gui) as GameObject;
            item = DragItemField.GetValue(_gui) as ItemDrop.ItemData;
            inventory = DragInventoryField.GetValue(_gui) as Inventory;

            object rawAmount = DragAmountField.GetValue(_gui);
            if (rawAmount is int)
            {
                amount = (int)rawAmount;
            }

            return dragGo != null &&
                item != null &&
                inventory != null &&
                amount > 0;
        }

        private static bool IsAnyTransferModifierHeld()
        {
            // Either side's Control, Alt or Shift counts; any of them makes OnGridBeginDrag leave
            // the drag alone.
            return Input.GetKey(KeyCode.LeftControl) ||
                   Input.GetKey(KeyCode.RightControl) ||
                   Input.GetKey(KeyCode.LeftAlt) ||
                   Input.GetKey(KeyCode.RightAlt) ||
                   Input.GetKey(KeyCode.LeftShift) ||
                   Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Overlay canvases return null, which RectTransformUtility treats as plain screen space;
        /// other render modes use the root canvas's worldCamera.
        /// </summary>
        private static Camera GetUiCamera(RectTransform rect)
        {
            if (rect == null)
            {
                return null;
            }

            Canvas canvas = rect.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return null;
            }

            Canvas rootCanvas = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;

            return rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : rootCanvas.worldCamera;
        }
    }
}
