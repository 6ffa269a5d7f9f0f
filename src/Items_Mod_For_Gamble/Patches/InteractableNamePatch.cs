/*
 * Finds the nested iterator type behind Item's ApplyInteractLocalization by reflection and
 * postfixes its MoveNext. When the iterator finishes, the postfix reads the owning Item from the
 * iterator's captured field. If that item's spawnable name is one of the listed custom items, the
 * postfix sets that name as the interactable name, after the iterator's own run has ended.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Items_Mod_For_Gamble.Patches
{
    [HarmonyPatch]
    public static class InteractableNamePatch
    {
        /// <summary>
        /// Set by TargetMethod during patching, and Postfix returns early while it is null.
        /// </summary>
        private static FieldInfo itemField;

        /// <summary>
        /// Case-insensitive, so a spawnable named "cursed coin" also matches.
        /// </summary>
        static readonly HashSet<string> CustomItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Cursed Coin",
            "Experimental Pills",
            "Blind Luck",
            "Voodoo Doll",
            "Tax Fraud",
            "Energy Drink",
            "Debt Contract",
            "R Key"
        };

        private static MethodBase TargetMethod()
        {
            Type iterator = typeof(Item)
                .GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(t =>
                    t.Name.Contains("ApplyInteractLocalization") &&
                    typeof(System.Collections.IEnumerator).IsAssignableFrom(t)
                );

            if (iterator == null)
            {
                Debug.LogError("[Armory] Could not find ApplyInteractLocalization iterator.");
                return null;
            }

            itemField = iterator.GetField(
                "<>4__this",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (itemField == null)
            {
                Debug.LogError("[Armory] Could not find Item reference in localization iterator.");
                return null;
            }

            return AccessTools.Method(iterator, "MoveNext");
        }

        public static void Postfix(object __instance, bool __result)
        {
            // MoveNext returns true while the iterator still has steps, so the postfix acts only
            // on the final call, once the iterator's work is done.
            if (__result)
                return;

            if (itemField == null || __instance == null)
                return;

            Item item = itemField.GetValue(__instance) as Item;
            if (item == null || item.spawnableSo == null)
                return;

            string displayName = item.spawnableSo.spawnableName;

            if (string.IsNullOrEmpty(displayName))
                return;

            // Safety check: only rename if it's one of our items
            if (!CustomItemNames.Contains(displayName))
                return;

            item.InteractableName = displayName;
        }
    }
}
