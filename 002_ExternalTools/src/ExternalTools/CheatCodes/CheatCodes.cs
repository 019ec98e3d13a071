using System.Collections.Generic;
using UnityEngine;

namespace ExternalTools.CheatCodes
{
    /// <summary>
    /// Reads the letters and digits typed on the keyboard and recognises the codes of m_sCodeList
    /// (the listeners get the code's index) and the special codes of m_dictSpecialCodes: a key
    /// followed by a value, the number being the length of key and value together, e.g. "framerate"
    /// with 11 matches "framerate30" (listeners get "framerate" and "30").
    /// </summary>
    public class CheatCodes : MonoBehaviour
    {
        public interface ICheatCode
        {
            void OnCheatCode(int nCode);
        }

        public interface ISpecialCheatCode
        {
            /// <summary>
            /// True when the code was handled.
            /// </summary>
            bool OnSpecialCheatCode(string sLeft, string sRight);
        }

        public enum TriggerMode
        {
            /// <summary>A code counts as soon as its last character is typed.</summary>
            Direct,
            /// <summary>A code counts when Return is pressed right after it.</summary>
            OnReturn,
        }

        public TriggerMode m_eTriggerMode = TriggerMode.OnReturn;
        public List<string> m_sCodeList = new List<string>();
        public Dictionary<string, int> m_dictSpecialCodes = new Dictionary<string, int>();

        private const int MAX_TYPED = 32;
        private readonly List<ICheatCode> m_cheatCodeCbks = new List<ICheatCode>();
        private readonly List<ISpecialCheatCode> m_specialCheatCodeCbks = new List<ISpecialCheatCode>();
        private string m_sTyped = string.Empty;

        public void AddCheatCodeCbk(ICheatCode cbk)
        {
            if (!m_cheatCodeCbks.Contains(cbk))
                m_cheatCodeCbks.Add(cbk);
        }

        public void RemoveCheatCodeCbk(ICheatCode cbk)
        {
            m_cheatCodeCbks.Remove(cbk);
        }

        public void AddSpecialCheatCodeCbk(ISpecialCheatCode cbk)
        {
            if (!m_specialCheatCodeCbks.Contains(cbk))
                m_specialCheatCodeCbks.Add(cbk);
        }

        public void RemoveSpecialCheatCodeCbk(ISpecialCheatCode cbk)
        {
            m_specialCheatCodeCbks.Remove(cbk);
        }

        private void Update()
        {
            foreach (char c in Input.inputString)
            {
                if (c == '\n' || c == '\r')
                {
                    if (m_eTriggerMode == TriggerMode.OnReturn)
                        Check();
                    m_sTyped = string.Empty;
                }
                else if (char.IsLetterOrDigit(c))
                {
                    m_sTyped += char.ToLowerInvariant(c);
                    if (m_sTyped.Length > MAX_TYPED)
                        m_sTyped = m_sTyped.Substring(m_sTyped.Length - MAX_TYPED);
                    if (m_eTriggerMode == TriggerMode.Direct)
                        Check();
                }
            }
        }

        /// <summary>
        /// Matches the end of what was typed; a match empties it, so a code fires once.
        /// </summary>
        private void Check()
        {
            for (int i = 0; i < m_sCodeList.Count; i++)
            {
                if (!string.IsNullOrEmpty(m_sCodeList[i]) && m_sTyped.EndsWith(m_sCodeList[i]))
                {
                    m_sTyped = string.Empty;
                    foreach (ICheatCode cbk in m_cheatCodeCbks.ToArray())
                        cbk.OnCheatCode(i);
                    return;
                }
            }
            foreach (KeyValuePair<string, int> code in m_dictSpecialCodes)
            {
                int nStart = m_sTyped.Length - code.Value;
                if (nStart < 0 || string.CompareOrdinal(m_sTyped, nStart, code.Key, 0, code.Key.Length) != 0)
                    continue;
                string sRight = m_sTyped.Substring(nStart + code.Key.Length);
                m_sTyped = string.Empty;
                foreach (ISpecialCheatCode cbk in m_specialCheatCodeCbks.ToArray())
                {
                    if (cbk.OnSpecialCheatCode(code.Key, sRight))
                        break;
                }
                return;
            }
        }
    }
}
