// Usage: dotnet run --project example -- [--seed N] NAME...
using System;
using System.IO;
using System.Linq;
using UnityEngine;

var names = args.ToList();
// The --seed flag and its value are removed so only item names remain; for "--seed 7 Drink Drink"
// Unity's random is seeded with 7 and the names become Drink, Drink.
int seedAt = names.IndexOf("--seed");
if (seedAt >= 0)
{
    UnityEngine.Random.InitState(int.Parse(names[seedAt + 1]));
    names.RemoveRange(seedAt, 2);
}

Host.LoadPlugins(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
var world = Host.StartGame();
Print("Start", Host.State(world));

foreach (var name in names)
{
    Console.WriteLine($"== {name}");
    var item = world.inventory.heldItem;
    // A held item with the same spawnable name is used again instead of a new one being spawned,
    // so a name repeated after an item that was kept reuses it.
    if (item == null || item.spawnableSo?.spawnableName != name)
    {
        item = Host.Spawn(name);
        if (item == null)
        {
            Console.WriteLine($"Unknown item \"{name}\"; known: {string.Join(", ", Host.KnownNames())}");
            continue;
        }
        Host.Hold(world, item);
    }
    Console.WriteLine($"  {item.InteractableName}: \"{item.TooltipMessage}\"; actions: {string.Join(", ", item.itemActions.Select(a => $"{a.actionName} [{a.key}{(a.isHold ? ", hold" : "")}]"))}");
    var before = Host.State(world);
    Host.Use(world, item);
    var after = Host.State(world);
    // The union keeps labels present on one side only; such a label prints as none before or gone
    // after.
    foreach (var label in before.Keys.Union(after.Keys))
    {
        before.TryGetValue(label, out var was);
        after.TryGetValue(label, out var now);
        if (was != now) Console.WriteLine($"  {label}: {was ?? "none"} -> {now ?? "gone"}");
    }
    // Unity's == treats a destroyed object as null, so an item that destroyed itself while in use
    // reads as gone.
    Console.WriteLine(item == null ? "  the item is gone" : "  the item is still held");
}

HostLoop.Run(100f);
world.game.ProgressNextQuota();
world.network.StopHost();
Print("End", Host.State(world));

static void Print(string title, System.Collections.Generic.Dictionary<string, string> state)
{
    Console.WriteLine($"== {title}");
    foreach (var line in state) Console.WriteLine($"  {line.Key}: {line.Value}");
}
