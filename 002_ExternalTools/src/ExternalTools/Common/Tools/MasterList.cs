using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace ExternalTools.Common.Tools {
    /// <summary>
    /// Fake Serializable type for [ListContainer] to use collection in collection too
    /// This code can be added like Generic Code
    /// </summary>
    [Serializable]
    public sealed class MasterList {
        /// <summary>
        /// Add one list of string
        /// </summary>
        /// <param name="item">nex list</param>
        public void Add(ListContainer item) {
            // Null is stored as given, and the same container added twice is held twice.
            _list.Add(item);
        }

        /// <summary>
        /// Clear all list in list container
        /// </summary>
        public void Clear() {
            // Only drops the references; the ListContainer objects themselves keep their strings.
            _list.Clear();
        }

        /// <summary>
        /// Indexer in container
        /// </summary>
        public ListContainer this[int index] {
            get {
                // Returns the stored container itself, so edits through it change this
                // MasterList's content.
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
        /// Gets the list of List container
        /// </summary>
        public List<ListContainer> List => _list;

        /// <summary>
        /// Serializable container of list container of list
        /// </summary>
        [SerializeField]
        private List<ListContainer> _list = new List<ListContainer>();
    }
}
