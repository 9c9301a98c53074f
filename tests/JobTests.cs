/*
 * Drives the plug-in end to end: each test writes the settings file where the base class reads it,
 * builds a Host and feeds it command lines. It then compares the feed's shown rows, its waiting
 * count, the panel's place or the game's own notice. Dispose deletes the file and destroys the
 * Plugin component, which the last test shows also removes its patches and its panel.
 */
using System;
using System.IO;
using HarmonyLib;
using PickupNotificationAdjustment;
using UnityEngine;
using Xunit;

// Plugin's statics and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the loader and the game through the example's Host, then unloads the plug-in.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Must match the path BaseUnityPlugin builds from the GUID in the plug-in's attribute,
    /// relative to the working directory.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/" + Plugin.Id + ".cfg";
    private Host host;

    private Host Start(string config = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // An empty string still writes the file, so settings from an earlier test never carry
        // over.
        File.WriteAllText(ConfigPath, config);
        return host = new Host();
    }

    public void Dispose()
    {
        File.Delete(ConfigPath);
        UnityEngine.Object.Destroy(host.Plugin);
    }

    [Fact]
    public void LoadBindsTheConfigFileAndPatches()
    {
        Start("[Display]\nVisible items = 1\n");
        host.Handle("take Bread 3");
        // With one visible row, Milk waits behind Bread: one row is shown and one is pending.
        host.Handle("take Milk 2");
        host.Handle("wait 0.1");
        Assert.Equal(new[] { "+3  Bread" }, host.Rows);
        Assert.Equal(1, host.Waiting);
    }

    [Fact]
    public void PickupShowsOnceInsteadOfTheGameNoticeAndMergesWhileShown()
    {
        Start();
        host.Handle("take Bread 3");
        host.Handle("wait 1");
        Assert.Equal(new[] { "+3  Bread" }, host.Rows);
        // This batch merges into the Bread row that is still shown, giving +5, while the game's
        // notice stays empty.
        host.Handle("take Bread 2");
        // The game wears a helmet straight into an equipment slot, with no notice of its own.
        Item helmet = host.Make<Item>("Helmet", 1);
        helmet.transform.SetParent(host.Inventory.BagSlot.transform);
        helmet.IsEquipped = true;
        helmet.ChangeOwner(host.Player);
        host.Handle("wait 0.1");
        Assert.Equal(new[] { "+5  Bread", "+1  Helmet" }, host.Rows);
        Assert.Equal("", host.Notice.text);
    }

    [Fact]
    public void BagContentsStashDepositsSkillsAndOwnedItemsAreNoPickups()
    {
        Start();
        host.Handle("bag Rope 4");
        // The rope arrives inside the worn bag and from the stash, the torch changes hands while
        // already owned, and the skill keeps the game's notice; only the backpack itself gets a
        // row.
        host.Handle("stash Rope 4");
        Item owned = host.Make<Item>("Torch", 1);
        host.Inventory.Pouch.AddItem(owned);
        owned.OwnerCharacter = host.Player;
        owned.ChangeOwner(host.Player);
        host.Inventory.TakeItem(host.Make<Skill>("Fire Sigil", 1), true);
        host.Handle("wait 0.1");
        Assert.Equal(new[] { "+1  Backpack" }, host.Rows);
        Assert.Equal("1 Fire Sigil", host.Notice.text);
    }

    [Fact]
    public void AmmunitionShowsItsWholeBatchInOneRow()
    {
        Start();
        // The 9 arrows that top up the stack and the 11 put in the pouch show as one +20 row.
        host.Handle("ammo 20");
        host.Handle("wait 0.1");
        Assert.Equal(99, host.Arrows.RemainingAmount);
        // Refilling the equipped stack afterwards is no pickup: only its free room was expected.
        host.Arrows.RemainingAmount = 80;
        host.Handle("wait 0.1");
        host.Arrows.RemainingAmount = 85;
        host.Handle("wait 0.1");
        Assert.Equal(new[] { "+20  Arrow" }, host.Rows);
    }

    [Fact]
    public void SilverFromMoneyLootAndCoinsShowsOnce()
    {
        Start();
        host.Handle("silver 25");
        host.Handle("wait 0.1");
        Assert.Equal(new[] { "+25  Silver" }, host.Rows);
        // The 30 looted and the 10 from coins merge into the shown 25 to give 65, and the merged
        // row keeps its first place.
        host.Handle("loot Gem 1 30");
        host.Handle("coins 10");
        host.Handle("wait 0.1");
        Assert.Equal(new[] { "+65  Silver", "+1  Gem" }, host.Rows);
    }

    [Fact]
    public void RowsWaitTheirTurnAgeOnlyWhileShownAndClearOnLoadOrCharacterChange()
    {
        Start();
        foreach (string name in new[] { "A", "B", "C", "D", "E", "F", "G" })
            host.Handle("take " + name + " 1");
        host.Handle("wait 0.1");
        host.Handle("hide");
        // While the screen is hidden, ten seconds pass without the rows ageing or leaving.
        host.Handle("wait 10");
        Assert.Empty(host.Rows);
        host.Handle("show");
        host.Handle("wait 0.1");
        Assert.Equal(6, host.Rows.Length);
        Assert.Equal(1, host.Waiting);
        // After five more seconds only G, which waited for a slot, is left.
        host.Handle("wait 5");
        Assert.Equal(new[] { "+1  G" }, host.Rows);
        host.Handle("load");
        host.Handle("wait 0.1");
        Assert.Empty(host.Rows);
        host.Handle("take Bread 1");
        // A new target character clears the feed, including the Bread taken just before.
        host.UI.TargetCharacter = new GameObject("Other player").AddComponent<Character>();
        host.Handle("wait 0.2");
        Assert.Empty(host.Rows);
    }

    [Fact]
    public void PanelSitsAboveTheBottomHotbarInsideTheScreen()
    {
        Start("[Position]\nRight margin = 5000\nVertical offset = 10\n");
        host.Handle("take Bread 1");
        host.Handle("wait 0.1");
        // The hotbar's top is 100 above the screen's bottom; the 350 wide panel stays on the screen.
        Assert.Equal(new Vector2(-1570f, 114f), host.Feed.anchoredPosition);
        Assert.Equal(350f, host.Feed.sizeDelta.x);
    }

    [Fact]
    public void DisabledShowsNothingAndKeepsTheGameNotices()
    {
        Start("[General]\nEnabled = false\n");
        host.Handle("take Bread 3");
        host.Handle("wait 0.1");
        Assert.Empty(host.Rows);
        Assert.Equal("3 Bread", host.Notice.text);
    }

    [Fact]
    public void UnloadRemovesPatchesAndFeeds()
    {
        Start();
        host.Handle("take Bread 3");
        host.Handle("wait 0.1");
        RectTransform panel = host.Feed;
        UnityEngine.Object.Destroy(host.Plugin);
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        // The destroyed panel counts as false through Object's implicit bool.
        Assert.True(!panel);
        // With the patches gone, the game writes its own notice again.
        host.Handle("take Milk 2");
        Assert.Equal("2 Milk", host.Notice.text);
    }
}
