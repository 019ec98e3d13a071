/*
 * Drives a popup that edits one text message identified by an id. Awake finds the title
 * localisation by its edit id and switches it to the new-message title, and EditMessage switches
 * it back while filling the text. Typed text is tracked in _message, and OK passes the id and that
 * text to onMessageValidated before closing.
 */
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using App.Managers;

namespace App.Popups
{

	public class PopupEditMessage : Popup
	{
		private const string TITLE_EDIT = "PopupEditMessage_Title";
		private const string TITLE_NEW  = "PopupEditMessage_Title_New";

		[Header("PopupEditMessage")]
		[SerializeField] private Button			_okButton;
		[SerializeField] private TMP_InputField _label;

		public UnityEvent<string, string> onMessageValidated;

		private string _id;
		private string _message;

		private TextLocalisation _titleLoca;

		public void EditMessage(string id, string message)
		{
			_id = id;
			_message = message;


			_label.text = message;

			if (_titleLoca != null)
				_titleLoca.SetId(TITLE_EDIT);
		}

		protected override void Awake()
		{
			base.Awake();
			_okButton.onClick.AddListener(OnOkClicked);

			// Inactive children are searched too; this lookup must run before the title is
			// switched to TITLE_NEW below, since afterwards its id no longer matches.
			var texts = GetComponentsInChildren<TextLocalisation>(true);
			foreach (var t in texts)
			{
				if (t.Id == TITLE_EDIT)
				   _titleLoca = t;
			}

			if (_titleLoca != null)
				_titleLoca.SetId(TITLE_NEW);

			_label.onValueChanged.AddListener(OnLabelChanged);
		}

		protected override void OnDestroy()
		{
			_okButton.onClick.RemoveListener(OnOkClicked);
			_label.onValueChanged.RemoveListener(OnLabelChanged);
			base.OnDestroy();
		}

		private void OnOkClicked()
		{
			// Without a prior EditMessage call, _id is null when this fires.
			onMessageValidated?.Invoke(_id, _message);
			ClosePopup();
		}

		private void OnLabelChanged(string text)
		{
			_message = text;
		}
	}
}
