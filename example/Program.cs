// The example: the mod loader loads the plug-in, then the game plays one round on a small moon.
using System;
using System.Globalization;
using BurrowWolf;
using BurrowWolf.Example;
using UnityEngine;

float seconds = 120f;
var settings = new System.Collections.Generic.List<string>();
// Flags take the next argument as their value; anything else, including a --seconds or --seed with
// nothing after it, becomes a setting. Numbers parse with the invariant culture, so a decimal
// needs a dot, and a malformed number throws before the plug-in loads.
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--seconds" && i + 1 < args.Length) seconds = float.Parse(args[++i], CultureInfo.InvariantCulture);
    else if (args[i] == "--seed" && i + 1 < args.Length) UnityEngine.Random.InitState(int.Parse(args[++i], CultureInfo.InvariantCulture));
    else settings.Add(args[i]);
}

var plugin = Loader.LoadPlugin();
// Settings wait until the plug-in exists because Apply works on it; a setting Apply rejects is
// only reported and the round still runs.
foreach (var s in settings)
    if (!Loader.Apply(plugin, s)) Console.WriteLine($"Unknown setting: {s} (expected Section.Key=value)");

var moon = Moon.Build();
Console.WriteLine($"Round on {moon.Level.PlanetName}: ship at {Moon.ShipAt}, main entrance at {Moon.EntranceAt}, {moon.Rounds.outsideAINodes.Length} outside AI nodes");
Engine.Step(0.02f);
moon.Land();
Console.WriteLine("The ship has landed");
moon.Player.gameObject.AddComponent<Walker>();
Moon.Run(seconds);

Console.WriteLine($"After {seconds:0} s:");
foreach (var w in WolfEnemy.All)
    Console.WriteLine($"  wolf at {w.transform.position}, state {w.state}");
if (WolfEnemy.All.Count == 0) Console.WriteLine("  no wolf");
Console.WriteLine($"  local player at {moon.Player.transform.position}, health {moon.Player.health}{(moon.Player.isPlayerDead ? " (dead)" : "")}");
