// The start: a stand-in for the loader and the game on a listen server. It boots the plug-in as the loader does,
// starts the game's objects as the game does, then runs console commands read from standard input, one a line.
// Usage: Host <config folder> <player name> <platform id> [Name:Type:Count ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Legacy;
using UnityEngine;

public static class Program
{
    public static string WorldPath => Path.Combine(Paths.ConfigPath, "world");

    public static void Main(string[] args)
    {
        var items = args[3..];
        StartLoader(args[0]);
        StartWorld(items);
        StartLocalPlayer(args[1], args[2], items);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                RunCommand(line);
            }
            catch (Exception e)
            {
                Debug.LogError(e.InnerException ?? e);
            }
        }
        ZDOMan.instance.Save(WorldPath);
    }

    // As the loader does: the config folder, then the plug-in added as a component.
    public static Mod StartLoader(string configPath)
    {
        Paths.ConfigPath = Directory.CreateDirectory(configPath).FullName;
        return new GameObject("BepInEx_Manager").AddComponent<Mod>();
    }

    // As the game does on a listen server: the objects that hold the items (Name:Type:Count) and the effects, then the world's objects.
    public static void StartWorld(string[] items, params GameObject[] prefabs)
    {
        Awake<ZNet>(znet => znet.m_isServer = true);
        Awake<ObjectDB>(objectDB => objectDB.m_items.AddRange(items.Select(ItemPrefab)));
        Awake<ZNetScene>(scene => scene.m_prefabs.AddRange(prefabs.Append(new GameObject("vfx_GodExplosion")).Append(new GameObject("vfx_spawn_large"))));
        new ZDOMan().Load(WorldPath);
        Terminal.InitTerminal();
    }

    public static void StartLocalPlayer(string name, string platformId, string[] items)
    {
        Player.m_localPlayer = CreatePlayer(name, platformId, items);
        new Game(new PlayerProfile { m_playerID = Player.m_localPlayer.m_playerID });
    }

    public static Player CreatePlayer(string name, string platformId, string[] items)
    {
        var gameObject = new GameObject(name);
        gameObject.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
        gameObject.AddComponent<Collider>();
        var player = gameObject.AddComponent<Player>();
        player.m_playerName = name;
        player.m_playerID = platformId.GetStableHashCode();
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_host = platformId, m_characterID = player.GetZDOID() });
        foreach (var item in items.Select(item => item.Split(':')))
            player.m_inventory.AddItem(item[0], int.Parse(item[2]), 100f, player.m_inventory.FindEmptySlot(true), false, 1, 0, 0L, "", new Dictionary<string, string>(), 0, false);
        return player;
    }

    // As the game's console: the line runs, then the objects it destroyed go.
    public static void RunCommand(string line)
    {
        Terminal.TryRunCommand(line);
        ZDOMan.instance.ProcessDestroyed();
    }

    private static GameObject ItemPrefab(string item)
    {
        var parts = item.Split(':');
        var prefab = new GameObject(parts[0]);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(parts[1]);
        return prefab;
    }

    // A component with its fields set before its Awake, as a scene's object is.
    private static T Awake<T>(Action<T> setup) where T : Component, new()
    {
        var gameObject = new GameObject(typeof(T).Name);
        gameObject.SetActive(false);
        var component = gameObject.AddComponent<T>();
        setup(component);
        gameObject.SetActive(true);
        return component;
    }
}
