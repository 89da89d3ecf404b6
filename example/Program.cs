// The start: plays the host's part with the stand-ins in stubs/, since neither the game nor its
// loader can be had here. The loader creates the plug-ins from VeinMining.dll and the stand-in
// Smoothbrain Mining, the world comes up, and the local player double-taps the hold key from the
// plug-in's settings before the copper deposit, so that the session latches and mines it out.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "VeinMining.dll")), typeof(Mining.Mining).Assembly);
World.Build();
KeyCode key = SharedMining.Plugin.Instance.HoldKey.Value.MainKey;
System.Console.WriteLine($"Double-tapping {key} before the copper deposit.");
for (int tap = 0; tap < 2; tap++)
{
    Input.Press(key);
    World.Step(0.1f);
    Input.Release(key);
    World.Step(0.1f);
}

string shown = "";
for (float second = 0f; World.Copper && second < 60f; second++)
{
    World.Step(1f);
    string hud = string.Join(" | ", UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text));
    if (hud.Length > 0 && hud != shown) System.Console.WriteLine($"[hud] {shown = hud}");
}

System.Console.WriteLine(World.Copper ? "The copper deposit still stands." : "The copper deposit is gone.");
foreach (var (item, count) in World.Ground()) System.Console.WriteLine($"On the ground: {count} {item}");
System.Console.WriteLine("Prefab audit: " + Path.Combine(Paths.ConfigPath, "SharedMining.prefabs.tsv"));
