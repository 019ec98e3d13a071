/*
 * Lets the user preview and choose a UI skin, and choose how dark mode is decided, applying each
 * change live to UISkinManager.currentModel. Start snapshots the current model, auto mode and
 * manual dark flag, sets the three mode toggles, and builds a tile for each skin that is not
 * another skin's dark variant. Tile and mode changes resolve the selected entry's light or dark
 * model through SkinAutoManager. Validate stores only the selected id in the "ui_skin" preference,
 * while the close button or a background click restores the snapshot.
 */
using System.Collections.Generic;
using App.Managers;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupSkins : Popup
    {
        [Header("PopupSkins - Data")]
        [SerializeField] SkinListAssets _skinList;
        [SerializeField] SkinTileView _tilePrefab;
        [SerializeField] ToggleGroup _toggleGroup;
        [SerializeField] Transform _tilesParent;
        [SerializeField] Button _validateButton;

        [Header("PopupSkins - Auto Mode")]
        [SerializeField] Toggle _toggleSystem;
        [SerializeField] Toggle _toggleTime;
        [SerializeField] Toggle _toggleManual;
        [SerializeField] Toggle _toggleDarkMode;
        [SerializeField] GameObject _darkModeToggleRoot;

        protected override void Awake()
        {
            base.Awake();

            _validateButton.onClick.AddListener(OnValidateClicked);

            if (_toggleSystem != null)
            {
                // Each listener acts only when its toggle turns on, so the off notification from
                // the toggle being left does nothing.
                _toggleSystem.onValueChanged.AddListener(v =>
                {
                    if (v)
                        OnAutoModeChanged(SkinAutoManager.AutoMode.SystemDark);
                });
            }

            if (_toggleTime != null)
            {
                _toggleTime.onValueChanged.AddListener(v =>
                {
                    if (v)
                        OnAutoModeChanged(SkinAutoManager.AutoMode.TimeBased);
                });
            }

            if (_toggleManual != null)
            {
                _toggleManual.onValueChanged.AddListener(v =>
                {
                    if (v)
                        OnAutoModeChanged(SkinAutoManager.AutoMode.None);
                });
            }

            if (_toggleDarkMode != null)
                _toggleDarkMode.onValueChanged.AddListener(OnDarkModeToggleChanged);
        }

        protected override void OnDestroy()
        {
            _validateButton.onClick.RemoveListener(OnValidateClicked);
            // RemoveAllListeners is needed here because the lambdas added in Awake cannot be
            // removed by reference.
            _toggleSystem?.onValueChanged.RemoveAllListeners();
            _toggleTime?.onValueChanged.RemoveAllListeners();
            _toggleManual?.onValueChanged.RemoveAllListeners();
            _toggleDarkMode?.onValueChanged.RemoveAllListeners();

            base.OnDestroy();
        }

        void Start()
        {
            // The snapshot is taken before any toggle or tile has changed anything, so
            // RestorePreviousSkin can undo everything previewed in this popup.
            _previousModel = UISkinManager.currentModel;
            _previousAutoMode = SkinAutoManager.GetAutoMode();
            _previousManualDark = SkinAutoManager.GetManualDarkMode();

            InitAutoModeToggles();
            BuildTiles();
        }

        void InitAutoModeToggles()
        {
            var current = SkinAutoManager.GetAutoMode();

            // SetIsOnWithoutNotify sets the initial states without firing the listeners, so
            // opening the popup neither calls OnAutoModeChanged nor changes the skin.
            _toggleSystem?.SetIsOnWithoutNotify(current == SkinAutoManager.AutoMode.SystemDark);
            _toggleTime?.SetIsOnWithoutNotify(current == SkinAutoManager.AutoMode.TimeBased);
            _toggleManual?.SetIsOnWithoutNotify(current == SkinAutoManager.AutoMode.None);

            // The manual dark toggle applies only when the mode is None, so its root is shown only
            // then.
            bool showDarkToggle = current == SkinAutoManager.AutoMode.None;
            _darkModeToggleRoot?.SetActive(showDarkToggle);

            if (showDarkToggle)
                _toggleDarkMode?.SetIsOnWithoutNotify(SkinAutoManager.GetManualDarkMode());
        }

        void OnAutoModeChanged(SkinAutoManager.AutoMode mode)
        {
            // Capture l'état actuel avant de changer le mode (pour préserver le dark si on tombe en manuel)
            bool wasDark = SkinAutoManager.ShouldUseDarkMode(SkinAutoManager.GetAutoMode(), nightStartHour: 20, nightEndHour: 8);

            SkinAutoManager.SetAutoMode(mode);

            bool showDarkToggle = mode == SkinAutoManager.AutoMode.None;
            _darkModeToggleRoot?.SetActive(showDarkToggle);

            if (showDarkToggle)
            {
                // En manuel, le toggle dark prend la valeur actuelle pour éviter un saut visuel
                SkinAutoManager.SetManualDarkMode(wasDark);
                _toggleDarkMode?.SetIsOnWithoutNotify(wasDark);
            }
            else
            {
                // When switching to an automatic mode, the dark choice is recomputed from the new
                // mode, so the resolved skin follows the new rule rather than the state being
                // left.
                wasDark = SkinAutoManager.ShouldUseDarkMode(mode, nightStartHour: 20, nightEndHour: 8);
            }

            // With no tile selected, only the stored mode changes and the current model stays as
            // it is.
            if (_selectedEntry == null)
                return;

            var resolved = SkinAutoManager.ResolveSkin(_skinList, _selectedEntry.id, wasDark);
            // This handler has no fallback to the entry's own model: if resolution returns null,
            // the current model is kept.
            if (resolved != null)
                UISkinManager.currentModel = resolved;
        }

        void OnDarkModeToggleChanged(bool isOn)
        {
            SkinAutoManager.SetManualDarkMode(isOn);

            if (_selectedEntry == null)
                return;

            // When no skin resolves for the chosen dark state, the entry's own model is applied
            // instead.
            UISkinManager.currentModel = SkinAutoManager.ResolveSkin(_skinList, _selectedEntry.id, isOn)
                ?? _selectedEntry.model;
        }

        void BuildTiles()
        {
            if (_skinList == null || _tilePrefab == null)
                return;

            // The saved id decides which tile starts selected. When no id is saved, the tile whose
            // model equals the current model is selected instead.
            string savedId = PlayerPrefs.GetString("ui_skin", string.Empty);

            // Ids dont un autre thème a l'identité en tant que darkVariantId
            var excludedInTiles = new HashSet<string>();
            // This first pass collects every id named as some entry's darkVariantId, so the second
            // pass can skip those entries. Example: with entry A (darkVariantId "B") and entry B,
            // only A gets a tile.
            foreach (var entry in _skinList.skins)
            {
                if (!string.IsNullOrEmpty(entry.darkVariantId))
                    excludedInTiles.Add(entry.darkVariantId);
            }

            // Crée la tile pour chaque entrée non cachée en tant que dark variant d'un autre thème
            foreach (var entry in _skinList.skins)
            {
                if (!excludedInTiles.Contains(entry.id))
                    CreateTile(entry, _tilesParent, savedId);
            }
        }

        void CreateTile(SkinListAssets.SkinEntry entry, Transform parent, string savedId)
        {
            var tile = Instantiate(_tilePrefab, parent);
            // The added LayoutElement gives each tile a preferred height of 80 in the parent's
            // layout.
            tile.gameObject.AddComponent<LayoutElement>().preferredHeight = 80;
            tile.Init(entry, _toggleGroup);

            bool isSelected = string.IsNullOrEmpty(savedId)
                ? entry.model == UISkinManager.currentModel
                : entry.id == savedId;

            // Selection is set before the onValueChanged listener is attached below, so the
            // initial state never reaches OnTileSelected.
            tile.SetSelected(isSelected);

            // If several tiles match, the last one created becomes _selectedEntry.
            if (isSelected)
                _selectedEntry = entry;

            var capturedEntry = entry;
            tile.toggle.onValueChanged.AddListener((bool isOn) =>
            {
                if (isOn)
                    OnTileSelected(capturedEntry);
            });

            _tiles.Add(tile);
        }

        void OnTileSelected(SkinListAssets.SkinEntry entry)
        {
            _selectedEntry = entry;

            // wantDark comes from SkinAutoManager's default dark decision. If resolution returns
            // null, the entry's own model is used.
            bool wantDark = SkinAutoManager.ShouldUseDarkMode();
            UISkinManager.currentModel = SkinAutoManager.ResolveSkin(_skinList, entry.id, wantDark)
                ?? entry.model;
        }

        void OnValidateClicked()
        {
            if (_selectedEntry != null)
            {
                // Only the skin id is written here. The auto mode and manual dark flag were
                // already set as the toggles changed, and validating does not restore the
                // snapshot, so the previewed state stays.
                PlayerPrefs.SetString("ui_skin", _selectedEntry.id);
                PlayerPrefsExt.SetDirty();
            }

            ClosePopup();
        }

        protected override void OnBackgroundClicked()
        {
            RestorePreviousSkin();
            base.OnBackgroundClicked();
        }

        protected override void OnCloseClicked()
        {
            RestorePreviousSkin();
            base.OnCloseClicked();
        }

        private void RestorePreviousSkin()
        {
            // The mode and the manual flag are always set back. The model is restored only if one
            // was captured in Start.
            SkinAutoManager.SetAutoMode(_previousAutoMode);
            SkinAutoManager.SetManualDarkMode(_previousManualDark);

            if (_previousModel != null)
                UISkinManager.currentModel = _previousModel;
        }

        private SkinListAssets.SkinEntry _selectedEntry;
        private UISkinModel _previousModel;
        private SkinAutoManager.AutoMode _previousAutoMode;
        private bool _previousManualDark;
        private readonly List<SkinTileView> _tiles = new List<SkinTileView>();
    }
}
