/*
 * Wires the Legacy feature into the game and the mod loader, and stores each player's legacy as a
 * file in the config folder. Console commands on the client fire routed RPCs, and the handlers act
 * only when running on the server. Most handlers also require the sender to pass an admin check.
 * Chest placement, rerolls and status listings read the shared LegacyStatus table and the
 * LegacyChest ZDO list. Stored files sit under the "Legacy" config subfolder, keyed by an
 * identifier. RPC registration and status loading happen each time ZNet awakes, and the plugin's
 * Awake sets up synced config, the file watcher, Harmony patches and the storage folder.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Legacy
{
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    public static class Terminal_Patch
    {
        /// <summary>
        /// Runs after the terminal initialises and registers the mod's console commands, which
        /// forward their work to the RPCs registered in RegisterRPC.
        /// </summary>
        public static void Postfix()
        {
            new Terminal.ConsoleCommand("legacy_test_ritual", "", delegate (Terminal.ConsoleEventArgs args)
            {
                LegacyRitual.RunRitual(Player.m_localPlayer);
            }, true);
            new Terminal.ConsoleCommand("legacy_place_all", "", delegate (Terminal.ConsoleEventArgs args)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC("LegacyPlaceAll");
            }, true);
            new Terminal.ConsoleCommand("legacy_list", "", delegate (Terminal.ConsoleEventArgs args)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC("LegacyChestList");
            }, true);
            new Terminal.ConsoleCommand("legacy_reroll", "", delegate (Terminal.ConsoleEventArgs args)
            {
                // Joins every argument after the command name with single spaces, so
                // "legacy_reroll a b" sends "a b". With no arguments the segment is empty and the
                // identifier is an empty string.
                string identifier = string.Join(" ", (IEnumerable<string>)new ArraySegment<string>(args.Args, 1, args.Args.Length - 1));
                ZRoutedRpc.instance.InvokeRoutedRPC("LegacyReroll", identifier);
            }, true);
        }
    }
    public static class Legacy_RPC_Console {
        /// <summary>
        /// The host's own calls count as admin: on a server with a local player, a null peer is how
        /// a locally sent RPC appears. Any other caller must have its socket host name in the
        /// server's admin list, and each link in that chain is null-checked first.
        /// </summary>
        public static bool IsAdminRPC(ZNetPeer peer) {
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null && peer == null) {
                return true;
            }
            return ZNet.instance.m_adminList != null && peer != null && peer.m_rpc != null && peer.m_rpc.GetSocket() != null && ZNet.instance.m_adminList.Contains(peer.m_rpc.GetSocket().GetHostName());
        }

        public static void RPC_TestStore(long sender, long playerID) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            Player player = Player.GetPlayer(playerID);
            if (player != null) {
                LegacyStorage.StoreLegacy(PlayerLegacy.Create(player));
            }
        }

        /// <summary>
        /// Places chests only for legacies whose chest has not spawned yet. Entries are read after
        /// a file refresh so that legacies stored since the last load are included.
        /// </summary>
        public static void RPC_PlaceAll(long sender) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (!IsAdminRPC(peer)) {
                ZNet.instance.RemotePrint(peer.m_rpc, "You are not admin");
                return;
            }
            LegacyStatus.RefreshLegacyFiles();
            List<PlayerLegacy> legacies = new List<PlayerLegacy>();
            legacies.AddRange(LegacyStatus.s_legacyStatus.Values.Where((LegacyStatus ls) => !ls.m_chestSpawned).Select((LegacyStatus ls) => ls.m_legacy));
            LegacyChestSpawner.PlaceAll(legacies);
        }

        /// <summary>
        /// Replaces the chest for one identifier. An unknown identifier returns before anything is
        /// destroyed.
        /// </summary>
        public static void RPC_Reroll(long sender, string identifier) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (!IsAdminRPC(peer)) {
                ZNet.instance.RemotePrint(peer.m_rpc, "You are not admin");
                return;
            }
            if (!LegacyStatus.s_legacyStatus.ContainsKey(identifier)) {
                ZNet.instance.RemotePrint(peer?.m_rpc, "Could not find Legacy entry for " + identifier);
                return;
            }
            // Tracked chest IDs whose ZDO no longer resolves become null and are dropped, so only
            // live chests are compared.
            List<ZDO> chests = LegacyChest.s_legacyChests.ConvertAll((ZDOID zdoid) => ZDOMan.instance.GetZDO(zdoid));
            chests.RemoveAll((ZDO z) => z == null);
            foreach (ZDO chest in chests) {
                if (chest.GetString(LegacyChest.s_legacyChestIDZDOTag) == identifier) {
                    // Every live chest tagged with this identifier is queued for destruction,
                    // including duplicates, before a single new one is placed.
                    ZDOMan.instance.m_destroySendList.Add(chest.m_uid);
                }
            }
            LegacyChestSpawner.Place(LegacyStatus.s_legacyStatus[identifier].m_legacy);
        }

        /// <summary>
        /// Accepts a legacy only for the sender's own identity. A remote peer must match its socket
        /// host name, and a local call must match the local player's identifier. Every outcome,
        /// including a decode or write exception, answers the sender with StoreLegacyResponse.
        /// </summary>
        public static void RPC_StoreLegacy(long sender, ZPackage legacyPackage) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            try {
                PlayerLegacy l = PlayerLegacy.Decode(legacyPackage);
                if (l.GetIdentifier() != (peer != null ? peer.m_rpc.GetSocket().GetHostName() : PlayerLegacy.GetIdentifier(Player.m_localPlayer))) {
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "StoreLegacyResponse", false);
                    return;
                }
                LegacyStorage.StoreLegacy(l);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "StoreLegacyResponse", true);
            } catch (Exception) {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "StoreLegacyResponse", false);
            }
        }

        public static void RPC_StoreLegacyResponse(long sender, bool success) {
            LegacyRitual.LegacyStoreResponse(success);
        }

        /// <summary>
        /// Called when a chest is opened. Updates the status of a known identifier and logs an
        /// error for an unknown one.
        /// </summary>
        public static void RPC_NotifyChestOpened(long sender, string identifier) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            if (!LegacyStatus.s_legacyStatus.ContainsKey(identifier)) {
                Debug.LogError("LEGACY :: ERROR, Chest Open notification for unknown chest, identifier " + identifier);
                return;
            }
            LegacyStatus.NotifyChestOpen(LegacyStatus.s_legacyStatus[identifier].m_legacy);
        }

        /// <summary>
        /// Builds a colour-tagged status report and prints it on the requesting admin's console.
        /// </summary>
        public static void RPC_RequestLegacyChestList(long sender) {
            if (!ZNet.instance.IsServer()) {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (!IsAdminRPC(peer)) {
                ZNet.instance.RemotePrint(peer.m_rpc, "You are not admin");
                return;
            }
            LegacyStatus.RefreshLegacyFiles();
            List<ZDO> chests = LegacyChest.s_legacyChests.ConvertAll((ZDOID zdoid) => ZDOMan.instance.GetZDO(zdoid));
            chests.RemoveAll((ZDO z) => z == null);
            // Chests with no legacy ID tag are left out of both the count and the lookup.
            chests.RemoveAll((ZDO z) => !z.GetString(LegacyChest.s_legacyChestIDZDOTag, out _));
            Dictionary<string, ZDO> chestByOwner = new Dictionary<string, ZDO>();
            foreach (ZDO chest in chests) {
                // If two chests share an identifier, the later one in the list wins, so only one
                // position is reported per entry.
                chestByOwner[chest.GetString(LegacyChest.s_legacyChestIDZDOTag)] = chest;
            }
            string text = "================= Legacy Status  ================\n";
            text += $"{LegacyStatus.s_legacyStatus.Count} Legacy entries in DB, {chests.Count} Legacy chests in world\n---\n";
            foreach (KeyValuePair<string, LegacyStatus> entry in LegacyStatus.s_legacyStatus) {
                // Each entry gives one line, e.g. "abc (Name) :: SPAWNED :: OPENED :: (x, y, z)".
                // The open state and position are only added for spawned entries, and "<not
                // present>" means no live chest carries that ID.
                text = text + entry.Key + " (" + entry.Value.m_legacy.GetAncestorName() + ") :: " + (entry.Value.m_chestSpawned ? "<color=green>SPAWNED</color>" : "<color=red>NOT SPAWNED</color>");
                if (entry.Value.m_chestSpawned) {
                    text = text + " :: " + (entry.Value.m_chestOpened ? "<color=green>OPENED</color>" : "<color=red>UNOPENED</color>");
                    text = text + " :: " + (chestByOwner.ContainsKey(entry.Key) ? chestByOwner[entry.Key].GetPosition().ToString() : "<not present>");
                }
                text += "\n";
            }
            text += "=================================================\n";
            ZNet.instance.RemotePrint(peer?.m_rpc, text);
        }

        /// <summary>
        /// The names registered here must match the strings used by the console commands and by any
        /// InvokeRoutedRPC callers.
        /// </summary>
        public static void RegisterRPC() {
            ZRoutedRpc.instance.Register<ZPackage>("StoreLegacy", RPC_StoreLegacy);
            ZRoutedRpc.instance.Register<bool>("StoreLegacyResponse", RPC_StoreLegacyResponse);
            ZRoutedRpc.instance.Register<string>("LegacyNotifyOpen", RPC_NotifyChestOpened);
            ZRoutedRpc.instance.Register<string>("LegacyReroll", RPC_Reroll);
            ZRoutedRpc.instance.Register("LegacyPlaceAll", RPC_PlaceAll);
            ZRoutedRpc.instance.Register("LegacyChestList", RPC_RequestLegacyChestList);
        }
    }
    public class LegacyStorage
    {
        public static string GetLegacyFolder()
        {
            return Path.Combine(Paths.ConfigPath, "Legacy");
        }

        /// <summary>
        /// Resolves "&lt;config&gt;/Legacy/&lt;id&gt;.legacy" and rejects identifiers that would
        /// land anywhere else. "abc" is accepted, while "../abc" or "a/b" resolve to a different
        /// directory and throw ArgumentException. The comparison ignores case.
        /// </summary>
        public static string GetLegacyFilePath(string steamID)
        {
            string folder = Path.GetFullPath(GetLegacyFolder());
            string path = Path.GetFullPath(Path.Combine(folder, steamID + ".legacy"));
            if (!string.Equals(Path.GetDirectoryName(path), folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid legacy identifier", nameof(steamID));
            }
            return path;
        }

        /// <summary>
        /// Files hold a 32-bit length followed by that many bytes of an encoded ZPackage. Only a
        /// failure to open the file gives null. Read errors still close the reader and then
        /// propagate, and decoding happens after the file is closed.
        /// </summary>
        public static PlayerLegacy Load(string id)
        {
            BinaryReader binaryReader;
            try
            {
                binaryReader = new BinaryReader(new FileStream(GetLegacyFilePath(id), FileMode.Open, FileAccess.Read));
            } catch (Exception)
            {
                Debug.Log("Couldn't find legacy file for player");
                return null;
            }
            byte[] content;
            try
            {
                int count = binaryReader.ReadInt32();
                content = binaryReader.ReadBytes(count);
            } finally
            {
                binaryReader.Close();
            }
            return PlayerLegacy.Decode(new ZPackage(content));
        }

        public static List<PlayerLegacy> LoadAll()
        {
            List<PlayerLegacy> legacies = new List<PlayerLegacy>();
            DirectoryInfo directoryInfo = new DirectoryInfo(GetLegacyFolder());
            FileInfo[] files = directoryInfo.GetFiles("*.legacy");
            foreach (FileInfo fileInfo in files)
            {
                // Removes the 7 characters of ".legacy" to recover the identifier, so "abc.legacy"
                // loads as "abc".
                legacies.Add(Load(fileInfo.Name.Substring(0, fileInfo.Name.Length - 7)));
            }
            // Files that could not be opened yield null and are dropped from the result.
            legacies.RemoveAll((PlayerLegacy x) => x == null);
            return legacies;
        }

        /// <summary>
        /// Must run before any store, since StoreLegacy opens the file without creating missing
        /// folders.
        /// </summary>
        public static void Init()
        {
            if (!Directory.Exists(GetLegacyFolder()))
            {
                Debug.Log("LEGACY :: Creating folder " + GetLegacyFolder());
                Directory.CreateDirectory(GetLegacyFolder());
            }
        }

        /// <summary>
        /// Writes the same length-prefixed layout that Load reads, under the identifier reported by
        /// the legacy itself.
        /// </summary>
        public static void StoreLegacy(PlayerLegacy l)
        {
            ZPackage zPackage = l.Encode();
            BinaryWriter binaryWriter = new BinaryWriter(new FileStream(GetLegacyFilePath(l.GetIdentifier()), FileMode.OpenOrCreate, FileAccess.Write));
            byte[] array = zPackage.GetArray();
            binaryWriter.Write(array.Length);
            binaryWriter.Write(array);
            binaryWriter.Flush();
            binaryWriter.Close();
        }

        /// <summary>
        /// Maps a character to its player-list entry by ZDOID and loads by that entry's host value.
        /// Returns null when the character has no entry.
        /// </summary>
        public static PlayerLegacy LoadPlayer(Player p)
        {
            if (!ZNet.instance.GetPlayerList().Exists((ZNet.PlayerInfo pi) => pi.m_characterID == p.GetZDOID()))
            {
                Debug.Log("LEGACY :: Couldn't find a ZNet Playerinfo for player");
                return null;
            }
            ZNet.PlayerInfo playerInfo = ZNet.instance.GetPlayerList().Find((ZNet.PlayerInfo pi) => pi.m_characterID == p.GetZDOID());
            return Load(playerInfo.m_host);
        }
    }
    [BepInPlugin(ModGuid, ModName, ModVer)]
    public class Mod : BaseUnityPlugin
    {
        private const string AuthorName = "ValviLia";

        private const string ModName = "Legacy";

        private const string ModVer = "0.0.5";

        private const string ModGuid = "lorbeto.legacy";

        public static ConfigEntry<bool> _configLocked;

        private Harmony _harmony;

        private FileSystemWatcher _watcher;

        /// <summary>
        /// Binds an entry in this plugin's config file and registers it with ServerSync so the
        /// server's value is pushed to clients.
        /// </summary>
        public ConfigEntry<T> SyncedConfig<T>(string group, string name, T defaultVal, string desc)
        {
            ConfigEntry<T> config = Config.Bind(group, name, defaultVal, new ConfigDescription(desc));
            configSync.AddConfigEntry(config).SynchronizedConfig = true;
            return config;
        }

        private readonly ConfigSync configSync = new ConfigSync(ModName)
        {
            DisplayName = ModName,
            CurrentVersion = ModVer,
            MinimumRequiredVersion = ModVer
        };

        private void Awake()
        {
            _configLocked = SyncedConfig("General", "Force Server Config", true, "Force Server Config");
            // Registers this entry as ServerSync's locking entry, the switch that decides whether
            // server values override local ones.
            configSync.AddLockingConfigEntry(_configLocked);
            SetupWatcher();
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
            LegacyStorage.Init();
        }

        /// <summary>
        /// Watches the whole config tree, subfolders included, so writes to legacy files also
        /// trigger a reload. Events are routed through BepInEx's synchronizing object rather than
        /// handled on the watcher's own thread.
        /// </summary>
        private void SetupWatcher()
        {
            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher(Paths.ConfigPath)
            {
                IncludeSubdirectories = true,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                EnableRaisingEvents = true
            };
            fileSystemWatcher.Changed += ReadConfigValues;
            fileSystemWatcher.Created += ReadConfigValues;
            fileSystemWatcher.Renamed += ReadConfigValues;
            _watcher = fileSystemWatcher;
        }

        /// <summary>
        /// Any watched change reloads this plugin's config, but only while its config file exists.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            if (!File.Exists(Config.ConfigFilePath))
            {
                return;
            }
            Config.Reload();
        }
    }
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class ZNetAwakePatch {
        /// <summary>
        /// Registers the RPC handlers on every ZNet start so each new session has them, then loads
        /// the legacy status table.
        /// </summary>
        public static void Postfix(ZNet __instance)
        {
            Legacy_RPC_Console.RegisterRPC();
            LegacyStatus.Load();
        }
    }
}
