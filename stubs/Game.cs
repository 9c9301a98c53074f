// Stand-in for the game's own types, which are not here: the members the plug-in reads, the private
// fields it reads by name, and the plain game behaviour of the methods it patches. Patched methods
// are never inlined, so the JIT cannot skip Harmony's patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    public bool IsLocalPlayer;
    public CharacterUI CharacterUI;
    public CharacterInventory Inventory;
}

public class CharacterUI : MonoBehaviour
{
    public Character TargetCharacter;
    public Transform SmallNotificationPanel;
    private RectTransform m_gameplayPanelsHolder;
}

public class QuickSlotPanel : MonoBehaviour
{
}

public class EquipmentSlot : MonoBehaviour
{
    public Character Character;
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance;
    public bool IsOverallLoadingDone, IsGameplayLoading;

    private void Awake()
    {
        Instance = this;
    }
}

public class Item : MonoBehaviour
{
    public int ItemID;
    public string Name;
    public Sprite ItemIcon;
    public bool IsStackable, IsEquipped;
    public int RemainingAmount = 1;
    public ItemContainer ParentContainer;
    public Character OwnerCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ChangeOwner(Character character)
    {
        OwnerCharacter = character;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnContainerChangedOwner(Character character)
    {
        ChangeOwner(character);
    }
}

public class ItemContainer : Item
{
    public readonly List<Item> Items = new List<Item>();
    public int ContainedSilver;

    public void AddItem(Item item)
    {
        item.ParentContainer?.Items.Remove(item);
        Items.Add(item);
        item.ParentContainer = this;
    }

    // The contents follow their container to its new owner.
    public override void ChangeOwner(Character character)
    {
        base.ChangeOwner(character);
        foreach (Item item in Items.ToArray())
            item.OnContainerChangedOwner(character);
    }
}

public class Bag : Item
{
    public ItemContainer Container;

    public override void ChangeOwner(Character character)
    {
        base.ChangeOwner(character);
        Container.ChangeOwner(character);
    }
}

public class Ammunition : Item
{
    public int MaxStackAmount;
}

public class Currency : Item
{
    public static Currency SilverPrefab;
}

public class Skill : Item
{
}

public class CharacterInventory : MonoBehaviour
{
    private Character m_character;
    public ItemContainer Pouch;
    public Bag EquippedBag;
    public Ammunition EquippedAmmunition;
    public EquipmentSlot BagSlot;

    public bool HasABag => EquippedBag;
    public int ContainedSilver => Pouch.ContainedSilver;

    public Ammunition GetEquippedAmmunition()
    {
        return EquippedAmmunition;
    }

    // With autoStack set, a batch of the equipped ammunition first tops up the equipped stack. Silver
    // coins become carried silver, a first bag is worn, the rest goes into the pouch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeItem(Item item, bool autoStack)
    {
        Ammunition equipped = GetEquippedAmmunition();
        if (autoStack && equipped && item != equipped && item.ItemID == equipped.ItemID)
        {
            int moved = Math.Min(item.RemainingAmount, equipped.MaxStackAmount - equipped.RemainingAmount);
            equipped.RemainingAmount += moved;
            item.RemainingAmount -= moved;
            if (item.RemainingAmount == 0)
                return;
        }
        int quantity = item.IsStackable ? item.RemainingAmount : 1;
        if (item is Currency)
            Pouch.ContainedSilver += quantity;
        else if (item is Bag bag && !HasABag)
        {
            bag.transform.SetParent(BagSlot.transform);
            bag.IsEquipped = true;
            EquippedBag = bag;
        }
        else
            Pouch.AddItem(item);
        item.ChangeOwner(m_character);
        NotifyItemTake(item, quantity);
    }

    // The game's own small pickup notice.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyItemTake(Item item, int quantity)
    {
        m_character.CharacterUI.SmallNotificationPanel.GetComponentInChildren<Text>(true).text = quantity + " " + item.Name;
    }

    // Only the second amount, the silver, is carried in this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMoney(int amount, int silver, bool notify)
    {
        Pouch.ContainedSilver += silver;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeAllContent(ItemContainer container, bool autoStack)
    {
        foreach (Item item in container.Items.ToArray())
            TakeItem(item, autoStack);
        AddMoney(0, container.ContainedSilver, true);
        container.ContainedSilver = 0;
    }
}
