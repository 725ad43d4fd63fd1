/*
 * Mirrors a humanoid pose inside a Unity animation job. ProcessRootMotion flips the root
 * velocities. ProcessAnimation reads every handle's muscle into Buf, writes each one blended
 * toward its signed partner, and then reflects the body position and rotation. Partner, Sign and
 * Leg are indexed like Handles, Buf needs at least Handles.Length slots, and Stats needs at least
 * three.
 */
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

namespace ValheimArmory.Combat
{
    // ===================== MIRROR JOB =====================
    // Animation job that blends each humanoid muscle toward its mirrored partner.
    //   Weight:    blend for muscles not flagged in Leg. 0 = untouched, 1 = fully mirrored.
    //   LegWeight: blend for muscles flagged in Leg, for bodyLocalPosition/Rotation and for the root motion
    //              velocities.
    //   Buf:       the pre-pass muscle values. Every muscle mixes from these, never from freshly written results.
    //   Partner:   index of the muscle a handle mirrors from.
    //   Sign:      factor applied to the partner's value.
    //   Stats[0]: accumulated ticks in the pose pass.  Stats[1]: poses mirrored.
    //   Stats[2]: most recent stream kind: 1 human, -1 generic.

    internal struct MirrorJob : IAnimationJob
    {
        public NativeArray<MuscleHandle> Handles;
        public NativeArray<int> Partner;
        public NativeArray<float> Sign;
        public NativeArray<float> Buf;
        public NativeArray<float> Leg;
        public NativeArray<long> Stats;
        public float Weight;
        public float LegWeight;

        public void ProcessRootMotion(AnimationStream stream)
        {
            if (LegWeight <= 0.0001f) return;
            Vector3 vel = stream.velocity;
            // With LegWeight 0.5, a velocity of (2, 0, 1) becomes (0, 0, 1), because x is lerped
            // from 2 toward -2.
            stream.velocity = Vector3.Lerp(vel, new Vector3(-vel.x, vel.y, vel.z), LegWeight);
            Vector3 ang = stream.angularVelocity;
            stream.angularVelocity = Vector3.Lerp(ang, new Vector3(ang.x, -ang.y, -ang.z), LegWeight);
        }

        public void ProcessAnimation(AnimationStream stream)
        {
            // Skipping here leaves all of Stats untouched, including the stream kind from an
            // earlier pass.
            if (Weight <= 0.0001f && LegWeight <= 0.0001f) return;
            long tStart = Stopwatch.GetTimestamp();
            if (!stream.isHumanStream) { Stats[2] = -1; return; }
            Stats[2] = 1;
            AnimationHumanStream h = stream.AsHuman();
            int n = Handles.Length;
            // All values are read first because the next loop may write a muscle's partner before
            // that muscle itself is processed.
            for (int i = 0; i < n; i++) Buf[i] = h.GetMuscle(Handles[i]);
            for (int i = 0; i < n; i++)
            {
                // For example, Buf[i] 0.2, a partner value of 0.6, Sign -1 and w 0.5 give 0.2 +
                // (-0.6 - 0.2) * 0.5 = -0.2.
                float mirrored = Sign[i] * Buf[Partner[i]];
                float w = (Leg[i] > 0.5f) ? LegWeight : Weight;
                h.SetMuscle(Handles[i], Buf[i] + (mirrored - Buf[i]) * w);
            }
            float wB = LegWeight;
            Vector3 bp = h.bodyLocalPosition;
            h.bodyLocalPosition = Vector3.Lerp(bp, new Vector3(-bp.x, bp.y, bp.z), wB);
            Quaternion br = h.bodyLocalRotation;
            h.bodyLocalRotation = Quaternion.Slerp(br, new Quaternion(br.x, -br.y, -br.z, br.w), wB);
            // Ticks are in Stopwatch units, so divide by Stopwatch.Frequency to get seconds.
            // Generic streams return before this line and add no time.
            Stats[0] += Stopwatch.GetTimestamp() - tStart;
            Stats[1] += 1;
        }
    }
}
