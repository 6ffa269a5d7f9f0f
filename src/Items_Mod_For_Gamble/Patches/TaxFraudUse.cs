/*
 * Makes using a tax fraud item, a Taser by type, cut the current quota on the server. The prefix
 * starts a coroutine on the item and blocks the taser's own use. The coroutine lowers
 * GameManager.currentQuota by a share set by the holder's Stakeholder upgrade, with a small chance
 * of first emptying the balance. It then has every active keypad resend its bet limits and
 * destroys the item.
 */
using HarmonyLib;
using Mirror;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Items_Mod_For_Gamble.Patches
{
    [HarmonyPatch(typeof(Taser), "OnUseItem")]
    public static class TaxFraudUse
    {
        [HarmonyPrefix]
        public static bool Prefix(Taser __instance, bool isPressed)
        {
            string itemName = __instance.gameObject.name.ToLower();
            if (itemName.Contains("tax fraud"))
            {
                // Started on the press only, and the release is swallowed too; the coroutine itself
                // stops early when not on the server.
                if (isPressed) __instance.StartCoroutine(TaxesRoutine(__instance));
                return false;
            }
            return true;
        }

        private static IEnumerator TaxesRoutine(Taser taxes)
        {
            yield return new WaitForSeconds(0.1f);

            if (!NetworkServer.active) yield break;

            if (SceneManager.GetActiveScene().name == "HomeScene")
            {
                taxes.DestroyItem();
                yield break;
            }

            GameManager gm = GameManager.Instance;
            PlayerProfile profile = taxes.NetworkHolder?.GetComponent<PlayerProfile>();

            float roll = UnityEngine.Random.value;

            float multiplier = profile != null ? UpgradeManager.Instance.GetUpgradeData(profile.steamId, PlayerUpgradeType.Stakeholder) : 1f;
            // Share of the quota removed: 0.2 per unit of Stakeholder multiplier, held between 20%
            // and 75%. For example, multiplier 1.5 gives 0.3, so a quota of 1000 drops to 700.
            float reduction = Mathf.Clamp(multiplier * 0.2f, 0.2f, 0.75f);

            BigNumber removeAmount = gm.currentQuota * reduction;
            BigNumber newQuota = gm.currentQuota - removeAmount;
            if (newQuota < BigNumber.Zero)
                newQuota = BigNumber.Zero;

            MoneyManager money = MoneyManager.Instance;

            // About a 5% chance that the whole balance is subtracted, leaving it at zero; the
            // quota is cut either way.
            if (roll <= 0.05)
            {
                money.TryChangeBalance(-money.balance, profile, ChangeType.Slots);
            }

            gm.currentQuota = newQuota;
            // The limits are pushed after the quota is set, so any limits that depend on it show
            // the new value.
            RefreshAllKeypadMinMaxBetTexts();

            taxes.DestroyItem();
        }

        private static void RefreshAllKeypadMinMaxBetTexts()
        {
            var keypads = GameObject.FindObjectsByType<Keypad>(FindObjectsSortMode.None);

        foreach (var keypad in keypads)
        {
            // Skips inactive keypads and keypads with no linked game.
            if (keypad != null && keypad.isActiveAndEnabled && keypad.NetworkcasinoGame != null)
            {
                var minBet = keypad.NetworkcasinoGame.MinBet;
                var maxBet = keypad.NetworkcasinoGame.MaxBet;
                keypad.ServerUpdateMinMaxBetText(minBet, maxBet);
            }
            }
        }
    }
}
