// Does the hosts' part through the stand-ins in stubs/: loads Plugin as the mod loader does, sets up
// a level and one local player as the game does, then carries out game events, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PickupNotificationAdjustment;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the whole scene in its constructor and keeps the pieces in read-only fields so tests can
/// reach them; Handle then turns each command line into calls on the inventory, the level flags or
/// Engine.RunFrame.
/// </summary>
public sealed class Host
{
    public const string Usage = "usage: take NAME AMOUNT | ammo AMOUNT | coins AMOUNT | silver AMOUNT"
        + " | loot NAME AMOUNT SILVER | bag NAME AMOUNT | stash NAME AMOUNT | hide | show | load | wait SECONDS";

    public readonly Plugin Plugin;
    public readonly NetworkLevelLoader Level;
    public readonly Character Player;
    public readonly CharacterInventory Inventory;
    public readonly CharacterUI UI;
    public readonly CanvasGroup Screen;
    public readonly Ammunition Arrows;
    public readonly Text Notice;
    /// <summary>
    /// Maps item names to ids handed out from 1 in order of first use: the constructor's Pouch,
    /// Arrow and Silver get 1, 2 and 3, so the first Bread gets 4.
    /// </summary>
    private readonly Dictionary<string, int> ids = new Dictionary<string, int>();

    public Host()
    {
        // AddComponent sends Awake at once, so the plug-in starts before the level, the player and
        // the UI exist.
        Plugin = new GameObject("Mod loader").AddComponent<Plugin>();
        Level = new GameObject("Level loader").AddComponent<NetworkLevelLoader>();
        Level.IsOverallLoadingDone = true;

        Player = new GameObject("Player").AddComponent<Character>();
        Player.IsLocalPlayer = true;
        Inventory = Player.Inventory = Player.gameObject.AddComponent<CharacterInventory>();
        // m_character is private, so reflection sets it; TakeItem passes it to ChangeOwner, and
        // NotifyItemTake reaches the UI through it, which would hit a null reference without this
        // line.
        AccessTools.Field(typeof(CharacterInventory), "m_character").SetValue(Inventory, Player);
        Inventory.Pouch = Make<ItemContainer>("Pouch", 1);
        Inventory.Pouch.ContainedSilver = 100;
        Inventory.BagSlot = new GameObject("Back", typeof(EquipmentSlot)).GetComponent<EquipmentSlot>();
        Inventory.BagSlot.Character = Player;
        // A stack of 90 out of 99 leaves room for 9: "ammo 20" tops the stack up to 99 and puts
        // the other 11 arrows in the pouch.
        Arrows = Inventory.EquippedAmmunition = Make<Ammunition>("Arrow", 90);
        Arrows.MaxStackAmount = 99;
        Arrows.IsEquipped = true;
        Arrows.OwnerCharacter = Player;
        Currency.SilverPrefab = Make<Currency>("Silver", 1);

        // The screen: a faded group above the gameplay panels, a hotbar at the bottom middle.
        UI = new GameObject("Character UI", typeof(CanvasGroup), typeof(CharacterUI)).GetComponent<CharacterUI>();
        Screen = UI.GetComponent<CanvasGroup>();
        RectTransform holder = Panel("Gameplay panels", UI.transform, 1920, 1080, new Vector3(960, 540));
        // The holder spans y 0 to 1080, so this 80-high hotbar centred at y 60 spans 20 to 100.
        Panel("Hotbar", holder, 600, 80, new Vector3(960, 60), typeof(QuickSlotPanel));
        UI.SmallNotificationPanel = Panel("Small notification", holder, 300, 40, new Vector3(960, 700));
        Notice = Panel("Notice text", UI.SmallNotificationPanel, 300, 40, new Vector3(960, 700), typeof(Text)).GetComponent<Text>();
        AccessTools.Field(typeof(CharacterUI), "m_gameplayPanelsHolder").SetValue(UI, holder);
        UI.TargetCharacter = Player;
        Player.CharacterUI = UI;
    }

    private static RectTransform Panel(string name, Transform parent, float width, float height, Vector3 position, params Type[] types)
    {
        // RectTransform goes first because the GameObject constructor makes the transform a
        // RectTransform only when the type list holds one; the cast depends on it.
        RectTransform rect = (RectTransform)new GameObject(name, [typeof(RectTransform), .. types]).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        rect.position = position;
        return rect;
    }

    // The same name always gives the same item id.
    public T Make<T>(string name, int amount) where T : Item
    {
        T item = new GameObject(name).AddComponent<T>();
        // TryGetValue writes straight into ItemID: a hit copies the stored id, and a miss leaves 0
        // for the next line to replace with the next number.
        if (!ids.TryGetValue(name, out item.ItemID))
            ids[name] = item.ItemID = ids.Count + 1;
        item.Name = name;
        item.ItemIcon = new Sprite();
        item.IsStackable = true;
        item.RemainingAmount = amount;
        return item;
    }

