/*
 * Builds and runs a scrolling panel, parented to the inventory's player panel, that holds a
 * weapon-pair builder and a combo chain editor. Tick runs every frame. It hides the panel when any
 * gate fails and creates it on first need through Ensure. Every 0.3 seconds it recomputes a
 * signature string, rebuilds all content through Refresh only when that string changed, then
 * repositions the panel with Place. Static fields keep the selection state between rebuilds: hand
 * cells, picked pair, combo weapon, open picker, messages and clipboard. Each action changes that
 * state or the stored chains and then calls Changed, so the next Tick rebuilds PairBlock and
 * ComboBlock, whose Column calls draw each chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimArmory.Combat;
using ValheimArmory.Duals;

namespace ValheimArmory
{
    // One strip under the inventory: the Pairs + Combos tools as two compact blocks -
    // two hand cells with Pair / Split / Swap / styles, then the combo editor.
    internal static class CombatStrip
    {
        /// <summary>
        /// Config toggle for the whole panel; Tick hides the panel while it is null or false.
        /// </summary>
        internal static ConfigEntry<bool> Show;
        /// <summary>
        /// Fixed panel width in UI units; Place writes it back whenever the root width drifts by
        /// more than half a unit.
        /// </summary>
        private const float W = 384f;

        /// <summary>
        /// _root carries the background, _view is the masked viewport, and _content is the
        /// self-sizing layout child that the ScrollRect moves; Refresh only ever replaces
        /// _content's children.
        /// </summary>
        private static RectTransform _root, _view, _content;
        /// <summary>
        /// The inventory GUI instance the panel was built under; when InventoryGui.instance is a
        /// different object, Ensure destroys the panel and builds a new one.
        /// </summary>
        private static InventoryGui _gui;
        /// <summary>
        /// Cached for Avail and cleared by Ensure, so a rebuilt panel looks its canvas up again.
        /// </summary>
        private static Canvas _canvas;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so Avail allocates no array on each poll.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        // pair builder
        private static ItemDrop.ItemData _r, _l, _pairPick;
        /// <summary>
        /// Index of the link whose option picker is expanded, or -1 for none; together with
        /// _openSec it names one slot in one chain, and hiding the panel closes it.
        /// </summary>
        private static int _open = -1;
        /// <summary>
        /// _msg is drawn at the foot of the pair block and _cmsg in the combo block; both survive
        /// rebuilds until an action replaces them.
        /// </summary>
        private static string _msg = "", _cmsg = "";
        private static Color _msgColor = NativeStyle.Dim;

        // combo editor
        private static ItemDrop.ItemData _w;
        /// <summary>
        /// Whether the combo editor is expanded; when collapsed, ComboBlock shows only the stored
        /// link counts.
        /// </summary>
        private static bool _comboOpen;
        /// <summary>
        /// The chain that _open refers to: true for secondary, false for primary.
        /// </summary>
        private static bool _openSec;
        /// <summary>
        /// Copy buffer read by Paste as primary links at indices 0-7 and secondary links at 8-15;
        /// it stays null until Copy is pressed.
        /// </summary>
        private static string[] _clip;

        /// <summary>
        /// Unscaled time of the next signature check; setting it to zero makes the next Tick check
        /// at once.
        /// </summary>
        private static float _poll;
        /// <summary>
        /// Last signature that Refresh was run for; null never matches a computed signature, so it
        /// forces a rebuild.
        /// </summary>
        private static string _sig;
        /// <summary>
        /// Text describing where Place last put the panel, written on every Place call.
        /// </summary>
        internal static string Placement = "";
        /// <summary>
        /// Counters raised by Ensure, Refresh and StepLink; nothing in this class reads them back.
        /// </summary>
        internal static int Builds, Refreshes, Steps;

        /// <summary>
        /// Registers the Show toggle in section EquipSlots under key PairComboPanel, with a default
        /// of true, and the panel's drag offset (WinPos.PairCombo) under key PairComboOffset, with a
        /// default of zero.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            Show = VgConfig.Bind(cfg, "EquipSlots", "PairComboPanel", true,
                "0.21.0: the Pairs + Combos block directly under the equipment panel (Make pair / Separate pair, moveset, combo editor).",
                "com.example.valheimarmory.cfg");
            WinPos.PairCombo = VgConfig.Bind(cfg, "EquipSlots", "PairComboOffset", Vector2.zero,
                "Drag offset of the Pairs + Combos block; a right click on its top bar puts it back.",
                "com.example.valheimarmory.cfg");
        }

        /// <summary>
        /// The panel root, null until Ensure first runs.
        /// </summary>
        internal static RectTransform Root { get { return _root; } }
        /// <summary>
        /// The weapon whose chains the editor shows, or null; Validate can replace it on any poll.
        /// </summary>
        internal static ItemDrop.ItemData ComboWeapon { get { return _w; } }

        internal static void Tick()
        {
            // The panel is shown only while the toggle is on, the plugin is active, a local player
            // exists, the inventory is open, and pairing or combos (or both) are enabled.
            if (Show == null || !Show.Value || !CombatPlugin.Active || Player.m_localPlayer == null
                || InventoryGui.instance == null || !InventoryGui.IsVisible()
                || (!DualPairs.Enabled.Value && !ComboRuntime.Enabled.Value))
            {
                // Hides only an existing active panel, so this branch does nothing before the
                // first build; closing the picker means a reopened panel starts with every picker
                // shut.
                if (_root != null && _root.gameObject.activeSelf)
                {
                    _root.gameObject.SetActive(false);
                    _open = -1;
                }
                return;
            }
            if (!Ensure()) return;
            // A freshly shown panel clears _sig, so the first poll rebuilds from the current bag
            // instead of reusing content from when it was hidden.
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
                _sig = null;
            }
            // Unscaled time keeps the 0.3-second poll running while the game's time scale is zero;
            // Place runs on every poll even when nothing was rebuilt, so dock moves and drag
            // offsets are followed.
            if (Time.unscaledTime >= _poll)
            {
                _poll = Time.unscaledTime + 0.3f;
                var sig = Signature();
                if (sig != _sig)
                {
                    _sig = sig;
                    Refresh();
                }
                Place();
            }
        }

        /// <summary>
        /// Returns false when there is no inventory GUI or player panel to attach to; otherwise it
        /// guarantees a root built under the current GUI instance.
        /// </summary>
        private static bool Ensure()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return false;
            if (_root != null && _gui == gui) return true;
            // Destroys the panel left under a previous GUI instance before building a new one, so
            // two panels never exist at once.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _gui = gui;
            _canvas = null;
            NativeStyle.Ensure();

            var go = new GameObject("VGA_CombatStrip", typeof(RectTransform), typeof(Image));
            _root = (RectTransform)go.transform;
            _root.SetParent(gui.m_player, false);
            // With anchors at the parent's top-right corner and the pivot at the panel's top-left,
            // anchoredPosition is an offset from that corner and the panel hangs down and to the
            // right of it.
            _root.anchorMin = _root.anchorMax = new Vector2(1f, 1f);
            _root.pivot = new Vector2(0f, 1f);
            var bg = go.GetComponent<Image>();
            if (NativeStyle.PanelSprite != null)
            {
                bg.sprite = NativeStyle.PanelSprite;
                bg.type = Image.Type.Sliced;
                bg.color = NativeStyle.PanelColor;
            }
            else bg.color = NativeStyle.PanelFallback;
            // The background takes raycasts, so pointer events over empty parts of the panel stop
            // at the panel.
            bg.raycastTarget = true;

            // RectMask2D clips content to the viewport, which is inset 6 units on the left, right
            // and bottom and 18 units at the top.
            var vgo = new GameObject("view", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            _view = (RectTransform)vgo.transform;
            _view.SetParent(_root, false);
            _view.anchorMin = Vector2.zero;
            _view.anchorMax = Vector2.one;
            _view.offsetMin = new Vector2(6f, 6f);
            _view.offsetMax = new Vector2(-6f, -18f);
            // A nearly transparent image (alpha 0.002) gives the viewport a raycast target, so the
            // scroll wheel works over the gaps between widgets.
            vgo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.002f);

            // Content is stretched across the top edge with its pivot at the top; the
            // ContentSizeFitter sets its height to the stacked children's preferred height, so it
            // grows downward.
            var cgo = new GameObject("content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _content = (RectTransform)cgo.transform;
            _content.SetParent(_view, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.offsetMin = _content.offsetMax = Vector2.zero;
            var lay = cgo.GetComponent<VerticalLayoutGroup>();
            // Padding is 8 left, 14 right, 6 top and 8 bottom.
            lay.padding = new RectOffset(8, 14, 6, 8);
            lay.spacing = 3f;
            lay.childControlWidth = true;
            lay.childControlHeight = true;
            lay.childForceExpandWidth = true;
            lay.childForceExpandHeight = false;
            cgo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Vertical, clamped scrolling with no inertia; Place caps the panel height at the
            // space available, so any content beyond that scrolls.
            var scroll = vgo.AddComponent<ScrollRect>();
            scroll.viewport = _view;
            scroll.content = _content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 30f;

            // The bar reads, writes and resets the stored PairCombo drag offset, and Place adds
            // that offset to the panel position on every poll.
            WinPos.AddBar(_root, 15f, () => WinPos.PairCombo.Value,
                (v) => WinPos.PairCombo.Value = v, () => WinPos.PairCombo.Value = Vector2.zero);
            // The panel is built inactive; Tick activates it straight after Ensure returns, and
            // the null _sig makes that first poll run Refresh.
            go.SetActive(false);
            Builds++;
            _sig = null;
            return true;
        }

        private static void Place()
        {
            // Docked under the visible equipment panel when it is shown; otherwise at the hooked
            // offset beside the inventory. The stored drag offset rides along either way.
            var dock = VgHooks.DockPanel == null ? null : VgHooks.DockPanel();
            // The dock and offset hooks are optional delegates; when either is unset, the fallback
            // branch or default is used.
            Vector2 ap;
            // Docks only when the panel is active and shares the panel's parent, so both
            // anchoredPositions are in the same space.
            if (dock != null && dock.gameObject.activeInHierarchy && dock.parent == _root.parent)
            {
                // Sits 4 units below the dock's height measured from the dock's anchored position;
                // for example, a dock at (0,-20) that is 300 tall gives (0,-324).
                ap = dock.anchoredPosition + new Vector2(0f, -dock.sizeDelta.y - 4f);
                Placement = "under the equipment panel";
            }
            else
            {
                // Without a dock, the hooked offset is used, or (64,0) when there is no hook.
                ap = VgHooks.DockOffset != null ? VgHooks.DockOffset() : new Vector2(64f, 0f);
                Placement = "beside the inventory (equipment panel not shown)";
            }
            if (WinPos.PairCombo != null) ap += WinPos.PairCombo.Value;
            // Writes only when the move exceeds half a unit (squared distance 0.25), so repeated
            // polls do not keep dirtying the layout.
            if ((_root.anchoredPosition - ap).sqrMagnitude > 0.25f) _root.anchoredPosition = ap;
            // Wanted height is the content's preferred height plus 12 units.
            float want = LayoutUtility.GetPreferredHeight(_content) + 12f;
            float avail = Avail();
            // The height is clamped between 60 and the space available, but never below 60. For
            // example, want 500 with avail 350 gives 350 and the rest scrolls, and avail 30 still
            // gives 60.
            float h = Mathf.Clamp(want, 60f, Mathf.Max(60f, avail));
            if (Mathf.Abs(_root.sizeDelta.y - h) > 0.5f || Mathf.Abs(_root.sizeDelta.x - W) > 0.5f)
                _root.sizeDelta = new Vector2(W, h);
            // Runs after both position and size are final, so the clamp sees the panel's real
            // bounds.
            WinPos.Clamp(_root);
        }

        /// <summary>
        /// Returns the distance from the panel's top edge down to 10 units above the bottom of the
        /// root canvas, converted into the panel's own units.
        /// </summary>
        private static float Avail()
        {
            try
            {
                if (_canvas == null) _canvas = _root.GetComponentInParent<Canvas>();
                // 600 is the fallback when no canvas is found, and the catch returns the same
                // value when any step throws.
                if (_canvas == null) return 600f;
                var cr = (RectTransform)_canvas.rootCanvas.transform;
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                // Corners[1] is the panel's top-left corner.
                _root.GetWorldCorners(Corners);
                var bottom = cr.InverseTransformPoint(Corners[1]);
                // k is the panel's vertical scale relative to the canvas; for example, with k =
                // 0.5, 200 canvas units of room become 400 panel units.
                float k = cr.lossyScale.y != 0f ? _root.lossyScale.y / cr.lossyScale.y : 1f;
                return (bottom.y - cr.rect.yMin - 10f) / Mathf.Max(0.01f, k);
            }
            catch { return 600f; }
        }

        /// <summary>
        /// Validate runs first, so stale selections are dropped and the equipped weapon may be
        /// adopted before the string is built. The string joins the bag item count, the hashes of
        /// the current and combo weapons, both stored chains, the pair style, and max stamina in
        /// steps of 5. Anything outside it, such as a skill level, shows only after another of
        /// these values changes or an action calls Changed.
        /// </summary>
        private static string Signature()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            Validate(p, inv);
            var cur = p.GetCurrentWeapon();
            string combo = _w == null ? ""
                : (ComboCatalog.Read(_w, false) == null ? "" : string.Join(",", ComboCatalog.Read(_w, false)))
                  + "|" + (ComboCatalog.Read(_w, true) == null ? "" : string.Join(",", ComboCatalog.Read(_w, true)))
                  + "|" + (PairCore.IsPair(_w) ? PairCore.StyleOf(_w).ToString() : "");
            return inv.NrOfItems() + "/" + (cur == null ? 0 : cur.GetHashCode()) + "/" + (_w == null ? 0 : _w.GetHashCode()) + "/"
                   + combo + "/" + Mathf.FloorToInt(p.GetMaxStamina() / 5f);
        }

        /// <summary>
        /// Drops every selection that has left the bag; the combo weapon is also dropped once it
        /// stops being editable.
        /// </summary>
        private static void Validate(Player p, Inventory inv)
        {
            if (_r != null && !inv.ContainsItem(_r)) _r = null;
            if (_l != null && !inv.ContainsItem(_l)) _l = null;
            if (_pairPick != null && !inv.ContainsItem(_pairPick)) _pairPick = null;
            if (_w != null && (!inv.ContainsItem(_w) || !ComboCatalog.Editable(_w))) _w = null;
            var cur = p.GetCurrentWeapon();
            // With no combo weapon chosen, the equipped editable weapon is adopted, so the editor
            // follows the equipped weapon until the player picks one.
            if (_w == null && cur != null && inv.ContainsItem(cur) && ComboCatalog.Editable(cur)) _w = cur;
        }

        // The pair the Separate button acts on: a pair picked in the bag, else the one equipped.
        internal static ItemDrop.ItemData PairTarget()
        {
            // A pair picked from the bag takes precedence over the equipped pair; null means there
            // is nothing to separate, swap or restyle.
            if (_pairPick != null) return _pairPick;
            var p = Player.m_localPlayer;
            var cur = p != null ? p.GetCurrentWeapon() : null;
            return PairCore.IsPair(cur) ? cur : null;
        }

        /// <summary>
        /// A null message becomes empty, which hides the message line; ok chooses green over red.
        /// </summary>
        private static void Say(string m, bool ok) { _msg = m ?? ""; _msgColor = ok ? CombatUi.Green : CombatUi.Red; }
        /// <summary>
        /// Forces a rebuild on the next Tick: a null signature never matches, and a poll time of
        /// zero has always passed.
        /// </summary>
        private static void Changed() { _sig = null; _poll = 0f; }

        /// <summary>
        /// which is 0 for the right-hand cell and anything else for the left.
        /// </summary>
        internal static void Drop(ItemDrop.ItemData it, int which)
        {
            var inv = Player.m_localPlayer?.GetInventory();
            // Only items in the local player's own bag are accepted.
            if (it == null || inv == null || !inv.ContainsItem(it)) { Say("Drag from your own bag.", false); Changed(); return; }
            // An already paired item does not fill a hand; it becomes both the pair target and the
            // combo weapon.
            if (PairCore.IsPair(it))
            {
                _pairPick = it;
                _w = it;
                Say("Pair picked: Separate, Swap hands or change its moveset.", true);
                Changed();
                return;
            }
            if (!DualPairs.CanPair(it, out string why))
            {
                Say(CombatUi.Name(it) + ": " + why + ".", false);
                Changed();
                return;
            }
            // The same item cannot sit in both cells: placing it in one hand empties the other if
            // it held that item.
            if (which == 0) { _r = it; if (_l == it) _l = null; }
            else { _l = it; if (_r == it) _r = null; }
            // An empty message clears any earlier error line.
            Say("", true);
            Changed();
        }

        internal static bool MakePair()
        {
            var p = Player.m_localPlayer;
            if (!DualPairs.Enabled.Value)
            {
                Say("Pairing is off ([Duals] Pairing).", false);
                Changed();
                return false;
            }
            // DualPairs.Pair does the pairing and reports the result in line. On success, the
            // message names the style of the carrier just made, which sits in the bag where the
            // right weapon was.
            bool ok = DualPairs.Pair(p, _r, _l, out string line);
            Say(ok ? "Paired: " + line + " - " + DualPairs.StyleName(PairCore.StyleOf(
                p.GetInventory().GetItemAt(_r.m_gridPos.x, _r.m_gridPos.y))) : line, ok);
            // A successful pair empties both cells and the pick, so the builder starts fresh.
            if (ok) { _l = null; _r = null; _pairPick = null; }
            Changed();
            return ok;
        }

        internal static bool SeparatePair()
        {
            var p = Player.m_localPlayer;
            var target = PairTarget();
            bool ok = PairCore.Split(p, target, out string line);
            Say(line, ok);
            // If the split pair was the combo weapon, it is dropped so Validate can adopt another
            // weapon on the next poll.
            if (ok) { _pairPick = null; if (_w == target) _w = null; }
            Changed();
            return ok;
        }

        internal static bool SwapHands()
        {
            bool ok = DualPairs.SwapHands(Player.m_localPlayer, PairTarget(), out string line);
            Say(ok ? "Swapped: " + line : line, ok);
            // The pick is cleared whether or not the swap succeeded, so later actions fall back to
            // the equipped pair.
            _pairPick = null;
            Changed();
            return ok;
        }

        internal static bool SetStyle(PairStyle st)
        {
            bool ok = DualPairs.SetStyle(Player.m_localPlayer, PairTarget(), st, out string line);
            Say(line, ok);
            // Pick and combo weapon are cleared on every call, so the next Validate re-adopts the
            // equipped editable weapon.
            _pairPick = null;
            _w = null;
            Changed();
            return ok;
        }

        /// <summary>
        /// Selecting a weapon also closes any open picker, clears the combo message, and expands
        /// the editor.
        /// </summary>
        internal static void PickComboWeapon(ItemDrop.ItemData it)
        {
            _w = it;
            _open = -1;
            _cmsg = "";
            _comboOpen = true;
            Changed();
        }

        /// <summary>
        /// Toggling the editor closes any open picker either way.
        /// </summary>
        internal static void SetComboOpen(bool on)
        {
            _comboOpen = on;
            _open = -1;
            Changed();
        }

        // ---------- one chain: editing ----------

        internal static string[] Links(ItemDrop.ItemData w, bool sec)
        {
            // A stored custom chain wins; only when none is stored is a default built.
            var stored = ComboCatalog.Read(w, sec);
            if (stored != null) return stored;
            // The default comes from the catalog; when attack unlocks are active it is replaced by
            // the keys of DefaultPlay's rows, skipping null rows.
            var d = ComboCatalog.DefaultChain(w, sec) ?? new List<string>();
            if (AttackUnlocks.Active && Player.m_localPlayer != null)
                d = (AttackUnlocks.DefaultPlay(Player.m_localPlayer, w, sec) ?? new List<AtkRow>())
                    .Where((r) => r != null).Select((r) => r.Key).ToList();
            // Defaults are fitted into 8 slots with trailing nulls; for example, a 3-key default
            // gives [a,b,c] followed by five nulls, and keys past the eighth are dropped.
            var links = new string[ComboCatalog.MaxLinks];
            for (int i = 0; i < d.Count && i < ComboCatalog.MaxLinks; i++) links[i] = d[i];
            return links;
        }

        internal static void SetLink(bool sec, int i, string key)
        {
            if (_w == null) return;
            var l = Links(_w, sec);
            // Clearing a link also clears every link after it, so a chain has no gaps; for
            // example, clearing index 2 of a 5-link chain leaves 2 links.
            l[i] = key;
            if (key == null)
                for (int j = i + 1; j < l.Length; j++) l[j] = null;
            // The whole array is written even when it came from the defaults, which turns the
            // chain into a stored custom chain.
            ComboCatalog.Write(_w, sec, l);
            _open = -1;
            Changed();
        }

        internal static void StepLink(bool sec, int i, int dir)
        {
            var p = Player.m_localPlayer;
            if (_w == null || p == null) return;
            // The cycle starts with null (None), followed by the unlocked option keys in catalog
            // order; locked moves are never reached by stepping.
            var opts = new List<string> { null };
            foreach (var o in ComboCatalog.Options(_w, sec, p))
                if (!o.Locked) opts.Add(o.Row.Key);
            var l = Links(_w, sec);
            // A current key that is not in the cycle, such as a locked move, counts as None.
            int k = opts.IndexOf(l[i]);
            if (k < 0) k = 0;
            // Wraps both ways without a negative remainder; for example, with 4 entries, k = 0 and
            // dir = -1 gives ((-1 % 4) + 4) % 4 = 3.
            k = ((k + dir) % opts.Count + opts.Count) % opts.Count;
            l[i] = opts[k];
            // Unlike SetLink, stepping to None here leaves the later links in place.
            ComboCatalog.Write(_w, sec, l);
            Steps++;
            Changed();
        }

        // ---------- page ----------

        private static void Refresh()
        {
            if (_content == null) return;
            Refreshes++;
            // Everything under content is cleared and rebuilt each time, so any widget reference
            // from an earlier build is gone.
            TabUi.Clear(_content.gameObject);
            var p = Player.m_localPlayer;
            if (p == null) return;
            var c = _content.gameObject;
            PairBlock(c, p);
            ComboBlock(c, p);
        }

        private static GameObject Btn(GameObject row, string name, string label, float w, UnityAction a, Color? tint = null)
        {
            // The clickable object is the parent of what TabUi.Button returns; it is renamed with
            // a VGA_Btn_ prefix so each button has a stable name.
            var go = TabUi.Button(row, label, w, a, tint).transform.parent.gameObject;
            go.name = "VGA_Btn_" + name;
            return go;
        }

        /// <summary>
        /// Builds one 64-wide column: a header whose hand icon is chosen from the label's start,
        /// then a 46-unit cell showing the item icon, filled or empty.
        /// </summary>
        private static void MiniSlot(GameObject parent, string label, ItemDrop.ItemData item, Action<ItemDrop.ItemData> onDrop, Action onClear)
        {
            var col = new GameObject("slotcol", typeof(RectTransform), typeof(VerticalLayoutGroup));
            col.transform.SetParent(parent.transform, false);
            var lay = col.GetComponent<VerticalLayoutGroup>();
            lay.spacing = 1f;
            lay.childControlWidth = true;
            lay.childControlHeight = true;
            lay.childForceExpandHeight = false;
            lay.childAlignment = TextAnchor.UpperCenter;
            col.AddComponent<LayoutElement>().preferredWidth = 64f;
            var head = TabUi.Row(col, 16f);
            head.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            TabUi.Icon(head, label.StartsWith("Right") ? "icon_pair_hand_R" : label.StartsWith("Left") ? "icon_pair_hand_L" : null, 16f);
            TabUi.Text(head, label, 10f, NativeStyle.Gold, TextAlignmentOptions.Center, false);
            var cell = new GameObject("VGA_Cell_" + label.Replace(" ", ""), typeof(RectTransform), typeof(Image), typeof(Button));
            cell.transform.SetParent(col.transform, false);
            var le = cell.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = 46f;
            le.preferredWidth = 46f;
            cell.GetComponent<Image>().color = item != null
                ? new Color(0.20f, 0.26f, 0.16f, 1f) : new Color(0.12f, 0.10f, 0.08f, 1f);
            TabUi.SlotLook(cell.GetComponent<Image>(), item != null, false, false);
            // If the inventory is dragging an item, a click ends that drag and passes the item to
            // onDrop; otherwise the click clears the cell.
            cell.GetComponent<Button>().onClick.AddListener(() =>
            {
                var gui = InventoryGui.instance;
                var held = gui != null ? VgDrag.DragItem(gui) : null;
                if (held != null) { VgDrag.EndDrag(gui); onDrop(held); }
                else if (onClear != null) onClear();
            });
            var tt = cell.AddComponent<UITooltip>();
            tt.m_topic = item != null ? CombatUi.Name(item) : label;
            tt.m_text = item != null ? "Click to clear." : "Drag a weapon from your bag and click here.";
            if (item != null)
            {
                var icgo = new GameObject("ic", typeof(RectTransform), typeof(Image));
                icgo.transform.SetParent(cell.transform, false);
                var icr = (RectTransform)icgo.transform;
                icr.anchorMin = Vector2.zero;
                icr.anchorMax = Vector2.one;
                icr.offsetMin = new Vector2(3f, 3f);
                icr.offsetMax = new Vector2(-3f, -3f);
                var icon = icgo.GetComponent<Image>();
                icon.sprite = item.GetIcon();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }
        }

        private static void PairBlock(GameObject c, Player p)
        {
            // Read once, so the Separate tint and the moveset row describe the same target.
            var target = PairTarget();
            var head = TabUi.Row(c, 22f);
            TabUi.Icon(head, "icon_pair_make", 20f);
            TabUi.Label(head, "Pairs", 14f, NativeStyle.Gold);
            // The hand cells, Make and Separate buttons, and hint only appear while pairing is
            // enabled; the moveset row below does not depend on it.
            if (DualPairs.Enabled.Value)
            {
                var row = TabUi.Row(c, 64f);
                MiniSlot(row, "Right hand", _r, (it) => Drop(it, 0), () => { _r = null; Changed(); });
                MiniSlot(row, "Left hand", _l, (it) => Drop(it, 1), () => { _l = null; Changed(); });
                var acts = new GameObject("acts", typeof(RectTransform), typeof(VerticalLayoutGroup));
                acts.transform.SetParent(row.transform, false);
                var aLay = acts.GetComponent<VerticalLayoutGroup>();
                aLay.spacing = 3f;
                aLay.childControlWidth = true;
                aLay.childControlHeight = true;
                aLay.childForceExpandHeight = false;
                aLay.childAlignment = TextAnchor.MiddleLeft;
                acts.AddComponent<LayoutElement>().preferredWidth = 200f;
                // A grey tint marks Make pair as not ready when a hand is empty, but it stays
                // clickable and Pair reports the reason.
                TabUi.WithIcon(Btn(acts, "MakePair", "Make pair", 190f, () => MakePair(),
                    _r == null || _l == null ? new Color(0.6f, 0.6f, 0.6f, 1f) : (Color?)null)
                    .GetComponentInChildren<TextMeshProUGUI>(), "icon_pair_make", false);
                TabUi.WithIcon(Btn(acts, "SeparatePair", "Separate pair", 190f, () => SeparatePair(),
                    target == null ? new Color(0.6f, 0.6f, 0.6f, 1f) : (Color?)null)
                    .GetComponentInChildren<TextMeshProUGUI>(), "icon_pair_split", false);
                if (_r != null && _l != null)
                {
                    // The preset name is looked up by the two drop prefab names; the starting
                    // style and skill shown come from DefaultStyle and the right-hand item.
                    var preset = DualPairs.PresetOf(_r.m_dropPrefab.name, _l.m_dropPrefab.name);
                    var def = DualPairs.DefaultStyle(_r, _l);
                    TabUi.Text(c, "<b>" + CombatUi.Name(_r) + " and " + CombatUi.Name(_l) + "</b>"
                        + (preset != null ? "  <color=#C8742A>(" + preset + ")</color>" : "")
                        + "\nStarts on: " + DualPairs.StyleName(def) + " (by weight; switch any time). Skill: "
                        + _r.m_shared.m_skillType, 11f, NativeStyle.Light, TextAlignmentOptions.Left, true);
                }
                else
                {
                    TabUi.Text(c, "Drag two weapons onto the cells, then Make pair. Each hand strikes with its own "
                        + "weapon's full stats; a swing where both strike is two hits.", 11f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
                }
            }
            // The moveset row appears whenever there is a pair target, picked or equipped.
            if (target != null)
            {
                var info = PairCore.Get(target);
                var style = PairCore.StyleOf(target);
                TabUi.Text(c, (target == _pairPick ? "Picked: " : "Equipped: ") + "<b>" + CombatUi.Name(target) + "</b>"
                    + (info != null && info.Preset != null ? "  <color=#C8742A>(" + info.Preset + ")</color>" : ""),
                    11f, NativeStyle.Light, TextAlignmentOptions.Left, true);
                var st = TabUi.Row(c, 24f);
                // The button matching the current style gets a green tint; choosing any style
                // clears the pick and the combo weapon through SetStyle.
                TabUi.WithIcon(TabUi.Button(st, "Knives", 84f,
                    () => SetStyle(PairStyle.TwinKnives), style == PairStyle.TwinKnives ? new Color(0.3f, 0.42f, 0.24f, 1f) : (Color?)null), "icon_moveset_twin_knives", false);
                TabUi.WithIcon(TabUi.Button(st, "Axes", 76f,
                    () => SetStyle(PairStyle.TwinAxes), style == PairStyle.TwinAxes ? new Color(0.3f, 0.42f, 0.24f, 1f) : (Color?)null), "icon_moveset_twin_axes", false);
                TabUi.WithIcon(TabUi.Button(st, "Swings", 84f,
                    () => SetStyle(PairStyle.TwinSwings), style == PairStyle.TwinSwings ? new Color(0.3f, 0.42f, 0.24f, 1f) : (Color?)null), "icon_moveset_swings", false);
                TabUi.WithIcon(Btn(st, "SwapHands", "Swap hands", 100f, () => SwapHands()).GetComponentInChildren<TextMeshProUGUI>(), "icon_pair_swap", false);
                TabUi.Text(c, "Moveset: " + DualPairs.StyleName(style) + ". Changing it resets the pair's combo.",
                    10f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
            }
            if (_msg.Length > 0) TabUi.Text(c, _msg, 11f, _msgColor, TextAlignmentOptions.Left, true);
        }

        private static void ComboBlock(GameObject c, Player p)
        {
            // The combo block shows when combos are enabled, or when the combo weapon is a pair
            // even with combos off.
            if (!ComboRuntime.Enabled.Value && !PairCore.IsPair(_w)) return;
            var head = TabUi.Row(c, 24f);
            TabUi.Icon(head, "icon_combo_editor", 20f);
            TabUi.Label(head, "Combos" + (_w != null ? ": " + CombatUi.Name(_w) : ""), 14f, NativeStyle.Gold)
                .gameObject.GetComponent<LayoutElement>().preferredWidth = 250f;
            Btn(head, "ComboToggle", _comboOpen ? "Hide editor" : "Edit combos", 100f,
                () => SetComboOpen(!_comboOpen));
            if (!_comboOpen)
            {
                // Collapsed: just the weapon's current chain counts, so the panel can be left alone.
                if (_w != null)
                {
                    // The collapsed view reports how many links are stored per chain; 0 + 0 means
                    // no custom chain is stored.
                    int pc = ComboCatalog.StoredCount(_w, false), sc = ComboCatalog.StoredCount(_w, true);
                    TabUi.Text(c, "Combo: " + (pc + sc > 0 ? "custom (" + pc + " + " + sc + " links)" : "weapon default"),
                        11f, NativeStyle.Dim, TextAlignmentOptions.Left, false);
                }
                return;
            }
            // Editable bag items, with equipped items first, then by grid row, then by column.
            var items = p.GetInventory().GetAllItems()
                .Where(ComboCatalog.Editable)
                .OrderByDescending((it) => it.m_equipped).ThenBy((it) => it.m_gridPos.y).ThenBy((it) => it.m_gridPos.x).ToList();
            if (items.Count == 0)
            {
                TabUi.Text(c, "No weapon in your bag can take a combo (fixed duals, bows and staffs keep their own attacks).",
                    11f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
                return;
            }
            // A 9-column grid of 36-unit cells; the selected weapon is tinted green and equipped
            // ones brown.
            var grid = TabUi.Grid(c, 9, 36f, 36f);
            foreach (var it in items)
            {
                var slot = new GameObject("ib", typeof(RectTransform), typeof(Image), typeof(Button));
                slot.transform.SetParent(grid.transform, false);
                slot.GetComponent<Image>().color = it == _w
                    ? new Color(0.34f, 0.46f, 0.26f, 1f)
                    : (it.m_equipped ? new Color(0.26f, 0.22f, 0.12f, 1f) : new Color(0.12f, 0.10f, 0.08f, 1f));
                TabUi.SlotLook(slot.GetComponent<Image>(), it == _w, false, false);
                // Each iteration's click handler captures its own item, so every cell picks its
                // own weapon.
                slot.GetComponent<Button>().onClick.AddListener(() => PickComboWeapon(it));
                var tt = slot.AddComponent<UITooltip>();
                tt.m_topic = CombatUi.Name(it);
                tt.m_text = "Q" + it.m_quality + (it.m_equipped ? " (equipped)" : "");
                var icgo = new GameObject("ic", typeof(RectTransform), typeof(Image));
                icgo.transform.SetParent(slot.transform, false);
                var ic = (RectTransform)icgo.transform;
                ic.anchorMin = Vector2.zero;
                ic.anchorMax = Vector2.one;
                ic.offsetMin = new Vector2(2f, 2f);
                ic.offsetMax = new Vector2(-2f, -2f);
                var icon = icgo.GetComponent<Image>();
                icon.sprite = it.GetIcon();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }
            if (_w == null)
            {
                TabUi.Text(c, "Pick a weapon.", 11f, NativeStyle.Dim, TextAlignmentOptions.Left, false);
                return;
            }

            // 0.20.0: the tracks this weapon is on and how far level and Saga got them.
            if (AttackUnlocks.Active)
            {
                // Reports the skill that sets chain length, the primary and secondary link caps,
                // any extra primary links from Saga, and the level of the next link when BaseCap
                // reports one.
                var lengthSkill = AttackUnlocks.LengthSkill(_w);
                int cap = AttackUnlocks.PrimaryCap(p, _w), capS = AttackUnlocks.SecondaryCap(p, _w);
                AttackUnlocks.BaseCap(p, _w, out int basePick);
                string saga = AttackUnlocks.SagaPrimary(p, _w) > 0 ? " (Saga +" + AttackUnlocks.SagaPrimary(p, _w) + ")" : "";
                TabUi.Text(c, lengthSkill + " " + AttackUnlocks.Raw(p, lengthSkill) + " (trained)  -  primary chain " + cap
                    + " links" + saga + (basePick > 0 ? ", the next at " + lengthSkill + " " + basePick : "")
                    + "; secondary " + capS + (AttackUnlocks.PovFrozen ? "  [skills frozen by Path of Valheiman: all moves open]" : ""),
                    10f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
            }
            else
            {
                // Attack unlocks off: every move is open.
                float lvl = p.GetSkills().GetSkillLevel(_w.m_shared.m_skillType);
                TabUi.Text(c, _w.m_shared.m_skillType + " " + Mathf.FloorToInt(lvl)
                    + "  (every move open: [Combos] AttackUnlocks is off)",
                    10f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
            }
            Column(c, p, false);
            Column(c, p, true);
            var tail = TabUi.Row(c, 24f);
            // Try's returned text, or an empty string when it returns null, becomes the combo
            // message.
            TabUi.WithIcon(Btn(tail, "TryP", "Try 1st", 66f, () => { _cmsg = ComboRuntime.Try(p, _w, false) ?? ""; Changed(); })
                .GetComponentInChildren<TextMeshProUGUI>(), "icon_combo_chain_primary", false);
            TabUi.WithIcon(Btn(tail, "TryS", "Try 2nd", 66f, () => { _cmsg = ComboRuntime.Try(p, _w, true) ?? ""; Changed(); })
                .GetComponentInChildren<TextMeshProUGUI>(), "icon_combo_chain_secondary", false);
            Btn(tail, "Reset", "Reset", 60f, () =>
            {
                // Writing null to both chains removes the custom chains, so Links falls back to
                // the weapon defaults.
                ComboCatalog.Write(_w, false, null);
                ComboCatalog.Write(_w, true, null);
                _open = -1;
                _cmsg = "Back to the weapon's own chain.";
                Changed();
            });
            Btn(tail, "Copy", "Copy", 56f, () =>
            {
                // Copy goes through Links, so a weapon that is still on its defaults copies those
                // default keys.
                _clip = Links(_w, false).Concat(Links(_w, true)).ToArray();
                _cmsg = "Copied.";
                Changed();
            });
            Btn(tail, "Paste", "Paste", 56f, () => Paste(p));
            if (_cmsg.Length > 0) TabUi.Text(c, _cmsg, 11f, NativeStyle.Gold, TextAlignmentOptions.Left, true);
            // The link multipliers for links 4-8 are listed from ComboRuntime.RampD with at most
            // one decimal place each.
            TabUi.Text(c, "Damage and stamina follow the link's place in the chain, not the move: links 1-2 x1,"
                + " link 3 x2, links 4-8 x" + string.Join(" / ", ComboRuntime.RampD.Select((x) => x.ToString("0.#")).ToArray())
                + " (on creatures; rocks and trees always take x1). Moves are learned by using a weapon and training"
                + " its skill; chains grow to 4 / 5 / 6 links at skill 20 / 40 / 60. Heavy weapons in light movesets"
                + " cost extra stamina; below skill " + ComboRuntime.StrainSkill.Value.ToString("0") + " links 4+ strain."
                + " A dodge, block, stagger, jump or swap restarts the chain. \"(left)\" moves swing the left weapon mirrored.",
                10f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
        }

        private static void Paste(Player p)
        {
            if (_clip == null) { _cmsg = "Nothing copied."; Changed(); return; }
            int cut = 0;
            // For each chain, clipboard keys are copied until the first null, or the first key
            // this weapon has no option for; that link and all later ones are dropped. Locked
            // options still count as present, because the check covers every option.
            for (int sec = 0; sec < 2; sec++)
            {
                var opts = ComboCatalog.Options(_w, sec == 1, p);
                var links = new string[ComboCatalog.MaxLinks];
                for (int i = 0; i < ComboCatalog.MaxLinks; i++)
                {
                    var key = _clip[sec * ComboCatalog.MaxLinks + i];
                    if (key == null) break;
                    if (!opts.Any((e) => e.Row.Key == key)) { cut++; break; }
                    links[i] = key;
                }
                // A chain that would start empty is written as null, which returns it to the
                // weapon default instead of storing an empty custom chain. For example, clipboard
                // [a,b,x] where x is unknown stores [a,b] and counts one cut.
                ComboCatalog.Write(_w, sec == 1, links[0] == null ? null : links);
            }
            _cmsg = cut > 0 ? "Pasted; links this weapon cannot use were cut." : "Pasted.";
            _open = -1;
            Changed();
        }

        internal static string RowName(ItemDrop.ItemData w, AtkRow r)
        {
            if (r == null) return "None";
            // On a pair, single-weapon moves that are not mirrored are marked as the right hand's.
            return PairCore.IsPair(w) && r.Single && !r.Mirrored ? r.Name + " (right)" : r.Name;
        }

        private static void Column(GameObject c, Player p, bool sec)
        {
            var links = Links(_w, sec);
            var opts = ComboCatalog.Options(_w, sec, p);
            int stored = 0;
            // stored counts the leading non-null links, which is the chain's length.
            foreach (var k in links) { if (k == null) break; stored++; }
            bool custom = ComboCatalog.Read(_w, sec) != null;
            bool util = sec && AttackUnlocks.Utility(_w);

            var head = TabUi.Row(c, 22f);
            TabUi.Icon(head, sec ? "icon_combo_chain_secondary" : "icon_combo_chain_primary", 18f);
            TabUi.Label(head, (sec ? "SECONDARY" : "PRIMARY")
                + (util ? "  (Utility)" : custom ? "  (custom)" : "  (weapon default)"), 12f, NativeStyle.Gold)
                .gameObject.GetComponent<LayoutElement>().preferredWidth = 250f;
            // The Utility/Combo switch is offered only when attack unlocks are active and the
            // weapon is not a pair.
            if (sec && AttackUnlocks.Active && !PairCore.IsPair(_w))
                Btn(head, "SecMode", util ? "Utility -> Combo" : "Combo -> Utility", 120f,
                    () =>
                    {
                        AttackUnlocks.SetUtility(_w, !AttackUnlocks.Utility(_w));
                        _open = -1;
                        _cmsg = AttackUnlocks.Utility(_w)
                            ? "Secondary = one tool strike at vanilla values (mines, chops, slams)."
                            : "Secondary = a combo chain on its own curve (x2.5 damage for x2 stamina from link 1).";
                        Changed();
                    });
            // The utility secondary is drawn as a single row, with its figures from Calc at link
            // index 0.
            if (util)
            {
                // The utility alt is one vanilla-priced swing; it never touches the primary chain.
                var utilRow = AttackUnlocks.UtilityRow(p, _w);
                var utilCalc = utilRow == null ? default(LinkCalc) : ComboRuntime.Calc(_w, utilRow, 0, true, p);
                TabUi.Text(c, "1. " + (utilRow != null ? RowName(_w, utilRow) + "  x" + utilCalc.Dmg.ToString("0.0#")
                    + "  " + utilCalc.Stamina.ToString("0") + " st  (vanilla values; never breaks the primary chain)" : "None"),
                    11f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
                return;
            }
            if (opts.Count == 0)
            {
                TabUi.Text(c, "Not editable on this weapon.", 11f, NativeStyle.Dim, TextAlignmentOptions.Left, false);
                return;
            }

            // With attack unlocks off, both chains may use all 8 links.
            int cap = AttackUnlocks.Active
                ? (sec ? AttackUnlocks.SecondaryCap(p, _w) : AttackUnlocks.PrimaryCap(p, _w)) : ComboCatalog.MaxLinks;
            float stam = 0f, dmg = 0f;
            int affordable = 0;
            float maxStamina = p.GetMaxStamina();
            AtkRow prev = null;
            // One empty slot beyond the chain is shown so a link can be added, up to the cap. For
            // example, stored 3 with cap 5 shows 4 rows, and stored 5 with cap 5 shows 5.
            int shown = Mathf.Min(Mathf.Min(ComboCatalog.MaxLinks, cap), stored + 1);
            bool rolled = false;
            float rollRun = 0f;
            for (int i = 0; i < shown; i++)
            {
                int idx = i;
                var r = ComboCatalog.Row(links[i]);
                var o = r != null ? opts.FirstOrDefault((x) => ReferenceEquals(x.Row, r)) : null;
                // rollRun sums the stamina of usable links so far. The first time it exceeds a
                // full bar, a marker is printed before that row, showing the zero-based index,
                // which is the last link that still fits. For example, with a 100 bar and links of
                // 30 each, the sum passes 100 at the fourth link, so the marker says link 3.
                if (r != null && o != null && !o.Locked && !rolled)
                {
                    rollRun += ComboRuntime.Calc(_w, r, i, sec, p).Stamina;
                    if (rollRun > maxStamina + 0.01f)
                    {
                        // Your stamina bar runs out at this link when the chain is held to the end.
                        rolled = true;
                        TabUi.Text(c, "<color=#E2B04A>--- your stamina reaches link " + i + " (full bar "
                            + maxStamina.ToString("0") + "); the chain ends here when held ---</color>",
                            10f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
                    }
                }
                var row = TabUi.Row(c, 22f);
                string text;
                if (r == null)
                {
                    text = (i + 1) + ". None";
                }
                else
                {
                var calc = ComboRuntime.Calc(_w, r, i, sec, p);
                string deg = "";
                if (prev != null)
                {
                    bool twinJoin;
                    // Grades the join from the previous filled link to this one; a tilde marks a
                    // twin join.
                    string dg = ComboCatalog.Grade(ComboCatalog.Distance(prev, r, out twinJoin));
                    deg = "  " + dg + (twinJoin ? "~" : "");
                }
                // A link counts as locked when none of this weapon's options holds its row, or
                // when that option is locked.
                bool locked = o == null || o.Locked;
                text = (i + 1) + ". " + RowName(_w, r) + "  x" + calc.Dmg.ToString("0.0#") + "  " + calc.Stamina.ToString("0")
                       + " st" + (calc.Weight > 1.001f ? " (wt x" + calc.Weight.ToString("0.0#") + ")" : "") + deg
                       + (locked ? "  <color=#E24A3A>locked" + (o != null && o.Unlock != null ? " (" + o.Unlock + ")" : "") + "</color>" : "")
                       + (o != null && o.Warn != null ? "  <color=#C8B27A>info: " + o.Warn + "</color>" : "");
                // Totals count only usable links; since stam only grows, affordable is the number
                // of leading usable links whose running cost fits one full bar.
                if (!locked)
                {
                    stam += calc.Stamina;
                    dmg += calc.Dmg;
                    if (stam <= maxStamina + 0.01f) affordable++;
                }
                prev = r;
                }
                Btn(row, "Prev" + (sec ? "S" : "P") + i, "<", 20f, () => StepLink(sec, idx, -1)).GetComponentInChildren<TextMeshProUGUI>().fontSize = 12f;
                // Clicking a link opens its picker, or closes it if it is already open; only one
                // picker can be open across both chains.
                var go = Btn(row, "Link" + (sec ? "S" : "P") + i, text, 306f, () =>
                {
                    _open = _open == idx && _openSec == sec ? -1 : idx;
                    _openSec = sec;
                    Changed();
                });
                // Wheel/D-pad/stick flip the focused link without opening its picker.
                var st = go.AddComponent<LinkStepper>();
                st.Sec = sec;
                st.Idx = idx;
                Btn(row, "Next" + (sec ? "S" : "P") + i, ">", 20f, () => StepLink(sec, idx, 1)).GetComponentInChildren<TextMeshProUGUI>().fontSize = 12f;
                // On a pair, each link gets a hand button; its letter picks the R or L icon, and
                // any other letter shows the both-hands icon.
                if (PairCore.IsPair(_w))
                {
                    char hand = ComboCatalog.HandSetting(_w, sec, idx);
                    var ht = Btn(row, "Hand" + (sec ? "S" : "P") + i, hand.ToString(), 20f, () =>
                    {
                        ComboCatalog.CycleHand(_w, sec, idx);
                        Changed();
                    });
                    var htt = ht.GetComponentInChildren<TextMeshProUGUI>();
                    htt.fontSize = 11f;
                    TabUi.WithIcon(htt, hand == 'R' ? "icon_pair_hand_R" : hand == 'L' ? "icon_pair_hand_L" : "icon_pair_hand_both", true);
                }
                var lbl = go.GetComponentInChildren<TextMeshProUGUI>();
                lbl.alignment = TextAlignmentOptions.Left;
                lbl.fontSize = 11f;
                lbl.fontStyle = FontStyles.Normal;
                // The icon is a lock for locked links, a finisher for the last shown link when it
                // is at least the third and reaches the cap, and the move's own icon otherwise.
                if (r != null)
                    TabUi.WithIcon(lbl, o == null || o.Locked ? "kit_lock"
                        : i == shown - 1 && i >= 2 && (i + 1) >= cap ? "icon_combo_finisher" : CombatIcons.Of(r), false);
                else TabUi.WithIcon(lbl, "icon_combo_link_empty", false);
                // The picker is drawn right below its link, starting with None, which clears this
                // link and all later ones through SetLink.
                if (_open == idx && _openSec == sec)
                {
                    var og = TabUi.Grid(c, 2, 172f, 22f);
                    Btn(og, "OptNone", "None", 172f, () => SetLink(sec, idx, null));
                    // Join grades in the picker are measured from the link just before this slot.
                    var rowBefore = idx > 0 ? ComboCatalog.Row(links[idx - 1]) : null;
                    string lastGroup = null;
                    var mode = AttackUnlocks.LockedDisplay.Value;
                    // A track used by nothing stays hidden until you already swing a weapon that could pick
                    // it; its moves then show so the earn is discoverable by use, never by trial and error.
                    var ownT = AttackUnlocks.OwnTracks(_w);
                    var reveal = new List<AtkTrack>();
                    foreach (var opt in opts)
                    {
                        // Locked options are filtered by the display mode. Hidden drops them.
                        // Grouped drops locked non-twin moves only when none of their tracks is this
                        // weapon's own or already used by the player, and it collects those tracks
                        // for the hint lines below.
                        if (opt.Locked && AttackUnlocks.Active)
                        {
                            if (mode == AttackUnlocks.Display.Hidden) continue;
                            if (mode == AttackUnlocks.Display.Grouped)
                            {
                                var tk = AttackUnlocks.TracksOf(opt.Row).ToList();
                                if (!AttackUnlocks.IsTwin(opt.Row) && tk.Count > 0
                                    && !tk.Any((t) => ownT.Contains(t) || AttackUnlocks.TrackUsed(p, t)))
                                {
                                    foreach (var t in tk) if (!reveal.Contains(t)) reveal.Add(t);
                                    continue;
                                }
                            }
                        }
                        var grp = ComboCatalog.GroupOf(opt.Row);
                        // A new heading and grid start each time the group changes, so options
                        // from one group appear together only if they come in a row.
                        if (grp != lastGroup)
                        {
                            lastGroup = grp;
                            TabUi.Label(c, ComboCatalog.GroupLabel(grp), 11f, NativeStyle.Gold);
                            og = TabUi.Grid(c, 2, 172f, 22f);
                        }
                        var deg = "";
                        if (rowBefore != null)
                        {
                            bool twinJoin;
                            deg = ComboCatalog.Grade(ComboCatalog.Distance(rowBefore, opt.Row, out twinJoin));
                            // Joins graded "!" can be hidden entirely by a setting.
                            if (deg == "!" && ComboRuntime.HideWarningJoins.Value) continue;
                            deg = " [" + deg + "]";
                        }
                        var entry = RowName(_w, opt.Row) + deg + (opt.Locked ? " (" + opt.Unlock + ")" : "");
                        var ob = Btn(og, "Opt_" + opt.Row.Key, entry, 172f, () =>
                        {
                            // Clicking a locked option only shows its requirement; it never writes
                            // the chain.
                            if (opt.Locked) { _cmsg = opt.Unlock + "."; Changed(); return; }
                            SetLink(sec, idx, opt.Row.Key);
                        }, opt.Locked ? new Color(0.5f, 0.5f, 0.5f, 1f) : default(Color?));
                        var tx = ob.GetComponentInChildren<TextMeshProUGUI>();
                        tx.fontSize = 10f;
                        tx.fontStyle = FontStyles.Normal;
                        TabUi.WithIcon(tx, opt.Locked ? "kit_lock"
                            : AttackUnlocks.IsTwin(opt.Row) ? "icon_combo_unlock_new" : CombatIcons.Of(opt.Row), false);
                    }
                    foreach (var t in reveal)
                        TabUi.Text(c, "<color=#8A8478>" + t.Label + " moves: swing a " + t.Noun + " to start learning (" + t.Skill + ")</color>",
                            10f, NativeStyle.Dim, TextAlignmentOptions.Left, false);
                }
            }
            // Hints for links above the cap are skipped when unlocks are off, or when skills are
            // frozen and every move is open.
            if (AttackUnlocks.Active && !AttackUnlocks.PovFrozen) NeedsRows(c, p, sec, cap);
            // The link count is capped at the unlock cap, while the totals come only from usable
            // links drawn above.
            TabUi.Text(c, "Chain: " + Mathf.Min(stored, cap) + " link(s), x" + dmg.ToString("0.#")
                + " damage in total for " + stam.ToString("0") + " stamina; a full stamina bar ("
                + maxStamina.ToString("0") + ") affords " + affordable + ".", 10f, NativeStyle.Dim, TextAlignmentOptions.Left, true);
        }

        private static void NeedsRows(GameObject c, Player p, bool sec, int cap)
        {
            var lengthSkill = AttackUnlocks.LengthSkill(_w);
            // For the secondary chain, only one hint is given: which level opens link 2, shown
            // while the cap is below 2.
            if (sec)
            {
                if (cap < 2)
                    TabUi.Text(c, "<color=#8A8478>Link 2: needs " + lengthSkill + " " + AttackUnlocks.SecondaryLinkSkill.Value + "</color>",
                        10f, NativeStyle.Dim, TextAlignmentOptions.Left, false);
                return;
            }
            // One hint line per primary link from the cap up to 8. A level is taken from the comma
            // list at that index, and links past the list, marked "-", or at or beyond the base
            // maximum need Saga. For example, list "0,0,0,20,40,60" with base 6 and cap 4 gives
            // 40, 60, then Saga twice.
            var levels = AttackUnlocks.LinkSkillLevels.Value.Split(',');
            int baseCap = Mathf.Clamp(AttackUnlocks.BaseMaxLinks.Value, 1, ComboCatalog.MaxLinks);
            for (int i = cap; i < ComboCatalog.MaxLinks; i++)
            {
                string lv = i < levels.Length ? levels[i].Trim() : "-";
                string need = lv == "-" || i >= baseCap ? "Saga" : lengthSkill + " " + lv;
                TabUi.Text(c, "<color=#8A8478>Link " + (i + 1) + ": needs " + need + "</color>", 10f, NativeStyle.Dim, TextAlignmentOptions.Left, false);
            }
        }

        /// <summary>
        /// Attached to each link button so the wheel or a controller can step that link without
        /// opening its picker.
        /// </summary>
        internal sealed class LinkStepper : MonoBehaviour, IScrollHandler
        {
            public bool Sec;
            public int Idx;
            public void OnScroll(PointerEventData e)
            {
                // Wheel up steps backward and wheel down steps forward; tiny deltas are ignored.
                if (Mathf.Abs(e.scrollDelta.y) > 0.01f) StepLink(Sec, Idx, e.scrollDelta.y > 0f ? -1 : 1);
            }
            private void Update()
            {
                var es = EventSystem.current;
                // Only the selected link button reacts, so one D-pad or stick press steps a single
                // link.
                if (es == null || es.currentSelectedGameObject != gameObject) return;
                if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) StepLink(Sec, Idx, -1);
                else if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) StepLink(Sec, Idx, 1);
            }
        }
    }
}
