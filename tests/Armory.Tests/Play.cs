// Runs Armory as the example host joins it: one plug-in load per test process, a new game per test.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "armory-tests-" + Environment.ProcessId, "config");
    static bool loaded;

    public static World Start()
    {
        if (!loaded)
        {
            Host.LoadPlugins(ConfigPath);
            loaded = true;
        }
        return Host.StartGame();
    }

    /// <summary>Spawns the item as the game does and puts it in the player's hand.</summary>
    public static Item Hold(World world, string name)
    {
        var item = Host.Spawn(name);
        Host.Hold(world, item);
        return item;
    }

    /// <summary>A quick click: press and release in one frame, then two seconds of game time.</summary>
    public static void Click(Item item)
    {
        item.OnUseItem(true);
        item.OnUseItem(false);
        HostLoop.Run(2f);
    }

    public static GameObject Prefab(string name) =>
        TryConnect.RuntimeItemRegistry.GetRegisteredItemInfos().First(i => i.Spawnable.spawnableName == name).Spawnable.prefab;

    public static object Field(object target, string name) => HarmonyLib.AccessTools.Field(target.GetType(), name).GetValue(target);

    public static void SetOrgans(World world, bool present)
    {
        foreach (OrganType organ in Enum.GetValues(typeof(OrganType)))
            OrganManager.Instance.ServerToggleOrgan(world.organs, organ, present);
    }

    /// <summary>Runs the example host in its own process, in a folder whose config files the test wrote.</summary>
    public static string RunExample(string folder, params string[] names)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        names.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "armory-run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        return folder;
    }
}
