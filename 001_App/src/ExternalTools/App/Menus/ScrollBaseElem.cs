/*
 * Shows one IScrollElem as a button with a label, an optional icon, a skinned background and an
 * add icon, and reports clicks to the callback given in InitElem. Selection only changes skins:
 * the label and icon switch between two fixed colors, and the background switches between the two
 * colors set by SetBkgSkin. While the item is locked, SetSelected is ignored, so it keeps its
 * current selection.
 */
using ExternalTools.Common.UI;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ExternalTools.App.Menus
{

    public class ScrollBaseElem : MonoBehaviour
    {
        [SerializeField] private Image                      _icon;
        [SerializeField] private TextMeshProUGUI            _label;
        [SerializeField] private SkinnedImage               _bkg;
        [SerializeField] private Button                     _button;
        [SerializeField] private GameObject                 _iconRoot;
        [SerializeField] private GameObject                 _addIcon;
        private System.Action<ScrollBaseElem>               _onClickAction;
        private                  bool                           _isSelected;
        private                  bool                           _isLocked;
        /// <summary>
        /// Background color when selected; _bkgSkinNotSelected keeps the enum's default value until
        /// SetBkgSkin runs.
        /// </summary>
        private                  UISkinDefinition.SkinColorDefinitions _bkgSkinSelected = UISkinDefinition.SkinColorDefinitions.SECONDARY_45;
        private                  UISkinDefinition.SkinColorDefinitions _bkgSkinNotSelected;
        private IScrollElem _elem;

        /// <summary>
        /// Reads _elem, so it is valid only after InitElem.
        /// </summary>
        public string     id => _elem.id;
        public bool       isSelected => _isSelected;
        public bool       isLocked => _isLocked;
        public IScrollElem elem => _elem;

        public virtual void InitElem(IScrollElem elem, System.Action<ScrollBaseElem> onClickAction = null)
        {
            _elem           = elem;
            _label.text     = elem.label;
            _icon.sprite    = elem.sprite;
            // The icon container is hidden when the data has no sprite.
            _iconRoot.SetActive(elem.sprite != null);
            _onClickAction  = onClickAction;
            // Applies the not-selected skins at once, so a new item starts with consistent colors.
            SetSelected(false);
            ShowAddIcon(false);
        }

        public virtual void ShowAddIcon(bool showAddIcon)
        {
            _addIcon.SetActive(showAddIcon);
        }

        public virtual void SetBkgSkin(UISkinDefinition.SkinColorDefinitions selected, UISkinDefinition.SkinColorDefinitions notSelected)
        {
            // The colors are only stored here; the background changes at the next SetSelected
            // call.
            _bkgSkinSelected    = selected;
            _bkgSkinNotSelected = notSelected;
        }

        public virtual void SetSelected(bool selected)
        {
            // A locked item keeps both its selection flag and its skins.
            if(_isLocked) return;
            _isSelected = selected;
            _label.GetComponent<SkinnedTMProUGUI>().skin = selected ? UISkinDefinition.SkinColorDefinitions.ON_SECONDARY_45 : UISkinDefinition.SkinColorDefinitions.ON_SECONDARY;
            _icon.GetComponent<SkinnedImage>().skin      = selected ? UISkinDefinition.SkinColorDefinitions.ON_SECONDARY_45 : UISkinDefinition.SkinColorDefinitions.ON_SECONDARY;
            _bkg.skin                                    = selected ? _bkgSkinSelected : _bkgSkinNotSelected;
        }

        public virtual void SetLocked(bool locked)
        {
            _isLocked = locked;
        }
        
        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
        
        protected virtual void Awake()
        {
            // Added here and removed in OnDestroy, so each instance registers its listener exactly
            // once.
            _button.onClick.AddListener(OnButtonClicked);
        }

        protected virtual void OnDestroy()
        {
            _button.onClick.RemoveListener(OnButtonClicked);
        }

        protected virtual void OnButtonClicked()
        {
            // Does nothing when no callback was given.
            _onClickAction?.Invoke(this);
        }
    } // class ScrollBaseElem

} // namespace ExternalTools.App.Menus
