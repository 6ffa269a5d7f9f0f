// Armory's hold on TryConnect's shop and spawning, the mystery box draw and network prefab registration.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Mirror;
using TryConnect;
using UnityEngine;
using Xunit;

/// <summary>
/// A second plug-in identity, so items registered under it have an owner other than Armory.
/// </summary>
[BepInPlugin("tests.other-mod", "Other Mod", "1.0.0")]
public sealed class OtherMod : BaseUnityPlugin { }

/// <summary>
/// Each base type and sealed subclass pair stands for a game item and its bundled replacement;
/// TicketFizz and LoadedChip are the ones expected to be blocked, and Lemonade is the control that
/// still works.
/// </summary>
public class Soda : Item { public Soda() : base("Soda", "", "Drink", "Throw") { } }
public sealed class TicketFizz : Soda { }
public class Snack : Item { public Snack() : base("Snack", "", "Eat", "Throw") { } }
public sealed class LoadedChip : Snack { }
public class Juice : Item { public Juice() : base("Juice", "", "Drink", "Throw") { } }
public sealed class Lemonade : Juice { }

public class RegistryTests
{
    /// <summary>
    /// The prefab is deactivated before the component is added, so Awake does not run on the
    /// template itself.
    /// </summary>
    static GameObject GamePrefab<T>() where T : Item
    {
        var prefab = new GameObject(typeof(T).Name);
        prefab.SetActive(false);
        prefab.AddComponent<T>();
        return prefab;
    }

    [Fact]
    public void TicketFizzAndLoadedChipAreNeitherOfferedNorSpawnedWhileOtherItemsAre()
    {
        Play.Start();
        var other = new GameObject("Other Mod").AddComponent<OtherMod>();
        // A replacement chance of 100 removes randomness, so a base that comes back unchanged was
        // blocked rather than missed by a roll.
        TryConnectApi.RegisterBundledCustomItem<Soda, TicketFizz>(other, new TryConnectBundledItemRegistration { Key = "fizz", DisplayName = "Ticket Fizz", ReplacementChancePercent = 100 });
        TryConnectApi.RegisterBundledCustomItem<Snack, LoadedChip>(other, new TryConnectBundledItemRegistration { Key = "chip", DisplayName = "Loaded Chip", ReplacementChancePercent = 100 });
        TryConnectApi.RegisterBundledCustomItem<Juice, Lemonade>(other, new TryConnectBundledItemRegistration { Key = "lemonade", DisplayName = "Lemonade", ReplacementChancePercent = 100 });
        var soda = GamePrefab<Soda>();
        var snack = GamePrefab<Snack>();
        var spawned = ItemManager.Instance.spawnedItemInstances;

        // Getting the same base prefab back means no replacement was offered.
        Assert.Same(soda, RuntimeItemRegistry.GetShopReplacement(soda));
        Assert.Same(snack, RuntimeItemRegistry.GetShopReplacement(snack));
        Assert.Same(Play.Prefab("Lemonade"), RuntimeItemRegistry.GetShopReplacement(GamePrefab<Juice>()));
        // Spawning the blocked prefabs fails and adds nothing to the spawned list, while the
        // Lemonade spawn adds exactly one instance.
        Assert.False(RuntimeItemRegistry.TrySpawnRegisteredPrefab(Play.Prefab("Ticket Fizz"), out _));
        Assert.False(RuntimeItemRegistry.TrySpawnRegisteredPrefab(Play.Prefab("Loaded Chip"), out _));
        Assert.Empty(spawned);
        Assert.True(RuntimeItemRegistry.TrySpawnRegisteredPrefab(Play.Prefab("Lemonade"), out var lemonade));
        Assert.Equal(new[] { lemonade }, spawned);
    }

    [Fact]
    public void OneRollOfTheBoxsGeneratorDrawsFromItsOwnListAndTheWeightedCustomItems()
    {
        Play.Start();
        // Reseeding before each box gives all three draws the same roll; a Golden Chip entry goes
        // into the box's private spawnableList only when the weight is positive.
        MysteryBox Box(float ownWeight)
        {
            SeededRandomManager.Instance.InitializeSeed(0);
            var box = new GameObject("Mystery Box").AddComponent<MysteryBox>();
            var own = ScriptableObject.CreateInstance<SpawnableSO>();
            own.spawnableName = "Golden Chip";
            if (ownWeight > 0) ((List<SpawnableEntry>)Play.Field(box, "spawnableList")).Add(new SpawnableEntry { spawnable = own, chanceWeight = ownWeight });
            return box;
        }

        // Seed 0 rolls 0.726 of the total: past an own weight of 1 among the custom weights (10.8),
        // but within an own weight of 100.
        Assert.Equal("Energy Drink", Box(1f).GetRandomSpawnableByWeight().spawnableName);
        Assert.Equal("Golden Chip", Box(100f).GetRandomSpawnableByWeight().spawnableName);
        // With an empty own list the draw yields null, so the custom items are never drawn on
        // their own.
        Assert.Null(Box(0f).GetRandomSpawnableByWeight());
    }

    [Fact]
    public void HostStartListsEachCustomPrefabOnceWithItsAssetIdAndStopTakesOutOnlyThose()
    {
        // The host is stopped and its prefab list cleared, so the test controls exactly what is
        // listed before it starts again.
        var network = Play.Start().network;
        network.StopHost();
        network.spawnPrefabs.Clear();
        var listedBefore = Play.Prefab("Cursed Coin");
        // This custom prefab is already listed, so starting the host must not add it a second
        // time.
        network.spawnPrefabs.Add(listedBefore);
        // Another mod's prefab that already carries an asset id keeps it.
        var other = new GameObject("Other Mod").AddComponent<OtherMod>();
        TryConnectApi.RegisterBundledCustomItem<Juice, Lemonade>(other, new TryConnectBundledItemRegistration { Key = "preset", DisplayName = "Preset Juice" });
        // Writing the private asset-id field directly makes this prefab look as if it already
        // carries its own id.
        AccessTools.Field(typeof(NetworkIdentity), "_assetId").SetValue(Play.Prefab("Preset Juice").GetComponent<NetworkIdentity>(), 4242u);

        network.StartHost();
        // Starting the host twice checks that listing is not repeated, so each prefab still
        // appears exactly once.
        network.StartHost();

        // The private generator is invoked by reflection with the owner id and key, so the
        // expected ids are computed exactly as the plug-in computes them.
        var generate = AccessTools.Method(typeof(ArmoryPlugin), "GenerateDeterministicAssetId");
        foreach (var item in TryConnectApi.GetRegisteredItems())
        {
            var prefab = item.Spawnable.prefab;
            uint assetId = prefab.GetComponent<NetworkIdentity>().assetId;
            Assert.Single(network.spawnPrefabs, prefab);
            // The preset prefab keeps 4242; every other registered item carries its generated id,
            // and the client prefab table maps that id back to the same prefab.
            Assert.Equal(item.Key == "preset" ? 4242u : generate.Invoke(null, new object[] { item.OwnerGuid, item.Key }), assetId);
            Assert.Same(prefab, NetworkClient.prefabs[assetId]);
        }
        network.StopHost();
        // Stopping removes only the prefabs that starting added; the one listed beforehand stays.
        Assert.Equal(new[] { listedBefore }, network.spawnPrefabs);
    }
}
