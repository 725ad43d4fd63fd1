// Plain stand-in for the engine's UI, events and event-system namespaces: only the members the add-on uses.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { _calls.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction call in _calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable() { current = this; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        /// <summary>
        /// The event system argument is dropped here, unlike the engine, where the event data keeps
        /// it as its owning event system.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IScrollHandler
    {
        void OnScroll(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>
    /// This Button has no pointer handling, so onClick runs only through an explicit Invoke, unlike
    /// the engine's Button, which invokes it on a left click while interactable.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class LayoutElement : UIBehaviour
    {
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; } = Vector2.zero;
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>
    /// Only settings are held here: nothing scrolls, drags or moves the content, unlike the
    /// engine's ScrollRect.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        // Nothing is laid out here, so a rebuild has no effect.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public static class LayoutUtility
    {
        // Preferred height from the values held: a LayoutElement's preferred (or min) height wins,
        // otherwise layout groups add up their active children, a text counts one line per row,
        // and anything else is 0.
        public static float GetPreferredHeight(RectTransform rect)
        {
            return Height(rect);
        }

        private static float Height(Transform t)
        {
            LayoutElement le = t.GetComponent<LayoutElement>();
            if (le != null && (le.preferredHeight >= 0f || le.minHeight >= 0f)) return Mathf.Max(le.minHeight, le.preferredHeight);
            LayoutGroup g = t.GetComponent<LayoutGroup>();
            if (g != null)
            {
                List<float> hs = new List<float>();
                for (int i = 0; i < t.childCount; i++)
                    if (t.GetChild(i).gameObject.activeSelf) hs.Add(Height(t.GetChild(i)));
                float body = 0f;
                if (g is VerticalLayoutGroup)
                {
                    foreach (float h in hs) body += h;
                    if (hs.Count > 1) body += ((VerticalLayoutGroup)g).spacing * (hs.Count - 1);
                }
                else if (g is GridLayoutGroup)
                {
                    GridLayoutGroup grid = (GridLayoutGroup)g;
                    int cols = grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? Mathf.Max(1, grid.constraintCount) : 1;
                    int rows = (hs.Count + cols - 1) / cols;
                    if (rows > 0) body = rows * grid.cellSize.y + (rows - 1) * grid.spacing.y;
                }
                else foreach (float h in hs) body = Mathf.Max(body, h);
                return body + g.padding.top + g.padding.bottom;
            }
            TMPro.TMP_Text text = t.GetComponent<TMPro.TMP_Text>();
            if (text != null) return text.fontSize * 1.2f * ((text.text ?? "").Split('\n').Length);
            return 0f;
        }
    }
}
