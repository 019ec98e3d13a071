/*
 * Unity-serializable list of BitMaskItem entries with add, clear, index and count access. A filter
 * collects into a ListContainer the values of the items whose masks match a bit set.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// Item array
    /// </summary>
    [Serializable]
    public sealed class BitMaskList
    {
        [UnityEngine.SerializeField]
        List<BitMaskItem> _list = new List<BitMaskItem>();

        /// <summary>
        /// Add item
        /// </summary>
        public void Add(BitMaskItem item)
        {
            _list.Add(item);
        }

        /// <summary>
        /// Clear items
        /// </summary>
        public void Clear()
        {
            _list.Clear();
        }
 
        /// <summary>
        /// Item accessor
        /// </summary>
        public BitMaskItem this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                _list[index] = value;
            }
        }
        /// <summary>
        /// Returns the non-generic enumerator, so a foreach over this object sees each item as
        /// object unless it casts.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator() as IEnumerator;
        }

        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        /// <summary>
        /// Hands out the backing list itself, so any change made through it changes this object's
        /// contents.
        /// </summary>
        public List<BitMaskItem> List
        {
            get
            {
                return _list;
            }
        }

        /// <summary>
        /// Walks the items in list order and passes the sValue of each one whose mask holds every
        /// bit of nBit to the container. A value of 0 for nBit matches every item.
        /// </summary>
        public ListContainer ContainerList(int nBit)
        {
            ListContainer result = new ListContainer();
            foreach (var item in _list)
            {
                if (item.ContainsMask(nBit)) result.Add(item.sValue);
            }
            return result;
        }
    }
}
