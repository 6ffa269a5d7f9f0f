/*
 * The example host: does the part of BepInEx's loader and of the game that Armory needs, since
 * neither has a registry here. It loads the plug-ins, starts a game as host with one player and a
 * floor of casino games, spawns items as the game does and uses them as a player does.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Items_Mod_For_Gamble.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;
using TryConnect;
using Object = UnityEngine.Object;

public sealed class World
{
    public CustomNetworkManager network;
    public GameManager game;
    public MoneyManager money;
    public GameObject player;
    public PlayerInventory inventory;
    public PlayerOrgans organs;
    public PlayerBuff buff;
    public Slots slots;
    public Wheel wheel;
    public RouletteWheel roulette;
    internal readonly List<GameObject> objects = new List<GameObject>();
}

public static class Host
{
    static GameObject timeMachinePrefab;
    static World current;

    /// <summary>Loads TryConnect, then Armory, as BepInEx's loader does: a GameObject with the plug-in.</summary>
    public static void LoadPlugins(string configPath)
    {
        Paths.ConfigPath = configPath;
        foreach (var plugin in new[] { typeof(TryConnectPlugin), typeof(ArmoryPlugin) })
        {
            var go = new GameObject(plugin.Name);
            Object.DontDestroyOnLoad(go);
            go.AddComponent(plugin);
        }
    }

    /// <summary>
    /// Starts the game as host with one whole player, a balance, tickets, a quota and a floor of
    /// one Slots, one Wheel and one RouletteWheel with keypads, then runs the game's initialize
    /// routine. A world started before is taken down first.
    /// </summary>
    public static World StartGame()
    {
        if (current != null) current.objects.ForEach(Object.Destroy);
        SceneManager.LoadScene("GameScene");
        var world = current = new World();
        world.network = Mirror.NetworkManager.singleton as CustomNetworkManager ?? new GameObject("NetworkManager").AddComponent<CustomNetworkManager>();
        world.network.StartHost();

        var managers = Add(world, "Managers", true);
        world.game = managers.AddComponent<GameManager>();
        world.money = managers.AddComponent<MoneyManager>();
        foreach (var manager in new[] { typeof(UpgradeManager), typeof(OrganManager), typeof(ItemManager), typeof(SaveManager), typeof(SeededRandomManager) })
            managers.AddComponent(manager);
        world.money.SetBalance(new BigNumber(1000, 0), null, ChangeType.Debug);
        world.money.TrySetTicketBalance(50);
        world.game.currentQuota = new BigNumber(5000, 0);

        world.player = Add(world, "Player", true);
        world.player.AddComponent<PlayerProfile>().steamId = 76561198000000001;
        world.organs = world.player.AddComponent<PlayerOrgans>();
        world.buff = world.player.AddComponent<PlayerBuff>();
        world.inventory = world.player.AddComponent<PlayerInventory>();

        world.slots = AddGame<Slots>(world, "Slots");
        world.wheel = AddGame<Wheel>(world, "Wheel");
        world.roulette = AddGame<RouletteWheel>(world, "RouletteWheel");

        world.game.StartCoroutine(world.game.GameInitializeRoutine());
        HostLoop.Run(0.1f);
        return world;
    }

    static GameObject Add(World world, string name, bool keep)
    {
        var go = new GameObject(name);
        if (keep) Object.DontDestroyOnLoad(go);
        world.objects.Add(go);
        return go;
    }

    static T AddGame<T>(World world, string name) where T : GameBase
    {
        var go = Add(world, name, false);
        var game = go.AddComponent<T>();
        go.AddComponent<Keypad>().NetworkcasinoGame = game;
        return game;
    }

    public static IEnumerable<string> KnownNames() =>
        RuntimeItemRegistry.GetRegisteredItemInfos().Select(i => i.Spawnable.spawnableName).Append("Time Machine");

    /// <summary>Spawns an item as the game does: custom items through TryConnect, the Time Machine from the game's own prefab.</summary>
    public static Item Spawn(string name)
    {
        if (name == "Time Machine")
        {
            if (timeMachinePrefab == null)
            {
                timeMachinePrefab = new GameObject("Time Machine");
                timeMachinePrefab.SetActive(false);
                Object.DontDestroyOnLoad(timeMachinePrefab);
                timeMachinePrefab.AddComponent<Mirror.NetworkIdentity>();
                var spawnable = ScriptableObject.CreateInstance<SpawnableSO>();
                spawnable.spawnableName = name;
                spawnable.prefab = timeMachinePrefab;
                timeMachinePrefab.AddComponent<TimeMachine>().spawnableSo = spawnable;
            }
            return ItemManager.Instance.ServerSpawnItem(timeMachinePrefab);
        }
        var info = RuntimeItemRegistry.GetRegisteredItemInfos().FirstOrDefault(i => i.Spawnable.spawnableName == name);
        return info != null && RuntimeItemRegistry.TrySpawnRegisteredPrefab(info.Spawnable.prefab, out var item) ? item : null;
    }

    /// <summary>Puts the item in the player's hand and lets its localization finish.</summary>
    public static void Hold(World world, Item item)
    {
        world.inventory.PickUp(item);
        HostLoop.Run(0.1f);
    }

    /// <summary>
    /// Uses the item as a player does: press, hold for one and a half seconds, release, then two
    /// seconds of game time. A golden chip is aimed at the slot machine.
    /// </summary>
    public static void Use(World world, Item item)
    {
        if (item is GoldenChip chip) chip.Network_targetGame = world.slots;
        item.OnUseItem(true);
        HostLoop.Run(1.5f);
        if (item != null) item.OnUseItem(false);
        HostLoop.Run(2f);
    }

    public static string Organs(PlayerOrgans organs)
    {
        var parts = new[] { "_localLeftEye", "_localRightEye", "_localBody", "_localMouth" }.Where(f => PillsUse.GetField(organs, f));
        return parts.Any() ? string.Join(", ", parts.Select(p => p.Substring(6))) : "none";
    }

    /// <summary>What the game shows of the world, one labelled line each.</summary>
    public static Dictionary<string, string> State(World world)
    {
        var buffs = (Dictionary<PlayerBuffType, float>)AccessTools.Field(typeof(PlayerBuff), "_buffs").GetValue(world.buff);
        var state = new Dictionary<string, string>
        {
            ["balance"] = world.money.balance.ToString(),
            ["tickets"] = world.money.ticketBalance.ToString(),
            ["quota"] = world.game.currentQuota.ToString(),
            ["organs"] = Organs(world.organs),
            ["buffs"] = buffs.Count == 0 ? "none" : string.Join(", ", buffs.Select(b => $"{b.Key} x{b.Value}")),
            ["scene"] = SceneManager.GetActiveScene().name,
            ["save"] = SaveManager.Instance.savedGame,
        };
        foreach (var keypad in Object.FindObjectsByType<Keypad>(FindObjectsSortMode.None))
            state[keypad.name] = $"{keypad.NetworkcasinoGame}, keypad {keypad.minMaxBetText}";
        return state;
    }
}
