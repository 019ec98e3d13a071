/*
 * Lifts an input field's root RectTransform out of its layout into an anchor on this popup and
 * slides the visual block so it sits on top of the mobile keyboard. FocusInputField must run
 * first: it saves the root's parent, sibling index and transform values, leaves a clone in the old
 * slot, and hooks the field's end-edit, submit and deselect events. Update polls
 * MobileKeyboardWatcher.Height each frame and eases _visualTr toward the keyboard top. Once
 * editing ends and the keyboard height reads zero, UnfocusInputField puts the root back and the
 * popup closes; copy or paste cancels that pending close.
 */
using System.Collections;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupInputField : Popup
    {
        [Header("PopupInputField")]
        [Header(" - Buttons")]
        [SerializeField] private Button _copyButton;
        [SerializeField] private Button _pasteButton;
        [Header(" - Transforms")]
        [SerializeField] private Transform _anchorTr;
        [SerializeField] private RectTransform _visualTr;
        [Header(" - GameObjects")]
        [SerializeField] private GameObject _copyPasteButtonsGO;

        public UnityEvent onPopupClosed;

        private Vector3 _originPosition = Vector3.zero;
        private Vector3 _originScale = Vector3.zero;
        private Quaternion _originRotation = Quaternion.identity;
        private Vector2 _originAnchorPosition = Vector2.zero;
        private Vector2 _originAnchorMin = Vector2.zero;
        private Vector2 _originAnchorMax = Vector2.zero;
        private Vector2 _originOffsetMin = Vector2.zero;
        private Vector2 _originOffsetMax = Vector2.zero;
        private RectTransform _rootRT;
        private Transform _originParent;
        private int _originChildIdx;
        private RectTransform _copyRT;
        private TMP_InputField _inputField;
        private float _targetHeight = 0f;
        private float _currentHeight = 0f;
        private bool _needToReachTarget = false;
        /// <summary>
        /// Set by the first end-edit, submit or deselect event, so several events in a row start
        /// only one close coroutine; only copy and paste clear it again.
        /// </summary>
        private bool _finalize;

        protected override void Awake()
        {
            base.Awake();
            _copyButton.onClick.AddListener(OnCopyClicked);
            _pasteButton.onClick.AddListener(OnPasteClicked);
        }

        protected override void OnDestroy()
        {
            _copyButton.onClick.RemoveListener(OnCopyClicked);
            _pasteButton.onClick.RemoveListener(OnPasteClicked);
            RemoveFinalizeListeners();

            // Invoked exactly once, on destruction, then cleared so listeners aren't kept alive by
            // this object.
            if (onPopupClosed != null)
                onPopupClosed?.Invoke();
            onPopupClosed = null;
            _copyRT = null;
            _rootRT = null;
            _originParent = null;
            base.OnDestroy();
        }

        public void Update()
        {
            // A new keyboard height, even mid-animation, restarts the easing toward the new
            // target.
            if (_targetHeight != MobileKeyboardWatcher.Height)
            {
                _targetHeight = MobileKeyboardWatcher.Height;
                _needToReachTarget = true;
            }

            if (_needToReachTarget)
            {
                // Exponential easing at 20 per second: from 0 toward 600 at 0.016 s per frame it
                // moves 32% of the gap, to 192, then snaps to the target once within 2 px.
                if (Mathf.Abs(_currentHeight - _targetHeight) > 2f)
                    _currentHeight = Mathf.Lerp(_currentHeight, _targetHeight, Time.deltaTime * 20f);
                else
                {
                    _currentHeight = _targetHeight;
                    _needToReachTarget = false;
                }
                Vector2 anchoredPos = _visualTr.anchoredPosition;
                anchoredPos.y = KeyboardTopAnchoredY(_currentHeight);
                _visualTr.anchoredPosition = anchoredPos;
            }
        }

        public void FocusInputField(TMP_InputField inputField, RectTransform rootRT)
        {
            _inputField = inputField;
            _rootRT = rootRT;

            // Store original transform state
            _originParent = _rootRT.parent;
            _originPosition = _rootRT.localPosition;
            _originScale = _rootRT.localScale;
            _originRotation = _rootRT.localRotation;
            _originAnchorPosition = _rootRT.anchoredPosition;
            _originAnchorMin = _rootRT.anchorMin;
            _originAnchorMax = _rootRT.anchorMax;
            _originOffsetMin = _rootRT.offsetMin;
            _originOffsetMax = _rootRT.offsetMax;
            _originChildIdx = _rootRT.GetSiblingIndex();

            // Create a copy of the root in the original parent, to avoid layout breaks
            _copyRT = Instantiate(_rootRT, _originParent);
            _copyRT.SetSiblingIndex(_originChildIdx);
            _rootRT.SetParent(_anchorTr);
            _rootRT.localPosition = Vector3.zero;
            _rootRT.localScale = Vector3.one;

            // Listeners to catch when the text field is no longer in use
            RemoveFinalizeListeners();
            _inputField.onEndEdit.AddListener(OnFinalizeInput);
            _inputField.onSubmit.AddListener(OnFinalizeInput);
            _inputField.onDeselect.AddListener(OnFinalizeInput);
        }

        public void ShowCopyPasteButton(bool show)
        {
            _copyPasteButtonsGO.SetActive(show);
        }

        private void OnFinalizeInput(string val)
        {
            if (_finalize)
                return;

            _finalize = true;
            StartCoroutine(CheckKeyboardClosingEnum());
        }

        /// <summary>
        /// Waits half a second, then polls each frame until the keyboard height is zero, so the
        /// field is moved back only after the keyboard is gone.
        /// </summary>
        private IEnumerator CheckKeyboardClosingEnum()
        {
            yield return new WaitForSeconds(0.5f);
            while (MobileKeyboardWatcher.Height > 0f)
                yield return null;

            RemoveFinalizeListeners();
            Close();
        }

        private void RemoveFinalizeListeners()
        {
            if (_inputField == null)
                return;
            _inputField.onEndEdit.RemoveListener(OnFinalizeInput);
            _inputField.onSubmit.RemoveListener(OnFinalizeInput);
            _inputField.onDeselect.RemoveListener(OnFinalizeInput);
        }

        private void Close()
        {
            UnfocusInputField();
            ClosePopup();
        }

        public void UnfocusInputField()
        {
            // _rootRT is cleared at the end, so a second call, such as from Close after a
            // background click, does nothing.
            if (_rootRT == null)
                return;

            // Remove the copy
            if (_copyRT != null)
            {
                Destroy(_copyRT.gameObject);
                _copyRT = null;
            }

            // Restore the original transform state
            _rootRT.SetParent(_originParent);
            _rootRT.localPosition = _originPosition;
            _rootRT.localScale = _originScale;
            _rootRT.localRotation = _originRotation;
            _rootRT.anchoredPosition = _originAnchorPosition;
            _rootRT.anchorMin = _originAnchorMin;
            _rootRT.anchorMax = _originAnchorMax;
            _rootRT.offsetMin = _originOffsetMin;
            _rootRT.offsetMax = _originOffsetMax;
            _rootRT.SetSiblingIndex(_originChildIdx);
            _rootRT = null;
        }

        protected override void OnBackgroundClicked()
        {
            // Put the field back before the base class closes the popup.
            UnfocusInputField();
            base.OnBackgroundClicked();
        }

        private void OnCopyClicked()
        {
            // Cancels any pending close from the deselect event, and lets the next finalize event
            // start a fresh one.
            _finalize = false;
            StopAllCoroutines();
            GUIUtility.systemCopyBuffer = _inputField.text;
        }

        private void OnPasteClicked()
        {
            _finalize = false;
            StopAllCoroutines();
            _inputField.text = GUIUtility.systemCopyBuffer;
        }

        public static Vector2 ScreenToAnchoredPosition(RectTransform fullScreenRT, Vector2 screenPoint)
        {
            Canvas canvas = fullScreenRT.GetComponentInParent<Canvas>();
            // Overlay canvases take a null camera; other modes use the canvas camera, or
            // Camera.main when it has none.
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null :
                         canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(fullScreenRT, screenPoint, cam, out Vector2 localPos);
            return localPos;
        }

        /// <summary>
        /// Turns a keyboard height in screen pixels into the anchoredPosition.y that places
        /// _visualTr's anchor point on the keyboard top.
        /// </summary>
        private float KeyboardTopAnchoredY(float keyboardHeightPx)
        {
            RectTransform parent = (RectTransform)_visualTr.parent;

            // The point at mid-width and keyboard-height pixels is the keyboard's top edge,
            // expressed in the parent's local space.
            Vector2 localAtKeyboardTop = ScreenToAnchoredPosition(parent,
                new Vector2(Screen.width * 0.5f, keyboardHeightPx));

            Rect r = parent.rect;
            // Local y of the anchor line: with rect yMin -960, height 1920 and anchorMin.y 0 this
            // is -960, so a keyboard top at local -300 gives 660.
            float parentBoundY = r.yMin + r.height * _visualTr.anchorMin.y;

            return localAtKeyboardTop.y - parentBoundY;
        }
    }
}
