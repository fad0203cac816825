using System;
using System.IO;
using System.Linq;
using Legacy;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in boots once in a process, as the host boots it, in a new config folder; a listen server's world then runs.
public abstract class WorldTest
{
    protected static readonly string[] Items = { "Wood:Material:20", "SwordIron:OneHandedWeapon:1", "Coins:Misc:50", "TrophyDeer:Trophy:2" };
    protected static readonly Mod Plugin = Program.StartLoader(Path.Combine(Path.GetTempPath(), "legacy-tests-" + Guid.NewGuid()));

    static WorldTest() => StartWorld();

    // The game's start, with a portal prefab standing in for the bundle's blank art.
    protected static void StartWorld()
    {
        var portal = new GameObject(LegacyRitual.legacyPortalPrefabName);
        new GameObject("trigger").transform.SetParent(portal.transform);
        Program.StartWorld(Items, portal);
    }

    // The server stops, keeping its world, and starts again.
    protected static void Restart()
    {
        ZDOMan.instance.Save(Program.WorldPath);
        LegacyChest.s_initialized = false;
        LegacyChest.s_legacyChests.Clear();
        StartWorld();
    }

    protected static string Output(Action action)
    {
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return writer.ToString();
    }

    // A local player with the test items runs the ritual; an admin places all chests. The chest of that player's legacy.
    protected static ZDO PlaceChest(string id, string name = "Astrid")
    {
        Program.StartLocalPlayer(name, id, Items);
        Program.RunCommand("legacy_test_ritual");
        Program.RunCommand("legacy_place_all");
        return ChestOf(id);
    }

    protected static ZDO ChestOf(string id) => LegacyChest.s_legacyChests.Select(ZDOMan.instance.GetZDO)
        .LastOrDefault(zdo => zdo != null && zdo.GetString(LegacyChest.s_legacyChestIDZDOTag) == id);
}
