using System;
using System.Collections;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupInfo : Popup
    {
        private const float VIDEO_BUTTON_ANIM_SECONDS = 0.25f;

        [Header("PopupInfo")]
        [SerializeField] private Button _okButton;
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _body;

        // Optional: secondary button that opens a video. Hidden by default on
        // any popup that doesn't explicitly call ShowVideoButton.
        [SerializeField] private Button _videoButton;
        [SerializeField] private TextMeshProUGUI _videoLabel;

        private Action _onVideoClicked;

        public void SetTitle(string title)
        {
            _title.text = title;
        }

        public void SetBody(string body)
        {
            _body.text = body;
        }

        public void SetBodyAlignment(TextAlignmentOptions alignment)
        {
            _body.alignment = alignment;
        }

        // label: caption on the button.
        // onClick: invoked when the user taps the button.
        // animate: when true the button plays its grow-in animation; when false it snaps visible.
        // The animation only runs while the popup is active, since coroutines can't run on an
        // inactive GO. Does nothing if the button is already visible.
        public void ShowVideoButton(string label, Action onClick, bool animate)
        {
            // The activeSelf check also keeps the first onClick and label when the method is
            // called again.
            if (_videoButton == null || _videoButton.gameObject.activeSelf)
                return;

            _onVideoClicked = onClick;
            if (_videoLabel != null)
                _videoLabel.text = label;
            _videoButton.gameObject.SetActive(true);

            // If the popup is inactive the button only snaps visible, because StartCoroutine fails
            // on an inactive object.
            if (animate && isActiveAndEnabled)
                StartCoroutine(GrowInEnum());
        }

        public override void SetClosable(bool show)
        {
            base.SetClosable(show);
            if (_okButton != null)
                _okButton.gameObject.SetActive(show);
        }

        // --------------------------------------------
        // PRIVATE
        // --------------------------------------------
        protected override void Awake()
        {
            base.Awake();
            _okButton.onClick.AddListener(OnOkClicked);
            if (_videoButton != null)
            {
                _videoButton.onClick.AddListener(OnVideoClicked);
                // Hidden at Awake so every popup starts without the video button until
                // ShowVideoButton is called.
                _videoButton.gameObject.SetActive(false);
            }
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            if (_videoButton != null)
                _videoButton.onClick.RemoveListener(OnVideoClicked);
            _onVideoClicked = null;
            base.OnDestroy();
        }

        private void OnOkClicked()
        {
            ClosePopup();
        }

        private void OnVideoClicked()
        {
            _onVideoClicked?.Invoke();
        }

        // Grows the LayoutElement height from 0 to its preferred height so the parent VLG makes
        // room, while the VLG bottom padding eases from one spacing-unit lower back to its saved
        // value and the CanvasGroup fades the button in.
        private IEnumerator GrowInEnum()
        {
            LayoutElement le = _videoButton.GetComponent<LayoutElement>();
            VerticalLayoutGroup parent = _videoButton.transform.parent != null ? _videoButton.transform.parent.GetComponent<VerticalLayoutGroup>() : null;
            // Without a LayoutElement there is no height to drive; the button stays visible at
            // full size and alpha.
            if (le == null)
                yield break;

            CanvasGroup group = _videoButton.GetComponent<CanvasGroup>();
            // A CanvasGroup is added on demand so the fade works on prefabs that lack one; it
            // stays on the button afterwards.
            if (group == null)
                group = _videoButton.gameObject.AddComponent<CanvasGroup>();

            // A zero preferred height would animate to nothing, so 120 is used as a fallback
            // target.
            float targetHeight = le.preferredHeight > 0f ? le.preferredHeight : 120f;
            float minHeight = le.minHeight;
            int baseBottom = parent != null ? parent.padding.bottom : 0;
            int spacing = parent != null ? Mathf.RoundToInt(parent.spacing) : 0;

            // Time is unscaled so the grow-in still plays while the game is paused or time-scaled;
            // with 0.25 s and 60 fps it takes about 15 frames.
            for (float t = 0f; t < VIDEO_BUTTON_ANIM_SECONDS; t += Time.unscaledDeltaTime)
            {
                // Single shared progress drives height, padding and alpha so they finish together.
                float a = Mathf.SmoothStep(0f, 1f, t / VIDEO_BUTTON_ANIM_SECONDS);
                // Padding starts one spacing below its saved value and returns to it, e.g. base 40
                // and spacing 20 give 20 at a=0, 30 at a=0.5 and 40 at the end.
                Apply(le, parent, group, targetHeight * a, baseBottom - Mathf.RoundToInt(spacing * (1f - a)), a);
                yield return null;
            }

            // The loop stops before t reaches the duration, so this final call snaps every value
            // to its exact end state.
            Apply(le, parent, group, targetHeight, baseBottom, 1f);
            // Drop the minHeight pin so future layouts (orientation change, etc.) drive height
            // from preferredHeight alone.
            le.minHeight = minHeight;
        }

        private static void Apply(LayoutElement le, VerticalLayoutGroup parent, CanvasGroup group, float height, int bottom, float alpha)
        {
            le.minHeight = height;
            le.preferredHeight = height;
            group.alpha = alpha;
            if (parent == null)
                return;
            parent.padding.bottom = bottom;
            // Marking the parent for rebuild makes the layout group reread padding and element
            // heights on the next layout pass.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)parent.transform);
        }
    }
}
