/*
 * Pairs a text value with an integer bit mask, held in fields Unity serializes, so a list of these
 * can pick out the values whose mask covers a given flag set.
 */
using System;

namespace ExternalTools.Common.Tools
{

    /// <summary>
    /// Item
    /// </summary>
    [Serializable]
    public sealed class BitMaskItem
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public BitMaskItem(string sValue, int nMask)
        {
            _sValue = sValue;
            _nMask = nMask;
        }

        /// <summary>
        /// Value
        /// </summary>
        public string sValue
        {
            get {
                return _sValue;
            }
            set {
                _sValue = value;
            }
        }
        [UnityEngine.SerializeField]
        string _sValue = "";

        /// <summary>
        /// Mask
        /// </summary>
        public int nMask
        {
            get
            {
                return _nMask;
            }
            set
            {
                _nMask = value;
            }
        }
        [UnityEngine.SerializeField]
        int _nMask;

        /// <summary>
        /// Contains mask ?
        /// </summary>
        public bool ContainsMask(int nFlags)
        {
            // True only when every bit of nFlags is also set in the mask. For mask 6 (binary 110),
            // flags 2 give true and flags 3 give false; flags 0 always give true.
            return (_nMask & nFlags) == nFlags;
        }
    }
}
