/*
 * Xunit tests of ExtraHotkeysPlugin, each built fresh: field initializers create the HUD,
 * inventory screen and player, the constructor sends console output into log and then loads the
 * plug-in through Chainloader, and Dispose destroys them all, clears the console, menu and chat
 * flags and steps one last frame. Tests place items with Put, step frames with Frame.Step or
 * Press, and read results from item fields, from the HUD child ExtraHotkeys_SecondHotbar and from
 * ExtraHotkeyLabel children of grid slots. Parallel runs are off because the tests share static
 * state such as Player.m_localPlayer, Hud.instance, the held keys and the list of live behaviours.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the host as the example does: Hud, inventory screen and player set up, the plug-in loaded by the loader, frames stepped.
public class PluginTests : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly Hud hud = Hud.Create();
    private readonly InventoryGui gui = InventoryGui.Create();
    /// <summary>
    /// Not readonly, since SecondHotbarIsDroppedWithPlayerAndRebuilt replaces the player.
    /// </summary>
    private Player player = Player.Spawn();
    private readonly BaseUnityPlugin plugin;

    public PluginTests()
    {
        // Output is redirected before LoadPlugin, because the plug-in's Awake runs inside that
        // call and its load line must land in log.
        System.Console.SetOut(log);
        plugin = Chainloader.LoadPlugin(typeof(ExtraHotkeysPlugin).Assembly);
    }

    public void Dispose()
    {
        // Player.m_localPlayer is listed for a player spawned during the test. A destroyed part
        // compares equal to null and is skipped, and destroying the same object twice does
        // nothing.
        foreach (Component part in new Component[] { plugin, hud, gui, player, Player.m_localPlayer })
        {
            if (part != null)
            {
                UnityEngine.Object.Destroy(part.gameObject);
            }
        }

        Console.SetVisible(false);
        Menu.SetVisible(false);
        Chat.instance.SetFocus(false);
        // Leaves no key held, so a key held in one test's last frame cannot count as already down
        // in the next test's first frame.
        Frame.Step();
    }

    private ItemDrop.ItemData Put(int column, int row, int stack = 1, int maxStack = 1, bool equippable = false, float durability = 100f)
    {
        var item = new ItemDrop.ItemData { m_stack = stack, m_durability = durability };
        // Durability is used only below 100, and each icon is a new Sprite, so Assert.Same can
        // tell one item's icon from another's.
        item.m_shared = new ItemDrop.SharedData { m_maxStackSize = maxStack, m_equippable = equippable, m_useDurability = durability < 100f, m_icon = new Sprite() };
        player.GetInventory().AddItem(item, column, row);
        return item;
    }

    private static Transform SecondHotbar() => Hud.instance.transform.Find("ExtraHotkeys_SecondHotbar");

    private static Transform Slot(int i) => SecondHotbar().GetChild(i);

    private static GuiBar Bar(int i) => Slot(i).Find("durability").GetComponent<GuiBar>();

    private Transform GridSlot(int child) => gui.GetComponentsInChildren<InventoryGrid>(true)[0].m_gridRoot.GetChild(child);

    private static string Label(Transform slot) => slot.Find("ExtraHotkeyLabel")?.GetComponent<TMP_Text>().text;

    /// <summary>
    /// On the second frame Alt is already held and the number key goes down, so GetKeyDown is true
    /// for that key on that frame only.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Frame.Step(KeyCode.LeftAlt);
        Frame.Step(KeyCode.LeftAlt, key);
    }

    [Fact]
    public void LoadPatchesBothMethodsAndLogs()
    {
        Assert.Contains("[Info   :ExtraHotkeys] ExtraHotkeys v0.2.7 loaded", log.ToString());
        MethodInfo useHotbarItem = AccessTools.Method(typeof(Player), "UseHotbarItem");
        MethodInfo updateInventory = AccessTools.Method(typeof(InventoryGui), "UpdateInventory");
        Assert.Contains("com.example.extrahotkeys", Harmony.GetPatchInfo(useHotbarItem).Owners);
        Assert.Contains("com.example.extrahotkeys", Harmony.GetPatchInfo(updateInventory).Owners);
    }

    [Fact]
    public void AltNumberUsesRowOneItemOncePerPress()
    {
        ItemDrop.ItemData torch = Put(1, 1, stack: 5, maxStack: 50);
        Press(KeyCode.Alpha2);
        // A third frame with both keys still held is no new press, so the stack drops from 5 to 4
        // only once.
        Frame.Step(KeyCode.LeftAlt, KeyCode.Alpha2);
        Assert.Equal(4, torch.m_stack);
    }

    [Fact]
    public void AltNumberSuppressesNativeSlot()
    {
        ItemDrop.ItemData axe = Put(0, 0, equippable: true);
        Press(KeyCode.Alpha1);
        // Alpha1 alone would equip the row 0 axe through Player.Update; the axe stays unequipped,
        // so the native use was skipped.
        Assert.False(axe.m_equipped);
    }

    [Fact]
    public void SecondHotbarShowsRowOneSlots()
    {
        ItemDrop.ItemData torch = Put(0, 1, stack: 12, maxStack: 50);
        ItemDrop.ItemData sword = Put(1, 1, equippable: true);
        sword.m_equipped = true;
        player.m_equipQueue.Add(sword);
        Frame.Step();

        Assert.Contains("Native second hotbar created with 4 slots (v0.2.7).", log.ToString());
        // The native bar sits at y −40, so the second bar is 70 lower, and its slots are 70 apart,
        // the same as HotkeyBar's m_elementSpace.
        Assert.Equal(new Vector2(0f, -110f), SecondHotbar().GetComponent<RectTransform>().anchoredPosition);
        Assert.Equal(4, SecondHotbar().childCount);
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(new Vector3(i * 70f, 0f, 0f), Slot(i).localPosition);
            Assert.Equal("Alt+" + (i + 1), Slot(i).Find("binding").GetComponent<TMP_Text>().text);
        }

        Assert.Same(torch.GetIcon(), Slot(0).Find("icon").GetComponent<UnityEngine.UI.Image>().sprite);
        // Stack and max stack, 12 and 50. The sword has max stack 1, so its amount is hidden.
        Assert.Equal("12 / 50", Slot(0).Find("amount").GetComponent<TMP_Text>().text);
        Assert.True(Slot(1).Find("equiped").gameObject.activeSelf);
        Assert.True(Slot(1).Find("queued").gameObject.activeSelf);
        Assert.False(Slot(1).Find("amount").gameObject.activeSelf);
        Assert.False(Slot(2).Find("icon").gameObject.activeSelf);
    }

    [Fact]
    public void InventoryLabelsMarkSecondRow()
    {
        gui.Show();
        Frame.Step();
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal("Alt+" + (i + 1), Label(GridSlot(8 + i)));
            // The default font size 36 times 0.7 gives 25.2, compared to three decimal places.
            Assert.Equal(36f * 0.7f, GridSlot(8 + i).Find("ExtraHotkeyLabel").GetComponent<TMP_Text>().fontSize, 3);
        }
    }

    [Fact]
    public void UnloadRemovesPatchesAndBar()
    {
        ItemDrop.ItemData axe = Put(0, 0, equippable: true);
        Frame.Step();
        // Only the plug-in component is destroyed, not its object; Alpha1 then equips the axe
        // natively.
        UnityEngine.Object.Destroy(plugin);
        Press(KeyCode.Alpha1);
        Assert.True(axe.m_equipped);
        Assert.Null(SecondHotbar());
        gui.Show();
        Frame.Step();
        Assert.Null(Label(GridSlot(8)));
    }

    [Theory]
    [InlineData("inventory")]
    [InlineData("console")]
    [InlineData("chat")]
    [InlineData("no player")]
    public void BlockedHotkeysLeaveNativeSlotAlone(string blocker)
    {
        ItemDrop.ItemData torch = Put(0, 1, stack: 5, maxStack: 50);
        ItemDrop.ItemData axe = Put(0, 0, equippable: true);
        switch (blocker)
        {
            case "inventory": gui.Show(); break;
            case "console": Console.SetVisible(true); break;
            case "chat": Chat.instance.SetFocus(true); break;
            // The player object stays and its Update still runs, so in every case the plain Alpha1
            // equips the axe while the torch keeps its 5.
            default: Player.m_localPlayer = null; break;
        }

        Press(KeyCode.Alpha1);
        Assert.Equal(5, torch.m_stack);
        Assert.True(axe.m_equipped);
    }

    [Fact]
    public void EmptyCellAndOtherKeysGoNative()
    {
        ItemDrop.ItemData axe = Put(0, 0, equippable: true);
        ItemDrop.ItemData bow = Put(4, 0, equippable: true);
        ItemDrop.ItemData torch = Put(0, 1, stack: 5, maxStack: 50);
        // Columns 2 and 4 of row 1 are empty, so both presses fall through to the native hotbar:
        // column 2 of row 0 is empty and column 4 holds the bow.
        Press(KeyCode.Alpha3);
        Press(KeyCode.Alpha5);
        Frame.Step();
        // After an empty frame releases all keys, Alpha1 without Alt uses row 0 natively and
        // leaves the row 1 torch alone.
        Frame.Step(KeyCode.Alpha1);
        Assert.True(bow.m_equipped);
        Assert.True(axe.m_equipped);
        Assert.Equal(5, torch.m_stack);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SecondHotbarHidesWhileInventoryOrMenuOpen(bool inventory)
    {
        if (inventory)
        {
            gui.Show();
        }
        else
        {
            Menu.SetVisible(true);
        }

        Frame.Step();
        Assert.False(SecondHotbar().gameObject.activeSelf);
    }

    [Fact]
    public void DurabilityBarFollowsWear()
    {
        ItemDrop.ItemData sword = Put(0, 1, durability: 100f);
        // Put leaves m_useDurability false at 100, so it is set here; the second item, at 0, gets
        // it from Put.
        sword.m_shared.m_useDurability = true;
        Put(1, 1, durability: 0f);
        Frame.Step();
        Assert.False(Bar(0).gameObject.activeSelf);
        Color original = Bar(0).m_color;

        bool red = false, clear = false;
        // Over eight frames, 0.8 seconds at 0.1 each, the broken item's bar keeps value 1 and must
        // be seen both red and fully transparent.
        for (int frame = 0; frame < 8; frame++)
        {
            Frame.Step();
            Assert.Equal(1f, Bar(1).m_value);
            red |= Bar(1).m_color == Color.red;
            clear |= Bar(1).m_color == new Color(0f, 0f, 0f, 0f);
        }

        Assert.True(red && clear);
        Bar(0).SetColor(Color.red);
        sword.m_durability = 50f;
        Frame.Step();
        Assert.True(Bar(0).gameObject.activeSelf);
        Assert.Equal(0.5f, Bar(0).m_value);
        // At 50 of a max 100 the bar shows 0.5, and the red set by hand is replaced by the colour
        // read before.
        Assert.Equal(original, Bar(0).m_color);
    }

    [Fact]
    public void LabelsRepeatWithoutDuplicatesAndLeaveColumnsFourToSevenBare()
    {
        // A stray label is placed under grid child 12, column 4 of the second row, before the
        // screen is first shown.
        GameObject stray = new GameObject("ExtraHotkeyLabel", typeof(RectTransform), typeof(TMP_Text));
        stray.transform.SetParent(GridSlot(12), false);
        gui.Show();
        Frame.Step();
        // Two frames run the inventory update twice; slot 8 must still hold exactly one label.
        Frame.Step();
        Assert.Single(GridSlot(8).GetComponentsInChildren<TMP_Text>(true), t => t.gameObject.name == "ExtraHotkeyLabel");
        Assert.Equal(36f * 0.7f, GridSlot(8).Find("ExtraHotkeyLabel").GetComponent<TMP_Text>().fontSize, 3);
        // The result is null rather than the stray's empty text, so the stray label is gone.
        Assert.Null(Label(GridSlot(12)));
    }

    [Fact]
    public void SecondHotbarIsDroppedWithPlayerAndRebuilt()
    {
        Frame.Step();
        Transform first = SecondHotbar();
        UnityEngine.Object.Destroy(player.gameObject);
        // Destroy acts at once, so one frame later the bar is absent; after a new player spawns,
        // the next frame builds a new bar object.
        Frame.Step();
        Assert.Null(SecondHotbar());
        player = Player.Spawn();
        Frame.Step();
        Assert.NotNull(SecondHotbar());
        Assert.NotSame(first, SecondHotbar());
    }
}
