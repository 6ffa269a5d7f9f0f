/*
 * Small working replacement for TryConnect, the mod that adds custom items to the game for other
 * plug-ins. It registers items, lists them, offers them in the shop in place of the game's own
 * item of the same base type, and spawns them. Asset bundles are not loaded: an item's model is a
 * blank placeholder, and the visual settings of a registration are only kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TryConnect
{
    public enum TryConnectRegisterResult { Registered, AlreadyRegistered, Invalid }

    public class TryConnectBundledItemRegistration
    {
        public string Key;
        public string DisplayName;
        public string Description;
        public string BundlePath;
        public string VisualPrefabName;
        public Vector3 VisualLocalScale = Vector3.one;
        public Vector3 VisualLocalEulerAngles;
        public Vector3 VisualLocalPosition;
        public bool ApplyVisualColor;
        public bool ApplyTint;
        public bool ReplaceColliders;
        public int ReplacementChancePercent;
        public int ExtraBasePrice;
        public int ExtraFloorPrice;
    }

    public sealed class RegisteredItemInfo
    {
        public string SpawnableId { get; internal set; }
        public string OwnerGuid { get; internal set; }
        public string Key { get; internal set; }
        public Type BaseType { get; internal set; }
        public SpawnableSO Spawnable { get; internal set; }
        public bool IsRegistered { get; internal set; }
        public TryConnectBundledItemRegistration Registration { get; internal set; }
    }

    public static class TryConnectApi
    {
        /// <summary>
        /// Makes the item's prefab: an inactive GameObject named after the item, carrying a
        /// network identity and a TCustom whose spawnable has the same name. TCustom stands in
        /// the shop for the game's TBase.
        /// </summary>
        public static TryConnectRegisterResult RegisterBundledCustomItem<TBase, TCustom>(BaseUnityPlugin owner, TryConnectBundledItemRegistration registration)
            where TBase : Item
            where TCustom : TBase
        {
            if (owner == null || registration == null || string.IsNullOrEmpty(registration.Key) || string.IsNullOrEmpty(registration.DisplayName))
                return TryConnectRegisterResult.Invalid;
            string ownerGuid = owner.GetType().GetCustomAttribute<BepInPlugin>().GUID;
            if (RuntimeItemRegistry.items.Any(i => i.OwnerGuid == ownerGuid && i.Key == registration.Key))
                return TryConnectRegisterResult.AlreadyRegistered;

            var prefab = new GameObject(registration.DisplayName);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            prefab.AddComponent<NetworkIdentity>();
            var item = prefab.AddComponent<TCustom>();
            var spawnable = ScriptableObject.CreateInstance<SpawnableSO>();
            spawnable.name = spawnable.spawnableName = registration.DisplayName;
            spawnable.prefab = prefab;
            item.spawnableSo = spawnable;

            RuntimeItemRegistry.items.Add(new RegisteredItemInfo
            {
                SpawnableId = ownerGuid + ":" + registration.Key,
                OwnerGuid = ownerGuid,
                Key = registration.Key,
                BaseType = typeof(TBase),
                Spawnable = spawnable,
                IsRegistered = true,
                Registration = registration
            });
            return TryConnectRegisterResult.Registered;
        }

        public static RegisteredItemInfo[] GetRegisteredItems() => RuntimeItemRegistry.GetRegisteredItemInfos();

        public static bool TryGetCustomSpawnable(string spawnableId, out SpawnableSO spawnable)
        {
            spawnable = RuntimeItemRegistry.items.FirstOrDefault(i => i.SpawnableId == spawnableId)?.Spawnable;
            return spawnable != null;
        }
    }

    public static class RuntimeItemRegistry
    {
        internal static readonly List<RegisteredItemInfo> items = new List<RegisteredItemInfo>();

        public static RegisteredItemInfo[] GetRegisteredItemInfos() => items.ToArray();

        /// <summary>
        /// What the shop shows in place of the game's fallbackPrefab: each item registered on the
        /// fallback's item type, in the order registered, gets a roll at its
        /// ReplacementChancePercent, and the first that wins replaces it; else the fallback stays.
        /// </summary>
        public static GameObject GetShopReplacement(GameObject fallbackPrefab)
        {
            var baseType = fallbackPrefab?.GetComponent<Item>()?.GetType();
            foreach (var info in items.Where(i => i.IsRegistered && i.BaseType == baseType))
            {
                if (UnityEngine.Random.Range(0, 100) < info.Registration.ReplacementChancePercent)
                    return info.Spawnable.prefab;
            }
            return fallbackPrefab;
        }

        /// <summary>Spawns a registered item's prefab through the game's item manager.</summary>
        public static bool TrySpawnRegisteredPrefab(GameObject prefab, out Item spawned)
        {
            spawned = null;
            if (prefab == null || ItemManager.Instance == null || !items.Any(i => i.IsRegistered && i.Spawnable.prefab == prefab))
                return false;
            spawned = ItemManager.Instance.ServerSpawnItem(prefab);
            return spawned != null;
        }
    }

    [BepInPlugin("com.Try-4646.TryConnect", "TryConnect", "1.0.0")]
    public sealed class TryConnectPlugin : BaseUnityPlugin { }
}
