// Plain stand-in for the game (Valheim): only the members the add-on uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    // No translation table: $tokens are returned unchanged.
    public string Localize(string text) => text;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public string m_lastMessage;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool ignoreLimit = false, bool priority = false)
    {
        // Only the last text is kept: nothing is shown, queued or counted, and the type, amount,
        // icon and flags are ignored, while the game puts the message on its HUD.
        m_lastMessage = text;
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, int> Pressed = new Dictionary<string, int>();

    // Host call: the button goes down in the next frame the host steps, and only in that frame.
    public static void Press(string name) { Pressed[name] = Time.frameCount + 1; }

    /// <summary>
    /// No key or controller input is read here: only a name passed to Press counts, whereas the
    /// game reads the player's bound input.
    /// </summary>
    public static bool GetButtonDown(string name) => Pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;
}

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            var stack = new Stack<Transform>();
            stack.Push(aParent);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t != aParent && t.name == aName) return t;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            if (t != aParent && t.name == aName) return t;
            for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
        }
        return null;
    }

    // The stand-in draws nothing on a screen, so a panel is never off it: nothing to clamp.
    public static void ClampUIToScreen(RectTransform transform)
    {
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;

    private bool m_visible;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;

    private void Awake()
    {
        instance = this;
        var player = new GameObject("Player", typeof(RectTransform));
        player.transform.SetParent(transform, false);
        m_player = (RectTransform)player.transform;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
        SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null)
        {
            m_dragGo = new GameObject("DragItem");
            m_dragGo.transform.SetParent(transform, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanRepair(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
    }
}

public class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;
    private static UITooltip m_current;

    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip == null)
        {
            if (m_tooltipPrefab != null)
            {
                m_tooltip = Instantiate(m_tooltipPrefab);
            }
            else
            {
                m_tooltip = new GameObject("UITooltip", typeof(RectTransform));
                var bkg = new GameObject("Bkg", typeof(RectTransform));
                bkg.transform.SetParent(m_tooltip.transform, false);
                // The game's tooltip panel stacks topic and text with a vertical layout group.
                bkg.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
                var topic = new GameObject("Topic", typeof(RectTransform), typeof(TextMeshProUGUI));
                topic.transform.SetParent(bkg.transform, false);
                var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                text.transform.SetParent(bkg.transform, false);
            }
        }
        m_current = this;
        UpdateTextElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        Transform topic = Utils.FindChild(m_tooltip.transform, "Topic");
        if (topic != null) topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        Transform text = Utils.FindChild(m_tooltip.transform, "Text");
        if (text != null) text.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }
}
