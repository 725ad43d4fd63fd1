using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using ValheimArmory.Combat;

public class MirrorTests
{
    [Fact]
    public void MirrorJobGivesEachMuscleItsSignedPartnersValue()
    {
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
        job.ProcessAnimation(stream);
        Assert.Equal(-0.6f, h.GetMuscle(a), 5);
        Assert.Equal(0.2f, h.GetMuscle(b), 5);
        Assert.Equal(-1f, h.bodyLocalPosition.x, 5);
        Assert.Equal(1, job.Stats[1]);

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
        int received = MirrorNet.Received;

        MirrorNet.Send(p, true, 3);
        Assert.Equal(received + 1, MirrorNet.Received);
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

        MirrorNet.Send(p, true, 3);
        Host.Run(1.3f);
        anim.SetTransition("swing2", "attack", 0.5f);
        Host.Run(0.1f);
        Assert.False(rig.NextMirror);
        anim.SetState("idle", "");
        Host.Run(0.1f);
    }
}
