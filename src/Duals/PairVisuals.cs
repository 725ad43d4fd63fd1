/*
 * Builds display copies of a pair item's two halves for the hands, the back, ground drops, item
 * stands and inventory icons. Every surface goes through ModelCopy, which clones one half's attach
 * joint from ObjectDB and strips its physics and networking. Ground, stand and icon share
 * Composite, which stands each half upright using LocalBounds and then crosses the two. Tick is a
 * polling step: it writes the local player's pair key to the ZDO only when the key changes.
 * PairHeld instances read that key, and each owns and destroys its own copies; the counters and
 * the icon cache are static and last for the process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimArmory.Combat;

namespace ValheimArmory.Duals
{
// Visuals for a paired weapon (two halves carried as one item), on four surfaces:
//   HELD / BACK: Tick publishes "rPrefab|rVar|rQ|lPrefab|lVar|lQ" on the local player's ZDO under
//     "vga_pairvis"; the AttachItem postfix adds PairHeld to hand/back instances of a pair prefab,
//     which builds a copy of each half from that key.
//   GROUND: Drop_Post builds a crossed composite on the dropped item, hides its own renderers and
//     fits a single box collider to the result.
//   STAND: Stand_Post builds the composite under the stand's visual item and hides its renderers.
//   ICON: Icon_Post renders the composite into a cached inventory sprite.
[HarmonyPatch]
internal static class PairVisuals
{
    // ---- held (object + back): carrier key publishing -----------------------
    internal const string ZKey = "vga_pairvis";
    /// <summary>
    /// Both Tick and KeyOn use this hash, so writer and readers always address the same ZDO entry.
    /// </summary>
    private static readonly int ZHash = ZKey.GetStableHashCode();
    private static string? _lastKey; // "rp|rv|rq|lp|lv|lq" of what we published last

    // Build counters.
    internal static int HeldBuilt, GroundBuilt, StandBuilt, IconsBuilt;

    // Local player only: publish when the held pair identity changes.
    internal static void Tick()
    {
        var p = Player.m_localPlayer;
        // Forgetting the last key when there is no local player makes the next player publish its
        // state even if that state matches.
        if (p == null) { _lastKey = null; return; }
        string? key = KeyFor(PairOf(p));
        // The comparison comes before the ownership check, so an unchanged key costs no ZDO
        // access.
        if (key == _lastKey) return;
        var nv = p.GetComponent<ZNetView>();
        // Returning here leaves _lastKey unchanged, so a tick without ownership retries on the
        // next call.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        // No pair is written as an empty string, and KeyOn reads that back as null.
        nv.GetZDO().Set(ZHash, key ?? "");
        _lastKey = key;
    }

    // The paired weapon this humanoid is using, if any: the current full-body hold,
    // else the paired item it hid for the current one-handed hold.
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>? _hiddenRight;
    internal static ItemDrop.ItemData? PairOf(Humanoid h)
    {
        if (h == null) return null;
        var cur = h.GetCurrentWeapon();
        if (PairCore.IsPair(cur)) return cur;
        // The reflected accessor is created on first need and then reused from the static field.
        if (_hiddenRight == null)
            _hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        // The private hidden right item is the fallback; if it is null or not a pair, the result
        // is null.
        var hidden = _hiddenRight(h);
        return PairCore.IsPair(hidden) ? hidden : null;
    }

    /// <summary>
    /// Joins the right half's prefab, variant and quality, then the left half's, into six '|'
    /// fields; for example, right A 0 3 and left B 1 2 gives "A|0|3|B|1|2". PairHeld splits on this
    /// exact order, so the two must change together. Returns null when the item has no pair info.
    /// </summary>
    internal static string? KeyFor(ItemDrop.ItemData? it)
    {
        var pi = PairCore.Get(it);
        if (pi == null) return null;
        return pi.R.Prefab + "|" + pi.R.Var + "|" + pi.R.Q + "|" +
               pi.L.Prefab + "|" + pi.L.Var + "|" + pi.L.Q;
    }

    // Copy of one half's attach model under a parent, stripped of colliders, rigidbodies
    // and net views. Back copies prefer the prefab's attach_back joint.
    internal static GameObject? ModelCopy(string prefab, int variant, int quality,
                                          Transform parent) => ModelCopy(prefab, variant, quality, parent, false);
    /// <summary>
    /// Returns null when ObjectDB is missing, the prefab is unknown or no attach joint exists.
    /// </summary>
    internal static GameObject? ModelCopy(string prefab, int variant, int quality,
                                          Transform parent, bool back)
    {
        var db = ObjectDB.instance;
        GameObject? src = db ? db.GetItemPrefab(prefab) : null;
        if (src == null) return null;
        // Cosmetic only: above quality 4 the shown model may be swapped for the look
        // prefab the hook selects.
        GameObject mesh = src;
        try
        {
            var ownerItem = src.GetComponent<ItemDrop>();
            if (ownerItem != null && quality > 4 && CombatPlugin.Active)
            {
                // The clone is a throwaway: setting its quality, variant and drop prefab lets the
                // hook pick a look without touching real item data.
                var fake = ownerItem.m_itemData.Clone();
                fake.m_quality = quality;
                fake.m_variant = variant;
                fake.m_dropPrefab = src;
                // If the hook is missing, or it names something ObjectDB lacks, the base prefab
                // stays as the mesh.
                string? look = VgHooks.LookFor?.Invoke(fake);
                var lookPrefab = look != null ? db!.GetItemPrefab(look) : null;
                if (lookPrefab != null) mesh = lookPrefab;
            }
        }
        catch { /* cosmetic only */ }
        // Back copies try attach_back first, then the direct attach child; if both are missing,
        // any descendant named attach is used.
        Transform? joint = back ? mesh.transform.Find("attach_back") : null;
        if (joint == null) joint = mesh.transform.Find("attach");
        if (joint == null)
        {
            // Inactive descendants are included, so a disabled attach transform is still found.
            foreach (var tr in mesh.GetComponentsInChildren<Transform>(true))
                if (tr.name == "attach") { joint = tr; break; }
        }
        if (joint == null) return null;
        // A back copy is instantiated without a parent and then reparented with world values kept.
        // Its local scale is therefore adjusted to keep the clone's world-space scale under the
        // joint.
        GameObject local = back
            ? UnityEngine.Object.Instantiate(joint.gameObject)
            : UnityEngine.Object.Instantiate(joint.gameObject, parent, false);
        if (back) local.transform.SetParent(parent);
        local.name = "vga_half_" + prefab;
        local.SetActive(true); // source prefab is inactive in ObjectDB
        // Removing colliders, rigidbodies and net views leaves a purely visual copy. Destroy is
        // deferred to the end of the frame.
        foreach (var c in local.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.Destroy(c);
        foreach (var rb in local.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.Destroy(rb);
        foreach (var nv in local.GetComponentsInChildren<ZNetView>(true))
            UnityEngine.Object.Destroy(nv);
        // Zeroing position and rotation puts the attach joint's origin on the parent's origin.
        local.transform.localPosition = Vector3.zero;
        local.transform.localRotation = Quaternion.identity;
        if (!back) local.transform.localScale = Vector3.one; // back keeps the clone's scale
        if (back)
        {
            // Back copies apply the prefab's equipoffset relative to its root.
            var eo = mesh.transform.Find("equipoffset");
            if (eo != null)
            {
                // Position uses the world-space offset between equipoffset and the prefab root,
                // applied in the parent's local space; equipoffset's world rotation is appended to
                // the rotation.
                local.transform.localPosition += eo.position - mesh.transform.position;
                local.transform.localRotation = local.transform.localRotation * eo.rotation;
            }
        }
        // Let the first IEquipmentVisual component re-apply the variant via Setup(int).
        try
        {
            foreach (var mb in local.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matching is by interface name. A match without a public Setup ends the search,
                // and an ambiguous or failing Setup is swallowed by the catch.
                if (mb != null && mb.GetType().GetInterface("IEquipmentVisual") != null)
                {
                    var setup = mb.GetType().GetMethod("Setup");
                    if (setup == null) break;
                    setup.Invoke(mb, new object[] { variant });
                    break;
                }
            }
        }
        catch { /* variant retint is cosmetic only */ }
        return local;
    }

    // Held render: when a pair prefab is attached to the right hand or a back joint,
    // add a PairHeld that builds the halves from the published key.
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    [HarmonyPostfix]
    private static void AttachItem_Post(VisEquipment __instance, int itemHash, Transform joint, GameObject __result)
    {
        try
        {
            if (__result == null || ObjectDB.instance == null || joint == null) return;
            // The right hand and six back joints qualify. On the right-hand instance, PairHeld
            // builds both halves, placing the left half on m_leftHand itself.
            bool isR = joint == __instance.m_rightHand;
            bool isBack = joint == __instance.m_backMelee || joint == __instance.m_backTwohandedMelee
                       || joint == __instance.m_backTool || joint == __instance.m_backAtgeir
                       || joint == __instance.m_backShield || joint == __instance.m_backBow;
            if (!isR && !isBack) return;
            // The hash is resolved through ObjectDB because only the prefab name tells whether
            // this is a pair.
            var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (prefab == null || !PairCore.IsPairPrefab(prefab.name)) return;
            // The component sits on the attached instance, so it is destroyed along with that
            // instance.
            var ph = __result.AddComponent<PairHeld>();
            ph.Vis = __instance;
            ph.Back = isBack;
        }
        catch (Exception ex) { DualPairs.LogOnce("attach", ex); }
    }

    // Pair key for a VisEquipment: the local player's is computed live, others are read
    // from their ZDO.
    internal static string? KeyOn(VisEquipment? vis)
    {
        if (vis == null) return null;
        var lp = Player.m_localPlayer;
        // The local player's key is recomputed, so its visuals follow changes before Tick has
        // written them.
        if (lp != null && vis.gameObject == lp.gameObject)
            return KeyFor(PairOf(lp));
        var nv = vis.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return null;
        // A missing entry and an empty value both map to null.
        string s = nv.GetZDO().GetString(ZHash, "");
        return string.IsNullOrEmpty(s) ? null : s;
    }

    // Union of every enabled mesh renderer in the subtree, expressed in `root` local space.
    private static Bounds LocalBounds(Transform root)
    {
        // The box starts from the first corner found, so the origin is not included by accident.
        // With no qualifying mesh, the result is a zero-size box at the origin.
        bool any = false;
        Bounds b = default;
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var r = mf.GetComponent<Renderer>();
            // Disabled renderers are skipped; that is why Drop_Post can hide the drop's own
            // renderers first and then measure only the composite.
            if (mf.sharedMesh == null || r == null || !r.enabled) continue;
            var lb = mf.sharedMesh.bounds;
            // Maps mesh space to root space through world space, which respects nested position,
            // rotation and scale.
            var toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, covering all eight corners;
                // for example, i = 5 gives (+, -, +).
                var corner = lb.center + Vector3.Scale(lb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = toRoot.MultiplyPoint3x4(corner);
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        return b;
    }

    // Wraps a copy so its longest axis points up and its shortest axis becomes depth.
    private static Transform Upright(GameObject model, Transform parent, out float length, out float thick)
    {
        // The wrapper is a fresh frame: the model is rotated inside it, and callers place and tilt
        // the wrapper.
        var wrap = new GameObject(model.name + "_up").transform;
        wrap.SetParent(parent, false);
        model.transform.SetParent(wrap, false);

        // The long axis becomes up; the smallest axis becomes depth (thin).
        var b0 = LocalBounds(model.transform);
        var e = b0.extents;
        var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
        float[] ext = { e.x, e.y, e.z };
        int u = 0, d = 0;
        // The largest extent becomes up and the smallest becomes depth; ties keep the earlier
        // axis. For example, extents (0.1, 0.8, 0.02) give u = y and d = z.
        for (int i = 1; i < 3; i++) { if (ext[i] > ext[u]) u = i; if (ext[i] < ext[d]) d = i; }
        // When all extents are equal, both indices are 0, so depth moves to the next axis and
        // LookRotation still gets two distinct axes.
        if (d == u) d = (u + 1) % 3;
        var up = axes[u];
        // Up is flipped toward the bounds centre, so the bulk of the mesh lies above the wrapper
        // origin.
        if (Vector3.Dot(b0.center, up) < 0f) up = -up;
        // LookRotation maps forward to the depth axis and up to the long axis, and its inverse
        // brings those onto the wrapper's z and y.
        model.transform.localRotation = Quaternion.Inverse(Quaternion.LookRotation(axes[d], up));

        var b = LocalBounds(wrap);
        // Length is the height above the origin, the point about which the composite tilts. The
        // floors keep degenerate meshes from giving zero spacing.
        length = Mathf.Max(0.05f, b.max.y);
        thick = Mathf.Max(0.005f, b.size.z);
        return wrap;
    }

    /// <summary>
    /// Returns the configured cross angle, or 15 degrees when no config entry exists, clamped to 0
    /// to 60 degrees.
    /// </summary>
    internal static float TiltFor(float len)
    {
        return Mathf.Clamp(DualPairs.CrossAngle?.Value ?? 15f, 0f, 60f);
    }

    // The fixed name lets Drop_Post and Stand_Post detect that a composite already exists.
    internal const string CompositeName = "vga_pair_x";

    // Crossed composite: each half upright and tilted to opposite sides, the left half
    // pushed back in depth so they don't intersect. Cosmetic only.
    // Returns the root GameObject, or null if either half could not be copied.
    internal static GameObject? Composite(string rPrefab, int rVar, int rQ, string lPrefab, int lVar, int lQ,
                                          Transform parent)
    {
        var root = new GameObject(CompositeName).transform;
        root.SetParent(parent, false);

        var rSrc = ModelCopy(rPrefab, rVar, rQ, root);
        var lSrc = ModelCopy(lPrefab, lVar, lQ, root);
        // Destroying the root also removes whichever half was copied, so a partial pair leaves
        // nothing behind.
        if (rSrc == null || lSrc == null) { UnityEngine.Object.Destroy(root.gameObject); return null; }

        var rUp = Upright(rSrc, root, out float rL, out float rT);
        var lUp = Upright(lSrc, root, out float lL, out float lT);

        float tilt = TiltFor(Mathf.Max(rL, lL));
        // With lengths 1.0 and 0.8 and a 15-degree tilt, spread = 0.5 × 0.8 × tan 15° ≈ 0.107.
        // Each half leans toward the other, and they cross at half the shorter half's height, 0.4
        // here.
        float spread = 0.5f * Mathf.Min(rL, lL) * Mathf.Tan(tilt * Mathf.Deg2Rad);
        rUp.localPosition = new Vector3(-spread, 0f, 0f);
        rUp.localRotation = Quaternion.Euler(0f, 0f, -tilt);
        // The left half moves back by the mean thickness plus 5 mm; for example, 0.02 and 0.03
        // give 0.03, which clears both half-depths.
        lUp.localPosition = new Vector3(spread, 0f, 0.5f * (rT + lT) + 0.005f);
        lUp.localRotation = Quaternion.Euler(0f, 0f, tilt);
        return root.gameObject;
    }

    /// <summary>
    /// Null pair info returns null without creating anything.
    /// </summary>
    internal static GameObject? Composite(PairInfo? pi, Transform parent)
        => pi == null ? null : Composite(pi.R.Prefab, pi.R.Var, pi.R.Q, pi.L.Prefab, pi.L.Var, pi.L.Q, parent);

    // Ground: for pair prefabs, lay the composite flat on the drop, hide the drop's own
    // renderers and replace its solid colliders with one box fitted to the composite.
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    [HarmonyPostfix]
    private static void Drop_Post(ItemDrop __instance)
    {
        try
        {
            if (__instance == null || !PairCore.IsPairPrefab(Utils.GetPrefabName(__instance.gameObject))) return;
            var itd = __instance.m_itemData;
            // A missing drop prefab is filled in from the drop's own name before the pair info is
            // read.
            if (itd != null && itd.m_dropPrefab == null)
                itd.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(__instance.gameObject));
            var pi = PairCore.Get(itd);
            if (pi == null) return;
            // An existing composite child means this drop was already handled, so no second copy
            // is added.
            if (__instance.transform.Find(CompositeName) != null) return;
            // Renderers are captured before Composite adds its own, so only the drop's original
            // renderers are hidden.
            var srcRends = new List<Renderer>(__instance.GetComponentsInChildren<Renderer>(true));
            var comp = Composite(pi, __instance.transform);
            if (comp == null) return;
            // A 90-degree turn about x lays the upright composite flat, with its depth axis
            // pointing down.
            comp.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            comp.transform.localPosition = Vector3.zero;
            foreach (var r in srcRends) if (r != null) r.enabled = false;

            // Single box fit to the rendered composite only.
            var b = LocalBounds(__instance.transform);
            var bc = __instance.gameObject.AddComponent<BoxCollider>();
            bc.center = b.center;
            // Each axis has a 5 cm floor, so a flat composite still gets a solid box.
            bc.size = Vector3.Max(b.size, new Vector3(0.05f, 0.05f, 0.05f));
            // Trigger colliders stay enabled; every other collider is disabled, so only the new
            // box is solid.
            foreach (var c in __instance.GetComponentsInChildren<Collider>(true))
                if (c != bc && !c.isTrigger) c.enabled = false;
            GroundBuilt++;
        }
        catch (Exception ex) { DualPairs.LogOnce("ground", ex); }
    }

    // Stand: build the composite directly under the stand's visual item, so it is
    // removed together with it, and hide the visual's own renderers.
    private static AccessTools.FieldRef<ItemStand, GameObject>? _standVisual;
    private static AccessTools.FieldRef<ItemStand, ZNetView>? _standView;

    /// <summary>
    /// Low priority runs this after other postfixes on SetVisualItem, so it builds on the final
    /// visual item.
    /// </summary>
    [HarmonyPatch(typeof(ItemStand), "SetVisualItem",
        new Type[] { typeof(int), typeof(int), typeof(int), typeof(int) })]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void Stand_Post(ItemStand __instance, int itemHash)
    {
        try
        {
            if (itemHash == 0 || ObjectDB.instance == null) return;
            var src = ObjectDB.instance.GetItemPrefab(itemHash);
            if (src == null || !PairCore.IsPairPrefab(src.name)) return;
            _standVisual ??= AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");
            _standView ??= AccessTools.FieldRefAccess<ItemStand, ZNetView>("m_nview");
            var visual = _standVisual(__instance);
            var nv = _standView(__instance);
            if (visual == null || nv == null || !nv.IsValid()) return;
            // A refresh with the same item keeps the visual, and the composite already under it.
            if (visual.transform.Find(CompositeName) != null) return;

            // PairInfo from the stand's ZDO, loaded into a clone of the prefab's item data.
            var ic = src.GetComponent<ItemDrop>().m_itemData.Clone();
            ic.m_dropPrefab = src;
            ic.m_customData = new Dictionary<string, string>();
            ItemDrop.LoadFromZDO(ic, nv.GetZDO(), -1);
            var pi = PairCore.Get(ic);
            if (pi == null) return;
            // Captured before Composite runs, so the composite's own renderers stay visible.
            var srcRends = new List<Renderer>(visual.GetComponentsInChildren<Renderer>(true));
            var comp = Composite(pi, visual.transform);
            if (comp == null) return;
            foreach (var r in srcRends) if (r != null) r.enabled = false;
            StandBuilt++;
        }
        catch (Exception ex) { DualPairs.LogOnce("stand", ex); }
    }

    // Icon: render the composite once per pair key; keep at most 128 icons, failed keys are not retried.
    private static bool _inIcon;
    /// <summary>
    /// Keyed by KeyFor strings, so items with the same halves, variants and qualities share one
    /// sprite.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys in insertion order, used as a first-in, first-out eviction queue; a cache hit does not
    /// move a key.
    /// </summary>
    private static readonly List<string> IconOrder = new();
    /// <summary>
    /// Keys whose render produced nothing; nothing here removes them, so those items keep their
    /// original icon.
    /// </summary>
    private static readonly HashSet<string> IconFailed = new(StringComparer.Ordinal);

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetIcon")]
    [HarmonyPostfix]
    private static void Icon_Post(ItemDrop.ItemData __instance, ref Sprite __result)
    {
        // _inIcon blocks re-entry while an icon is being built.
        if (_inIcon || !PairCore.IsPair(__instance)) return;
        try
        {
            string? key = KeyFor(__instance);
            if (key == null) return;
            // A sprite that Unity has destroyed compares equal to null, so it falls through to a
            // rebuild.
            if (Icons.TryGetValue(key, out Sprite? icon) && icon != null) { __result = icon; return; }
            // With no graphics device, as on a headless server, nothing is rendered and the key is
            // not marked failed.
            if (IconFailed.Contains(key) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            _inIcon = true;
            var pi = PairCore.Get(__instance);
            // The holder is destroyed in finally, even when rendering throws.
            var holder = new GameObject("VA_PairIconBuild");
            try
            {
                var comp = Composite(pi, holder.transform);
                // A missing render hook yields null, which marks the key as failed.
                icon = comp != null ? VgHooks.RenderIcon?.Invoke(comp, "VA_Pair_icon") : null;
            }
            finally { UnityEngine.Object.Destroy(holder); }
            if (icon == null) { IconFailed.Add(key); return; }
            Icons[key] = icon;
            IconOrder.Add(key);
            IconsBuilt++;
            // When the 129th key is added, the oldest key is dropped and its texture destroyed.
            while (IconOrder.Count > 128)
            {
                string old = IconOrder[0];
                IconOrder.RemoveAt(0);
                if (Icons.TryGetValue(old, out Sprite? oldIcon) && oldIcon != null)
                    UnityEngine.Object.Destroy(oldIcon.texture);
                Icons.Remove(old);
            }
            __result = icon;
        }
        catch (Exception ex) { DualPairs.LogOnce("icon", ex); }
        finally { _inIcon = false; }
    }
}

/// <summary>
/// One per attached hand or back instance. It polls its VisEquipment's pair key and owns the copies
/// built from it, rebuilding them only when the key changes.
/// </summary>
internal sealed class PairHeld : MonoBehaviour
{
    /// <summary>
    /// AttachItem_Post sets these right after AddComponent, before the first Update runs.
    /// </summary>
    internal VisEquipment? Vis;
    internal bool Back;
    // Count of back-slot builds that produced something.
    internal static int BackBuilt;
    /// <summary>
    /// The last key acted on; a rebuild happens only when this differs.
    /// </summary>
    private string? _key;
    private GameObject? _r, _l;
    private float _next;
    // Count of in-hand trail activations per side.
    internal static int TrailOnR, TrailOnL;

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.25f; // no per-frame rebuild
        try
        {
            string? key = PairVisuals.KeyOn(Vis);
            if (key == _key) return;
            _key = key;
            // Old copies go before any early return, so a key that becomes null clears the
            // visuals.
            Clear();
            if (key == null || Vis == null || Vis.m_rightHand == null || Vis.m_leftHand == null) return;
            var s = key.Split('|');
            // A key with fewer than six fields builds nothing; a number that cannot be parsed
            // becomes 0 through TryParse.
            if (s.Length < 6) return;
            int.TryParse(s[1], out int rv); int.TryParse(s[2], out int rq);
            int.TryParse(s[4], out int lv); int.TryParse(s[5], out int lq);
            if (Back)
            {
                BuildBack(s[0], rv, rq, s[3], lv, lq);
                return;
            }
            _r = PairVisuals.ModelCopy(s[0], rv, rq, Vis.m_rightHand);
            _l = PairVisuals.ModelCopy(s[3], lv, lq, Vis.m_leftHand);
            if (_l != null)
            {
                // Left half: rotation from PairHandMirror.LeftFromRight, mirrored on X.
                _l.transform.localRotation = PairHandMirror.LeftFromRight(Vis);
                _l.transform.localScale = new Vector3(-1f, 1f, 1f);
            }
            if (_r != null || _l != null) PairVisuals.HeldBuilt++;
        }
        catch (Exception ex) { DualPairs.LogOnce("held", ex); }
    }

    // Back joint by the prefab's attach override, else its item type:
    //   Attach_Atgeir                            -> m_backAtgeir
    //   TwoHandedWeapon | TwoHandedWeaponLeft    -> m_backTwohandedMelee
    //   Tool                                     -> m_backTool
    //   else                                     -> m_backMelee (left half: m_backTool)
    internal static Transform? BackJoint(VisEquipment v, string prefab, bool left)
    {
        // With no ObjectDB, an unknown prefab or missing item data, the melee back joint is used.
        var src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var shared = src != null ? src.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        if (shared == null) return v.m_backMelee;
        var ov = shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? shared.m_attachOverride : shared.m_itemType;
        switch (ov)
        {
            case ItemDrop.ItemData.ItemType.Attach_Atgeir: return v.m_backAtgeir;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return v.m_backTwohandedMelee;
            case ItemDrop.ItemData.ItemType.Tool: return v.m_backTool;
            // The default keeps two one-handed halves on separate joints.
            default: return left ? v.m_backTool : v.m_backMelee;
        }
    }

    private void BuildBack(string rp, int rv, int rq, string lp, int lv, int lq)
    {
        if (Vis == null) return;
        var jr = BackJoint(Vis, rp, false);
        var jl = BackJoint(Vis, lp, true);
        if (jr == null || jl == null) return;
        _r = PairVisuals.ModelCopy(rp, rv, rq, jr, true);
        _l = PairVisuals.ModelCopy(lp, lv, lq, jl, true);
        // Only halves that resolve to the same joint, such as two two-handed halves, get the extra
        // offset.
        if (_l != null && jl == jr)
        {
            // Same joint: offset and tilt the left half so the halves don't overlap.
            var s = Mathf.Max(0.0001f, jl.lossyScale.x);
            _l.transform.localPosition += new Vector3(0f, 0f, -0.07f) / s;
            // Rolls the copy 24 degrees about the joint's z axis, on top of its existing rotation.
            _l.transform.localRotation = Quaternion.Euler(0f, 0f, 24f) * _l.transform.localRotation;
        }
        if (_r != null || _l != null) BackBuilt++;
    }

    // Gated in-hand trails.
    internal void SetTrails(bool right, bool left)
    {
        // Back copies never emit trails. The counters count requests per side, whether or not a
        // copy exists.
        if (Back) return;
        Emit(_r, right);
        Emit(_l, left);
        if (right) TrailOnR++;
        if (left) TrailOnL++;
    }

    private static void Emit(GameObject? go, bool on)
    {
        if (go == null) return;
        // Inactive trails are included, so they already carry the setting when their objects
        // become active.
        foreach (var tr in go.GetComponentsInChildren<MeleeWeaponTrail>(true)) tr.Emit = on;
    }

    private void Clear()
    {
        if (_r != null) UnityEngine.Object.Destroy(_r);
        if (_l != null) UnityEngine.Object.Destroy(_l);
        _r = _l = null;
    }

    /// <summary>
    /// The copies live under hand or back joints, not under this object, so they have to be
    /// destroyed explicitly here.
    /// </summary>
    private void OnDestroy() => Clear();

    private void OnDisable()
    {
        Clear();
        _key = null; // repopulate on re-enable (inactive holder)
    }
}
}
