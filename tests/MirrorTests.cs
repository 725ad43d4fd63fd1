/*
 * Tests the arm mirroring of paired and one-hand weapons. MirrorJob is run by hand on a bare human
 * animation stream, to check that each muscle takes its partner's signed value blended by Weight.
 * The MirrorRig tests drive the loaded player's animator straight into attack and idle states,
 * then let time pass with Host.Run. They check that a mirrored link's request is taken by the next
 * attack state or lapses after a second, that a synced pair mirrors the right hand onto the left,
 * and that a one-hand sword on a two-hand link holds the free left arm. Every setting a test turns
 * off or on is set back at its end.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using System.Linq;
using ValheimArmory.Combat;
using ValheimArmory.Duals;

public class MirrorTests
{
    [Fact]
    public void MirrorJobGivesEachMuscleItsSignedPartnersValue()
    {
        // Muscle a and b are each other's partner; Sign gives a the partner's value negated and b
        // the partner's value unchanged.
        MuscleHandle a = new MuscleHandle(HumanPartDof.LeftArm, 0), b = new MuscleHandle(HumanPartDof.RightArm, 0);
        AnimationStream stream = AnimationStream.Create(true);
        AnimationHumanStream h = stream.AsHuman();
        h.SetMuscle(a, 0.2f);
        h.SetMuscle(b, 0.6f);
        h.bodyLocalPosition = new Vector3(1f, 2f, 3f);
        MirrorJob job = new MirrorJob
        {
            Handles = new NativeArray<MuscleHandle>(new[] { a, b }, Allocator.Persistent),
            Partner = new NativeArray<int>(new[] { 1, 0 }, Allocator.Persistent),
            Sign = new NativeArray<float>(new[] { -1f, 1f }, Allocator.Persistent),
            Buf = new NativeArray<float>(2, Allocator.Persistent),
            Leg = new NativeArray<float>(new[] { 0f, 0f }, Allocator.Persistent),
            Stats = new NativeArray<long>(3, Allocator.Persistent),
            Weight = 1f,
            LegWeight = 1f,
        };
        // With full weight, a becomes -1 × 0.6 = -0.6 and b becomes 0.2, and the body's local x
        // position is negated from 1 to -1; Stats[1] is expected to read 1 after this run.
        job.ProcessAnimation(stream);
        Assert.Equal(-0.6f, h.GetMuscle(a), 5);
        Assert.Equal(0.2f, h.GetMuscle(b), 5);
        Assert.Equal(-1f, h.bodyLocalPosition.x, 5);
        Assert.Equal(1, job.Stats[1]);

        // At half weight, a moves halfway from its current -0.6 towards its partner's negated 0.2,
        // which is -0.2: -0.6 + 0.4 × 0.5 = -0.4.
        job.Weight = 0.5f;
        job.LegWeight = 0f;
        job.ProcessAnimation(stream);
        Assert.Equal(-0.6f + (-0.2f + 0.6f) * 0.5f, h.GetMuscle(a), 5);
    }
}

public class MirrorRigTests
{
    [Fact]
    public void MirrorRequestIsSentTakenByTheAttackStateAndLapsesAfterASecond()
    {
        Player p = Loaded.Player;
        MirrorRig rig = p.GetComponent<MirrorRig>();
        Animator anim = p.GetComponentInChildren<Animator>();
        // The received count before the attack; one mirrored attack must add exactly one.
        int received = MirrorNet.Received;
        ItemDrop.ItemData right = Loaded.Give("SwordIron"), left = Loaded.Give("SwordIron");
        ItemDrop.ItemData pair = Loaded.Pair(right, left);
        // Link 1 of the pair's primary chain is the mirrored SW1 row, so the first attack sends a
        // mirror request.
        ComboCatalog.Write(pair, false, new[] { "SW1m", null, null, null, null, null, null, null });
        p.EquipItem(pair);
        float stamina = p.m_stamina;

        // A mirrored link sends the mirror request, and the attack state takes it.
        Assert.True(p.StartAttack(null, false));
        Assert.Equal(received + 1, MirrorNet.Received);
        // Entering the attack-tagged swing state takes the pending request: NextMirror turns on,
        // the rig reaches full weight inside the state, and weight falls to 0 back in idle.
        anim.SetTransition("swing1", "attack", 0.5f);
        Host.Run(0.1f);
        Assert.True(rig.NextMirror);
        anim.SetState("swing1", "attack");
        Host.Run(0.2f);
        Assert.Equal(1f, rig.Weight);
        anim.SetTransition("idle", "", 0.5f);
        Host.Run(0.1f);
        anim.SetState("idle", "");
        Host.Run(0.1f);
        Assert.Equal(0f, rig.Weight);

        // With Mirroring off the link goes out unmirrored.
        MirrorRig.Enabled.Value = false;
        Host.Run(1f);
        Assert.True(p.StartAttack(null, false));
        anim.SetTransition("swing1", "attack", 0.5f);
        Host.Run(0.1f);
        Assert.False(rig.NextMirror);
        anim.SetState("idle", "");
        MirrorRig.Enabled.Value = true;
        p.UnequipItem(pair);
        Assert.True(PairCore.Split(p, pair, out string msg), msg);
        // Keeps the first SwordIron in the bag and removes every other one.
        foreach (ItemDrop.ItemData it in Loaded.Bag("SwordIron").Skip(1)) p.GetInventory().RemoveItem(it);
        p.m_stamina = stamina;

        // A request that no attack state takes within a second lapses.
        MirrorNet.Send(p, true, 3);
        Host.Run(1.3f);
        anim.SetTransition("swing2", "attack", 0.5f);
        Host.Run(0.1f);
        Assert.False(rig.NextMirror);
        anim.SetState("idle", "");
        Host.Run(0.1f);
    }

    [Fact]
    public void SyncedLinkMirrorsTheRightArmAndAOneHandTwoHandLinkHoldsTheFreeArm()
    {
        Player p = Loaded.Player;
        MirrorRig rig = p.GetComponent<MirrorRig>();
        Animator anim = p.GetComponentInChildren<Animator>();
        VisEquipment vis = p.GetComponent<VisEquipment>();
        var before = p.GetInventory().GetAllItems().ToList();
        Transform[] bones = vis.m_bodyModel.bones;
        Quaternion[] rest = bones.Select(b => b.localRotation).ToArray();
        Transform rUpper = anim.GetBoneTransform(HumanBodyBones.RightUpperArm), lUpper = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        Transform rHand = anim.GetBoneTransform(HumanBodyBones.RightHand), lHand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
        Quaternion lRest = lUpper.localRotation, grip = Quaternion.Euler(0f, 0f, -60f);
        float stamina = p.m_stamina;
        // SyncedSwing is turned on and AttackUnlocks off for this test; both are set back in the
        // finally block.
        DualPairs.SyncedSwing.Value = true;
        AttackUnlocks.Enabled.Value = false;
        // Ends the swing, takes the weapon off and puts the bag and the arms back.
        void Done(ItemDrop.ItemData w)
        {
            anim.SetState("idle", "");
            Host.Run(1f);
            p.UnequipItem(w);
            Loaded.Restore(before);
            for (int i = 0; i < bones.Length; i++) bones[i].localRotation = rest[i];
            p.m_stamina = stamina;
        }
        ItemDrop.ItemData pair = Loaded.Pair(Loaded.Give("SwordIron"), Loaded.Give("SwordIron")), sword = null;
        try
        {
            // A synced pair link: the left copy carries the grip fit from the bind poses, and the
            // left arm takes the mirror of the right arm's pose.
            ComboCatalog.Write(pair, false, new[] { "SW1", null, null, null, null, null, null, null });
            p.EquipItem(pair);
            Host.Run(0.5f);
            // The left copy's grip fit must have been computed at least once with no failure, and
            // its local rotation must match LeftFromRight.
            Assert.True(PairHandMirror.Computed > 0 && PairHandMirror.Failed == 0);
            Assert.Equal(PairHandMirror.LeftFromRight(vis), vis.m_leftHand.Find("vga_half_SwordIron").localRotation);
            int synced = rig.SyncFrames;
            Assert.True(p.StartAttack(null, false));
            anim.SetTransition("swing1", "attack", 0.5f);
            // The right arm's pose is set by hand after the swing starts; the rig must count more
            // synced frames and give the left hand the right hand's world rotation reflected
            // across the x = 0 plane, within one degree.
            rUpper.localRotation = Quaternion.Euler(20f, 30f, -70f);
            rHand.localRotation = Quaternion.Euler(10f, 50f, 0f);
            Host.Run(0.2f);
            Quaternion r = rHand.rotation;
            Assert.True(rig.SyncFrames > synced);
            Assert.True(Quaternion.Angle(new Quaternion(r.x, -r.y, -r.z, r.w), lHand.rotation) < 1f);
            Done(pair);

            // A one-hand sword on a two-hand link with the left hand empty: the clip's grip on the
            // left arm is undone while the swing plays, and no longer after it.
            sword = Loaded.Give("SwordIron");
            // A one-hand sword gets the two-hand link GS1 while the left hand is empty.
            ComboCatalog.Write(sword, false, new[] { "GS1" });
            p.EquipItem(sword);
            Host.Run(0.2f);
            int held = MirrorRig.HoldFrames;
            Assert.True(p.StartAttack(null, false));
            anim.SetTransition("greatsword0", "attack", 0.5f);
            Host.Run(0.1f);
            // The grip pose is forced onto the left upper arm during the swing; the rig must count
            // hold frames and bring that arm back to its rest rotation.
            lUpper.localRotation = grip;
            Host.Run(0.1f);
            Assert.True(MirrorRig.HoldFrames > held);
            Assert.True(Quaternion.Angle(lRest, lUpper.localRotation) < 1f);
            anim.SetState("idle", "");
            Host.Run(0.1f);
            // After the swing, the same forced grip must stay in place and the hold weight be 0.
            lUpper.localRotation = grip;
            Host.Run(0.1f);
            Assert.Equal(0f, rig.HoldWeight);
            Assert.True(Quaternion.Angle(grip, lUpper.localRotation) < 1f);
        }
        finally
        {
            // Cleans up whichever weapon was equipped last, the sword if it was given and
            // otherwise the pair.
            Done(sword ?? pair);
            DualPairs.SyncedSwing.Value = false;
            AttackUnlocks.Enabled.Value = true;
        }
    }
}
