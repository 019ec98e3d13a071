/*
 * Shows a group member's name and an owner or moderator badge, and reports clicks through
 * IPointerClickHandler to a delegate given in SetData.
 */
using System;
using ExternalTools.LangManager;
using App.Social;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace App.Menus
{
    public class GroupMemberRow : MonoBehaviour, IPointerClickHandler
    {
        [Header("GroupMemberRow")]
        [SerializeField] private RawImage _avatarImage;
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private TextMeshProUGUI _roleBadge;
        [SerializeField] private GameObject _roleBadgeContainer;

        private GroupMember _member;
        private Action<GroupMember> _onTap;

        /// <summary>
        /// The row's own Graphic takes raycasts only when onTap is given, so rows with no tap
        /// handler do not catch pointer clicks themselves.
        /// </summary>
        public void SetData(GroupMember m, Action<GroupMember> onTap = null)
        {
            _member = m;
            _onTap = onTap;
            UnityEngine.UI.Graphic graphic = GetComponent<UnityEngine.UI.Graphic>();
            if (graphic != null) graphic.raycastTarget = onTap != null;
            if (_avatarImage != null) _avatarImage.gameObject.SetActive(false);

            if (_nameLabel != null)
                _nameLabel.text = string.IsNullOrEmpty(m.DisplayName) ? $"#{m.UserId}" : m.DisplayName;

            bool showBadge = m.IsOwner || m.IsModerator;
            if (_roleBadgeContainer != null) _roleBadgeContainer.SetActive(showBadge);
            if (_roleBadge != null && showBadge)
            {
                // Owner wins when a member is flagged both owner and moderator.
                string badge = m.IsOwner ? L.Get("MenuGroupDetail_Owner_Badge") : L.Get("MenuGroupDetail_Moderator_Badge");
                _roleBadge.text = badge;
                LayoutElement le = _roleBadgeContainer != null ? _roleBadgeContainer.GetComponent<LayoutElement>() : null;
                // Sizes the container to the badge text width plus 16.
                if (le != null) le.preferredWidth = _roleBadge.GetPreferredValues(badge).x + BADGE_SIDE_PADDING;
            }
        }

        const float BADGE_SIDE_PADDING = 16f;

        /// <summary>
        /// Clicks arriving before any SetData are ignored.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_member != null) _onTap?.Invoke(_member);
        }

    }
}
