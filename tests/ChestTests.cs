/*
 * Exercises the legacy chest flow on a running test world. A ritual stores a player's items, and
 * an admin command places a chest holding a filtered part of them. The tests then check the chest
 * list, reroll and restart paths against the chest ZDOs and the legacy status table. Other tests
 * check that admin RPCs refuse a non-admin peer, and that placement checks and item filtering keep
 * their bounds. All tests share the world and static state that WorldTest sets up, so each uses
 * its own legacy id to avoid reading another test's chest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Legacy;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

public class ChestTests : WorldTest
{
    /// <summary>
    /// These are the prefab names from WorldTest's Items, in the same order; the filter theory
    /// compares stored names against this order.
    /// </summary>
    private static readonly string[] Names = { "Wood", "SwordIron", "Coins", "TrophyDeer" };

    [Fact]
    public void PlaceAllPlacesAFilteredChestInTheRingAndKeepsTheLegacy()
    {
        // An itemless legacy is stored first, so the same place-all run must skip it: at the end
        // it has no chest and is not marked spawned.
        LegacyStorage.StoreLegacy(new PlayerLegacy("empty", "Nobody", new()));
        var chest = PlaceChest("place");
        // Projecting onto the ground plane drops the height, so this is the horizontal distance
        // from the world origin, which must fall in the 5000 to 8000 ring.
        var distance = Vector3.Distance(Vector3.zero, Vector3.ProjectOnPlane(chest.GetPosition(), Vector3.up));
        Assert.InRange(distance, 5000f, 8000f);
        Assert.Equal("Astrid", chest.GetString(LegacyChest.s_legacyChestNameZDOTag));
        var inventory = new Inventory(8, 4);
        // The chest ZDO keeps its contents as a base64 ZPackage, read back here into an 8 by 4
        // inventory.
        inventory.Load(new ZPackage(Convert.FromBase64String(chest.GetString(ZDOVars.s_items))));
        // Four kinds were stored, but a filtered kind may come out with no units drawn, so the
        // chest holds 3 or 4 distinct items.
        Assert.InRange(inventory.NrOfItems(), 3, 4);
        Assert.All(inventory.m_inventory, item => Assert.Contains(item.m_dropPrefab.name, Names));
        Assert.True(LegacyStatus.s_legacyStatus["place"].m_chestSpawned);
        // Filtering leaves the stored legacy whole: all four items are still there after the chest
        // is placed.
        Assert.Equal(4, LegacyStatus.s_legacyStatus["place"].m_legacy.GetItems().Count);
        Assert.Null(ChestOf("empty"));
        Assert.False(LegacyStatus.s_legacyStatus["empty"].m_chestSpawned);
    }

    [Fact]
    public void ListShowsEachLegacyWithItsChest()
    {
        var chest = PlaceChest("list", "Ingrid");
        // Each list line holds the id, the ancestor name in brackets, spawned in green, opened
        // state in red and the chest position, joined by " :: ".
        Assert.Contains($"list (Ingrid) :: <color=green>SPAWNED</color> :: <color=red>UNOPENED</color> :: {chest.GetPosition()}\n",
            Output(() => Program.RunCommand("legacy_list")));
    }

    [Fact]
    public void RerollReplacesTheChestAndRefusesAnUnknownLegacy()
    {
        var chest = PlaceChest("reroll");
        Program.RunCommand("legacy_reroll reroll");
        // Reroll destroys the old chest ZDO and places a new one, with a new uid, for the same
        // legacy.
        Assert.Null(ZDOMan.instance.GetZDO(chest.m_uid));
        Assert.NotEqual(chest.m_uid, ChestOf("reroll").m_uid);
        // An unknown id is answered with a printed message.
        Assert.Contains("Could not find Legacy entry for nobody", Output(() => Program.RunCommand("legacy_reroll nobody")));
    }

    [Fact]
    public void StatusAndChestsAreFoundAfterARestart()
    {
        var chest = PlaceChest("restart");
        LegacyStorage.StoreLegacy(new PlayerLegacy("removed", "Nobody", new()));
        LegacyStatus.Save();
        // The status file still names "removed", but its legacy file is gone, so loading after the
        // restart must drop that entry.
        File.Delete(LegacyStorage.GetLegacyFilePath("removed"));
        Restart();
        Assert.DoesNotContain("removed", LegacyStatus.s_legacyStatus.Keys);
        Assert.True(LegacyStatus.s_legacyStatus["restart"].m_chestSpawned);
        // Restart cleared the in-memory chest set, so the chest must be found again from the saved
        // world's tagged ZDOs.
        Assert.Contains(chest.m_uid, LegacyChest.s_legacyChests);
        Assert.Equal("restart", ZDOMan.instance.GetZDO(chest.m_uid).GetString(LegacyChest.s_legacyChestIDZDOTag));
    }

    [Fact]
    public void NonAdminPeerIsRefusedEachAdminCommand()
    {
        // This socket id is not in the admin list until it is added further down.
        var peer = new ZNetPeer(new ZRpc(new ZSocket("76561198000000099")), 7);
        ZNet.instance.AddPeer(peer);
        Program.StartLocalPlayer("Astrid", "host", Items);
        foreach (var command in new[] { "LegacyPlaceAll", "LegacyChestList" })
            ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, command);
        ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "LegacyReroll", "nobody");
        // Each of the three admin RPCs is answered with its own refusal, so the count is 3.
        Assert.Equal(3, peer.m_rpc.m_sent.Count(sent => sent.Method == "RemotePrint" && (string)sent.Parameters[0] == "You are not admin"));
        ZNet.instance.m_adminList.Add("76561198000000099");
        ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "LegacyChestList");
        // Once the id is an admin, the same RPC's last reply is the status printout.
        Assert.StartsWith("================= Legacy Status", (string)peer.m_rpc.m_sent.Last().Parameters[0]);
    }

    [Fact]
    public void ValidateLocationHoldsOnlyOnDryGentleGroundInTheRing()
    {
        var valid = new Vector3(6000f, 32f, 0f);
        // A GameObject with a Location component stands in for a placed location; points close to
        // it are refused, as the last case shows.
        var location = new GameObject("NoBuild");
        location.transform.position = new Vector3(0f, 50f, 6500f);
        location.AddComponent<Location>();
        Assert.True(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Meadows, valid, Vector3.up, null));
        Assert.False(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Ocean, valid, Vector3.up, null));
        Assert.False(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Mistlands, valid, Vector3.up, null));
        // The ring bounds hold just outside: a radius of 4999 is too near and 8001 too far.
        Assert.False(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Meadows, new Vector3(4999f, 50f, 0f), Vector3.up, null));
        Assert.False(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Meadows, new Vector3(0f, 50f, -8001f), Vector3.up, null));
        // Height 31.9 falls below the 32 of the valid point and is refused.
        Assert.False(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Meadows, new Vector3(6000f, 31.9f, 0f), Vector3.up, null));
        // A normal whose up part is 0.8 is too steep, while 0.9165 passes, so the slope limit lies
        // between them.
        Assert.False(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Meadows, valid, new Vector3(0.6f, 0.8f, 0f), null));
        Assert.True(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Meadows, valid, new Vector3(0.4f, 0.9165f, 0f), null));
        // This point is 10 units from the location above and is refused, though its radius and
        // height are valid.
        Assert.False(LegacyChestSpawner.ValidateLocation(Heightmap.Biome.Meadows, new Vector3(0f, 50f, 6510f), Vector3.up, null));
    }

    [Theory]
    [InlineData(ItemType.Material, 3300, 3500)]
    [InlineData(ItemType.OneHandedWeapon, 3200, 3400)]
    [InlineData(ItemType.None, 4000, 4000)]
    public void FilterLegacyKeepsThreeItemsWholeAndDrawsEachUnitOfTheRest(ItemType type, int min, int max)
    {
        // All four names get the same type and a stack of 1000, so the sum shows how much the
        // filter keeps: 4000 for None, and 3000 plus a drawn share of the fourth stack for the
        // other types.
        var items = Names.Select(name => Tuple.Create(name, type, new ItemDrop.ItemData { m_stack = 1000 })).ToList();
        var legacy = new PlayerLegacy("filter", "Astrid", items);
        var filtered = LegacyChestSpawner.FilterLegacy(legacy).GetItems();
        Assert.InRange(filtered.Sum(item => item.Item3.m_stack), min, max);
        Assert.Equal(Names, legacy.GetItems().Select(item => item.Item1));
        // FilterLegacy leaves its input alone: names, order and stacks are unchanged.
        Assert.All(legacy.GetItems(), item => Assert.Equal(1000, item.Item3.m_stack));
        var few = new PlayerLegacy("filter", "Astrid", items.Take(2).ToList());
        // With only two items, both are kept whole, giving 2000.
        Assert.Equal(2000, LegacyChestSpawner.FilterLegacy(few).GetItems().Sum(item => item.Item3.m_stack));
    }
}
