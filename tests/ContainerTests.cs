/*
 * Tests a legacy chest's container once the game makes its object: its hover text, who may open
 * it, and that an opening is saved in the legacy status. An emptied legacy chest's ZDO is queued
 * for removal, while a plain container's is not. ChestObject builds that object by hand on a given
 * ZDO.
 */
using Legacy;
using UnityEngine;
using Xunit;

public class ContainerTests : WorldTest
{
    // The game makes a chest's object when a player comes near its ZDO.
    private static Container ChestObject(ZDO zdo)
    {
        var chest = new GameObject("LegacyChest");
        // Setting the ZDO directly lets the container read the chest's tags and items from the
        // placed ZDO.
        chest.AddComponent<ZNetView>().m_zdo = zdo;
        return chest.AddComponent<Container>();
    }

    [Fact]
    public void HoverTextNamesTheAncestorAndShowsTheOwnerHowToOpen()
    {
        var chest = ChestObject(PlaceChest("hover", "Ingrid"));
        // The owner sees the ancestor name and the open hint, another player sees only the name,
        // and a ZDO without chest tags gets the plain text.
        Assert.Equal("<color=orange><b>Chest</b> (Ingrid)</color>\n[<color=yellow><b>E</b></color>] Open", chest.GetHoverText());
        Program.StartLocalPlayer("Other", "hover-other", Items);
        Assert.Equal("<color=orange><b>Chest</b> (Ingrid)</color>", chest.GetHoverText());
        Assert.Equal("Chest\n[<color=yellow><b>E</b></color>] Open", ChestObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0)).GetHoverText());
    }

    [Fact]
    public void OnlyTheOwnerOrAGodOpensTheChestAndItsOpeningIsKept()
    {
        var zdo = PlaceChest("open");
        var owner = Player.m_localPlayer;
        Program.StartLocalPlayer("Other", "open-other", Items);
        var chest = ChestObject(zdo);
        // A non-owner's Interact still returns true, but it prints a refusal and leaves the chest
        // unopened.
        Assert.Contains("The ancestor spirit does not recognise you as kin", Output(() => Assert.True(chest.Interact(Player.m_localPlayer, false, false))));
        Assert.False(chest.IsInUse());
        Player.m_localPlayer.m_godMode = true;
        Assert.True(chest.Interact(Player.m_localPlayer, false, false));
        Assert.True(chest.IsInUse());
        // A fresh object starts unopened, so the owner's open is checked on its own.
        chest = ChestObject(zdo);
        Player.m_localPlayer = owner;
        Assert.True(chest.Interact(owner, false, false));
        Assert.True(chest.IsInUse());
        Assert.InRange(chest.m_inventory.NrOfItems(), 3, 4);
        // Reloading from disk shows that the opening was saved, not only held in memory.
        LegacyStatus.Load();
        Assert.True(LegacyStatus.s_legacyStatus["open"].m_chestOpened);
    }

    [Fact]
    public void EmptiedLegacyChestIsRemovedAndOtherContainersStay()
    {
        var chest = ChestObject(PlaceChest("empty-chest"));
        var other = ChestObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0));
        chest.CheckForChanges();
        other.CheckForChanges();
        // Unchanged inventories queue nothing for destroy.
        Assert.Empty(ZDOMan.instance.m_destroySendList);
        chest.m_inventory.RemoveAll();
        chest.CheckForChanges();
        // Emptying the chest queues only its own ZDO, not the plain container's.
        Assert.Equal(new[] { chest.m_nview.GetZDO().m_uid }, ZDOMan.instance.m_destroySendList);
        Program.RunCommand("legacy_list");
        Assert.Null(ChestOf("empty-chest"));
    }
}
