/*
 * Settings screen for one detector at a time, either noise or bright light, chosen by _kind. The
 * kind also picks the PlayerPrefs keys, the explanation texts and the running detector to update.
 * Awake localizes the labels, sets the slider ranges and subscribes the handlers. Start then loads
 * stored values into the sliders without firing events. After that, each slider change is written
 * to PlayerPrefs, PlayerPrefsExt.SetDirty is called and the value goes straight to the detector.
 * Duration is counted in 10-second units and capped at period × 6, since a period of N minutes
 * holds 6N such units.
 */
using App.Managers;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// 検知対象（騒音 / 眩しい光）の設定メニュー。
/// 「対象」「検知範囲（分単位）」「検知時間（10秒 = 1 単位）」を調整する
/// 汎用メニュー。Kind に応じて説明キー・保存先 PlayerPrefs キー・適用先の検知器を切り替える。
/// </summary>
namespace App.Menus
{
    public class MenuDetectionSettings : Menu
    {
        /// <summary>設定対象の検知器種別。対象に応じて参照するキーが切り替わる。</summary>
        public enum Kind
        {
            Noise,
            Light
        }

        [Header("MenuDetectionSettings")]
        [SerializeField]
        Kind _kind;  // どちらの検知器を設定するか
        [SerializeField]
        TextMeshProUGUI _titleLabel;  // 「対象」（タイトル）
        [SerializeField]
        Slider _periodSlider;  // 検知範囲（分単位）
        [SerializeField]
        TextMeshProUGUI _periodLabel;
        [SerializeField]
        TextMeshProUGUI _periodExplain;    // 検知範囲の説明（Kind で入れ替える）
        [SerializeField]
        Slider _durationSlider;  // 検知継続時間（10秒単位）
        [SerializeField]
        TextMeshProUGUI _durationLabel;
        [SerializeField]
        TextMeshProUGUI _durationExplain;  // 検知時間の説明（Kind で入れ替える）
        [SerializeField]
        Button _resetButton;  // 標準を入れ直すボタン
        [SerializeField]
        TextMeshProUGUI _resetLabel;  // ボタンのラベル

        MenuWidget_Top _top;

        const int PERIOD_DEFAULT = 2;     // 標準：2分
        /// <summary>
        /// The default is 6 units × 10 s = 60 s.
        /// </summary>
        const int DURATION_DEFAULT = 6;   // 標準：1分
        const string TITLE_KEY = "MenuDetectionSettings_Title";  // Kind 共通の「対象」ラベル

        /// <summary>
        /// These hold the current values shown by the sliders and labels, and they are what gets
        /// saved and sent to the detector.
        /// </summary>
        int _period = PERIOD_DEFAULT;
        int _duration = DURATION_DEFAULT;

        // キーは Kind で切り替える。
        string PeriodKey => _kind == Kind.Noise ? "noise_period" : "bright_light_period";
        string DurationKey => _kind == Kind.Noise ? "noise_duration" : "bright_light_duration";
        string PeriodExplainKey => _kind == Kind.Noise ? "MenuNoiseSettings_Period_Explain" : "MenuLightSettings_Period_Explain";
        string DurationExplainKey => _kind == Kind.Noise ? "MenuNoiseSettings_Duration_Explain" : "MenuLightSettings_Duration_Explain";

        protected override void Awake()
        {
            base.Awake();
            // Passing true also finds the widget on an inactive child object.
            _top = this.GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null)
                _top.onBackClicked += OnBackClicked;

            // 言語は Awake で入れる。
            if (_titleLabel != null) _titleLabel.text = ExternalTools.LangManager.L.Get(TITLE_KEY);
            if (_periodExplain != null) _periodExplain.text = ExternalTools.LangManager.L.Get(PeriodExplainKey);
            if (_durationExplain != null) _durationExplain.text = ExternalTools.LangManager.L.Get(DurationExplainKey);
            if (_resetLabel != null) _resetLabel.text = ExternalTools.LangManager.L.Get("MenuDetectionSettings_Reset");

            if (_periodSlider != null)
            {
                _periodSlider.wholeNumbers = true;
                // The 1–10 minute range matches the clamp applied to stored values in
                // LoadFromPrefs.
                _periodSlider.minValue = 1;
                _periodSlider.maxValue = 10;
                _periodSlider.onValueChanged.AddListener(OnPeriodChanged);
            }
            if (_durationSlider != null)
            {
                _durationSlider.wholeNumbers = true;
                _durationSlider.minValue = 1;
                // No maximum is set here, because the duration limit depends on the period and is
                // set in LoadFromPrefs and OnPeriodChanged.
                _durationSlider.onValueChanged.AddListener(OnDurationChanged);
            }
            if (_resetButton != null)
                _resetButton.onClick.AddListener(OnResetClicked);
        }

