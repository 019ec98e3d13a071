namespace App.UI
{
    using App.Managers;
    using App.Messaging;
    using ExternalTools.LangManager;
    using System;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public class MessageBubble : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IPointerClickHandler
    {
        [Header("MessageBubble")]
        [SerializeField] private GameObject _selfBubble;
        [SerializeField] private GameObject _otherBubble;
        [SerializeField] private TextMeshProUGUI _selfContent;
        [SerializeField] private TextMeshProUGUI _otherContent;
        // Optional sender name above the bubble. Leave unbound and simply
        // no name is ever displayed.
        [SerializeField] private TextMeshProUGUI _otherSenderName;

        private const float LONG_PRESS_SECONDS = 0.6f;
        private const float MAX_WIDTH = 600f;
        private const float MIN_WIDTH = 120f;
        private const float MIN_HEIGHT = 80f;
        private const float PAD_X = 20f;
        private const float PAD_Y = 14f;
        // Extra vertical inset reserved for the optional sender name so
        // it never collides with the bubble's top edge / the content.
        private const float NAME_BLOCK = 52f;

        // Long-press and tap handlers are only kept for messages from
        // another, known sender (SenderId > 0).
        private Message _message;
        private Action<Message> _onLongPress;
        private Action<Message> _onTap;
        private PointerEventData _press;
        private float _pressStart;
        private bool _longPressFired;

        public void SetData(Message m, int currentUserId, Action<Message> onLongPress = null, Action<Message> onTap = null)
        {
            bool isSelf = m.SenderId == currentUserId;
            _message = m;
            // Self messages and unknown senders (id 0 or below) get neither tap nor long-press
            // handlers.
            _onLongPress = (isSelf || m.SenderId <= 0) ? null : onLongPress;
            _onTap = (isSelf || m.SenderId <= 0) ? null : onTap;
            if (_selfBubble != null) _selfBubble.SetActive(isSelf);
            if (_otherBubble != null) _otherBubble.SetActive(!isSelf);
            bool hasSenderName = false;
            if (isSelf)
            {
                if (_selfContent != null) _selfContent.text = m.Content;
            }
            else
            {
                if (_otherContent != null) _otherContent.text = m.Content;
                // Only a bound label earns the extra NAME_BLOCK height —
                // an unbound label stays single-line.
                if (_otherSenderName != null)
                {
                    hasSenderName = !string.IsNullOrEmpty(m.SenderDisplayName);
                    _otherSenderName.gameObject.SetActive(hasSenderName);
                    if (hasSenderName)
                        _otherSenderName.text = m.SenderDisplayName;
                }
            }
            if (isSelf)
                FitToText(_selfBubble, _selfContent, null);
            else
                FitToText(_otherBubble, _otherContent, hasSenderName ? _otherSenderName : null);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _longPressFired = false;
            // A press is tracked only when a long-press handler exists; the fired flag is still
            // reset.
            if (_onLongPress == null) return;
            _press = eventData;
            // Unscaled time, so pausing or slowing timeScale does not stretch the 0.6 s hold.
            _pressStart = Time.unscaledTime;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _press = null;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _press = null;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A long press already fired — the release that follows it
            // must not also fire a plain tap.
            if (_longPressFired) { _longPressFired = false; return; }
            _onTap?.Invoke(_message);
        }

        private void Update()
        {
            if (_press == null) return;
            // A scroll drag and a long press are mutually exclusive: the
            // moment the pointer starts dragging, the long press is dropped.
            if (_press.dragging) { _press = null; return; }
            if (Time.unscaledTime - _pressStart < LONG_PRESS_SECONDS) return;
            // Cleared before invoking so the long press fires once per hold.
            _press = null;
            _longPressFired = true;
            _onLongPress?.Invoke(_message);
        }

        // Sizes the chosen bubble to hug its text: one line for short
        // messages, wrapping within MAX_WIDTH for long ones. The
        // RectTransforms are resized directly rather than relying on a
        // ContentSizeFitter/LayoutElement pair configured per prefab.
        private void FitToText(GameObject bubble, TextMeshProUGUI content, TextMeshProUGUI senderName)
        {
            if (bubble == null || content == null) return;
            // Example: 600 - 2*20 leaves at most 560 for the text.
            float textMaxWidth = MAX_WIDTH - PAD_X * 2f;
            float preferredWidth = Mathf.Min(content.GetPreferredValues(content.text, textMaxWidth, 0).x, textMaxWidth);
            if (senderName != null)
                preferredWidth = Mathf.Max(preferredWidth,
                    Mathf.Min(senderName.GetPreferredValues(senderName.text).x, textMaxWidth));

            // Example: 301.2 of text gives ceil 302 + 40 = 342; a short line still gets 120.
            float bubbleWidth = Mathf.Clamp(Mathf.Ceil(preferredWidth) + PAD_X * 2f, MIN_WIDTH, MAX_WIDTH);
            float contentWidth = bubbleWidth - PAD_X * 2f;
            float preferredHeight = Mathf.Ceil(content.GetPreferredValues(content.text, contentWidth, 0).y);
            // With a shown sender name the content starts 52 from the top instead of 14.
            float contentInsetTop = senderName != null ? NAME_BLOCK : PAD_Y;
            // Example: 40 of text + 52 + 14 = 106; without a name 40+14+14 = 68 is raised to 80.
            float bubbleHeight = Mathf.Max(MIN_HEIGHT, preferredHeight + contentInsetTop + PAD_Y);

            // Only the width is applied to the bubble; its height keeps
            // the prefab's value.
            RectTransform bubbleRt = (RectTransform)bubble.transform;
            bubbleRt.sizeDelta = new Vector2(bubbleWidth, bubbleRt.sizeDelta.y);

            // Vertical inset — only the content block is stretched
            // full-size. The `Sender` cell is positioned at the
            // top of the bubble via its own anchors/offsets in
            // the prefab and is left alone.
            RectTransform cRt = content.rectTransform;
            cRt.anchorMin = Vector2.zero;
            cRt.anchorMax = Vector2.one;
            cRt.offsetMin = new Vector2(PAD_X, PAD_Y);
            cRt.offsetMax = new Vector2(-PAD_X, -contentInsetTop);

            // The sender name keeps its own height and vertical
            // placement — only the horizontal inset is overridden here.
            if (senderName != null)
            {
                RectTransform nRt = senderName.rectTransform;
                nRt.offsetMin = new Vector2(PAD_X, nRt.offsetMin.y);
                nRt.offsetMax = new Vector2(-PAD_X, nRt.offsetMax.y);
            }

            // In a VerticalLayoutGroup parent, setting sizeDelta.y alone is
            // overwritten on the next rebuild — the LayoutElement has to own
            // the height instead, so a past (taller) size can never stick.
            LayoutElement layout = GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.minHeight = bubbleHeight;
                layout.preferredHeight = bubbleHeight;
                layout.flexibleHeight = 0f;
            }
            else
            {
                RectTransform hostRt = (RectTransform)transform;
                // With no LayoutElement the host rect takes the height directly.
                hostRt.sizeDelta = new Vector2(hostRt.sizeDelta.x, bubbleHeight);
            }
        }
    }
}
