/*
 * Speeds up every slot machine, wheel and roulette wheel in the scene for a fixed time when a held
 * energy drink is used, then puts the old timings back. The use prefix acts only on the server: it
 * reads the holder's Stakeholder upgrade value and starts one coroutine on the GameManager,
 * stopping any boost already running first. The coroutine reads each game's private timing fields
 * by reflection and saves them in dictionaries keyed by the game object. It divides them by the
 * combined factor, waits out the boost, then writes the saved values back. A second prefix skips
 * the Microphone's own pickup code for drinks.
 */
using HarmonyLib;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Items_Mod_For_Gamble.Patches
{
    [HarmonyPatch(typeof(Microphone), "OnUseItem")]
    public static class EnergyDrinkUse
    {
        /// <summary>
        /// Base speed factor. The effective factor is this times the holder's Stakeholder upgrade
        /// value, e.g. 3 × 1.5 = 4.5.
        /// </summary>
        private static float _speedMultiplier = 3f;
        /// <summary>
        /// Boost length in seconds, checked against Time.time in one-second steps.
        /// </summary>
        private static float _boostDuration = 90f;
        /// <summary>
        /// The single running boost shared by all drinks; it is set when a boost starts and cleared
        /// after the timings are restored.
        /// </summary>
        private static Coroutine _activeBoostCoroutine = null;

        // Each game's own timings, kept until a boost ends, so a boost that replaces a running
        // one restores them and not the boosted values.
        private static readonly Dictionary<Slots, (float spin, int count)> originalGameDurations = new Dictionary<Slots, (float spin, int count)>();
        private static readonly Dictionary<Wheel, float> originalWheelDurations = new Dictionary<Wheel, float>();
        private static readonly Dictionary<RouletteWheel, float> originalRouletteDurations = new Dictionary<RouletteWheel, float>();
        private static readonly Dictionary<RouletteWheel, float> originalRouletteBallDuration = new Dictionary<RouletteWheel, float>();

        [HarmonyPrefix]
        public static bool Prefix(Microphone __instance, bool isPressed)
        {
            // Drinks are told apart from real microphones only by object name, lowercased so the
            // match ignores case.
            string itemName = __instance.gameObject.name.ToLower();

            if (itemName.Contains("energy drink"))
            {
                // Only a press on the server applies the boost. A release or a client call still
                // reaches the return false below, so the microphone's own use never runs for a
                // drink.
                if (isPressed && NetworkServer.active)
                {
                    PlayerProfile profile = __instance.NetworkHolder?.GetComponent<PlayerProfile>();
                    // Defaults to 1, so a holder without a PlayerProfile gets the base factor
                    // unchanged.
                    float stakeholderMultiplier = 1f;
                    if (profile != null)
                    {
                        stakeholderMultiplier = UpgradeManager.Instance.GetUpgradeData(profile.steamId, PlayerUpgradeType.Stakeholder);
                    }

                    // Only one boost coroutine runs at a time, and a new use replaces the old one.
                    if (_activeBoostCoroutine != null)
                    {
                        GameManager.Instance?.StopCoroutine(_activeBoostCoroutine);
                    }

                    // With no GameManager instance the field stays null and no boost starts, but
                    // the drink is still destroyed.
                    _activeBoostCoroutine = GameManager.Instance?.StartCoroutine(EnergyDrinkRoutine(stakeholderMultiplier));
                    __instance.DestroyItem();
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// For drinks, returning false skips all of Microphone.OnPickedUp; other microphones pass
        /// through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Microphone), "OnPickedUp")]
        public static class MicrophonePickupPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Microphone __instance, PlayerInventory playerInventory)
            {
                string itemName = __instance.gameObject.name.ToLower();
                if (itemName.Contains("energy drink"))
                {
                    return false;
                }
                return true;
            }
        }

        private static IEnumerator EnergyDrinkRoutine(float stakeholderMultiplier)
        {
            yield return new WaitForSeconds(0.1f);

            // In the home scene nothing is changed, so there is nothing to restore.
            if (SceneManager.GetActiveScene().name == "HomeScene") yield break;

            float speedFactor = _speedMultiplier * stakeholderMultiplier;

            // Only games present when the boost starts are changed; games spawned later keep
            // normal timings.
            var games = GameObject.FindObjectsByType<Slots>(FindObjectsSortMode.None);
            foreach (var game in games)
            {
                if (game != null)
                {
                    var spinField = typeof(Slots).GetField("spinDuration", BindingFlags.NonPublic | BindingFlags.Instance);
                    var countField = typeof(Slots).GetField("spinCount", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (spinField != null && countField != null)
                    {
                        if (!originalGameDurations.ContainsKey(game))
                            originalGameDurations[game] = ((float)spinField.GetValue(game), (int)countField.GetValue(game));
                        (float origSpin, int origCount) = originalGameDurations[game];

                        // Each spin gets fewer seconds but more reel steps. With factor 3,
                        // spinDuration 3 becomes 1 and spinCount 20 becomes 60; the results are
                        // then clamped to 0.5–10 s and 5–100 steps.
                        float newSpin = origSpin / speedFactor;
                        int newCount = Mathf.RoundToInt(origCount * speedFactor);

                        newSpin = Mathf.Clamp(newSpin, 0.5f, 10f);
                        newCount = Mathf.Clamp(newCount, 5, 100);

                        spinField.SetValue(game, newSpin);
                        countField.SetValue(game, newCount);
                    }
                }
            }

            var wheels = GameObject.FindObjectsByType<Wheel>(FindObjectsSortMode.None);
            foreach (var wheel in wheels)
            {
                // Roulette wheels derive from Wheel and would show up in this search too, so they
                // are skipped here and handled below with their own ranges.
                if (wheel != null && !(wheel is RouletteWheel))
                {
                    var durationField = typeof(Wheel).GetField("spinDuration", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (durationField != null)
                    {
                        if (!originalWheelDurations.ContainsKey(wheel))
                            originalWheelDurations[wheel] = (float)durationField.GetValue(wheel);
                        float origDur = originalWheelDurations[wheel];
                        // The result is clamped to 1–10 s, so 2 s at factor 4.5 gives about 0.44
                        // s, which is raised to 1 s.
                        float newDur = origDur / speedFactor;
                        newDur = Mathf.Clamp(newDur, 1f, 10f);
                        durationField.SetValue(wheel, newDur);
                    }
                }
            }

            var rouletteWheels = GameObject.FindObjectsByType<RouletteWheel>(FindObjectsSortMode.None);
            foreach (var rw in rouletteWheels)
            {
                if (rw != null)
                {
                    // spinDuration is declared on Wheel, so it is read through typeof(Wheel) even
                    // for a RouletteWheel.
                    var spinField = typeof(Wheel).GetField("spinDuration", BindingFlags.NonPublic | BindingFlags.Instance);
                    var ballField = typeof(RouletteWheel).GetField("ballDropDuration", BindingFlags.NonPublic | BindingFlags.Instance);

                    if (spinField != null)
                    {
                        if (!originalRouletteDurations.ContainsKey(rw))
                            originalRouletteDurations[rw] = (float)spinField.GetValue(rw);
                        float origSpin = originalRouletteDurations[rw];
                        float newSpin = origSpin / speedFactor;
                        // Roulette spin may run up to 15 s, and the ball drop is kept to 0.3–3 s;
                        // e.g. a 4 s ball drop at factor 3 becomes about 1.33 s.
                        newSpin = Mathf.Clamp(newSpin, 1f, 15f);
                        spinField.SetValue(rw, newSpin);
                    }
                    if (ballField != null)
                    {
                        if (!originalRouletteBallDuration.ContainsKey(rw))
                            originalRouletteBallDuration[rw] = (float)ballField.GetValue(rw);
                        float origBall = originalRouletteBallDuration[rw];
                        float newBall = origBall / speedFactor;
                        newBall = Mathf.Clamp(newBall, 0.3f, 3f);
                        ballField.SetValue(rw, newBall);
                    }
                }
            }

            float startTime = Time.time;
            // The elapsed time is polled once a second, so the boost can last up to about a second
            // past the set duration.
            while (Time.time - startTime < _boostDuration)
            {
                yield return new WaitForSeconds(1f);
            }

            foreach (var kvp in originalGameDurations)
            {
                // Unity's overloaded null check skips games destroyed during the boost.
                if (kvp.Key != null)
                {
                    var spinField = typeof(Slots).GetField("spinDuration", BindingFlags.NonPublic | BindingFlags.Instance);
                    var countField = typeof(Slots).GetField("spinCount", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (spinField != null && countField != null)
                    {
                        spinField.SetValue(kvp.Key, kvp.Value.spin);
                        countField.SetValue(kvp.Key, kvp.Value.count);
                    }
                }
            }

            foreach (var kvp in originalWheelDurations)
            {
                if (kvp.Key != null)
                {
                    var durationField = typeof(Wheel).GetField("spinDuration", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (durationField != null)
                    {
                        durationField.SetValue(kvp.Key, kvp.Value);
                    }
                }
            }

            // Roulette spin and ball durations sit in separate dictionaries because a wheel may
            // have had only one of the two fields set.
            foreach (var kvp in originalRouletteDurations)
            {
                if (kvp.Key != null)
                {
                    var spinField = typeof(Wheel).GetField("spinDuration", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (spinField != null)
                    {
                        spinField.SetValue(kvp.Key, kvp.Value);
                    }
                }
            }
            foreach (var kvp in originalRouletteBallDuration)
            {
                if (kvp.Key != null)
                {
                    var ballField = typeof(RouletteWheel).GetField("ballDropDuration", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (ballField != null)
                    {
                        ballField.SetValue(kvp.Key, kvp.Value);
                    }
                }
            }

            originalGameDurations.Clear();
            originalWheelDurations.Clear();
            originalRouletteDurations.Clear();
            originalRouletteBallDuration.Clear();

            // Clearing the handle tells the next use that there is no boost to stop.
            _activeBoostCoroutine = null;
        }
    }
}
