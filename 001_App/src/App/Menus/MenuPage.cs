/*
 * Drives one page of a slider question. It shows a "question N/total" heading and reports
 * prev/next clicks through onNavigationAction. Each slider change re-styles the left, center and
 * right labels so only the side matching the answer stands out, and sets the result text. Awake
 * wires the button and slider listeners and OnDestroy removes them. InitPage must run before
 * navigation, since it stores the page number that the events carry.
 */
using System;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

namespace App.Menus
{
    /// <summary>
    /// One page of the slider question : the question label, and the input flanked by its
    /// two labels - the highlighted one idicates the current answer.
    /// </summary>
    public class MenuPage : MonoBehaviour
    {
        [SerializeField]
        TextMeshProUGUI _questionLabel;
        [SerializeField]
        Button _prevButton;
        [SerializeField]
        Button _nextButton;
        [SerializeField]
        InputQuestion _inputQuestion;
        [SerializeField]
        SkinnedTMProUGUI _leftLabel;
        [SerializeField]
        SkinnedTMProUGUI _rightLabel;
        [SerializeField]
        SkinnedTMProUGUI _centerLabel;
        [SerializeField]
        SkinnedTMProUGUI _resultLabel;

        int _numPage;
        /// <summary>
        /// Raised with this page's stored number and true for next or false for previous; the page
        /// itself never changes pages, the subscriber does.
        /// </summary>
        public event Action<int, bool> onNavigationAction;

        /// <summary>
        /// The page number is printed as given, so InitPage(2, 6) shows "&lt;localised prefix&gt;
        /// 2/6". The highlight goes back to the center label whatever the slider holds, and the
        /// result label keeps its previous text.
        /// </summary>
        public void InitPage(int numPage, int pageCount)
        {
            _numPage = numPage;
            _questionLabel.text = $"{LangManager.L.Get("MenuQuestions_NumQuestion")} {numPage}/{pageCount}";
            UpdateText(_leftLabel, false, UISkinDefinition.SkinColorDefinitions.date_picker_fields_text);
            UpdateText(_centerLabel, true, UISkinDefinition.SkinColorDefinitions.button_light_border);
            UpdateText(_rightLabel, false, UISkinDefinition.SkinColorDefinitions.button_primary_text);
        }

        void Awake()
        {
            _prevButton.onClick.AddListener(OnPrevClicked);
            _nextButton.onClick.AddListener(OnNextClicked);
            _inputQuestion.onValueChanged.AddListener(OnInputChanged);
        }

        void OnDestroy()
        {
            _prevButton.onClick.RemoveListener(OnPrevClicked);
            _nextButton.onClick.RemoveListener(OnNextClicked);
            _inputQuestion.onValueChanged.RemoveListener(OnInputChanged);
        }

        /// <summary>
        /// The value is compared with the slider's center, so exactly one label is highlighted.
        /// With a center of 3, a value of 1 highlights left, 3 highlights center and 5 highlights
        /// right.
        /// </summary>
        void OnInputChanged(int value)
        {
            float t = _inputQuestion.centerValue;
            bool isLeft = value < t;
            bool isRight = value > t;
            UpdateText(_leftLabel, isLeft, UISkinDefinition.SkinColorDefinitions.date_picker_fields_text);
            UpdateText(_centerLabel, !isLeft && !isRight, UISkinDefinition.SkinColorDefinitions.button_light_border);
            UpdateText(_rightLabel, isRight, UISkinDefinition.SkinColorDefinitions.button_primary_text);
            // The same comparisons pick the result text: below center gives the "No" key, above
            // gives "Yes", and equal gives "Center".
            if (value < t)
                _resultLabel.text = LangManager.L.Get("MenuQuestions_No");
            else if (value > t)
                _resultLabel.text = LangManager.L.Get("MenuQuestions_Yes");
            else
                _resultLabel.text = LangManager.L.Get("MenuQuestions_Center");
        }

        void OnPrevClicked()
        {
            onNavigationAction?.Invoke(_numPage, false);
        }

        void OnNextClicked()
        {
            onNavigationAction?.Invoke(_numPage, true);
        }

        /// <summary>
        /// Null labels are skipped, so a page may leave any of the three unassigned. A highlighted
        /// label becomes bold at size 52 with the given skin; otherwise it is normal at size 36
        /// with the input text skin.
        /// </summary>
        void UpdateText(SkinnedTMProUGUI text, bool highlight, UISkinDefinition.SkinColorDefinitions highlightSkin)
        {
            if (text == null)
                return;
            if (highlight)
            {
                text.fontStyle = FontStyles.Bold;
                text.fontSize = 52;
                text.skin = highlightSkin;
            }
            else
            {
                text.fontStyle = FontStyles.Normal;
                text.fontSize = 36;
                text.skin = UISkinDefinition.SkinColorDefinitions.input_text_color;
            }
        }
    }
}
