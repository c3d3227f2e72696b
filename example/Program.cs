// The example host. It does the loader's part (BepInEx puts SmolCraftPlugin on its manager
// object), the engine's (the frame loop) and the game's (ExampleWorld, as a single-player world,
// a server or a client). Usage: Example [server PORT | client PORT]
// Standard input: "build <prefab>" places a copy; "quit" or its end unloads and stops.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using SmolCraft;
using UnityEngine;
using Object = UnityEngine.Object;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<SmolCraftPlugin>();

if (args.Length == 2)
{
    ZNet.m_isServer = args[0] == "server";
    ZNet.m_port = int.Parse(args[1]);
}
new GameObject("_ZNet").AddComponent<ZNet>();
ExampleWorld.Load();

var commands = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
    commands.Enqueue("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
string shown = null;
while (true)
{
    Thread.Sleep(20);
    Engine.Frame((float)clock.Elapsed.TotalSeconds);
    clock.Restart();
    if (commands.TryDequeue(out var command))
    {
        if (command.Trim() == "quit") break;
        var prefab = command.StartsWith("build ") ? command.Substring(6).Trim() : null;
        if (prefab != null && ExampleWorld.Place(prefab) == null) Console.WriteLine("No prefab named " + prefab);
    }
    var world = ExampleWorld.Describe();
    if (world != shown) Console.WriteLine("World:\n" + (shown = world));
}
Object.Destroy(manager);
