// Plain stand-in for the rest of the game engine (UnityEngine): time and the frame loop, screen,
// art assets, renderers, colliders, the animator and the canvas. Only the members the add-on uses.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }

    public class Sprite : Object
    {
        /// <summary>
        /// Never set, so it is always null in this stub, unlike Unity, where a sprite returns the
        /// texture it draws from.
        /// </summary>
        public Texture2D texture { get; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public class Rigidbody : Component { }

    public class Avatar : Object
    {
        public bool isHuman { get; set; } = true;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand
    }

    public struct AnimatorStateInfo
    {
        public int tagHash { get; internal set; }
        public int fullPathHash { get; internal set; }
    }

    public struct AnimatorTransitionInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    // The animator plays no clips: the host sets the state it is in and the bones it maps.
    public class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
        private AnimatorStateInfo _current, _next;
        private bool _inTransition;
        private AnimatorTransitionInfo _transition;

        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        public bool isHuman { get { return avatar != null && avatar.isHuman; } }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        /// <summary>
        /// The value is the .NET string hash, not Unity's own hash, so it does not match hashes
        /// computed by Unity for the same name.
        /// </summary>
        public static int StringToHash(string name) { return name.GetHashCode(); }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            Transform t;
            return _bones.TryGetValue(humanBoneId, out t) ? t : null;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return _current; }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return _next; }
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) { return _transition; }
        public bool IsInTransition(int layerIndex) { return _inTransition; }

        // Host calls: map a bone, and put the animator in a state with a tag.
        public void SetBone(HumanBodyBones bone, Transform t) { _bones[bone] = t; }

        public void SetState(string state, string tag)
        {
            _current = new AnimatorStateInfo { fullPathHash = StringToHash(state), tagHash = StringToHash(tag) };
            _next = default(AnimatorStateInfo);
            _inTransition = false;
        }

        // Host call: a blend from the current state into another, at a point of the blend (0..1).
        public void SetTransition(string state, string tag, float normalizedTime)
        {
            _next = new AnimatorStateInfo { fullPathHash = StringToHash(state), tagHash = StringToHash(tag) };
            _transition = new AnimatorTransitionInfo { fullPathHash = _current.fullPathHash ^ _next.fullPathHash, normalizedTime = normalizedTime };
            _inTransition = true;
        }
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// There is no time scale in this stub, so unscaledTime always equals time.
        /// </summary>
        public static float unscaledTime { get { return time; } }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
    }

    // Host side: one engine frame. Start runs once before a behaviour's first Update; then
    // Update, the coroutines that are due, and LateUpdate, for every active and enabled behaviour.
    public static class Frame
    {
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            List<MonoBehaviour> live = Lifecycle.All.FindAll(m => !Object.IsNull(m) && m._awake && m.isActiveAndEnabled);
            foreach (MonoBehaviour m in live)
                if (!m._started && !Object.IsNull(m)) { m._started = true; Lifecycle.Call(m, "Start"); }
            foreach (MonoBehaviour m in live) if (!Object.IsNull(m) && m.isActiveAndEnabled) Lifecycle.Call(m, "Update");
            // Coroutines run only for behaviours that were active and enabled when the frame
            // began; in Unity a disabled behaviour's coroutines keep running until its object is
            // deactivated or destroyed.
            foreach (MonoBehaviour m in live)
            {
                if (Object.IsNull(m)) continue;
                foreach (Coroutine c in m._routines.ToArray())
                    if (c.Ready && !c.MoveNext()) m._routines.Remove(c);
            }
            foreach (MonoBehaviour m in live) if (!Object.IsNull(m) && m.isActiveAndEnabled) Lifecycle.Call(m, "LateUpdate");
            Lifecycle.All.RemoveAll(m => Object.IsNull(m));
        }
    }
}
