/*
 * Checks the rules the jobs rest on, using hand-made prefabs and packages. It covers how stations
 * are named and grouped, how scales combine with a prefab's own size, how the extra list is read
 * and clamped, and how a server settings package is rejected or applied.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SmolCraft;
using UnityEngine;
using Xunit;
using static Host;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void NameComesBeforeComponentsDisplayNamesStayUniqueAndAppliesNeverCompound()
    {
        var bench = ExampleWorld.Prefab("blastfurnace_bench", "$piece_forge", 0f, g => g.AddComponent<CraftingStation>());
        var big = ExampleWorld.Prefab("piece_bigbench", "$piece_bigbench", 0f, g => g.AddComponent<CraftingStation>());
        big.transform.localScale = new Vector3(1.2f, 1.2f, 1.2f);
        using var host = new Host(true, null, 0, bench, big);
        // The bench's name puts it among the smelters even though it carries a CraftingStation.
        // Its display name Forge is already taken by the forge, so its prefab name is added.
        Assert.Contains("[2 - Smelters, Kilns & Refineries]\n\n## Forge (blastfurnace_bench) [blastfurnace_bench] — " +
                        "size multiplier. 1.0 = vanilla, 0.4 = smallest allowed.", host.Cfg);
        Assert.Contains("## piece_bigbench [piece_bigbench]", host.Cfg);

        host.Entry<float>("3 - Crafting Stations", "piece_bigbench").Value = 0.7f;
        Frames(1);
        host.Entry<float>("3 - Crafting Stations", "forge").Value = 0.5f;
        Frames(1);
        // 0.84 is 1.2 × 0.7: the slider scales the prefab's own size of 1.2, and applying the
        // later forge change does not multiply the bench again.
        Assert.Equal(0.84f, Scale("piece_bigbench"), 4);
    }

    [Fact]
    public void ExtraListTakesEverySeparatorAndSizeFormAndSmokingStationsKeepTheSmelterFloor()
    {
        var crate = ExampleWorld.Prefab("crate", "$piece_crate");
        using var host = new Host(true, null, 0, crate);
        host.Entry<bool>("1 - General", "Smokeless Stations").Value = true;
        Frames(1);
        Assert.True(Smoke("fire_pit").IsBlocked());

        // Semicolons with or without spaces and commas all split the list, and 65% and 0.65 mean
        // the same size.
        host.Entry<string>("6 - Custom Stations", "Extra Station Prefabs").Value = "piece_chest:65%; crate:0.65;fire_pit:0.2,Wood:abc";
        Frames(4);
        Assert.Equal(0.65f, Scale("piece_chest"), 4);
        Assert.Equal(0.65f, Scale("crate"), 4);
        // The campfire's 0.2 is raised to 0.4 because a smoking station keeps the smelter floor.
        // Wood's unreadable size leaves it at 1.
        Assert.Equal(0.4f, Scale("fire_pit"), 4);
        Assert.Contains("# Acceptable value range: From 0.4 to 1\nfire_pit = 0.4", host.Cfg);
        Assert.Contains("Wood = 1", host.Cfg);
        // The campfire's spawner was looked up as unmanaged; now that it is managed, it is silenced.
        Assert.False(Smoke("fire_pit").IsBlocked());
    }

    [Fact]
    public void ServerPackageOfAnotherVersionOrCutShortChangesNothingAndSizesAreClamped()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var host = new Host(joinPort: ((IPEndPoint)listener.LocalEndpoint).Port);
        var receive = typeof(SmolCraftPlugin).Assembly.GetType("SmolCraft.ConfigSync")
            .GetMethod("RPC_ReceiveConfig", BindingFlags.NonPublic | BindingFlags.Static);
        // Builds a package as the server would send it: the format version, the enabled flag, two
        // more flags, an entry count of 1 and, when complete, the forge with size 0.1. It is
        // handed to the RPC as a fresh package built from the written bytes.
        void Receive(int version, bool enabled, bool complete)
        {
            var pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(enabled);
            pkg.Write(false);
            pkg.Write(true);
            pkg.Write(1);
            if (complete)
            {
                pkg.Write("forge");
                pkg.Write(0.1f);
            }
            receive.Invoke(null, new object[] { null, new ZPackage(pkg.GetArray()) });
            Frames(1);
        }

        Receive(2, false, true);
        Assert.Contains("Server SmolCraft settings format v2 (expected v1).", host.Log);
        Receive(1, false, false);
        Assert.Contains("Bad SmolCraft settings package from server", host.Log);
        // Both bad packages leave the local sizes in place.
        Assert.Equal(0.7f, Scale("smelter"));
        Assert.Equal(1f, Scale("forge"));

        Receive(1, true, true);
        // The server's 0.1 for the forge is clamped to its floor of 0.3.
        Assert.Equal(0.3f, Scale("forge"));
        Assert.Equal(0.7f, Scale("smelter"));
    }
}
