/*
 * Plain public fields with no methods or checks, so callers may set and read them in any order.
 */
using System;

namespace ValheimArmory.Combat {
    // Mutable state describing one link of an attack chain.
    internal sealed class LinkInfo {
        public AtkRow Row;
        public int Index;
        public int Len;
        /// <summary>
        /// These five start at 1, while unset ints, bools and references default to 0, false and
        /// null.
        /// </summary>
        public float Factor = 1f, Speed = 1f, Dmg = 1f, PvpDmg = 1f, BossDmg = 1f;
        public bool Secondary, HasNext, Pair, Try, Armed, NoEarlyChain;
        public bool Sync;
        public ItemDrop.ItemData Weapon;
        public int HitEvents;
        public bool Utility;
        public bool BothHands;
        public AttackUnlocks.Named Finisher;
    }
}
