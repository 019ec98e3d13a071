/*
 * Shows or hides a sub-box by moving one LayoutElement's preferred height between zero and the
 * summed height of the listed child elements, and turns an arrow to match. Expand and Retract jump
 * straight to a state, while OnClickRetractableBox runs a timed coroutine in either direction.
 * m_enumCurrent holds the running animation; Update keeps an expanded box in step with its content
 * only while it is null, and every entry point stops it before doing anything else.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace App.Views {

    [RequireComponent(typeof(RectTransform))]
    public class RetractableCategory : MonoBehaviour {

        /// <summary>
        /// Zero is allowed: both coroutines then skip their loops and snap to the final state, with
        /// no division by zero.
        /// </summary>
        [Range(0.0f, 10.0f)]
        [SerializeField] private float animationDuration = 0.5f;

        [SerializeField] private float ArrowRotationExpanded = 90.0f;

        [SerializeField] private float ArrowRotationRetracted = 0.0f;

        [Header("RetractableCategory")]
        [SerializeField] private LayoutElement m_subBoxElement = null;
        [SerializeField] private RectTransform ArrowCategory = null;
        [Tooltip("Put all the Layout Elements that drive the SubBox")]
        [SerializeField] private List<LayoutElement> layoutElements = new List<LayoutElement>();
        [SerializeField] private List<RectTransform> rtElements = new List<RectTransform>();

        #region Private Params
        /// <summary>
        /// Non-null only while a show or hide coroutine runs; each coroutine clears it when it
        /// finishes.
        /// </summary>
        private IEnumerator m_enumCurrent = null;
        /// <summary>
        /// Set at the start of an animation, not its end, so it already names the state being moved
        /// toward.
        /// </summary>
        private bool m_retracted = false;
        private float m_layoutHeight = 0.0f;
        private bool m_canEdit = true;
        #endregion
        #region Public Methods
        /// <summary>
        /// When false, the arrow is deactivated and clicks are ignored, but Expand and Retract
        /// still work.
        /// </summary>
        public void SetEditable(bool canEdit) {
            m_canEdit = canEdit;
            ArrowCategory.gameObject.SetActive(canEdit);
        }
        public void Expand() {
            if (m_enumCurrent != null)
                StopCoroutine(m_enumCurrent);
            m_enumCurrent = null;

            m_subBoxElement.preferredHeight = GetLayoutHeight();
            ArrowCategory.localRotation = Quaternion.Euler(0, 0, ArrowRotationExpanded);
            m_retracted = false;
        }
        public void Retract() {
            if (m_enumCurrent != null)
                StopCoroutine(m_enumCurrent);
            m_enumCurrent = null;

            m_subBoxElement.preferredHeight = 0;
            ArrowCategory.localRotation = Quaternion.Euler(0, 0, ArrowRotationRetracted);
            m_retracted = true;
        }
        #endregion
        #region MonoBehaviour API
        /// <summary>
        /// Acts only if an animation was cut off, and then completes it instantly toward the state
        /// m_retracted already holds.
        /// </summary>
        private void OnDisable() {
            if (m_enumCurrent == null)
                return;

            StopCoroutine(m_enumCurrent);
            m_enumCurrent = null;

            m_subBoxElement.preferredHeight = m_retracted ? 0 : GetLayoutHeight();
            ArrowCategory.localRotation = Quaternion.Euler(0, 0, m_retracted ? ArrowRotationRetracted : ArrowRotationExpanded);
        }
        private void Update() {
            m_layoutHeight = GetLayoutHeight();
            // A retracted box has height 0 and is left alone; an idle expanded box follows its
            // content, growing from 200 to 260 when a 60-high child becomes active.
            if (m_subBoxElement.preferredHeight > 0 && m_layoutHeight != m_subBoxElement.preferredHeight && m_enumCurrent == null)
                m_subBoxElement.preferredHeight = m_layoutHeight;
        }
        #endregion

        #region Private Methods

        private IEnumerator ShowPanelEnum() {
            // The target is the height from the last Update, and the box grows linearly from 0.
            // With duration 0.5 and target 200, after 0.1 seconds the coefficient is 0.2, the
            // height 40 and the arrow 18 degrees, using the default angles of 0 and 90.
            float target = m_layoutHeight;

            float m_nbTimer = 0f;
            float m_fCoef = 0f;

            m_retracted = false;
            m_subBoxElement.preferredHeight = 0;
            while (m_nbTimer < animationDuration) {
                m_nbTimer += Time.deltaTime;

                m_fCoef = m_nbTimer / animationDuration;

                m_subBoxElement.preferredHeight = Mathf.Clamp(m_fCoef * target, 0.0f, target);
                float curAngle = Mathf.Lerp(ArrowRotationRetracted, ArrowRotationExpanded, m_fCoef);
                ArrowCategory.localRotation = Quaternion.Euler(0, 0, curAngle);
                yield return null;
            }

            // Exact end values are set after the loop, and clearing m_enumCurrent hands height
            // tracking back to Update.
            ArrowCategory.localRotation = Quaternion.Euler(0, 0, ArrowRotationExpanded);
            m_subBoxElement.preferredHeight = target;
            m_enumCurrent = null;
        }

        private IEnumerator HidePanelEnum() {
            float target = m_layoutHeight;
            // Runs the same ramp backwards from full height. Each animation starts from its own
            // end state, not from the current height.
            float m_nbTimer = animationDuration;
            float m_fCoef = 1.0f;

            m_retracted = true;
            m_subBoxElement.preferredHeight = target;
            while (m_nbTimer > 0) {
                m_nbTimer -= Time.deltaTime;

                m_fCoef = m_nbTimer / animationDuration;

                m_subBoxElement.preferredHeight = Mathf.Clamp(m_fCoef * target, 0.0f, target);
                float curAngle = Mathf.Lerp(ArrowRotationRetracted, ArrowRotationExpanded, m_fCoef);
                ArrowCategory.localRotation = Quaternion.Euler(0, 0, curAngle);
                yield return null;
            }

            ArrowCategory.localRotation = Quaternion.Euler(0, 0, ArrowRotationRetracted);
            m_subBoxElement.preferredHeight = 0;
            m_enumCurrent = null;
        }

        /// <summary>
        /// Adds the preferred heights of active, enabled LayoutElements to the rect heights of
        /// RectTransforms active in the hierarchy; elements of 40 and 60 plus a 100-high rect give
        /// 200.
        /// </summary>
        private float GetLayoutHeight() {
            float layoutHeight = 0.0f;
            if (layoutElements != null)
                for (int i = layoutElements.Count - 1; i >= 0; i--)
                    if (layoutElements[i].isActiveAndEnabled)
                        layoutHeight += layoutElements[i].preferredHeight;
            if (rtElements != null)
                for (int i = rtElements.Count - 1; i >= 0; i--)
                    if (rtElements[i].gameObject.activeInHierarchy)
                        layoutHeight += rtElements[i].rect.height;
            return layoutHeight;
        }

        #endregion

        #region Events Methods
        public void OnClickRetractableBox() {
            if (!m_canEdit)
                return;
            if (m_enumCurrent != null)
                StopCoroutine(m_enumCurrent);
            // m_retracted picks the direction, so a click during an animation reverses it.
            m_enumCurrent = m_retracted ? ShowPanelEnum() : HidePanelEnum();
            StartCoroutine(m_enumCurrent);
        }
        #endregion

    }
}
