using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Unity.Samples.Controls
{
    /// <summary>
    /// A TMP_Dropdown that can keep several options selected: with multiSelect on, picking an
    /// option adds it to values or removes it, and the caption lists the selected options.
    /// Options use the dropdown's own OptionData. emptyCaption shows when nothing is selected or
    /// there are no options.
    /// </summary>
    [AddComponentMenu("UI/Multi Select Dropdown - TextMeshPro")]
    public class MultiSelectDropdown : TMP_Dropdown
    {
        [SerializeField] private bool m_MultiSelect;
        [SerializeField] private string m_EmptyCaption = string.Empty;
        [SerializeField] private List<int> m_Values = new List<int>();

        public bool multiSelect
        {
            get { return m_MultiSelect; }
            set
            {
                m_MultiSelect = value;
                values = values;
            }
        }

        public string emptyCaption
        {
            get { return m_EmptyCaption; }
            set
            {
                m_EmptyCaption = value;
                RefreshCaption();
            }
        }

        /// <summary>
        /// The selected option indexes in order (a copy). Without multiSelect it is the single
        /// value; setting it keeps the lowest index. Indexes outside the options are dropped.
        /// </summary>
        public List<int> values
        {
            get { return m_MultiSelect ? new List<int>(m_Values) : options.Count > 0 ? new List<int> { value } : new List<int>(); }
            set
            {
                m_Values = new List<int>();
                foreach (int index in value ?? new List<int>())
                    if (index >= 0 && index < options.Count && !m_Values.Contains(index))
                        m_Values.Add(index);
                m_Values.Sort();
                if (!m_MultiSelect && m_Values.Count > 0)
                    SetValueWithoutNotify(m_Values[0]);
                RefreshCaption();
            }
        }

        protected override void Awake()
        {
            base.Awake();
            onValueChanged.AddListener(OnValuePicked);
        }

        private void OnValuePicked(int index)
        {
            if (!m_MultiSelect)
                return;
            if (!m_Values.Remove(index))
                m_Values.Add(index);
            m_Values.Sort();
            RefreshCaption();
        }

        private void RefreshCaption()
        {
            if (captionText == null)
                return;
            if (options.Count == 0 || (m_MultiSelect && m_Values.Count == 0))
            {
                captionText.text = m_EmptyCaption;
                return;
            }
            if (!m_MultiSelect)
            {
                RefreshShownValue();
                return;
            }
            var texts = new List<string>();
            foreach (int index in m_Values)
                if (index < options.Count)
                    texts.Add(options[index].text);
            captionText.text = string.Join(", ", texts);
        }
    }
}
