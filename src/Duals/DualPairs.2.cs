/*
 * Defines paired weapons as text rows, redraws a pair's hover card as a header over two columns,
 * and computes a rotation that mirrors the right hand's grip onto the left. Each table row holds
 * four pipe-separated fields, and only the Vargskuggi row names two different arm prefabs. Harmony
 * postfixes on UITooltip pass the shared tooltip object and its text to Apply. Apply first undoes
 * any earlier column layout from values stored on the text object, then splits the text and, if
 * the columns fit the screen or the EpicLoot width cap, builds two columns from clones of the
 * text. PairHandMirror reflects the hand joints across the plane between them in bind space and
 * caches one rotation per body mesh.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimArmory.Duals
{
    // Paired weapons: two ValheimArmory weapons become one item, wielded in both hands.
    internal static class PairPresetTable
    {
        // name|right arm prefab|left arm prefab|Combat.IdentityPrefab of the pair mesh
        internal static readonly string[] Rows =
        {
            "Skybladpar|VA_Skyblad|VA_Skyblad|Azure_Cloud_Jian.002",
            "Nottbladpar|VA_Nottblad|VA_Nottblad|Azure_Nightblade.002",
            "Myrsverdpar|VA_Myrsverd|VA_Myrsverd|Blightbound_Myrsverd.001",
            "Blodrekapar|VA_U_Blodreka|VA_U_Blodreka|Bloodthorn_Reaver_UNIQUE.001",
            "Krokbladpar|VA_Krokblad|VA_Krokblad|Celestial_Sapphire_Blade.002",
            "Raudbitpar|VA_Raudbit|VA_Raudbit|Crimson_1H_Sword.002",
            "Blodhjartapar|VA_Blodhjarta|VA_Blodhjarta|Crimson_Heartblade.002",
            "Eidbladpar|VA_Eidblad|VA_Eidblad|Crimson_Oathblade.002",
            "Tyrfingpar|VA_U_Tyrfing|VA_U_Tyrfing|Dark_Fantasy_Sword_UNIQUE.001",
            "Brenneggpar|VA_Brennegg|VA_Brennegg|Dark_Red_Sword.002",
            "Eimsverdpar|VA_Eimsverd|VA_Eimsverd|Emberheart_Armory_Ember_Sword.002",
            "Hrimeggpar|VA_Hrimegg|VA_Hrimegg|Emberheart_Armory_Frost_Sword.002",
            "Smidsverdpar|VA_Smidsverd|VA_Smidsverd|Forged_FG4_Sword.001",
            "Gylltbladpar|VA_Gylltblad|VA_Gylltblad|Gilded_Longsword.002",
            "Raudgullpar|VA_Raudgull|VA_Raudgull|Gilded_Ruby_Sword.002",
            "Gulleidpar|VA_Gulleid|VA_Gulleid|Golden_Oathblade.002",
            "Hjartstingpar|VA_Hjartsting|VA_Hjartsting|Heartpiercer.002",
            "Kappisverdpar|VA_Kappisverd|VA_Kappisverd|Heroic_Fantasy_Sword.002",
            "Eldkonungpar|VA_Eldkonung|VA_Eldkonung|Molten_Sovereign_Blade.002",
            "Glodokspar|VA_Glodoks|VA_Glodoks|MoltenWarlord_M3_Axe.001",
            "Skofnungpar|VA_U_Skofnung|VA_U_Skofnung|Mooncrest_Sword_UNIQUE.001",
            "Svarteggpar|VA_Svartegg|VA_Svartegg|Obsidian_Nightblade.002",
            "Rosabladpar|VA_Rosablad|VA_Rosablad|Roselight_Diamondblade.002",
            "Grimsaxpar|VA_Grimsax|VA_Grimsax|SavageArsenalA_SV1_Sword.002",
            "Grimokspar|VA_Grimoks|VA_Grimoks|SavageArsenalB_SV4_Axe.002",
            "Villokspar|VA_Villoks|VA_Villoks|SavageCollection_SC5_Axe.001",
            "Krokokspar|VA_Krokoks|VA_Krokoks|SavageSet_SS26_HookAxe.002",
            "Hoggsaxpar|VA_Hoggsax|VA_Hoggsax|SavageSet_SS2_ShortSword.002",
            "Vargokspar|VA_Vargoks|VA_Vargoks|ShadowfangAxes_SX2_Axe.002",
            "Hruntingpar|VA_U_Hrunting|VA_U_Hrunting|Skullcrest_Blade_UNIQUE.001",
            "Dunsverdpar|VA_Dunsverd|VA_Dunsverd|Stormbound_ST1_Sword.002",
            "Hljodvordpar|VA_Hljodvord|VA_Hljodvord|The_Silent_Sentinel.002",
            "Lyngbladpar|VA_Lyngblad|VA_Lyngblad|Verdant_Blade.002",
            "Vofubladpar|VA_Vofublad|VA_Vofublad|Violet_Wraithblade.001",
            "Ginnbladpar|VA_Ginnblad|VA_Ginnblad|Voidbane.002",
            "Grampar|VA_U_Gram|VA_U_Gram|Voidspire_Blade_UNIQUE.001",
            "Vargskuggi|VA_Vargsigd|VA_Skuggkniv|ShadowfangArsenal_SR11_Sickle_Dual.001",
            "Jarnhakkapar|VA_WarPickIron|VA_WarPickIron|SavageArsenalB_SV7_Scythe.002",
            "Bronshakkapar|VA_WarPickBronze|VA_WarPickBronze|SavageSet_SS28_ChainSickle.002",
        };
    }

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

    internal static class PairHandMirror
    {
        internal static int Computed, Failed;
        internal static string Last = "";

        /// <summary>
        /// Keyed by the body mesh's instance ID, or 0 when it has none; failed computations are
        /// stored too, so they are not retried.
        /// </summary>
        private static readonly Dictionary<int, Quaternion> Cache = new Dictionary<int, Quaternion>();

        // The rotation taking the RIGHT hand joint's local axes onto the LEFT hand joint's.
        // Both joints are taken out of bind space and reflected across the plane normal to the
        // line between the hands; the result is cached per body mesh.
        internal static Quaternion LeftFromRight(VisEquipment ve)
        {
            // Any missing part gives identity, which leaves the off-hand rotation unchanged.
            if (ve == null || ve.m_bodyModel == null || ve.m_rightHand == null || ve.m_leftHand == null)
                return Quaternion.identity;
            var skin = ve.m_bodyModel;
            int key = skin.sharedMesh != null ? skin.sharedMesh.GetInstanceID() : 0;
            Quaternion cached;
            if (Cache.TryGetValue(key, out cached)) return cached;
            cached = Quaternion.identity;
            try
            {
                var bones = skin.bones;
                var binds = skin.sharedMesh.bindposes;
                // Ix climbs from each hand joint to the first ancestor that is a skin bone, so the
                // bind pose used may be that of a parent bone.
                int right = Ix(bones, ve.m_rightHand), left = Ix(bones, ve.m_leftHand);
                if (right < 0 || left < 0 || binds == null || right >= binds.Length || left >= binds.Length)
                    throw new Exception("hand bones not in the body skin");
                // Each result is that joint's rotation in bind space: the bone's bind rotation
                // times the joint's rotation relative to that bone now.
                Quaternion br = Bind(binds[right], bones[right], ve.m_rightHand);
                Quaternion bl = Bind(binds[left], bones[left], ve.m_leftHand);
                // The translation columns of the inverse bind poses are the bones' bind-space
                // positions; the line from right to left is the mirror normal.
                Vector3 pr = binds[right].inverse.GetColumn(3), pl = binds[left].inverse.GetColumn(3);
                Vector3 axis = (pl - pr).normalized;
                // mi is the reflection I − 2aaᵀ across the plane normal to the hand line. For a =
                // (1,0,0) it is diag(−1,1,1).
                var mi = Matrix4x4.identity;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        mi[i, j] = (i == j ? 1f : 0f) - 2f * axis[i] * axis[j];
                // Maps right-joint axes into bind space, reflects them, then expresses them in
                // left-joint axes. The X flip undoes the reflection's handedness, so LookRotation
                // gets a proper rotation. With br = bl = identity and a = (1,0,0), the product is
                // identity.
                var proposed = Matrix4x4.Rotate(Quaternion.Inverse(bl)) * mi * Matrix4x4.Rotate(br)
                               * Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
                // Forward and up columns define the quaternion, so any scale in the matrix has no
                // effect.
                cached = Quaternion.LookRotation(proposed.GetColumn(2), proposed.GetColumn(1));
                Computed++;
                Last = $"left-from-right {cached.eulerAngles} (hand line {axis})";
                CombatPlugin.Log.LogInfo($"[handmirror] {Last}");
            }
            catch (Exception e)
            {
                Failed++;
                CombatPlugin.Log.LogWarning("[handmirror] rig not readable, off hand kept as is: " + e.Message);
            }
            Cache[key] = cached;
            return cached;
        }
        /// <summary>
        /// Returns the skin index of the joint or its nearest listed ancestor, or −1 when none of
        /// them is in the array.
        /// </summary>
        private static int Ix(Transform[] bones, Transform j)
        {
            for (Transform t = j; t != null; t = t.parent) { int i = Array.IndexOf(bones, t); if (i >= 0) return i; }
            return -1;
        }
        /// <summary>
        /// LookRotation on the inverse bind pose's forward and up columns extracts the bone's
        /// rotation at bind time, ignoring its position and scale.
        /// </summary>
        private static Quaternion Bind(Matrix4x4 bindpose, Transform bone, Transform joint)
        {
            var rs = bindpose.inverse; // inverse bind pose: bind space back to world
            var inv = Quaternion.LookRotation(rs.GetColumn(2), rs.GetColumn(1));
            return inv * (Quaternion.Inverse(bone.rotation) * joint.rotation);
        }
    }
}
