/*
 * Shows a menu with a localized title whose only action is the back button of its top widget,
 * which calls Back. The handler is attached in Awake and detached in OnDestroy.
 */
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;

namespace App.Menus
{
    public class MenuCampusAlerts : Menu
    {
        [Header("MenuCampusAlerts")]
        [SerializeField] private TextMeshProUGUI _titleLabel;

        private MenuWidget_Top _top;

        // ================================================================================
        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null) { _titleLabel.text = LangManager.L.Get("MenuCampusAlerts_Title"); }

            // The true argument also finds the top widget while it is inactive.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) { _top.onBackClicked += OnBackClicked; }
        }

        // ================================================================================
        protected override void OnDestroy()
        {
            if (_top != null) { _top.onBackClicked -= OnBackClicked; }
            base.OnDestroy();
        }

        // ================================================================================
        private void OnBackClicked() { Back(); }
    }
}
