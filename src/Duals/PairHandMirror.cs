/*
 * Computes a rotation that mirrors the right hand's grip onto the left. PairHandMirror reflects
 * the hand joints across the plane between them in bind space and caches one rotation per body
 * mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimArmory.Duals
{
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
