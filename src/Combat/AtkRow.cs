/*
 * Stores one attack as public fields; its read-only flags are computed on each read from Slot and
 * BaseKey rather than stored.
 */
using System;

namespace ValheimArmory.Combat
{
    /// <summary>
    /// One effective attack.
    /// </summary>
    internal sealed class AtkRow
    {
        public string Key;
        public string Trigger;   // the full trigger expression
        public string Name;      // display move name
        public string Family;    // display family
        public string Slot;      // "P", "S" or "PS" — which weapon slot(s) play it
        public string Hands;
        public string HitHand;   // "R" | "L"
        public string Donor;
        public string HitS;
        public string BaseKey;   // non-null ⇒ single row
        public string Start;     // swing-start effect name
        public string Leave;     // swing-leave effect name

        public float DonorStamina;
        public float Dmg;
        public float StamRatio;
        public float LastChain;
        public float Stagger;
        public float Force;
        public float Range;
        public float Angle;
        public float NextS;
        public float LockS;
        public int ChainLevels;      // additional chains enabled
        public bool Linkable;
        public bool Verify;
        public bool Mirrored;

        /// <summary>
        /// Setting BaseKey to any non-null value, even an empty string, is what marks the row
        /// single.
        /// </summary>
        public bool Single => BaseKey != null;
        /// <summary>
        /// Slot is tested by character: "PS" makes both IsPrimary and IsSecondary true, while
        /// FromDonorSecondary needs exactly "S"; Slot must be non-null before these are read.
        /// </summary>
        public bool IsPrimary => Slot.IndexOf('P') >= 0;
        public bool IsSecondary => Slot.IndexOf('S') >= 0;
        public bool FromDonorSecondary => Slot == "S";
    }
}
