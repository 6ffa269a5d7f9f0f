/*
 * Makes a debt contract, a TimeMachine by type, pay out a share of the current quota at once and
 * book a larger charge for the next quota. The use prefix runs a server-side coroutine that
 * credits the holder and adds the payout to a static running total. A postfix on
 * GameManager.ProgressNextQuota then deducts 1.5 times that total from the balance and resets it.
 */
using HarmonyLib;
using Mirror;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Items_Mod_For_Gamble.Patches
{
    [HarmonyPatch(typeof(TimeMachine), "OnUseItem")]
    public static class DebtContractUse
    {
        [HarmonyPrefix]
        public static bool Prefix(TimeMachine __instance, bool isPressed)
        {
            string itemName = __instance.gameObject.name.ToLower();
            if (itemName.Contains("debt contract"))
            {
                if (isPressed) __instance.StartCoroutine(DebtRoutine(__instance));
                return false;
            }
            return true;
        }

        private static IEnumerator DebtRoutine(TimeMachine debt)
        {
            yield return new WaitForSeconds(0.1f);
            if (!NetworkServer.active) yield break;

            if (SceneManager.GetActiveScene().name == "HomeScene")
            {
                debt.DestroyItem();
                yield break;
            }

            PlayerProfile profile = debt.NetworkHolder?.GetComponent<PlayerProfile>();

            // A contract with no holding profile pays at the base factor of 1.
            float multiplier = profile != null ? UpgradeManager.Instance.GetUpgradeData(profile.steamId, PlayerUpgradeType.Stakeholder) : 1f;
            // 25% of the quota, scaled by Stakeholder: a quota of 1000 with multiplier 1.2 pays
            // 300.
            BigNumber giveAmount = (GameManager.Instance.currentQuota / 100) * 25 * multiplier;

            MoneyManager money = MoneyManager.Instance;
            if (money != null)
            {
                money.TryChangeBalance(giveAmount, profile, ChangeType.Slots);
                // Counted only when the payout was attempted, and several contracts in one quota
                // add up.
                ToPay += giveAmount;
            }
            debt.DestroyItem();
        }

        /// <summary>
        /// Owed amount shared by all contracts until the next quota progression clears it.
        /// </summary>
        private static BigNumber ToPay = BigNumber.Zero;
        [HarmonyPatch(typeof(GameManager), "ProgressNextQuota")]
        private class Patch_ProgressNextQuota
        {
            static void Postfix()
            {
                MoneyManager money = MoneyManager.Instance;
                // For example, 300 borrowed is charged back as 450 when the next quota begins, and
                // the total is then reset.
                money.TryChangeBalance(-ToPay * 1.5, null, ChangeType.Slots);
                ToPay = BigNumber.Zero;
            }
        }
    }
}
