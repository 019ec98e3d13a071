/*
 * Lets the user pick a color from a sampled texture, adjust it with saturation and brightness
 * sliders that also drive shader parameters, or take one from recent-color and tag-color buttons.
 * InitColor reads the shader parameters and stored preferences, restores the recent list and the
 * slider positions, and then builds the tag buttons. Each sampler pick or slider change recomputes
 * the selected color through ApplyColorPatch, which repeats the shader's math on the CPU. Each
 * change then refreshes the pointer, the hex label, the preview and whether OK is available. OK
 * saves the history and slider values to PlayerPrefs, raises onColorChanged and closes the popup.
 */
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ExternalTools.Common.UI;
using App.Managers;
using System.Collections.Generic;
using System;
using LangManager = ExternalTools.LangManager;

namespace App.Popups
{
    public class PopupColorPicker : Popup
    {
        [Header("PopupColorPicker")]
        [SerializeField] Button                _okButton;
        [SerializeField] TextureColorSampler   _colorSampler;
        [SerializeField] SkinnedImage          _pointer;
        [SerializeField] SkinnedTMProUGUI      _colorLabel;
        [SerializeField] Slider                _colorSaturation;
        [SerializeField] Slider                _colorBrightness;
        /// <summary>
        /// Buttons for recent colors. InitColor shows one button per stored history entry, in
        /// order, and hides the rest.
        /// </summary>
        [SerializeField] List<ColorPickerColorButton> _colorButtons;

        // Tags section (auto-populated from the user tags group)
        [SerializeField] Transform                _tagColorButtonRoot;
        /// <summary>
        /// One copy is instantiated under _tagColorButtonRoot for each distinct tag color. The
        /// section stays empty when either reference is unassigned.
        /// </summary>
        [SerializeField] ColorPickerColorButton   _tagColorButtonPrefab;

        [Header("Validation — couleur trop claire interdite")]
        [SerializeField] TextMeshProUGUI _previewLabel; // label d'avertissement (affiché seulement si trop clair)
        

        public UnityEvent<Color> onColorChanged;

        /// <summary>
        /// _rawImageColor is the unpatched sampled color, _tintColor is the grey tint set by the
        /// brightness slider, and _selectedColor is the patched result that OK reports.
        /// </summary>
        private Color _rawImageColor = Color.white;
        private Color _tintColor     = Color.white;
        private Color _selectedColor = Color.white;

        /// <summary>
        /// These defaults hold only until InitColor overwrites them with the material's _TargetS,
        /// _TargetV and _WhiteMix.
        /// </summary>
        private float _targetS    = 0.25f;
        private float _targetV    = 0.95f;
        private float _whiteMix   = 0.25f;
        private float _saturation;
        private float _brightness;

        /// <summary>
        /// Recent colors, newest first, loaded from and saved to the "color_picker_colors"
        /// preference. Stays null until a list is loaded or OK is pressed.
        /// </summary>
        private List<ColorData> _lastColors;
        /// <summary>
        /// Set when the current color came from a history or tag button; any sampler pick or slider
        /// move clears it. OnOkClicked appends a history entry only when this is null, so choosing
        /// a stored color again does not duplicate it.
        /// </summary>
        private ColorData _currentColorData;

        private readonly List<ColorPickerColorButton> _tagColorButtons = new List<ColorPickerColorButton>();

        /// <summary>
        /// Holds one color together with the slider values (s, l) and pointer position (x, y) it
        /// was chosen with, so a history click can restore the whole picker state. It is serialized
        /// as a dictionary with single-letter keys.
        /// </summary>
        public class ColorData
        {
            public float r;
            public float g;
            public float b;
            public float s;
            public float l;
            public float x;
            public float y;

            public Color color
            {
                get
                {
                    return new Color(r, g, b);
                }
            }

            public ColorData()
            {
            }

            /// <summary>
            /// A missing key reads as 0, so an entry without r, g and b loads as black.
            /// </summary>
            public ColorData(Dictionary<string, object> dic)
            {
                r = DicTools.GetValueFloat(dic, "r", 0f);
                g = DicTools.GetValueFloat(dic, "g", 0f);
                b = DicTools.GetValueFloat(dic, "b", 0f);
                s = DicTools.GetValueFloat(dic, "s", 0f);
                l = DicTools.GetValueFloat(dic, "l", 0f);
                x = DicTools.GetValueFloat(dic, "x", 0f);
                y = DicTools.GetValueFloat(dic, "y", 0f);
            }

