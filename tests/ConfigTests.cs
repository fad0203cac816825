/*
 * Tests the server-synced config: an edit to the config file on disk is reloaded, and a bind reads
 * the file's value. Other cases check when a joining client adopts the server's values. Join plays
 * both sides in one process: it captures the package the server sends a new peer, then resets
 * local state and replays that package as the client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Legacy;
using ServerSync;
using Xunit;

public class ConfigTests : WorldTest
{
    /// <summary>
    /// Exactly one ConfigSync exists in the process.
    /// </summary>
    private static readonly ConfigSync Sync = ConfigSync.configSyncs.Single();

    [Fact]
    public void EditedConfigFileIsReloadedAndBindTakesTheFilesValue()
    {
        GC.Collect(); // the watcher lives on while the game runs
        GC.WaitForPendingFinalizers();
        // Writing the lock as false lets the loop below poll for up to a second until the watcher
        // has reloaded it.
        File.WriteAllText(Plugin.Config.ConfigFilePath, "[General]\nForce Server Config = false\n\n[Test]\nPresent = 7\n");
        var watch = Stopwatch.StartNew();
        while (Mod._configLocked.Value && watch.ElapsedMilliseconds < 1000)
            Thread.Sleep(10);
        Assert.False(Mod._configLocked.Value);
        // The entry already in the file wins over the default of 1.
        Assert.Equal(7, Plugin.SyncedConfig("Test", "Present", 1, "Present").Value);
        // Restores the locked value the other tests expect.
        File.WriteAllText(Plugin.Config.ConfigFilePath, "[General]\nForce Server Config = true\n");
    }

    // The server sends its config to a joining peer; that package is handed to this process as the client.
    private static bool Join(bool serverValue, string serverVersion, bool clientValue)
    {
        Mod._configLocked.Value = serverValue;
        Sync.CurrentVersion = serverVersion;
        var peer = new ZNetPeer(new ZRpc(new ZSocket("client")), 42);
        // Adding the peer makes the server send its config, captured as the one sent RPC.
        ZNet.instance.AddPeer(peer);
        ZNet.instance.m_peers.Remove(peer);
        var (method, parameters) = Assert.Single(peer.m_rpc.m_sent);
        Sync.CurrentVersion = "0.0.5";
        Mod._configLocked.Value = clientValue;
        // Clearing the kept local values makes each join start with no trace of an earlier one.
        Sync.allConfigs.ForEach(config => config.LocalBaseValue = null);
        ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, method, parameters);
        return Mod._configLocked.Value;
    }

    [Fact]
    public void ClientTakesLockedServersConfigOnly()
    {
        Thread.Sleep(100); // the config watcher settles: a reload would undo the client's own values
        // A locked server at the same version overrides the client, and the client's own false is
        // kept as its local value.
        Assert.True(Join(true, "0.0.5", false));
        Assert.Equal(false, Sync.allConfigs.Single(config => config.BaseConfig.Key == "Force Server Config").LocalBaseValue);
        // An unlocked server leaves the client's own true in place.
        Assert.True(Join(false, "0.0.5", true));
        // The versions differ, so the client does not take the server's lock.
        Assert.False(Join(true, "0.0.4", false));
        Mod._configLocked.Value = true;
    }
}
