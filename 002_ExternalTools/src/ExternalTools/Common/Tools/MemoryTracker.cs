#define DEBUG_TOOL

using System;
using System.IO;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.Profiling;

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Snapshot loaded objects and heap usage, then compare to the snapshot
    /// </summary>
    [AddComponentMenu("ExternalTools/Tools/Memory Tracker")]
    public sealed class MemoryTracker : MonoBehaviour {
#if DEBUG_TOOL
        public static List<int> m_IdList = new List<int>();
        public static List<string> m_TypeList = new List<string>();
        public static List<string> m_NameList = new List<string>();

        private static long m_nUsedHeapSize;
        private static long m_nMonoHeapSize;
        private static long m_nMonoUsedSize;
        private static int m_nFileNumber;
#endif //DEBUG_TOOL

        public static void SnapshotReferenceMemoryState() {

            Resources.UnloadUnusedAssets();
            System.GC.Collect();

#if DEBUG_TOOL
            UnityEngine.Object[] refObjs = Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object));

            MemoryTracker.m_IdList.Clear();
            MemoryTracker.m_NameList.Clear();
            MemoryTracker.m_TypeList.Clear();
        
            foreach (UnityEngine.Object refObj in refObjs) {
                MemoryTracker.m_IdList.Add(refObj.GetInstanceID());
                MemoryTracker.m_NameList.Add(refObj.name);
                MemoryTracker.m_TypeList.Add(refObj.GetType().ToString());
            }
        
            MemoryTracker.m_nUsedHeapSize = Profiler.usedHeapSizeLong;
            MemoryTracker.m_nMonoHeapSize = Profiler.GetMonoHeapSizeLong();
            MemoryTracker.m_nMonoUsedSize = Profiler.GetMonoUsedSizeLong();
#endif
        }

        public static void CompareMemoryStateToSnapshot(bool bFindObjectsLost, bool bFormatCSV = false) {
            
            Resources.UnloadUnusedAssets();
            System.GC.Collect();

#if DEBUG_TOOL
            StreamWriter stateFile = File.CreateText("MemStats_" + string.Format("{0:00}", MemoryTracker.m_nFileNumber) + ".txt");
            MemoryTracker.m_nFileNumber++;

            long nUsedHeapSizeForSnapshot = Profiler.usedHeapSizeLong;
            long nMonoHeapSizeForSnapshot = Profiler.GetMonoHeapSizeLong();
            long nMonoUsedSizeForSnapshot = Profiler.GetMonoUsedSizeLong();

            stateFile.WriteLine("##################################################################");
            stateFile.WriteLine("Added " + MemoryTracker.m_IdList.Count + " objects");
            stateFile.WriteLine("##################################################################");
            stateFile.WriteLine("Profiler.usedHeapSize=" + nUsedHeapSizeForSnapshot + ", delta=" + (nUsedHeapSizeForSnapshot - MemoryTracker.m_nUsedHeapSize));
            stateFile.WriteLine("Profiler.GetMonoHeapSize=" + nMonoHeapSizeForSnapshot + ", delta=" + (nMonoHeapSizeForSnapshot - MemoryTracker.m_nMonoHeapSize));
            stateFile.WriteLine("Profiler.GetMonoUsedSize=" + nMonoUsedSizeForSnapshot + ", delta=" + (nMonoUsedSizeForSnapshot - MemoryTracker.m_nMonoUsedSize));
            stateFile.WriteLine("MemoryDump :");

            UnityEngine.Object[] objectsForSnapshot = Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object));

            int nNewObjectsByID = 0;
            int nNewObjectsByName = 0;

            string newObjectsLostListByID = string.Empty;
            string newObjectsLostListByName = string.Empty;

            int count = objectsForSnapshot.Length;
            for (int i = 0; i < count; i++) {
                UnityEngine.Object snapshotObj = objectsForSnapshot[i];
                long nMemSizeForObj = Profiler.GetRuntimeMemorySizeLong(snapshotObj);

                string formattedDetail = bFormatCSV ? "{0};{1};{2};{3};{4}" : "+ {0} [{1}] --> {2} generation : {3} mem : {4}";
                if (!MemoryTracker.m_IdList.Contains(snapshotObj.GetInstanceID())) {
                    nNewObjectsByID++;
                    newObjectsLostListByID += "\n" + string.Format(formattedDetail, snapshotObj.GetType().ToString(),
                        snapshotObj.GetInstanceID(), snapshotObj.name, System.GC.GetGeneration(snapshotObj), nMemSizeForObj);
                }
                if (!MemoryTracker.m_NameList.Contains(snapshotObj.name)) {
                    nNewObjectsByName++;
                    newObjectsLostListByName += "\n" + string.Format(formattedDetail, snapshotObj.GetType().ToString(),
                        snapshotObj.GetInstanceID(), snapshotObj.name, System.GC.GetGeneration(snapshotObj), nMemSizeForObj);
                }
            }

            stateFile.WriteLine("\nNew objects (by ID) : " + nNewObjectsByID);
            stateFile.WriteLine("------------------------------------------------------------------");
            if (bFormatCSV) {
                stateFile.Write("Type;ID;Name;Genration;Memory");
            }
            stateFile.WriteLine(newObjectsLostListByID);

            stateFile.WriteLine("\nNew objects (by name) : " + nNewObjectsByName);
            stateFile.WriteLine("------------------------------------------------------------------");
            if (bFormatCSV) {
                stateFile.Write("Type;ID;Name;Genration;Memory");
            }
            stateFile.WriteLine(newObjectsLostListByName);

            int nLostObjects = 0;
            if (bFindObjectsLost) {
                string objectsLostList = string.Empty;

                for (int i = 0; i < MemoryTracker.m_IdList.Count; i++) {
                    int refObjID = MemoryTracker.m_IdList[i];
                    bool bLost = true;

                /* ref object exist, no lost */
                    for (int j = 0; j < objectsForSnapshot.Length; j++) {
                        if (objectsForSnapshot[j].GetInstanceID() == refObjID) {
                            bLost = false;
                            break;
                        }
                    }

                /* this object is lost */
                    if (bLost) {
                        nLostObjects++;
                        if (bFormatCSV) {
                            objectsLostList += "\n" + MemoryTracker.m_TypeList[i] + ";" + refObjID + ";" + MemoryTracker.m_NameList[i];
                        } else {
                            objectsLostList += "\n - " + MemoryTracker.m_TypeList[i] + " [" + refObjID + "] --> " + MemoryTracker.m_NameList[i];
                        }
                    }
                }

                stateFile.WriteLine("\nObjects lost : " + nLostObjects);
                stateFile.WriteLine("------------------------------------------------------------------");
                if (bFormatCSV) {
                    stateFile.Write("Type;ID;Name");
                }
                stateFile.WriteLine(objectsLostList);
            }
            stateFile.WriteLine("\nDelta objects : " + (nNewObjectsByID - nLostObjects));
            stateFile.Close();
#endif
        }
    }
}
