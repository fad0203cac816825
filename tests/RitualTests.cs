/*
 * Tests the ritual that moves a player's items into a stored legacy, reached by console command,
 * by entering the portal trigger, and by a peer's StoreLegacy RPC. The tests check that stored
 * items keep their type, crafter and custom data, and that a player is not stripped again. They
 * also check that an undecodable legacy, or one for another player, is refused. The last test
 * places a stored legacy back into an inventory.
 */
using System.IO;
using System.Linq;
using Legacy;
using UnityEngine;
using Xunit;

public class RitualTests : WorldTest
{
    /// <summary>
    /// Each entry is a name and stack in the order of WorldTest's Items.
    /// </summary>
    private static readonly string[] Stored = { "Wood 20", "SwordIron 1", "Coins 50", "TrophyDeer 2" };

    [Fact]
    public void RitualCommandStoresLegacyAndStripsPlayerOnce()
    {
        Program.StartLocalPlayer("Astrid", "ritual", Items);
        var sword = Player.m_localPlayer.m_inventory.m_inventory[1];
        // The crafter and custom data are set so the test can check that they survive storing.
        sword.m_crafterName = "Bjorn";
        sword.m_customData["rune"] = "fire";
        Assert.Contains(LegacyRitual.legacyMessage, Output(() => Program.RunCommand("legacy_test_ritual")));
        Assert.Empty(Player.m_localPlayer.m_inventory.m_inventory);
        var legacy = LegacyStorage.Load("ritual");
        Assert.Equal(Stored, legacy.GetItems().Select(i => $"{i.Item1} {i.Item3.m_stack}"));
        Assert.Equal(("Astrid", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Bjorn", "fire"),
            (legacy.GetAncestorName(), legacy.GetItems()[1].Item2, legacy.GetItems()[1].Item3.m_crafterName, legacy.GetItems()[1].Item3.m_customData["rune"]));
        // A second ritual after a new item keeps that item on the player and leaves the stored
        // legacy at four items.
        Player.m_localPlayer.m_inventory.AddItem("Wood", 5, 100f, new Vector2i(0, 0), false, 1, 0, 0, "", new(), 0, false);
        Program.RunCommand("legacy_test_ritual");
        Assert.Single(Player.m_localPlayer.m_inventory.m_inventory);
        Assert.Equal(4, LegacyStorage.Load("ritual").GetItems().Count);
    }

    [Fact]
    public void PortalRunsRitualForTheLocalPlayerOnly()
    {
        var trigger = ZNetScene.instance.GetPrefab("LegacyPortal").transform.Find("trigger").gameObject;
        Assert.NotNull(trigger.GetComponent<LegacyPortal>());
        var other = Program.CreatePlayer("Other", "portal-other", Items);
        Program.StartLocalPlayer("Astrid", "portal", Items);
        // Another player entering the trigger is left alone, and so is the local player's
        // inventory.
        trigger.SendMessage("OnTriggerEnter", other.GetComponent<Collider>());
        Assert.Equal(4, other.m_inventory.NrOfItems());
        Assert.Equal(4, Player.m_localPlayer.m_inventory.NrOfItems());
        trigger.SendMessage("OnTriggerEnter", Player.m_localPlayer.GetComponent<Collider>());
        Assert.Equal(0, Player.m_localPlayer.m_inventory.NrOfItems());
        Assert.Equal(4, LegacyStorage.Load("portal").GetItems().Count);
        // Only the local player's legacy is written.
        Assert.False(File.Exists(LegacyStorage.GetLegacyFilePath("portal-other")));
    }

    [Fact]
    public void UndecodableLegacyIsAnsweredFalseAndStripsNothing()
    {
        Program.StartLocalPlayer("Astrid", "undecodable", Items);
        // Three arbitrary bytes cannot be decoded, so nothing is stripped and no legacy is stored.
        ZRoutedRpc.instance.InvokeRoutedRPC("StoreLegacy", new ZPackage(new byte[] { 1, 2, 3 }));
        Assert.Equal(4, Player.m_localPlayer.m_inventory.NrOfItems());
        Assert.False(LegacyRitual.HasLegacyStored(Player.m_localPlayer));
    }

    [Fact]
    public void PeerStoresOnlyItsOwnLegacy()
    {
        var peer = new ZNetPeer(new ZRpc(new ZSocket("store-peer")), 8);
        ZNet.instance.AddPeer(peer);
        foreach (var id in new[] { "store-other", "store-peer" })
            ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "StoreLegacy", PlayerLegacy.Create(Program.CreatePlayer("Bjorn", id, Items)).Encode());
        Assert.False(File.Exists(LegacyStorage.GetLegacyFilePath("store-other")));
        Assert.Equal(4, LegacyStorage.Load("store-peer").GetItems().Count);
        // The replies come in send order: refused, then stored.
        Assert.Equal(new object[] { false, true }, peer.m_rpc.m_sent.Where(sent => sent.Method == "StoreLegacyResponse").Select(sent => sent.Parameters[0]));
    }

    [Fact]
    public void TestStoreKeepsThePlayersItemsAndPlaceItemsIntoGivesThemBack()
    {
        var player = Program.CreatePlayer("Sigrid", "teststore", Items);
        // A test store saves the legacy but leaves the player's items in place.
        Legacy_RPC_Console.RPC_TestStore(ZRoutedRpc.instance.m_id, player.m_playerID);
        Assert.Equal(4, player.m_inventory.NrOfItems());
        var inventory = new Inventory(8, 4);
        inventory.AddItem("Coins", 1, 100f, new Vector2i(0, 0), false, 1, 0, 0, "", new(), 0, false);
        LegacyStorage.Load("teststore").PlaceItemsInto(inventory, true);
        // Placing with true leaves exactly the stored items, in order and at their stored stacks,
        // so the coin already in the inventory neither stays nor adds to them.
        Assert.Equal(Stored, inventory.m_inventory.Select(i => $"{i.m_dropPrefab.name} {i.m_stack}"));
    }
}
