/*
 * Replaces the game's item-pickup notices with a stacked feed drawn above the hotbar on each local
 * player's screen. Harmony patches report receipts from two sources. One is items whose owner
 * changes into a carried container or equipment slot (actual). The other is the game's own
 * take-notification call, which is skipped whenever the feed accepts it. Silver, and ammunition
 * joining the equipped stack, are found another way: their patches arm a watch that compares
 * inventory counts each frame. Each report passes through a per-screen ledger, which cancels a
 * matching report from the other source within two seconds, and then into a queue that merges
 * same-item rows and shows a limited number at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PickupNotificationAdjustment
{
    // The same receipt may be reported by an actual ownership change and by the
    // game's notification; within two seconds the two reports cancel each other.
    internal sealed class ReceiptLedger
    {
        /// <summary>
        /// One report still waiting to be offset: Amount is what is left after earlier offsets,
        /// Actual records its source, and Time is when it was added, in unscaled seconds.
        /// </summary>
        private sealed class Credit
        {
            public int Key;
            public int Amount;
            public bool Actual;
            public double Time;
        }

        /// <summary>
        /// Kept short by Add, which drops anything older than two seconds and anything fully offset
        /// before it returns.
        /// </summary>
        private readonly List<Credit> credits = new List<Credit>();

        /// <summary>
        /// Returns the part of amount not already covered by the other source. Example: an actual
        /// report of 3 for key 7 at t=0 finds no credit, is stored and returns 3. A notification
        /// report of 5 for key 7 at t=1 uses up those 3, stores 2 as a notification credit and
        /// returns 2, so the item is shown once, as 5 in total. Reports from the same source never
        /// offset each other.
        /// </summary>
        public int Add(int key, int amount, bool actual, double now)
        {
            // Expiry runs before the amount check, so even a call with a non-positive amount ages
            // out old credits.
            credits.RemoveAll(c => now - c.Time > 2.0);
            if (amount <= 0)
                return 0;

            int remaining = amount;
            foreach (Credit c in credits)
            {
                if (c.Key != key || c.Actual == actual || c.Amount == 0)
                    continue;

                // Offset against a recent report from the other source.
                int n = Math.Min(remaining, c.Amount);
                remaining -= n;
                c.Amount -= n;
                if (remaining == 0)
                    break;
            }
            // Credits drained to zero are removed after the loop, since removing inside the
            // foreach would throw.
            credits.RemoveAll(c => c.Amount == 0);
            // Only the uncovered leftover is stored, so it can in turn cancel a later report from
            // the other source.
            if (remaining > 0)
                credits.Add(new Credit { Key = key, Amount = remaining, Actual = actual, Time = now });
            return remaining;
        }

        public void Clear()
        {
            credits.Clear();
        }
    }

    // The number of inventory items needing notice is not bounded by screen space.
    // Visible rows have a dwell time; the rest wait their turn rather than vanish.
    internal sealed class DisplayQueue<T>
    {
        /// <summary>
        /// A row currently on screen; Remaining counts down in seconds and the row is dropped once
        /// it reaches zero.
        /// </summary>
        internal sealed class Visible
        {
            public T Value;
            public double Remaining;
        }

        /// <summary>
        /// Entries waiting for a free visible slot, in arrival order.
        /// </summary>
        private readonly Queue<T> pending = new Queue<T>();
        /// <summary>
        /// Kept in the order rows became visible; the feed draws index 0 highest.
        /// </summary>
        public readonly List<Visible> Active = new List<Visible>();
        public int PendingCount => pending.Count;

        public void Add(T value)
        {
            pending.Enqueue(value);
        }

        /// <summary>
        /// Merges into the first visible entry that matches sameItem and restarts its timer at the
        /// lifetime (at least one second). Otherwise it merges into the first pending match without
        /// touching any timer, and otherwise it queues the value. A merged visible row keeps its
        /// position and does not move to the newest slot.
        /// </summary>
        public void AddOrMerge(T value, Func<T, T, bool> sameItem, Action<T, T> merge, double lifetime)
        {
            foreach (Visible v in Active)
                if (sameItem(v.Value, value))
                {
                    merge(v.Value, value);
                    v.Remaining = Math.Max(1, lifetime);
                    return;
                }
            foreach (T v in pending)
                if (sameItem(v, value))
                {
                    merge(v, value);
                    return;
                }
            pending.Enqueue(value);
        }

        /// <summary>
        /// Expires rows and then refills in the same pass, so a slot freed this frame is filled
        /// this frame. A negative delta counts as zero, and a limit below one still shows one row.
        /// </summary>
        public void Advance(double delta, int limit, double lifetime)
        {
            // Iterating backwards keeps indexes valid across RemoveAt.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Active[i].Remaining -= Math.Max(0, delta);
                if (Active[i].Remaining <= 0)
                    Active.RemoveAt(i);
            }
            // Example: limit 6 with 4 visible and 5 pending moves two entries over, each with a
            // fresh lifetime, and leaves 3 pending.
            while (Active.Count < Math.Max(1, limit) && pending.Count > 0)
                Active.Add(new Visible { Value = pending.Dequeue(), Remaining = Math.Max(1, lifetime) });
        }

        public void Clear()
        {
            pending.Clear();
            Active.Clear();
        }
    }

    // Replacement UI. Gameplay notification suppression is only the data handoff.
    public sealed class FeedView : MonoBehaviour
    {
        private CharacterUI ui;
        private Character character;
        private RectTransform root;
        /// <summary>
        /// Panel holder the feed sits in; all layout maths uses its local space.
        /// </summary>
        private RectTransform parent;
        /// <summary>
        /// Hides the whole feed, without destroying rows, while the player screen is hidden.
        /// </summary>
        private CanvasGroup group;
        private Font font;
        private readonly DisplayQueue<Entry> queue = new DisplayQueue<Entry>();
        private readonly ReceiptLedger ledger = new ReceiptLedger();
        /// <summary>
        /// Row objects are created on demand and reused; rows beyond the visible count are
        /// deactivated, never destroyed.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Collected once in Initialize, inactive panels included, and checked for activity again
        /// during layout.
        /// </summary>
        private QuickSlotPanel[] hotbars;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused on each rescan.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Height of the highest qualifying hotbar above the parent's bottom edge; 150 when none
        /// qualifies.
        /// </summary>
        private float hotbarTop = 150f;
        private float nextLayoutCheck;

        // Equipped ammunition is deliberately untouched. Count actual inventory change
        // while an opaque TakeItem operation is reserving a non-equipped batch.
        private bool watchingSilver;
        private int previousSilver;
        private float silverDeadline;
        private Ammunition watchedAmmo;
        private int ammoBefore;
        /// <summary>
        /// Units still expected to arrive in the watched stack, capped by free stack space; counts
        /// down as increases are reported.
        /// </summary>
        private int ammoExpected;
        private float ammoDeadline;

        /// <summary>
        /// Flushes any increase from an earlier watch first, so that gain is not lost when the
        /// baseline is reset. Repeated watches on the same stack add up the expectation; switching
        /// stacks discards it. Example: a stack with maximum 99 holding 90, with 20 incoming, adds
        /// 9, since only 9 fit.
        /// </summary>
        internal void WatchAmmo(Ammunition ammo, int incoming)
        {
            CheckAmmo();
            if (watchedAmmo != ammo)
                ammoExpected = 0;
            watchedAmmo = ammo;
            ammoBefore = ammo.RemainingAmount;
            ammoExpected += Math.Min(incoming, Math.Max(0, ammo.MaxStackAmount - ammoBefore));
            ammoDeadline = Time.unscaledTime + 10f;
        }

        /// <summary>
        /// Reports growth of the watched stack as an actual receipt, never more than is still
        /// expected. The baseline moves to the current count on every call, so a drop is not later
        /// counted as a gain. The watch ends when everything expected has arrived or ten seconds
        /// have passed.
        /// </summary>
        private void CheckAmmo()
        {
            // Unity's overloaded truth test also returns here once the watched stack object has
            // been destroyed.
            if (!watchedAmmo)
                return;
            int now = watchedAmmo.RemainingAmount;
            int increase = Math.Min(ammoExpected, now - ammoBefore);
            ammoBefore = now;
            if (increase > 0)
            {
                Receive(watchedAmmo.ItemID, watchedAmmo.Name, watchedAmmo.ItemIcon, increase, true);
                ammoExpected -= increase;
            }
            if (ammoExpected <= 0 || Time.unscaledTime >= ammoDeadline)
                watchedAmmo = null;
        }

        /// <summary>
        /// Rearming flushes any gain from a running watch, takes a new silver baseline and sets the
        /// deadline ten seconds from now.
        /// </summary>
        internal void WatchSilver(Character c)
        {
            CheckSilver();
            previousSilver = c.Inventory.ContainedSilver;
            watchingSilver = true;
            silverDeadline = Time.unscaledTime + 10f;
        }

        /// <summary>
        /// Only the first positive change is reported, as one receipt of the silver item, and
        /// watching then stops; if no gain comes within ten seconds the watch lapses silently.
        /// </summary>
        private void CheckSilver()
        {
            if (!watchingSilver || !character)
                return;

            int now = character.Inventory.ContainedSilver;
            int increase = now - previousSilver;
            previousSilver = now;
            if (increase > 0)
            {
                Currency currency = Currency.SilverPrefab;
                Receive(currency.ItemID, currency.Name, currency.ItemIcon, increase, true);
                watchingSilver = false;
            }
            if (Time.unscaledTime >= silverDeadline)
                watchingSilver = false;
        }

        /// <summary>
        /// Throws when no RectTransform parent exists; GetFeed then destroys this component, so
        /// LateUpdate never runs on a half-built feed.
        /// </summary>
        public void Initialize(CharacterUI owner)
        {
            ui = owner;
            character = ui.TargetCharacter;
            // Reads a private field of the player UI by reflection; if the holder is missing, the
            // UI's own transform is used.
            parent = (RectTransform)AccessTools.Field(typeof(CharacterUI), "m_gameplayPanelsHolder").GetValue(ui);
            if (!parent)
                parent = ui.transform as RectTransform;
            if (!parent)
                throw new InvalidOperationException("Player UI has no RectTransform.");

            Text source = ui.SmallNotificationPanel
                ? ui.SmallNotificationPanel.GetComponentInChildren<Text>(true) : null;
            // Borrows the font of the game's small notification text so rows match it, and falls
            // back to the built-in Arial.
            font = source ? source.font : Resources.GetBuiltinResource<Font>("Arial.ttf");

            GameObject go = new GameObject("Pickup Notification Adjustment",
                typeof(RectTransform), typeof(CanvasGroup));
            root = go.GetComponent<RectTransform>();
            root.SetParent(parent, false);
            // Anchored and pivoted at the parent's bottom-right, so the anchoredPosition set in
            // UpdateLayout is an offset leftward and upward from that corner.
            root.anchorMin = root.anchorMax = new Vector2(1f, 0f);
            root.pivot = new Vector2(1f, 0f);
            group = go.GetComponent<CanvasGroup>();
            // Non-interactive and not blocking raycasts, so the feed never takes clicks from the
            // game UI beneath it.
            group.interactable = false;
            group.blocksRaycasts = false;
            hotbars = ui.GetComponentsInChildren<QuickSlotPanel>(true);
            // As the last sibling it draws above the other panels in the holder.
            root.SetAsLastSibling();
        }

        /// <summary>
        /// The ledger first removes what the other source already reported, and only the rest
        /// becomes a row, merged by ItemID with any visible or waiting row of the same item.
        /// Example: with +3 on screen, a further uncovered 2 makes the row read +5 and restarts its
        /// timer.
        /// </summary>
        internal void Receive(int id, string name, Sprite icon, int amount, bool actual)
        {
            int remaining = ledger.Add(id, amount, actual, Time.unscaledTime);
            if (remaining <= 0)
                return;

            Entry observed = new Entry { ItemID = id, Name = name ?? "Item", Icon = icon, Amount = remaining };
            queue.AddOrMerge(observed,
                (a, b) => a.ItemID == b.ItemID,
                (a, b) =>
                {
                    a.Amount += b.Amount;
                    if (!a.Icon && b.Icon)
                        a.Icon = b.Icon;
                },
                Plugin.Duration.Value);
        }

        /// <summary>
        /// Runs each frame: resets on a character change or during loading, polls the watches, then
        /// positions and fills the rows.
        /// </summary>
        private void LateUpdate()
        {
            if (!ui || !root)
                return;
            try
            {
                // While loading, while disabled, or after the screen switches characters, all
                // queued and watched state is dropped, so pickups of one character are not shown
                // for another. The new character is adopted for the next frame.
                if (!Plugin.GameplayReady || ui.TargetCharacter != character)
                {
                    queue.Clear();
                    ledger.Clear();
                    group.alpha = 0f;
                    watchingSilver = false;
                    watchedAmmo = null;
                    character = ui.TargetCharacter;
                    return;
                }
                CheckSilver();
                CheckAmmo();

                // The feed is hidden when the holder is inactive or any ancestor CanvasGroup is
                // nearly transparent. Returning before Advance freezes the timers, so pickups wait
                // instead of expiring unseen.
                bool visible = parent.gameObject.activeInHierarchy;
                foreach (CanvasGroup g in parent.GetComponentsInParent<CanvasGroup>())
                    if (g.alpha < 0.01f)
                        visible = false;
                group.alpha = visible ? 1f : 0f;
                if (!visible)
                    return;

                queue.Advance(Time.unscaledDeltaTime, Plugin.Rows.Value, Plugin.Duration.Value);
                UpdateLayout();

                while (rows.Count < queue.Active.Count)
                    rows.Add(CreateRow());
                // Example: text size 18 gives max(40, 36) = 40 units per row; size 30 gives 48.
                float rowHeight = Math.Max(40, Plugin.FontSize.Value + 18);
                for (int i = 0; i < rows.Count; i++)
                {
                    Row row = rows[i];
                    bool on = i < queue.Active.Count;
                    row.Rect.gameObject.SetActive(on);
                    if (!on)
                        continue;

                    DisplayQueue<Entry>.Visible v = queue.Active[i];
                    row.Rect.sizeDelta = new Vector2(root.rect.width, rowHeight - 3f);
                    // Index 0, the oldest visible entry, sits highest and the newest sits at the
                    // bottom; three entries at 40 units sit at 80, 40 and 0.
                    row.Rect.anchoredPosition = new Vector2(0, (queue.Active.Count - 1 - i) * rowHeight);
                    row.Label.fontSize = Plugin.FontSize.Value;
                    row.Label.resizeTextMaxSize = Plugin.FontSize.Value;
                    row.Label.text = "+" + v.Value.Amount + "  " + v.Value.Name;
                    row.Icon.sprite = v.Value.Icon;
                    row.Icon.enabled = v.Value.Icon;
                    // Fades out over the final half second: 0.25 seconds left gives alpha 0.5, and
                    // anything above 0.5 seconds is fully opaque.
                    row.Group.alpha = Mathf.Clamp01((float)v.Remaining / 0.5f);
                }
            }
            catch (Exception e)
            {
                // Report logs only the first problem, so a failure that repeats every frame does
                // not flood the log.
                Plugin.Report(e);
            }
        }

        private void UpdateLayout()
        {
            // Avoid rescanning the hotbars each frame.
            if (Time.unscaledTime >= nextLayoutCheck)
            {
                nextLayoutCheck = Time.unscaledTime + 0.5f;
                // Each rescan starts again from the default, so a hotbar that has become hidden
                // stops lifting the feed.
                hotbarTop = 150f;
                bool found = false;
                if (hotbars != null)
                    foreach (QuickSlotPanel panel in hotbars)
                    {
                        if (!panel || !panel.gameObject.activeInHierarchy)
                            continue;
                        RectTransform rect = panel.transform as RectTransform;
                        if (!rect)
                            continue;
                        rect.GetWorldCorners(corners);
                        // Height of the hotbar's top-left corner above the parent's bottom edge,
                        // in parent units.
                        float top = parent.InverseTransformPoint(corners[1]).y - parent.rect.yMin;
                        // Panels whose top is at or below the bottom edge, or above 55% of the
                        // parent height, are ignored, so only bars in the lower part count.
                        if (top <= 0 || top > parent.rect.height * 0.55f)
                            continue;
                        // The first qualifying panel replaces the default even when it is lower
                        // than 150; later panels can only raise it.
                        hotbarTop = found ? Math.Max(hotbarTop, top) : top;
                        found = true;
                    }
            }
            // Example: width 350 on a 300-unit parent gives min(350, max(160, 276)) = 276.
            float width = Mathf.Min(Plugin.Width.Value, Mathf.Max(160f, parent.rect.width - 24f));
            float maxRight = Mathf.Max(0f, parent.rect.width - width);
            // maxY keeps the full configured row stack below the parent's top; height 600 with six
            // 40-unit rows gives 360.
            float maxY = Mathf.Max(0f, parent.rect.height - Math.Max(40, Plugin.FontSize.Value + 18) * Plugin.Rows.Value);
            root.sizeDelta = new Vector2(width, 0f);
            // The default vertical offset lowers the feed: a hotbar top of 150 gives 150 + 4 -
            // 66.197, about 87.8, before clamping.
            root.anchoredPosition = new Vector2(
                -Mathf.Clamp(Plugin.RightMargin.Value, 0f, maxRight),
                Mathf.Clamp(hotbarTop + 4f + Plugin.HeightOffset.Value, 0f, maxY));
        }

        /// <summary>
        /// Builds one row: a dark translucent background, a 32-unit icon at the left, and a label
        /// filling the rest.
        /// </summary>
        private Row CreateRow()
        {
            GameObject go = new GameObject("Pickup", typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(root, false);
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            Image background = go.GetComponent<Image>();
            background.color = new Color(0.035f, 0.045f, 0.055f, 0.80f);
            background.raycastTarget = false;

            GameObject iconObject = new GameObject("Item icon", typeof(RectTransform), typeof(Image));
            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(rt, false);
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(5f, 0f);
            iconRect.sizeDelta = new Vector2(32f, 32f);
            Image icon = iconObject.GetComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;

            GameObject textObject = new GameObject("Item name", typeof(RectTransform), typeof(Text));
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(rt, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // A left inset of 44 clears the icon, which spans 5 to 37, with a gap.
            textRect.offsetMin = new Vector2(44f, 3f);
            textRect.offsetMax = new Vector2(-9f, -3f);
            Text text = textObject.GetComponent<Text>();
            text.font = font;
            text.color = new Color(0.95f, 0.93f, 0.86f);
            text.alignment = TextAnchor.MiddleLeft;
            // Rich text is off, so markup-like characters in item names are shown literally.
            text.supportRichText = false;
            text.raycastTarget = false;
            // Best fit shrinks long names down to size 12 instead of overflowing; the upper limit
            // is refreshed every frame in LateUpdate.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 12;
            text.resizeTextMaxSize = Plugin.FontSize.Value;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return new Row { Rect = rt, Label = text, Icon = icon, Group = go.GetComponent<CanvasGroup>() };
        }

        /// <summary>
        /// The root hangs under the panel holder rather than under this component's object, so it
        /// has to be destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (root)
                Destroy(root.gameObject);
        }

        private sealed class Entry
        {
            public int ItemID;
            public string Name;
            public Sprite Icon;
            public long Amount;
        }

        private sealed class Row
        {
            public RectTransform Rect;
            public Text Label;
            public Image Icon;
            public CanvasGroup Group;
        }
    }

    [BepInPlugin(Id, "Pickup Notification Adjustment", "0.1.3")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "Torletra.PickupNotificationAdjustment";
        /// <summary>
        /// Static so the patches can reach the plugin; cleared in OnDestroy, which makes
        /// GameplayReady false.
        /// </summary>
        internal static Plugin Instance;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Rows;
        internal static ConfigEntry<int> FontSize;
        internal static ConfigEntry<float> Duration, RightMargin, HeightOffset, Width;
        /// <summary>
        /// Private owner field of an inventory, resolved once and read by Owner.
        /// </summary>
        internal static readonly FieldInfo InventoryOwner = AccessTools.Field(typeof(CharacterInventory), "m_character");
        private Harmony harmony;
        private bool loggedError;
        /// <summary>
        /// One feed per player screen, so each local player gets separate rows, ledger and watches.
        /// </summary>
        private readonly Dictionary<CharacterUI, FeedView> feeds = new Dictionary<CharacterUI, FeedView>();

        private void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true, "Show item pickups above the hotbar.");
            Duration = Config.Bind("Display", "Display seconds", 5f,
                new ConfigDescription("How long each pickup stays visible.", new AcceptableValueRange<float>(1f, 20f)));
            Rows = Config.Bind("Display", "Visible items", 6,
                new ConfigDescription("Extra pickups wait their turn; they are not dropped.", new AcceptableValueRange<int>(1, 10)));
            FontSize = Config.Bind("Display", "Text size", 18,
                new ConfigDescription("Item-name text size.", new AcceptableValueRange<int>(12, 30)));
            Width = Config.Bind("Position", "Panel width", 350f,
                new ConfigDescription("Width in UI units.", new AcceptableValueRange<float>(220f, 650f)));
            RightMargin = Config.Bind("Position", "Right margin", 24f,
                new ConfigDescription("Distance from the right edge of your player screen.", new AcceptableValueRange<float>(0f, 500f)));
            HeightOffset = Config.Bind("Position", "Vertical offset", -66.197f,
                new ConfigDescription("Adjust the position above the hotbar. Negative moves down; positive moves up.", new AcceptableValueRange<float>(-100f, 500f)));
            try
            {
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Pickup feed 0.1.3 ready. Grouped quantities; carried-item receipts only; backpack contents and stash deposits excluded.");
            }
            catch (Exception e)
            {
                // After a failed start, any patches already applied are removed and the setting is
                // switched off, leaving the game's own notices in place.
                if (harmony != null)
                    harmony.UnpatchAll(Id);
                Enabled.Value = false;
                Logger.LogError("Pickup feed could not start; original notifications remain enabled. " + e);
            }
        }

        /// <summary>
        /// Receipts and watches are accepted only while the plugin exists, is enabled and no level
        /// loading is under way.
        /// </summary>
        internal static bool GameplayReady =>
            Instance && Enabled.Value && NetworkLevelLoader.Instance
            && NetworkLevelLoader.Instance.IsOverallLoadingDone
            && !NetworkLevelLoader.Instance.IsGameplayLoading;

        internal static bool Local(Character c)
        {
            return c && c.IsLocalPlayer && c.CharacterUI;
        }

        internal static Character Owner(CharacterInventory inv)
        {
            return (Character)InventoryOwner.GetValue(inv);
        }

        /// <summary>
        /// Carried means the pouch or the container of an equipped bag; any other container fails.
        /// </summary>
        internal static bool Carried(Character c, ItemContainer box)
        {
            return Local(c) && box && (box == c.Inventory.Pouch
                || (c.Inventory.HasABag && box == c.Inventory.EquippedBag.Container));
        }

        // An item's destination counts when it is a carried container or one of
        // the character's own equipment slots.
        internal static bool PickupDestination(Character c, Item item)
        {
            if (!Local(c) || !item)
                return false;
            // An item inside a container counts only when that container is carried.
            if (item.ParentContainer)
                return Carried(c, item.ParentContainer);
            // An item outside any container must be equipped and sit under an equipment slot
            // belonging to this character.
            if (!item.IsEquipped || !item.transform.parent)
                return false;
            EquipmentSlot slot = item.transform.parent.GetComponent<EquipmentSlot>();
            return slot && slot.Character == c;
        }

        internal static int Quantity(Item item)
        {
            // Non-stackable items count as one; stackable items count their remaining amount,
            // never less than one.
            return item.IsStackable ? Math.Max(1, item.RemainingAmount) : 1;
        }

        internal static void Report(Exception e)
        {
            if (Instance && !Instance.loggedError)
            {
                Instance.loggedError = true;
                Instance.Logger.LogWarning("Pickup display problem (gameplay unchanged): " + e);
            }
        }

        /// <summary>
        /// Returns true only when the receipt reached the feed, and NotificationHook skips the
        /// game's notice only in that case. Skills, containers such as bags, and non-positive
        /// amounts are refused.
        /// </summary>
        internal static bool Receipt(Character c, Item item, int amount, bool actual)
        {
            if (!GameplayReady || !Local(c) || !item || item is Skill || item is ItemContainer || amount <= 0)
                return false;
            try
            {
                Instance.GetFeed(c).Receive(item.ItemID, item.Name, item.ItemIcon, amount, actual);
                return true;
            }
            catch (Exception e)
            {
                Report(e);
                return false;
            }
        }

        /// <summary>
        /// Creates the feed on first use, or again when the stored one has been destroyed.
        /// </summary>
        internal FeedView GetFeed(Character c)
        {
            FeedView feed;
            if (!feeds.TryGetValue(c.CharacterUI, out feed) || !feed)
            {
                feed = c.CharacterUI.gameObject.AddComponent<FeedView>();
                try
                {
                    feed.Initialize(c.CharacterUI);
                }
                catch
                {
                    // A half-built feed is removed and not stored, so the next call tries again.
                    Destroy(feed);
                    throw;
                }
                feeds[c.CharacterUI] = feed;
            }
            return feed;
        }

        internal static void WatchCurrency(Character c)
        {
            if (!GameplayReady || !Local(c))
                return;
            try { Instance.GetFeed(c).WatchSilver(c); }
            catch (Exception e) { Report(e); }
        }

        /// <summary>
        /// Drops entries whose screen or feed was destroyed; keys are gathered first, because
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        private void LateUpdate()
        {
            List<CharacterUI> stale = new List<CharacterUI>();
            foreach (KeyValuePair<CharacterUI, FeedView> pair in feeds)
                if (!pair.Key || !pair.Value)
                    stale.Add(pair.Key);
            foreach (CharacterUI key in stale)
                feeds.Remove(key);
        }

        /// <summary>
        /// Patches are removed first, so no new receipts arrive while the feeds, which remove their
        /// own roots, are destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null)
                harmony.UnpatchAll(Id);
            foreach (FeedView view in feeds.Values)
                if (view)
                    Destroy(view);
            feeds.Clear();
            Instance = null;
        }
    }

    /// <summary>
    /// Reports actual receipts when an item's owner changes and it lands in a carried place.
    /// </summary>
    [HarmonyPatch(typeof(Item), "ChangeOwner", typeof(Character))]
    internal static class OwnershipHook
    {
        internal sealed class Capture
        {
            public Character Owner;
            public int Amount;
        }

        /// <summary>
        /// Checks run before the call, while the old owner is still set; Capture passes the new
        /// owner and the quantity to Postfix. Changes nested inside a container's owner change,
        /// such as bag contents, are ignored.
        /// </summary>
        private static void Prefix(Item __instance, Character __0, out Capture __state)
        {
            __state = null;
            try
            {
                if (!Plugin.GameplayReady || ContainerOwnershipHook.Active
                    || !Plugin.PickupDestination(__0, __instance)
                    || __instance.OwnerCharacter == __0 || __instance is Skill || __instance is ItemContainer)
                    return;
                __state = new Capture { Owner = __0, Amount = Plugin.Quantity(__instance) };
            }
            catch (Exception e) { Plugin.Report(e); }
        }

        /// <summary>
        /// Reports only when the owner really became the captured character, so a change that did
        /// not take effect shows nothing.
        /// </summary>
        private static void Postfix(Item __instance, Capture __state)
        {
            try
            {
                if (__state != null && __instance && __instance.OwnerCharacter == __state.Owner)
                    Plugin.Receipt(__state.Owner, __instance, __state.Amount, true);
            }
            catch (Exception e) { Plugin.Report(e); }
        }
    }

    /// <summary>
    /// Marks that a container's owner change is in progress, so OwnershipHook ignores the items
    /// carried along with it.
    /// </summary>
    [HarmonyPatch(typeof(Item), "OnContainerChangedOwner", typeof(Character))]
    internal static class ContainerOwnershipHook
    {
        /// <summary>
        /// A per-thread depth rather than a flag, so nested calls or other threads cannot end each
        /// other's marking.
        /// </summary>
        [ThreadStatic] private static int depth;
        internal static bool Active => depth > 0;
        private static void Prefix(out int __state) { __state = depth; depth++; }
        /// <summary>
        /// Restores the depth that Prefix saved, even when the patched method throws.
        /// </summary>
        private static void Finalizer(int __state) { depth = __state; }
    }

    /// <summary>
    /// Returning false skips the game's notice when the feed accepted the receipt; after a refusal
    /// or an error the original notice runs.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInventory), "NotifyItemTake", typeof(Item), typeof(int))]
    internal static class NotificationHook
    {
        private static bool Prefix(CharacterInventory __instance, Item __0, int __1)
        {
            try { return !Plugin.Receipt(Plugin.Owner(__instance), __0, __1, false); }
            catch (Exception e) { Plugin.Report(e); return true; }
        }
    }

    /// <summary>
    /// Before an item is taken, any currency arms a silver watch. An ammo watch is armed only when
    /// the flag argument is set and the item is a separate stack of the equipped ammunition that
    /// the character does not already own.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInventory), "TakeItem", typeof(Item), typeof(bool))]
    internal static class AmmoHook
    {
        private static void Prefix(CharacterInventory __instance, Item __0, bool __1)
        {
            try
            {
                Character character = Plugin.Owner(__instance);
                if (__0 is Currency)
                    Plugin.WatchCurrency(character);
                Ammunition equipped = __instance.GetEquippedAmmunition();
                if (!Plugin.GameplayReady || !Plugin.Local(character) || !__1
                    || !__0 || !equipped || __0 == equipped || __0.ItemID != equipped.ItemID
                    || __0.OwnerCharacter == character)
                    return;
                Plugin.Instance.GetFeed(character).WatchAmmo(equipped, Plugin.Quantity(__0));
            }
            catch (Exception e) { Plugin.Report(e); }
        }
    }

    /// <summary>
    /// Arms a silver watch before money is added, but only when the second integer argument is
    /// positive.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInventory), "AddMoney", typeof(int), typeof(int), typeof(bool))]
    internal static class SilverHook
    {
        private static void Prefix(CharacterInventory __instance, int __1)
        {
            try
            {
                if (__1 > 0)
                    Plugin.WatchCurrency(Plugin.Owner(__instance));
            }
            catch (Exception e) { Plugin.Report(e); }
        }
    }

    /// <summary>
    /// Arms a silver watch before a container holding silver has its contents taken.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInventory), "TakeAllContent", typeof(ItemContainer), typeof(bool))]
    internal static class TakeAllSilverHook
    {
        private static void Prefix(CharacterInventory __instance, ItemContainer __0)
        {
            try
            {
                if (__0 && __0.ContainedSilver > 0)
                    Plugin.WatchCurrency(Plugin.Owner(__instance));
            }
            catch (Exception e) { Plugin.Report(e); }
        }
    }
}
