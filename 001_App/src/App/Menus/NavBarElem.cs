/*
 * Acts as one nav-bar tab button. Init gives it an id and a click callback. Before Init, and after
 * Release clears that callback, clicks do nothing. Init also binds a TextLocalisation key on the
 * label, adding the component if needed; id "Agenda" gives key "NavBar_Agenda". SetSelected
 * applies the selected or unselected skin to icon and label, and shows the label only while the
 * tab is selected.
 */
using System;
using UnityEngine;
using App.Guides;
using ExternalTools.Common.UI;
using UnityEngine.UI;
using TMPro;
using ExternalTools.LangManager;


namespace App.Menus
{
    public class NavBarElem : MonoBehaviour
    {
        [SerializeField] Button _btn;
        [SerializeField] SkinnedImage _icon;
        [SerializeField] UISkinDefinition.SkinColorDefinitions _skinSelected = UISkinDefinition.SkinColorDefinitions.NavbarIconSelected;
        [SerializeField] UISkinDefinition.SkinColorDefinitions _skinNotSelected = UISkinDefinition.SkinColorDefinitions.NavbarIconNotSelected;
        [SerializeField] SkinnedTMProUGUI _label;

        public string id { get { return _id; } }
        /// <summary>
        /// Starts empty, so before Init this tab's id fails the enum parse in NavBar and its clicks
        /// are ignored.
        /// </summary>
        string _id = string.Empty;
        Action<NavBarElem> _onClickAction;

        public void Init( string id, Action<NavBarElem> onClickAction )
        {
            _id            = id;
            _onClickAction = onClickAction;

            // Auto-bind a TextLocalisation key on the tab label so the text resolves at runtime,
            // independent of whatever glyphs/strings the prefab embeds. Safe if _label not wired.
            if ( _label != null )
            {
                var loc = _label.GetComponent<TextLocalisation>();
                // Reuses an existing TextLocalisation so repeated Init calls don't stack
                // components.
                if ( loc == null ) loc = _label.gameObject.AddComponent<TextLocalisation>();
                loc.SetId( "NavBar_" + id );
            }
        }

        public void Release()
        {
            _onClickAction = null;
        }

        public void SetSelected( bool selected )
        {
            if ( selected )
            {
                _icon.skin = _skinSelected;
                if ( _label != null )
                {
                    _label.skin = _skinSelected;
                    // Only the selected tab shows its label, which changes the tab's width; NavBar
                    // rebuilds layout before reading it.
                    _label.gameObject.SetActive( true );
                }
            }
            else
            {
                _icon.GetComponent<SkinnedImage>().skin = _skinNotSelected;
                if ( _label != null )
                {
                    _label.GetComponent<SkinnedTMProUGUI>().skin = _skinNotSelected;
                    _label.gameObject.SetActive( false );
                }
            }
        }

        private void Awake()
        {
            // Binding in Awake means the listener exists before Init; OnBtnClicked's null check
            // covers that gap.
            _btn.onClick.AddListener( OnBtnClicked );
        }

        private void OnDestroy()
        {
            _btn.onClick.RemoveListener( OnBtnClicked );
        }

        private void OnBtnClicked()
        {
            _onClickAction?.Invoke( this );
        }
    }
}