        protected override void OnDestroy()
        {
            if (_top != null)
                _top.onBackClicked -= OnBackClicked;
            if (_periodSlider != null)
                _periodSlider.onValueChanged.RemoveListener(OnPeriodChanged);
            if (_durationSlider != null)
                _durationSlider.onValueChanged.RemoveListener(OnDurationChanged);
            if (_resetButton != null)
                _resetButton.onClick.RemoveListener(OnResetClicked);
            // Listeners are removed before the base cleanup so no handler runs on a destroyed
            // menu.
            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            // Loading happens in Start, after Awake has set up the sliders, so the stored values
            // meet the right ranges.
            LoadFromPrefs();
        }

        void OnBackClicked()
        {
            Back();
        }

        void LoadFromPrefs()
        {
            // Stored values out of range are corrected, for example 15 becomes 10 and 0 becomes 1.
            // Duration has no upper clamp here; it is capped only when placed on the slider.
            _period = Mathf.Clamp(PlayerPrefs.GetInt(PeriodKey, PERIOD_DEFAULT), 1, 10);
            _duration = Mathf.Max(1, PlayerPrefs.GetInt(DurationKey, DURATION_DEFAULT));

            // 値が上限で切られないよう、slider は先に Max を決める。
            if (_durationSlider != null)
                _durationSlider.maxValue = _period * 6;
            if (_periodSlider != null)
                _periodSlider.SetValueWithoutNotify(_period);
            if (_durationSlider != null)
                _durationSlider.SetValueWithoutNotify(Mathf.Min(_duration, _period * 6));

            UpdatePeriodLabel();
            UpdateDurationLabel();
        }

        void OnPeriodChanged(float v)
        {
            // Sliders report floats even with wholeNumbers set, so the value is rounded to an int.
            _period = Mathf.RoundToInt(v);
            // 検知範囲を縮めたとき、範囲を超える継続時間は計測できないので継続時間の上限に合わせる
            if (_durationSlider != null)
            {
                _durationSlider.maxValue = _period * 6;
                // Example: lowering the period to 3 sets the limit to 18, so a duration of 24 (4m)
                // becomes 18 (3m). Because the slider is updated without notify, OnDurationChanged
                // does not run, and the saving and applying are done here instead.
                _duration = Mathf.Min(_duration, _period * 6);
                _durationSlider.SetValueWithoutNotify(_duration);
                PlayerPrefs.SetInt(DurationKey, _duration);
                ApplyDurationToDetector(_duration);
            }
            UpdatePeriodLabel();
            UpdateDurationLabel();
            PlayerPrefs.SetInt(PeriodKey, _period);
            // This is called once, after both keys may have been written.
            PlayerPrefsExt.SetDirty();
            // 実行中の該当検知器にも即座に適用する。
            ApplyPeriodToDetector(_period);
        }

        void OnDurationChanged(float v)
        {
            _duration = Mathf.RoundToInt(v);
            UpdateDurationLabel();
            PlayerPrefs.SetInt(DurationKey, _duration);
            PlayerPrefsExt.SetDirty();
            ApplyDurationToDetector(_duration);  // 実行中の検知器にも即座に適用する
        }

        void OnResetClicked()
        {
            // スライダの値を標準に戻すだけで、上のイベントに乗って表示と保存が一貫して更新される
            if (_periodSlider != null) _periodSlider.value = PERIOD_DEFAULT;
            if (_durationSlider != null) _durationSlider.value = DURATION_DEFAULT;
        }

        void UpdatePeriodLabel()
        {
            if (_periodLabel == null) return;
            _periodLabel.text = $"{ExternalTools.LangManager.L.Get("MenuDetectionSettings_Period")} {_period}m";
        }

        void UpdateDurationLabel()
        {
            if (_durationLabel == null) return;
            // Worked examples: 9 units gives 1m30s, 6 units gives 1m, and 3 units gives 30s.
            int min = _duration / 6;
            int sec = (_duration % 6) * 10;
            string time = min > 0
                ? (sec > 0 ? $"{min}m{sec:00}s" : $"{min}m")
                : $"{sec}s";
            _durationLabel.text = $"{ExternalTools.LangManager.L.Get("MenuDetectionSettings_Duration")} {time}";
        }

        /// <summary>設定値をノイズ / 光の検知器に即座に反映する（検知器が無ければ何もしない）。</summary>
        void ApplyPeriodToDetector(int period)
        {
            if (_kind == Kind.Noise) AppManager.instance.noiseDetector?.SetPeriod(period);
            else AppManager.instance.brightLightDetector?.SetPeriod(period);
        }

        void ApplyDurationToDetector(int duration)
        {
            // The duration is passed in 10-second units, exactly as the slider holds it.
            if (_kind == Kind.Noise) AppManager.instance.noiseDetector?.SetDuration(duration);
            else AppManager.instance.brightLightDetector?.SetDuration(duration);
        }
    }
}
