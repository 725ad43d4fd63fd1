/*
 * Builders for the add-on's panel widgets: rows, texts, labels, buttons, icons and grids, each
 * created under a parent and laid out by the parent's layout group.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimArmory
{
    internal static class TabUi
    {
        private static readonly Color ButtonColor = new Color(0.22f, 0.18f, 0.12f, 1f);
        private static readonly Color Frame = new Color(0.30f, 0.25f, 0.18f, 1f);
        private static readonly Color WarnFrame = new Color(0.890f, 0.290f, 0.230f, 1f);
        private static readonly Color LockedFrame = new Color(0.35f, 0.35f, 0.35f, 1f);
        // Sprites found by name, kept once found.
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        // A left-aligned horizontal row of the given height.
        internal static GameObject Row(GameObject parent, float height)
        {
            var go = new GameObject("row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            go.transform.SetParent(parent.transform, false);
            var lay = go.GetComponent<HorizontalLayoutGroup>();
            lay.spacing = 4f;
            lay.childControlWidth = true;
            lay.childControlHeight = true;
            lay.childForceExpandWidth = false;
            lay.childForceExpandHeight = false;
            lay.childAlignment = TextAnchor.MiddleLeft;
            var le = go.GetComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = height;
            return go;
        }

        internal static TextMeshProUGUI Text(GameObject parent, string text, float size, Color color, TextAlignmentOptions align, bool wrap)
        {
            var go = new GameObject("text", typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = wrap;
            t.richText = true;
            t.raycastTarget = false;
            return t;
        }

        // A bold single-line heading; its LayoutElement lets callers set its width.
        internal static TextMeshProUGUI Label(GameObject parent, string text, float size, Color color)
        {
            var t = Text(parent, text, size, color, TextAlignmentOptions.Left, false);
            t.fontStyle = FontStyles.Bold;
            t.gameObject.AddComponent<LayoutElement>();
            return t;
        }

        // A button of the given width, tinted when a tint is given; returns its caption, whose
        // parent is the clickable object.
        internal static TextMeshProUGUI Button(GameObject parent, string label, float width, UnityAction action, Color? tint)
        {
            var go = new GameObject("btn", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent.transform, false);
            var img = go.GetComponent<Image>();
            img.color = tint ?? ButtonColor;
            var le = go.GetComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = width;
            le.minHeight = le.preferredHeight = 22f;
            var b = go.GetComponent<Button>();
            b.targetGraphic = img;
            if (action != null) b.onClick.AddListener(action);
            var t = Text(go, label, 12f, NativeStyle.Light, TextAlignmentOptions.Center, false);
            var tr = (RectTransform)t.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(4f, 0f);
            tr.offsetMax = new Vector2(-4f, 0f);
            return t;
        }

        // A square icon of the given size; a null or unknown key keeps the space empty.
        internal static Image Icon(GameObject parent, string key, float size)
        {
            var go = new GameObject(key ?? "icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(parent.transform, false);
            var le = go.GetComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = size;
            le.minHeight = le.preferredHeight = size;
            var img = go.GetComponent<Image>();
            img.sprite = Find(key);
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.enabled = img.sprite != null;
            return img;
        }

        // A grid with a fixed number of columns and a fixed cell size.
        internal static GameObject Grid(GameObject parent, int columns, float cellWidth, float cellHeight)
        {
            var go = new GameObject("grid", typeof(RectTransform), typeof(GridLayoutGroup));
            go.transform.SetParent(parent.transform, false);
            var g = go.GetComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(cellWidth, cellHeight);
            g.spacing = new Vector2(2f, 2f);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = columns;
            g.childAlignment = TextAnchor.UpperLeft;
            return go;
        }

        // Frames a slot image like the game's inventory slots: gold when selected, red for a
        // warning, grey when locked, dark otherwise.
        internal static void SlotLook(Image img, bool selected, bool warn, bool locked)
        {
            Color c = selected ? NativeStyle.Gold : warn ? WarnFrame : locked ? LockedFrame : Frame;
            float w = selected ? 2f : 1f;
            Edge(img.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, w), c);
            Edge(img.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, w), c);
            Edge(img.transform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(w, 0f), c);
            Edge(img.transform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(w, 0f), c);
        }

        // Puts an icon at the left of a caption inside its button; with iconOnly the caption is
        // hidden when the icon is found.
        internal static void WithIcon(TextMeshProUGUI caption, string key, bool iconOnly)
        {
            var sprite = Find(key);
            if (sprite == null) return;
            var button = (RectTransform)caption.transform.parent;
            // The layout has not run yet, so the size comes from the button's preferred height.
            var le = button.GetComponent<LayoutElement>();
            float size = Mathf.Max(8f, Mathf.Min(18f, (le != null ? le.preferredHeight : 22f) - 4f));
            var go = new GameObject(key, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(button, false);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            rt.sizeDelta = new Vector2(size, size);
            if (iconOnly)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                caption.enabled = false;
                return;
            }
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(3f, 0f);
            var tr = (RectTransform)caption.transform;
            tr.offsetMin = new Vector2(tr.offsetMin.x + size + 3f, tr.offsetMin.y);
        }

        // Removes every child; they are hidden at once so the layout drops them this frame.
        internal static void Clear(GameObject parent)
        {
            var t = parent.transform;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i).gameObject;
                child.SetActive(false);
                Object.Destroy(child);
            }
        }

        private static void Edge(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, Color color)
        {
            var go = new GameObject("edge", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(anchorMin.x == anchorMax.x ? anchorMin.x : 0.5f, anchorMin.y == anchorMax.y ? anchorMin.y : 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        // Icons are sprites loaded by name into the game (the shared icon set); a key that no
        // loaded sprite has gives null and is looked up again next time.
        private static Sprite Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Sprite s;
            if (Sprites.TryGetValue(key, out s) && s != null) return s;
            s = null;
            foreach (var sp in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sp != null && sp.name == key) { s = sp; break; }
            if (s != null) Sprites[key] = s;
            return s;
        }
    }
}
