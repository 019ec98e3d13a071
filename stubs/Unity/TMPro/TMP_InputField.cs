// Stand-in for TMPro.TMP_InputField and TMPro.TMP_Dropdown (Unity ugui package): they keep their text/options and
// value, show them on their label/caption and fire their events as TMP does. No on-screen keyboard or popup list.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_InputField : Selectable, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, IScrollHandler
	{
		public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
		public enum InputType { Standard, AutoCorrect, Password }
		public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
		public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
		public delegate char OnValidateInput(string text, int charIndex, char addedChar);
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }
		[Serializable] public class SelectionEvent : UnityEvent<string> { }

		[SerializeField] protected TMP_Text m_TextComponent;
		[SerializeField] protected Graphic m_Placeholder;
		[SerializeField] private ContentType m_ContentType = ContentType.Standard;
		[SerializeField] private InputType m_InputType = InputType.Standard;
		[SerializeField] private char m_AsteriskChar = '*';
		[SerializeField] private LineType m_LineType = LineType.SingleLine;
		[SerializeField] private CharacterValidation m_CharacterValidation = CharacterValidation.None;
		[SerializeField] private int m_CharacterLimit;
		[SerializeField] private bool m_ReadOnly;
		[SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
		[SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
		[SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
		[SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
		[SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
		[SerializeField] protected string m_Text = string.Empty;
		private OnValidateInput m_OnValidateInput;
		private bool m_AllowInput;

		public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
		public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
		public ContentType contentType { get => m_ContentType; set { m_ContentType = value; EnforceContentType(); } }
		public bool multiLine => m_LineType != LineType.SingleLine;
		public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }
		public bool isFocused => m_AllowInput;
		public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
		public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
		public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
		public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
		public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public OnValidateInput onValidateInput { get => m_OnValidateInput; set => m_OnValidateInput = value; }

		public string text { get => m_Text; set => SetText(value); }
		public virtual void SetTextWithoutNotify(string input) => SetText(input, false);

		protected void SetText(string value, bool sendCallback = true)
		{
			if (text == value) return;
			m_Text = (value ?? string.Empty).Replace("\0", string.Empty);
			UpdateLabel();
			if (sendCallback) m_OnValueChanged.Invoke(m_Text);
		}

		/// Adds a typed character: validated (onValidateInput first), within the character limit.
		protected virtual void Append(char input)
		{
			if (m_ReadOnly || (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit)) return;
			// Characters always go on the end, and onValidateInput gets the text length as index;
			// TMP inserts at the caret, replaces any selection and passes the caret position.
			if (m_OnValidateInput != null) input = m_OnValidateInput(m_Text, m_Text.Length, input);
			else if (m_CharacterValidation != CharacterValidation.None) input = Validate(m_Text, m_Text.Length, input);
			if (input == 0) return;
			text = m_Text + input;
		}

		protected char Validate(string text, int pos, char ch)
		{
			// Name, EmailAddress, Regex and CustomValidator fall to the default here and let every
			// character through, whereas TMP filters or reshapes characters in these modes.
			switch (m_CharacterValidation)
			{
				case CharacterValidation.Digit: return char.IsDigit(ch) ? ch : '\0';
				case CharacterValidation.Integer: return char.IsDigit(ch) || (ch == '-' && pos == 0 && !text.Contains("-")) ? ch : '\0';
				case CharacterValidation.Decimal: return char.IsDigit(ch) || (ch == '-' && pos == 0) || ((ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(",")) ? ch : '\0';
				case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch) ? ch : '\0';
				default: return ch;
			}
		}

		private void EnforceContentType()
		{
			switch (m_ContentType)
			{
				case ContentType.Standard: m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.None; break;
				case ContentType.Autocorrected: m_InputType = InputType.AutoCorrect; m_CharacterValidation = CharacterValidation.None; break;
				case ContentType.IntegerNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Integer; break;
				case ContentType.DecimalNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Decimal; break;
				case ContentType.Alphanumeric: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Alphanumeric; break;
				case ContentType.Name: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Name; break;
				case ContentType.EmailAddress: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.EmailAddress; break;
				case ContentType.Password: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.None; break;
				case ContentType.Pin: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.Digit; break;
			}
			UpdateLabel();
		}

		/// Shows the text (masked for passwords) on the text component; the placeholder only while empty.
		protected void UpdateLabel()
		{
			if (m_TextComponent != null)
				m_TextComponent.text = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
			if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
		}
		public void ForceLabelUpdate() => UpdateLabel();

		public void ActivateInputField()
		{
			// The field is focused at once, so isFocused is true right after this call; TMP only
			// flags activation for its next update and also needs a text component with a font.
			if (m_AllowInput || !IsActive() || !IsInteractable()) return;
			m_AllowInput = true;
		}
		public void DeactivateInputField(bool clearSelection = false)
		{
			if (!m_AllowInput) return;
			m_AllowInput = false;
			m_OnEndEdit.Invoke(m_Text);
			UpdateLabel();
		}

		public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); m_OnSelect.Invoke(m_Text); ActivateInputField(); }
		public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); m_OnDeselect.Invoke(m_Text); }
		/// <summary>
		/// Only the Selectable part runs; TMP also puts the caret or starts a selection under the
		/// pointer here.
		/// </summary>
		public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); }
		public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
		/// <summary>
		/// Dragging and scrolling do nothing here; in TMP a drag extends the selection and a scroll
		/// moves a multi-line field's text.
		/// </summary>
		public virtual void OnBeginDrag(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnEndDrag(PointerEventData eventData) { }
		public virtual void OnScroll(PointerEventData eventData) { }
		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (!IsActive() || !IsInteractable()) return;
			m_OnSubmit.Invoke(m_Text);
			DeactivateInputField();
		}
		protected override void OnEnable() { base.OnEnable(); EnforceContentType(); }
		protected override void OnDisable() { m_AllowInput = false; base.OnDisable(); }
	}

	public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class OptionData
		{
			[SerializeField] private string m_Text;
			[SerializeField] private Sprite m_Image;
			[SerializeField] private Color m_Color = Color.white;
			public string text { get => m_Text; set => m_Text = value; }
			public Sprite image { get => m_Image; set => m_Image = value; }
			public Color color { get => m_Color; set => m_Color = value; }
			public OptionData() { }
			public OptionData(string text) { m_Text = text; }
			public OptionData(Sprite image) { m_Image = image; }
			public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
			public OptionData(string text, Sprite image, Color color) { m_Text = text; m_Image = image; m_Color = color; }
		}
		[Serializable]
		public class OptionDataList
		{
			[SerializeField] private List<OptionData> m_Options = new List<OptionData>();
			public List<OptionData> options { get => m_Options; set => m_Options = value; }
		}
		[Serializable] public class DropdownEvent : UnityEvent<int> { }

		[SerializeField] private RectTransform m_Template;
		[SerializeField] private TMP_Text m_CaptionText;
		[SerializeField] private Image m_CaptionImage;
		[SerializeField] private TMP_Text m_ItemText;
		[SerializeField] private Image m_ItemImage;
		[SerializeField] private int m_Value;
		[SerializeField] private OptionDataList m_Options = new OptionDataList();
		[SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();
		private bool _expanded;

		public RectTransform template { get => m_Template; set => m_Template = value; }
		public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
		public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
		public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public int value { get => m_Value; set => SetValue(value); }
		public bool IsExpanded => _expanded;
		public void SetValueWithoutNotify(int input) => SetValue(input, false);

		private void SetValue(int value, bool sendCallback = true)
		{
			if (value == m_Value || options.Count == 0) return;
			m_Value = Mathf.Clamp(value, 0, options.Count - 1);
			RefreshShownValue();
			if (sendCallback) m_OnValueChanged.Invoke(m_Value);
		}

		/// Puts the chosen option's text and image on the caption.
		public void RefreshShownValue()
		{
			var data = options.Count > 0 && m_Value >= 0 && m_Value < options.Count ? options[m_Value] : null;
			if (m_CaptionText != null) m_CaptionText.text = data != null ? data.text ?? "" : "";
			if (m_CaptionImage != null) { m_CaptionImage.sprite = data?.image; m_CaptionImage.enabled = data?.image != null; }
		}
		public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
		public void AddOptions(List<string> options) { foreach (var s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
		public void AddOptions(List<Sprite> options) { foreach (var s in options) this.options.Add(new OptionData(s)); RefreshShownValue(); }
		public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }
		public void Show() { if (IsActive() && IsInteractable()) _expanded = true; }
		public void Hide() { _expanded = false; }
		public virtual void OnPointerClick(PointerEventData eventData) => Show();
		public virtual void OnSubmit(BaseEventData eventData) => Show();
		protected override void Start() { base.Start(); RefreshShownValue(); }
		protected override void OnDisable() { Hide(); base.OnDisable(); }
	}
}
