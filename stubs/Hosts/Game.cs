/*
 * Stand-in for the casino game that loads the plug-in: a plain host that lets the plug-in's code
 * run. Its items, players, managers and casino games hold the state that the plug-in reads and
 * changes, and do their own part in its plainest form (labels, localization, use, throw, spawning,
 * quotas, money, organs and buffs); there is no art, sound or network traffic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;

namespace Extensions
{
    public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;
    }
}

/// <summary>The game reaches its singletons under this name too.</summary>
public abstract class NetworkSingleton<T> : Extensions.NetworkSingleton<T> where T : Extensions.NetworkSingleton<T> { }

public readonly struct BigNumber
{
    readonly double value;

    public BigNumber(double mantissa, int exponent) => value = mantissa * Math.Pow(10, exponent);

    public static BigNumber Zero => new BigNumber(0, 0);
    public static BigNumber operator +(BigNumber a, BigNumber b) => new BigNumber(a.value + b.value, 0);
    public static BigNumber operator -(BigNumber a, BigNumber b) => new BigNumber(a.value - b.value, 0);
    public static BigNumber operator -(BigNumber a) => new BigNumber(-a.value, 0);
    public static BigNumber operator *(BigNumber a, double b) => new BigNumber(a.value * b, 0);
    public static BigNumber operator /(BigNumber a, int b) => new BigNumber(a.value / b, 0);
    public static bool operator <(BigNumber a, BigNumber b) => a.value < b.value;
    public static bool operator >(BigNumber a, BigNumber b) => a.value > b.value;
    public static explicit operator double(BigNumber n) => n.value;
    public override string ToString() => value.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture);
}

public enum ChangeType { Slots, ITEM, Debug, Reward }
public enum PlayerUpgradeType { Stakeholder, GOLDEN, Quota }
public enum PlayerBuffType { Money }
public enum OrganType { LeftEye, RightEye, Body, Mouth }
public enum GameState { Home, Game }

public class ItemAction
{
    public string actionName;
    public string key;
    public bool isHold;
}

public class SpawnableSO : ScriptableObject
{
    public string spawnableName;
    public GameObject prefab;
}

public class SpawnableEntry
{
    public SpawnableSO spawnable;
    public float chanceWeight;
}

public class ConsumableItem : NetworkBehaviour { }

public class Item : ConsumableItem
{
    public List<ItemAction> itemActions;
    public string TooltipMessage;
    public string InteractableName;
    public SpawnableSO spawnableSo;
    readonly string localizedName, localizedTooltip;

    /// <summary>Each item type names itself, its tooltip and its actions; the last is a throw on Q.</summary>
    protected Item(string localizedName, string localizedTooltip, params string[] actions)
    {
        this.localizedName = localizedName;
        this.localizedTooltip = localizedTooltip;
        itemActions = actions.Select((a, i) => new ItemAction { actionName = a, key = i == actions.Length - 1 ? "Q" : i == 0 ? "Left Click" : "Right Click" }).ToList();
    }

    /// <summary>The player whose hand holds the item.</summary>
    public GameObject NetworkHolder { get; set; }

    void Awake() => OnAwake();

    public void OnAwake()
    {
        InteractableName = localizedName;
        TooltipMessage = localizedTooltip;
        StartCoroutine(ApplyInteractLocalization());
    }

    /// <summary>Writes the localized name and tooltip once the localization tables are ready, a frame on.</summary>
    IEnumerator ApplyInteractLocalization()
    {
        yield return null;
        InteractableName = localizedName;
        TooltipMessage = localizedTooltip;
    }

    public virtual void OnUseItem(bool isPressed) { }

    public virtual void OnPickedUp(PlayerInventory playerInventory) { }

    public void DestroyItem()
    {
        var inventory = NetworkHolder?.GetComponent<PlayerInventory>();
        if (inventory != null && inventory.heldItem == this) inventory.heldItem = null;
        if (ItemManager.Instance != null) ItemManager.Instance.spawnedItemInstances.Remove(this);
        Destroy(gameObject);
    }
}

public class GoldenChip : Item
{
    GameBase _targetGame;

    public GoldenChip() : base("Golden Chip", "Boosts the next bet of a game", "Apply", "Throw") { }

    public GameBase Network_targetGame { get => _targetGame; set => _targetGame = value; }

    public override void OnUseItem(bool isPressed)
    {
        if (isPressed && Network_targetGame != null) StartCoroutine(ApplyChipRoutine());
    }

    IEnumerator ApplyChipRoutine()
    {
        yield return new WaitForSeconds(1f);
        var profile = NetworkHolder.GetComponent<PlayerProfile>();
        Network_targetGame.ApplyGoldenChip(UpgradeManager.Instance.GetUpgradeData(profile.steamId, PlayerUpgradeType.GOLDEN));
        DestroyItem();
    }
}

public class Upgrade : Item
{
    public Upgrade() : base("Upgrade", "Use to upgrade yourself", "Use", "Throw") { }

    public override void OnUseItem(bool isPressed)
    {
        if (isPressed) StartCoroutine(UseRoutine());
    }

    public IEnumerator UseRoutine()
    {
        yield return new WaitForSeconds(0.5f);
        Debug.Log("Upgrade used");
        DestroyItem();
    }
}

public class Drink : Item
{
    bool _canDrink = true;
    bool _isBreakable;
    Animator anim = new Animator();
    SFXComponent cantDrinkSfx = new SFXComponent();
    Coroutine _drinkRoutine;

    public Drink() : base("Drink", "Hold to drink", "Drink", "Throw") { }

    public override void OnUseItem(bool isPressed)
    {
        if (!_canDrink)
        {
            if (isPressed) cantDrinkSfx.PlayOneShotAttached();
            return;
        }
        anim.SetBool("IsDrinking", isPressed);
        if (_drinkRoutine != null) StopCoroutine(_drinkRoutine);
        _drinkRoutine = isPressed ? StartCoroutine(DrinkRoutine()) : null;
    }

    IEnumerator DrinkRoutine()
    {
        yield return new WaitForSeconds(1f);
        _canDrink = false;
        Debug.Log("Drink finished");
        DestroyItem();
    }

    /// <summary>A thrown item breaks where it lands.</summary>
    public void ServerThrow() => _isBreakable = true;
}

public class Coordinator : Item
{
    bool _isBreakable;

    public Coordinator() : base("Coordinator", "Points out a game", "Point", "Mark", "Throw") { }

    public override void OnUseItem(bool isPressed)
    {
        if (isPressed) Debug.Log("Coordinator points at a game");
    }

    public void ServerThrow() => _isBreakable = true;
}

public class Taser : Item
{
    public Taser() : base("Taser", "Stuns a player", "Tase", "Throw") { }

    public override void OnUseItem(bool isPressed)
    {
        if (isPressed) Debug.Log("Taser fired");
    }
}

public class TimeMachine : Item
{
    float rollbackSeconds = 10f;

    public TimeMachine() : base("Time Machine", "Sends you back in time", "Rewind", "Throw") { }

    public override void OnUseItem(bool isPressed)
    {
        if (isPressed) StartCoroutine(RollbackRoutine());
    }

    IEnumerator RollbackRoutine()
    {
        yield return new WaitForSeconds(0.5f);
        Debug.Log($"Time Machine: players sent back {rollbackSeconds} s");
        DestroyItem();
    }
}

public class Microphone : Item
{
    bool _isOn;

    public Microphone() : base("Microphone", "Talk to the whole casino", "Talk", "Throw") { }

    public override void OnUseItem(bool isPressed)
    {
        if (_isOn) Debug.Log(isPressed ? "Microphone on air" : "Microphone off air");
    }

    public override void OnPickedUp(PlayerInventory playerInventory) => _isOn = true;
}

public class AngelsReel : Item
{
    public AngelsReel() : base("Angel's Reel", "Respins a lost spin", "Respin", "Throw") { }

    public override void OnUseItem(bool isPressed)
    {
        if (isPressed) Debug.Log("Angel's Reel used");
    }
}

public class SFXComponent : MonoBehaviour
{
    public int timesPlayed;
    public void PlayOneShotAttached() => timesPlayed++;
}

public class PlayerProfile : NetworkBehaviour
{
    public ulong steamId;
}

public class PlayerInventory : NetworkBehaviour
{
    public Item heldItem;

    public void PickUp(Item item)
    {
        heldItem = item;
        item.NetworkHolder = gameObject;
        item.OnPickedUp(this);
    }
}

public class PlayerOrganData
{
    public bool leftEye, rightEye, body, mouth;
}

public class PlayerOrgans : NetworkBehaviour
{
    bool _localLeftEye, _localRightEye, _localBody, _localMouth;

    void Awake() => ServerSetBodyParts(new PlayerOrganData { leftEye = true, rightEye = true, body = true, mouth = true });

    public void ServerSetBodyParts(PlayerOrganData data)
    {
        _localLeftEye = data.leftEye;
        _localRightEye = data.rightEye;
        _localBody = data.body;
        _localMouth = data.mouth;
    }

    internal void SetOrgan(OrganType type, bool present)
    {
        switch (type)
        {
            case OrganType.LeftEye: _localLeftEye = present; break;
            case OrganType.RightEye: _localRightEye = present; break;
            case OrganType.Body: _localBody = present; break;
            default: _localMouth = present; break;
        }
    }
}

public class OrganManager : Extensions.NetworkSingleton<OrganManager>
{
    public void ServerToggleOrgan(PlayerOrgans organs, OrganType organ, bool active) => organs.SetOrgan(organ, active);

    /// <summary>Each round starts with every player whole.</summary>
    public void ServerApplyAllOrganSettings()
    {
        foreach (var organs in FindObjectsByType<PlayerOrgans>(FindObjectsSortMode.None))
            organs.ServerSetBodyParts(new PlayerOrganData { leftEye = true, rightEye = true, body = true, mouth = true });
    }
}

public class PlayerBuff : NetworkBehaviour
{
    Dictionary<PlayerBuffType, float> _buffs;

    void Awake() => _buffs = new Dictionary<PlayerBuffType, float>();

    // A buff lasts the day here; durations are not timed.
    public void ApplyBuff(PlayerBuffType type, float value, float duration) => _buffs[type] = value;

    public float GetValue(PlayerBuffType type) => _buffs.TryGetValue(type, out var value) ? value : 1f;
}

public class GameManager : Extensions.NetworkSingleton<GameManager>
{
    public BigNumber currentQuota = new BigNumber(1, 3);
    public GameState state = GameState.Home;

    public void ProgressNextQuota() => currentQuota = currentQuota * 1.5;

    public IEnumerator GameInitializeRoutine()
    {
        state = GameState.Game;
        if (OrganManager.Instance != null) OrganManager.Instance.ServerApplyAllOrganSettings();
        yield return null;
    }

    public IEnumerator ServerSetSceneRoutine(GameState newState)
    {
        yield return null;
        state = newState;
        NetworkManager.singleton.ServerChangeScene(newState == GameState.Game ? "GameScene" : "HomeScene");
    }
}

public class MoneyManager : Extensions.NetworkSingleton<MoneyManager>
{
    public BigNumber balance;
    public long ticketBalance;

    public bool TryChangeBalance(BigNumber amount, PlayerProfile profile, ChangeType changeType)
    {
        balance = balance + amount;
        return true;
    }

    public void SetBalance(BigNumber amount, PlayerProfile profile, ChangeType changeType) => balance = amount;

    public bool TrySetTicketBalance(long amount)
    {
        if (amount < 0) return false;
        ticketBalance = amount;
        return true;
    }
}

public class UpgradeManager : Extensions.NetworkSingleton<UpgradeManager>
{
    readonly Dictionary<(ulong, PlayerUpgradeType), float> upgrades = new Dictionary<(ulong, PlayerUpgradeType), float>();

    public float GetUpgradeData(ulong steamId, PlayerUpgradeType type) => upgrades.TryGetValue((steamId, type), out var value) ? value : 1f;

    public void SetUpgradeData(ulong steamId, PlayerUpgradeType type, float value) => upgrades[(steamId, type)] = value;
}

public class ItemManager : Extensions.NetworkSingleton<ItemManager>
{
    public List<ConsumableItem> spawnedItemInstances = new List<ConsumableItem>();

    public Item ServerSpawnItem(GameObject prefab)
    {
        var item = Instantiate(prefab).GetComponent<Item>();
        spawnedItemInstances.Add(item);
        return item;
    }
}

public class SaveData
{
    public int seed;
    public long tickets;
    BigNumber money;

    public void SetMoney(BigNumber value) => money = value;
    public override string ToString() => $"seed {seed}, money {money}, tickets {tickets}";
}

public class SaveManager : Extensions.NetworkSingleton<SaveManager>
{
    SaveData currentSaveData = new SaveData();

    /// <summary>The text last written by SaveGame; there is no disk here.</summary>
    public string savedGame = "";

    public void SaveGame() => savedGame = currentSaveData.ToString();
}

public class SeededRandomManager : Extensions.NetworkSingleton<SeededRandomManager>
{
    public int seed;
    public System.Random random = new System.Random(0);

    public void InitializeSeed(int newSeed)
    {
        seed = newSeed;
        random = new System.Random(newSeed);
    }
}

public class ItemDescriptionDisplayManager : MonoBehaviour
{
    public IEnumerator UpdateDescriptionTextRoutine(GameObject canvas, Item item)
    {
        yield return null;
        var text = canvas.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null) text.text = $"{item.InteractableName}\n{item.TooltipMessage}";
    }
}

public class ElevatorGuy : NetworkBehaviour
{
    public List<GameObject> itemPrefabs = new List<GameObject>();

    /// <summary>Hands out the day's items one at a time.</summary>
    public IEnumerator ItemInitializeRoutine()
    {
        foreach (var prefab in itemPrefabs)
        {
            ItemManager.Instance.ServerSpawnItem(prefab);
            yield return new WaitForSeconds(0.5f);
        }
    }
}

public class MysteryBox : NetworkBehaviour
{
    List<SpawnableEntry> spawnableList = new List<SpawnableEntry>();
    System.Random _random;

    System.Random GetSeededRandom() => _random ??= new System.Random(SeededRandomManager.Instance != null ? SeededRandomManager.Instance.seed : 0);

    public SpawnableSO GetRandomSpawnableByWeight()
    {
        float roll = (float)GetSeededRandom().NextDouble() * spawnableList.Sum(e => e.chanceWeight);
        foreach (var entry in spawnableList)
        {
            roll -= entry.chanceWeight;
            if (roll <= 0f) return entry.spawnable;
        }
        return spawnableList.LastOrDefault()?.spawnable;
    }
}

public class GameBase : NetworkBehaviour
{
    public BigNumber bet;
    public float goldenChipMultiplier;

    static BigNumber Quota => GameManager.Instance != null ? GameManager.Instance.currentQuota : new BigNumber(1, 3);
    public BigNumber MinBet => Quota / 100;
    public BigNumber MaxBet => Quota / 10;

    public void ServerSetBet(BigNumber amount) => bet = amount;
    public void ApplyGoldenChip(float multiplier) => goldenChipMultiplier = multiplier;
    public override string ToString() => $"{name}: bet {bet}, golden chip x{goldenChipMultiplier}";
}

public class Slots : GameBase
{
    float spinDuration = 3f;
    int spinCount = 20;

    public override string ToString() => base.ToString() + $", spin {spinDuration} s over {spinCount} steps";
}

public class Wheel : GameBase
{
    float spinDuration = 6f;

    public override string ToString() => base.ToString() + $", spin {spinDuration} s";
}

public class RouletteWheel : Wheel
{
    float ballDropDuration = 4f;

    public override string ToString() => base.ToString() + $", ball drop {ballDropDuration} s";
}

public class Keypad : NetworkBehaviour
{
    public GameBase NetworkcasinoGame { get; set; }
    public string minMaxBetText = "";

    public void ServerUpdateMinMaxBetText(BigNumber min, BigNumber max) => minMaxBetText = $"{min} - {max}";
}

public class CustomNetworkManager : NetworkManager
{
    public override void OnStartServer() => base.OnStartServer();
    public override void OnStopServer() => base.OnStopServer();
    public override void OnStopClient() => base.OnStopClient();
    public override void OnClientConnect() => base.OnClientConnect();
}
