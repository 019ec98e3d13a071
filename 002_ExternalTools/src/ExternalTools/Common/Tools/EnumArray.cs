using System;
using UnityEngine;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// A serialized table with one slot per enum value, indexed by the enum (the value's number is
    /// the slot). Unity serializes it through a concrete subclass, e.g.
    /// class MenuArray : EnumArray&lt;MenuId, Menu&gt; { }.
    /// </summary>
    [Serializable]
    public class EnumArray<TEnum, TValue> where TEnum : struct, Enum
    {
        [SerializeField] private TValue[] m_values = new TValue[SlotCount()];

        /// <summary>
        /// An empty slot, or one past the stored array, reads as default; writing past it grows the
        /// array.
        /// </summary>
        public TValue this[TEnum eKey]
        {
            get
            {
                int nSlot = Convert.ToInt32(eKey);
                return m_values != null && nSlot < m_values.Length ? m_values[nSlot] : default;
            }
            set
            {
                int nSlot = Convert.ToInt32(eKey);
                if (m_values == null || nSlot >= m_values.Length)
                    Array.Resize(ref m_values, Math.Max(nSlot + 1, SlotCount()));
                m_values[nSlot] = value;
            }
        }

        private static int SlotCount()
        {
            int nCount = 0;
            foreach (object eValue in Enum.GetValues(typeof(TEnum)))
                nCount = Math.Max(nCount, Convert.ToInt32(eValue) + 1);
            return nCount;
        }
    }
}
