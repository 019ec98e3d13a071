using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Fake Serializable type for [string] to use collection in collection
    /// This code can be added like Generic Code
    /// </summary>
    [Serializable]
    public sealed class ListContainer {
        /// <summary>
        /// Add a string to container
        /// </summary>
        /// <param name="item">string to add</param>
        public void Add(string item) {
            // Duplicates and null are accepted, and insertion order is kept for the indexer.
            _list.Add(item);
        }

        /// <summary>
        /// Clear all string's container
        /// </summary>
        public void Clear() {
            // Clears in place, so any reference taken from List sees the empty list too.
            _list.Clear();
        }

        /// <summary>
        /// Indexer in list of string
        /// </summary>
        public string this[int index] {
            get {
                // An out-of-range index throws as List<T> does.
                return _list[index];
            }
            set {
                _list[index] = value;
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the list.
        /// </summary>
        /// <returns>An enumerator that iterates through the list.</returns>
        public IEnumerator GetEnumerator() => _list.GetEnumerator();

        /// <summary>
        /// Gets the number of elements contained in the list.  Read Only..
        /// </summary>
        public int Count => _list.Count;

        /// <summary>
        /// Gets the list of string
        /// </summary>
        public List<string> List => _list;

        /// <summary>
        /// To know if a string is in a container
        /// </summary>
        /// <param name="s">string to check</param>
        /// <returns>True if find string else false</returns>
        public bool Contains(string s) {
            // Linear scan with string value equality, so a null entry matches a null argument and
            // cost grows with Count.
            foreach (string e in _list)
            {
                if (e == s) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Serializable Container of string
        /// </summary>
        [SerializeField]
        private List<string> _list = new List<string>();
    }
}
