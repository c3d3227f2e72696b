using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using SmolCraft;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>One SmolCraftPlugin with the loader, the engine and the example world around it, as the example joins them.</summary>
public sealed class Host : IDisposable
{
    private static readonly TextWriter Stdout = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    public readonly SmolCraftPlugin Plugin;

    /// <summary>With a port, the world is a client of the server there; without, a single-player one.</summary>
    public Host(bool world = true, string cfg = null, int joinPort = 0, params GameObject[] extraPrefabs)
    {
        Console.SetOut(_log);
        Paths.ConfigPath = Directory.CreateTempSubdirectory("smolcraft").FullName;
        if (cfg != null) File.WriteAllText(CfgPath, cfg);
        // The registry outlives a plug-in, as in the game, where one is loaded per run.
        var registry = typeof(SmolCraftPlugin).Assembly.GetType("SmolCraft.StationRegistry");
        foreach (var name in new[] { "Stations", "UsedDisplayNames" })
        {
            var collection = registry.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            collection.GetType().GetMethod("Clear").Invoke(collection, null);
        }
        Plugin = new GameObject("BepInEx_Manager").AddComponent<SmolCraftPlugin>();
        if (!world) return;
        ZNet.m_isServer = joinPort == 0;
        ZNet.m_port = joinPort;
        new GameObject("_ZNet").AddComponent<ZNet>();
        ExampleWorld.Load(extraPrefabs);
    }

    public string Log => _log.ToString();
    public string CfgPath => Path.Combine(Paths.ConfigPath, "MiviTix.SmolCraft.cfg");
    public string Cfg => File.ReadAllText(CfgPath);

    public ConfigEntry<T> Entry<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T));

    public static GameObject Placed(string prefab) => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
        .First(p => p.gameObject.name == prefab + "(Clone)").gameObject;

    public static float Scale(string prefab) => Placed(prefab).transform.localScale.x;

    public static SmokeSpawner Smoke(string prefab) => Placed(prefab).GetComponentsInChildren<SmokeSpawner>(true)[0];

    /// <summary>Frames of 0.3 s, longer than the plug-in's usual apply delay.</summary>
    public static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Engine.Frame(0.3f);
    }

    /// <summary>Runs frames until the condition holds, for at most 10 s.</summary>
    public static bool Until(Func<bool> condition)
    {
        for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(20))
        {
            Engine.Frame(0.3f);
            if (condition()) return true;
        }
        return false;
    }

    /// <summary>Destroys the world, the ZNet and then the plug-in, newest first.</summary>
    public void Dispose()
    {
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null).Reverse())
            Object.Destroy(t.gameObject);
        ZNet.m_isServer = true;
        Console.SetOut(Stdout);
    }
}
