/*
 * Adds up to eight custom shop items through the TryConnect API, each registered in Awake only
 * when its setting in this plugin's config is on. Before that, Awake rewrites the TryConnect
 * config file to zero the replacement chances of Ticket Fizz and Loaded Chip, and Harmony patches
 * on TryConnect's RuntimeItemRegistry also keep those two items out of shop results and spawning.
 * Two postfixes on the ServerThrow method of the Coordinator and Drink item classes keep the
 * Voodoo Doll and Blind Luck from breaking when thrown. A separate patch class hooks the network
 * manager's start and stop callbacks. It gives every TryConnect-registered prefab a network asset
 * id computed from its owner guid and key, adds it to spawnPrefabs, and removes the prefabs it
 * added when the server or client stops.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using TryConnect;
using Items_Mod_For_Gamble.ModdedItem;
using Mirror;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Voodoo Doll is registered on top of the Coordinator type further down, so every thrown
/// Coordinator reaches this postfix and the name check picks out the doll.
/// </summary>
[HarmonyPatch(typeof(Coordinator), "ServerThrow")]
public static class CoordinatorThrowPatch
{
    [HarmonyPostfix]
    static void Postfix(Coordinator __instance)
    {
        // The match is a lowercase substring test on the GameObject name, so "Voodoo Doll(Clone)"
        // also matches; any other Coordinator returns unchanged.
        string objectName = __instance.gameObject.name.ToLower();
        if (!objectName.Contains("voodoo doll"))
            return;

        // Disable breaking for Voodoo Doll specifically
        var breakableField = AccessTools.Field(typeof(Coordinator), "_isBreakable");
        // Runs after ServerThrow has finished, setting the private _isBreakable field found by
        // reflection to false on this instance only.
        breakableField.SetValue(__instance, false);
    }
}

/// <summary>
/// Blind Luck is registered on top of Drink, so the same name filter is needed here to leave
/// ordinary drinks breakable.
/// </summary>
[HarmonyPatch(typeof(Drink), "ServerThrow")]
public static class DrinkThrowPatch
{
    [HarmonyPostfix]
    static void Postfix(Drink __instance)
    {
        // Lowercases the name before the test, so "Blind Luck" in any case or with a clone suffix
        // still matches.
        string objectName = __instance.gameObject.name.ToLower();
        if (!objectName.Contains("blind luck"))
            return;

        // Disable breaking for Blind Luck specifically
        var breakableField = AccessTools.Field(typeof(Drink), "_isBreakable");
        breakableField.SetValue(__instance, false);
    }
}

/// <summary>
/// The hard dependency on TryConnect makes BepInEx refuse to load this plugin without it and load
/// TryConnect first, so TryConnectApi and RuntimeItemRegistry exist by the time Awake and the patch
/// target lookups run.
/// </summary>
[BepInPlugin("Velmelio-Items", "Armory", "0.3.2")]
[BepInDependency("com.Try-4646.TryConnect", BepInDependency.DependencyFlags.HardDependency)]
public sealed class ArmoryPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The eight toggles are bound once in Awake and read right after, so a change to the config
    /// takes effect only when the plugin next loads.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> enableCursedCoin;
    internal static BepInEx.Configuration.ConfigEntry<bool> enablePills;
    internal static BepInEx.Configuration.ConfigEntry<bool> enableBlind;
    internal static BepInEx.Configuration.ConfigEntry<bool> enableDoll;
    internal static BepInEx.Configuration.ConfigEntry<bool> enableTaxes;
    internal static BepInEx.Configuration.ConfigEntry<bool> enableEnergy;
    internal static BepInEx.Configuration.ConfigEntry<bool> enableScroll;
    internal static BepInEx.Configuration.ConfigEntry<bool> enableKey;

    // Deterministic asset id from owner guid and item key, never zero
    internal static uint GenerateDeterministicAssetId(string ownerGuid, string key)
    {
        // The colon separator keeps owner and key apart, so ("ab","c") and ("a","bc") hash
        // different strings.
        string combined = ownerGuid + ":" + key;
        // This is the djb2 string hash: it starts at 5381 and folds in each character.
        uint hash = 5381;
        foreach (char c in combined)
        {
            // (hash << 5) + hash equals hash * 33, so with 'A' (65) as the first character 5381 *
            // 33 + 65 = 177638; under default unchecked arithmetic, values past uint range wrap
            // modulo 2^32.
            hash = (hash << 5) + hash + c;
        }
        // Zero is mapped to 1 because the network registration code treats an asset id of 0 as
        // unset; equal inputs always give the same id on every machine.
        return hash == 0 ? 1u : hash;
    }

    // Harmony patch to block Ticket Fizz and Loaded Chip from ever being used
    [HarmonyPatch]
    public static class BlockTicketFizzFromShopPatch
    {
        /// <summary>
        /// Harmony binds the fallbackPrefab argument by parameter name, so the target method must
        /// have a parameter with exactly that name.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch]
        public static void Postfix(GameObject fallbackPrefab, ref GameObject __result)
        {
            // If the registry picked a prefab whose name contains "Ticket Fizz", the result is
            // swapped for the caller's own fallback prefab; a null result passes through
            // untouched.
            if (__result != null && __result.name.Contains("Ticket Fizz"))
            {
                UnityEngine.Debug.Log("[Armory] Blocked Ticket Fizz from shop");
                __result = fallbackPrefab;
            }
        }

        /// <summary>
        /// Harmony calls this to pick the method to patch; it scans loaded assemblies by name
        /// because this code does not reference RuntimeItemRegistry at compile time.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                // The first loaded assembly whose name contains "TryConnect" and defines
                // TryConnect.RuntimeItemRegistry supplies the target; assemblies without that type
                // are passed over.
                if (assembly.GetName().Name.Contains("TryConnect"))
                {
                    Type type = assembly.GetType("TryConnect.RuntimeItemRegistry");
                    if (type != null)
                    {
                        return AccessTools.Method(type, "GetShopReplacement");
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A second postfix on the same GetShopReplacement method; Harmony runs both, so a result
    /// carrying either name is replaced.
    /// </summary>
    [HarmonyPatch]
    public static class BlockLoadedChipFromShopPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch]
        public static void Postfix(GameObject fallbackPrefab, ref GameObject __result)
        {
            // Same swap as the Ticket Fizz postfix, keyed on "Loaded Chip"; the two filters are
            // independent.
            if (__result != null && __result.name.Contains("Loaded Chip"))
            {
                UnityEngine.Debug.Log("[Armory] Blocked Loaded Chip from shop");
                __result = fallbackPrefab;
            }
        }

        /// <summary>
        /// Same assembly scan as the patch above, so both postfixes land on one method.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name.Contains("TryConnect"))
                {
                    Type type = assembly.GetType("TryConnect.RuntimeItemRegistry");
                    if (type != null)
                    {
                        return AccessTools.Method(type, "GetShopReplacement");
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Patches TrySpawnRegisteredPrefab as a second guard, so a prefab that reaches spawning by a
    /// path other than the shop replacement is still refused.
    /// </summary>
    [HarmonyPatch]
    public static class BlockTicketFizzAndLoadedChipSpawnPatch
    {
        /// <summary>
        /// Harmony binds the prefab parameter by name here too, and __result is the bool that the
        /// target returns.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch]
        public static bool Prefix(GameObject prefab, ref bool __result)
        {
            // Substring match on the prefab name, so any variant containing either name is
            // blocked; a null prefab goes on to the original method.
            if (prefab != null && 
                (prefab.name.Contains("Ticket Fizz") || prefab.name.Contains("Loaded Chip")))
            {
                UnityEngine.Debug.Log("[Armory] Blocked spawning of " + prefab.name);
                __result = false;
                // Returning false skips the original method, so the caller gets the false set just
                // above, meaning the spawn did not happen.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same assembly scan as the shop patches, but it resolves the spawn method instead.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name.Contains("TryConnect"))
                {
                    Type type = assembly.GetType("TryConnect.RuntimeItemRegistry");
                    if (type != null)
                    {
                        return AccessTools.Method(type, "TrySpawnRegisteredPrefab");
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Order matters: the TryConnect config edit comes first, then the Harmony patches, then the
    /// settings and item registrations.
    /// </summary>
    void Awake()
    {
        UnityEngine.Debug.Log("[Armory] Loading Items");
        
        // Disable unwanted TryConnect items
        DisableUnwantedTryConnectItems();
        
        // Apply Harmony patches
        var harmony = new HarmonyLib.Harmony("armory.mod");
        // PatchAll applies every [HarmonyPatch] class in this assembly, including the network
        // manager patches and the nested block patches.
        harmony.PatchAll();
        UnityEngine.Debug.Log("[Armory] Harmony patches applied");
        // Each Bind adds an entry under "Custom Items" that defaults to true, so every item is
        // enabled until a user turns it off.
        enableCursedCoin = base.Config.Bind(
            "Custom Items",
            "Cursed Coin",
            true,
            "Enable \"cursed coin\" to show up in shop"
        );
        
        enablePills = base.Config.Bind(
            "Custom Items",
            "Experimental Pills",
            true,
            "Enable \"experimental pills\" to show up in the shop"
        );

        enableBlind = base.Config.Bind(
            "Custom Items",
            "Blind Luck",
            true,
            "Enable \"Blind Luck\" to show up in the shop"
        );

        enableDoll = base.Config.Bind(
            "Custom Items",
            "Voodoo Doll",
            true,
            "Enable \"Voodoo Doll\" to show up in the shop"
        );

        enableTaxes = base.Config.Bind(
            "Custom Items",
            "Tax Fraud",
            true,
            "Enable \"Tax Fraud\" to show up in the shop"
        );

        enableEnergy = base.Config.Bind(
            "Custom Items",
            "Energy Drink",
            true,
            "Enable \"Energy Drink\" to show up in the shop"
        );

        enableScroll = base.Config.Bind(
            "Custom Items",
            "Debt Contract",
            true,
            "Enable \"Debt Contract\" to show up in the shop"
        );

        enableKey = base.Config.Bind(
            "Custom Items",
            "R Key",
            true,
            "Enable \"R Key\" to show up in the shop"
        );

        // Every block below follows one pattern: build a registration with a unique Key and an
        // asset bundle path, register it, and log the result.
        if (enableCursedCoin.Value)
        {
            var coinRegistration = new TryConnectBundledItemRegistration
            {
                Key = "cursed_coin",
                DisplayName = "Cursed Coin",
                Description = "Works like a golden chip but with a <color=#BC0508>25% chance to lose 1.5x max bet</color>\n",
                BundlePath = "armory.cursed_coin",
                VisualPrefabName = "cursed_coin",
                VisualLocalScale = Vector3.one * 7.5f,
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 40,
                ExtraBasePrice = 1,
                ExtraFloorPrice = 1
            };

            // The generic arguments pair an existing game item type with the custom item type;
            // this Key, with the plugin's guid, is later hashed into the network asset id.
            var coinResult = TryConnectApi.RegisterBundledCustomItem<GoldenChip, CursedCoin>(this, coinRegistration);
            Logger.LogInfo($"TryConnect register result for cursed_coin: {coinResult}");
        }

        if (enablePills.Value)
        {
            var pillsRegistration = new TryConnectBundledItemRegistration
            {
                Key = "exp_pills",
                DisplayName = "Experimental Pills",
                Description = "<color=#00ffcc>70%</color> to gain a body part\n<color=#BC0508>30%</color> to lose a body part",
                BundlePath = "armory.pills",
                VisualPrefabName = "pills",
                VisualLocalScale = Vector3.one * 0.32f,
                VisualLocalEulerAngles = new Vector3(0f, -180, 0),
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 25,
                ExtraBasePrice = 4,
                ExtraFloorPrice = -1
            };
            
            // ExtraFloorPrice is -1 here, so registration values may be negative as well as
            // positive.
            var pillsResult = TryConnectApi.RegisterBundledCustomItem<Upgrade, Experimental_Pills>(this, pillsRegistration);
            Logger.LogInfo($"TryConnect register result for exp_pills: {pillsResult}");
        }

        if (enableBlind.Value)
        {
            var blindRegistration = new TryConnectBundledItemRegistration
            {
                Key = "blind_eyes",
                DisplayName = "Blind Luck",
                Description = "<color=#BC0508>Lose</color> both your eyes\n<color=#23e82e>Gain</color> bonus income for the day",
                BundlePath = "armory.scooper",
                VisualPrefabName = "scooper",
                VisualLocalScale = Vector3.one * 0.13f,
                VisualLocalEulerAngles = new Vector3(-90f, 0, 180),
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 35,
                ExtraBasePrice = -3,
                ExtraFloorPrice = 0
            };

            // Pairing with Drink is why DrinkThrowPatch exists; the key "blind_eyes" differs from
            // the display name, which is what the throw patch matches on.
            var blindResult = TryConnectApi.RegisterBundledCustomItem<Drink, BlindLuck>(this, blindRegistration);
            Logger.LogInfo($"TryConnect register result for blind_eyes: {blindResult}");
        }

        if (enableDoll.Value)
        {
            var dollRegistration = new TryConnectBundledItemRegistration
            {
                Key = "voodoo_doll",
                DisplayName = "Voodoo Doll",
                Description = "<color=#BC0508>80%</color> to lose all body parts\n<color=#23e82e>20%</color> to earn quota",
                BundlePath = "armory.doll",
                VisualPrefabName = "doll",
                VisualLocalScale = Vector3.one * 0.15f,
                VisualLocalEulerAngles = new Vector3(0f, -90, 0),
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 45,
                ExtraBasePrice = -3,
                ExtraFloorPrice = -1
            };

            // Pairing with Coordinator is why CoordinatorThrowPatch exists.
            var dollResult = TryConnectApi.RegisterBundledCustomItem<Coordinator, VoodooDoll>(this, dollRegistration);
            Logger.LogInfo($"TryConnect register result for voodoo_doll: {dollResult}");
        }

        if (enableTaxes.Value)
        {
            var taxRegistration = new TryConnectBundledItemRegistration
            {
                Key = "taxes",
                DisplayName = "Tax Fraud",
                Description = "<color=#23e82e>Decrease</color> quota by 20%\n<color=#BC0508>5%</color> chance to get audited",
                BundlePath = "armory.taxes",
                VisualPrefabName = "taxes",
                VisualLocalScale = Vector3.one * 0.015f,
                VisualLocalEulerAngles = new Vector3(50f, 180, -180),
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 25,
                ExtraBasePrice = 1,
                ExtraFloorPrice = 3
            };

            // The key "taxes" feeds the asset id hash, so renaming a key changes that item's
            // network asset id.
            var taxResult = TryConnectApi.RegisterBundledCustomItem<Taser, TaxFraud>(this, taxRegistration);
            Logger.LogInfo($"TryConnect register result for taxes: {taxResult}");
        }

        if (enableEnergy.Value)
        {
            var energyRegistration = new TryConnectBundledItemRegistration
            {
                Key = "energy_drink",
                DisplayName = "Energy Drink",
                Description = "Makes wheels on the floor spin <color=#23e82e>3x</color> as fast for 90 seconds",
                BundlePath = "armory.energy_drink",
                VisualPrefabName = "energy_drink",
                VisualLocalScale = Vector3.one * 0.18f,
                VisualLocalEulerAngles = new Vector3(-90f, -90f, 0f),
                VisualLocalPosition = new Vector3(0f, -0.3f, 0f),
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 45,
                ExtraBasePrice = -2,
                ExtraFloorPrice = -1
            };

            // Paired with Microphone; this is the only registration that also sets
            // VisualLocalPosition, lowering the model by 0.3 units.
            var energyResult = TryConnectApi.RegisterBundledCustomItem<Microphone, EnergyDrink>(this, energyRegistration);
            Logger.LogInfo($"TryConnect register result for energy drink: {energyResult}");
        }

        if (enableScroll.Value)
        {
            var scrollRegistration = new TryConnectBundledItemRegistration
            {
                Key = "scroll",
                DisplayName = "Debt Contract",
                Description = "Instantly earn <color=#23e82e>25%</color> of quota\nPay it back tomorrow with interest",
                BundlePath = "armory.scroll",
                VisualPrefabName = "scroll",
                VisualLocalScale = new Vector3(0.8f, 0.8f, 1.15f),
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 35,
                ExtraBasePrice = -1,
                ExtraFloorPrice = 0
            };

            // Registered on TimeMachine; the scale is not uniform, stretching the model along z.
            var scrollResult = TryConnectApi.RegisterBundledCustomItem<TimeMachine, DebtContract>(this, scrollRegistration);
            Logger.LogInfo($"TryConnect register result for debt contract: {scrollResult}");
        }

        if (enableKey.Value)
        {
            var keyRegistration = new TryConnectBundledItemRegistration
            {
                Key = "r_key",
                DisplayName = "R Key",
                Description = "Restart the day with\n<color=#BC0508>20% less</color>\nCash and Tickets",
                BundlePath = "armory.r_key",
                VisualPrefabName = "rKey",
                VisualLocalScale = Vector3.one * 1.25f,
                VisualLocalEulerAngles = new Vector3(-40f, -180f, 0f),
                ApplyVisualColor = false,
                ApplyTint = false,
                ReplaceColliders = true,
                ReplacementChancePercent = 20,
                ExtraBasePrice = -1,
                ExtraFloorPrice = 2
            };

            // Last registration; items whose setting is off are never registered, so TryConnect
            // never returns them and they are never added to the network manager.
            var keyResult = TryConnectApi.RegisterBundledCustomItem<AngelsReel, RKey>(this, keyRegistration);
            Logger.LogInfo($"TryConnect register result for r key: {keyResult}");
        }
    }

    // Set the Ticket Fizz and Loaded Chip replacement chances to 0 in the TryConnect config
    private void DisableUnwantedTryConnectItems()
    {
        // Any I/O failure is caught and logged below, so a locked or unreadable file does not stop
        // the rest of Awake.
        try
        {
            // Paths.ConfigPath is BepInEx's config folder; if TryConnect has not yet written its
            // file, nothing is changed.
            string configPath = Path.Combine(Paths.ConfigPath, "com.Try-4646.TryConnect.cfg");
            if (File.Exists(configPath))
            {
                UnityEngine.Debug.Log("[Armory] Found TryConnect config file, ensuring Ticket Fizz and Loaded Chip are disabled");
                string[] lines = File.ReadAllLines(configPath);
                bool changed = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    // Matches only lines that begin with exactly this key followed by a space and
                    // "=", so other spacing or a commented-out line is left alone.
                    if (lines[i].StartsWith("TicketFizzReplacementChance ="))
                    {
                        string oldLine = lines[i];
                        lines[i] = "TicketFizzReplacementChance = 0";
                        // The line is always replaced, but a change is flagged only when it
                        // differs, so an already zeroed value causes no write.
                        if (oldLine != lines[i])
                        {
                            changed = true;
                            UnityEngine.Debug.Log("[Armory] Set TicketFizzReplacementChance to 0");
                        }
                    }

                    if (lines[i].StartsWith("LoadedChipReplacementChance ="))
                    {
                        string oldLine = lines[i];
                        lines[i] = "LoadedChipReplacementChance = 0";
                        if (oldLine != lines[i])
                        {
                            changed = true;
                            UnityEngine.Debug.Log("[Armory] Set LoadedChipReplacementChance to 0");
                        }
                    }
                }

                // The file is rewritten only when something changed, which avoids touching it on
                // every launch.
                if (changed)
                {
                    File.WriteAllLines(configPath, lines);
                    UnityEngine.Debug.Log("[Armory] Successfully disabled unwanted TryConnect items");
                }
                else
                {
                    UnityEngine.Debug.Log("[Armory] TryConnect items already disabled");
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; the plugin still binds its settings and registers its
            // items after this.
            UnityEngine.Debug.LogError("[Armory] Failed to modify TryConnect config: " + ex.Message);
        }
    }
}

// Harmony patch to register custom prefabs with NetworkManager and remove them when networking stops
[HarmonyPatch]
public static class NetworkManagerRegistrationPatch
{
    // Cache reflection for the internal _assetId field and the custom prefab list
    private static FieldInfo assetIdField = typeof(NetworkIdentity).GetField("_assetId",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    /// <summary>
    /// Holds only the prefabs this class added to spawnPrefabs, so the stop handlers remove those
    /// and keep entries that were there before.
    /// </summary>
    private static List<GameObject> registeredPrefabs = new List<GameObject>();

    /// <summary>
    /// A prefix, so the custom prefabs are removed before the manager's own OnStopServer runs.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CustomNetworkManager), "OnStopServer")]
    public static void OnStopServer(CustomNetworkManager __instance)
    {
        UnityEngine.Debug.Log("[Armory] OnStopServer - Clearing custom prefabs from NetworkManager");
        // Iterates backward so RemoveAt does not shift items that have not been visited yet.
        for (int i = __instance.spawnPrefabs.Count - 1; i >= 0; i--)
        {
            if (registeredPrefabs.Contains(__instance.spawnPrefabs[i]))
            {
                __instance.spawnPrefabs.RemoveAt(i);
            }
        }
        // Cleared after removal so the next start builds the list again from scratch.
        registeredPrefabs.Clear();
    }

    /// <summary>
    /// Same cleanup on the client side; on a host, whichever of the two stop hooks runs second
    /// finds the list already empty and removes nothing.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CustomNetworkManager), "OnStopClient")]
    public static void OnStopClient(CustomNetworkManager __instance)
    {
        UnityEngine.Debug.Log("[Armory] OnStopClient - Clearing custom prefabs from NetworkManager");
        for (int i = __instance.spawnPrefabs.Count - 1; i >= 0; i--)
        {
            if (registeredPrefabs.Contains(__instance.spawnPrefabs[i]))
            {
                __instance.spawnPrefabs.RemoveAt(i);
            }
        }
        registeredPrefabs.Clear();
    }
    
    /// <summary>
    /// Registration runs before the base OnStartServer, so the prefabs are listed before the server
    /// starts.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CustomNetworkManager), "OnStartServer")]
    public static void OnStartServer(CustomNetworkManager __instance)
    {
        RegisterAllCustomPrefabs(__instance);
    }
    
/// <summary>
/// Runs as a client connects, so a joining client has the same prefabs and asset ids as the server.
/// </summary>
[HarmonyPrefix]
    [HarmonyPatch(typeof(CustomNetworkManager), "OnClientConnect")]
    public static void OnClientConnect(CustomNetworkManager __instance)
    {
        RegisterAllCustomPrefabs(__instance);
    }

    /// <summary>
    /// Patches the base NetworkManager method, so it also fires for manager types that are not
    /// CustomNetworkManager, which the cast below filters out.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(NetworkManager), "StartHost")]
    public static void OnStartHost(NetworkManager __instance)
    {
        // Cast to CustomNetworkManager if possible
        var customManager = __instance as CustomNetworkManager;
        // For any other manager type the cast gives null and nothing is registered.
        if (customManager != null)
        {
            RegisterAllCustomPrefabs(customManager);
        }
    }
    
    /// <summary>
    /// May run several times in one session through the server, client and host hooks; the checks
    /// below keep repeat calls from adding duplicates.
    /// </summary>
    private static void RegisterAllCustomPrefabs(CustomNetworkManager networkManager)
    {
        // A null manager is ignored so the host hook and direct calls can share this method.
        if (networkManager == null)  return;
            
        UnityEngine.Debug.Log("[Armory] Registering custom prefabs with NetworkManager");
            
            // First, clean up any null entries
            for (int i = networkManager.spawnPrefabs.Count - 1; i >= 0; i--)
            {
                // Null slots, for example from destroyed prefabs, are removed first, going
                // backward so removal keeps the indices right.
                if (networkManager.spawnPrefabs[i] == null)
                {
                    networkManager.spawnPrefabs.RemoveAt(i);
                }
            }
            
            // Covers every item registered with TryConnect, not only this plugin's, so other
            // plugins' items get ids and entries too.
            var allRegisteredItems = TryConnectApi.GetRegisteredItems();
            int count = 0;
            
            foreach (var item in allRegisteredItems)
            {
                SpawnableSO spawnable;
                // Items whose spawnable cannot be resolved, or that have no prefab, are skipped
                // without counting.
                if (TryConnectApi.TryGetCustomSpawnable(item.SpawnableId, out spawnable))
                {
                    if (spawnable != null && spawnable.prefab != null)
                    {
                        // Compute a deterministic assetId from the item's owner guid and key
                        uint assetId = ArmoryPlugin.GenerateDeterministicAssetId(item.OwnerGuid, item.Key);

                        // The id is written into NetworkIdentity's private _assetId through the
                        // FieldInfo cached above; prefabs without a NetworkIdentity skip this
                        // step.
                        NetworkIdentity networkId = spawnable.prefab.GetComponent<NetworkIdentity>();
                        if (networkId != null && assetIdField != null)
                        {
                            uint currentId = (uint)assetIdField.GetValue(networkId);
                            // An id that is already set is kept, so running this again or a prior
                            // assignment is not overwritten.
                            if (currentId == 0)
                            {
                                // Because the id comes only from owner guid and key, server and
                                // clients that register the same items get the same value without
                                // sending it.
                                assetIdField.SetValue(networkId, assetId);
                                UnityEngine.Debug.Log($"[Armory] Set assetId for {item.Key} to {assetId}");
                            }
                            else
                            {
                                // The prefab is registered below under the id it already carries.
                                assetId = currentId;
                            }
                        }
                        
                        // Add the prefab to the NetworkManager's spawnPrefabs list if not already present
                        if (!networkManager.spawnPrefabs.Contains(spawnable.prefab))
                        {
                            // The prefab goes into spawnPrefabs and is also recorded as added by
                            // this class, so the stop handlers can remove it later.
                            networkManager.spawnPrefabs.Add(spawnable.prefab);
                            // Only prefabs added in this call are recorded; ones already listed
                            // stay out of the list and survive a stop.
                            registeredPrefabs.Add(spawnable.prefab);
                            UnityEngine.Debug.Log($"[Armory] Added {item.Key} to NetworkManager spawnPrefabs");
                            count++;
                        }
                        
                        // Also register with NetworkClient
                        NetworkClient.RegisterPrefab(spawnable.prefab, assetId);
                    }
                }
            }
            
            // The summary is logged only when something new was added; the total includes prefabs
            // that were already listed.
            if (count > 0)
            {
                UnityEngine.Debug.Log($"[Armory] Registered {count} custom prefabs with NetworkManager (total: {networkManager.spawnPrefabs.Count})");
            }
        }
    }