    public void Handle(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // The key joins the first word and the word count, so "take Bread 3" gives "take/3";
            // an empty line gives "/0" and falls to default.
            switch (w.FirstOrDefault() + "/" + w.Length)
            {
                case "take/3":
                    Inventory.TakeItem(Make<Item>(w[1], Number(w[2])), true);
                    break;
                case "ammo/2":
                    // Ammunition batches reuse the name Arrow so that they share the equipped
                    // stack's id, which TakeItem needs before it tops the stack up.
                    Inventory.TakeItem(Make<Ammunition>("Arrow", Number(w[1])), true);
                    break;
                case "coins/2":
                    Inventory.TakeItem(Make<Currency>("Silver", Number(w[1])), true);
                    break;
                case "silver/2":
                    Inventory.AddMoney(0, Number(w[1]), true);
                    break;
                case "loot/4":
                    ItemContainer chest = Make<ItemContainer>("Chest", 1);
                    chest.AddItem(Make<Item>(w[1], Number(w[2])));
                    chest.ContainedSilver = Number(w[3]);
                    Inventory.TakeAllContent(chest, true);
                    break;
                case "bag/3":
                    // The first bag command wears its backpack; the pocket's contents then change
                    // owner along with it and never pass through TakeItem themselves.
                    Bag bag = Make<Bag>("Backpack", 1);
                    bag.Container = Make<ItemContainer>("Backpack pocket", 1);
                    bag.Container.AddItem(Make<Item>(w[1], Number(w[2])));
                    Inventory.TakeItem(bag, true);
                    break;
                case "stash/3":
                    Item stored = Make<Item>(w[1], Number(w[2]));
                    Make<ItemContainer>("Stash", 1).AddItem(stored);
                    // The item changes owner without TakeItem, so the game writes no notice for
                    // it.
                    stored.ChangeOwner(Player);
                    break;
                case "hide/1":
                case "show/1":
                    Screen.alpha = w[0] == "hide" ? 0f : 1f;
                    break;
                case "load/1":
                    Level.IsGameplayLoading = true;
                    Engine.RunFrame(0.1f);
                    Level.IsGameplayLoading = false;
                    break;
                case "wait/2":
                    // Seconds times ten, rounded, gives the number of 0.1-second frames: "wait
                    // 0.1" runs 1 and "wait 5" runs 50; zero or less runs none but still prints a
                    // report.
                    for (int i = (int)Math.Round(double.Parse(w[1], CultureInfo.InvariantCulture) * 10); i > 0; i--)
                        Engine.RunFrame(0.1f);
                    Console.WriteLine(Report());
                    break;
                default:
                    throw new FormatException();
            }
        }
        catch (Exception e) when (e is FormatException || e is OverflowException)
        {
            // Only parse errors reach here, such as text that is not a number or an amount outside
            // the int range; other exceptions leave Handle.
            Console.WriteLine(Usage);
        }
    }

    private static int Number(string text)
    {
        return int.Parse(text, CultureInfo.InvariantCulture);
    }

    private Traverse View => Traverse.Create(UI.GetComponent<FeedView>());

    /// <summary>
    /// Null while the UI object has no FeedView, so Waiting then gives 0 and Labels gives an empty
    /// array.
    /// </summary>
    public RectTransform Feed => UI.GetComponent<FeedView>() ? View.Field<RectTransform>("root").Value : null;

    public int Waiting => Feed ? View.Field("queue").Property<int>("PendingCount").Value : 0;

    // The rows a player sees: those shown while the feed panel itself is shown.
    public Text[] Labels => Feed && Feed.GetComponent<CanvasGroup>().alpha > 0f ? Feed.GetComponentsInChildren<Text>(false) : new Text[0];

    public string[] Rows => Labels.Select(l => l.text).ToArray();

    public string Report()
    {
        // Each row's alpha is read from the CanvasGroup on the label's parent, giving lines such
        // as "  +3  Bread  (alpha 1.00)".
        string report = string.Concat(Labels.Select(l => $"  {l.text}  (alpha {l.transform.parent.GetComponent<CanvasGroup>().alpha:0.00})\n"));
        if (Feed)
            report += $"  waiting {Waiting}; panel at ({Feed.anchoredPosition.x:0.#}, {Feed.anchoredPosition.y:0.#}), width {Feed.sizeDelta.x:0.#}\n";
        return report + $"  game notice: \"{Notice.text}\"";
    }

    public static void Main()
    {
        Host host = new Host();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            host.Handle(line);
        }
    }
}
