/*
 * Replaces the upgrade's use routine for experimental pills with one that restores or removes one
 * body part of the holder at random. It acts only on the server and only when at least one of
 * mouth, body or an eye is missing. It reads the four private organ flags by reflection and
 * repairs with a 70% chance, removing otherwise. It then pushes the changed state through
 * PlayerOrgans and OrganManager and destroys the item.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Items_Mod_For_Gamble.Patches
{
    [HarmonyPatch(typeof(Upgrade), nameof(Upgrade.UseRoutine))]
    public static class PillsUse
    {
        [HarmonyPrefix]
        public static bool Prefix(Upgrade __instance, ref IEnumerator __result)
        {
            string itemName = __instance.gameObject.name.ToLower();
            if (itemName.Contains("experimental pills"))
            {
                // The caller runs this coroutine in place of the upgrade's own routine.
                __result = PillsRoutine(__instance);
                return false;
            }
            return true;
        }

        private static IEnumerator PillsRoutine(Upgrade item)
        {
            yield return new WaitForSecondsRealtime(0.05f);

            if (SceneManager.GetActiveScene().name == "HomeScene")
            {
                item.DestroyItem();
                yield break;
            }

            if (!NetworkServer.active) yield break;

            PlayerOrgans organs = item.NetworkHolder?.GetComponent<PlayerOrgans>();
            if (organs == null) yield break;

            PlayerOrganData state = GetCurrentState(organs);

            // True unless all four parts are present.
            bool hasMissing =
                !(state.leftEye && state.rightEye && state.body) ||
                !state.mouth;

            // The item is not destroyed on this path, so pills used with nothing missing stay in
            // hand.
            if (!hasMissing)
            {
                yield break;
            }

            float roll = UnityEngine.Random.value;

            // 70% repair and 30% removal; removal can happen even though the check above only
            // requires something to be missing.
            if (roll < 0.7f)
                Repair(state);
            else
                Remove(state);

            // The state is applied through PlayerOrgans first, then OrganManager toggles all four
            // organs one by one, including ones that did not change.
            organs.ServerSetBodyParts(state);

            OrganManager mgr = OrganManager.Instance;
            mgr.ServerToggleOrgan(organs, OrganType.LeftEye, state.leftEye);
            mgr.ServerToggleOrgan(organs, OrganType.RightEye, state.rightEye);
            mgr.ServerToggleOrgan(organs, OrganType.Body, state.body);
            mgr.ServerToggleOrgan(organs, OrganType.Mouth, state.mouth);

            item.DestroyItem();
        }

        public static bool GetField(PlayerOrgans obj, string field)
        {
            FieldInfo fi = typeof(PlayerOrgans).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            // Throws if the field is absent or not a bool.
            return (bool)fi.GetValue(obj);
        }

        private static PlayerOrganData GetCurrentState(PlayerOrgans organs) => new PlayerOrganData
        {
            leftEye = GetField(organs, "_localLeftEye"),
            rightEye = GetField(organs, "_localRightEye"),
            body = GetField(organs,"_localBody"),
            mouth = GetField(organs,"_localMouth"),
        };

        /// <summary>
        /// Restores one missing part picked uniformly; for example, with mouth and left eye
        /// missing, each has a 50% chance. The lambdas change the caller's data through d, which
        /// only works if PlayerOrganData is a reference type.
        /// </summary>
        private static void Repair(PlayerOrganData d)
        {
            var missing = new List<Action>();
            if (!d.mouth) missing.Add(() => d.mouth = true);
            if (!d.body) missing.Add(() => d.body = true);
            if (!d.leftEye) missing.Add(() => d.leftEye = true);
            if (!d.rightEye) missing.Add(() => d.rightEye = true);

            if (missing.Count == 0) return;
            missing[UnityEngine.Random.Range(0, missing.Count)]();
        }

        private static void Remove(PlayerOrganData d)
        {
            var present = new List<Action>();

            // hasCoreOrg decides below whether a lone eye may be taken.
            bool hasEye = d.leftEye || d.rightEye;
            bool hasCoreOrg = d.mouth || d.body;

            if (d.mouth) present.Add(()
                => d.mouth = false);
            if (d.body) present.Add(() => d.body = false);

            // When both eyes are present, they add a single choice that removes one eye at random,
            // so the pair counts once. A lone eye can be removed only when mouth and body are both
            // gone. For example, with mouth, body and left eye present, mouth and body each have a
            // 50% chance.
            if (hasEye)
            {
                if (d.leftEye && d.rightEye)
                {
                    present.Add(() =>
                    {
                        if (UnityEngine.Random.value < 0.5f)
                            d.leftEye = false;
                        else
                            d.rightEye = false;
                    });
                }
                else
                {
                    if (!hasCoreOrg)
                    {
                        if (d.leftEye) present.Add(() => d.leftEye = false);
                        if (d.rightEye) present.Add(() => d.rightEye = false);
                    }
                }
            }

            // With nothing removable the state is left unchanged, though the caller still applies
            // it and destroys the item.
            if (present.Count == 0) return;
            present[UnityEngine.Random.Range(0, present.Count)]();
        }
    }
}
