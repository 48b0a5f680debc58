/*
 * Adds four extra item hotkeys, Left Alt plus 1–4, that use the items in columns 0–3 of inventory
 * row 1. Each frame Update fires those keys, then UpdateSecondHotbar builds a copy of the native
 * hotbar from its element prefab on first need, keeps it below the original and refreshes it from
 * the same four cells. A Harmony prefix on Player.UseHotbarItem stops the native slot for the same
 * Alt+number press. A postfix on InventoryGui.UpdateInventory adds matching labels to the
 * inventory grid. The per-slot UI references are shared arrays that are dropped and rebuilt
 * whenever the local player is gone.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[BepInPlugin("com.example.extrahotkeys", "ExtraHotkeys", "0.2.7")]
public class ExtraHotkeysPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Created in Awake and used in OnDestroy to remove only this plugin's patches.
    /// </summary>
    private Harmony harmony;
    private GameObject secondHotbar;
    /// <summary>
    /// The native bar used as template: its prefab, spacing, rect and slot look are copied. Null
    /// means the second bar is not built.
    /// </summary>
    private HotkeyBar originalHotbar;
    private RectTransform originalRect;
    private RectTransform secondRect;

    /// <summary>
    /// Parallel per-slot arrays indexed 0–3, filled together in CreateSecondHotbar and read in
    /// UpdateSlot. A null slots[i] marks the whole entry as unbuilt.
    /// </summary>
    private readonly GameObject[] slots = new GameObject[ExtraSlotCount];
    private readonly Image[] icons = new Image[ExtraSlotCount];
    /// <summary>
    /// Typed as Component because the bar type is matched by its runtime type name and driven only
    /// through reflection in InvokeGuiBar.
    /// </summary>
    private readonly Component[] durability = new Component[ExtraSlotCount];
    private readonly TMP_Text[] amounts = new TMP_Text[ExtraSlotCount];
    private readonly TMP_Text[] bindings = new TMP_Text[ExtraSlotCount];
    private readonly GameObject[] equipped = new GameObject[ExtraSlotCount];
    private readonly GameObject[] queued = new GameObject[ExtraSlotCount];
    private readonly GameObject[] selected = new GameObject[ExtraSlotCount];

    private const int ExtraSlotCount = 4;
    /// <summary>
    /// Index i matches inventory column i. HotbarPatch reaches it from the native 1-based hotbar
    /// index by subtracting one.
    /// </summary>
    private static readonly KeyCode[] NumberKeys =
    {
        KeyCode.Alpha1,
        KeyCode.Alpha2,
        KeyCode.Alpha3,
        KeyCode.Alpha4
    };

    /// <summary>
    /// PatchAll applies every HarmonyPatch class in this assembly, here the two nested patch
    /// classes.
    /// </summary>
    private void Awake()
    {
        harmony = new Harmony("com.example.extrahotkeys");
        harmony.PatchAll();

        Logger.LogInfo("ExtraHotkeys v0.2.7 loaded");
    }

    /// <summary>
    /// Only LeftAlt is checked, so right Alt does nothing. GetKeyDown is true only on the frame of
    /// the press, so holding Alt+2 uses the item once.
    /// </summary>
    private void Update()
    {
        if (CanUseHotkeys() && Input.GetKey(KeyCode.LeftAlt))
        {
            for (int i = 0; i < NumberKeys.Length; i++)
            {
                if (Input.GetKeyDown(NumberKeys[i]))
                {
                    UseInventorySlot(i);
                }
            }
        }

        // Runs every frame even when hotkeys are blocked, since the bar handles its own visibility
        // and teardown.
        UpdateSecondHotbar();
    }

    /// <summary>
    /// Shared by Update and HotbarPatch, so native keys are swallowed only in the cases where the
    /// plugin acts itself. Returns false while there is no local player, the inventory or console
    /// is open, or chat has focus.
    /// </summary>
    private static bool CanUseHotkeys()
    {
        if (Player.m_localPlayer == null)
        {
            return false;
        }

        if (InventoryGui.IsVisible())
        {
            return false;
        }

        if (Console.IsVisible())
        {
            return false;
        }

        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return false;
        }

        return true;
    }

    private static void UseInventorySlot(int slot)
    {
        Player player = Player.m_localPlayer;

        if (player == null)
        {
            return;
        }

        Inventory inventory = player.GetInventory();

        if (inventory == null)
        {
            return;
        }

        // GetItemAt takes column then row, so slot 2 reads column 2 of row 1. An empty cell yields
        // null and the key press is ignored.
        ItemDrop.ItemData item = inventory.GetItemAt(slot, 1);

        if (item != null)
        {
            player.UseItem(inventory, item, false);
        }
    }

    /// <summary>
    /// Runs after each InventoryGui.UpdateInventory, so it must be repeatable: an existing label is
    /// found by name and rewritten instead of cloned again. It assumes children in row-major order
    /// with eight per row, so children 8–15 form the second row.
    /// </summary>
    private static void AddInventoryLabels(InventoryGrid grid)
    {
        if (grid == null || grid.m_gridRoot == null)
        {
            return;
        }

        Transform root = grid.m_gridRoot.transform;

        if (root.childCount < 16)
        {
            return;
        }

        Transform sourceBinding = null;

        // The first binding text in the first row that carries a TMP_Text becomes the template for
        // the labels.
        for (int i = 0; i < 8; i++)
        {
            Transform binding = root.GetChild(i).Find("binding");

            if (binding != null && binding.GetComponent<TMP_Text>() != null)
            {
                sourceBinding = binding;
                break;
            }
        }

        if (sourceBinding == null)
        {
            return;
        }

        TMP_Text source = sourceBinding.GetComponent<TMP_Text>();
        RectTransform sourceRect = sourceBinding.GetComponent<RectTransform>();

        for (int i = 0; i < 8; i++)
        {
            Transform slot = root.GetChild(8 + i);
            Transform labelTransform = slot.Find("ExtraHotkeyLabel");

            // Columns 4–7 of the second row have no hotkey, so any label found there is removed.
            if (i >= ExtraSlotCount)
            {
                if (labelTransform != null)
                {
                    UnityEngine.Object.Destroy(labelTransform.gameObject);
                }

                continue;
            }

            if (labelTransform == null)
            {
                GameObject clone = UnityEngine.Object.Instantiate(sourceBinding.gameObject, slot, false);
                clone.name = "ExtraHotkeyLabel";
                labelTransform = clone.transform;
            }

            TMP_Text label = labelTransform.GetComponent<TMP_Text>();
            RectTransform rect = labelTransform.GetComponent<RectTransform>();

            if (label == null || rect == null || sourceRect == null)
            {
                continue;
            }

            label.text = "Alt+" + (i + 1);
            label.enabled = true;
            label.raycastTarget = false;
            // Scaled from the template rather than from the label's own size, so repeated calls
            // keep it at 70% instead of shrinking it each time.
            label.fontSize = source.fontSize * 0.7f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.enableAutoSizing = false;
            label.margin = Vector4.zero;

            // Pins the label to the slot's top-left corner, 8 units right and 5 down, in a 54×22
            // box.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(8f, -5f);
            rect.sizeDelta = new Vector2(54f, 22f);
            rect.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Returns with secondHotbar still null when there is no Hud or no usable HotkeyBar yet;
    /// UpdateSecondHotbar then retries on the next frame.
    /// </summary>
    private void CreateSecondHotbar()
    {
        Hud hud = Hud.instance;

        if (hud == null)
        {
            return;
        }

        // Passing true includes inactive children. The first bar that has an element prefab is
        // taken.
        HotkeyBar[] hotbars = hud.GetComponentsInChildren<HotkeyBar>(true);
        originalHotbar = null;

        foreach (HotkeyBar candidate in hotbars)
        {
            if (candidate != null && candidate.m_elementPrefab != null)
            {
                originalHotbar = candidate;
                break;
            }
        }

        if (originalHotbar == null)
        {
            return;
        }

        originalRect = originalHotbar.GetComponent<RectTransform>();

        if (originalRect == null)
        {
            return;
        }

        // Parented beside the original with its anchors, pivot, size and scale copied, so an
        // anchoredPosition offset from the original's places it relative to the same point.
        secondHotbar = new GameObject("ExtraHotkeys_SecondHotbar", typeof(RectTransform));
        secondHotbar.transform.SetParent(originalRect.parent, false);

        secondRect = secondHotbar.GetComponent<RectTransform>();
        secondRect.anchorMin = originalRect.anchorMin;
        secondRect.anchorMax = originalRect.anchorMax;
        secondRect.pivot = originalRect.pivot;
        secondRect.sizeDelta = originalRect.sizeDelta;
        secondRect.localScale = originalRect.localScale;

        for (int i = 0; i < ExtraSlotCount; i++)
        {
            GameObject slot = UnityEngine.Object.Instantiate(originalHotbar.m_elementPrefab, secondHotbar.transform, false);
            slot.name = "ExtraHotkeySlot_" + (i + 1);
            // Slots are laid out along x by the native spacing: with an m_elementSpace of 70 they
            // sit at 0, 70, 140 and 210.
            slot.transform.localPosition = new Vector3(i * originalHotbar.m_elementSpace, 0f, 0f);

            slots[i] = slot;

            // The prefab must contain children named binding, icon, amount, equiped, queued,
            // selected and durability, looked up by these exact names.
            bindings[i] = slot.transform.Find("binding").GetComponent<TMP_Text>();
            icons[i] = slot.transform.Find("icon").GetComponent<Image>();
            amounts[i] = slot.transform.Find("amount").GetComponent<TMP_Text>();
            equipped[i] = slot.transform.Find("equiped").gameObject;
            queued[i] = slot.transform.Find("queued").gameObject;
            selected[i] = slot.transform.Find("selected").gameObject;

            Transform durabilityTransform = slot.transform.Find("durability");

            // Matches the component by its type name, so no compile-time reference to that type is
            // needed.
            foreach (Component component in durabilityTransform.GetComponents<Component>())
            {
                if (component != null && component.GetType().Name == "GuiBar")
                {
                    durability[i] = component;
                    break;
                }
            }

            RectTransform bindingRect = bindings[i].GetComponent<RectTransform>();

            if (bindingRect != null)
            {
                bindingRect.anchorMin = new Vector2(0f, 1f);
                bindingRect.anchorMax = new Vector2(0f, 1f);
                bindingRect.pivot = new Vector2(0f, 1f);
                bindingRect.anchoredPosition = new Vector2(8f, -3f);
                bindingRect.sizeDelta = new Vector2(54f, 22f);
                bindingRect.localScale = Vector3.one;
            }

            bindings[i].text = "Alt+" + (i + 1);

            // Multiplied in place; this happens once per slot because each slot is a fresh prefab
            // instance.
            bindings[i].fontSize *= 0.7f;
            bindings[i].textWrappingMode = TextWrappingModes.NoWrap;
            bindings[i].overflowMode = TextOverflowModes.Overflow;
            bindings[i].alignment = TextAlignmentOptions.TopLeft;
            bindings[i].enableAutoSizing = false;
            bindings[i].margin = Vector4.zero;
            bindings[i].raycastTarget = false;

            Button button = slot.GetComponent<Button>();

            if (button != null)
            {
                button.interactable = true;
                button.onClick.RemoveAllListeners();
            }

            // Also forced off every frame in UpdateSlot.
            selected[i].SetActive(false);
        }

        Logger.LogInfo("Native second hotbar created with 4 slots (v0.2.7).");
    }

    /// <summary>
    /// Called every frame while the bar is visible, so changes to the native slot's sprite, tint,
    /// material or alpha show on the clones. The reference is the first child of the native bar
    /// that has a binding child. If there is none, the clones are left as they are.
    /// </summary>
    private void MatchNativeSlotAppearance()
    {
        if (originalHotbar == null)
        {
            return;
        }

        Transform originalRoot = originalHotbar.transform;

        for (int i = 0; i < ExtraSlotCount; i++)
        {
            if (slots[i] == null)
            {
                continue;
            }

            Transform originalSlot = null;

            for (int child = 0; child < originalRoot.childCount; child++)
            {
                Transform candidate = originalRoot.GetChild(child);

                if (candidate.Find("binding") != null)
                {
                    originalSlot = candidate;
                    break;
                }
            }

            if (originalSlot == null)
            {
                return;
            }

            Image originalImage = originalSlot.GetComponent<Image>();
            Image cloneImage = slots[i].GetComponent<Image>();

            if (originalImage != null && cloneImage != null)
            {
                cloneImage.sprite = originalImage.sprite;
                cloneImage.color = originalImage.color;
                cloneImage.type = originalImage.type;
                cloneImage.material = originalImage.material;
            }

            CanvasGroup originalGroup = originalSlot.GetComponent<CanvasGroup>();
            CanvasGroup cloneGroup = slots[i].GetComponent<CanvasGroup>();

            if (originalGroup != null && cloneGroup != null)
            {
                cloneGroup.alpha = originalGroup.alpha;
            }
        }
    }

    private void UpdateSecondHotbar()
    {
        Player player = Player.m_localPlayer;

        // With no local player, the bar and cached references are dropped, so the next player gets
        // a bar built against the current Hud.
        if (player == null)
        {
            if (secondHotbar != null)
            {
                UnityEngine.Object.Destroy(secondHotbar);
            }

            secondHotbar = null;
            originalHotbar = null;
            originalRect = null;
            secondRect = null;

            return;
        }

        if (secondHotbar == null)
        {
            CreateSecondHotbar();
        }

        // Still null when creation found no Hud or template, so nothing is shown this frame.
        if (secondHotbar == null)
        {
            return;
        }

        // Follows the native bar's active state and hides while the inventory, menu or console is
        // open.
        bool visible =
            originalHotbar != null &&
            originalHotbar.gameObject.activeInHierarchy &&
            !InventoryGui.IsVisible() &&
            !Menu.IsVisible() &&
            !Console.IsVisible();

        secondHotbar.SetActive(visible);

        if (!visible)
        {
            return;
        }

        if (originalRect != null && secondRect != null)
        {
            // Recomputed each frame so the bar follows the native one. An original at (0, -40)
            // places this one at (0, -110).
            secondRect.anchoredPosition = originalRect.anchoredPosition + new Vector2(0f, -70f);
            secondRect.localScale = originalRect.localScale;
        }

        MatchNativeSlotAppearance();

        Inventory inventory = player.GetInventory();

        if (inventory == null)
        {
            return;
        }

        // Reads the same cells that the Alt+N keys use, so each icon shows what its key will use.
        for (int i = 0; i < ExtraSlotCount; i++)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(i, 1);

            UpdateSlot(i, item, player);
        }
    }

    /// <summary>
    /// Only slots[i] is checked; the other per-slot entries for i are taken as filled alongside it.
    /// </summary>
    private void UpdateSlot(int i, ItemDrop.ItemData item, Player player)
    {
        if (slots[i] == null)
        {
            return;
        }

        bindings[i].text = "Alt+" + (i + 1);

        // Preserve native subordinate visual states independently so
        // Equipped and Queued can both render simultaneously.
        selected[i].SetActive(false);

        // An empty cell hides every visual part, so a slot emptied since the last frame is
        // cleared.
        if (item == null)
        {
            icons[i].gameObject.SetActive(false);
            amounts[i].gameObject.SetActive(false);
            equipped[i].SetActive(false);
            queued[i].SetActive(false);
            if (durability[i] != null)
            {
                durability[i].gameObject.SetActive(false);
            }

            return;
        }

        icons[i].gameObject.SetActive(true);
        icons[i].sprite = item.GetIcon();

        equipped[i].SetActive(item.m_equipped);
        // Marks the slot while the player has an equip action queued for this item.
        queued[i].SetActive(player.IsEquipActionQueued(item));

        // Stack text appears only for stackable items: 12 of a 50-stack reads "12 / 50", while
        // items with a maximum of 1 hide it.
        if (item.m_shared.m_maxStackSize > 1)
        {
            amounts[i].gameObject.SetActive(true);
            amounts[i].text = item.m_stack + " / " + item.m_shared.m_maxStackSize;
        }
        else
        {
            amounts[i].gameObject.SetActive(false);
        }

        // The bar appears only for items that use durability and are below their maximum, so a
        // fully repaired item hides it.
        bool showDurability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();

        if (durability[i] == null)
        {
            return;
        }

        durability[i].gameObject.SetActive(showDurability);

        if (!showDurability)
        {
            return;
        }

        // A broken item shows a full bar that blinks. sin(time×10) is positive for about half of
        // each cycle of roughly 0.63 seconds, alternating red and transparent.
        if (item.m_durability <= 0f)
        {
            InvokeGuiBar(i, "SetValue", 1f);
            InvokeGuiBar(i, "SetColor", Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
        }
        else
        {
            // Shows GetDurabilityPercentage, for example 0.5 at half durability. ResetColor
            // restores the bar's own color after any blinking.
            InvokeGuiBar(i, "SetValue", item.GetDurabilityPercentage());
            InvokeGuiBar(i, "ResetColor");
        }
    }

    /// <summary>
    /// Looks the method up by name on each call and skips silently when it is absent, so the bar
    /// keeps its last state. The params array lets ResetColor pass no arguments.
    /// </summary>
    private void InvokeGuiBar(int index, string methodName, params object[] arguments)
    {
        Component component = durability[index];

        if (component == null)
        {
            return;
        }

        MethodInfo method = component.GetType().GetMethod(
            methodName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
        );

        if (method != null)
        {
            method.Invoke(component, arguments);
        }
    }

    /// <summary>
    /// A prefix that returns false skips the native UseHotbarItem; returning true lets it run
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    private static class HotbarPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, int index)
        {
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            // index is the native 1-based slot number; only 1–4 overlap the Alt keys.
            if (index < 1 || index > ExtraSlotCount)
            {
                return true;
            }

            // When the plugin would not act itself, the native slot is left alone.
            if (!CanUseHotkeys())
            {
                return true;
            }

            // Alt+1-4 are reserved for our overflow hotbar and must
            // not also trigger Valheim's real hotbar slots 1-4.
            if (Input.GetKey(KeyCode.LeftAlt))
            {
                // Blocks the native call only on the frame the matching number key goes down with
                // Alt held. Native calls on other frames still run.
                return !Input.GetKeyDown(NumberKeys[index - 1]);
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
    private static class InventoryLabelsPatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGrid ___m_playerGrid)
        {
            AddInventoryLabels(___m_playerGrid);
        }
    }

    /// <summary>
    /// Removes this plugin's patches, then the created bar; the labels added to inventory slots
    /// stay in place.
    /// </summary>
    private void OnDestroy()
    {
        if (harmony != null)
        {
            harmony.UnpatchSelf();
        }

        if (secondHotbar != null)
        {
            UnityEngine.Object.Destroy(secondHotbar);
        }
    }
}
