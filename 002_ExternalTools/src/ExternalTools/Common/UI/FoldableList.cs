/*
 * Folds and unfolds a list by animating its LayoutElement's preferredHeight between a folded
 * height and that height plus the container's height. An optional mask height, arrow rotation and
 * background color follow the same eased curve. SetOpen starts a coroutine that calls listeners,
 * disables the nearest ComplexLayout on this object or a parent plus all ComplexLayouts in
 * children, waits a frame, and interpolates to the targets. It then calls listeners again and
 * re-enables those layouts. After an open completes, Update keeps the height tracking the
 * container every frame, and ImmediateSetOpenState cancels any running fold and snaps to an end
 * state.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools.Common.Animation;
using ExternalTools.Common.Tools;
using UnityEngine;
using UnityEngine.UI;

namespace ExternalTools.Common.UI
{
    /// <summary>
    /// Mono behaviour to fold a list
    /// </summary>
    [RequireComponent(typeof(LayoutElement))]
    public class FoldableList : MonoBehaviour
    {

        public interface IListener
        {
            /// <summary>
            /// Called before fold animation occurs. If animated, you have time to do your stuffs within the animation
            /// </summary>
            /// <param name="list">The list being animated</param>
            /// <param name="opening">Is the list opening or closing ?</param>
            void OnPreFoldAnimation(FoldableList list, bool opening);
            /// <summary>
            /// Called after fold animation occurs.
            /// </summary>
            /// <param name="list">The list being animated</param>
            /// <param name="open">Is the list opening or closing ?</param>
            void OnPostFoldAnimation(FoldableList list, bool open);
        }

        /// <summary>
        /// Fold durations in seconds, divided by normalizedSpeed; a speed of 2 makes opening take
        /// 0.25 s.
        /// </summary>
        public const float FOLD_ANIMATION_SPEED_OPEN = .5f;
        public const float FOLD_ANIMATION_SPEED_CLOSE = .4f;
        /// <summary>
        /// Size in pixel the list has when fully folded
        /// </summary>
        private float _foldedHeight;
        /// <summary>
        /// Layout element
        /// </summary>
        private LayoutElement _layoutElement;
        /// <summary>
        /// _folded is the target state, set as soon as a fold starts; _fullyOpen is set after an
        /// open fold completes, by a snap or by a non-animated SetOpen, and lets Update track the
        /// container height.
        /// </summary>
        private bool _folded = true;
        private bool _fullyOpen = false;
        
        [Header("References")]
        [Tooltip("the container that will be resized")]
        public RectTransform listContainer;
        [Tooltip("the mask that will be resized")]
        public RectTransform listMask;
        [Tooltip("should we add some additional space when unfolding?")]
        public float unfoldedAdditionalHeight = 0;
        [Tooltip("the background to recolor")]
        public Image bkg = null;

        public InterfaceDelegate<IListener> listeners = new InterfaceDelegate<IListener>();
        public bool disableContainerWhenClosed = true;
        [Tooltip("The multiplicator of the animation speed")]
        public float normalizedSpeed = 1f;

        public RectTransform foldArrow;
        public float foldArrowOpenRotation = 0;
        public float foldArrowClosedRotation = 90;

        private Coroutine _foldingCoroutine;
        /// <summary>
        /// Holds the layouts the running fold switched off, so ImmediateSetOpenState can re-enable
        /// them if it cancels the coroutine.
        /// </summary>
        private List<ComplexLayout> _disabledLayouts;
        /// <summary>
        /// Is the list open ?
        /// </summary>
        public bool isOpen { get { return !_folded; } }
        
        private void Awake()
        {
            _layoutElement = GetComponent<LayoutElement>();
            // _folded starts true, so the height present at Awake is taken as the folded height.
            _foldedHeight = _layoutElement.preferredHeight;
            if(disableContainerWhenClosed)
                listContainer.gameObject.SetActive(isOpen);
        }

        /// <summary>
        /// Set the fold state
        /// </summary>
        /// <param name="open">should it be open or closed</param>
        /// <param name="animated">should it animates or should it snap</param>
        public void SetOpen(bool open, bool animated)
        {
            // A fold starts only when the request changes state (open == _folded); a repeated
            // request leaves a running animation alone.
            if (_foldingCoroutine != null && open == _folded)
                StopCoroutine(_foldingCoroutine);

            // StartCoroutine cannot run on an inactive object, so this check stops the call while
            // inactive and the fold state stays unchanged.
            if (open == _folded && this.gameObject.activeInHierarchy)
                _foldingCoroutine = StartCoroutine(SetFoldedCoroutine(!open, animated));

            // A snap request sets _fullyOpen right away, even when no coroutine was started.
            if(animated == false)
                _fullyOpen = open;
            
        }
        /// <summary>
        /// Set the fold state
        /// </summary>
        /// <param name="open">should it be open or closed</param>
        public void SetOpen(bool open)
        {
            SetOpen(open, true);
        }

        /// <summary>
        /// switch open state. If closed, it will switch to open, and vice et versa.
        /// </summary>
        public void SwitchOpen()
        {
            SetOpen(!isOpen);
        }

        /// <summary>
        /// While fully open, the height follows the container's current size each frame, so content
        /// added after opening grows the list; the mask and arrow are held at their open values
        /// too.
        /// </summary>
        void Update()
        {
            if (_fullyOpen)
            {
                float containerHeight = listContainer.sizeDelta.y; 

                // Example: folded height 40, container 200 and unfoldedAdditionalHeight 10 give
                // 200 + 40 + 20 = 260.
                _layoutElement.preferredHeight = containerHeight + _foldedHeight + unfoldedAdditionalHeight * 2f;
                if (listMask)
                    listMask.sizeDelta = new Vector2(listMask.sizeDelta.x, containerHeight + unfoldedAdditionalHeight * 2f);

                if (foldArrow)
                {
                    foldArrow.transform.localRotation = Quaternion.Euler(new Vector3(
                        foldArrow.transform.localRotation.eulerAngles.x,
                        foldArrow.transform.localRotation.eulerAngles.y,
                        foldArrowOpenRotation));
                }
            }
        }

        IEnumerator SetFoldedCoroutine(bool folded, bool animated)
        {
            // The code up to the first yield runs inside StartCoroutine, so the state change and
            // pre-fold listener calls happen before SetOpen returns.
            _fullyOpen = false;
            _folded = folded;

            // Opening activates the container before listeners run and before the target height is
            // read.
            if (!folded && disableContainerWhenClosed)
                listContainer.gameObject.SetActive(true);

            for (var i = 0; i < listeners.Count; ++i)            
                listeners[i].OnPreFoldAnimation(this, !folded);
            
            // Layouts stay off for the whole animation and are recorded so the end of the
            // coroutine or ImmediateSetOpenState can turn them back on.
            List<ComplexLayout> disabledLayouts = _disabledLayouts = new List<ComplexLayout>();
            var myComplexLayout = gameObject.GetComponentInParent<ComplexLayout>();
            if (myComplexLayout)
            {
                myComplexLayout.enabled = false;
                disabledLayouts.Add(myComplexLayout);
            }

            var childrenLayout = gameObject.GetComponentsInChildren<ComplexLayout>();
            foreach(var l in childrenLayout)
            {
                l.enabled = false;
                disabledLayouts.Add(l);
            }

            // Start and end values are sampled one frame later.
            yield return null;
            
            float layoutStartHeight = _layoutElement.preferredHeight;
            float layoutEndHeight = _folded ? _foldedHeight : _foldedHeight + listContainer.sizeDelta.y + unfoldedAdditionalHeight * 2f;

            float foldStartRotation = 0f;
            float foldEndRotation = 0f;
            if (foldArrow)
            {
                foldStartRotation = foldArrow.transform.localRotation.eulerAngles.z;
                foldEndRotation = _folded ? foldArrowClosedRotation : foldArrowOpenRotation;
            }

            float maskStartHeight = 0f;
            float maskEndHeight = 0f;
            if (listMask != null)
            {
                maskStartHeight = listMask.sizeDelta.y;
                maskEndHeight = _folded ? 0f : listContainer.sizeDelta.y + unfoldedAdditionalHeight * 2f;
            }

            float startTime = Time.time;
            // A non-animated fold gets endTime 0, so the loop is skipped and the end values apply
            // at once.
            float endTime = animated ? Time.time + (_folded ? FOLD_ANIMATION_SPEED_CLOSE : FOLD_ANIMATION_SPEED_OPEN) / normalizedSpeed : 0;

            Color startColor = Color.white;
            Color endColor = Color.white;
            if(bkg != null)
            {
                startColor = bkg.color;
                endColor = _folded ? UISkinManager.currentModel.GetColor(UISkinDefinition.SkinColorDefinitions.White_100) :  UISkinManager.currentModel.GetColor(UISkinDefinition.SkinColorDefinitions.Bkg);
            }
            

            AnimationCurve curve = CurveDatabase.GetStaticAnimation(CurveDatabase.AnimationCurveEnum.easeInOutSine);
            float per = 0f;
            while (Time.time < endTime)
            {
                // Elapsed time is normalized to 0..1 and shaped by an ease-in-out sine curve;
                // height, arrow, mask and color all lerp by this same factor.
                per = curve.Evaluate(Mathf.InverseLerp(startTime, endTime, Time.time));

                _layoutElement.preferredHeight = Mathf.Lerp(layoutStartHeight, layoutEndHeight, per);
                if (foldArrow)
                {
                    foldArrow.transform.localRotation = Quaternion.Euler(new Vector3(
                        foldArrow.transform.localRotation.eulerAngles.x,
                        foldArrow.transform.localRotation.eulerAngles.y, 
                        Mathf.Lerp(foldStartRotation, foldEndRotation, per)));
                }
                if(listMask)
                    listMask.sizeDelta = new Vector2(listMask.sizeDelta.x, Mathf.Lerp(maskStartHeight, maskEndHeight, per));
                if(bkg)
                    bkg.color = Color.Lerp(startColor, endColor, per);
                yield return null;
            }

            // End values are set after the loop because the last frame's factor can stop short of
            // 1.
            _layoutElement.preferredHeight = layoutEndHeight;
            if (foldArrow)
            {
                foldArrow.transform.localRotation = Quaternion.Euler(new Vector3(
                    foldArrow.transform.localRotation.eulerAngles.x,
                    foldArrow.transform.localRotation.eulerAngles.y,
                    foldEndRotation));
            }
            if(listMask)
                listMask.sizeDelta = new Vector2(listMask.sizeDelta.x, maskEndHeight);
            if(bkg)
                bkg.color = endColor;

            // Post-fold listeners run before the container is hidden and the layouts are
            // re-enabled.
            for (var i = 0; i < listeners.Count; ++i)
                listeners[i].OnPostFoldAnimation(this, !folded);

            if (!_folded)
                _fullyOpen = true;
            else
                listContainer.gameObject.SetActive(!disableContainerWhenClosed);

            foreach (var l in disabledLayouts)
                l.enabled = true;
            _disabledLayouts = null;
        }

        /// <summary>
        /// Snaps to the end state with no animation and no listener calls; unlike the coroutine, it
        /// resets the background to white instead of a skin color.
        /// </summary>
        public void ImmediateSetOpenState(bool open)
        {
            if (_foldingCoroutine != null)
                StopCoroutine(_foldingCoroutine);
            if (_disabledLayouts != null)
            {
                foreach (var l in _disabledLayouts)
                    l.enabled = true;
                _disabledLayouts = null;
            }

            _folded = !open;
            _fullyOpen = open;

            _layoutElement.preferredHeight = _folded ? _foldedHeight : _foldedHeight + listContainer.sizeDelta.y + unfoldedAdditionalHeight * 2f;

            if(foldArrow)
            {
                float foldEndRotation = _folded ? foldArrowClosedRotation : foldArrowOpenRotation;
                foldArrow.transform.localRotation = Quaternion.Euler(new Vector3(
                    foldArrow.transform.localRotation.eulerAngles.x,
                    foldArrow.transform.localRotation.eulerAngles.y,
                    foldEndRotation));
            }

            if (listMask)
            {
                var maskEndHeight = _folded ? 0f : listContainer.sizeDelta.y + unfoldedAdditionalHeight * 2f;
                listMask.sizeDelta = new Vector2(listMask.sizeDelta.x, maskEndHeight);
            }

            if (bkg)
                bkg.color = Color.white;

            if (disableContainerWhenClosed)
                listContainer.gameObject.SetActive(!_folded);
            else
                listContainer.gameObject.SetActive(true);
        }
    }
}
