/*
 * Swaps the golden chip's apply routine for a custom coroutine whenever the chip's object name
 * contains "cursed coin". The coroutine waits one second, decrements a per-chip use count, and
 * then does one of two things: it charges the holder and destroys the chip, or it sets the bet to
 * the maximum and applies the golden effect. Finally it updates the tooltip and drops the chip
 * once no uses remain.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Items_Mod_For_Gamble.Patches
{
    [HarmonyPatch(typeof(GoldenChip), "ApplyChipRoutine")]
    public static class CursedCoinUse
    {
        /// <summary>
        /// Static and keyed by chip instance, so counts persist between uses, and an entry is
        /// removed only when its count reaches zero.
        /// </summary>
        static readonly Dictionary<GoldenChip, int> CursedUses = new Dictionary<GoldenChip, int>();
        const int CursedMaxUses = 3;

        [HarmonyPrefix]
        public static bool Prefix(GoldenChip __instance, ref IEnumerator __result)
        {
            string name = __instance.gameObject.name.ToLower();
            bool isCursed = name.Contains("cursed coin");

            if (isCursed)
            {
                __result = CursedRoutine(__instance);
                // Returning false makes Harmony skip the original method and use the coroutine
                // assigned to __result instead.
                return false;
            }

            return true;
        }

        static IEnumerator CursedRoutine(GoldenChip chip)
        {
            yield return new WaitForSeconds(1f);

            GameBase game = chip.Network_targetGame;
            if (game == null)
                yield break;

            // Seeding the count at 3 means the first use leaves 2 and the third use leaves 0.
            if (!CursedUses.ContainsKey(chip))
                CursedUses[chip] = CursedMaxUses;

            int uses = CursedUses[chip];
            uses--;
            CursedUses[chip] = uses;

            // Random.value lies between 0 and 1, so this is true about one time in four.
            bool cursed = Random.value <= 0.25f;

            if (cursed)
            {
                MoneyManager money = NetworkSingleton<MoneyManager>.Instance;

                if (money != null && chip.NetworkHolder != null)
                {
                    BigNumber loseAmount = game.MaxBet * 1.5 * NetworkSingleton<UpgradeManager>.Instance.GetUpgradeData(chip.NetworkHolder.GetComponent<PlayerProfile>().steamId, PlayerUpgradeType.GOLDEN);
                    money.TryChangeBalance(-loseAmount, chip.NetworkHolder.GetComponent<PlayerProfile>(), ChangeType.ITEM);
                }

                chip.DestroyItem();
            }
            else
            {
                game.ServerSetBet(game.MaxBet);
                // A chip with no holder applies the base factor of 1.
                game.ApplyGoldenChip(chip.NetworkHolder == null ? 1f : NetworkSingleton<UpgradeManager>.Instance.GetUpgradeData(chip.NetworkHolder.GetComponent<PlayerProfile>().steamId, PlayerUpgradeType.GOLDEN));
            }

            chip.TooltipMessage = $"<color=#00ffcc>{uses} Uses Left</color>";

            if (uses <= 0)
            {
                CursedUses.Remove(chip);
                chip.DestroyItem();
            }
        }
    }
}