            public Dictionary<string, object> GetDataAsDic()
            {
                return new Dictionary<string, object>
                {
                    ["r"] = r,
                    ["g"] = g,
                    ["b"] = b,
                    ["s"] = s,
                    ["l"] = l,
                    ["x"] = x,
                    ["y"] = y
                };
            }
        }

        public void InitColor(Color color)
        {
            // The material values are only fallbacks. Brightness is read from the red channel
            // because the tint is always grey.
            Material materialForRendering = _colorSampler.rawImage.materialForRendering;
            _saturation = materialForRendering.GetFloat("_Pastel");
            _brightness = _colorSampler.rawImage.color.r;

            // Lit les params du shader pour pouvoir réappliquer le patch après chaque pick
            _targetS  = materialForRendering.GetFloat("_TargetS");
            _targetV  = materialForRendering.GetFloat("_TargetV");
            _whiteMix = materialForRendering.GetFloat("_WhiteMix");

            _rawImageColor = color;
            _selectedColor = color;

            _colorSampler.preview.color = color;
            UpdatePointerSkin(Color.white);
            UpdateColorHexLabel(_selectedColor);

            // Stored preferences, when present, override the values just read from the material.
            _saturation = PlayerPrefs.GetFloat("color_picker_saturation", _saturation);
            _brightness = PlayerPrefs.GetFloat("color_picker_brightness", _brightness);

            string @string = PlayerPrefs.GetString("color_picker_colors", null);
            // Input that is not a non-empty JSON list leaves _lastColors as it was.
            if (!string.IsNullOrEmpty(@string) && JSON.Deserialize(@string) is List<object> list && list.Count > 0)
            {
                _lastColors = new List<ColorData>();
                foreach (object item in list)
                {
                    ColorData colorData = new ColorData(item as Dictionary<string, object>);
                    _lastColors.Add(colorData);
                }
            }

            // The sliders run from 0 to 1, while saturation runs from 0 to 0.5 and brightness from
            // 0.25 to 1. For example, brightness 0.625 puts its slider at 0.5.
            // SetValueWithoutNotify keeps the change handlers from firing and clearing
            // _currentColorData.
            _colorSaturation.SetValueWithoutNotify(Mathf.InverseLerp(0f, 0.5f, _saturation));
            _colorBrightness.SetValueWithoutNotify(Mathf.InverseLerp(0.25f, 1f, _brightness));

            // Le slider sature/lumi a un effet côté shader; on l'appuie tout de suite pour
            // que la position du curseur soit cohérente avec les couleurs affichées.
            _colorSampler.rawImage.materialForRendering.SetFloat("_Pastel", _saturation);
            _tintColor = new Color(_brightness, _brightness, _brightness);
            _colorSampler.rawImage.color = _tintColor;

            for (int i = 0; i < _colorButtons.Count; i++)
            {
                if (_lastColors != null && i < _lastColors.Count)
                {
                    _colorButtons[i].Init(_lastColors[i], OnColorClicked, null);
                    _colorButtons[i].gameObject.SetActive(true);

                    // An exact match with the requested color restores that entry's sliders and
                    // pointer and marks it as current. If several entries match, the last one
                    // wins.
                    if (_lastColors[i].color == color)
                        OnColorClicked(_lastColors[i]);
                }
                else
                {
                    _colorButtons[i].gameObject.SetActive(false);
                }
            }

            PopulateTagColors();
            RefreshValidity();
        }

