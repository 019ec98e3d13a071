using System;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using App.Social;

namespace App.Menus
{
    /// <summary>
    /// Single discovered-student row for the add tab of MenuSocial. Shows the student's
    /// display name and pseudo, and an add button wired by MenuSocial.
    /// </summary>
    public class UserSearchRow : MonoBehaviour
    {
        [Header("UserSearchRow")]
        [SerializeField] private RawImage _avatarImage;
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private TextMeshProUGUI _pseudoLabel;
        [SerializeField] private Button _addButton;

        private const float ADD_MIN_WIDTH      = 240f;
        private const float ADD_SIDE_PADDING   = 32f;

        private UserSearchResult _hit;
        private Action<UserSearchResult> _onAdd;

        public void SetData(UserSearchResult hit, Action<UserSearchResult> onAdd)
        {
            _hit    = hit;
            _onAdd  = onAdd;

            // Avatar: the RawImage is kept hidden.
            if (_avatarImage != null)
                _avatarImage.gameObject.SetActive(false);

            if (_nameLabel != null)
                _nameLabel.text = hit.DisplayName;

            if (_pseudoLabel != null)
            {
                // The pseudo line is hidden when it is empty or would just repeat the display
                // name.
                bool showPseudo = !string.IsNullOrEmpty(hit.Pseudo) && hit.Pseudo != hit.DisplayName;
                _pseudoLabel.gameObject.SetActive(showPseudo);
                // The text is set even when the label is hidden, so it reads "@" alone when the
                // pseudo is empty.
                _pseudoLabel.text = "@" + hit.Pseudo;
            }
        }

        public void SetButtonInteractable(bool interactable)
        {
            if (_addButton != null)
                _addButton.interactable = interactable;
        }

        /// <summary>
        /// Switches the row's button to its "already linked" state: swaps the localised label
        /// to <paramref name="locKey"/>, disables interactions, and grows the button width to
        /// keep the label fully visible.
        /// </summary>
        public void SetLinkedState(string locKey)
        {
            // Nothing changes when the key is empty or the button or its localisation component is
            // missing.
            if (string.IsNullOrEmpty(locKey)) return;
            if (_addButton == null) return;

            ExternalTools.Common.UI.TextLocalisation locComp = _addButton.GetComponentInChildren<ExternalTools.Common.UI.TextLocalisation>(true);
            if (locComp == null) return;

            locComp.SetId(locKey);
            SetButtonInteractable(false);

            // The label may now be longer than the LayoutElement allows. Measure it with TMP's
            // preferred values and raise preferred + minimum width so the layout cannot squeeze
            // the button below the new label width.
            TextMeshProUGUI tmLabel     = _addButton.GetComponentInChildren<TextMeshProUGUI>(true);
            LayoutElement   btnLayout   = _addButton.GetComponent<LayoutElement>();
            if (tmLabel == null || btnLayout == null) return;

            // Width is the measured label plus 32 of side padding, floored at 240: a label
            // measuring 300 gives 332, one measuring 150 gives 240.
            float preferred = Mathf.Max(ADD_MIN_WIDTH, tmLabel.GetPreferredValues(tmLabel.text).x + ADD_SIDE_PADDING);
            btnLayout.preferredWidth = preferred;
            // Setting the minimum as well stops the layout from shrinking the button below the
            // label width.
            btnLayout.minWidth       = preferred;
        }

        // ── Lifecycle ──────────────────────────────────────────────────────────────

        private void Awake()
        {
            // The listener is added once here and removed in OnDestroy, so repeated SetData calls
            // never stack handlers.
            if (_addButton != null) _addButton.onClick.AddListener(OnAddClicked);
        }

        private void OnDestroy()
        {
            if (_addButton != null) _addButton.onClick.RemoveListener(OnAddClicked);
        }

        /// <summary>
        /// The callback gets the result stored by the last SetData call, and nothing happens if no
        /// callback was given.
        /// </summary>
        private void OnAddClicked() => _onAdd?.Invoke(_hit);
    }
}
