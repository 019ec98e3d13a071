/*
 * Edits timer preferences that are all kept in PlayerPrefs. These are a fill color stored as an
 * HTML hex string, a clockwise flag stored as "1" or "0", and two sound choices stored as clip
 * indexes, where -1 means no sound. Awake localizes labels and wires the color button and the
 * direction toggle. Start loads color and direction into the controls without raising events, then
 * builds one radio list for the final sound and one for the intermediate sound. Each list takes
 * its clips from the shared bank when it has any. Picking a radio saves the index at once and
 * previews the clip.
 */
using System;
using System.Collections.Generic;
using App.Managers;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class MenuTimeTimerSettings : Menu
    {
        [Header("MenuTimeTimerSettings")]
        [SerializeField] private TextMeshProUGUI _titleLabel;

        [SerializeField] private TextMeshProUGUI _colorLabel;
        [SerializeField] private TextMeshProUGUI _directionLabel;
        [SerializeField] private Button _colorButton;
        [SerializeField] private Image _colorSwatch;
        [SerializeField] private Toggle _directionToggle;

        [SerializeField] private SkinnedToggleRadio _soundRadioPrefab;
        [SerializeField] private AudioSource _previewSource;

        [Header("Final sound")]
        [SerializeField] private TextMeshProUGUI _finalSoundLabel;
        [SerializeField] private TextMeshProUGUI _finalSoundExplain;
        [SerializeField] private Transform _soundRadiosParent;
        [SerializeField] private ToggleGroup _soundToggleGroup;
        [SerializeField] private AudioClip[] _endSounds;

        [Header("Intermediate sound")]
        [SerializeField] private TextMeshProUGUI _intermediateSoundLabel;
        [SerializeField] private TextMeshProUGUI _intermediateSoundExplain;
        [SerializeField] private Transform _checkpointRadiosParent;
        [SerializeField] private ToggleGroup _checkpointToggleGroup;
        [SerializeField] private AudioClip[] _checkpointSounds;

        [Header("Shared bank")]
        [SerializeField] private TimerSoundBank _soundBank;

        /// <summary>
        /// Hold the radios instantiated for each list; AddRadio fills them while Start builds the
        /// lists.
        /// </summary>
        private readonly List<SkinnedToggleRadio> _soundRadios = new List<SkinnedToggleRadio>();
        private readonly List<SkinnedToggleRadio> _checkpointRadios = new List<SkinnedToggleRadio>();

        private MenuWidget_Top _top;
        /// <summary>
        /// Index of the leading no-sound radio, and also the lowest value a saved choice can keep
        /// after BuildRadios clamps it.
        /// </summary>
        private const int NONE_INDEX = -1;

        protected override void Awake()
        {
            base.Awake();

            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;

            SetLabel(_titleLabel, "MenuTimeTimerSettings_Title");
            SetLabel(_colorLabel, "MenuTimeTimerSettings_Color");
            SetLabel(_directionLabel, "MenuTimeTimerSettings_Direction");
            SetLabel(_finalSoundLabel, "MenuTimeTimerSettings_FinalSound");
            SetLabel(_finalSoundExplain, "MenuTimeTimerSettings_FinalSound_Explain");
            SetLabel(_intermediateSoundLabel, "MenuTimeTimerSettings_IntermediateSound");
            SetLabel(_intermediateSoundExplain, "MenuTimeTimerSettings_IntermediateSound_Explain");

            if (_colorButton != null)
                _colorButton.onClick.AddListener(OnColorClicked);
            if (_directionToggle != null)
                _directionToggle.onValueChanged.AddListener(OnDirectionChanged);
        }

        protected override void OnDestroy()
        {
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_colorButton != null)
                _colorButton.onClick.RemoveListener(OnColorClicked);
            if (_directionToggle != null)
                _directionToggle.onValueChanged.RemoveListener(OnDirectionChanged);
            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            // Color and direction load before the radios are built; each radio list reads its own
            // saved index inside BuildRadios.
            LoadFromPrefs();
            // These index keys must match the ones OnFinalSoundSelected and
            // OnCheckpointSoundSelected write, or the built list would not show the saved choice.
            BuildRadios(_soundRadiosParent, _soundToggleGroup, EndBank,
                "timer_end_sound_idx", _soundRadios, OnFinalSoundSelected);
            BuildRadios(_checkpointRadiosParent, _checkpointToggleGroup, CheckpointBank,
                "timer_ckpt_sound_idx", _checkpointRadios, OnCheckpointSoundSelected);
        }

        private AudioClip[] EndBank
        {
            get
            {
                // Uses the serialized _endSounds when the shared bank is missing or its endSounds
                // is null or empty. BuildRadios and Preview both read this property, so radio
                // indexes and played clips refer to the same array.
                return _soundBank != null && _soundBank.endSounds != null && _soundBank.endSounds.Length > 0
                    ? _soundBank.endSounds
                    : _endSounds;
            }
        }

        private AudioClip[] CheckpointBank
        {
            get
            {
                return _soundBank != null && _soundBank.checkpointSounds != null && _soundBank.checkpointSounds.Length > 0
                    ? _soundBank.checkpointSounds
                    : _checkpointSounds;
            }
        }

        private void OnBackClicked() => Back();

        private void SetLabel(TextMeshProUGUI label, string key)
        {
            if (label != null) label.text = ExternalTools.LangManager.L.Get(key);
        }

        private void LoadFromPrefs()
        {
            // A missing key defaults to "1", so clockwise is on until changed.
            // SetIsOnWithoutNotify keeps OnDirectionChanged from rewriting the pref during load.
            bool cw = UnityEngine.PlayerPrefs.GetString("timer_fill_cw", "1") == "1";
            if (_directionToggle != null)
                _directionToggle.SetIsOnWithoutNotify(cw);

            if (_colorSwatch != null)
            {
                string saved = UnityEngine.PlayerPrefs.GetString("timer_color", string.Empty);
                Color color;
                // The swatch keeps its inspector color when nothing is saved or the saved string
                // does not parse.
                if (!string.IsNullOrEmpty(saved) && ColorUtility.TryParseHtmlString(saved, out color))
                    _colorSwatch.color = color;
            }
        }

        /// <summary>
        /// Index -1 = « Pas de son » (radio ajoutée en tête de liste).
        /// </summary>
        private void BuildRadios(Transform parent, ToggleGroup group, AudioClip[] bank, string indexKey,
            List<SkinnedToggleRadio> store, Action<int> onSelected)
        {
            // Builds nothing when the parent, prefab or bank is missing, leaving that list empty.
            if (parent == null || _soundRadioPrefab == null || bank == null) return;

            // Clamped down to the none slot so a stored mute choice stays mute.
            int stored = PlayerPrefs.GetInt(indexKey, 0);
            // With 3 clips, a stored 5 becomes 2 and a stored -4 becomes -1, and the corrected
            // value is written back. With an empty bank both bounds are -1, so any stored value
            // becomes none. A missing key gives 0, the first clip.
            int saved = Mathf.Clamp(stored, NONE_INDEX, bank.Length - 1);
            if (saved != stored)
            {
                PlayerPrefs.SetInt(indexKey, saved);
                ExternalTools.Common.Tools.PlayerPrefsExt.SetDirty();
            }

            // The none radio is always created first, ahead of the clip radios, and starts on only
            // when the saved index is negative.
            AddRadio(parent, group, store, ExternalTools.LangManager.L.Get("MenuTimeTimerSettings_NoSound"),
                saved < 0, NONE_INDEX, onSelected);

            // The option text is the localized format filled with i + 1, so clip 0 is shown as 1
            // while its stored index stays 0.
            for (int i = 0; i < bank.Length; i++)
                AddRadio(parent, group, store,
                    string.Format(ExternalTools.LangManager.L.Get("MenuTimeTimerSettings_SoundOption"), i + 1),
                    i == saved, i, onSelected);
        }

        private void AddRadio(Transform parent, ToggleGroup group, List<SkinnedToggleRadio> store,
            string label, bool on, int index, Action<int> onSelected)
        {
            SkinnedToggleRadio radio = Instantiate(_soundRadioPrefab, parent);

            if (radio.label != null) radio.label.text = label;

            if (radio.toggle != null)
            {
                // The initial state is set without notification and the listener is added only
                // afterwards, so building a list neither saves a pref nor plays a preview.
                radio.toggle.SetIsOnWithoutNotify(on);
                if (group != null) radio.toggle.group = group;
                int captured = index;
                radio.toggle.onValueChanged.AddListener(isOn =>
                {
                    // Only the radio turning on reports its index; radios switched off by the
                    // ToggleGroup raise isOn false and are ignored.
                    if (isOn) onSelected(captured);
                });
            }

            store.Add(radio);
        }

        private void OnColorClicked()
        {
            var picker = AppManager.instance.popupManager
                .OpenPopup<PopupColorPicker>(PopupManager.PopupId.ColorPicker);
            // Nothing further happens if the popup manager returns no picker.
            if (picker == null) return;

            // The picker starts from white unless a saved color string is present.
            Color current = Color.white;
            string stored = UnityEngine.PlayerPrefs.GetString("timer_color", string.Empty);
            if (!string.IsNullOrEmpty(stored))
                ColorUtility.TryParseHtmlString(stored, out current);

            picker.InitColor(current);
            // Color changes from the picker go to OnColorPicked, which updates the swatch and
            // saves the color.
            picker.onColorChanged.AddListener(OnColorPicked);
        }

        private void OnColorPicked(Color color)
        {
            if (_colorSwatch != null) _colorSwatch.color = color;
            // Stored as "#" followed by RGB hex, which drops alpha. LoadFromPrefs and
            // OnColorClicked parse this same form, and Save is called at once so the choice
            // persists.
            UnityEngine.PlayerPrefs.SetString("timer_color", "#" + ColorUtility.ToHtmlStringRGB(color));
            UnityEngine.PlayerPrefs.Save();
        }

        private void OnDirectionChanged(bool clockwise)
        {
            UnityEngine.PlayerPrefs.SetString("timer_fill_cw", clockwise ? "1" : "0");
            UnityEngine.PlayerPrefs.Save();
        }

        private void OnFinalSoundSelected(int index)
        {
            UnityEngine.PlayerPrefs.SetInt("timer_end_sound_idx", index);
            UnityEngine.PlayerPrefs.Save();
            // The preview reads the same bank property that built the radios, so the index points
            // at the clip the user picked.
            Preview(EndBank, index);
        }

        private void OnCheckpointSoundSelected(int index)
        {
            UnityEngine.PlayerPrefs.SetInt("timer_ckpt_sound_idx", index);
            UnityEngine.PlayerPrefs.Save();
            Preview(CheckpointBank, index);
        }

        private void Preview(AudioClip[] bank, int index)
        {
            if (_previewSource == null) return;
            // Any playing preview is stopped first, so picking the none radio (-1) or an
            // out-of-range index leaves the source silent.
            _previewSource.Stop();
            if (bank == null || index < 0 || index >= bank.Length || bank[index] == null) return;
            // The timer channel's volume is applied to the preview source before each clip is
            // played.
            AudioVolumes.Apply(_previewSource, AudioVolumes.Channel.Timer, 1f);
            _previewSource.PlayOneShot(bank[index]);
        }
    }
}