        private void PopulateTagColors()
        {
            // Removes the buttons left by an earlier InitColor, so opening the popup again does
            // not stack duplicates.
            foreach (ColorPickerColorButton tagButton in _tagColorButtons)
                if (tagButton != null)
                    Destroy(tagButton.gameObject);
            _tagColorButtons.Clear();

            if (_tagColorButtonRoot == null || _tagColorButtonPrefab == null) return;

            UserTags userTags = AppManager.instance.userManager.tags;
            if (userTags == null || userTags.tagList == null) return;

            // Deduplicate: one button per unique color, label = first tag that uses it
            Dictionary<int, string> seenColors = new Dictionary<int, string>();
            foreach (UserTags.Tag tag in userTags.tagList)
            {
                // Packs the 8-bit channels into one int, so tags whose colors round to the same
                // bytes share a single button. For example, (1, 0.5, 0) gives 255<<16 | 128<<8 | 0
                // = 16744448.
                int key = Mathf.RoundToInt(tag.color.r * 255) << 16
                        | Mathf.RoundToInt(tag.color.g * 255) << 8
                        | Mathf.RoundToInt(tag.color.b * 255);
                if (!seenColors.ContainsKey(key))
                {
                    seenColors[key] = tag.label;

                    // Tag entries carry only RGB; s, l, x and y stay 0.
                    ColorData colorData = new ColorData
                    {
                        r = tag.color.r,
                        g = tag.color.g,
                        b = tag.color.b,
                    };

                    ColorPickerColorButton btn = Instantiate(_tagColorButtonPrefab, _tagColorButtonRoot);
                    btn.Init(colorData, OnTagColorClicked, tag.label);
                    _tagColorButtons.Add(btn);
                }
            }
        }

        /// <summary>
        /// Unlike OnColorClicked, this leaves the sliders, shader, pointer and _rawImageColor as
        /// they are and only shows the tag color. Because _currentColorData is set, OK will not add
        /// this color to the history.
        /// </summary>
        private void OnTagColorClicked(ColorData colorData)
        {
            _currentColorData = colorData;
            _selectedColor = colorData.color;
            UpdateDisplayFromSelectedColor();
        }

        /// <summary>
        /// Restores the full state saved with the entry: s and l go to the sliders, shader and tint
        /// exactly as in InitColor, and the pointer moves back to its saved spot. _selectedColor is
        /// the stored color itself and is not run through ApplyColorPatch again.
        /// </summary>
        private void OnColorClicked(ColorData colorData)
        {
            _currentColorData = colorData;
            _selectedColor = colorData.color;
            _rawImageColor = colorData.color;
            _saturation = colorData.s;
            _brightness = colorData.l;
            _colorSaturation.SetValueWithoutNotify(Mathf.InverseLerp(0f, 0.5f, _saturation));
            _colorBrightness.SetValueWithoutNotify(Mathf.InverseLerp(0.25f, 1f, _brightness));
            _colorSampler.rawImage.materialForRendering.SetFloat("_Pastel", _saturation);
            _tintColor = new Color(_brightness, _brightness, _brightness);
            _colorSampler.rawImage.color = _tintColor;
            _pointer.rectTransform.anchoredPosition = new Vector2(colorData.x, colorData.y);
            UpdateDisplayFromSelectedColor();
        }

        /// <summary>
        /// Each listener added here is removed in OnDestroy.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _okButton.onClick.AddListener(OnOkClicked);
            _colorSampler.OnPicked += OnColorPicked;
            _colorSaturation.onValueChanged.AddListener(OnSaturationChanged);
            _colorBrightness.onValueChanged.AddListener(OnBrightnessChanged);
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _colorSampler.OnPicked -= OnColorPicked;
            _colorSaturation.onValueChanged.RemoveListener(OnSaturationChanged);
            _colorBrightness.onValueChanged.RemoveListener(OnBrightnessChanged);
            onColorChanged = null;
            base.OnDestroy();
        }

        private void OnOkClicked()
        {
            if (_lastColors == null)
                _lastColors = new List<ColorData>();

            // Only colors that were freshly picked or adjusted are recorded. Inserting at 0 and
            // then trimming keeps a five-entry list at five: the insert makes six, and index 5,
            // the oldest, is removed.
            if (_currentColorData == null)
            {
                ColorData newColorData = new ColorData();
                newColorData.r = _selectedColor.r;
                newColorData.g = _selectedColor.g;
                newColorData.b = _selectedColor.b;
                newColorData.s = _saturation;
                newColorData.l = _brightness;
                newColorData.x = _pointer.rectTransform.anchoredPosition.x;
                newColorData.y = _pointer.rectTransform.anchoredPosition.y;
                _lastColors.Insert(0, newColorData);
                if (_lastColors.Count == 6)
                    _lastColors.RemoveAt(5);
            }

            List<object> list = new List<object>();
            foreach (ColorData item in _lastColors)
                list.Add(item.GetDataAsDic());

            string value = JSON.Serialize(list, false);
            // Runs even when nothing was added, so the slider values persist on every OK.
            PlayerPrefs.SetString("color_picker_colors", value);
            PlayerPrefs.SetFloat("color_picker_saturation", _saturation);
            PlayerPrefs.SetFloat("color_picker_brightness", _brightness);
            PlayerPrefsExt.SetDirty();

            onColorChanged?.Invoke(_selectedColor);
            ClosePopup();
        }

