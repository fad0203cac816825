/*
 * Checks what the plug-in's start leaves behind: a config file with the server lock on, the legacy
 * folder, and the routed RPCs it registers.
 */
using System.IO;
using BepInEx;
using Legacy;
using Xunit;

public class StartTests : WorldTest
{
    [Fact]
    public void StartWritesConfigCreatesFolderAndRegistersRPCs()
    {
        // Line endings are normalised so the check holds on any platform.
        Assert.Contains("[General]\nForce Server Config = true", File.ReadAllText(Path.Combine(Paths.ConfigPath, "lorbeto.legacy.cfg")).ReplaceLineEndings("\n"));
        Assert.True(Directory.Exists(LegacyStorage.GetLegacyFolder()));
        Assert.All(new[] { "StoreLegacy", "StoreLegacyResponse", "LegacyNotifyOpen", "LegacyReroll", "LegacyPlaceAll", "LegacyChestList" },
            name => Assert.Contains(name, ZRoutedRpc.instance.m_functions.Keys));
    }
}
