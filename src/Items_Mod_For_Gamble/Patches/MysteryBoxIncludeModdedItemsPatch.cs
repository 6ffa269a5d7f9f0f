/*
 * Replaces the mystery box's weighted draw so that items registered through the TryConnect runtime
 * item registry can come out alongside the box's own list. The static constructor scans the loaded
 * assemblies once. It keeps the registered items that have an entry in the custom weight table and
 * looks up the box's GetSeededRandom method. On each draw the prefix appends those items to a copy
 * of the box's list with their custom weights, rolls once with the box's seeded generator, and
 * walks the weights in order. If it adds nothing or the walk picks nothing, the game's own method
 * draws instead.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Items_Mod_For_Gamble.Patches
{
    [HarmonyPatch(typeof(MysteryBox), nameof(MysteryBox.GetRandomSpawnableByWeight))]
    public static class MysteryBoxIncludeModdedItemsPatch
    {
        /// <summary>
        /// Pairs an item's spawnable name with its draw weight, which is added to the draw as that
        /// item's chanceWeight.
        /// </summary>
        private class ModdedItemWeight
        {
            public string ItemName { get; }
            public float Weight { get; }

            public ModdedItemWeight(string itemName, float weight)
            {
                ItemName = itemName;
                Weight = weight;
            }
        }

        /// <summary>
        /// Filled once by the static constructor. An empty list makes every draw fall through to
        /// the game's own code.
        /// </summary>
        private static List<ModdedItemWeight> _cachedModdedItems = null;
        private static MethodInfo _getSeededRandomMethod;

        /// <summary>
        /// Weights share the scale of the box's chanceWeight values. A registered item not named
        /// here is left out of draws, and names must equal spawnableName exactly.
        /// </summary>
        private static readonly ModdedItemWeight[] CUSTOM_WEIGHTS = new ModdedItemWeight[]
        {
            new ModdedItemWeight("Cursed Coin", 2.5f),
            new ModdedItemWeight("R Key", 0.5f),
            new ModdedItemWeight("Experimental Pills", 1.2f),
            new ModdedItemWeight("Tax Fraud", 1.2f),
            new ModdedItemWeight("Voodoo Doll", 1.5f),
            new ModdedItemWeight("Debt Contract", 1.0f),
            new ModdedItemWeight("Energy Drink", 2f),
            new ModdedItemWeight("Blind Luck", 0.9f),
        };

        /// <summary>
        /// Runs once before the prefix is first invoked, so the cache holds only items registered
        /// with the registry at that moment.
        /// </summary>
        static MysteryBoxIncludeModdedItemsPatch()
        {
            CacheModdedSpawnables();
            _getSeededRandomMethod = AccessTools.Method(typeof(MysteryBox), "GetSeededRandom");
        }

        private static void CacheModdedSpawnables()
        {
            _cachedModdedItems = new List<ModdedItemWeight>();

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                // The registry is reached through reflection; the break below stops the scan after
                // the first matching assembly that defines the type.
                if (assembly.GetName().Name.Contains("TryConnect"))
                {
                    var registryType = assembly.GetType("TryConnect.RuntimeItemRegistry");
                    if (registryType != null)
                    {
                        var getInfosMethod = AccessTools.Method(registryType, "GetRegisteredItemInfos");
                        if (getInfosMethod != null)
                        {
                            var itemInfos = getInfosMethod.Invoke(null, null) as Array;
                            if (itemInfos != null)
                            {
                                foreach (var infoObj in itemInfos)
                                {
                                    var isRegisteredProp = infoObj.GetType().GetProperty("IsRegistered");
                                    var spawnableProp = infoObj.GetType().GetProperty("Spawnable");

                                    if (isRegisteredProp != null && spawnableProp != null)
                                    {
                                        bool isRegistered = (bool)isRegisteredProp.GetValue(infoObj);
                                        SpawnableSO spawnable = spawnableProp.GetValue(infoObj) as SpawnableSO;

                                        if (isRegistered && spawnable != null)
                                        {
                                            // These two registered items never enter the box draw,
                                            // even if they were given a weight.
                                            if (spawnable.spawnableName.Contains("Ticket Fizz") ||
                                                spawnable.spawnableName.Contains("Loaded Chip"))
                                            {
                                                continue;
                                            }

                                            // GetCustomWeight returns -1 for names not in the
                                            // table, so only a positive weight admits an item.
                                            float weight = GetCustomWeight(spawnable.spawnableName);
                                            if (weight > 0f)
                                            {
                                                _cachedModdedItems.Add(new ModdedItemWeight(spawnable.spawnableName, weight));
                                            }
                                            else
                                            {
                                                Debug.Log($"[Armory] Skipped {spawnable.spawnableName} - no custom weight defined");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                }
            }
        }

        private static float GetCustomWeight(string itemName)
        {
            // Exact, case-sensitive match; if a name repeats in the table, its first entry wins.
            var weightEntry = CUSTOM_WEIGHTS.FirstOrDefault(w => w.ItemName == itemName);
            return weightEntry != null ? weightEntry.Weight : -1f;
        }

        [HarmonyPrefix]
        public static bool Prefix(MysteryBox __instance, ref SpawnableSO __result)
        {
            // Returning true runs the original draw; returning false makes the caller use
            // __result.
            FieldInfo spawnableListField = AccessTools.Field(typeof(MysteryBox), "spawnableList");
            List<SpawnableEntry> originalEntries = (spawnableListField.GetValue(__instance) as List<SpawnableEntry>);

            // With no base entries to copy, the game's own draw runs unchanged.
            if (originalEntries == null || originalEntries.Count == 0)
            {
                return true;
            }

            if (_cachedModdedItems != null && _cachedModdedItems.Count > 0)
            {
                // A new list is built on every call, so the box's own spawnableList is left
                // untouched.
                List<SpawnableEntry> combinedEntries = new List<SpawnableEntry>();
                combinedEntries.AddRange(originalEntries);

                foreach (var moddedItem in _cachedModdedItems)
                {
                    // The spawnable is looked up again on every draw, rescanning the assemblies
                    // for each cached item. An item that can't be found is left out of this draw.
                    SpawnableSO spawnable = FindSpawnableByName(moddedItem.ItemName);

                    if (spawnable != null)
                    {
                        combinedEntries.Add(new SpawnableEntry
                        {
                            spawnable = spawnable,
                            chanceWeight = moddedItem.Weight
                        });
                    }
                }

                // Example: if the box's entries sum to 90 and all eight listed items are cached
                // (10.8), totalWeight is 100.8. A NextDouble of 0.95 then gives a roll of 95.76,
                // which passes every base entry with 5.76 left. The pick therefore lands among the
                // modded items, taken in the order the registry returned them.
                float totalWeight = combinedEntries.Sum(e => e.chanceWeight);
                // The box's own seeded generator is used instead of UnityEngine.Random, so modded
                // picks follow the box's seeding too.
                System.Random rnd = _getSeededRandomMethod.Invoke(__instance, null) as System.Random;
                float roll = (float)rnd.NextDouble() * totalWeight;

                foreach (SpawnableEntry entry in combinedEntries)
                {
                    roll -= entry.chanceWeight;
                    // Each entry covers a span of the roll equal to its weight. If float rounding
                    // leaves the roll above zero after the last entry, the loop ends and the
                    // original method draws instead.
                    if (roll <= 0f)
                    {
                        __result = entry.spawnable;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Scans every loaded assembly whose name contains TryConnect for a spawnable with this
        /// exact name. Unlike the cache scan, it ignores IsRegistered, and it returns null when
        /// nothing matches.
        /// </summary>
        private static SpawnableSO FindSpawnableByName(string name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                if (assembly.GetName().Name.Contains("TryConnect"))
                {
                    var registryType = assembly.GetType("TryConnect.RuntimeItemRegistry");
                    if (registryType != null)
                    {
                        var getInfosMethod = AccessTools.Method(registryType, "GetRegisteredItemInfos");
                        if (getInfosMethod != null)
                        {
                            var itemInfos = getInfosMethod.Invoke(null, null) as Array;
                            if (itemInfos != null)
                            {
                                foreach (var infoObj in itemInfos)
                                {
                                    var spawnableProp = infoObj.GetType().GetProperty("Spawnable");
                                    SpawnableSO spawnable = spawnableProp?.GetValue(infoObj) as SpawnableSO;

                                    if (spawnable != null && spawnable.spawnableName == name)
                                    {
                                        return spawnable;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