        private void OnColorPicked(Color color, string hex)
        {
            // A sampler pick is a new color, so the link to any stored entry is dropped before
            // recomputing.
            _currentColorData = null;
            _rawImageColor = color;
            UpdateSelectedColor();
        }

        private void OnSaturationChanged(float ratio)
        {
            // Maps the slider ratio to the pastel amount; a ratio of 0.5 gives 0.25. The value is
            // written to the shader so the displayed texture and the computed color use the same
            // amount.
            _saturation = Mathf.Lerp(0f, 0.5f, ratio);
            _colorSampler.rawImage.materialForRendering.SetFloat("_Pastel", _saturation);
            _currentColorData = null;
            UpdateSelectedColor();
        }

        private void OnBrightnessChanged(float ratio)
        {
            // A ratio of 0.5 gives 0.625. The grey tint multiplies the sampled color both on
            // screen and in ApplyColorPatch.
            _brightness = Mathf.Lerp(0.25f, 1f, ratio);
            _tintColor = new Color(_brightness, _brightness, _brightness);
            _colorSampler.rawImage.color = _tintColor;
            _currentColorData = null;
            UpdateSelectedColor();
        }

        private void UpdateSelectedColor()
        {
            // Recomputes from the raw sample on every call, so repeated slider moves do not stack
            // the patch.
            _selectedColor = ApplyColorPatch(_rawImageColor, _tintColor, _saturation, _targetS, _targetV, _whiteMix);
            UpdateDisplayFromSelectedColor();
        }

        /// <summary>
        /// Shared refresh used by picks, slider moves and button clicks, so the pointer, label,
        /// preview and OK state always follow _selectedColor.
        /// </summary>
        private void UpdateDisplayFromSelectedColor()
        {
            UpdatePointerSkin(_selectedColor);
            UpdateColorHexLabel(_selectedColor);
            if (_colorSampler.preview != null)
                _colorSampler.preview.color = _selectedColor;
            RefreshValidity();
        }

        /// <summary>
        /// Bloque OK (et masque le label) quand la couleur sélectionnée est trop claire
        /// pour ressortir sur un fond blanc — cf. UtilsColor.IsTooLightForChart.
        /// </summary>
        private void RefreshValidity()
        {
            // Runs after every color change, so OK's state always matches the current selection.
            bool tooLight = UtilsColor.IsTooLightForChart(_selectedColor);
            if (_okButton != null) _okButton.interactable = !tooLight;
            if (_previewLabel != null)
            {
                _previewLabel.gameObject.SetActive(tooLight);
                if (tooLight)
                    _previewLabel.text = LangManager.L.Get("PopupColorPicker_TooLightWarning");
            }
        }

        private void UpdatePointerSkin(Color color)
        {
            // Uses the same 0.4 darkness threshold as the hex label, so the pointer and the label
            // switch skins together.
            _pointer.skin = color.IsDark(0.4f) ? UISkinDefinition.SkinColorDefinitions.BOLD : UISkinDefinition.SkinColorDefinitions.DARK;
        }

        private void UpdateColorHexLabel(Color color)
        {
            _colorLabel.text = UtilsColor.ToHTML(color);
            _colorLabel.skin = color.IsDark(0.4f) ? UISkinDefinition.SkinColorDefinitions.BOLD : UISkinDefinition.SkinColorDefinitions.DARK;
        }

