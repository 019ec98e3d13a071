/*
 * Coroutine helpers for Unity. ContinueRoutine steps a nested chain of enumerators by hand.
 * StartGlobalCoroutine runs a routine on a given MonoBehaviour, or on a hidden persistent handler
 * object, and records it in a shared dictionary keyed by the Coroutine handle. The record holds
 * weak references to the enumerator and the owner, and an optional timer can stop or report the
 * routine after a timeout. Records leave the dictionary when a routine finishes or is stopped, and
 * each start and stop adds a line to a capped log. CoroutineWithData keeps the last value that a
 * wrapped routine yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ExternalTools.Common.Tools {
    public static class CoroutineTools {
        // Necessary to run a coroutine within another coroutine
        // `yield return routine;` does not work properly within a coroutine
        // Do not use for yielding coroutines. This is only used to continue a coroutine until the original is over, when there is no `yield return`
        // Instead:               `yield return StartCoroutine(routine);`
        // Use this type instead: `yield return ContinueRoutine(routine);`
        public static bool ContinueRoutine(IEnumerator oEnumerator) {
            if (oEnumerator == null) {
                return false;
            }
            // If the value last yielded is itself an enumerator with steps left, that inner one is
            // advanced instead of the outer. For example, once the outer yields an inner routine
            // with two steps, the next two calls step the inner one. The call after that finds the
            // inner done and moves the outer.
            if (oEnumerator.Current != null && oEnumerator.Current is IEnumerator && ContinueRoutine(oEnumerator.Current as IEnumerator)) {
                return true;
            }
            return oEnumerator.MoveNext();
        }

        static public Dictionary<UnityEngine.Coroutine, GlobalCoroutineData> routines => s_routines;
        static public List<string> logs => s_logs;
        /// <summary>
        /// Hidden handler created on first use. It is the default owner when the caller passes
        /// none.
        /// </summary>
        static CoroutineTools.GlobalCoroutineHandler s_owner = null;
        /// <summary>
        /// Stays null until the first routine is recorded.
        /// </summary>
        static Dictionary<UnityEngine.Coroutine, GlobalCoroutineData> s_routines = null;
        static List<string> s_logs = new List<string>();
        public struct GlobalCoroutineData {
            /// <summary>
            /// Weak references, so the record alone does not keep the enumerator or its owner
            /// alive.
            /// </summary>
            public WeakReference enumerator;
            public string routineKey;
            public WeakReference owner;
            public GlobalCoroutineData(IEnumerator e, string k, MonoBehaviour o) {
                this.enumerator = new WeakReference(e);
                this.routineKey = k;
                this.owner = new WeakReference(o);
            }
        }

        public static Coroutine StartGlobalCoroutine(IEnumerator target, MonoBehaviour owner = null, string routineKey = null, float timeOut = 0, Action<GlobalCoroutineData> actionOnTimeOut = null) {
            if (s_owner == null) {
                // Created once and marked to survive scene loads.
                s_owner = new GameObject("GlobalCoroutineHandler").AddComponent<GlobalCoroutineHandler>();
                UnityEngine.Object.DontDestroyOnLoad(s_owner);
            }

            if (owner == null) {
                owner = s_owner;
            }

            // Unity runs the wrapper rather than target itself, so the wrapper can remove the
            // record once target ends.
            var routine = owner.StartCoroutine(RunGlobalCoroutine(target));
            if (timeOut > 0) {
                // The timeout timer runs as a separate coroutine on the same owner as the routine.
                owner.StartCoroutine(RunTimeOutOnGlobalCoroutine(target, timeOut, actionOnTimeOut));
            }
            if (routine != null) {
                if (s_routines == null) {
                    s_routines = new Dictionary<UnityEngine.Coroutine, GlobalCoroutineData>();
                }
                // Keyed by the handle that StartCoroutine returned. The record is added only after
                // that call returns.
                s_routines[routine] = new GlobalCoroutineData(target, routineKey, owner);
                AddLog("+ " + routineKey);
                return routine;
            }
            return null;
        }

        public static Coroutine FindGlobalCoroutine(IEnumerator target) {
            Coroutine founded = null;
            if (s_routines != null) {
                foreach (var pair in s_routines) {
                    var globalData = pair.Value;
                    // Matches by reference on an enumerator that is still alive, and the first
                    // matching entry wins.
                    if (globalData.enumerator.IsAlive && globalData.enumerator.Target == target) {
                        founded = pair.Key;
                        break;
                    }
                }
            }
            return founded;
        }

        public static List<Coroutine> FindGlobalCoroutines(string routineKey) {
            List<Coroutine> result = new List<Coroutine>();
            if (s_routines != null) {
                foreach (var pair in s_routines) {
                    var globalData = pair.Value;
                    // Uses plain string equality, so a null key matches every routine that was
                    // started without a key.
                    if (globalData.routineKey == routineKey) {
                        result.Add(pair.Key);
                    }
                }
            }
            return result;
        }

        public static void StopGlobalCoroutine(IEnumerator target) {
            Coroutine founded = FindGlobalCoroutine(target);
            if (founded != null) {
                StopGlobalCoroutine(founded);
            }
        }

        // Stop All Global Coroutines with The Routine keyName
        public static void StopGlobalCoroutine(string routineKey) {
            var routines = FindGlobalCoroutines(routineKey);
            // Each stop removes its entry from s_routines, which is why the matches are gathered
            // into a separate list before any are stopped.
            for (int i = routines.Count - 1; i >= 0; i--) {
                StopGlobalCoroutine(routines[i]);
            }
        }

        // Stop Specific Global Coroutine
        public static void StopGlobalCoroutine(UnityEngine.Coroutine routine) {
            if (s_routines.ContainsKey(routine)) {
                var globalData = s_routines[routine];
                // Unity's StopCoroutine is called only while both the owner and the enumerator are
                // still reachable. The record is dropped either way.
                if (globalData.owner.IsAlive && globalData.enumerator.IsAlive) {
                    MonoBehaviour mono = globalData.owner.Target as MonoBehaviour;
                    if (mono != null)
                        mono.StopCoroutine(routine);
                }
                AddLog("- " + globalData.routineKey);
                s_routines.Remove(routine);
            }
        }

        // Coroutine Run Managment
        static IEnumerator RunGlobalCoroutine(IEnumerator target) {
            while (target.MoveNext()) {
                yield return target.Current;
            }
            // Once target has no more steps, the wrapper removes its own record.
            StopGlobalCoroutine(target);
        }

        static IEnumerator RunTimeOutOnGlobalCoroutine(IEnumerator target, float timeOut, Action<GlobalCoroutineData> actionOnTimeOut) {
            // After the wait, the routine counts as timed out only if its record still exists. If
            // a callback is given, it receives the record instead of the routine being stopped, so
            // the routine keeps running unless the callback stops it.
            yield return new WaitForSeconds(timeOut);
            UnityEngine.Coroutine routine = FindGlobalCoroutine(target);
            if (routine != null) {
                if (actionOnTimeOut != null) {
                    actionOnTimeOut(s_routines[routine]);
                } else {
                    StopGlobalCoroutine(routine);
                }
            }
        }

        /// <summary>
        /// Keeps only the newest entries, up to limit. With the default of 20, adding a 21st entry
        /// drops the oldest.
        /// </summary>
        static void AddLog(string msg, int limit = 20) {
            s_logs.Add("[GLOBAL_COROUTINE][" + System.DateTime.Now.ToString() + "] " + msg);
            if (s_logs.Count > limit) {
                s_logs.RemoveAt(0);
            }
        }

        /// <summary>
        /// The wrapped routine starts immediately in the constructor. result holds the latest
        /// yielded value and keeps it after the routine ends.
        /// </summary>
        public class CoroutineWithData {
            public Coroutine coroutine { get; private set; }
            public object result;
            IEnumerator target;
            public CoroutineWithData(MonoBehaviour owner, IEnumerator target) {
                this.target = target;
                this.coroutine = owner.StartCoroutine(Run());
            }

            IEnumerator Run() {
                while (target.MoveNext()) {
                    // Every yielded value is passed on to Unity, so wait instructions still take
                    // effect.
                    result = target.Current;
                    yield return result;
                }
            }
        }

        /// <summary>
        /// Empty component that exists only to host global coroutines.
        /// </summary>
        public class GlobalCoroutineHandler : MonoBehaviour {
        }
    }
}
