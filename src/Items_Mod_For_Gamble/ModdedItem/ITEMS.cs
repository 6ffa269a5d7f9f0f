/*
 * Renames and re-describes existing item types (Upgrade, Taser, TimeMachine, Coordinator, Drink,
 * GoldenChip, Microphone, AngelsReel), picking them out by a substring of their GameObject name,
 * and replaces what three of them do when used. Tooltips and action labels are set twice: when an
 * item wakes, and again after each step of the elevator's item-spawn routine. Description and
 * tooltip text are overwritten only after the game's own coroutines finish, so the game's text
 * never replaces the custom text. The OnUseItem prefixes for R Key, Voodoo Doll and Blind Luck
 * skip the original method and start coroutines that change money, organs or the scene only when
 * NetworkServer.active is true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Items_Mod_For_Gamble.ModdedItem
{
    /// <summary>
    /// Runs after every Item wakes and changes only Upgrade items whose lowercased object name
    /// contains "experimental pills". A substring test still matches names with a suffix such as
    /// "(Clone)".
    /// </summary>
    [HarmonyPatch(typeof(Item), "OnAwake")]
    public static class PillAwakePatch
    {

        [HarmonyPostfix]
        static void Postfix(Item __instance)
        {
            // Items of any other type return at once and keep their original settings.
            if (__instance is not Upgrade pill) return;

            string name = pill.gameObject.name.ToLower();

            if (!name.Contains("experimental pills")) return;

            pill.TooltipMessage = "Only works if you are missing body parts";

            // Only the first action is relabelled; a null or empty action list leaves the labels
            // as they are.
            if (pill.itemActions != null && pill.itemActions.Count > 0)
            {
                pill.itemActions.First().actionName = "Take a pill";
            }
        }
    }
    /// <summary>
    /// This empty subclass is never referenced; the patch below finds the item by its Taser base
    /// type and its object name.
    /// </summary>
    sealed class TaxFraud : Taser { }
    /// <summary>
    /// Follows the pill patch for Taser items named "tax fraud": it sets the audit warning as the
    /// tooltip and relabels the first action.
    /// </summary>
    [HarmonyPatch(typeof(Item), "OnAwake")]
    public static class TaxAwakePatch
    {

        [HarmonyPostfix]
        static void Postfix(Item __instance)
        {
            if (__instance is not Taser fraud) return;

            string name = fraud.gameObject.name.ToLower();

            if (!name.Contains("tax fraud")) return;

            fraud.TooltipMessage = "Lose all cash when audited";

            if (fraud.itemActions != null && fraud.itemActions.Count > 0)
            {
                fraud.itemActions.First().actionName = "Falsify Taxes";
            }
        }
    }
    sealed class DebtContract : TimeMachine { }


    /// <summary>
    /// Follows the same name test for TimeMachine items named "debt contract" and labels the first
    /// action "Sign".
    /// </summary>
    [HarmonyPatch(typeof(Item), "OnAwake")]
    public static class DebtContractPatch
    {
        [HarmonyPostfix]
        static void Postfix(Item __instance)
        {
            if (__instance is not TimeMachine debtContract) return;

            string name = debtContract.gameObject.name.ToLower();

            if (!name.Contains("debt contract")) return;

            debtContract.TooltipMessage = "Interest is 50%";

            if (debtContract.itemActions != null && debtContract.itemActions.Count > 0)
            {
                debtContract.itemActions.First().actionName = "Sign";
            }
        }
    }
    sealed class VoodooDoll : Coordinator { }
    /// <summary>
    /// Wake-time entry point for the doll; the shared settings live in ApplyDollSettings, so the
    /// elevator spawn patch can reuse them.
    /// </summary>
    [HarmonyPatch(typeof(Item), "OnAwake")]
    public static class DollAwakePatch
    {
        [HarmonyPostfix]
        static void Postfix(Item __instance)
        {
            if (__instance is not Coordinator doll) return;

            string name = doll.gameObject.name.ToLowerInvariant();
            if (!name.Contains("voodoo doll")) return;

            ApplyDollSettings(doll);
        }
        /// <summary>
        /// Can be called many times on one doll. With three actions, the first call removes the
        /// middle one and leaves two. Later calls then skip the removal because Count is 2, so only
        /// the relabelling repeats.
        /// </summary>
        public static void ApplyDollSettings(Coordinator doll)
        {
            if (doll == null) return;

            doll.TooltipMessage = "Only works if you have body parts to lose";

            if (doll.itemActions != null)
            {
                if (doll.itemActions.Count >= 3)
                    doll.itemActions.RemoveAt(1);

                // Both slots are rewritten only when at least two actions remain, so indices 0 and
                // 1 exist.
                if (doll.itemActions.Count >= 2)
                {
                    doll.itemActions[0].actionName = "Poke";
                    doll.itemActions[0].key = "Left Click";
                    doll.itemActions[0].isHold = true;

                    doll.itemActions[1].actionName = "Throw";
                    doll.itemActions[1].key = "Q";
                    doll.itemActions[1].isHold = true;
                }
            }

            // The private field is looked up by name. If the lookup fails, the doll keeps its own
            // breakable setting and no error is raised.
            var breakableField = AccessTools.Field(typeof(Coordinator), "_isBreakable");
            if (breakableField != null)
                breakableField.SetValue(doll, false);
        }
    }
}

namespace Items_Mod_For_Gamble.Patches
{
    /// <summary>
    /// No target is given in the attribute; Harmony calls TargetMethod to find the method to patch.
    /// </summary>
    [HarmonyPatch]
    public static class ItemDescriptionPatch
    {
        /// <summary>
        /// Keys are matched against spawnableName without regard to case. The values use
        /// TextMeshPro rich-text color tags and \n line breaks.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> CustomDescriptions =
    new(System.StringComparer.OrdinalIgnoreCase)
    {
            { "Cursed Coin",           "Works like a golden chip but with a <color=#BC0508>25% chance to lose 1.5x max bet</color>" },
            { "Experimental Pills",    "<color=#00ffcc>70%</color> to gain a body part\n<color=#BC0508>30%</color> to lose a body part" },
            { "Blind Luck",            "<color=#BC0508>Lose</color> both your eyes\n<color=#23e82e>Gain</color> bonus income for the day" },
            { "Voodoo Doll", "<color=#BC0508>80%</color> to lose all body parts\n<color=#23e82e>20%</color> to earn quota" },
            { "Tax Fraud",             "<color=#23e82e>Decrease</color> quota by 20%\n<color=#BC0508>5%</color> chance to get audited" },
            { "Energy Drink",          "Makes wheels on the floor spin <color=#23e82e>3x</color> as fast for 90 seconds" },
            { "Debt Contract", "Instantly earn <color=#23e82e>25%</color> of quota\nPay it back tomorrow with interest" },
            { "R Key",                 "Restart the day with\n<color=#BC0508>20% less</color>\nCash and Tickets" },
    };
        /// <summary>
        /// Finds the display manager type and its UpdateDescriptionTextRoutine(GameObject, Item)
        /// overload by name when patching happens, and logs which lookup failed.
        /// </summary>
        static MethodBase TargetMethod()
        {
            var itemDescType = AccessTools.TypeByName("ItemDescriptionDisplayManager");
            if (itemDescType == null)
            {
                Debug.LogError("[Armory] Could not find ItemDescriptionDisplayManager.");
                return null;
            }

            var method = AccessTools.Method(itemDescType, "UpdateDescriptionTextRoutine", new[] { typeof(GameObject), typeof(Item) });
            if (method == null)
            {
                Debug.LogError("[Armory] Could not find UpdateDescriptionTextRoutine.");
                return null;
            }

            return method;
        }
        /// <summary>
        /// __result is the coroutine the game is about to run. Items missing from the table, or
        /// with no spawnable data or name, keep the original coroutine.
        /// </summary>
        public static void Postfix( GameObject canvas, Item item, ref IEnumerator __result )
        {
            if (canvas == null || item == null || __result == null)
                return;

            if (item.spawnableSo == null)
                return;

            string spawnableName = item.spawnableSo.spawnableName;
            if (string.IsNullOrEmpty(spawnableName))
                return;

            if (!CustomDescriptions.TryGetValue(spawnableName, out var newDescription))
                return;

            // Replace the text after the original coroutine finishes
            __result = ReplaceDescriptionAfterRoutine(__result, canvas, newDescription);
        }

        /// <summary>
        /// Yielding the original enumerator inside a Unity coroutine runs it to completion before
        /// the code below runs. This is why the replacement text is written last.
        /// </summary>
        private static IEnumerator ReplaceDescriptionAfterRoutine( IEnumerator original, GameObject canvas, string description )
        {
            // Let the original game code run first
            yield return original;

            // The canvas can be destroyed while the original routine runs; Unity's null check
            // catches that.
            if (canvas == null)
                yield break;

            // The true argument includes inactive children. The first TextMeshProUGUI found under
            // the canvas is the one overwritten.
            var text = canvas.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = description;
            }
        }
    }

    /// <summary>
    /// Wraps the elevator's item spawn coroutine so the custom labels also reach items created
    /// there.
    /// </summary>
    [HarmonyPatch(typeof(ElevatorGuy), "ItemInitializeRoutine")]
    public static class ElevatorGuyItemInitializePatch
    {
        [HarmonyPostfix]
        static void Postfix(ref IEnumerator __result)
        {
            if (__result != null)
                __result = ApplyCustomItemSettings(__result);
        }

        /// <summary>
        /// Steps the original by hand and re-yields each Current, so Unity still waits on whatever
        /// the original yields. After every step, all spawned items are scanned again, so earlier
        /// items receive the same settings again.
        /// </summary>
        private static IEnumerator ApplyCustomItemSettings(IEnumerator original)
        {
            // Run the original routine slice by slice so we can react
            // as soon as each item has been spawned.
            while (original.MoveNext())
            {
                yield return original.Current;
                ApplySettingsToSpawnedItems();
            }
        }

        /// <summary>
        /// Reads the item manager singleton each time. A missing manager or a null list skips this
        /// step without affecting the spawn routine.
        /// </summary>
        private static void ApplySettingsToSpawnedItems()
        {
            var itemManager = ItemManager.Instance;
            if (itemManager == null || itemManager.spawnedItemInstances == null)
                return;

            foreach (ConsumableItem consumable in itemManager.spawnedItemInstances)
            {
                if (consumable == null)
                    continue;

                ApplySettingsToItem(consumable);
            }
        }
        /// <summary>
        /// The name tests run in order and only the first match applies. Each branch fetches the
        /// component type that backs that custom item.
        /// </summary>
        private static void ApplySettingsToItem(ConsumableItem consumable)
        {
            string itemName = consumable.gameObject.name.ToLowerInvariant();

            if (itemName.Contains("voodoo doll"))
            {
                var doll = consumable.GetComponent<Coordinator>();

                if (doll != null)
                    Items_Mod_For_Gamble.ModdedItem.DollAwakePatch.ApplyDollSettings(doll);
            }

            else if (itemName.Contains("blind luck"))
            {
                // Blind Luck is built on Drink. With exactly two actions, index 0 becomes the
                // scoop label and index 1, the last, becomes "Throw".
                var drink = consumable.GetComponent<Drink>();
                if (drink == null) return;

                drink.TooltipMessage = "Only works if you have both eyes";
                if (drink.itemActions != null && drink.itemActions.Count >= 2)
                {
                    drink.itemActions[0].actionName = "Scoop your eyes";
                    drink.itemActions[drink.itemActions.Count - 1].actionName = "Throw";
                }
                // The private Drink fields are set by reflection on every pass: _canDrink is set
                // to true and _isBreakable to false.
                AccessTools.Field(typeof(Drink), "_canDrink").SetValue(drink, true);
                AccessTools.Field(typeof(Drink), "_isBreakable").SetValue(drink, false);
            }
            else if (itemName.Contains("cursed coin"))
            {
                // Only the tooltip changes here; the Cursed Coin description and colored tooltip
                // come from the two table-driven patches.
                var coin = consumable.GetComponent<GoldenChip>();
                if (coin != null)
                    coin.TooltipMessage = "3 Uses";
            }
            else if (itemName.Contains("debt contract"))
            {
                var debtContract = consumable.GetComponent<TimeMachine>();
                if (debtContract == null) return;

                debtContract.TooltipMessage = "Interest is 50%";

                if (debtContract.itemActions != null && debtContract.itemActions.Count > 0)
                {
                    debtContract.itemActions[0].actionName = "Sign";
                }
            }
            else if (itemName.Contains("energy drink"))
            {
                // The Energy Drink is a Microphone component, and only its first action label
                // changes here.
                var redBull = consumable.GetComponent<Microphone>();
                if (redBull != null && redBull.itemActions != null && redBull.itemActions.Count > 0)
                {
                    redBull.itemActions[0].actionName = "Drink";
                }
            }

            else if (itemName.Contains("experimental pills"))
            {
                var pill = consumable.GetComponent<Upgrade>();
                if (pill == null) return;

                pill.TooltipMessage = "Only works if you are missing body parts";

                if (pill.itemActions != null && pill.itemActions.Count > 0)
                {
                    pill.itemActions[0].actionName = "Take a pill";
                }
            }
            else if (itemName.Contains("r key"))
            {
                // The R Key is an AngelsReel; its use behavior is replaced in RKeyUse below.
                var rKey = consumable.GetComponent<AngelsReel>();
                if (rKey != null && rKey.itemActions != null && rKey.itemActions.Count > 0)
                {
                    rKey.itemActions[0].actionName = "Restart";
                }
            }
            else if (itemName.Contains("tax fraud"))
            {
                var fraud = consumable.GetComponent<Taser>();
                if (fraud == null) return;

                fraud.TooltipMessage = "Lose all cash when audited";

                if (fraud.itemActions != null && fraud.itemActions.Count > 0)
                {
                    fraud.itemActions[0].actionName = "Falsify Taxes";
                }
            }
        }
    }

    /// <summary>
    /// Targets MoveNext of the nested enumerator type behind Item's ApplyInteractLocalization
    /// coroutine, which is found by name.
    /// </summary>
    [HarmonyPatch]
    public static class ItemTooltipPatch
    {
        static readonly System.Collections.Generic.Dictionary<string, string> CustomTooltips =
    new(System.StringComparer.OrdinalIgnoreCase)
    {
            { "Cursed Coin",        "<color=#00ffcc>3 Uses</color>" },
            { "Experimental Pills", "Only works if you are missing body parts" },
            { "Blind Luck",         "Only works if you have both eyes" },
            { "Voodoo Doll",        "Only works if you have body parts to lose" },

            { "Tax Fraud",          "Lose all cash when audited" },
            { "Debt Contract",      "Interest is 50%" },
    };
        /// <summary>
        /// Filled in by TargetMethod when patching happens and read by every Postfix call. It holds
        /// the enumerator's &lt;&gt;4__this field, which refers to the owning Item.
        /// </summary>
        static System.Reflection.FieldInfo itemField;
        static MethodBase TargetMethod()
        {
            var coroutineType = typeof(Item)
                .GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(t => t.Name.Contains("ApplyInteractLocalization")
                                     && typeof(IEnumerator).IsAssignableFrom(t));

            if (coroutineType == null)
            {
                Debug.LogError("[Armory] Could not find ApplyInteractLocalization iterator.");
                return null;
            }

            itemField = coroutineType.GetField("<>4__this",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (itemField == null)
            {
                Debug.LogError("[Armory] Could not find Item reference in tooltip patch.");
                return null;
            }

            // Patching MoveNext means the postfix runs after every step of the localization
            // coroutine, not just once.
            return AccessTools.Method(coroutineType, "MoveNext");
        }

        [HarmonyPostfix]
        static void Postfix(object __instance, bool __result)
        {
            
            // A false result means the coroutine has finished. The tooltip is therefore written
            // once, after localization has set its own text.
            if (__result)
                return;

            if (itemField == null || __instance == null)
                return;

            var item = itemField.GetValue(__instance) as Item;
            if (item == null)
                return;

            if (item.spawnableSo == null)
                return;

            string spawnableName = item.spawnableSo.spawnableName;
            if (string.IsNullOrEmpty(spawnableName))
                return;

            if (!CustomTooltips.TryGetValue(spawnableName, out string newTooltip))
                return;

            
            // Overwrites whatever tooltip localization produced; items missing from the table keep
            // the localized text.
            item.TooltipMessage = newTooltip;
        }
    }
    /// <summary>
    /// Replaces AngelsReel use for items named "r key"; every other AngelsReel runs the original
    /// OnUseItem.
    /// </summary>
    [HarmonyPatch(typeof(AngelsReel), "OnUseItem")]
    public static class RKeyUse
    {
        /// <summary>
        /// The fraction of money removed; tickets use the matching integer form, division by 5.
        /// </summary>
        const float PENALTY_PERCENTAGE = 0.20f;

        [HarmonyPrefix]
        public static bool Prefix(AngelsReel __instance, bool isPressed)
        {
            string itemName = __instance.gameObject.name.ToLower();

            if (itemName.Contains("r key"))
            {
                // Only the press starts the restart; the release is swallowed too.
                if (isPressed) __instance.StartCoroutine(UseRKey(__instance));
                return false;
            }
            return true;
        }

        static IEnumerator UseRKey(AngelsReel rKey)
        {
            // After the short wait, only the server continues; on clients the use does nothing.
            yield return new WaitForSeconds(0.01f);

            if (!NetworkServer.active) yield break;

            // Using the key in HomeScene consumes it with no penalty and no restart.
            if (SceneManager.GetActiveScene().name == "HomeScene")
            {
                rKey.DestroyItem();
                yield break;
            }

            var saveManager = SaveManager.Instance;
            var moneyManager = MoneyManager.Instance;

            if (saveManager == null || moneyManager == null)
            {
                Debug.LogError("[RKey] Required managers not found!");
                rKey.DestroyItem();
                yield break;
            }

            // Example: a balance of 1000 loses 200 and becomes 800; 47 tickets lose 47/5 = 9 by
            // integer division and become 38.
            BigNumber currentMoney = moneyManager.balance;
            BigNumber moneyPenalty = currentMoney * PENALTY_PERCENTAGE;
            BigNumber newMoney = currentMoney - moneyPenalty;
            if (newMoney < BigNumber.Zero) newMoney = BigNumber.Zero;

            long currentTickets = moneyManager.ticketBalance;
            long ticketsPenalty = currentTickets / 5; // 20% = divide by 5
            long newTickets = currentTickets - ticketsPenalty;
            if (newTickets < 0) newTickets = 0;

            // The money is written with ChangeType.Debug, and the tickets through
            // TrySetTicketBalance.
            moneyManager.SetBalance(newMoney, null, ChangeType.Debug);
            moneyManager.TrySetTicketBalance(newTickets);

            // Unity's integer Random.Range excludes the maximum, so the seed can be any int except
            // int.MaxValue.
            int newSeed = Random.Range(int.MinValue, int.MaxValue);

            var saveManagerType = typeof(SaveManager);
            // The save data is private, so it is reached by reflection. If the field is missing,
            // the seed and save are not updated, but the balances above are already changed and
            // the scene still reloads.
            var currentSaveDataField = saveManagerType.GetField("currentSaveData", BindingFlags.NonPublic | BindingFlags.Instance);

            if (currentSaveDataField != null)
            {
                var currentSaveData = currentSaveDataField.GetValue(saveManager) as SaveData;
                if (currentSaveData != null)
                {
                    // The new seed, money and tickets are written into the save and SaveGame is
                    // invoked before the scene changes.
                    currentSaveData.seed = newSeed;
                    currentSaveData.SetMoney(newMoney);
                    currentSaveData.tickets = newTickets;

                    var saveGameMethod = saveManagerType.GetMethod("SaveGame", BindingFlags.Public | BindingFlags.Instance);
                    saveGameMethod?.Invoke(saveManager, null);

                    // Reseeds the seeded random source with the same value that was stored in the
                    // save.
                    if (SeededRandomManager.Instance != null)
                    {
                        SeededRandomManager.Instance.InitializeSeed(newSeed);
                    }
                }
            }
            yield return new WaitForSeconds(0.01f);

            // Mirror's ServerChangeScene moves the server and all connected clients to HomeScene.
            if (NetworkManager.singleton != null)
            {
                NetworkManager.singleton.ServerChangeScene("HomeScene");
            }
            else
            {
                Debug.LogError("[RKey] NetworkManager.singleton is null!");
            }
        }
    }

    [HarmonyPatch(typeof(Coordinator), "OnUseItem")]
    public static class VoodooDollUse
    {
        /// <summary>
        /// Holds dolls whose routine is running, so repeated presses during the half-second wait do
        /// not start a second roll.
        /// </summary>
        static readonly HashSet<Coordinator> ActiveDolls = new();

        [HarmonyPrefix]
        public static bool Prefix(Coordinator __instance, bool isPressed)
        {
            if (__instance == null) return true;
            // Release calls pass through, so the original Coordinator OnUseItem still runs with
            // isPressed false.
            if (!isPressed) return true;

            string itemName = __instance.gameObject.name.ToLowerInvariant();
            if (!itemName.Contains("voodoo doll"))
                return true;

            if (ActiveDolls.Contains(__instance))
                return false;

            ActiveDolls.Add(__instance);
            __instance.StartCoroutine(DollRoutine(__instance));
            return false;
        }

        static IEnumerator DollRoutine(Coordinator doll)
        {
            // The outcome is rolled half a second after the press, on the server only.
            yield return new WaitForSeconds(0.5f);

            if (doll == null) yield break;

            if (!NetworkServer.active)
            {
                ActiveDolls.Remove(doll);
                yield break;
            }

            if (SceneManager.GetActiveScene().name == "HomeScene")
            {
                doll.DestroyItem();
                ActiveDolls.Remove(doll);
                yield break;
            }

            // The organs and profile are taken from whoever holds the doll; a doll with no holder
            // ends without effect.
            var organs = doll.NetworkHolder?.GetComponent<PlayerOrgans>();
            var profile = doll.NetworkHolder?.GetComponent<PlayerProfile>();

            if (organs == null || profile == null)
            {
                ActiveDolls.Remove(doll);
                yield break;
            }

            // Reads the holder's private local organ flags through PillsUse.GetField.
            bool leftEye = PillsUse.GetField(organs, "_localLeftEye");
            bool rightEye = PillsUse.GetField(organs, "_localRightEye");
            bool body = PillsUse.GetField(organs, "_localBody");
            bool mouth = PillsUse.GetField(organs, "_localMouth");

            // A player with no parts left gets nothing; the doll is not consumed and can be used
            // again.
            if (!leftEye && !rightEye && !body && !mouth)
            {
                ActiveDolls.Remove(doll);
                yield break;
            }

            var mgr = OrganManager.Instance;
            if (mgr == null)
            {
                ActiveDolls.Remove(doll);
                yield break;
            }

            // Random.value lies in [0, 1] inclusive, so 0.80 itself counts as a loss. Example:
            // 0.80 strips all four organs, 0.81 pays out.
            float roll = Random.value;

            if (roll <= 0.80f)
            {
                // 80% lose all organs
                mgr.ServerToggleOrgan(organs, OrganType.LeftEye, false);
                mgr.ServerToggleOrgan(organs, OrganType.RightEye, false);
                mgr.ServerToggleOrgan(organs, OrganType.Body, false);
                mgr.ServerToggleOrgan(organs, OrganType.Mouth, false);
            }
            else
            {
                // 20% gain quota reward
                float multiplier = UpgradeManager.Instance.GetUpgradeData(profile.steamId, PlayerUpgradeType.Quota);

                BigNumber gainAmount = GameManager.Instance.currentQuota * multiplier;

                MoneyManager money = MoneyManager.Instance;
                if (money != null)
                {
                    money.TryChangeBalance(gainAmount, profile, ChangeType.Reward);
                }
            }
            // The doll is consumed and released from the set after either outcome.
            doll.DestroyItem();
            ActiveDolls.Remove(doll);
        }
    }

    [HarmonyPatch(typeof(Drink), "OnUseItem")]
    public static class BlindLuckUse
    {
        /// <summary>
        /// Accessors for Drink's private animator, refusal sound and running routine, built once
        /// and reused on every use.
        /// </summary>
        static readonly AccessTools.FieldRef<Drink, Animator> AnimRef = AccessTools.FieldRefAccess<Drink, Animator>("anim");
        static readonly AccessTools.FieldRef<Drink, SFXComponent> CantDrinkSfxRef = AccessTools.FieldRefAccess<Drink, SFXComponent>("cantDrinkSfx");
        static readonly AccessTools.FieldRef<Drink, Coroutine> DrinkRoutineRef = AccessTools.FieldRefAccess<Drink, Coroutine>("_drinkRoutine");

        [HarmonyPrefix]
        public static bool Prefix(Drink __instance, bool isPressed)
        {
            string nameLower = __instance.gameObject.name.ToLower();
            if (nameLower.Contains("blind luck"))
            {
                BlindUse(__instance, isPressed);
                return false;
            }
            return true;
        }

        static void BlindUse(Drink drink, bool isPressed)
        {
            // In HomeScene the item is consumed without effect.
            if (SceneManager.GetActiveScene().name == "HomeScene")
            {
                drink.DestroyItem();
                return;
            }

            var organs = drink.NetworkHolder?.GetComponent<PlayerOrgans>();
            if (organs == null) return;

            bool leftEye = PillsUse.GetField(organs, "_localLeftEye");
            bool rightEye = PillsUse.GetField(organs, "_localRightEye");

            // Both eyes are required; otherwise the refusal sound plays and nothing else happens.
            if (!leftEye || !rightEye)
            {
                // Don't have both eyes — block with feedback
                CantDrinkSfxRef(drink)?.PlayOneShotAttached();
                return;
            }

            // The drinking animation follows the button on whichever peer runs this; only the
            // server continues to the timed routine.
            AnimRef(drink).SetBool("IsDrinking", isPressed);

            if (!NetworkServer.active) return;

            // Any running routine is stopped first, so releasing within the one-second hold
            // cancels the effect. Example: press, then release at 0.6 s, and nothing happens.
            var routine = DrinkRoutineRef(drink);
            if (routine != null)
            {
                drink.StopCoroutine(routine);
            }

            if (isPressed)
            {
                DrinkRoutineRef(drink) = drink.StartCoroutine(BlindRoutine(drink));
            }
        }

        static IEnumerator BlindRoutine(Drink drink)
        {
            // The eyes are removed only if the button is held for a full second, because a release
            // stops this routine first.
            yield return new WaitForSeconds(1f);

            if (!NetworkServer.active) yield break;

            var organs = drink.NetworkHolder?.GetComponent<PlayerOrgans>();
            if (organs == null) yield break;

            OrganManager.Instance.ServerToggleOrgan(organs, OrganType.LeftEye, false);
            OrganManager.Instance.ServerToggleOrgan(organs, OrganType.RightEye, false);

            var mgr = OrganManager.Instance;
            mgr.ServerToggleOrgan(organs, OrganType.LeftEye, false);
            mgr.ServerToggleOrgan(organs, OrganType.RightEye, false);

            // Single buff: 1.5x income
            var profile = drink.NetworkHolder?.GetComponent<PlayerProfile>();
            var buff = drink.NetworkHolder?.GetComponent<PlayerBuff>();
            if (profile != null && buff != null)
            {
                float multiplier = UpgradeManager.Instance.GetUpgradeData(profile.steamId, PlayerUpgradeType.Quota);
                buff.ApplyBuff(PlayerBuffType.Money, 1.5f * multiplier, 9999f);
            }

            // The item is consumed once the eyes have been removed.
            drink.DestroyItem();
        }
    }
}