        /// <summary>
        /// Isomorphe à la chaîne GRAB de PastelTintPatch.shader :
        /// linear(raw * tint) → RGB↔HSV → lerp(channel, target, pastel) → HSV↔RGB
        /// → lerp(result, white, pastel*whiteMix) → gamma.
        /// </summary>
        public static Color ApplyColorPatch(
            Color sampledTexColor,
            Color uiTint,
            float pastel,
            float targetS,
            float targetV,
            float whiteMix)
        {
            // Multiplies the raw color by the tint. When pastel is about 0, this product is
            // returned unchanged in gamma space; for example, raw (1,0,0) with tint 0.5 gives
            // (0.5,0,0).
            Color c = sampledTexColor * uiTint;
            if (pastel <= 0.0001f) return c;

            // The HSV adjustment works on linear values. LerpUnclamped lets a pastel above 1
            // overshoot the targets instead of stopping at them.
            Color linear = c.linear;
            Vector3 hsv = RGBToHSV(new Vector3(linear.r, linear.g, linear.b));
            hsv.y = Mathf.LerpUnclamped(hsv.y, targetS, pastel);
            hsv.z = Mathf.LerpUnclamped(hsv.z, targetV, pastel);

            Vector3 rgb = HSVToRGB(hsv);

            // For example, pastel 0.25 with whiteMix 0.25 moves the color 0.0625 of the way toward
            // white. The alpha comes from the tinted input.
            float whiteBlend = pastel * whiteMix;
            rgb = Vector3.LerpUnclamped(rgb, Vector3.one, whiteBlend);

            Color linearRes = new Color(rgb.x, rgb.y, rgb.z, c.a);
            return linearRes.gamma;
        }

        /// <summary>
        /// These repeat the shader functions frac and saturate, so the CPU result follows the GPU
        /// math.
        /// </summary>
        private static float Frac(float x)     => x - Mathf.Floor(x);
        private static float Saturate(float x) => Mathf.Clamp01(x);

        /// <summary>
        /// Converts without branches: 0/1 selectors fed into Lerp choose the channels in place of
        /// if statements. Tracing pure red (1,0,0): sel=1 and sel2=1, so Q=(1,0,0,0), d=1, h=0,
        /// sat=1 and val=1. The epsilons keep black from dividing by zero: for (0,0,0), d=0 and the
        /// saturation comes out 0.
        /// </summary>
        public static Vector3 RGBToHSV(Vector3 c)
        {
            float r = 0f, g = -1f / 3f, b = 2f / 3f;
            float sel = c.y >= c.z ? 1f : 0f;
            float P_x = Mathf.Lerp(c.z, c.y, sel);
            float P_y = Mathf.Lerp(c.y, c.z, sel);
            float P_z = Mathf.Lerp(-1f, r, sel);
            float P_w = Mathf.Lerp(b, g, sel);

            float sel2 = c.x >= P_x ? 1f : 0f;
            float Q_x = Mathf.Lerp(P_x, c.x, sel2);
            float Q_y = Mathf.Lerp(P_y, P_y, sel2);
            float Q_z = Mathf.Lerp(P_w, P_z, sel2);
            float Q_w = Mathf.Lerp(c.x, P_x, sel2);

            float d = Q_x - Mathf.Min(Q_w, Q_y);
            float h = Mathf.Abs(Q_z + (Q_w - Q_y) / (6f * d + 1e-10f));
            float sat = d / (Q_x + 1e-10f);
            float val = Q_x;
            return new Vector3(h, sat, val);
        }

        /// <summary>
        /// Tracing h=0 with s=1: kRGB=(0,2/3,1/3), p=(-3,1,-1), the clamped ramps give (1,0,0), and
        /// the result is (v,0,0). With s=0 the result is grey (v,v,v). The cubic x*x*(3-2x) smooths
        /// each hue ramp, so hues between the primaries differ from those of a plain linear-ramp
        /// conversion.
        /// </summary>
        public static Vector3 HSVToRGB(Vector3 hsv)
        {
            float h = hsv.x, s = hsv.y, v = hsv.z;
            Vector3 kRGB = new Vector3(h + 0f, h + 2f / 3f, h + 1f / 3f);
            Vector3 p = new Vector3(Frac(kRGB.x) * 6f - 3f, Frac(kRGB.y) * 6f - 3f, Frac(kRGB.z) * 6f - 3f);
            Vector3 rgb = new Vector3(
                Saturate(Mathf.Abs(p.x) - 1f),
                Saturate(Mathf.Abs(p.y) - 1f),
                Saturate(Mathf.Abs(p.z) - 1f));
            rgb = new Vector3(
                rgb.x * rgb.x * (3f - 2f * rgb.x),
                rgb.y * rgb.y * (3f - 2f * rgb.y),
                rgb.z * rgb.z * (3f - 2f * rgb.z));
            return v * (Vector3.one + (rgb - Vector3.one) * s);
        }
    }
}
