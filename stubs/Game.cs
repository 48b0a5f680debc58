// Stand-in for the game: items, inventory, player, HUD hotkey bar, inventory screen, console, menu and chat, in their plainest form.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop
{
    public class SharedData
    {
        public Sprite m_icon;
        public int m_maxStackSize = 1;
        public bool m_useDurability;
        public float m_maxDurability = 100f;
        public bool m_equippable;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;

        public Sprite GetIcon() => m_shared.m_icon;

        public float GetMaxDurability() => m_shared.m_maxDurability;

        public float GetDurabilityPercentage() => m_durability / GetMaxDurability();
    }
}

/// <summary>
/// A width×height grid of items, addressed by column then row.
/// </summary>
public class Inventory
{
    private readonly ItemDrop.ItemData[,] m_items;

    public Inventory(int width, int height)
    {
        m_items = new ItemDrop.ItemData[width, height];
    }

    /// <summary>
    /// An empty cell gives null. A cell outside the grid throws IndexOutOfRangeException in this
    /// stub, whereas the game's inventory searches its items and returns null.
    /// </summary>
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_items[x, y];

    public void AddItem(ItemDrop.ItemData item, int x, int y) => m_items[x, y] = item;

    public void RemoveItem(ItemDrop.ItemData item)
    {
        for (int x = 0; x < m_items.GetLength(0); x++)
        {
            for (int y = 0; y < m_items.GetLength(1); y++)
            {
                if (m_items[x, y] == item)
                {
                    m_items[x, y] = null;
                }
            }
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public readonly List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();
    private readonly Inventory m_inventory = new Inventory(8, 4);

    /// <summary>
    /// Creates a player, which becomes the local player.
    /// </summary>
    public static Player Spawn() => new GameObject("Player").AddComponent<Player>();

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    // The game's own hotbar keys: number keys 1–8 going down use hotbar slots 1–8.
    private void Update()
    {
        for (int index = 1; index <= 8; index++)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1 + index - 1))
            {
                UseHotbarItem(index);
            }
        }
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Contains(item);

    /// <summary>
    /// An equippable item is equipped or unequipped; any other is consumed by one.
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_equippable)
        {
            item.m_equipped = !item.m_equipped;
        }
        else if (--item.m_stack <= 0)
        {
            inventory.RemoveItem(item);
        }
    }

    /// <summary>
    /// Uses the item in row 0 at column index − 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);

        if (item != null)
        {
            UseItem(m_inventory, item, false);
        }
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Builds the HUD with its hotkey bar at (0, −40): an element prefab and eight native slots made from it.
    /// </summary>
    public static Hud Create()
    {
        Hud hud = new GameObject("hud").AddComponent<Hud>();
        GameObject barObject = new GameObject("HotKeyBar", typeof(RectTransform), typeof(HotkeyBar));
        barObject.transform.SetParent(hud.transform, false);
        barObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -40f);

        HotkeyBar bar = barObject.GetComponent<HotkeyBar>();
        bar.m_elementPrefab = HotkeyBar.CreateElement();

        for (int i = 0; i < 8; i++)
        {
            GameObject element = Object.Instantiate(bar.m_elementPrefab, barObject.transform, false);
            element.transform.localPosition = new Vector3(i * bar.m_elementSpace, 0f, 0f);
            element.transform.Find("binding").GetComponent<TMP_Text>().text = (i + 1).ToString();
        }

        return hud;
    }
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;

    /// <summary>
    /// The slot element: a framed button with its binding, icon, amount, marks and durability bar.
    /// </summary>
    internal static GameObject CreateElement()
    {
        GameObject element = new GameObject("HotkeyElement", typeof(RectTransform), typeof(Image), typeof(CanvasGroup), typeof(Button));
        element.GetComponent<Image>().sprite = new Sprite { name = "slot" };

        (string, System.Type)[] parts =
        {
            ("binding", typeof(TMP_Text)), ("icon", typeof(Image)), ("amount", typeof(TMP_Text)), ("equiped", typeof(Image)),
            ("queued", typeof(Image)), ("selected", typeof(Image)), ("durability", typeof(GuiBar))
        };

        foreach ((string name, System.Type type) in parts)
        {
            new GameObject(name, typeof(RectTransform), type).transform.SetParent(element.transform, false);
        }

        return element;
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public Color m_color = new Color(0.9f, 0.6f, 0.1f, 1f);
    private Color m_originalColor;

    private void Awake() => m_originalColor = m_color;

    public void SetValue(float value) => m_value = value;

    public void SetColor(Color color) => m_color = color;

    public void ResetColor() => m_color = m_originalColor;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private InventoryGrid m_playerGrid;
    private bool m_shown;

    public static bool IsVisible() => instance != null && instance.m_shown;

    public void Show() => m_shown = true;

    public void Hide() => m_shown = false;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (m_shown)
        {
            UpdateInventory();
        }
    }

    // Writes the hotbar numbers into the first row's binding texts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateInventory()
    {
        for (int i = 0; i < 8; i++)
        {
            m_playerGrid.m_gridRoot.GetChild(i).Find("binding").GetComponent<TMP_Text>().text = (i + 1).ToString();
        }
    }

    /// <summary>
    /// Builds the inventory screen with a player grid of 32 slots, eight a row, each with a binding text.
    /// </summary>
    public static InventoryGui Create()
    {
        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.m_playerGrid = new GameObject("PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        gui.m_playerGrid.transform.SetParent(gui.transform, false);
        gui.m_playerGrid.m_gridRoot = new GameObject("GridRoot", typeof(RectTransform)).GetComponent<RectTransform>();
        gui.m_playerGrid.m_gridRoot.SetParent(gui.m_playerGrid.transform, false);

        for (int i = 0; i < 32; i++)
        {
            GameObject slot = new GameObject("slot", typeof(RectTransform));
            slot.transform.SetParent(gui.m_playerGrid.m_gridRoot, false);
            new GameObject("binding", typeof(RectTransform), typeof(TMP_Text)).transform.SetParent(slot.transform, false);
        }

        return gui;
    }
}

public class Console
{
    private static bool visible;

    public static bool IsVisible() => visible;

    public static void SetVisible(bool value) => visible = value;
}

public class Menu
{
    private static bool visible;

    public static bool IsVisible() => visible;

    public static void SetVisible(bool value) => visible = value;
}

public class Chat
{
    public static Chat instance = new Chat();
    private bool m_focus;

    public bool HasFocus() => m_focus;

    public void SetFocus(bool focus) => m_focus = focus;
}
