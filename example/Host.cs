// The example host: does Valheim's part for ChestLink and no more. It loads the plugins the way
// BepInEx does, creates a world from a script's lines (pieces, chests, items, the player), plays
// the player's actions one line at a time with frames between them, and prints the log, the centre
// messages and the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ChestLink.Example
{
    /// <summary>
    /// Drives one scripted session. The first command other than mod calls Start, which loads the
    /// plugins and enters a world, and Line dispatches every later line. Restart and Dispose go
    /// through LeaveWorld, which keeps the player's inventory, custom data and the placed objects'
    /// ZDOs in fields that the next EnterWorld reads back.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// One scripted piece or chest, kept after placing so EnterWorld can build it again. Kind
        /// is "piece" or "chest", Id is a chest's script id, Args are the remaining script words
        /// and Zdo is the ZDO from the last placing.
        /// </summary>
        sealed class Placed { public string Kind, Id, Prefab; public string[] Args; public ZDO Zdo; }

        readonly TextWriter _out;
        readonly string _root;
        /// <summary>
        /// Filled by mod lines. Start reads it only once, so a mod line after the first other
        /// command is recorded but never loaded.
        /// </summary>
        readonly List<(string Name, string Version)> _mods = new();
        readonly List<Placed> _placed = new();
        /// <summary>
        /// Chest containers by script id. LeaveWorld clears it, and Place fills it again when
        /// EnterWorld rebuilds the chests.
        /// </summary>
        readonly Dictionary<string, Container> _chests = new();
        GameObject _manager;
        bool _loaded;
        int _players = 1;
        /// <summary>
        /// Counts world entries so each ZDOMan gets a new session number: 100001 for the first
        /// world, 100002 after one restart.
        /// </summary>
        int _sessions;
        /// <summary>
        /// These three stay null until the first LeaveWorld, so the first EnterWorld starts with no
        /// saved objects and nothing to restore on the player.
        /// </summary>
        List<ZDO> _savedWorld;
        byte[] _savedInventory;
        Dictionary<string, string> _savedCustomData;
        Terminal _terminal;
        Canvas _canvas;
        const long WorldUid = 424242;
        const long PlayerId = 7001;

        public Player Player => Player.m_localPlayer;
        public IReadOnlyDictionary<string, Container> Chests => _chests;

        /// <summary>
        /// Puts the BepInEx root under root, so plugin config files land in root/BepInEx/config.
        /// Routes log lines to output unchanged, console lines with a "[Console] " prefix and only
        /// Center-type HUD messages with a "[Center] " prefix.
        /// </summary>
        public Host(string root, TextWriter output)
        {
            _root = root; _out = output;
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            ManualLogSource.Listener = line => _out.WriteLine(line);
            MessageHud.Listener = (type, text) => { if (type == MessageHud.MessageType.Center) _out.WriteLine("[Center] " + text); };
            Terminal.Listener = line => _out.WriteLine("[Console] " + line);
        }

        /// <summary>
        /// Trimming also drops the '\r' left when standard input is split on '\n'. Each kept line
        /// is echoed with "&gt; " before it runs, so the output reads as a transcript.
        /// </summary>
        public void Run(IEnumerable<string> lines)
        {
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                _out.WriteLine("> " + line);
                Line(line);
            }
        }

        /// <summary>
        /// words holds the space-separated tokens, while rest keeps the text after the first word
        /// with its inner spaces for free-text arguments: "click Take all" gives rest "Take all".
        /// mod lines return before Start so they queue up ahead of plugin loading.
        /// </summary>
        public void Line(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Length > words[0].Length ? line.Substring(words[0].Length).Trim() : "";
            if (words[0] == "mod") { _mods.Add((words[1], words[2])); return; }
            Start();
            switch (words[0])
            {
                // Applied to the current ZNet and kept for each ZNet that a later EnterWorld
                // creates.
                case "players": _players = Int(words[1]); ZNet.instance.m_nrOfPlayers = _players; break;
                case "piece": Place(new Placed { Kind = "piece", Args = words[1..] }); break;
                case "chest": Place(new Placed { Kind = "chest", Id = words[1], Prefab = words[2], Args = words[3..] }); break;
                case "put": Put(words[1], words[2], Int(words[3])); break;
                // Without an id, InventoryGui.Show is called with a null container.
                case "open": if (words.Length > 1) Open(words[1]); else InventoryGui.instance.Show(null); break;
                case "close": InventoryGui.instance.Hide(); break;
                case "click": Click(rest); break;
                case "filter": Filter(rest); break;
                case "category": Category(Int(words[1])); break;
                // The optional word after the index goes to ClickAt as shift, ctrl or right.
                // FirstOrDefault gives null when it is missing, which means a plain left click.
                case "slot": ClickAt(SlotPoint(Int(words[1])), words.Skip(2).FirstOrDefault()); break;
                case "pslot": ClickAt(PlayerSlotPoint(Int(words[1]), Int(words[2])), words.Skip(3).FirstOrDefault()); break;
                case "drag": Drag(words[1..]); break;
                case "scroll": Scroll(Int(words[1])); break;
                case "dropoutside": InventoryGui.instance.OnDropOutside(); break;
                case "console": if (!CommandManager.Instance.TryRun(rest, _terminal)) _out.WriteLine("[Console] Unknown command " + rest); break;
                // frames and show return early, so they skip the three frames that every other
                // command gets at the end.
                case "frames": Frames(Int(words[1])); return;
                case "show": Show(); return;
                case "restart": LeaveWorld(); EnterWorld(); break;
                default: _out.WriteLine("Unknown script command: " + words[0]); return;
            }
            // Three frames after each command let Update methods and coroutines react before the
            // next line runs.
            Frames(3);
        }

        /// <summary>
        /// Each step is one frame of 1/30 s in the Unity stub's Loop.
        /// </summary>
        public void Frames(int n) { for (int i = 0; i < n; i++) Loop.Step(); }

        // BepInEx: loads the plugins, soft dependencies first, then the world is entered.
        void Start()
        {
            if (_loaded) return;
            _loaded = true;
            _manager = new GameObject("BepInEx_Manager");
            // The canvas object also carries the EventSystem and the console Terminal. LeaveWorld
            // keeps the canvas, so both outlive a restart.
            var canvasGo = new GameObject("GUI", typeof(RectTransform));
            _canvas = canvasGo.AddComponent<Canvas>();
            EventSystem.current = canvasGo.AddComponent<EventSystem>();
            _terminal = canvasGo.AddComponent<Terminal>();
            // Extra mods load in script order from the build folder as name.dll, ahead of
            // ChestLink, each with the script's version: "mod Other 2.0.0" loads Other.dll as
            // version 2.0.0.
            foreach (var (name, version) in _mods) LoadPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, name + ".dll")), version);
            LoadPlugin(typeof(ChestLinkPlugin).Assembly, null);
            EnterWorld();
        }

        /// <summary>
        /// Registers each non-abstract BaseUnityPlugin type with a BepInPlugin attribute in
        /// Chainloader.PluginInfos before adding it to the manager. This order matters because the
        /// BaseUnityPlugin constructor looks its GUID up there to get its Info.
        /// </summary>
        void LoadPlugin(Assembly assembly, string version)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                if (version != null) meta = new BepInPlugin(meta.GUID, meta.Name, version);
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = assembly.Location };
                _manager.AddComponent(type);
            }
        }

        public void EnterWorld()
        {
            long session = 100000 + ++_sessions;
            new ZDOMan(session, _savedWorld);
            new ZRoutedRpc(session, session);
            var net = new GameObject("_NetScene");
            // The scene object stays inactive while its components are added, so any Awake they
            // have runs only at SetActive(true), after ObjectDB holds the item prefabs.
            net.SetActive(false);
            var znet = net.AddComponent<ZNet>();
            znet.m_world = new World("ExampleWorld", WorldUid); znet.m_nrOfPlayers = _players;
            net.AddComponent<ZNetScene>(); net.AddComponent<ZoneSystem>(); net.AddComponent<MessageHud>();
            var db = net.AddComponent<ObjectDB>();
            LoadItems(db);
            net.SetActive(true);

            var gui = new GameObject("InventoryGui", typeof(RectTransform));
            // Anchors from 0 to 1 with a zero size make the GUI fill the whole canvas.
            var rt = (RectTransform)gui.transform; rt.SetParent(_canvas.transform, false); rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
            gui.AddComponent<InventoryGui>();

            var playerGo = new GameObject("Player");
            // The object stays inactive until the ID and m_localPlayer are set, so both are in
            // place when its components' Awake runs.
            playerGo.SetActive(false);
            playerGo.AddComponent<ZNetView>();
            var player = playerGo.AddComponent<Player>();
            player.m_playerID = PlayerId;
            Player.m_localPlayer = player;
            playerGo.SetActive(true);
            // Restores what LeaveWorld saved; on the first entry both are null.
            if (_savedInventory != null) player.GetInventory().Load(new ZPackage(_savedInventory));
            if (_savedCustomData != null) foreach (var kv in _savedCustomData) player.m_customData[kv.Key] = kv.Value;

            // Iterates a copy because each entry is removed here and Place adds it back. The saved
            // ZDO goes into ZNetView.m_initZDO just before Place creates that object's ZNetView.
            foreach (var placed in _placed.ToList()) { _placed.Remove(placed); ZNetView.m_initZDO = placed.Zdo; Place(placed); }
            Frames(3);
        }

        // Leaves the world: the character and the world's objects are saved, everything but the plugins goes.
        public void LeaveWorld()
        {
            // The GUI is closed and a frame run before the inventory is saved, so whatever closing
            // does is already in the saved state.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            Frames(1);
            var player = Player.m_localPlayer;
            if (player != null)
            {
                var pkg = new ZPackage(); player.GetInventory().Save(pkg); _savedInventory = pkg.GetArray();
                _savedCustomData = new Dictionary<string, string>(player.m_customData);
            }
            // Each ZDO is fetched again from ZDOMan by its uid. Entries left with a null Zdo are
            // kept out of the saved world on the next line.
            foreach (var p in _placed) p.Zdo = p.Zdo != null ? ZDOMan.instance.GetZDO(p.Zdo.m_uid) : null;
            _savedWorld = _placed.Where(p => p.Zdo != null).Select(p => p.Zdo).ToList();
            // Every root object but the plugin manager and the canvas is destroyed, so the plugins
            // stay loaded across a restart.
            foreach (var go in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
                if (go != _manager && go != _canvas.gameObject) UnityEngine.Object.Destroy(go);
            // The canvas's children go too. Children walks backwards because destroying a child
            // removes it from the list being walked.
            foreach (Transform child in _canvas.transform.Children()) UnityEngine.Object.Destroy(child.gameObject);
            _chests.Clear();
            ZDOMan.instance?.Shutdown(); ZRoutedRpc.instance?.Shutdown();
            Frames(1);
        }

        /// <summary>
        /// items.tsv is tab-separated, with blank and # lines skipped. Column 0 is the prefab name,
        /// 1 the name token, 2 its translation, 3 the ItemType name, 4 the max stack and an
        /// optional 5 "quest". A row Wood, $item_wood, Wood, Material, 50 registers "item_wood" as
        /// "Wood".
        /// </summary>
        void LoadItems(ObjectDB db)
        {
            var table = Path.Combine(AppContext.BaseDirectory, "items.tsv");
            foreach (var row in File.ReadAllLines(table).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')))
            {
                var go = new GameObject(row[0]);
                // Prefabs stay inactive, which also keeps them out of Active lookups such as
                // Show's GROUND line.
                go.SetActive(false);
                var drop = go.AddComponent<ItemDrop>();
                var shared = drop.m_itemData.m_shared;
                shared.m_name = row[1];
                shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(row[3]);
                shared.m_maxStackSize = Int(row[4]);
                shared.m_icons = new[] { new Sprite { name = row[0] } };
                shared.m_questItem = row.Length > 5 && row[5] == "quest";
                shared.m_food = shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ? 10f : 0f;
                drop.m_itemData.m_dropPrefab = go;
                db.m_items.Add(go);
                Localization.instance.AddWord(row[1].TrimStart('$'), row[2]);
            }
        }

        /// <summary>
        /// A piece line is "piece Usage x y z sx sy sz", with Usage flags joined by | and parsed
        /// ignoring case. A chest line is "chest id prefab width height x y z": "chest a
        /// piece_chest_wood 5 2 0 0 3" gives a 5 by 2 container at (0, 0, 3). The object stays
        /// inactive until all components are set.
        /// </summary>
        void Place(Placed p)
        {
            GameObject go;
            if (p.Kind == "piece")
            {
                go = new GameObject("piece_" + p.Args[0].ToLowerInvariant());
                go.SetActive(false);
                go.transform.position = new Vector3(F(p.Args[1]), F(p.Args[2]), F(p.Args[3]));
                go.AddComponent<ZNetView>();
                var piece = go.AddComponent<Piece>(); piece.m_creator = PlayerId;
                piece.m_usage = Enum.Parse<Piece.UsageTagFlags>(p.Args[0].Replace('|', ','), true);
                var box = go.AddComponent<BoxCollider>(); box.size = new Vector3(F(p.Args[4]), F(p.Args[5]), F(p.Args[6]));
            }
            else
            {
                // Width and height are parsed as floats and truncated, so 5.9 gives 5.
                var a = p.Args.Select(F).ToArray();
                go = new GameObject(p.Prefab);
                go.SetActive(false);
                go.transform.position = new Vector3(a[2], a[3], a[4]);
                go.AddComponent<ZNetView>();
                var piece = go.AddComponent<Piece>(); piece.m_creator = PlayerId;
                // The collider is 1 by 0.8 by 0.6, raised 0.4 so it spans from the chest's
                // position up to 0.8.
                var box = go.AddComponent<BoxCollider>(); box.size = new Vector3(1f, 0.8f, 0.6f); box.center = new Vector3(0, 0.4f, 0);
                var c = go.AddComponent<Container>();
                c.m_name = p.Prefab; c.m_width = (int)a[0]; c.m_height = (int)a[1];
                if (p.Prefab == "piece_chest_private") c.m_privacy = Container.PrivacySetting.Private;
                // Placing a chest again with the same id replaces its entry.
                _chests[p.Id] = c;
            }
            go.SetActive(true);
            p.Zdo = go.GetComponent<ZNetView>().GetZDO();
            _placed.Add(p);
        }

        /// <summary>
        /// The target is "player" or a placed chest id; an unknown id throws KeyNotFoundException.
        /// The amount is split into full stacks: 120 with a max stack of 50 adds 50, 50 and 20. The
        /// first failed add reports that stack and stops, keeping what was already added.
        /// </summary>
        void Put(string id, string prefab, int amount)
        {
            var inventory = id == "player" ? Player.GetInventory() : _chests[id].GetInventory();
            var template = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (template == null) { _out.WriteLine("Unknown item " + prefab); return; }
            while (amount > 0)
            {
                var item = template.m_itemData.Clone();
                item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
                amount -= item.m_stack;
                if (!inventory.AddItem(item)) { _out.WriteLine($"No room for {item.m_stack} {prefab} in {id}"); return; }
            }
        }

        void Open(string id)
        {
            var chest = _chests[id];
            // The player is set 1.5 units toward negative z from the chest before interacting.
            Player.transform.position = chest.transform.position + new Vector3(0, 0, -1.5f);
            if (!chest.Interact(Player, false, false)) _out.WriteLine("Could not open " + id);
        }

        /// <summary>
        /// In the Unity stub this finds only components on objects active in the hierarchy.
        /// </summary>
        static IEnumerable<T> Active<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        void Click(string text)
        {
            var button = Active<Button>().FirstOrDefault(b => b.isActiveAndEnabled && b.GetComponentsInChildren<TMP_Text>().Any(t => t.enabled && Same(t.text, text)));
            if (button == null) { _out.WriteLine("No visible button " + text); return; }
            Press(button);
        }
        static void Press(Button button) => button.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left, position = Center(button.transform) });
        /// <summary>
        /// Compares ignoring case, either the trimmed label or the label without its leading
        /// non-alphanumeric characters: " + Add " matches "add".
        /// </summary>
        static bool Same(string label, string text) => string.Equals(label.Trim(), text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(new string(label.SkipWhile(c => !char.IsLetterOrDigit(c)).ToArray()).Trim(), text, StringComparison.OrdinalIgnoreCase);

        void Filter(string text)
        {
            var field = Active<TMP_InputField>().FirstOrDefault();
            if (field == null) { _out.WriteLine("No filter field"); return; }
            field.ActivateInputField();
            field.text = text;
        }

        void Category(int index)
        {
            // Presses the button named ...FilterCategory, runs a frame, then looks up and presses
            // the one named ...FilterCategory_index.
            var toggle = Active<Button>().FirstOrDefault(b => b.gameObject.name.EndsWith("FilterCategory"));
            if (toggle == null) { _out.WriteLine("No category button"); return; }
            Press(toggle);
            Frames(1);
            var option = Active<Button>().FirstOrDefault(b => b.gameObject.name.EndsWith("FilterCategory_" + index));
            if (option == null) { _out.WriteLine("No category " + index); return; }
            Press(option);
        }

        // The combined grid's slots as shown: visible slot elements outside the vanilla grids, top row first.
        List<InventoryElement> LinkedSlots()
        {
            var gui = InventoryGui.instance;
            var vanilla = new HashSet<InventoryElement>(gui.m_playerGrid.m_elements.Concat(gui.m_containerGrid.m_elements));
            // Rows come from rounding each centre's y, so slots a fraction apart share a row;
            // higher y comes first because screen y grows upward. Centres (10, 200.4), (50,
            // 199.8), (10, 150) keep that order.
            return Active<InventoryElement>().Where(e => !vanilla.Contains(e) && Visible((RectTransform)e.transform))
                .OrderByDescending(e => Mathf.RoundToInt(Center(e.transform).y)).ThenBy(e => Center(e.transform).x).ToList();
        }
        /// <summary>
        /// A slot counts only when its centre lies inside every ancestor with a RectMask2D, so
        /// slots scrolled out of view get no number.
        /// </summary>
        static bool Visible(RectTransform rect)
        {
            var point = Center(rect);
            for (var t = rect.parent; t != null; t = t.parent)
                if (t.GetComponent<RectMask2D>() != null && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, point)) return false;
            return true;
        }
        static Vector2 Center(Transform t)
        {
            var corners = new Vector3[4]; ((RectTransform)t).GetWorldCorners(corners);
            // Corners 0 and 2 of GetWorldCorners are bottom-left and top-right, so their midpoint
            // is the centre.
            return new Vector2((corners[0].x + corners[2].x) / 2, (corners[0].y + corners[2].y) / 2);
        }
        /// <summary>
        /// An index out of range prints how many slots are shown and returns null, which makes
        /// ClickAt and Drag do nothing.
        /// </summary>
        Vector2? SlotPoint(int n)
        {
            var slots = LinkedSlots();
            if (n < 0 || n >= slots.Count) { _out.WriteLine($"No combined slot {n} ({slots.Count} shown)"); return null; }
            return Center(slots[n].transform);
        }
        Vector2? PlayerSlotPoint(int x, int y)
        {
            var e = InventoryGui.instance.m_playerGrid.m_elements.FirstOrDefault(el => el.m_pos.x == x && el.m_pos.y == y);
            if (e == null || !e.gameObject.activeInHierarchy) { _out.WriteLine($"No player slot {x},{y}"); return null; }
            return Center(e.transform);
        }
        /// <summary>
        /// Reads "slot n" as a combined slot and any other word followed by x y as a player slot,
        /// moving i past them: "slot 3 pslot 0 1" gives slot 3, then player slot 0,1.
        /// </summary>
        Vector2? Target(string[] words, ref int i) =>
            words[i++] == "slot" ? SlotPoint(Int(words[i++])) : PlayerSlotPoint(Int(words[i++]), Int(words[i++]));

        /// <summary>
        /// Only shift and ctrl map to keys. ClickAt reads "right" as the mouse button instead.
        /// </summary>
        static KeyCode? Modifier(string mod) => mod switch { "shift" => KeyCode.LeftShift, "ctrl" => KeyCode.LeftControl, _ => null };

        // A click as the event system delivers it: down, up and click on what lies under the pointer.
        void ClickAt(Vector2? point, string mod)
        {
            if (point == null) return;
            var key = Modifier(mod);
            var button = mod == "right" ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left;
            if (key != null) Input.SetKey(key.Value, true);
            Input.mousePosition = point.Value;
            // Left is 0 and Right is 1 in InputButton, so this holds Mouse0 or Mouse1.
            Input.SetKey(KeyCode.Mouse0 + (int)button, true);
            var data = new PointerEventData { button = button, position = point.Value };
            var hit = EventSystem.RaycastAll(point.Value).FirstOrDefault();
            // The up event goes to the object that handled the down, or else to the hit. A frame
            // passes in between so Update sees the button held.
            var down = EventSystem.Execute<IPointerDownHandler>(hit, h => h.OnPointerDown(data));
            Frames(1);
            Input.SetKey(KeyCode.Mouse0 + (int)button, false);
            EventSystem.Execute<IPointerUpHandler>(down ?? hit, h => h.OnPointerUp(data));
            EventSystem.Execute<IPointerClickHandler>(hit, h => h.OnPointerClick(data));
            if (key != null) Input.SetKey(key.Value, false);
        }

        /// <summary>
        /// Sends down and begin-drag at the source and holds there two frames. It then moves the
        /// pointer and data to the target for one frame and releases. The up event goes to the
        /// pressed object, the drop to what lies under the target and the end-drag to the object
        /// that began the drag.
        /// </summary>
        void Drag(string[] words)
        {
            int i = 0;
            var from = Target(words, ref i); var to = Target(words, ref i);
            if (from == null || to == null) return;
            var data = new PointerEventData { button = PointerEventData.InputButton.Left, position = from.Value };
            Input.mousePosition = from.Value; Input.SetKey(KeyCode.Mouse0, true);
            var source = EventSystem.RaycastAll(from.Value).FirstOrDefault();
            var pressed = EventSystem.Execute<IPointerDownHandler>(source, h => h.OnPointerDown(data));
            var dragged = EventSystem.Execute<IBeginDragHandler>(source, h => h.OnBeginDrag(data));
            Frames(2);
            Input.mousePosition = to.Value; data.position = to.Value;
            Frames(1);
            Input.SetKey(KeyCode.Mouse0, false);
            EventSystem.Execute<IPointerUpHandler>(pressed ?? source, h => h.OnPointerUp(data));
            EventSystem.Execute<IDropHandler>(EventSystem.RaycastAll(to.Value).FirstOrDefault(), h => h.OnDrop(data));
            EventSystem.Execute<IEndDragHandler>(dragged, h => h.OnEndDrag(data));
        }

        /// <summary>
        /// Points at the middle shown slot (index 3 of 7) and turns the wheel one step per frame.
        /// Positive notches give a delta of -1 and negative ones +1; the Unity stub's Input clears
        /// it after each frame.
        /// </summary>
        void Scroll(int notches)
        {
            var slots = LinkedSlots();
            if (slots.Count == 0) { _out.WriteLine("No combined grid to scroll"); return; }
            Input.mousePosition = Center(slots[slots.Count / 2].transform);
            for (int i = 0; i < Math.Abs(notches); i++) { Input.mouseScrollDelta = new Vector2(0, -Math.Sign(notches)); Frames(1); }
        }

        static string Describe(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack;
        /// <summary>
        /// Lists items by row, then by column, as "x,y Name xStack".
        /// </summary>
        static string Contents(Inventory inventory) =>
            string.Join(", ", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_gridPos.x},{i.m_gridPos.y} {Describe(i)}"));

        /// <summary>
        /// TITLE shows the container name or "(closed)". While the GUI is visible it also prints
        /// the occupied combined slots and the first enabled non-empty label of each active button.
        /// Then it prints the player's items and equipment, each chest by id and every active
        /// ItemDrop as GROUND.
        /// </summary>
        void Show()
        {
            var gui = InventoryGui.instance;
            _out.WriteLine($"TITLE: {(InventoryGui.IsVisible() && gui.m_containerName.isActiveAndEnabled ? gui.m_containerName.text : "(closed)")}");
            if (InventoryGui.IsVisible())
            {
                var slots = LinkedSlots();
                _out.WriteLine($"GRID: {slots.Count} slots shown");
                for (int i = 0; i < slots.Count; i++)
                    if (slots[i].m_icon.enabled) _out.WriteLine($"  slot {i}: {Localization.instance.Localize(slots[i].m_tooltip.m_topic)} {(slots[i].m_amount.enabled ? slots[i].m_amount.text : "")}".TrimEnd());
                var buttons = Active<Button>().Select(b => b.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.enabled && t.text.Length > 0)?.text).Where(t => t != null);
                _out.WriteLine("BUTTONS: " + string.Join(" | ", buttons));
            }
            _out.WriteLine("PLAYER: " + Contents(Player.GetInventory()) + (Player.m_equipped.Count > 0 ? " | equipped: " + string.Join(", ", Player.m_equipped.Select(Describe)) : ""));
            foreach (var kv in _chests) _out.WriteLine($"CHEST {kv.Key}: {Contents(kv.Value.GetInventory())}");
            var dropped = Active<ItemDrop>().ToList();
            if (dropped.Count > 0) _out.WriteLine("GROUND: " + string.Join(", ", dropped.Select(d => Describe(d.m_itemData))));
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same under every system locale.
        /// </summary>
        static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Does nothing if no world was ever entered. Emptying PluginInfos lets a later Host
        /// register its plugins afresh.
        /// </summary>
        public void Dispose()
        {
            if (!_loaded) return;
            LeaveWorld();
            UnityEngine.Object.Destroy(_manager);
            UnityEngine.Object.Destroy(_canvas.gameObject);
            Chainloader.PluginInfos.Clear();
        }
    }

    static class TransformExtensions
    {
        /// <summary>
        /// Walks from the last child to the first, so the caller may destroy the child it gets
        /// without skipping the next one.
        /// </summary>
        public static IEnumerable<Transform> Children(this Transform t) { for (int i = t.childCount - 1; i >= 0; i--) yield return t.GetChild(i); }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // The script comes from the file named by the first argument, or else from standard
            // input.
            var lines = args.Length > 0 ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n');
            using var host = new Host(Directory.GetCurrentDirectory(), Console.Out);
            host.Run(lines);
            return 0;
        }
    }
}
