// Loading the plug-in: item registration and the config files it reads and writes.
using System;
using System.IO;
using System.Linq;
using TryConnect;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// The order matters: the registry listing and the config's key lines are both compared element
    /// by element against this array, so items must register and be written in exactly this order.
    /// </summary>
    static readonly string[] Items = { "Cursed Coin", "Experimental Pills", "Blind Luck", "Voodoo Doll", "Tax Fraud", "Energy Drink", "Debt Contract", "R Key" };

    /// <summary>
    /// Builds the TryConnect config path inside a run folder's BepInEx/config directory, the layout
    /// that Play.NewFolder creates.
    /// </summary>
    static string TryConnectConfig(string folder) => Path.Combine(folder, "BepInEx", "config", "com.Try-4646.TryConnect.cfg");

    [Fact]
    public void LoadingRegistersTheEightItemsAndWritesTheirSwitches()
    {
        // Start loads the plug-ins only on its first call in the test process, so this test checks
        // what that single load wrote into the shared ConfigPath.
        Play.Start();

        // Filtering by owner id keeps out items other tests register under another plug-in, such
        // as Lemonade, so only this plug-in's eight items are compared.
        var registered = RuntimeItemRegistry.GetRegisteredItemInfos().Where(i => i.OwnerGuid == "Velmelio-Items");
        Assert.Equal(Items, registered.Select(i => i.Spawnable.spawnableName));
        var lines = File.ReadAllLines(Path.Combine(Play.ConfigPath, "Velmelio-Items.cfg"));
        Assert.Equal("[Custom Items]", lines[0]);
        // Only lines containing " = " are compared, so the section header and any other lines are
        // ignored; each of the eight items must appear as enabled and in array order.
        Assert.Equal(Items.Select(name => name + " = true"), lines.Where(l => l.Contains(" = ")));
        // The shared config folder holds no TryConnect config, and loading must not create one
        // there.
        Assert.False(File.Exists(Path.Combine(Play.ConfigPath, "com.Try-4646.TryConnect.cfg")));
    }

    [Fact]
    public void ASwitchedOffItemIsNeitherRegisteredNorSpawnedAndTheTryConnectChancesAreZeroed()
    {
        var folder = Play.NewFolder();
        // Only Tax Fraud is listed, as switched off; the other seven entries are missing, and the
        // later count of seven "= true" lines shows that loading fills them in as enabled.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "Velmelio-Items.cfg"), "[Custom Items]\nTax Fraud = false\n");
        File.WriteAllLines(TryConnectConfig(folder), new[] { "[Replacements]", "TicketFizzReplacementChance = 30", "LoadedChipReplacementChance = 15", "DiceReplacementChance = 5" });

        // A separate process gives a fresh plug-in load that reads these files, since this process
        // loads the plug-ins only once.
        string output = Play.RunExample(folder, "Tax Fraud");

        // With Tax Fraud switched off, its registration is never logged and it is never added; R
        // Key still registers, and asking for Tax Fraud by name is reported as an unknown item.
        Assert.DoesNotContain("register result for taxes", output);
        Assert.DoesNotContain("Added taxes", output);
        Assert.Contains("register result for r key: Registered", output);
        Assert.Contains("Unknown item \"Tax Fraud\"", output);
        var lines = File.ReadAllLines(Path.Combine(folder, "BepInEx", "config", "Velmelio-Items.cfg"));
        Assert.Contains("Tax Fraud = false", lines);
        Assert.Equal(7, lines.Count(l => l.EndsWith(" = true")));
        // Only the two named chances drop to 0, while DiceReplacementChance keeps 5 and the header
        // and line order are preserved.
        Assert.Equal(new[] { "[Replacements]", "TicketFizzReplacementChance = 0", "LoadedChipReplacementChance = 0", "DiceReplacementChance = 5" }, File.ReadAllLines(TryConnectConfig(folder)));
    }

    [Fact]
    public void ATryConnectConfigAlreadyAtZeroIsNotRewritten()
    {
        var folder = Play.NewFolder();
        File.WriteAllLines(TryConnectConfig(folder), new[] { "TicketFizzReplacementChance = 0", "LoadedChipReplacementChance = 0" });
        var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Setting a fixed write time lets the test detect any rewrite, including one that writes
        // the same content.
        File.SetLastWriteTimeUtc(TryConnectConfig(folder), written);

        string output = Play.RunExample(folder);

        Assert.Contains("[Armory] TryConnect items already disabled", output);
        // An unchanged write time shows that the file was not written again.
        Assert.Equal(written, File.GetLastWriteTimeUtc(TryConnectConfig(folder)));
    }

    [Fact]
    public void AnUnreadableTryConnectConfigIsLoggedAndLoadingGoesOn()
    {
        var folder = Play.NewFolder();
        File.WriteAllText(TryConnectConfig(folder), "TicketFizzReplacementChance = 30\n");
        // FileShare.None stops the child process from opening the file, and the using declaration
        // holds the lock until the test method ends, which is after RunExample returns.
        using var locked = new FileStream(TryConnectConfig(folder), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        string output = Play.RunExample(folder);

        Assert.Contains("[Armory] Failed to modify TryConnect config", output);
        // The failure is only logged: items still register after it.
        Assert.Contains("register result for r key: Registered", output);
    }
}
