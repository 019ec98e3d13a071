/*
 * Listener set for objects of type T, held through weak references so that registering does not
 * keep a listener alive. Adding ignores null and objects already present. Counting, removing and
 * enumerating also drop entries whose targets have been collected. Enumeration returns a snapshot
 * set, so listeners can add or remove themselves while it is being iterated.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// Interface delegate that keeps track of all given delegates.
    /// </summary>
    public class InterfaceDelegate<T> : IEnumerable<T>
        where T : class
    {
        List<WeakReference<T>> delegates;

        public int Count
        {
            get
            {
                // Prunes dead entries before counting, so the count can shrink between calls
                // without any RemoveListener.
                if (delegates == null)
                    return 0;

                // Cleanup nulls
                for (int i = 0; i < delegates.Count; ++i)
                {
                    T del;
                    if (!delegates[i].TryGetTarget(out del))
                    {
                        delegates.RemoveAt(i);
                        i--;
                    }
                }

                return delegates.Count;
            }
        }

        public void AddListener(T obj)
        {
            if (obj == null)
            {
                return;
            }

            if (delegates == null)
            {
                delegates = new List<WeakReference<T>>();
            }

            // Look if we already have the new entry in the list
            foreach (var del in delegates)
            {
                if (del.Get<T>() == obj)
                {
                    return;
                }
            }

            var weakRef = new WeakReference<T>(obj);

            delegates.Add(weakRef);
        }

        public void RemoveListener(T obj)
        {
            if (obj == null)
                return;

            if (delegates != null)
            {
                for (int i = 0; i < delegates.Count; ++i)
                {
                    T del;
                    // The same pass removes dead entries along with the matching one.
                    if (!delegates[i].TryGetTarget(out del) || del == obj)
                    {
                        delegates.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        public void Clear()
        {
            if (delegates != null)
                delegates.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Cache returned targets
            HashSet<T> cachedResult = new HashSet<T>();

            if (delegates == null)
                return cachedResult.GetEnumerator();

            for (int i = 0; i < delegates.Count; ++i)
            {
                T del;
                if (delegates[i].TryGetTarget(out del))
                {
                    cachedResult.Add(del);
                }
                else
                {
                    // The index steps back after RemoveAt so that the entry shifted into slot i is
                    // checked too.
                    delegates.RemoveAt(i);
                    i--;
                }
            }

            return cachedResult.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Indexes the raw list, dead entries included, so positions can differ from enumeration
        /// order. A collected target returns null.
        /// </summary>
        public T this[int key]
        {
            get 
            { 
                T del = default(T);
                if(!delegates[key].TryGetTarget(out del))
                {
                    return default(T);
                }
                return del; 
            }
        }

        /// <summary>
        /// The finalizer empties the list and releases it.
        /// </summary>
        ~InterfaceDelegate()
        {
            if (delegates != null)
            {
                if (delegates.Count > 0)
                {
                    Clear();
                }

                delegates = null;
            }
        }
    }

    public class InterfaceDelegateDebug
    {
        public static void ShowInstances()
        {
        }
    }
}
