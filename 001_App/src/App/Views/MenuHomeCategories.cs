/*
 * Applies a serialized default expanded state to a RetractableCategory and copies a grid's
 * preferred height onto this view's LayoutElement.
 */
using ExternalTools.Common.UI.BoxSizing;
using UnityEngine;
using UnityEngine.UI;

namespace App.Views {

    public class MenuHomeCategories : MonoBehaviour {

        [Header("CategoriesMenuMain")]
        [SerializeField] private bool ExtendedByDefault = true;

        [SerializeField] private RetractableCategory retractableCategory;
        [SerializeField] private RectTransform _content;
        [SerializeField] private BoxSizingGrid _boxSizing = null;
        [SerializeField] private BoxSizingGrid _boxSizingBkg = null;
        [SerializeField] private LayoutElement _layoutElement = null;

        public RectTransform content { get { return _content; } }
        public BoxSizingGrid boxSizing { get { return _boxSizing; } }
        public BoxSizingGrid boxSizingBkg { get { return _boxSizingBkg; } }

        #region Public Methods
        /// <summary>
        /// Subclasses may override this; the base version only applies ExtendedByDefault through
        /// SetExtended.
        /// </summary>
        public virtual void InitCategories() {
            SetExpandedRetractDefaultState();
        }

        /// <summary>
        /// Does nothing when no RetractableCategory is linked; otherwise it sets the state at once,
        /// with no animation, through Expand or Retract.
        /// </summary>
        public void SetExtended(bool extended) {
            if (retractableCategory != null) {
                if (extended)
                    retractableCategory.Expand();
                else
                    retractableCategory.Retract();
            }
        }

        /// <summary>
        /// Copies the grid's preferred height only once; nothing here tracks later changes, so call
        /// it again after the grid resizes.
        /// </summary>
        public void UpdateLayoutHeight() {
            _layoutElement.preferredHeight = _boxSizing.LayoutElement.preferredHeight;
        }
        #endregion

        #region Private Methods
        private void SetExpandedRetractDefaultState() {
            SetExtended(ExtendedByDefault);
        }
        #endregion

    }
}
