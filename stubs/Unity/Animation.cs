// Plain stand-in for the engine's animation jobs, playables and native arrays: only the members the add-on uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanPartDof
    {
        Body = 0,
        Head = 1,
        LeftLeg = 2,
        RightLeg = 3,
        LeftArm = 4,
        RightArm = 5,
        LeftThumb = 6,
        LeftIndex = 7,
        LeftMiddle = 8,
        LeftRing = 9,
        LeftLittle = 10,
        RightThumb = 11,
        RightIndex = 12,
        RightMiddle = 13,
        RightRing = 14,
        RightLittle = 15,
        LastHumanPartDof = 16,
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    // A managed array; copies of the struct share it, like copies of a native array share memory.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _items;

        public NativeArray(T[] array, Allocator allocator)
        {
            // The allocator is ignored here, so Invalid and None are accepted, while Unity throws
            // for them.
            _items = (T[])array.Clone();
        }

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            // The options are ignored: the array is always zeroed, even with UninitializedMemory,
            // which in Unity leaves the memory unset.
            _items = new T[length];
        }

        public T this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        public int Length { get { return _items.Length; } }

        public bool IsCreated { get { return _items != null; } }

        public void Dispose() { _items = null; }
    }
}

namespace UnityEngine.Playables
{
    using UnityEngine.Animations;
    using UnityEngine.Experimental.Animations;

    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3,
    }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            internal bool Destroyed;
        }

        internal Data _data;

        public static PlayableGraph Create(string name)
        {
            return new PlayableGraph { _data = new Data() };
        }

        public bool IsValid() { return _data != null && !_data.Destroyed; }
        // Nothing evaluates a graph here: playing and the update mode change nothing.
        public void Play() { }
        public void Destroy() { _data.Destroyed = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Experimental.Animations;
    using UnityEngine.Playables;

    public interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);
        void ProcessRootMotion(AnimationStream stream);
    }

    public struct MuscleHandle
    {
        private static readonly string[] BodyNames =
        {
            "Spine Front-Back", "Spine Left-Right", "Spine Twist Left-Right",
            "Chest Front-Back", "Chest Left-Right", "Chest Twist Left-Right",
            "UpperChest Front-Back", "UpperChest Left-Right", "UpperChest Twist Left-Right",
        };
        private static readonly string[] HeadNames =
        {
            "Neck Nod Down-Up", "Neck Tilt Left-Right", "Neck Turn Left-Right",
            "Head Nod Down-Up", "Head Tilt Left-Right", "Head Turn Left-Right",
            "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out",
            "Jaw Close", "Jaw Left-Right",
        };
        private static readonly string[] LegNames =
        {
            "Upper Leg Front-Back", "Upper Leg In-Out", "Upper Leg Twist In-Out", "Lower Leg Stretch",
            "Lower Leg Twist In-Out", "Foot Up-Down", "Foot Twist In-Out", "Toes Up-Down",
        };
        private static readonly string[] ArmNames =
        {
            "Shoulder Down-Up", "Shoulder Front-Back", "Arm Down-Up", "Arm Front-Back", "Arm Twist In-Out",
            "Forearm Stretch", "Forearm Twist In-Out", "Hand Down-Up", "Hand In-Out",
        };
        private static readonly string[] FingerNames = { "1 Stretched", "Spread", "2 Stretched", "3 Stretched" };

        public MuscleHandle(HumanPartDof partDof, int dof)
        {
            humanPartDof = partDof;
            this.dof = dof;
        }

        public HumanPartDof humanPartDof { get; private set; }
        public int dof { get; private set; }

        public string name
        {
            get
            {
                string[] names = Names(humanPartDof);
                if (names == null || dof < 0 || dof >= names.Length) return null;
                string part = humanPartDof.ToString();
                switch (humanPartDof)
                {
                    case HumanPartDof.Body:
                    case HumanPartDof.Head:
                        return names[dof];
                    case HumanPartDof.LeftLeg:
                    case HumanPartDof.RightLeg:
                    case HumanPartDof.LeftArm:
                    case HumanPartDof.RightArm:
                        return (part.StartsWith("Left") ? "Left " : "Right ") + names[dof];
                    default:
                        return (part.StartsWith("Left") ? "LeftHand." + part.Substring(4) : "RightHand." + part.Substring(5)) + "." + names[dof];
                }
            }
        }

        public static int muscleHandleCount
        {
            get
            {
                int n = 0;
                for (HumanPartDof p = HumanPartDof.Body; p < HumanPartDof.LastHumanPartDof; p++) n += Names(p).Length;
                return n;
            }
        }

        // Fills the array in part order, then dof order within each part.
        public static void GetMuscleHandles(MuscleHandle[] muscleHandles)
        {
            int i = 0;
            for (HumanPartDof p = HumanPartDof.Body; p < HumanPartDof.LastHumanPartDof; p++)
                for (int d = 0; d < Names(p).Length && i < muscleHandles.Length; d++)
                    muscleHandles[i++] = new MuscleHandle(p, d);
        }

        private static string[] Names(HumanPartDof p)
        {
            switch (p)
            {
                case HumanPartDof.Body: return BodyNames;
                case HumanPartDof.Head: return HeadNames;
                case HumanPartDof.LeftLeg: case HumanPartDof.RightLeg: return LegNames;
                case HumanPartDof.LeftArm: case HumanPartDof.RightArm: return ArmNames;
                case HumanPartDof.LastHumanPartDof: return null;
                default: return FingerNames;
            }
        }

        internal int Key { get { return (int)humanPartDof * 1000 + dof; } }
    }

    // No animation runs here: a stream is a shared record of the values a job reads and writes.
    public struct AnimationStream
    {
        internal sealed class Data
        {
            internal bool Human;
            internal Vector3 Velocity, AngularVelocity, BodyLocalPosition;
            internal Quaternion BodyLocalRotation = Quaternion.identity;
            internal readonly Dictionary<int, float> Muscles = new Dictionary<int, float>();
        }

        internal Data _data;

        // Host helper: a new stream whose muscles all start at 0.
        public static AnimationStream Create(bool isHuman)
        {
            return new AnimationStream { _data = new Data { Human = isHuman } };
        }

        public bool isHumanStream { get { return _data.Human; } }

        public Vector3 velocity
        {
            get { return _data.Velocity; }
            set { _data.Velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return _data.AngularVelocity; }
            set { _data.AngularVelocity = value; }
        }

        public AnimationHumanStream AsHuman()
        {
            if (!_data.Human) throw new InvalidOperationException("Cannot create an AnimationHumanStream for a generic rig.");
            return new AnimationHumanStream { _data = _data };
        }
    }

    public struct AnimationHumanStream
    {
        internal AnimationStream.Data _data;

        public float GetMuscle(MuscleHandle muscle)
        {
            float v;
            return _data.Muscles.TryGetValue(muscle.Key, out v) ? v : 0f;
        }

        public void SetMuscle(MuscleHandle muscle, float value) { _data.Muscles[muscle.Key] = value; }

        public Vector3 bodyLocalPosition
        {
            get { return _data.BodyLocalPosition; }
            set { _data.BodyLocalPosition = value; }
        }

        public Quaternion bodyLocalRotation
        {
            get { return _data.BodyLocalRotation; }
            set { _data.BodyLocalRotation = value; }
        }
    }

    public struct AnimationScriptPlayable
    {
        private PlayableGraph? _graph;

        // The job is not kept: nothing evaluates a graph here.
        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0) where T : struct, IAnimationJob
        {
            if (!graph.IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            return new AnimationScriptPlayable { _graph = graph };
        }

        public bool IsValid() { return _graph != null && _graph.Value.IsValid(); }

        /// <summary>
        /// The new job data is dropped here; in Unity the next evaluation of the playable uses it.
        /// </summary>
        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob { }

        /// <summary>
        /// Ignored here; in Unity it decides whether the playable evaluates its inputs before
        /// running its job.
        /// </summary>
        public void SetProcessInputs(bool value) { }
    }

    public struct AnimationPlayableOutput
    {
        // An output records nothing: nothing evaluates a graph here.
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            return new AnimationPlayableOutput();
        }

        public void SetSourcePlayable(AnimationScriptPlayable value) { }
    }
}

namespace UnityEngine.Experimental.Animations
{
    using UnityEngine.Animations;

    public enum AnimationStreamSource
    {
        PreviousInputs = 1,
    }

    public static class AnimationPlayableOutputExtensions
    {
        /// <summary>
        /// Both are no-ops here; in Unity one sets the stream an output starts from, such as the
        /// previous outputs' values, and the other sets the order in which outputs are evaluated.
        /// </summary>
        public static void SetAnimationStreamSource(this AnimationPlayableOutput output, AnimationStreamSource streamSource) { }
        public static void SetSortingOrder(this AnimationPlayableOutput output, ushort sortingOrder) { }
    }
}
