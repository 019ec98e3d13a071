/*
 * Shows one chat message and, when the message carries a pending action, either a Confirm/Cancel
 * row with a summary or a resolved badge. SetMessage stores the message and its callbacks,
 * re-enables the buttons, fills the text labels, and then ApplyActionState picks what is visible
 * from HasPendingAction and IsResolved. A button click disables both buttons and passes the
 * message to its callback. MarkResolvedLocally writes a timestamp into the message's own metadata
 * and re-evaluates the visibility, so the buttons stay disabled until SetMessage runs again.
 */
using System;
using System.Collections.Generic;
using App.Reflective;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus.Widgets.Reflective
{
    /// <summary>
    /// Single message bubble in the reflective chat.
    /// An optional action row (Confirm / Cancel) can be attached when the message carries a pending action.
    /// </summary>
    public class ReflectiveMessageBubble : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _content;
        [SerializeField] private TextMeshProUGUI _timestamp;

        [Header("Pending action (assistant variant only)")]
        [SerializeField] private GameObject _actionRow;
        [SerializeField] private TextMeshProUGUI _actionSummaryLabel;
        [SerializeField] private Button _confirmButton;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private GameObject _resolvedBadgeContainer;
        [SerializeField] private TextMeshProUGUI _resolvedBadgeLabel;

        private ReflectiveMessage _msg;
        private Action<ReflectiveMessage> _onConfirm;
        private Action<ReflectiveMessage> _onCancel;

        /// <summary>
        /// 0 when no message is bound.
        /// </summary>
        public int MessageId => _msg != null ? _msg.id : 0;

        /// <summary>
        /// Optimistically marks the bubble as resolved on the client so the action row
        /// disappears immediately when the user confirms or cancels.
        /// </summary>
        public void MarkResolvedLocally(bool confirmed)
        {
            if (_msg == null)
                return;

            // Creating the metadata and the pending_action dictionary gives the write below a
            // target; this mutates the same ReflectiveMessage object that was passed to
            // SetMessage.
            if (_msg.metadata == null)
                _msg.metadata = new Dictionary<string, object>();

            var pending = DicTools.GetValueDictionary(_msg.metadata, "pending_action");
            if (pending == null)
            {
                pending = new Dictionary<string, object>();
                _msg.metadata["pending_action"] = pending;
            }

            // true writes confirmed_at and false writes cancelled_at; the value is the current UTC
            // time in the ISO 8601 round-trip "o" format.
            pending[confirmed ? "confirmed_at" : "cancelled_at"] = DateTime.UtcNow.ToString("o");

            ApplyActionState();
        }

        public void SetMessage(
            ReflectiveMessage msg,
            Action<ReflectiveMessage> onConfirm = null,
            Action<ReflectiveMessage> onCancel = null)
        {
            _msg = msg;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            // Buttons are re-enabled and the callbacks replaced before the null check; passing
            // null callbacks turns later clicks into no-ops.
            SetActionInteractable(true);

            if (msg == null)
                return;

            if (_content != null)
                _content.text = msg.content;

            if (_timestamp != null)
                _timestamp.text = msg.createdAt.ToLocalTime().ToString("HH:mm");

            ApplyActionState();
        }

        /// <summary>
        /// Listeners are added once per component lifetime and removed in OnDestroy; SetMessage
        /// swaps the callbacks without touching the listeners.
        /// </summary>
        private void Awake()
        {
            if (_confirmButton != null)
                _confirmButton.onClick.AddListener(OnConfirmClicked);
            if (_cancelButton != null)
                _cancelButton.onClick.AddListener(OnCancelClicked);
        }

        private void OnDestroy()
        {
            if (_confirmButton != null)
                _confirmButton.onClick.RemoveListener(OnConfirmClicked);
            if (_cancelButton != null)
                _cancelButton.onClick.RemoveListener(OnCancelClicked);
        }

        /// <summary>
        /// The buttons are disabled before the callback runs so a double tap cannot send the action
        /// twice; SetMessage turns them back on.
        /// </summary>
        private void OnConfirmClicked()
        {
            if (_msg == null || _onConfirm == null)
                return;
            SetActionInteractable(false);
            _onConfirm(_msg);
        }

        private void OnCancelClicked()
        {
            if (_msg == null || _onCancel == null)
                return;
            SetActionInteractable(false);
            _onCancel(_msg);
        }

        private void SetActionInteractable(bool on)
        {
            if (_confirmButton != null)
                _confirmButton.interactable = on;
            if (_cancelButton != null)
                _cancelButton.interactable = on;
        }

        /// <summary>Toggles the action row depending on whether the message has a pending action and whether it has been resolved.</summary>
        private void ApplyActionState()
        {
            // No pending action hides the row, summary and badge; a pending, unresolved action
            // shows the row and summary; a pending, resolved action shows only the badge.
            bool hasPending = _msg != null && _msg.HasPendingAction;
            bool resolved = _msg != null && _msg.IsResolved;

            if (_actionRow != null)
                _actionRow.SetActive(hasPending && !resolved);

            if (_actionSummaryLabel != null)
                _actionSummaryLabel.gameObject.SetActive(hasPending && !resolved);

            if (_resolvedBadgeContainer != null)
                _resolvedBadgeContainer.SetActive(hasPending && resolved);

            if (hasPending && !resolved && _actionSummaryLabel != null)
                _actionSummaryLabel.text = BuildSummary(_msg);

            // Any resolved action that is not IsConfirmed gets the Cancelled text.
            if (hasPending && resolved && _resolvedBadgeLabel != null)
                _resolvedBadgeLabel.text = L.Get(_msg.IsConfirmed
                    ? "MenuReflectiveChat_Action_Confirmed"
                    : "MenuReflectiveChat_Action_Cancelled");
        }

        /// <summary>
        /// Fills a localized format string chosen by the action name; missing params or an
        /// unrecognised name give the Unknown text.
        /// </summary>
        private static string BuildSummary(ReflectiveMessage msg)
        {
            var p = msg.PendingActionParams;
            if (p == null)
                return L.Get("MenuReflectiveChat_Action_Unknown");

            string name = msg.PendingActionName;
            string title, startIso, formatted;
            DateTime start;
            switch (name)
            {
                case "create_event":
                    title = DicTools.GetValueString(p, "title");
                    startIso = DicTools.GetValueString(p, "start_iso");
                    DateTime.TryParse(startIso, out start);
                    // Day/month followed by 24-hour time, for example 07/03 09:30; this is passed
                    // as argument {1} after the title {0}.
                    formatted = start.ToLocalTime().ToString("dd/MM HH:mm");
                    return string.Format(L.Get("MenuReflectiveChat_Action_CreateEvent"), title, formatted);

                case "update_event":
                    title = DicTools.GetValueString(p, "title");
                    long eventId = DicTools.GetValueLong(p, "event_id");
                    // With an empty title the event is shown by id, for example event_id 42
                    // becomes "#42".
                    string idOrTitle = !string.IsNullOrEmpty(title) ? title : $"#{eventId}";
                    return string.Format(L.Get("MenuReflectiveChat_Action_UpdateEvent"), idOrTitle);

                case "delete_event":
                    long deleteId = DicTools.GetValueLong(p, "event_id");
                    return string.Format(L.Get("MenuReflectiveChat_Action_DeleteEvent"), $"#{deleteId}");

                case "log_energy":
                    return L.Get("MenuReflectiveChat_Action_LogEnergy");

                default:
                    return L.Get("MenuReflectiveChat_Action_Unknown");
            }
        }
    }
}
