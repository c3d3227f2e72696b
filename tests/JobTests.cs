/*
 * Runs the SmolCraft plug-in inside a Host and checks each of its jobs from the outside. Settings
 * are changed through bound config entries or by writing the cfg file, frames are advanced, and
 * the written cfg text, the log and station scales are compared with what each job should produce.
 * Scale, Smoke, Frames and Until come from Host statically, and Harmony patches are process-wide,
 * so parallel test runs are turned off for the whole assembly. One test starts a second process as
 * a server, to check how a joining player takes over the server's settings and later drops them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using SmolCraft;
using UnityEngine;
using Xunit;
using static Host;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test for each job of the plug-in.</summary>
public class JobTests
{
    /// <summary>
    /// Section name of the general switches, shared by several tests.
    /// </summary>
    private const string General = "1 - General";

    [Fact]
    public void LoadsBindsPatchesAndUnloads()
    {
        // With world false, the test checks only the General and Custom Stations entries and the
        // load message.
        using var host = new Host(world: false);
        foreach (var line in new[] { "[1 - General]", "Enabled = true", "Smokeless Stations = false",
                     "Keep Smoke Exit At Vanilla Height = true", "Enforce Server Settings = true",
                     "[6 - Custom Stations]", "Extra Station Prefabs = ", "Log Buildable Piece Names = false" })
            Assert.Contains(line, host.Cfg);
        Assert.Contains("SmolCraft 0.1.0 loaded.", host.Log);
        Assert.DoesNotContain("Could not find", host.Log);
        // The patch on ZNet.OnDestroy must be owned by the plug-in's GUID, the same id whose
        // patches must all be gone once the plug-in is destroyed.
        Assert.Contains(SmolCraftPlugin.ModGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), "OnDestroy")).Owners);

        // A game method that is missing turns off only its own hook.
        typeof(SmolCraftPlugin).Assembly.GetType("SmolCraft.Patches").GetMethod("TryPatch", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { new Harmony("test"), typeof(ZNet), "Missing", null, null });
        // The reflective call above must return without throwing, and the log must name the type
        // and the method that could not be found.
        Assert.Contains("Could not find ZNet.Missing", host.Log);

        // Destroying the plug-in's game object must undo every patch registered under its GUID.
        Object.Destroy(host.Plugin.gameObject);
        Assert.False(Harmony.HasAnyPatches(SmolCraftPlugin.ModGuid));
    }

    [Fact]
    public void WorldLoadFindsAndSizesStations()
    {
        // With a world loaded, five stations are found, and each gets a slider in the section of
        // its kind.
        using var host = new Host();
        Assert.Contains("Found 5 new station(s) automatically.", host.Log);
        var cfg = host.Cfg;
        Assert.Contains("## Smelter [smelter] — size multiplier. 1.0 = vanilla, 0.4 = smallest allowed.", cfg);
        // Each slider's range shows its floor: smelters stop at 0.4, and crafting stations such as
        // the forge stop at 0.3. The smelter starts at 0.7, while the forge starts at 1.
        Assert.Contains("# Acceptable value range: From 0.4 to 1\nsmelter = 0.7", cfg);
        Assert.Contains("[3 - Crafting Stations]\n\n## Forge [forge]", cfg);
        Assert.Contains("# Acceptable value range: From 0.3 to 1\nforge = 1", cfg);
        Assert.Contains("[4 - Station Upgrades]\n\n## Forge cooler [forge_ext1]", cfg);
        Assert.Contains("[5 - Cooking & Fermenting]\n\n## fermenter [fermenter]", cfg);
        Assert.Contains("piece_cookingstation = 1", cfg);
        // The campfire, the chest and Wood get no slider, because they are not stations the
        // plug-in picks up on its own.
        Assert.DoesNotMatch("(fire_pit|piece_chest|Wood) =", cfg);
        Assert.Equal(0.7f, Scale("smelter"));
        Assert.Equal(1f, Scale("forge"));
    }

    [Fact]
    public void SizeChangesApplyOnceAfterADelay()
    {
        using var host = new Host();
        var forge = host.Entry<float>("3 - Crafting Stations", "forge");
        forge.Value = 0.6f;
        forge.Value = 0.5f;
        // Two quick changes are followed by a frame step of 0.1 and then one of 0.2. The forge
        // stays at 1 after the first step and jumps straight to 0.5 after the second, so the 0.6
        // in between is never applied and the change waits past the first step.
        Engine.Frame(0.1f);
        Assert.Equal(1f, Scale("forge"));
        Engine.Frame(0.2f);
        Assert.Equal(0.5f, Scale("forge"));
        // A forge placed after the change is built at the new size too.
        Assert.Equal(0.5f, ExampleWorld.Place("forge").transform.localScale.x);

        var enabled = host.Entry<bool>(General, "Enabled");
        enabled.Value = false;
        Frames(1);
        // Turning the plug-in off puts every piece back to full size within one frame.
        Assert.All(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => Assert.Equal(1f, p.transform.localScale.x));
        enabled.Value = true;
        Frames(1);
        // Turning it on again brings back the sizes still held in the entries, such as the
        // smelter's 0.7.
        Assert.Equal(0.7f, Scale("smelter"));
    }

    [Fact]
    public void SmokeExitKeepsVanillaHeightOnlyWhileAsked()
    {
        using var host = new Host();
        host.Entry<float>("2 - Smelters, Kilns & Refineries", "smelter").Value = 0.5f;
        Frames(3);
        // At size 0.5, the smelter's smoke exit stays at the vanilla height of 3. Without the
        // option it drops to 1.5, that is 3 × 0.5, moving with the scaled station.
        Assert.Equal(3f, Smoke("smelter").m_lastPuff.y, 3);
        host.Entry<bool>(General, "Keep Smoke Exit At Vanilla Height").Value = false;
        Frames(3);
        Assert.Equal(1.5f, Smoke("smelter").m_lastPuff.y, 3);
    }

    [Fact]
    public void SmokelessSilencesManagedStationsOnly()
    {
        using var host = new Host();
        host.Entry<bool>(General, "Smokeless Stations").Value = true;
        Frames(4);
        // While smokeless is on, the managed smelter neither puffs nor counts as blocked, whereas
        // the unmanaged campfire still does both.
        Assert.False(Smoke("smelter").IsPuffing);
        Assert.False(Smoke("smelter").IsBlocked());
        Assert.True(Smoke("fire_pit").IsPuffing);
        Assert.True(Smoke("fire_pit").IsBlocked());

        var enabled = host.Entry<bool>(General, "Enabled");
        enabled.Value = false;
        Frames(2);
        // Disabling the plug-in lets the smelter puff again.
        Assert.True(Smoke("smelter").IsPuffing);
        enabled.Value = true;
        // No frames pass here, so switching the plug-in or the option on or off must act at once.
        Assert.False(Smoke("smelter").IsBlocked());
        host.Entry<bool>(General, "Smokeless Stations").Value = false;
        Assert.True(Smoke("smelter").IsBlocked());
    }

    [Fact]
    public void ExtraStationPrefabsAreAddedWarnedReportedAndRemoved()
    {
        using var host = new Host();
        var extra = host.Entry<string>("6 - Custom Stations", "Extra Station Prefabs");
        // "60" is read as a percentage, giving 0.6. An unknown name is warned about, and a station
        // already found automatically keeps its single slider in its own section.
        extra.Value = "piece_chest:60, NoSuchPiece, forge";
        Frames(4);
        Assert.Equal(0.6f, Scale("piece_chest"), 4);
        Assert.Contains("piece_chest = 0.6", host.Cfg);
        Assert.Contains("Custom station 'NoSuchPiece' not found.", host.Log);
        Assert.Contains("'forge' is already handled automatically — its slider is in \"3 - Crafting Stations\".", host.Log);
        Assert.Single(Regex.Matches(host.Cfg, "^forge = ", RegexOptions.Multiline));

        // Clearing the list must return the chest to full size and drop its slider from the cfg.
        extra.Value = "";
        Frames(4);
        Assert.Equal(1f, Scale("piece_chest"));
        Assert.DoesNotContain("piece_chest =", host.Cfg);
    }

    [Fact]
    public void LogsBuildablePieceNamesInAWorld()
    {
        // The chest is listed as an extra station in the cfg before the plug-in starts, so it
        // shows as managed under Custom Stations.
        using var host = new Host(cfg: "[6 - Custom Stations]\nExtra Station Prefabs = piece_chest\n");
        host.Entry<bool>("6 - Custom Stations", "Log Buildable Piece Names").Value = true;
        // The list is logged as soon as the option is set, with no frames advanced. Wood is left
        // out because it is not among the 7 buildable pieces.
        Assert.Contains("Buildable pieces (7).", host.Log);
        Assert.Matches("smelter +Smelter +managed → 2 - Smelters, Kilns & Refineries", host.Log);
        Assert.Matches("piece_chest +Chest +managed → 6 - Custom Stations", host.Log);
        Assert.Matches("fire_pit +Campfire +not managed", host.Log);
        Assert.DoesNotContain("Wood", host.Log);
    }

    [Fact]
    public void SavedCfgIsReloadedAndAnUnchangedValueFiresNothing()
    {
        using var host = new Host(world: false);
        var changes = 0;
        host.Entry<bool>(General, "Enabled").SettingChanged += (_, __) => changes++;
        // The plug-in itself must notice the edit on disk; its log then shows the message for when
        // no world is loaded.
        File.WriteAllText(host.CfgPath, host.Cfg.Replace("Log Buildable Piece Names = false", "Log Buildable Piece Names = true"));
        Assert.True(Until(() => host.Log.Contains("Load into a world to list piece names.")));
        Assert.Contains("Config file changed on disk, reloaded.", host.Log);
        // The reload sets every bound entry again, but the stub's Value setter returns early when
        // a value is unchanged, so Enabled fires no SettingChanged.
        Assert.Equal(0, changes);
    }

    [Fact]
    public void JoiningPlayerUsesServerSettingsUntilItLeaves()
    {
        // A listener on port 0 gets a free port from the system; it is closed again so the server
        // process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var serverDir = Directory.CreateTempSubdirectory("smolcraft-server").FullName;
        var serverCfg = Path.Combine(serverDir, "BepInEx", "config", "MiviTix.SmolCraft.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(serverCfg));
        // The server's own cfg sets the forge to 0.5 and adds the chest at 50%, values the joining
        // player must take over.
        File.WriteAllText(serverCfg, "[3 - Crafting Stations]\nforge = 0.5\n[6 - Custom Stations]\nExtra Station Prefabs = piece_chest:50%\n");
        // The server runs as a separate dotnet process, launched with the assembly that holds
        // ExampleWorld, the argument server and the port. Its config sits under its own working
        // folder, and its output is collected line by line.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = serverDir, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(ExampleWorld).Assembly.Location);
        start.ArgumentList.Add("server");
        start.ArgumentList.Add(port.ToString());
        using var server = Process.Start(start);
        var serverLog = new ConcurrentQueue<string>();
        server.OutputDataReceived += (_, e) => serverLog.Enqueue(e.Data);
        server.BeginOutputReadLine();
        try
        {
            // Contains on the queue compares whole lines, so the server must print a line that is
            // exactly "World:".
            Assert.True(Until(() => serverLog.Contains("World:")));
            using var host = new Host(joinPort: port);
            Assert.True(Until(() => host.Log.Contains("Using server SmolCraft settings")));
            Assert.Contains(serverLog, l => l.Contains("Sent SmolCraft settings to joining player."));
            Assert.Equal(0.5f, Scale("forge"));
            Assert.Equal(0.5f, Scale("piece_chest"));
            // The server's chest size is used but never written into the player's own cfg.
            Assert.DoesNotContain("piece_chest", host.Cfg);

            host.Entry<float>("3 - Crafting Stations", "forge").Value = 0.8f;
            Frames(2);
            // A local change is kept in the entry but not applied while the server's settings are
            // in use.
            Assert.Equal(0.5f, Scale("forge"));
            File.WriteAllText(serverCfg, File.ReadAllText(serverCfg).Replace("forge = 0.5", "forge = 0.4"));
            // An edit to the server's cfg file reaches the joined player without reconnecting.
            Assert.True(Until(() => Scale("forge") == 0.4f));

            server.Kill();
            Assert.True(Until(() => host.Log.Contains("Left server; using local SmolCraft settings again.")));
            // Once the server is gone, the local 0.8 set while joined takes effect. The chest,
            // which only the server listed, returns to 1.
            Assert.Equal(0.8f, Scale("forge"));
            Assert.Equal(1f, Scale("piece_chest"));
        }
        finally
        {
            // Stops the server if an assertion failed before the kill above.
            if (!server.HasExited) server.Kill();
        }
    }
}
