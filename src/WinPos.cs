/*
 * Saved panel positions: a drag bar that moves a panel and stores the offset, a clamp that keeps a
 * panel on screen, and the reset actions that put every saved position back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimArmory
{
    internal static class WinPos
    {
        // Drag offset of the pairs + combos panel; null while no setting holds it.
        internal static ConfigEntry<Vector2> PairCombo;
        // Each action puts one saved position back to its default.
        internal static readonly List<Action> Resets = new List<Action>();

        private static readonly Vector3[] Corners = new Vector3[4];

        // A bar of the given height across the top of the panel: dragging it moves the panel and
        // stores the offset through set, a right click calls reset.
        internal static void AddBar(RectTransform panel, float height, Func<Vector2> get, Action<Vector2> set, Action reset)
        {
            var go = new GameObject("VGA_DragBar", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(panel, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0f, height);
            rt.anchoredPosition = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.25f);
            img.raycastTarget = true;
            var bar = go.AddComponent<Bar>();
            bar.Panel = panel;
            bar.Get = get;
            bar.Set = set;
            bar.Reset = reset;
        }

        // Moves the panel the least needed to bring it inside its root canvas; when it is larger
        // than the canvas its top-left corner stays visible.
        internal static void Clamp(RectTransform panel)
        {
            if (panel == null) return;
            var canvas = panel.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var cr = (RectTransform)canvas.rootCanvas.transform;
            panel.GetWorldCorners(Corners);
            Vector3 min = cr.InverseTransformPoint(Corners[0]);
            Vector3 max = cr.InverseTransformPoint(Corners[2]);
            Rect r = cr.rect;
            float dx = 0f, dy = 0f;
            if (max.x > r.xMax) dx = r.xMax - max.x;
            if (min.x + dx < r.xMin) dx = r.xMin - min.x;
            if (min.y < r.yMin) dy = r.yMin - min.y;
            if (max.y + dy > r.yMax) dy = r.yMax - max.y;
            if (dx == 0f && dy == 0f) return;
            // Canvas units to the units of the panel's parent, in which anchoredPosition is given.
            float k = panel.parent != null && cr.lossyScale.x != 0f ? panel.parent.lossyScale.x / cr.lossyScale.x : 1f;
            if (k == 0f) k = 1f;
            panel.anchoredPosition = panel.anchoredPosition + new Vector2(dx / k, dy / k);
        }

        private sealed class Bar : MonoBehaviour, IBeginDragHandler, IDragHandler, IPointerClickHandler
        {
            public RectTransform Panel;
            public Func<Vector2> Get;
            public Action<Vector2> Set;
            public Action Reset;

            private Vector2 _startOffset, _startPointer;

            public void OnBeginDrag(PointerEventData e)
            {
                _startOffset = Get();
                _startPointer = e.position;
            }

            public void OnDrag(PointerEventData e)
            {
                Vector2 before = Get();
                // Screen pixels to the units of the panel's parent.
                float s = Panel.parent != null && Panel.parent.lossyScale.x != 0f ? Panel.parent.lossyScale.x : 1f;
                Vector2 moved = e.position - _startPointer;
                Vector2 now = _startOffset + new Vector2(moved.x / s, moved.y / s);
                Set(now);
                Panel.anchoredPosition = Panel.anchoredPosition + (now - before);
                Clamp(Panel);
            }

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Right) return;
                Vector2 before = Get();
                Reset();
                Panel.anchoredPosition = Panel.anchoredPosition + (Get() - before);
                Clamp(Panel);
            }
        }
    }
}
