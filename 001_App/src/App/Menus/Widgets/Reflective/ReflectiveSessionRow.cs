/*
 * Shows one reflective session as a list row: its period in French date format, a localized status
 * and its local creation date. SetSession stores the session and a tap callback. A click anywhere
 * on the row button passes that stored session back to the callback.
 */
using System;
using App.Reflective;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus.Widgets.Reflective
{
    /// <summary>
    /// One row in the Reflective session list. Tap anywhere on the row to open the session.
    /// </summary>
    public class ReflectiveSessionRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _periodLabel;
        [SerializeField] private TextMeshProUGUI _statusBadge;
        [SerializeField] private TextMeshProUGUI _createdLabel;
        [SerializeField] private Button _rowButton;

        private ReflectiveSession _session;
        private Action<ReflectiveSession> _onTap;

        private void Awake()
        {
            if (_rowButton != null)
                _rowButton.onClick.AddListener(OnRowClicked);
        }

        private void OnDestroy()
        {
            if (_rowButton != null)
                _rowButton.onClick.RemoveListener(OnRowClicked);
        }

        /// <summary>
        /// A null session is stored as is and leaves the labels unchanged, so a later tap hands
        /// null to the callback.
        /// </summary>
        public void SetSession(ReflectiveSession session, Action<ReflectiveSession> onTap)
        {
            _session = session;
            _onTap = onTap;

            if (session == null)
                return;

            if (_periodLabel != null)
            {
                // The culture is fixed to fr-FR regardless of the device language, so month
                // abbreviations are French.
                var format = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
                // Only the .Date parts are compared, so a period that starts and ends on the same
                // calendar day shows one date even if the times differ; otherwise it shows "start
                // – end".
                _periodLabel.text = session.periodStart.Date == session.periodEnd.Date
                    ? session.periodStart.ToString("d MMM yyyy", format)
                    : session.periodStart.ToString("d MMM yyyy", format) + " – " + session.periodEnd.ToString("d MMM yyyy", format);
            }

            if (_statusBadge != null)
                _statusBadge.text = L.Get(session.status.ToLocKey());

            if (_createdLabel != null)
                _createdLabel.text = string.Format(
                    L.Get("MenuReflective_SessionRow_CreatedAt"),
                    session.createdAt.ToLocalTime().ToString("dd/MM/yyyy"));
        }

        private void OnRowClicked()
        {
            _onTap?.Invoke(_session);
        }
    }
}
