/*
 * Mirrors a humanoid character's animation left to right, adjusts the left arm in two ways, and
 * carries per-swing flags between peers. MirrorNet adds a MirrorRig to a player on Awake if it has
 * none and registers an RPC. The owner's Send packs mirror, trail mask, hold and sync bits, and
 * OnRpc unpacks them into the rig's Request, RequestHold and RequestSync. Each request stays
 * pending for at most one second and is taken up only when the animator starts an attack-tagged
 * state. Update turns the mirror flag into weights for a playable job on the Animator, and
 * LateUpdate then writes left arm rotations for hold and sync.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;
using Unity.Collections;

namespace ValheimArmory.Combat
{
    /// <summary>0.21.0: left-hand pair links play the one-hand swing mirrored (instead of a
    /// right-hand swing from the left side). An AnimationScriptPlayable output on the existing Animator
    /// takes the animator's own pose as input and swaps left/right humanoid muscles (negating the
    /// Left-Right twist muscles) through native arrays and MirrorJob.
    /// Weight ramps over the attack's animation transition; legs, hips and root follow over LegRamp.</summary>
    internal sealed class MirrorRig : MonoBehaviour
    {
        /// <summary>
        /// When false, Update forces both weights and the leg state to zero each frame, so the
        /// graph stays built but the job gets zero weights.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Seconds for _legLin to travel from 0 to 1. Update falls back to 0.3 when the entry is
        /// unbound, and values at or below 0.001 make LegWeight equal Weight.
        /// </summary>
        internal static ConfigEntry<float> LegRamp;
        /// <summary>
        /// Read only when an attack starts; a null entry counts as on.
        /// </summary>
        internal static ConfigEntry<bool> LeftArmHold;

        /// <summary>
        /// Compared with the tagHash of layer 0 state infos to recognise attack states.
        /// </summary>
        internal static readonly int TagAttack = Animator.StringToHash("attack");
        /// <summary>
        /// Reads the Character's private m_animator field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        /// <summary>
        /// Live rigs, kept by OnEnable, OnDisable and OnDestroy; the Contains check keeps each rig
        /// in the list at most once.
        /// </summary>
        internal static readonly List<MirrorRig> All = new List<MirrorRig>();
        /// <summary>
        /// Counters shared by all rigs: successful builds, failed builds and mirror requests
        /// received.
        /// </summary>
        internal static int Built, Failed, Requests;
        /// <summary>
        /// Set once Failed reaches 3; from then on TryBuild returns at once for every rig.
        /// </summary>
        internal static bool Unsupported;
        /// <summary>
        /// Pairing report of the first successful map build; later builds leave it unchanged.
        /// </summary>
        internal static string MapReport = "";

        /// <summary>
        /// Resolved lazily by LateUpdate or TryBuild, and null until then.
        /// </summary>
        internal Animator Anim;
        /// <summary>
        /// Weight is the 0..1 mirror amount from DriveWeight; LegWeight follows it over LegRamp
        /// with smoothstep easing.
        /// </summary>
        internal float Weight, LegWeight;
        /// <summary>
        /// Mirror state of the current and the target animator state; NextMirror moves into
        /// CurMirror when a transition ends or is replaced.
        /// </summary>
        internal bool CurMirror, NextMirror;
        /// <summary>
        /// Number of pending mirror requests taken up by an attack transition.
        /// </summary>
        internal int Consumed;
        /// <summary>
        /// Bit 0 and bit 1 select the two pair trails, and 3 shows both.
        /// </summary>
        internal int TrailMask = 3;

        /// <summary>
        /// Pending mirror request, its arrival time and its trail mask, waiting for the next
        /// transition into an attack.
        /// </summary>
        private bool _pending;
        private float _pendingAt;
        private int _pendingMask = 3;
        /// <summary>
        /// State of the previous DriveWeight call, used to tell a new transition from a continuing
        /// one.
        /// </summary>
        private bool _lastInT;
        private int _lastTrHash;
        private float _lastTrNt;
        /// <summary>
        /// Linear leg progress before the smoothstep is applied.
        /// </summary>
        private float _legLin;

        /// <summary>
        /// Graph objects and native buffers created by TryBuild and released by Dispose, which all
        /// use the Persistent allocator.
        /// </summary>
        private PlayableGraph _graph;
        private AnimationScriptPlayable _play;
        private MirrorJob _job;
        private NativeArray<MuscleHandle> _handles;
        private NativeArray<int> _partner;
        private NativeArray<float> _sign;
        private NativeArray<float> _buf;
        private NativeArray<float> _leg;
        // job diagnostics: [0] ticks, [1] frames, [2] humanoid frames
        private NativeArray<long> _stats;
        /// <summary>
        /// Values come from the stats array; all read 0 before the first build and after Dispose.
        /// </summary>
        internal long JobTicks { get { return _stats.IsCreated ? _stats[0] : 0; } }
        internal long JobFrames { get { return _stats.IsCreated ? _stats[1] : 0; } }
        internal long Human { get { return _stats.IsCreated ? _stats[2] : 0; } }
        /// <summary>
        /// True from a successful TryBuild until Dispose resets _play.
        /// </summary>
        internal bool Ready { get { return _play.IsValid(); } }
        /// <summary>
        /// Avatar at build time; Update rebuilds when the Animator's avatar no longer matches it.
        /// </summary>
        private Avatar _avatar;
        /// <summary>
        /// Next time TryBuild may run, and the count of attempts that found no usable humanoid
        /// Animator.
        /// </summary>
        private float _retryAt;
        private int _tries;

        /// <summary>
        /// Registers the three settings through VgConfig.Bind. Readers tolerate unbound entries:
        /// Enabled null leaves mirroring on, LeftArmHold null counts as on, and LegRamp null uses
        /// 0.3.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = VgConfig.Bind(cfg, "Combos", "Mirroring", true,
                "0.21.0: left-hand links (\"(left)\" moves in pair chains) play the one-hand swing " +
                "mirrored at runtime. Off = they play as the right-hand swing (the left weapon still strikes).",
                "com.melsatix.valheimarmory.cfg");
            LeftArmHold = VgConfig.Bind(cfg, "Combos", "LeftArmHold", true,
                "0.21.3: a ONE-hand weapon swinging a two-hand clip (sledge slam, pick swing, cleaves) keeps " +
                "the left arm in the pose it had before the swing (free hand only: idle / run counterbalance; " +
                "with a shield or torch in the left hand the clip plays as it is), instead of gripping a haft " +
                "that is not there. Pairs are never touched. Cosmetic only.",
                "com.melsatix.valheimarmory.cfg");
            // Range 0 to 0.6 s; at 0 Update copies Weight straight into LegWeight.
            LegRamp = VgConfig.Bind(cfg, "Combos", "MirrorLegRamp", 0.30f,
                new ConfigDescription(
                    "0.21.0: seconds over which legs, hips and root follow into (and out of) a mirrored swing, so " +
                    "the stance swap reads as a short step. 0 = legs switch with the upper body (0.1 s).",
                    new AcceptableValueRange<float>(0f, 0.6f)),
                "com.melsatix.valheimarmory.cfg");
        }

        // 0.21.3: free-hand arm hold. _snap holds the arm's local rotations from the last frame without
        // a hold; while a hold is active the arm blends back to them, engaging and releasing over 0.1 s.
        internal static int HoldRequests, HoldFrames;
        /// <summary>
        /// 0..1 blend toward the snapshot, moved by at most deltaTime / 0.1 per frame.
        /// </summary>
        internal float HoldWeight;
        /// <summary>
        /// A pending hold request waits for an attack start; _holdActive is the hold chosen at that
        /// start.
        /// </summary>
        private bool _pendingHold, _holdActive;
        private float _pendingHoldAt;
        /// <summary>
        /// Attack id of the previous LateUpdate, 0 when not attacking; the hold and sync start
        /// checks both read it.
        /// </summary>
        private int _lastAtk;
        private static readonly HumanBodyBones[] ArmBones = { HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand };
        /// <summary>
        /// Left arm bones from the Animator; the upper arm, lower arm and hand must exist, and the
        /// shoulder may be missing.
        /// </summary>
        private Transform[] _arm;
        private Quaternion[] _snap;
        /// <summary>
        /// False until a frame without hold has filled _snap; a hold does nothing until then.
        /// </summary>
        private bool _snapOk;
        /// <summary>
        /// Stores the flag with its arrival time for LateUpdate. A false request overwrites a
        /// pending true one.
        /// </summary>
        internal void RequestHold(bool hold)
        {
            _pendingHold = hold;
            _pendingHoldAt = Time.time;
            if (hold) HoldRequests++;
        }

        // ---------------------------------------------------------------------- attack sync
        // 0.21.3: while SYNC is active the left arm eases onto the mirrored pose of the right arm:
        // ql = C * Mir(Inv(C) * qr) * Q with C the shared parent's rotation and Q = Inv(Mir(rest_r)) * rest_l
        // fit once per skeleton from the bind poses. SYNC is per attack entry: requested by the owner,
        // then switched on where the attack starts (transition onset, or a direct start) and off
        // when the attack returns to idle.
        internal float SyncWeight;
        /// <summary>
        /// Per-rig counts of frames with the sync pose written and of sync requests received.
        /// </summary>
        internal int SyncFrames, SyncRequests;
        /// <summary>
        /// _syncBad latches after BuildSync fails, so the fit is not retried on this rig.
        /// </summary>
        private bool _pendingSync, _syncActive, _syncBad;
        private float _pendingSyncAt;
        /// <summary>
        /// Reference parent, left and right bone lists, per-bone corrections and the unit mirror
        /// normal in the reference's frame, all filled by BuildSync.
        /// </summary>
        private Transform _ref;
        private Transform[] _sl, _sr;
        private Quaternion[] _sc;
        private Vector3 _sn;
        /// <summary>
        /// Count of rigs whose sync fit failed.
        /// </summary>
        internal static int SyncUnsupported;
        internal void RequestSync(bool sync) { _pendingSync = sync; _pendingSyncAt = Time.time; if (sync) SyncRequests++; }
        // 4 bones per arm (shoulder, upper arm, lower arm, hand); the shoulders' shared parent is the reference.
        private static readonly HumanBodyBones[] SyncL = { HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand };
        /// <summary>
        /// Same order as SyncL, so index i pairs mirror-image bones.
        /// </summary>
        private static readonly HumanBodyBones[] SyncR = { HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand };

        /// <summary>
        /// Mirrors a rotation across the plane with unit normal n: the vector part's component
        /// along n is kept, the in-plane part is negated, and w stays. Example: n = (1,0,0) and q =
        /// (0.5, 0.5, 0, 0.707) give (0.5, -0.5, 0, 0.707).
        /// </summary>
        private static Quaternion Mir(Quaternion q, Vector3 n)
        {
            Vector3 v = new Vector3(q.x, q.y, q.z);
            Vector3 r = 2f * Vector3.Dot(v, n) * n - v;
            return new Quaternion(r.x, r.y, r.z, q.w);
        }

        /// <summary>Fit the left&lt;-right reflection in the space of the shoulders' shared parent from the
        /// bind poses: reflection normal = parent-space(left upper arm rest position - right upper arm
        /// rest position), one correction quaternion per bone = Inv(Mir(right rest)) * left rest.</summary>
        private bool BuildSync()
        {
            // The arrays are replaced on each call; a failed fit leaves them partly filled, which
            // is why ApplySync nulls _sl afterwards.
            _sl = new Transform[4];
            _sr = new Transform[4];
            _sc = new Quaternion[4];
            for (int i = 0; i < 4; i++)
            {
                _sl[i] = Anim.GetBoneTransform(SyncL[i]);
                _sr[i] = Anim.GetBoneTransform(SyncR[i]);
                // Any missing arm bone aborts the fit.
                if (_sl[i] == null || _sr[i] == null) return false;
            }
            _ref = _sl[0].parent;
            // Both shoulders must hang from the same parent, because one reference frame serves
            // both arms.
            if (_ref == null || _sr[0].parent != _ref) return false;
            SkinnedMeshRenderer smr = null;
            // Takes the first skinned mesh whose bone list holds both upper arms and the
            // reference, since bind poses are looked up by that mesh's bone index.
            foreach (SkinnedMeshRenderer s in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (s.bones != null && Array.IndexOf(s.bones, _sl[1]) >= 0 && Array.IndexOf(s.bones, _sr[1]) >= 0
                    && Array.IndexOf(s.bones, _ref) >= 0 && s.sharedMesh != null)
                { smr = s; break; }
            if (smr == null) return false;
            Matrix4x4[] bp = smr.sharedMesh.bindposes;
            // Returns a bone's bind-to-skeleton matrix, the inverse of its bind pose. A bone
            // missing from the list or beyond bindposes yields the zero matrix as a failure
            // marker.
            Matrix4x4 Bind(Transform t)
            {
                int j = Array.IndexOf(smr.bones, t);
                return j < 0 || j >= bp.Length ? Matrix4x4.zero : bp[j].inverse;
            }
            Matrix4x4 bh = Bind(_ref);
            if (bh == Matrix4x4.zero) return false;
            Quaternion C = bh.rotation; // skeleton-space rest rotation of _ref
            // Upper arm rest positions come from the translation column; their difference points
            // across the body and becomes the mirror normal once expressed in _ref's frame.
            Vector3 d = Bind(_sl[1]).GetColumn(3) - Bind(_sr[1]).GetColumn(3);
            _sn = (Quaternion.Inverse(C) * d).normalized;
            for (int i = 0; i < 4; i++)
            {
                Matrix4x4 l = Bind(_sl[i]), r = Bind(_sr[i]);
                if (l == Matrix4x4.zero || r == Matrix4x4.zero) return false;
                // Rest rotations relative to _ref. The correction satisfies Mir(wr) * _sc = wl, so
                // at rest the mirrored right pose reproduces the left one.
                Quaternion wl = Quaternion.Inverse(C) * l.rotation, wr = Quaternion.Inverse(C) * r.rotation;
                _sc[i] = Quaternion.Inverse(Mir(wr, _sn)) * wl;
            }
            return true;
        }

        /// <summary>0.21.3 last LateUpdate step, after the animator and the arm hold have written the
        /// bones: while a synced attack plays, the left arm eases onto the mirrored pose of the right arm.
        /// A sync request is only taken up within 1 s of arriving.</summary>
        private void ApplySync(int atk, int lastAtk, bool inT)
        {
            if (_pendingSync && Time.time - _pendingSyncAt > 1f) _pendingSync = false;
            // Leaving the attack ends sync at once, and the weight then eases out over 0.1 s.
            if (atk == 0) _syncActive = false;
            else if (atk != lastAtk)
            {
                // A new id starts sync only during a transition or straight from no attack. When a
                // transition ends, the id changes from the xor form to the plain state hash, and
                // that change is ignored because it happens outside a transition with a non-zero
                // previous id.
                if (inT || lastAtk == 0)
                {
                    _syncActive = _pendingSync; // arm at transition start = mirror onset timing, or a direct start
                    _pendingSync = false;
                }
            }
            // Ramps fully in 0.1 s: at 60 fps the step is about 0.167, so the weight reaches 1 in
            // 6 frames.
            SyncWeight = Mathf.MoveTowards(SyncWeight, _syncActive ? 1f : 0f, Time.deltaTime / 0.1f);
            // Nothing is written while the weight is off or after the fit has failed.
            if (SyncWeight <= 0.0001f || _syncBad) return;
            // The fit runs at the first weighted frame; on failure it latches _syncBad and counts
            // once.
            if (_sl == null && !BuildSync()) { _syncBad = true; SyncUnsupported++; _sl = null; return; }
            // The reference's current world rotation is used to enter and leave its frame, so the
            // mirror follows body turns.
            Quaternion cur = _ref.rotation, curInv = Quaternion.Inverse(cur);
            for (int i = 0; i < 4; i++)
            {
                // Moves the right bone's world rotation into _ref space, mirrors it, applies the
                // bone's correction, returns it to world, and slerps the animated left bone toward
                // it. Bones go parent first, so each child's world rotation is set after its
                // parent has moved it.
                Quaternion q = cur * Mir(curInv * _sr[i].rotation, _sn) * _sc[i];
                _sl[i].rotation = Quaternion.Slerp(_sl[i].rotation, q, SyncWeight);
            }
            SyncFrames++;
        }

        /// <summary>
        /// Runs after animation has posed the bones. It resolves the arm bones, derives an attack
        /// id, starts or ends the hold, runs sync, then refreshes or applies the arm snapshot.
        /// Exceptions are swallowed, so a failure skips the rest of that frame.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
            if (Anim == null)
            {
                Character c = GetComponent<Character>();
                Anim = c != null ? AnimRef(c) : null;
                if (Anim == null) return;
            }
            // Bone lookup by HumanBodyBones needs a humanoid.
            if (!Anim.isHuman) return;
            // The bones are rebuilt when unset or when the upper arm has been destroyed, which
            // also forces a fresh snapshot.
            if (_arm == null || _arm[1] == null)
            {
                _arm = new Transform[ArmBones.Length];
                _snap = new Quaternion[ArmBones.Length];
                _snapOk = false;
                for (int i = 0; i < ArmBones.Length; i++) _arm[i] = Anim.GetBoneTransform(ArmBones[i]);
                if (_arm[1] == null || _arm[2] == null || _arm[3] == null) return;
            }
            if (_pendingHold && Time.time - _pendingHoldAt > 1f) _pendingHold = false; // stale request without a swing
            bool inT = Anim.IsInTransition(0);
            // The attack id is 0 outside attacks. During a transition into an attack it is the
            // transition hash xor the target state hash, so each distinct transition gets its own
            // id; otherwise it is the attack state's path hash.
            int ah = 0;
            if (inT)
            {
                if (Anim.GetNextAnimatorStateInfo(0).tagHash == TagAttack)
                    ah = Anim.GetAnimatorTransitionInfo(0).fullPathHash ^ Anim.GetNextAnimatorStateInfo(0).fullPathHash;
            }
            else if (Anim.GetCurrentAnimatorStateInfo(0).tagHash == TagAttack)
                ah = Anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            if (ah == 0) _holdActive = false;
            else if (ah != _lastAtk && (inT || _lastAtk == 0))
            {
                // The setting is read only here, so toggling it mid-swing does not cut an active
                // hold.
                _holdActive = _pendingHold && (LeftArmHold == null || LeftArmHold.Value);
                _pendingHold = false;
            }
            // Called before _lastAtk is overwritten so it sees the same start edge, and before the
            // hold blend below, so an active hold blends over the synced arm.
            ApplySync(ah, _lastAtk, inT);
            _lastAtk = ah;
            HoldWeight = Mathf.MoveTowards(HoldWeight, _holdActive ? 1f : 0f, Time.deltaTime / 0.1f);
            // While no hold is active the snapshot is refreshed every frame, so a hold returns the
            // arm to its pose from the frame before it engaged.
            if (HoldWeight <= 0.0001f)
            {
                for (int i = 0; i < _arm.Length; i++) if (_arm[i] != null) _snap[i] = _arm[i].localRotation;
                _snapOk = true;
                return;
            }
            // A hold that engages before any snapshot exists does nothing.
            if (!_snapOk) return;
            HoldFrames++;
            // Local rotations keep the held pose relative to each bone's parent, so the arm still
            // follows the torso.
            for (int i = 0; i < _arm.Length; i++)
                if (_arm[i] != null) _arm[i].localRotation = Quaternion.Slerp(_arm[i].localRotation, _snap[i], HoldWeight);
            }
            catch
            {
            }
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Stores a mirror request for DriveWeight, which takes it up when the next transition into
        /// an attack starts; a mask of zero or less falls back to 3.
        /// </summary>
        internal void Request(bool mirrored, int mask)
        {
            _pending = mirrored;
            _pendingAt = Time.time;
            _pendingMask = mask <= 0 ? 3 : mask;
            if (!mirrored) TrailMask = _pendingMask; // unmirrored links refresh the display mask immediately
            Requests++;
        }
        /// <summary>0.21.1: builds the playable graph once a humanoid Animator is resolved. Retried from
        /// Update every 2 s; disabled after 30 tries without a humanoid Animator, and every rig gives up
        /// after 3 failed builds.</summary>
        private void TryBuild()
        {
            if (Unsupported || Time.time < _retryAt) return;
            // Throttles attempts to one per 2 s per rig.
            _retryAt = Time.time + 2f;
            if (Anim == null)
            {
                Character c = GetComponent<Character>();
                Anim = c != null ? AnimRef(c) : GetComponentInChildren<Animator>();
            }
            if (Anim == null || Anim.avatar == null || !Anim.isHuman)
            {
                // Only attempts without a usable humanoid Animator are counted; disabling the
                // component stops Update and LateUpdate and removes the rig from All.
                if (++_tries > 30) enabled = false;
                return;
            }
            // Frees any previous graph first, so a rebuild after an avatar change releases the old
            // native arrays.
            Dispose();
            try
            {
                // Handles for the humanoid muscles; every job array is indexed in this same order.
                int n = MuscleHandle.muscleHandleCount;
                MuscleHandle[] hs = new MuscleHandle[n];
                MuscleHandle.GetMuscleHandles(hs);
                int[] partner; float[] sign, leg;
                BuildMap(hs, out partner, out sign, out leg, out string report);
                if (MapReport.Length == 0) MapReport = report; // first build's report
                _handles = new NativeArray<MuscleHandle>(hs, Allocator.Persistent);
                _partner = new NativeArray<int>(partner, Allocator.Persistent);
                _sign = new NativeArray<float>(sign, Allocator.Persistent);
                _leg = new NativeArray<float>(leg, Allocator.Persistent);
                // Zeroed scratch buffer with one float per muscle.
                _buf = new NativeArray<float>(n, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                _stats = new NativeArray<long>(3, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                _job = new MirrorJob { Handles = _handles, Partner = _partner, Sign = _sign, Buf = _buf, Leg = _leg, Stats = _stats };
                _graph = PlayableGraph.Create("vga_mirror");
                // Graph time follows game time.
                _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
                _play = AnimationScriptPlayable.Create(_graph, _job, 0);
                // The script playable has no input playables; its stream comes from the output's
                // source setting below.
                _play.SetProcessInputs(false);
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "vga_mirror", Anim);
                output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs); // the animator's own pose as input
                // A high sorting order places this output after lower-ordered outputs on the same
                // Animator. If the call throws, the default order is kept.
                try { output.SetSortingOrder(60000); } catch { }
                output.SetSourcePlayable(_play);
                _graph.Play();
                // Remembered so Update can detect an avatar swap and rebuild.
                _avatar = Anim.avatar;
                // Forces the next Update to push the weights into the newly created job.
                _sentW = _sentL = -1f;
                Built++;
            }
            catch (Exception e)
            {
                // Frees any partial allocations before counting the failure.
                Dispose();
                Failed++;
                // Failed is shared, so three failures across any rigs stop building for all of
                // them.
                if (Failed >= 3) Unsupported = true;
                CombatPlugin.Log.LogWarning("[mirror] rig build failed (" + e.GetType().Name + ": " + e.Message + ")" + (Unsupported ? "; mirrored links play as right-hand swings" : ""));
            }
        }

        /// <summary>Pairing rule over the muscle list: limbs and fingers pair positionally across the
        /// left/right HumanPartDof blocks, eyes pair by a Left/Right name swap, "Left-Right" muscles
        /// (twists) are negated, the rest is kept.</summary>
        internal static void BuildMap(MuscleHandle[] hs, out int[] partner, out float[] sign, out float[] leg, out string report)
        {
            int n = hs.Length;
            partner = new int[n]; sign = new float[n]; leg = new float[n];
            Dictionary<long, int> byDof = new Dictionary<long, int>();
            Dictionary<string, int> byName = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < n; i++)
            {
                // The key is part * 1000 + dof, which finds a muscle by body part and position in
                // it. A null name is keyed as "#" plus its index, and duplicate keys keep the last
                // index.
                byDof[(int)hs[i].humanPartDof * 1000L + hs[i].dof] = i;
                byName[hs[i].name ?? ("#" + i)] = i;
            }
            // Counts for the report.
            int rl = 0, fe = 0, ey = 0, ng = 0, kp = 0; // limb pairs, finger pairs, eye pairs, negated, kept
            List<string> miss = new List<string>();
            for (int i = 0; i < n; i++)
            {
                // The default is identity: the muscle maps to itself with sign +1.
                partner[i] = i; sign[i] = 1f;
                HumanPartDof part = hs[i].humanPartDof;
                // Only LeftLeg and RightLeg muscles get leg weight 1; all others stay 0.
                if (part == HumanPartDof.LeftLeg || part == HumanPartDof.RightLeg) leg[i] = 1f;
                HumanPartDof mp = MirrorPart(part);
                if (mp != part)
                {
                    int p;
                    // Parts from LeftThumb on count as finger pairs, lower ones as limb pairs.
                    if (byDof.TryGetValue((int)mp * 1000L + hs[i].dof, out p)) { partner[i] = p; if (part >= HumanPartDof.LeftThumb) fe++; else rl++; }
                    else miss.Add(hs[i].name);
                    continue;
                }
                string nm = hs[i].name ?? "";
                // Muscles outside the mirrored parts pair by name: a name "Left X" looks up "Right
                // X", and the reverse.
                string other = nm.StartsWith("Left ", StringComparison.Ordinal) ? "Right " + nm.Substring(5)
                             : nm.StartsWith("Right ", StringComparison.Ordinal) ? "Left " + nm.Substring(6) : null;
                if (other != null)
                {
                    int p;
                    if (byName.TryGetValue(other, out p)) { partner[i] = p; ey++; }
                    else miss.Add(nm);
                }
                else if (nm.IndexOf("Left-Right", StringComparison.Ordinal) >= 0) { sign[i] = -1f; ng++; }
                else kp++; // center muscles
            }
            // The report string is kept in MapReport by the first build only.
            report = "muscles " + n + ": limbs swapped " + rl + ", fingers swapped " + fe + ", eyes swapped " + ey
                     + ", negated " + ng + ", kept " + kp + (miss.Count > 0 ? ", NO PARTNER " + string.Join(",", miss.ToArray()) : "");
        }

        /// <summary>
        /// Swaps left and right leg and arm parts. Finger parts run five left then five right, so
        /// an offset of 5 swaps hands: LeftThumb + 5 is RightThumb. Every other part maps to
        /// itself.
        /// </summary>
        private static HumanPartDof MirrorPart(HumanPartDof p)
        {
            switch (p)
            {
                case HumanPartDof.LeftLeg: return HumanPartDof.RightLeg;
                case HumanPartDof.RightLeg: return HumanPartDof.LeftLeg;
                case HumanPartDof.LeftArm: return HumanPartDof.RightArm;
                case HumanPartDof.RightArm: return HumanPartDof.LeftArm;
                default:
                    if (p >= HumanPartDof.LeftThumb && p <= HumanPartDof.LeftLittle) return p + 5;
                    if (p >= HumanPartDof.RightThumb && p <= HumanPartDof.RightLittle) return p - 5;
                    return p;
            }
        }

        /// <summary>
        /// Last weights pushed to the job; -1 forces a push after a build.
        /// </summary>
        private float _sentW = -1, _sentL = -1;

        /// <summary>
        /// Rebuilds when the graph is missing, the Animator is lost or the avatar changed, then
        /// turns mirror state into weights. Weights reach the playable only through SetJobData, and
        /// only when either one moved by more than 0.0001.
        /// </summary>
        private void Update()
        {
            if (!_play.IsValid() || Anim == null || Anim.avatar != _avatar)
            {
                TryBuild();
                if (!_play.IsValid()) return;
            }
            if (_pending && Time.time - _pendingAt > 1f) _pending = false; // safety clear if a swing never registered

            DriveWeight();
            float ramp = LegRamp != null ? LegRamp.Value : 0.3f;
            // Example: with a 0.3 s ramp at 60 fps, _legLin gains about 0.056 per frame. At 0.25
            // smoothstep gives 0.156, and at 0.5 it gives 0.5.
            if (ramp <= 0.001f) LegWeight = Weight;
            else
            {
                _legLin = Mathf.MoveTowards(_legLin, Weight, Time.deltaTime / ramp);
                LegWeight = _legLin * _legLin * (3f - 2f * _legLin); // smoothstep
            }
            // Applied after the ramp, so turning mirroring off drops both weights and the leg
            // state to zero at once.
            if (Enabled != null && !Enabled.Value) { Weight = 0f; LegWeight = 0f; _legLin = 0f; }
            bool dirty = Mathf.Abs(_sentW - Weight) > 0.0001f || Mathf.Abs(_sentL - LegWeight) > 0.0001f;
            // SetJobData copies the job struct, so it is sent again after its fields change.
            if (dirty) { _job.Weight = Weight; _job.LegWeight = LegWeight; _play.SetJobData(_job); _sentW = Weight; _sentL = LegWeight; }
        }

        /// <summary>During a transition the weight blends from the current mirror state to the next one
        /// by the transition's normalized time; a new transition takes up a pending mirror request if it
        /// leads into an attack.</summary>
        private void DriveWeight()
        {
            bool inT = Anim.IsInTransition(0);
            if (inT)
            {
                AnimatorStateInfo next = Anim.GetNextAnimatorStateInfo(0);
                AnimatorTransitionInfo tr = Anim.GetAnimatorTransitionInfo(0);
                // a new transition: just entered, a different transition, or its normalized time restarted
                bool newTr = !_lastInT || tr.fullPathHash != _lastTrHash || tr.normalizedTime + 0.02f < _lastTrNt;
                // Example: when normalizedTime drops from 0.9 to 0.05, 0.05 + 0.02 < 0.9, so the
                // transition counts as restarted.
                if (newTr)
                {
                    // A transition that replaces another first makes the replaced target's mirror
                    // state current.
                    if (_lastInT) CurMirror = NextMirror;
                    bool atk = next.tagHash == TagAttack;
                    // A non-attack target clears the next mirror state, so leaving an attack
                    // blends back to 0.
                    NextMirror = atk && _pending;
                    // A pending request survives non-attack transitions until it goes stale.
                    if (atk) { if (_pending) { Consumed++; TrailMask = _pendingMask; } _pending = false; }
                }
                // Example: current unmirrored, next mirrored and normalizedTime 0.4 give Weight
                // 0.4.
                Weight = Mathf.Lerp(CurMirror ? 1f : 0f, NextMirror ? 1f : 0f, Mathf.Clamp01(tr.normalizedTime));
                _lastTrHash = tr.fullPathHash;
                _lastTrNt = tr.normalizedTime;
            }
            else
            {
                // When a transition ends, its target's mirror state becomes current.
                if (_lastInT) CurMirror = NextMirror;
                Weight = CurMirror ? 1f : 0f;
            }
            _lastInT = inT;
        }

        /// <summary>
        /// Each resource is released only if it exists, so Dispose also runs on a rig that never
        /// built. Resetting _play makes Ready and Update's check report no graph.
        /// </summary>
        private void Dispose()
        {
            if (_graph.IsValid()) _graph.Destroy();
            if (_handles.IsCreated) _handles.Dispose();
            if (_partner.IsCreated) _partner.Dispose();
            if (_sign.IsCreated) _sign.Dispose();
            if (_buf.IsCreated) _buf.Dispose();
            if (_leg.IsCreated) _leg.Dispose();
            if (_stats.IsCreated) _stats.Dispose();
            _play = default(AnimationScriptPlayable);
        }
        private void OnDestroy() { All.Remove(this); Dispose(); }
    }

    /// <summary>Per-swing flags: the owner sends each swing's mirror, trail mask, arm-hold and sync
    /// flags to every peer; receivers accept them only from the owner.</summary>
    [HarmonyPatch]
    internal static class MirrorNet
    {
        /// <summary>
        /// RPC name shared by Send and the handler registered in Player_Awake.
        /// </summary>
        internal const string Rpc = "VA_Mirror";
        internal static int Sent, Received;

        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void Player_Awake(Player __instance)
        {
            try
            {
                if (__instance.GetComponent<MirrorRig>() == null) __instance.gameObject.AddComponent<MirrorRig>();
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv != null && nv.GetZDO() != null)
                {
                    nv.Register<int>(Rpc, delegate(long sender, int flags) { OnRpc(__instance, nv, sender, flags); });
                }
            }
            catch (Exception e) { CombatPlugin.Log.LogWarning("[mirror] player setup: " + e.Message); }
        }

        private static void OnRpc(Player pl, ZNetView nv, long sender, int flags)
        {
            try
            {
                if (pl == null || nv == null || !nv.IsValid()) return;
                if (nv.GetZDO().GetOwner() != sender) return; // owner only
                Received++;
                MirrorRig rig = pl.GetComponent<MirrorRig>();
                if (rig != null)
                {
                    rig.Request((flags & 1) != 0, (flags >> 1) & 3); // previous peers sent bare 0/1: compatible both ways
                    rig.RequestHold((flags & 8) != 0);
                    rig.RequestSync((flags & 16) != 0);
                }
            }
            catch { }
        }

        internal static void Send(Player p, bool mirrored, int trailMask, bool holdLeft = false, bool sync = false)
        {
            if (p == null) return;
            ZNetView nv = p.GetComponent<ZNetView>();
            // Only the owner of the player's view sends.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Bit layout: 1 is mirror, bits 1 and 2 are the trail mask, 8 is hold, 16 is sync.
            // Example: mirrored, mask 2 and sync give 1 | 4 | 16 = 21, which OnRpc reads back as
            // mask (21 >> 1) & 3 = 2.
            int flags = (mirrored ? 1 : 0) | ((trailMask & 3) << 1) | (holdLeft ? 8 : 0) | (sync ? 16 : 0);
            nv.InvokeRPC(ZNetView.Everybody, Rpc, flags);
            Sent++;
        }

        /// <summary>On a pair weapon, shows only the trails selected by the rig's current trail mask
        /// (all of them when there is no rig).</summary>
        [HarmonyPatch(typeof(VisEquipment), "SetWeaponTrails")]
        [HarmonyPostfix]
        private static void Trails_Post(VisEquipment __instance, bool enabled)
        {
            try
            {
                // Only a right item that carries a PairHeld component is affected.
                GameObject right = RightInst(__instance);
                if (right == null) return;
                Duals.PairHeld pair = right.GetComponent<Duals.PairHeld>();
                if (pair == null) return;
                int mask = 3;
                // Looks for the rig on the same object first, then on its parents.
                MirrorRig rig = __instance.GetComponent<MirrorRig>() ?? __instance.GetComponentInParent<MirrorRig>();
                if (rig != null) mask = rig.TrailMask;
                // Bit 0 drives the first trail and bit 1 the second; both are off when trails are
                // disabled.
                pair.SetTrails(enabled && (mask & 1) != 0, enabled && (mask & 2) != 0);
            }
            catch { }
        }
        /// <summary>
        /// Reads VisEquipment's private m_rightItemInstance field.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInst =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    }
}
