// The example host: sets up the game's objects from the stand-ins, loads the plug-in as the loader does,
// then runs one frame per line of standard input and prints what the game shows. See README.md for the lines.
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Each of these calls sets its class's static instance in Awake, so Hud.instance,
// InventoryGui.instance and Player.m_localPlayer are all set before LoadPlugin adds the plug-in
// class and runs its Awake.
Hud hud = Hud.Create();
InventoryGui gui = InventoryGui.Create();
Player.Spawn();
BaseUnityPlugin plugin = Chainloader.LoadPlugin(Assembly.Load("ExtraHotkeys"));

string line;

while ((line = System.Console.ReadLine()) != null)
{
    // Runs of spaces give no empty words, and an empty line gives no words at all.
    string[] words = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

    try
    {
        // Commands match on their first two words only, so "inventory open now" also opens the
        // inventory. Each case ends in continue, which skips Print, so a command changes state
        // without stepping a frame and shows only in the next printed frame.
        switch (string.Join(" ", words.Take(2)))
        {
            case "inventory open": gui.Show(); continue;
            case "inventory close": gui.Hide(); continue;
            case "console open": Console.SetVisible(true); continue;
            case "console close": Console.SetVisible(false); continue;
            case "menu open": Menu.SetVisible(true); continue;
            case "menu close": Menu.SetVisible(false); continue;
            case "chat on": Chat.instance.SetFocus(true); continue;
            case "chat off": Chat.instance.SetFocus(false); continue;
            // With no local player this throws a NullReferenceException, which the catch reports
            // as an unusable line.
            case "player remove": Object.Destroy(Player.m_localPlayer.gameObject); continue;
            case "player spawn": Player.Spawn(); continue;
            // A second unload does nothing, since Destroy ignores an object that is already
            // destroyed.
            case "unload": Object.Destroy(plugin.gameObject); continue;
        }

        // For example "put 0 1 torch 12 50 0 0 plain" puts 12 torches of a max 50 at column 0, row
        // 1, with no durability use and not equippable. "equip" and "queued" make the item
        // equippable, and any other last word throws FormatException. Too few words throw
        // IndexOutOfRangeException, and both end in the catch.
        if (words.FirstOrDefault() == "put")
        {
            // put column row name stack maxStack durability maxDurability plain|equip|queued
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = int.Parse(words[4]), m_durability = float.Parse(words[6]) };
            item.m_shared = new ItemDrop.SharedData
            {
                m_icon = new Sprite { name = words[3] },
                m_maxStackSize = int.Parse(words[5]),
                m_maxDurability = float.Parse(words[7]),
                m_useDurability = float.Parse(words[7]) > 0f,
                m_equippable = new[] { "equip", "queued", "plain" }.ToList().IndexOf(words[8]) switch { -1 => throw new System.FormatException(), 2 => false, _ => true }
            };
            // Replaces whatever is in that cell; the player's inventory is 8 by 4, so coordinates
            // outside it throw.
            Player.m_localPlayer.GetInventory().AddItem(item, int.Parse(words[1]), int.Parse(words[2]));

            if (words[8] == "queued")
            {
                Player.m_localPlayer.m_equipQueue.Add(item);
            }

            continue;
        }

        if (words.FirstOrDefault() == "take")
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // An empty cell gives null, and removing null leaves every cell as it was.
            inventory.RemoveItem(inventory.GetItemAt(int.Parse(words[1]), int.Parse(words[2])));
            continue;
        }

        // Every word must be a KeyCode name such as LeftAlt or Alpha2, or First throws. The keys
        // are held for this one frame only, so the same key on two lines in a row counts as one
        // press, and an empty line steps a frame with no key held.
        Frame.Step(words.Select(word => System.Enum.GetValues<KeyCode>().First(key => key.ToString() == word)).ToArray());
    }
    catch (System.Exception)
    {
        System.Console.WriteLine("unknown or unusable line: " + line);
        continue;
    }

    Print();
}

void Print()
{
    System.Console.WriteLine("frame at time " + Time.time.ToString("0.0"));

    // Only rows 0 and 1 of the four inventory rows are printed.
    for (int row = 0; row < 2; row++)
    {
        string[] cells = Enumerable.Range(0, 8).Select(column =>
        {
            ItemDrop.ItemData item = Player.m_localPlayer?.GetInventory().GetItemAt(column, row);
            return item == null ? "-" : item.GetIcon().name + " x" + item.m_stack + (item.m_equipped ? " equipped" : "");
        }).ToArray();
        System.Console.WriteLine(Player.m_localPlayer == null ? "  no local player" : "  row " + row + ": " + string.Join(" | ", cells));
    }

    Transform bar = hud.transform.Find("ExtraHotkeys_SecondHotbar");
    System.Console.WriteLine(bar == null ? "  second hotbar: absent" : bar.gameObject.activeSelf ? "  second hotbar:" : "  second hotbar: hidden");

    // The loop condition lists no slots when the bar is absent or hidden.
    for (int i = 0; bar != null && bar.gameObject.activeSelf && i < bar.childCount; i++)
    {
        Transform slot = bar.GetChild(i);
        Image icon = slot.Find("icon").GetComponent<Image>();
        TMP_Text amount = slot.Find("amount").GetComponent<TMP_Text>();
        GuiBar durability = slot.Find("durability").GetComponent<GuiBar>();
        System.Console.WriteLine(
            "    " + slot.gameObject.name + (slot.gameObject.activeSelf ? "" : " (inactive)") +
            " binding \"" + slot.Find("binding").GetComponent<TMP_Text>().text + "\"" +
            " icon " + (icon.gameObject.activeSelf ? icon.sprite?.name : "-") +
            " amount " + (amount.gameObject.activeSelf ? "\"" + amount.text + "\"" : "-") +
            (slot.Find("equiped").gameObject.activeSelf ? " equipped" : "") +
            (slot.Find("queued").gameObject.activeSelf ? " queued" : "") +
            (durability.gameObject.activeSelf ? " durability " + durability.m_value.ToString("0.##") + " colour " + durability.m_color : ""));
    }

    if (InventoryGui.IsVisible())
    {
        Transform root = InventoryGrid().m_gridRoot;
        // Children 8 to 15 are the grid's second row, because the grid holds its 32 slots in
        // order, eight to a row.
        string[] labels = Enumerable.Range(8, 8).Select(child =>
        {
            TMP_Text label = root.GetChild(child).Find("ExtraHotkeyLabel")?.GetComponent<TMP_Text>();
            return label == null ? "-" : "\"" + label.text + "\" " + label.fontSize.ToString("0.#");
        }).ToArray();
        System.Console.WriteLine("  inventory grid, second row labels: " + string.Join(" | ", labels));
    }
}

InventoryGrid InventoryGrid() => gui.GetComponentsInChildren<InventoryGrid>(true).First();
