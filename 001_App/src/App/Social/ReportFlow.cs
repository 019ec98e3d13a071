/*
 * Runs the report dialog for a message or a user. A static entry point creates an instance that
 * holds the target and opens a popup listing the reasons. Choosing a reason starts a coroutine
 * that sends the report, then shows either an error or a thank-you. When a block callback was
 * supplied, the thank-you is a confirmation popup that also offers to block the person.
 */
using System;
using App.Managers;
using App.Popups;
using App.WebServices;
using ExternalTools.LangManager;

namespace App.Social
{
    /// <summary>
    /// Signalement : on propose le motif (liste fixe) puis on envoie le
    /// signalement. Apres l'envoi, on propose optionnellement de bloquer la
    /// personne.
    /// </summary>
    public class ReportFlow
    {
        // Motifs proposes, dans l'ordre affiche.
        static readonly string[] REASONS =
        { "harassment", "hate", "sexual", "spam", "other" };
        /// <summary>
        /// Must keep the same length and order as REASONS and REASON_FALLBACKS, because one popup
        /// index reads all three arrays.
        /// </summary>
        static readonly string[] REASON_KEYS =
        { "Report_Reason_Harassment", "Report_Reason_Hate", "Report_Reason_Sexual",
          "Report_Reason_Spam", "Report_Reason_Other" };
        static readonly string[] REASON_FALLBACKS =
        { "Harcèlement ou intimidation", "Propos haineux ou discriminatoires",
          "Contenu sexuel", "Spam ou arnaque", "Autre chose" };

        /// <summary>
        /// ForMessage leaves _userId at 0 and ForUser leaves _messageId at 0. Both values are
        /// passed to the request regardless.
        /// </summary>
        int _messageId;
        int _userId;
        string _name;
        /// <summary>
        /// Only ForUser sets this. When it is null, no blocking offer is shown after sending.
        /// </summary>
        Action _onBlock;

        /// <summary>
        /// The new instance is not stored anywhere. It stays reachable through the OnReasonChosen
        /// delegate handed to the popup.
        /// </summary>
        public static void ForMessage(int messageId, string senderName)
        {
            new ReportFlow { _messageId = messageId, _name = senderName }
                .OpenReasons(LocText.GetOr("Report_TitleMessage", "Signaler ce message"));
        }

        public static void ForUser(int userId, string name, Action onBlock = null)
        {
            new ReportFlow { _userId = userId, _name = name, _onBlock = onBlock }
                .OpenReasons(string.Format(LocText.GetOr("Report_TitleUser", "Signaler {0}"), name));
        }

        static void ShowInfo(string title, string body)
        {
            // When no popup can be opened, the message is dropped silently.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (popup == null) return;
            popup.SetTitle(title);
            popup.SetBody(body);
        }

        void OpenReasons(string title)
        {
            // When the choice popup cannot be opened, the flow ends without sending anything.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupChoice>(PopupManager.PopupId.Choice, true);
            if (popup == null) return;
            var labels = new System.Collections.Generic.List<string>();
            for (int i = 0; i < REASON_KEYS.Length; i++)
                labels.Add(LocText.GetOr(REASON_KEYS[i], REASON_FALLBACKS[i]));
            var question = LocText.GetOr("Report_Question",
                "Pourquoi le signales-tu ? L'équipe AMI·ES le verra. La personne ne saura pas que c'est toi.");
            popup.Init(title, question, labels, -1, OnReasonChosen);
        }

        void OnReasonChosen(int index, string _)
        {
            // An out-of-range index sends nothing. Example: index 3 sends "spam".
            if (index < 0 || index >= REASONS.Length) return;
            // ReportFlow has no base class, so the coroutine runs on AppManager.instance.
            AppManager.instance.StartCoroutine(SendEnum(REASONS[index]));
        }

        System.Collections.IEnumerator SendEnum(string reason)
        {
            // Unlock comes right after Run returns, before the result is checked, so the lock is
            // released whether the request succeeds or fails.
            AppManager.instance.Lock();
            var ws = new WebServiceApiReportCreate(AppManager.instance.userManager.token, _messageId, _userId, reason);
            yield return ws.Run();
            AppManager.instance.Unlock();

            // A failed send shows the error with a null title and never offers to block.
            if (ws.hasFailed)
            {
                ShowInfo(null, LocText.GetOr("Report_Error",
                    "Le signalement n'a pas pu être envoyé. Vérifie ta connexion et réessaie."));
                yield break;
            }

            // Merci + blocage optionnel.
            var body = LocText.GetOr("Report_Sent_Body",
                "Ton signalement a été envoyé. L'équipe le traite sous 24 heures.");
            var title = LocText.GetOr("Report_Sent_Title", "Merci");
            if (_onBlock == null)
            {
                ShowInfo(title, body);
                yield break;
            }

            var popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            if (popup == null) yield break;
            popup.SetTitle(title);
            popup.SetBody(body + "\n\n" + string.Format(LocText.GetOr("Report_BlockToo", "Veux-tu aussi bloquer {0} ?"), _name));
            popup.SetButtonLabels(LocText.GetOr("MenuContacts_Action_Block", "Bloquer"),
                LocText.GetOr("Report_Later", "Plus tard"));
            // The handler is attached only to onValidPopup, so the other outcome of the popup
            // triggers nothing further.
            var onBlock = _onBlock;
            popup.onValidPopup += () => onBlock();
        }
    }
}
