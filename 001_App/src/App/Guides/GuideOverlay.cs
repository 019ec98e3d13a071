using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace App.Guides {
    // The tutorial overlay. It dims the screen around a hole cut over the step's targets
    // and shows a speech bubble, a character and a pointing hand. The dim is four pieces
    // laid around the hole, so whatever the hole shows stays interactive.
    public class GuideOverlay : MonoBehaviour {
        // Margin around the targets inside the hole.
        const float HOLE_PADDING = 16f;

        // Gap between the hole's edge and the bubble.
        const float BUBBLE_GAP = 32f;

        // The bubble is kept this far from the top and bottom of the screen.
        const float SCREEN_MARGIN = 48f;

        // Fade duration, in unscaled time.
        const float FADE_SECONDS = 0.2f;

        // How fast the text types out. A speed rather than a total time, so a long line is
        // not over and done before the player can read it.
        const float CHARS_PER_SECOND = 45f;

        // Where the character stands: its margin from the screen's right edge, and how far
        // it sinks below the bubble's top edge.
        const float CHARACTER_MARGIN = 0f;
        const float CHARACTER_SINK = 70f;

        // How far inside the hole the hand's tip points.
        const float HAND_TIP_INSET = 24f;

        // The overlay canvas's sorting order.
        const int SORTING_ORDER = 550;

        [SerializeField]
        RectTransform[] _dims; // top, bottom, left, right: what fills what the hole left out
        [SerializeField]
        RectTransform _frame; // the hole's outline
        [SerializeField]
        RectTransform _bubble;
        [SerializeField]
        GameObject _titleRoot;
        [SerializeField]
        TextMeshProUGUI _title;
        [SerializeField]
        TextMeshProUGUI _body;
        [SerializeField]
        Button _nextButton;
        [SerializeField]
        TextMeshProUGUI _nextLabel;
        [SerializeField]
        Button _skipButton;
        // Template for the end screen's tutorial buttons.
        [SerializeField]
        Button _tutoTemplate;

        RectTransform _root;
        CanvasGroup _group;
        RectTransform[] _targets;
        Image _holeBlocker;
        float _alphaTarget;
        Rect _hole;
        // Whether _hole is a real target rect; when not, an empty rect at the centre
        // stands in for it to anchor the bubble to.
        bool _hasHole;

        GuideHoleShape _holeShape;

        // The outline's first graphic, whose colour goes to the hole shape.
        Graphic _edge;

        // Who explains the step.
        GuideCharacter _character;
        GuideHand _hand;
        bool _handOn;
        public event System.Action onNext;
        public event System.Action onSkip;
        // Which tutorial an end screen button picks.
        public event System.Action<int> onTuto;

        public void ShowStep(string title, string text, RectTransform[] targets, string nextLabel, string skipLabel, bool blockHole, GuideCharacter.Pose pose, bool hand) {
            SetTexts(title, text, nextLabel, skipLabel);
            SetCue(pose, hand);
            // A step hides any end screen buttons left from an earlier ShowEnd.
            SetTutos(null);
            SetNextEnabled(true);
            _targets = targets;
            _holeBlocker.gameObject.SetActive(blockHole);
            Place();
            Show();
        }

        // The lesson done: no hole, a button per remaining tutorial, and the done button.
        public void ShowEnd(string title, string text, List<string> tutos, string doneLabel) {
            SetTexts(title, text, doneLabel, null);
            SetCue(GuideCharacter.Pose.Happy, hand: false);
            SetTutos(tutos);
            SetNextEnabled(true);
            // Without targets, Place finds no hole, so the whole screen is dimmed.
            _targets = null;
            Place();
            Show();
        }

        // Where the visible parts of what the step points at are now. Null keeps the
        // full-screen dim.
        public void SetTargets(RectTransform[] targets) {
            _targets = targets;
        }

        public void SetNextEnabled(bool on) {
            _nextButton.interactable = on;
        }

        // Whether the pointer was let go inside the hole this frame.
        public bool ReleasedInHole() {
            var pointer = Pointer.current;
            // Without a real hole, no release counts, even one at the centre rect.
            if (!_hasHole || pointer == null || !pointer.press.wasReleasedThisFrame) {
                return false;
            }
            Vector2 local;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, pointer.position.ReadValue(), null, out local) && _hole.Contains(local);
        }

        public void Hide() {
            _alphaTarget = 0f;
            // Raycasts are let through at once, while the alpha is still fading down.
            _group.blocksRaycasts = false;
            // This also clears the flag Place reads; the hand itself is only hidden the next time
            // Place runs.
            _handOn = false;
        }

        // Whether every target is still there and active. No targets counts as visible.
        public bool TargetsVisible() {
            if (_targets == null) {
                return true;
            }
            foreach (var target in _targets) {
                if (target == null || !target.gameObject.activeInHierarchy) {
                    return false;
                }
            }
            return true;
        }

        void Awake() {
            _root = (RectTransform)transform;
            var canvas = GetComponent<Canvas>();
            if (canvas != null) {
                // Overriding sorting lets this canvas draw above others at order 550, even when
                // nested.
                canvas.overrideSorting = true;
                canvas.sortingOrder = SORTING_ORDER;
            }
            _group = GetComponent<CanvasGroup>();
            if (_group == null) {
                _group = gameObject.AddComponent<CanvasGroup>();
            }
            // The overlay starts hidden and lets clicks through until the first Show.
            _group.alpha = 0f;
            _group.blocksRaycasts = false;

            _nextButton.onClick.AddListener(OnNextClicked);
            _skipButton.onClick.AddListener(() => onSkip?.Invoke());
            _tutoTemplate.gameObject.SetActive(false);

            _holeBlocker = new GameObject("HoleBlocker", typeof(RectTransform)).AddComponent<Image>();
            _holeBlocker.color = Color.clear;
            var holeRect = _holeBlocker.rectTransform;
            holeRect.SetParent(_root, false);
            // The blocker lies just above the outline. When active, its clear Image still takes
            // raycasts over the hole, so the targets under it cannot be used.
            holeRect.SetSiblingIndex(_frame.GetSiblingIndex() + 1);
            holeRect.anchorMin = new Vector2(0.5f, 0.5f);
            holeRect.anchorMax = new Vector2(0.5f, 0.5f);
            // SetRect relies on centre anchors and a zero pivot: it writes the rect's min corner
            // as an offset from the root's centre.
            holeRect.pivot = Vector2.zero;

            BuildCues();
        }

        void OnDestroy() {
            // Listeners are dropped so subscribers are not held by a destroyed overlay.
            onNext = null;
            onSkip = null;
            onTuto = null;
        }

        void LateUpdate() {
            // Unscaled time, so the fade still runs while Time.timeScale is 0. The alpha moves 1 /
            // 0.2 = 5 per second, so a full fade takes 0.2 s.
            _group.alpha = Mathf.MoveTowards(_group.alpha, _alphaTarget, Time.unscaledDeltaTime / FADE_SECONDS);
            // Placing every frame lets the hole follow targets that move or resize. Once the fade
            // out starts, placement and typing stop.
            if (_alphaTarget > 0f) {
                Type();
                Place();
            }
        }

        // Builds the hole shape, the hand and the character from code. The outline's own
        // graphics are hidden; the first one only lends its colour to the hole shape.
        void BuildCues() {
            _holeShape = GuideHoleShape.Create(_root, _frame.GetSiblingIndex());
            var edges = _frame.GetComponentsInChildren<Graphic>(true);
            _edge = edges.Length > 0 ? edges[0] : null;
            foreach (var edge in edges) {
                edge.canvasRenderer.SetAlpha(0f);
            }
            _hand = GuideHand.Create(_root);
            _character = GuideCharacter.Create(_root);
            // In the bubble's place among the children, so it lays under the text.
            _character.rect.SetSiblingIndex(_bubble.GetSiblingIndex());
            // Without sprites the character stays inactive. SetCue and Place check activeSelf, so
            // it then takes no pose and no space.
            _character.gameObject.SetActive(_character.hasSprites);
        }

        // Which pose the character takes, when it is shown, and whether the hand points
        // at the hole for the step just shown.
        void SetCue(GuideCharacter.Pose pose, bool hand) {
            // Poses are set only on a shown character; a hidden one keeps whatever pose it had.
            if (_character != null && _character.gameObject.activeSelf) {
                _character.SetPose(pose);
            }
            _handOn = hand;
        }

        void OnNextClicked() {
            if (Typing()) {
                // float.MaxValue keeps Typing() false for the rest of this text, so the next click
                // goes on to onNext.
                _typed = float.MaxValue;
                // int.MaxValue shows every character, whatever the text's length.
                _body.maxVisibleCharacters = int.MaxValue;
                return;
            }
            onNext?.Invoke();
        }

        // The text being typed out, and how many of its characters are shown so far.
        string _typedText;
        float _typed;

        void Type() {
            if (!Typing()) {
                return;
            }
            _typed += Time.unscaledDeltaTime * CHARS_PER_SECOND;
            // Past the text's length this switches to int.MaxValue rather than a count, so the
            // full text stays shown.
            _body.maxVisibleCharacters = _typed >= _body.text.Length ? int.MaxValue : (int)_typed;
        }

        bool Typing() {
            return _typedText != null && _typed < _body.text.Length;
        }

        void Show() {
            _alphaTarget = 1f;
            _group.blocksRaycasts = true;
        }

        void SetTexts(string title, string text, string nextLabel, string skipLabel) {
            _layoutDirty = true;
            _title.text = title;
            // No title hides the title's root, not just its text.
            (_titleRoot != null ? _titleRoot : _title.gameObject).SetActive(!string.IsNullOrEmpty(title));
            _body.text = text;
            // Showing the same text again keeps its typing progress instead of starting it over.
            if (text != _typedText) {
                _typedText = text;
                _typed = 0f;
                _body.maxVisibleCharacters = 0;
            }
            _nextButton.gameObject.SetActive(!string.IsNullOrEmpty(nextLabel));
            if (_nextLabel != null) {
                _nextLabel.text = nextLabel ?? string.Empty;
            }
            _skipButton.gameObject.SetActive(!string.IsNullOrEmpty(skipLabel));
            var skipTmp = _skipButton.GetComponentInChildren<TMP_Text>(true);
            if (skipTmp != null) {
                skipTmp.text = skipLabel ?? string.Empty;
            }
        }

        // One button per tutorial the end lesson left, placed after the template and
        // copied from it. The pool only grows; extra buttons are set aside rather than
        // destroyed.
        readonly List<Button> _tutos = new List<Button>();

        void SetTutos(List<string> titles) {
            _layoutDirty = true;
            var count = titles != null ? titles.Count : 0;
            while (_tutos.Count < count) {
                // index is a fresh local per button, so each listener reports its own position in
                // the pool.
                var index = _tutos.Count;
                var button = Object.Instantiate(_tutoTemplate, _tutoTemplate.transform.parent);
                // Buttons follow the template in pool order, so list order matches sibling order.
                button.transform.SetSiblingIndex(_tutoTemplate.transform.GetSiblingIndex() + 1 + index);
                button.onClick.AddListener(() => onTuto?.Invoke(index));
                _tutos.Add(button);
            }
            for (var i = 0; i < _tutos.Count; i++) {
                var show = i < count;
                _tutos[i].gameObject.SetActive(show);
                if (show) {
                    var tmp = _tutos[i].GetComponentInChildren<TMP_Text>(true);
                    if (tmp != null) {
                        // titles is non-null here, since show is only true when count came from
                        // it.
                        tmp.text = titles[i];
                    }
                }
            }
        }

        void Place() {
            var rect = _root.rect;
            var hasHole = TryHole(out var hole);
            if (!hasHole) {
                // A zero-size rect at the centre lets the top and bottom dims meet there and cover
                // the screen. The side pieces get zero height.
                hole = new Rect(rect.center, Vector2.zero);
            }
            _hole = hole;
            _hasHole = hasHole;

            // The top and bottom pieces span the full width; the side pieces span only the hole's
            // height, so the four never overlap.
            SetRect(_dims[0], Rect.MinMaxRect(rect.xMin, hole.yMax, rect.xMax, rect.yMax));
            SetRect(_dims[1], Rect.MinMaxRect(rect.xMin, rect.yMin, rect.xMax, hole.yMin));
            SetRect(_dims[2], Rect.MinMaxRect(rect.xMin, hole.yMin, hole.xMin, hole.yMax));
            SetRect(_dims[3], Rect.MinMaxRect(hole.xMax, hole.yMin, rect.xMax, hole.yMax));

            // The outline is off while there is no hole. The blocker is still sized, to the
            // zero-size rect.
            _frame.gameObject.SetActive(hasHole);
            if (hasHole) {
                SetRect(_frame, hole);
            }
            SetRect(_holeBlocker.rectTransform, hole);
            // The hole shape takes the dim's colour and the outline's.
            if (_holeShape != null) {
                // The first dim's colour stands for all four.
                var dims = _dims[0].GetComponent<Graphic>();
                _holeShape.Set(hole, hasHole, dims != null ? dims.color : Color.clear, _edge != null ? _edge.color : Color.clear);
            }

            // The bubble's layout is rebuilt right away when its text changed, so its
            // height is current before it is placed against the hole.
            if (_layoutDirty) {
                // Without this, the height read below could still be the one from the previous
                // text.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_bubble);
            }
            _layoutDirty = false;

            var height = _bubble.rect.height;
            var cueOn = _character != null && _character.gameObject.activeSelf;
            // The character rises SIZE.y - CHARACTER_SINK above the bubble's top, and that much is
            // added so the clamp keeps the character on screen too.
            var extent = cueOn ? height + GuideCharacter.SIZE.y - CHARACTER_SINK : height;
            var y = rect.center.y;
            var handOn = _hand != null && _handOn && hasHole;
            var handFlipped = false;
            if (hasHole) {
                var above = rect.yMax - hole.yMax;
                var below = hole.yMin - rect.yMin;
                var top = above > below;
                // The bubble goes on the side of the hole with more room. With the hand on,
                // its side follows from the room for its reach, and the gap grows by that
                // reach when needed.
                var gap = BUBBLE_GAP;
                if (handOn) {
                    var reach = GuideHand.length - HAND_TIP_INSET;
                    // The hand needs room of its reach between the hole and the screen edge. With
                    // the bubble above, the hand is flipped only when the room below is short of
                    // that reach. With the bubble below, it is flipped when the room above is at
                    // least the reach.
                    handFlipped = top ? below < reach : above >= reach;
                    // The gap grows by the reach only when handFlipped matches top. For
                    // example, with a reach of 100 the bubble sits 32 + 100 = 132 from the hole,
                    // not 32.
                    if (handFlipped == top) {
                        gap += reach;
                    }
                }
                y = top ? hole.yMax + gap + extent * 0.5f : hole.yMin - gap - extent * 0.5f;
            }
            var margin = extent * 0.5f + SCREEN_MARGIN;
            // Max keeps the upper bound from falling under the lower one on a screen shorter than
            // twice the margin. There the bubble is pinned at rect.yMin + margin rather than
            // clamped with inverted bounds.
            y = Mathf.Clamp(y, rect.yMin + margin, Mathf.Max(rect.yMin + margin, rect.yMax - margin));
            var bubbleBottom = y - extent * 0.5f;
            // extent covers the bubble plus the part of the character standing above it, and the
            // bubble fills the bottom of that span. For example, with y = 500 and extent = 300,
            // bubbleBottom is 350. A 200-high bubble then gets its centre at 450, less the rect's
            // centre, because anchored positions count from the centre.
            _bubble.anchoredPosition = new Vector2(_bubble.anchoredPosition.x, bubbleBottom + height * 0.5f - rect.center.y);
            if (cueOn) {
                // At the right edge, on the bubble's top edge, sunk by CHARACTER_SINK.
                var x = rect.xMax - CHARACTER_MARGIN - GuideCharacter.SIZE.x * 0.5f;
                _character.rect.anchoredPosition = new Vector2(x - rect.center.x, bubbleBottom + height - CHARACTER_SINK - rect.center.y);
            }
            if (handOn) {
                // The tip points just inside the hole's top or bottom edge.
                var tipY = handFlipped ? hole.yMax - HAND_TIP_INSET : hole.yMin + HAND_TIP_INSET;
                _hand.Show(new Vector2(hole.center.x, tipY) - rect.center, handFlipped);
            } else if (_hand != null) {
                _hand.Hide();
            }
        }

        // Only a changed text asks the bubble's layout to be rebuilt (see SetTexts).
        bool _layoutDirty = true;

        // The rect the targets cover, padded, in the overlay's own rect's local coordinates
        // - or false, when there are none on screen to be around.
        bool TryHole(out Rect hole) {
            hole = default;
            if (_targets == null || _targets.Length == 0) {
                return false;
            }
            // Through screen space, since the targets may be drawn in other canvases than
            // the overlay's.
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            var corners = new Vector3[4];
            var any = false;
            foreach (var target in _targets) {
                if (target == null || !target.gameObject.activeInHierarchy) {
                    continue;
                }
                var canvas = target.GetComponentInParent<Canvas>();
                if (canvas == null) {
                    continue;
                }
                var rootCanvas = canvas.rootCanvas;
                // A screen-space overlay canvas maps world to screen without a camera, so null is
                // passed for it.
                var camera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
                target.GetWorldCorners(corners);
                foreach (var corner in corners) {
                    var screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
                    Vector2 local;
                    // The overlay's own canvas is handled as screen-space overlay, so no camera is
                    // passed here, as in ReleasedInHole.
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out local)) {
                        min = Vector2.Min(min, local);
                        max = Vector2.Max(max, local);
                        any = true;
                    }
                }
            }
            if (!any) {
                return false;
            }
            // Padded, then clamped to the overlay's rect.
            var area = _root.rect;
            hole = Rect.MinMaxRect(Mathf.Max(area.xMin, min.x - HOLE_PADDING), Mathf.Max(area.yMin, min.y - HOLE_PADDING), Mathf.Min(area.xMax, max.x + HOLE_PADDING), Mathf.Min(area.yMax, max.y + HOLE_PADDING));
            // A target lying wholly off the overlay's rect clamps to zero or negative size, and
            // that counts as no hole.
            return hole.width > 0f && hole.height > 0f;
        }

        /// <summary>
        /// rt must have centre anchors and a zero pivot, like the blocker. Size is floored at zero
        /// for rects that come out inverted.
        /// </summary>
        void SetRect(RectTransform rt, Rect r) {
            var origin = _root.rect.center;
            rt.anchoredPosition = new Vector2(r.xMin - origin.x, r.yMin - origin.y);
            rt.sizeDelta = new Vector2(Mathf.Max(0f, r.width), Mathf.Max(0f, r.height));
        }
    }
}
