using System;

using UnityEngine;

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Memory usage checks
    /// </summary>
    public static class MemoryLeak {
        /// <summary>
        /// Total memory at the last display
        /// </summary>
        private static long _oldMem;

        /// <summary>
        /// Total memory taken as reference
        /// </summary>
        private static long _startMem;

        /// <summary>
        /// Record stat object
        /// </summary>
        /// <param name="objToCheck">Object to check</param>
        public static void CheckObject(object objToCheck) {}

        /// <summary>
        /// Check for destroyed objects
        /// </summary>
        public static void IsItDead() {}

        /// <summary>
        /// Check a class
        /// </summary>
        /// <param name="classToCheck">Object to check</param>
        /// <param name="bCheckMembers">True to check members</param>
        /// <param name="typeToCheck">Type to check</param>
        /// <param name="extraInfo">Extra information</param>
        public static void CheckClass(object classToCheck, bool bCheckMembers = false, Type typeToCheck = null, string extraInfo = "") {}

        /// <summary>
        /// Detect leaks in classes
        /// </summary>
        public static void DetectLeaksInClass() {}

        /// <summary>
        /// Clear class records
        /// </summary>
        public static void ClearClassDic() {}

        /// <summary>
        /// Show instances
        /// </summary>
        public static void ShowInstances() {}

        /// <summary>
        /// Display used memory
        /// </summary>
        public static void ShowUsedMemory() {
            // Passing true forces a collection before measuring, which can stall the frame.
            long total_mem = System.GC.GetTotalMemory(true);
            // Both fields start at zero, so the first call reports the whole heap as both delta
            // and startDelta.
            long delta_mem = (total_mem - _oldMem);
            long startDelta = (total_mem - _startMem);
            _oldMem = total_mem;

            Debug.Log(string.Format("[MEM] {0} {1} {2}", total_mem, delta_mem, startDelta));
            // A drop resets the reference: readings of 100 then 80 make _startMem 80, so later
            // startDelta counts growth from 80.
            if (delta_mem < 0)
            {
                _startMem = _oldMem;
            }
        }
    }
}
