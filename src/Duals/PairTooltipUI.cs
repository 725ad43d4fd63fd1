/*
 * Redraws a pair's hover card as a header over two columns. Harmony postfixes on UITooltip pass
 * the shared tooltip object and its text to Apply. Apply first undoes any earlier column layout
 * from values stored on the text object, then splits the text and, if the columns fit the screen
 * or the EpicLoot width cap, builds two columns from clones of the text.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimArmory.Duals
{
    // The hover card of a pair: the header across the top and both hands' lines in two
    // side-by-side columns beneath it.
    [HarmonyPatch]
    internal static class PairTooltipUI
    {
        /// <summary>
        /// Apply sets these outcome records: the last shrink ratio, how many times columns were
        /// built, shrunk or left stacked, and a text description of the last layout.
        /// </summary>
        internal static float LastScale = 1f;
        internal static int Built, Shrunk, Stacked;
        internal static string LastLayout = "";
        /// <summary>
        /// Attached to the tooltip's text object the first time columns are built, so later calls
        /// can put back the text's original preferred width, font size and width and the panel
        /// width. Pref and W start at negative values, which the restore code skips or treats as
        /// unset.
        /// </summary>
        private sealed class Orig : MonoBehaviour
        {
            public float Pref = -2f, Font, W = -1f, BkgW = -1f;
            public Transform Parent;
            public bool HadLe;
        }
        internal static float LastWidthPx;
        /// <summary>
        /// Accessor for UITooltip's static m_tooltip field, which holds the one tooltip object
        /// shared by every UITooltip; it is created on first use.
        /// </summary>
        private static AccessTools.FieldRef<GameObject> _tip;
        private static bool _logged;
        internal const string ColsName = "vga_pair_cols";

        /// <summary>
        /// Low priority runs this after other postfixes on hover start, so the column layout is
        /// built after they have changed the tooltip.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), "OnHoverStart"), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void Hover_Post(UITooltip __instance) { Update_Post(__instance); }

        /// <summary>
        /// Set once the EpicLoot MaxWidth property has been looked up, so a lookup that finds
        /// nothing is not repeated.
        /// </summary>
        private static bool _elMaxLooked;
        private static System.Reflection.PropertyInfo _elMax;

        [HarmonyPatch(typeof(UITooltip), "UpdateTextElements"), HarmonyPostfix]
        private static void Update_Post(UITooltip __instance)
        {
            try
            {
                // A throw anywhere in the layout is logged once through LogOnce and the tooltip is
                // left as it is.
                if (_tip == null) _tip = AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));
                GameObject tt = _tip();
                if (tt == null) return;
                Apply(tt, __instance.m_text);
            }
            catch (Exception e) { DualPairs.LogOnce("tooltip ui", e); }
        }

        /// <summary>
        /// Returns 0 when the tooltip has no "Canvas" child with a component named TooltipBox,
        /// which Apply reads as no width cap. Otherwise it returns the static MaxWidth property of
        /// EpicLoot.TooltipBoxPatches in the same assembly. It falls back to 400 when that property
        /// is missing or its value cannot be read as a float.
        /// </summary>
        private static float EpicLootMaxWidth(GameObject tt)
        {
            Transform canvas = tt.transform.Find("Canvas");
            if (canvas == null || canvas.GetComponent("TooltipBox") == null) return 0f;
            if (!_elMaxLooked)
            {
                _elMaxLooked = true;
                _elMax = canvas.GetComponent("TooltipBox").GetType().Assembly
                    .GetType("EpicLoot.TooltipBoxPatches")?.GetProperty("MaxWidth",
                        System.Reflection.BindingFlags.Static
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
            try { return _elMax != null ? (float)_elMax.GetValue(null, null) : 400f; }
            catch { return 400f; }
        }

        // Lays a pair's tooltip out as a header over two columns. Any earlier columns are removed
        // and the text slot is restored to its original size first, so any other tooltip body
        // is left as it was.
        internal const string RightLabel = "\n\n<color=#FFDF6B><b>Right hand: ";
        /// <summary>
        /// Split finds the pair's two hand sections by these markers and drops each marker's
        /// leading two newlines, so every column starts with the coloured label.
        /// </summary>
        internal const string LeftLabel = "\n\n<color=#FFDF6B><b>Left hand: ";

        internal static bool Apply(GameObject tt, string text)
        {
            // The background that holds the text, and later the column sibling, is the text's
            // parent.
            Transform textTr = Utils.FindChild(tt.transform, "Text", Utils.IterativeSearchType.DepthFirst);
            if (textTr == null) return false;
            TMP_Text tmp = textTr.GetComponent<TMP_Text>();
            Transform bkg = textTr.parent;
            Transform prevCols = bkg != null ? bkg.Find(ColsName) : null;
            var orig = textTr.GetComponent<Orig>();
            if (prevCols != null)
            {
                // Destroy only takes effect at the end of the frame, so the old columns are
                // deactivated first; layout groups skip inactive children, so the rebuild below
                // does not count them.
                prevCols.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(prevCols.gameObject);
            }
            // Restoring the original sizes and the full localized text before deciding anything
            // keeps a non-pair tooltip from inheriting a shrunk font or a widened panel from the
            // last pair shown.
            if (orig != null)
            {
                var le0 = textTr.GetComponent<LayoutElement>();
                if (le0 != null) le0.preferredWidth = orig.Pref;
                tmp.fontSize = orig.Font;
                tmp.text = Localization.instance != null ? Localization.instance.Localize(text ?? "") : (text ?? "");
                if (orig.W > 0f) textTr.GetComponent<RectTransform>().sizeDelta =
                    new Vector2(orig.W, textTr.GetComponent<RectTransform>().sizeDelta.y);
                if (orig.BkgW > 0f && bkg != null && bkg == orig.Parent)
                    bkg.GetComponent<RectTransform>().sizeDelta =
                        new Vector2(orig.BkgW, bkg.GetComponent<RectTransform>().sizeDelta.y);
            }
            string head, right, left;
            // Any early return from here on leaves the restored full text, shown as plain stacked
            // lines.
            if (!Split(text, out head, out right, out left) || tmp == null || bkg == null) return false;
            // The tooltip's hierarchy is logged once per session, four levels deep.
            if (!_logged)
            {
                _logged = true;
                CombatPlugin.Log.LogInfo("[pairs] tooltip layout: " + Describe(tt.transform, 0));
            }
            // The column object is placed as a sibling of the text, so without a layout group on
            // the background nothing would position it.
            if (bkg.GetComponent<LayoutGroup>() == null)
            {
                Stacked++;
                LastLayout = "no layout group on " + bkg.name;
                return false;
            }
            var le = textTr.GetComponent<LayoutElement>();
            // Original values are captured only once, before this method has changed anything, so
            // a later restore never reads sizes that were already shrunk.
            if (orig == null)
            {
                orig = textTr.gameObject.AddComponent<Orig>();
                orig.HadLe = le != null;
                orig.Pref = le != null ? le.preferredWidth : -1f;
                orig.Font = tmp.fontSize;
                orig.W = textTr.GetComponent<RectTransform>().sizeDelta.x;
                orig.BkgW = bkg.GetComponent<RectTransform>().sizeDelta.x;
                orig.Parent = bkg;
            }
            // The single-text width serves as one column's width: the text's preferred width if
            // set, else its rect width, with 300 used when that is under 50.
            float col0 = orig.Pref > 1f ? orig.Pref : ((RectTransform)textTr).rect.width;
            if (col0 < 50f) col0 = 300f;
            Canvas ownerCanvas = tt.GetComponentInParent<Canvas>();
            // need is converted to pixels with the root canvas scale, so it can be compared with
            // Screen.width, which is in pixels.
            float factor = ownerCanvas != null ? ownerCanvas.rootCanvas.scaleFactor : 1f;
            var panel = bkg.GetComponent<RectTransform>();
            // extra is the panel's width beyond the text, kept around the columns; under EpicLoot
            // it is fixed at 20.
            float extra = Mathf.Max(0f, panel.rect.width - col0);
            float avail = Screen.width * 0.96f;
            // EpicLoot caps the tooltip width at its Tooltip MaxWidth setting, so the two
            // columns shrink until they fit beneath that cap.
            float elMax = EpicLootMaxWidth(tt);
            if (elMax > 0f)
            {
                extra = 20f;
                avail = Mathf.Min(avail, elMax * factor);
            }
            // Example: col0 300, extra 20, factor 1 gives need 638. On a 1920 px screen avail is
            // 1843, so the ratio is 1. Under an EpicLoot cap of 500 the ratio is 500/638 = 0.78,
            // and under a cap of 400 it is 0.63, which keeps the stacked text.
            float need = (2f * col0 + 18f + extra) * factor;
            float ratio = need > avail ? avail / need : 1f;
            // Below this the columns would be too narrow, so the tooltip keeps the plain stacked text.
            if (ratio < 0.72f)
            {
                Stacked++;
                LastLayout = $"stacked: needs {need:0} px of {avail:0}"
                    + (elMax > 0f ? $" (EpicLoot Tooltip Max Width {elMax:0})" : "");
                return false;
            }
            if (ratio < 0.999f) Shrunk++;
            // With ratio 0.78 each column is 235 wide, and the font is scaled by 0.8, because the
            // font never shrinks below 80 percent of its original size.
            float col = col0 * ratio;
            float font = orig.Font * Mathf.Max(ratio, 0.8f);
            // The original text object now shows only the header, widened to span both columns and
            // the 18 unit gap.
            tmp.text = Localization.instance != null ? Localization.instance.Localize(head) : head;
            if (le == null) le = textTr.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = 2f * col + 18f;
            tmp.fontSize = font;
            var cellRt = textTr.GetComponent<RectTransform>();
            cellRt.sizeDelta = new Vector2(2f * col + 18f, cellRt.sizeDelta.y);

            // The two hands' columns sit in their own sibling right after the text, laid out
            // horizontally with an 18 px gap.
            GameObject cols = new GameObject(ColsName, typeof(RectTransform));
            cols.layer = textTr.gameObject.layer;
            cols.transform.SetParent(bkg, false);
            // Placing the columns right after the text in the background's layout group keeps them
            // directly under the header.
            cols.transform.SetSiblingIndex(textTr.GetSiblingIndex() + 1);
            ((RectTransform)cols.transform).sizeDelta = new Vector2(2f * col + 18f, 0f);
            var lec = cols.AddComponent<LayoutElement>();
            lec.preferredWidth = 2f * col + 18f;
            lec.minWidth = 2f * col + 18f;
            // The group sizes each column from its LayoutElement, and force-expand is off, so
            // neither column grows past col.
            var grp = cols.AddComponent<HorizontalLayoutGroup>();
            grp.spacing = 18f;
            grp.childAlignment = TextAnchor.UpperLeft;
            grp.childControlWidth = true;
            grp.childControlHeight = true;
            grp.childForceExpandWidth = false;
            grp.childForceExpandHeight = false;
            // Each column is a clone of the text object, so it keeps the tooltip's font, material
            // and alignment.
            foreach (string cell in new[] { right, left })
            {
                var c = UnityEngine.Object.Instantiate(textTr.gameObject, cols.transform, false);
                c.name = "vga_pair_col";
                // DestroyImmediate removes the cloned Orig record and size fitters before the
                // rebuild below in the same call, so the group alone sizes each column.
                foreach (var o in c.GetComponents<Orig>()) UnityEngine.Object.DestroyImmediate(o);
                foreach (var fit in c.GetComponents<ContentSizeFitter>()) UnityEngine.Object.DestroyImmediate(fit);
                var ct = c.GetComponent<TMP_Text>();
                ct.text = Localization.instance != null ? Localization.instance.Localize(cell) : cell;
                ct.fontSize = font;
                ct.enableWordWrapping = true;
                // The cloned text may already carry a LayoutElement; it is reused when present.
                var cle = c.GetComponent<LayoutElement>() ?? c.AddComponent<LayoutElement>();
                cle.preferredWidth = col;
                cle.minWidth = col;
                cle.flexibleWidth = 0f;
            }
            // The fitter sizes the column object to the preferred size of both columns, and its
            // height sets how tall the pair section is.
            var f = cols.AddComponent<ContentSizeFitter>();
            f.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            float contentW = 2f * col + 18f + extra;
            var fitter = bkg.GetComponent<ContentSizeFitter>();
            // The panel width is set by hand only when neither EpicLoot nor a horizontal fitter on
            // the background already sizes it.
            if (elMax <= 0f && (fitter == null || fitter.horizontalFit == ContentSizeFitter.FitMode.Unconstrained))
                bkg.GetComponent<RectTransform>().sizeDelta = new Vector2(contentW, bkg.GetComponent<RectTransform>().sizeDelta.y);
            // Two passes settle the layout before ClampUIToScreen reads the panel.
            for (int pass = 0; pass < 2; pass++)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)cols.transform);
                LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
            }
            // The tooltip object's first child is clamped to the screen when it is a
            // RectTransform; the panel is used only when the tooltip object has no children.
            var tooltipRoot = tt.transform.childCount > 0 ? tt.transform.GetChild(0) as RectTransform : panel;
            if (tooltipRoot != null && tooltipRoot != panel)
                LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipRoot);
            float want = 2f * col + 18f + extra;
            // When no fitter widened the panel enough, it is grown by exactly the shortfall, for
            // example by 40 when it is 598 wide and 638 is wanted.
            if (elMax <= 0f && panel.rect.width < want - 1f && bkg.GetComponent<ContentSizeFitter>() == null) panel.sizeDelta = new Vector2(panel.sizeDelta.x + (want - panel.rect.width), panel.sizeDelta.y);
            if (tooltipRoot != null) Utils.ClampUIToScreen(tooltipRoot);
            Built++; LastScale = ratio;

            // Converts the final panel width from canvas units to pixels for the layout text.
            LastWidthPx = panel.rect.width * factor;
            LastLayout = $"columns {col:0} x2 (k {ratio:0.00}, font {font:0.#}, panel {panel.rect.width:0} u = {LastWidthPx:0} px of {Screen.width})";
            return true;
        }


        /// <summary>
        /// Returns name[component types]{children}, with children separated by spaces; below depth
        /// 3 each child contributes an empty string.
        /// </summary>
        private static string Describe(Transform t, int depth)
        {
            if (depth > 3) return "";
            string s = t.name + "[" + string.Join(",", Array.ConvertAll(t.GetComponents<Component>(), c => c.GetType().Name)) + "]";
            if (t.childCount > 0)
            {
                s += "{";
                for (int i = 0; i < t.childCount; i++) s += (i > 0 ? " " : "") + Describe(t.GetChild(i), depth + 1);
                s += "}";
            }
            return s;
        }

        /// <summary>
        /// Splits only text that starts with the gold "Paired weapons" heading. For "H\n\nR…Right
        /// hand: A\n\nL…Left hand: B", head is "H", right is the label line with A and left is the
        /// label line with B, each without its two leading newlines.
        /// </summary>
        internal static bool Split(string text, out string head, out string right, out string left)
        {
            left = null; head = right = null;
            if (string.IsNullOrEmpty(text) || !text.StartsWith("<color=#FFDF6B>Paired weapons</color>", StringComparison.Ordinal)) return false;
            int i = text.IndexOf(RightLabel, StringComparison.Ordinal);
            int j = text.IndexOf(LeftLabel, StringComparison.Ordinal);
            // A missing left label gives -1, and a left label found before the right one would cut
            // the sections in the wrong order; both leave the tooltip unsplit.
            if (i < 0 || j < i) return false;
            head = text.Substring(0, i);
            right = text.Substring(i + 2, j - i - 2);
            left = text.Substring(j + 2);
            return true;
        }
    }
}
