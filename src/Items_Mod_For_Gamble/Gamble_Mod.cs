/*
 * Renames actions and sets tooltips on existing items when they wake, through several independent
 * Harmony postfixes on Item.OnAwake. Each postfix casts the awakened item to one item type. It
 * then checks the lowercased GameObject name for a fixed phrase, so only matching instances change
 * and every other item returns untouched. The empty sealed subclasses add no behavior of their
 * own.
 */
using HarmonyLib;
using UnityEngine;
namespace Items_Mod_For_Gamble
{
    namespace ModdedItem
    {
        /// <summary>
        /// Declares no members, so everything comes from AngelsReel.
        /// </summary>
        public sealed class RKey : AngelsReel
        {
        }
        [HarmonyPatch(typeof(Item))]
        [HarmonyPatch("OnAwake")]
        public static class rKeyAwakePatch
        {
            [HarmonyPostfix]
            static void Postfix(Item __instance)
            {
               
                // Every Item runs this postfix, so the cast drops anything that is not an
                // AngelsReel, or a subclass of it, before the name test.
                var angelsReel = __instance as AngelsReel;
                if (angelsReel == null) return;

                // Check by GameObject name
                var name = angelsReel.gameObject.name.ToLower();
                // The name is lowercased first, so the match ignores case and accepts any name
                // that contains the phrase anywhere.
                if (!name.Contains("r key"))
                    return;

                // Modify the action name
                if (angelsReel.itemActions != null && angelsReel.itemActions.Count > 0)
                {
                    // Only the first action is renamed; a null or empty action list leaves the
                    // item as it was.
                    angelsReel.itemActions[0].actionName = "Restart";
                }
            }


        }
    }
    namespace ModdedItem
    {
        public sealed class EnergyDrink : Microphone
        {
        }

        // Change the action name on awake
        [HarmonyPatch(typeof(Item))]
        [HarmonyPatch("OnAwake")]
        public static class EnergyDrinkAwakePatch
        {
            [HarmonyPostfix]
            static void Postfix(Item __instance)
            {
               
                // Same filter for Microphone: only its instances, including subclasses, whose name
                // contains the phrase are changed.
                var mic = __instance as Microphone;
                if (mic == null) return;

                // Check by GameObject name
                var name = mic.gameObject.name.ToLower();
                if (!name.Contains("energy drink"))
                    return;

                // Modify the action name
                if (mic.itemActions != null && mic.itemActions.Count > 0)
                {
                    mic.itemActions[0].actionName = "Drink";
                  

                }
            }
        }








    }
    namespace ModdedItem
    {

        sealed class BlindLuck : Drink
        {

        }
        // Change the action name on awake
        [HarmonyPatch(typeof(Item))]
        [HarmonyPatch("OnAwake")]
        public static class BlindAwakePatch
        {
            [HarmonyPostfix]
            static void Postfix(Item __instance)
            {
                var drink = __instance as Drink;
                if (drink == null) return;

                var name = drink.gameObject.name.ToLower();
                if (!name.Contains("blind luck")) return;


               

                drink.TooltipMessage= "Only works if you have both eyes";

                if (drink.itemActions != null && drink.itemActions.Count > 0)
                {
                    drink.itemActions[0].actionName = "Scoop your eyes";
                    // With a single action, both lines write index 0, so that action ends up named
                    // "Throw".
                    drink.itemActions[drink.itemActions.Count - 1].actionName = "Throw";
                }

                // These private fields are written by reflection after the game's own OnAwake has
                // run, so these values replace whatever it set.
                AccessTools.Field(typeof(Drink), "_canDrink").SetValue(drink, true);
                AccessTools.Field(typeof(Drink), "_isBreakable").SetValue(drink, false);
            }
        }

    }
    namespace ModdedItem
    {


        public sealed class CursedCoin : GoldenChip
        {
        }

        // Change the action name on awake
        [HarmonyPatch(typeof(Item))]
        [HarmonyPatch("OnAwake")]
        public static class CursedCoinAwakePatch
        {
            [HarmonyPostfix]
            static void Postfix(Item __instance)
            {
                var coin = __instance as GoldenChip;
                if (coin == null) return;

                // Uses invariant lowercasing, unlike the other patches; for this ASCII phrase both
                // forms match the same names.
                var name = coin.gameObject.name.ToLowerInvariant();
                if (!name.Contains("cursed coin")) return;

                  // Replaces the whole tooltip with a rich-text message and leaves the actions
                  // unchanged.
                  coin.TooltipMessage = "<color=#00ffcc>3 Uses</color>";
            }
        }


    }


    namespace ModdedItem
    {

        sealed class Experimental_Pills : Upgrade
        {

        }
    }
}
