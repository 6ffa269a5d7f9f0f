/*
 * Extends the time machine so that, after its own rewind coroutine finishes, each player's organs
 * and stat buffs are set back to a state recorded on the server. Harmony postfixes attach an
 * OrganHistoryTracker and a BuffHistoryTracker to every PlayerOrgans and PlayerBuff that wakes
 * while a server is active. Tracking starts after GameManager's initialization routine, organ
 * history is cleared at each ServerApplyAllOrganSettings, and both trackers stop when the server
 * leaves the Game state. Each tracker samples its component about once a second into a list held
 * at 300 entries. TimeMachineOrganPatch wraps RollbackRoutine, then waits briefly and applies, for
 * each tracked player, the latest snapshot at or before the rewind target.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TimeMachineOrganPatch
{
    // Track organ state changes over time
    public class OrganHistoryTracker : MonoBehaviour
    {
        // We'll store state at each game second

        private List<OrganStateRecord> _history = new List<OrganStateRecord>();
        /// <summary>
        /// Time.time of the last regular sample; Update compares against it to space samples by
        /// _recordInterval.
        /// </summary>
        private float _lastRecordTime;
        private float _recordInterval = 1f;
        /// <summary>
        /// True only between StartTracking and StopTracking; while false, Update records nothing,
        /// ResetAndRecordInitialState does nothing and GetSnapshotsSince returns an empty list.
        /// </summary>
        private bool _isTracking = false;
        /// <summary>
        /// Lower bound for lookups: GetSnapshotsSince never searches for a time earlier than the
        /// moment tracking started.
        /// </summary>
        private float _gameStartTime = 0f;
        private int _recordCount = 0;
        /// <summary>
        /// The PlayerOrgans on the same GameObject, fetched once in Awake; while it is null,
        /// nothing is recorded.
        /// </summary>
        private PlayerOrgans _organs;

        public bool IsTracking => _isTracking;

        // Record class that stores time as float
        public class OrganStateRecord
        {
            /// <summary>
            /// Time.time at capture, the same clock the rollback subtracts rollbackSeconds from.
            /// </summary>
            public float timestamp;
            public PlayerOrganData state;
        }

        void Awake()
        {
            _organs = GetComponent<PlayerOrgans>();
        }

        // Start tracking after game initialization
        public void StartTracking()
        {
            // Tracking is server-only, and a second call while tracking keeps the existing start
            // time and history.
            if (!NetworkServer.active) return;
            if (_isTracking) return;

            _isTracking = true;
            // The start time and the sample clock both begin now, so the first regular sample
            // comes about one second later rather than immediately.
            _gameStartTime = Time.time;
            _lastRecordTime = Time.time;
            _recordCount = 0;
          
        }

        // Reset tracking when settings are applied (new round)
        public void ResetAndRecordInitialState()
        {
            // Does nothing before StartTracking; the organ-settings postfix calls it only on
            // trackers that are already tracking.
            if (!_isTracking || _organs == null) return;

            _history.Clear();
            _recordCount = 0;

            // Samples the freshly applied organs at once, so a rewind soon after a new round finds
            // a baseline instead of an empty history.
            RecordCurrentState();
            
        }

        void Update()
        {
            if (!_isTracking || !NetworkServer.active || _organs == null) return;

            // Because _lastRecordTime becomes the frame time rather than the ideal tick, small
            // delays add up; for example, frames at 1.02 and 2.05 give samples 1.03 s apart.
            float currentTime = Time.time;

            // Record every second
            if (currentTime - _lastRecordTime >= _recordInterval)
            {
                // Each sample is followed by a trim: when the add makes 301 entries the oldest is
                // removed, so the list holds 300 samples, about five minutes at one per second.
                RecordCurrentState();
                _lastRecordTime = currentTime;

                // Keep 5 minutes of history
                if (_history.Count > 300)
                    _history.RemoveAt(0);
            }
        }

        private void RecordCurrentState()
        {
            if (_organs == null) return;

            PlayerOrganData state = GetCurrentState();

            _history.Add(new OrganStateRecord
            {
                timestamp = Time.time,
                state = state
            });

            _recordCount++;
        }

        /// <summary>
        /// Reads the four organ flags from private PlayerOrgans fields by reflection; a field that
        /// cannot be found leaves that flag at the default of a new PlayerOrganData.
        /// </summary>
        private PlayerOrganData GetCurrentState()
        {
            var data = new PlayerOrganData();

            var leftEyeField = typeof(PlayerOrgans).GetField("_localLeftEye",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var rightEyeField = typeof(PlayerOrgans).GetField("_localRightEye",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var bodyField = typeof(PlayerOrgans).GetField("_localBody",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var mouthField = typeof(PlayerOrgans).GetField("_localMouth",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            // Each value is unboxed as bool, so a field of another type throws
            // InvalidCastException here.
            if (leftEyeField != null) data.leftEye = (bool)leftEyeField.GetValue(_organs);
            if (rightEyeField != null) data.rightEye = (bool)rightEyeField.GetValue(_organs);
            if (bodyField != null) data.body = (bool)bodyField.GetValue(_organs);
            if (mouthField != null) data.mouth = (bool)mouthField.GetValue(_organs);

            return data;
        }

        /// <summary>
        /// Returns at most one snapshot, whatever the name suggests: the newest one recorded at or
        /// before cutoffTime, or else the oldest one kept. Example: with samples at 114.0, 115.0
        /// and 116.0, a cutoff of 115.4 gives 115.0, and a cutoff earlier than 114.0 gives 114.0.
        /// </summary>
        public List<(float timestamp, PlayerOrganData state)> GetSnapshotsSince(float cutoffTime)
        {
            var result = new List<(float, PlayerOrganData)>();

            // Returns empty while not tracking, so a rewind skips players whose tracking has
            // stopped.
            if (!_isTracking || _history.Count == 0)
                return result;

            // Ensure cutoffTime is not before game start
            if (cutoffTime < _gameStartTime)
                cutoffTime = _gameStartTime;

            // Find snapshot closest to (and not after) the cutoff time
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                // Scans from newest to oldest, so the first match is the latest qualifying sample
                // and the loop ends there.
                if (_history[i].timestamp <= cutoffTime)
                {
                    result.Add((_history[i].timestamp, _history[i].state));
                    break;
                }
            }

            // If no snapshot found before cutoff, use the earliest available
            if (result.Count == 0 && _history.Count > 0)
            {
                // Fallback when the cutoff precedes every kept sample. This happens when the
                // rewind reaches past the 300-sample window, or when the cutoff is clamped to the
                // start time, since the first regular sample arrives about a second after start.
                result.Add((_history[0].timestamp, _history[0].state));
            }

            return result;
        }

        /// <summary>
        /// Stopping keeps the history; only ResetAndRecordInitialState clears it.
        /// </summary>
        public void StopTracking() => _isTracking = false;
        void OnDestroy() => StopTracking();
    }


    /// <summary>
    /// Uses the same sampling and lookup scheme as OrganHistoryTracker, applied to the stat values
    /// in PlayerBuff. Its history is never cleared in this code, only trimmed to 300 samples.
    /// </summary>
    public class BuffHistoryTracker : MonoBehaviour
    {
        // Store state at each game second
        private List<BuffStateRecord> _history = new List<BuffStateRecord>();
        private float _lastRecordTime;
        private float _recordInterval = 1f;
        private bool _isTracking = false;
        private float _gameStartTime = 0f;
        private int _recordCount = 0;
        private PlayerBuff _playerBuff;

        public bool IsTracking => _isTracking;

        // Record class that stores time as float and buff data
        public class BuffStateRecord
        {
            public float timestamp;
            /// <summary>
            /// A new dictionary for each sample, holding each buff type's value at that moment.
            /// </summary>
            public Dictionary<PlayerBuffType, float> state;
        }

        void Awake()
        {
            _playerBuff = GetComponent<PlayerBuff>();
        }

        // Start tracking after game initialization
        public void StartTracking()
        {
            if (!NetworkServer.active) return;
            if (_isTracking) return;

            _isTracking = true;
            _gameStartTime = Time.time;
            _lastRecordTime = Time.time;
            _recordCount = 0;
           
        }

        void Update()
        {
            if (!_isTracking || !NetworkServer.active || _playerBuff == null) return;

            float currentTime = Time.time;

            // Record every second
            if (currentTime - _lastRecordTime >= _recordInterval)
            {
                RecordCurrentState();
                _lastRecordTime = currentTime;

                // Keep 5 minutes of history
                if (_history.Count > 300)
                    _history.RemoveAt(0);
            }
        }

        private void RecordCurrentState()
        {
            if (_playerBuff == null) return;

            var currentState = GetCurrentBuffState();

            // Empty states are stored too, so a rewind to a time without buffs writes back none.
            if (currentState != null)
            {
                _history.Add(new BuffStateRecord
                {
                    timestamp = Time.time,
                    state = currentState
                });

                _recordCount++;
            }
        }

        // Get all stat buffs from PlayerBuff
        private Dictionary<PlayerBuffType, float> GetCurrentBuffState()
        {
            // Reads the private _buffs collection by reflection, calling its Keys getter and
            // indexer by method name; each value must unbox to float.
            var result = new Dictionary<PlayerBuffType, float>();

            try
            {
                // Access the private _buffs field from PlayerBuff
                var buffsField = typeof(PlayerBuff).GetField("_buffs",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (buffsField != null)
                {
                    var buffs = buffsField.GetValue(_playerBuff);
                    if (buffs != null)
                    {
                        // Get all keys in the dictionary
                        var keysGetter = buffs.GetType().GetMethod("get_Keys");
                        if (keysGetter != null)
                        {
                            // The Keys result is cast to IEnumerable<PlayerBuffType>; a different
                            // key type throws here and ends in the catch.
                            var keys = (System.Collections.Generic.IEnumerable<PlayerBuffType>)keysGetter.Invoke(buffs, null);
                            foreach (var key in keys)
                            {
                                // The indexer is looked up again for each key; if it is not found,
                                // that key's value is skipped.
                                var getItemMethod = buffs.GetType().GetMethod("get_Item", new Type[] { typeof(PlayerBuffType) });
                                if (getItemMethod != null)
                                {
                                    var value = getItemMethod.Invoke(buffs, new object[] { key });
                                    result[key] = (float)value;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection or cast failure is logged, and the entries read so far are
                // returned, possibly none.
                Debug.LogError($"[TimeMachine] Error getting buff state: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Same selection as the organ version: one snapshot, the newest at or before the clamped
        /// cutoff, or else the oldest.
        /// </summary>
        public List<(float timestamp, Dictionary<PlayerBuffType, float> state)> GetSnapshotsSince(float cutoffTime)
        {
            var result = new List<(float, Dictionary<PlayerBuffType, float>)>();

            if (!_isTracking || _history.Count == 0)
            {
                return result;
            }

            // Ensure cutoffTime is not before game start
            if (cutoffTime < _gameStartTime)
                cutoffTime = _gameStartTime;

            // Find snapshot closest to (and not after) the cutoff time
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                if (_history[i].timestamp <= cutoffTime)
                {
                    // The stored dictionary itself is returned, not a copy, so a caller that
                    // changes it also changes the history.
                    result.Add((_history[i].timestamp, _history[i].state));
                    break;
                }
            }

            // If no snapshot found before cutoff, use the earliest available
            if (result.Count == 0 && _history.Count > 0)
            {
                result.Add((_history[0].timestamp, _history[0].state));
            }

            return result;
        }

        // Force record a state (useful for debugging or manual recording)
        public void ForceRecord()
        {
            // Records only on the server while tracking; it ignores the interval and does not move
            // _lastRecordTime, so the regular samples keep their timing.
            if (NetworkServer.active && _isTracking)
            {
                RecordCurrentState();
            }
        }

        public void StopTracking() => _isTracking = false;
        void OnDestroy() => StopTracking();
    }


    // Patch PlayerOrgans.Awake to add tracker
    [HarmonyPatch(typeof(PlayerOrgans), "Awake")]
    public static class PlayerOrgansAwakePatch
    {
        /// <summary>
        /// Attaches a tracker only if a server is active when PlayerOrgans wakes; objects that wake
        /// before that never get one. The GetComponent check keeps it to one tracker per object.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(PlayerOrgans __instance)
        {
            // Add organ history tracker
            if (NetworkServer.active && __instance.GetComponent<OrganHistoryTracker>() == null)
            {
                __instance.gameObject.AddComponent<OrganHistoryTracker>();
                Debug.Log($"[TimeMachine] Added OrganHistoryTracker to {__instance.name}");
            }
        }
    }

    // Patch PlayerBuff.Awake to add tracker
    [HarmonyPatch(typeof(PlayerBuff), "Awake")]
    public static class PlayerBuffAwakePatch
    {
        /// <summary>
        /// Same rule for PlayerBuff: server-only, with at most one tracker per object.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(PlayerBuff __instance)
        {
            // Add buff history tracker
            if (NetworkServer.active && __instance.GetComponent<BuffHistoryTracker>() == null)
            {
                __instance.gameObject.AddComponent<BuffHistoryTracker>();
                Debug.Log($"[TimeMachine] Added BuffHistoryTracker to {__instance.name}");
            }
        }
    }

    // Patch GameManager to start tracking after game initialization
    [HarmonyPatch(typeof(GameManager), "GameInitializeRoutine")]
    public static class GameManagerGameInitializePatch
    {
        /// <summary>
        /// Starts every tracker present in the scene at this point; trackers added to players that
        /// wake later stay idle until this runs again.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(GameManager __instance)
        {
            if (!NetworkServer.active) return;

            // Start tracking organs
            var trackers = UnityEngine.Object.FindObjectsByType<OrganHistoryTracker>(FindObjectsSortMode.None);
            foreach (var tracker in trackers)
            {
                if (!tracker.IsTracking)
                    tracker.StartTracking();
            }

            // Start tracking buffs
            var buffTrackers = UnityEngine.Object.FindObjectsByType<BuffHistoryTracker>(FindObjectsSortMode.None);
            foreach (var tracker in buffTrackers)
            {
                if (!tracker.IsTracking)
                    tracker.StartTracking();
            }
        }
    }

    // Patch to reset when organ settings are applied (new round)
    [HarmonyPatch(typeof(OrganManager), "ServerApplyAllOrganSettings")]
    public static class OrganManagerApplySettingsPatch
    {
        /// <summary>
        /// Each time organ settings are applied, clears organ history and takes a fresh sample for
        /// every running organ tracker; buff trackers are left as they are.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(OrganManager __instance)
        {
            if (!NetworkServer.active) return;

            // Reset all trackers to new baseline
            var trackers = UnityEngine.Object.FindObjectsByType<OrganHistoryTracker>(FindObjectsSortMode.None);
            foreach (var tracker in trackers)
            {
                if (tracker.IsTracking)
                {
                    tracker.ResetAndRecordInitialState();
                }
            }
        }
    }


    // Patch GameManager.ServerSetSceneRoutine to stop tracking when game ends
    [HarmonyPatch(typeof(GameManager), "ServerSetSceneRoutine")]
    public static class GameManagerSceneChangePatch
    {
        /// <summary>
        /// Runs before the scene routine, while __instance.state still holds the old state, so
        /// leaving Game is detected by comparing it with newState.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(GameManager __instance, GameState newState)
        {
            if (!NetworkServer.active) return;

            // Stop tracking when moving away from game scene
            if (__instance.state == GameState.Game && newState != GameState.Game)
            {
                // Stops both kinds of tracker; their histories stay in memory.
                var trackers = UnityEngine.Object.FindObjectsByType<OrganHistoryTracker>(FindObjectsSortMode.None);
                foreach (var tracker in trackers)
                    tracker.StopTracking();

                var buffTrackers = UnityEngine.Object.FindObjectsByType<BuffHistoryTracker>(FindObjectsSortMode.None);
                foreach (var tracker in buffTrackers)
                    tracker.StopTracking();
            }
        }
    }

    // Patch to run after the original routine completes
    [HarmonyPatch(typeof(TimeMachine))]
    public static class TimeMachineOrganPatch
    {
        // Store reference to the private field
        private static FieldInfo _rollbackSecondsField;
        private static bool _coroutineHelperInitialized = false;

        /// <summary>
        /// Looks up the private rollbackSeconds field once and creates the persistent coroutine
        /// runner the first time this class is used.
        /// </summary>
        static TimeMachineOrganPatch()
        {
            // If the field is not found this stays null, and the later GetValue call throws.
            _rollbackSecondsField = typeof(TimeMachine).GetField("rollbackSeconds",
                BindingFlags.NonPublic | BindingFlags.Instance);
            InitializeCoroutineHelper();
        }
        private static void InitializeCoroutineHelper()
        {
            if (!_coroutineHelperInitialized)
            {
                CoroutineHelper.Initialize();
                _coroutineHelperInitialized = true;
            }
        }

        /// <summary>
        /// Swaps the enumerator that RollbackRoutine returns for a wrapper, so whatever iterates
        /// the result now iterates the wrapper, and the original steps still run inside it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("RollbackRoutine")]
        public static void Postfix_RollbackRoutine(TimeMachine __instance, ref IEnumerator __result)
        {
            // Replace the result with our wrapped coroutine
            __result = WrappedRollbackRoutine(__instance, __result);
        }

        // Wrapper coroutine that runs the original first, then our patch
        private static IEnumerator WrappedRollbackRoutine(TimeMachine timeMachine, IEnumerator originalRoutine)
        {
            // Run the original coroutine first
            while (originalRoutine.MoveNext())
            {
                // Forwarding each yielded value keeps the original waits, so the extra work starts
                // only after the original routine has run to its end.
                yield return originalRoutine.Current;
            }

            // THEN run our patch after teleportation
          
            if (NetworkServer.active)
            {
                // Read from the TimeMachine after its routine ends and unboxed as float; the
                // wrapper yields nothing more, so the organ and buff work continues on the
                // separate runner.
                float rollbackSeconds = (float)_rollbackSecondsField.GetValue(timeMachine);
                UnityEngine.Debug.Log($"[TimeMachine] Starting rollback for {rollbackSeconds} seconds");

                // Use a helper class to start our coroutine
                CoroutineHelper.RunCoroutine(RollbackRoutine(rollbackSeconds));
            }
        }

        // Helper class to run coroutines from static context
        public static class CoroutineHelper
        {
            /// <summary>
            /// A MonoBehaviour on a DontDestroyOnLoad object, so coroutines started on it keep
            /// running across scene loads, independent of the TimeMachine object.
            /// </summary>
            private static MonoBehaviour _coroutineRunner;

            public static void Initialize()
            {
                // The null check means repeated calls create no extra runner.
                if (_coroutineRunner == null)
                {
                    GameObject go = new GameObject("TimeMachineCoroutineRunner");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _coroutineRunner = go.AddComponent<CoroutineRunner>();
                    UnityEngine.Debug.Log("[TimeMachine] CoroutineHelper initialized");
                }
            }

            public static void RunCoroutine(IEnumerator coroutine)
            {
                // Without a runner, the coroutine is dropped with an error, so no organ or buff
                // restore happens.
                if (_coroutineRunner == null)
                {
                    UnityEngine.Debug.LogError("[TimeMachine] CoroutineRunner is null! Cannot run coroutine.");
                    return;
                }
                _coroutineRunner.StartCoroutine(coroutine);
            }

            private class CoroutineRunner : MonoBehaviour { }
        }

        /// <summary>
        /// Waits 0.2 s, then restores organs and then buffs. Each step finishes before the next,
        /// because yielding an IEnumerator inside a Unity coroutine runs it as a nested coroutine.
        /// </summary>
        private static IEnumerator RollbackRoutine(float rollbackSeconds)
        {
            if (!NetworkServer.active)
            {
                UnityEngine.Debug.LogWarning("[TimeMachine] RollbackRoutine - NetworkServer not active!");
                yield break;
            }



            UnityEngine.Debug.Log($"[TimeMachine] RollbackRoutine STARTED - rollbackSeconds: {rollbackSeconds}, Time.time: {UnityEngine.Time.time:F2}");

            // Wait for teleport to complete
            yield return new WaitForSeconds(0.2f);

            UnityEngine.Debug.Log($"[TimeMachine] After wait - Time.time: {UnityEngine.Time.time:F2}");

            // Rollback organs
            yield return RollbackOrgans(rollbackSeconds);

            // Rollback buffs
            yield return RollbackBuffs(rollbackSeconds);

            UnityEngine.Debug.Log($"[TimeMachine] RollbackRoutine COMPLETED");
        }


        /// <summary>
        /// Restores each tracked player's buff values from the chosen snapshot. Only buff types
        /// present in that snapshot are touched, so a type that appeared since then keeps its
        /// current value.
        /// </summary>
        private static IEnumerator RollbackBuffs(float rollbackSeconds)
        {
            // Find all PlayerBuffs
            var playerBuffs = UnityEngine.Object.FindObjectsByType<PlayerBuff>(FindObjectsSortMode.None);
            UnityEngine.Debug.Log($"[TimeMachine] Found {playerBuffs.Length} PlayerBuff components in scene");

            if (playerBuffs.Length == 0)
            {
                UnityEngine.Debug.LogWarning("[TimeMachine] No PlayerBuff components found!");
                yield break;
            }

            bool anyRollback = false;

            foreach (var playerBuff in playerBuffs)
            {
                var tracker = playerBuff.GetComponent<BuffHistoryTracker>();
                if (tracker == null || !tracker.IsTracking)
                {
                    continue;
                }

                // Measured from now, after the 0.2 s wait; for example, rollbackSeconds 10 at
                // Time.time 125.2 gives a target of 115.2, which selects the sample at or before
                // it.
                float targetTime = UnityEngine.Time.time - rollbackSeconds;
                var snapshots = tracker.GetSnapshotsSince(targetTime);

                if (snapshots == null || snapshots.Count == 0)
                {
                    continue;
                }

                

                // Get the old state
                var oldState = snapshots[0].state;

                foreach (var buff in oldState)
                {
                    float currentValue = GetBuffValue(playerBuff, buff.Key);

                    // Values within 0.01 of the snapshot count as equal and are left alone; for
                    // example, 1.005 against a stored 1.0 is skipped, while 1.5 is written back.
                    if (UnityEngine.Mathf.Abs(currentValue - buff.Value) > 0.01f)
                    {
                        UnityEngine.Debug.Log($"[TimeMachine] ROLLING BACK buff {buff.Key} from {currentValue} to {buff.Value}");
                        anyRollback = true;

                        // Set the buff value directly
                        SetBuffValue(playerBuff, buff.Key, buff.Value);
                    }
                }
            }

            if (!anyRollback)
            {
                UnityEngine.Debug.Log($"[TimeMachine] No buff rollbacks were performed");
            }
        }

        // Helper method to get buff value using reflection
        private static float GetBuffValue(PlayerBuff playerBuff, PlayerBuffType buffType)
        {
            // Try GetValue method
            var getValueMethod = typeof(PlayerBuff).GetMethod("GetValue",
                BindingFlags.Public | BindingFlags.Instance);
            // Calls a public GetValue(PlayerBuffType) by reflection; without such a method every
            // current value reads as 0, so any snapshot value more than 0.01 from 0 is written
            // back.
            if (getValueMethod != null)
            {
                return (float)getValueMethod.Invoke(playerBuff, new object[] { buffType });
            }

            return 0f;
        }

        // Helper method to set buff value
        private static void SetBuffValue(PlayerBuff playerBuff, PlayerBuffType buffType, float value)
        {
            // Modify the private dictionary directly
            var buffsField = typeof(PlayerBuff).GetField("_buffs",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Writes the snapshot value straight into the private _buffs collection through its
            // Item indexer, bypassing PlayerBuff's own methods; if the field or indexer is not
            // found, nothing is written.
            if (buffsField != null)
            {
                var buffs = buffsField.GetValue(playerBuff);
                if (buffs != null)
                {
                    // Use reflection to call the indexer setter
                    var itemProperty = buffs.GetType().GetProperty("Item",
                        new Type[] { typeof(PlayerBuffType) });
                    if (itemProperty != null)
                    {
                        itemProperty.SetValue(buffs, value, new object[] { buffType });
                    }
                }
            }
        }


        /// <summary>
        /// Reads the same private fields as the tracker, for the live comparison against the
        /// snapshot.
        /// </summary>
        private static PlayerOrganData GetCurrentOrganState(PlayerOrgans organs)
        {
            var data = new PlayerOrganData();

            var leftEyeField = typeof(PlayerOrgans).GetField("_localLeftEye",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var rightEyeField = typeof(PlayerOrgans).GetField("_localRightEye",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var bodyField = typeof(PlayerOrgans).GetField("_localBody",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var mouthField = typeof(PlayerOrgans).GetField("_localMouth",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (leftEyeField != null) data.leftEye = (bool)leftEyeField.GetValue(organs);
            if (rightEyeField != null) data.rightEye = (bool)rightEyeField.GetValue(organs);
            if (bodyField != null) data.body = (bool)bodyField.GetValue(organs);
            if (mouthField != null) data.mouth = (bool)mouthField.GetValue(organs);

            return data;
        }
        /// <summary>
        /// Only the four organ flags take part in the comparison.
        /// </summary>
        private static bool StatesEqual(PlayerOrganData a, PlayerOrganData b)
        {
            return a.leftEye == b.leftEye &&
                   a.rightEye == b.rightEye &&
                   a.body == b.body &&
                   a.mouth == b.mouth;
        }

        /// <summary>
        /// Needs the OrganManager singleton to push changes. For each tracked player whose live
        /// flags differ from the snapshot, it applies the whole snapshot, sets each of the four
        /// organs, then waits 0.05 s. Players that already match are skipped without a wait.
        /// </summary>
        private static IEnumerator RollbackOrgans(float rollbackSeconds)
        {
            // Get the OrganManager instance
            var organManager = Extensions.NetworkSingleton<OrganManager>.Instance;
            if (organManager == null)
            {

                UnityEngine.Debug.LogError("[TimeMachine] OrganManager is null! Cannot rollback organs.");
                yield break;
            }

            var allOrgans = UnityEngine.Object.FindObjectsByType<PlayerOrgans>(FindObjectsSortMode.None);
            UnityEngine.Debug.Log($"[TimeMachine] Found {allOrgans.Length} PlayerOrgans in scene");

            if (allOrgans.Length == 0)
            {
                UnityEngine.Debug.LogWarning("[TimeMachine] No PlayerOrgans found!");
                yield break;
            }

            bool anyOrganRollback = false;

            foreach (var organs in allOrgans)
            {
                var tracker = organs.GetComponent<OrganHistoryTracker>();
                if (tracker == null || !tracker.IsTracking)
                {
                    continue;
                }

                // The target is taken per player, so it moves forward with each 0.05 s wait; a
                // player reached after two restored players gets a target about 0.1 s later than
                // the first.
                float targetTime = UnityEngine.Time.time - rollbackSeconds;
                var snapshots = tracker.GetSnapshotsSince(targetTime);

                if (snapshots == null || snapshots.Count == 0)
                {
                    continue;
                }

                var oldState = snapshots[0].state;
                // Compared against the live private fields, not the last sample, so changes made
                // since the most recent second still count.
                var currentState = GetCurrentOrganState(organs);

                // Check if ANY organ needs rollback before proceeding
                if (StatesEqual(currentState, oldState))
                {
                 
                    continue; // Skip to next player
                }

               

                // If we get here, rollback is needed
                UnityEngine.Debug.Log($"[TimeMachine] ROLLING BACK organs for {organs.name}!");
                anyOrganRollback = true;

                // Now restore organs
                organs.ServerSetBodyParts(oldState);
                // After the bulk ServerSetBodyParts call, each organ is also passed through
                // OrganManager with its snapshot value, in the order left eye, right eye, body,
                // mouth.
                organManager.ServerToggleOrgan(organs, OrganType.LeftEye, oldState.leftEye);
                organManager.ServerToggleOrgan(organs, OrganType.RightEye, oldState.rightEye);
                organManager.ServerToggleOrgan(organs, OrganType.Body, oldState.body);
                organManager.ServerToggleOrgan(organs, OrganType.Mouth, oldState.mouth);

                // The pause comes only after a restored player, spacing the server calls between
                // successive players.
                yield return new WaitForSeconds(0.05f);
            }

            if (!anyOrganRollback)
            {
                UnityEngine.Debug.Log($"[TimeMachine] No organ rollbacks were performed");
            }
        }
    }
}
