/*
 * Drives a popup that creates, edits or deletes a user tag with a label, color and energy value
 * inside a tag category. InitNewTag or EditTag sets up the fields, and OK validates the name,
 * updating an existing tag or creating a new one after a local duplicate check. Each coroutine
 * calls a tags web service, updates the tag store in userManager, and reports to a result handler.
 * That handler raises onTagChanged and closes, or shows an error. The _submitting flag blocks
 * overlapping requests and is reset only on the error path, since success closes the popup.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using App.Managers;
using ExternalTools.Common.UI;

namespace App.Popups
{
	public class PopupEditTag : Popup
	{
		[Header("PopupEditTag")]
		[SerializeField] private Button				_okButton;
		[SerializeField] private Button				_deleteButton;
		[SerializeField] private TextLocalisation	_titleLoca;
		[SerializeField] private App.UI.FieldLabeledColor _fieldColor;
		[SerializeField] private TMP_InputField		_label;
		[SerializeField] private InputEnergy	_energy;
		[SerializeField] private TextMeshProUGUI    _errorLabel;

		/// <summary>
		/// Raised with the kind of change and the affected tag only after the request succeeds and
		/// the tag store is updated.
		/// </summary>
		public UnityEvent<TagEvent, UserTags.Tag>	onTagChanged;

		private UserTags.Tag						_tag;
		private string								_categoryId;
		private string								_name;
		private bool								_submitting;

		public enum TagEvent
		{
			ADDED,
			UPDATED,
			DELETED
		}

		public void InitNewTag(string categoryId)
		{
			var energy = AppManager.instance.userManager.energySettings;
			_categoryId = categoryId;

			_titleLoca.SetId("PopupEditTag_Title_New");
			_fieldColor.SetColor(Color.white);
			// The energy range is symmetric around zero; with maxPerEvent 5 the input spans -5 to
			// 5, and a new tag starts at 0.
			_energy.SetRange(-energy.maxPerEvent, energy.maxPerEvent);
			_energy.SetValue(0);

			_deleteButton.gameObject.SetActive(false);

		}

		public void EditTag(UserTags.Tag tag)
		{
			var energy = AppManager.instance.userManager.energySettings;
			_tag = tag;
			// The tag's own category is kept, so an update sends it back to the same category.
			_categoryId = tag.categoryId;

			_fieldColor.SetColor(tag.color);
			_label.text = tag.label ?? "";
			_energy.SetRange(-energy.maxPerEvent, energy.maxPerEvent);
			_energy.SetValue(tag.energy);
		}

		protected override void Awake()
		{
			base.Awake();

			_okButton.onClick.AddListener(OnOkClicked);
			_deleteButton.onClick.AddListener(OnDeleteClicked);
			_label.onValueChanged.AddListener(OnLabelChanged);
		}
		protected override void OnDestroy()
		{
			_okButton.onClick.RemoveListener(OnOkClicked);
			_deleteButton.onClick.RemoveListener(OnDeleteClicked);
			_label.onValueChanged.RemoveListener(OnLabelChanged);
			_tag = null;
			onTagChanged = null;
			base.OnDestroy();
		}

		private void OnOkClicked()
		{
			// A second click while a request is in flight is ignored.
			if (_submitting)
				return;

			if (string.IsNullOrEmpty(_name))
			{
				_errorLabel.text = LangManager.L.Get("PopupEditTag_Error_Empty");
				return;
			}

			// Existing tags skip the duplicate-name check and go straight to an update.
			if (_tag != null)
			{
				_submitting = true;
				StartCoroutine(UpdateTagEnum(OnUpdateTagResult));
				return;
			}

			// The duplicate check runs only against locally loaded tags in this category, before
			// any request is sent.
			if (AppManager.instance.userManager.tags.GetTagFromNameInCategory(_name, _categoryId) != null)
			{
				_errorLabel.text = LangManager.L.Get("PopupEditTag_Error_Already");
				return;
			}

			_submitting = true;
			StartCoroutine(CreateTagEnum(OnAddTagResult));
		}

		private void OnLabelChanged(string name)
		{
			_name = name;
			_errorLabel.text = string.Empty;
		}

		private void OnDeleteClicked()
		{
			PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
			popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteTag_Title"));
			popup.SetBody(LangManager.L.Get("PopupConfirm_DeleteTag_Body"));
			// OnDeleteTag runs only if the user validates the confirm popup.
			popup.onValidPopup += OnDeleteTag;
		}

		private void OnDeleteTag()
		{
			if (_submitting)
				return;

			_submitting = true;
			StartCoroutine(DeleteTagEnum(OnDeleteTagResult));
		}

		private void OnDeleteTagResult(bool result)
		{
			if (result == false)
			{
				ShowSaveError();
				return;
			}

			if (onTagChanged != null)
				onTagChanged.Invoke(TagEvent.DELETED, _tag);

			ClosePopup();
		}

		private void OnUpdateTagResult(UserTags.Tag tag)
		{
			if (tag == null)
			{
				ShowSaveError();
				return;
			}

			if (onTagChanged != null)
				onTagChanged.Invoke(TagEvent.UPDATED, tag);

			ClosePopup();
		}

		private void OnAddTagResult(UserTags.Tag tag)
		{
			if (tag == null)
			{
				ShowSaveError();
				return;
			}

			if (onTagChanged != null)
				onTagChanged.Invoke(TagEvent.ADDED, tag);

			ClosePopup();
		}
	

		private System.Collections.IEnumerator DeleteTagEnum(System.Action<bool> onResult = null)
		{
			// Capture id and energy before the request runs.
			string deletedTagId = _tag.id;
			int deletedTagEnergy = _tag.energy;


			string token = AppManager.instance.userManager.token;
			var ws = new WebServices.WebServiceApiTagsDelete(token, deletedTagId);

			yield return ws.Run();

			if (ws.hasFailed)
			{
				if (onResult != null)
					onResult(false);

				yield break;
			}

			// After a successful delete, each calendar item holding this tag id has the tag
			// removed and its energy adjusted by the captured value, and then the tag leaves the
			// store and the views refresh.
			var calendarManager = AppManager.instance.calendarManager;
			if (calendarManager != null && calendarManager.allItems != null)
			{
				foreach (var item in calendarManager.allItems)
				{
					if (item.tags != null && item.tags.Contains(deletedTagId))
						item.RemoveTagAndAdjustEnergy(deletedTagId, deletedTagEnergy);
				}
			}

			AppManager.instance.userManager.tags.RemoveTag(_tag);
			calendarManager?.NeedUpdateViews();

			if (onResult != null)
				onResult(true);
		}

		private System.Collections.IEnumerator UpdateTagEnum(System.Action<UserTags.Tag> onResult = null)
		{
			string token = AppManager.instance.userManager.token;

			var ws = new WebServices.WebServiceApiTagsUpdate(token, _tag.id, _categoryId, _name, UtilsColor.ToHTML(_fieldColor.color), _energy.value);

			yield return ws.Run();

			if (ws.hasFailed == false)
			{
				// The tag is rebuilt from the server response, so the store and listeners get the
				// server's values rather than the form fields.
				var tag = new UserTags.Tag(ws.GetResultAsDic());

				AppManager.instance.userManager.tags.UpdateTag(tag);

				if (onResult != null)
					onResult(tag);
			}
			else
			{
				if (onResult != null)
					onResult(null);
			}
		}

		private System.Collections.IEnumerator CreateTagEnum(System.Action<UserTags.Tag> onResult = null)
		{
			string token = AppManager.instance.userManager.token;
			var ws = new WebServices.WebServiceApiTagsCreate(token, _categoryId, _name, UtilsColor.ToHTML(_fieldColor.color), _energy.value);

			yield return ws.Run();

			if (ws.hasFailed == false)
			{
				var tag = new UserTags.Tag(ws.GetResultAsDic());
				// New tags are appended straight to tagList, unlike updates, which go through
				// UpdateTag.
				AppManager.instance.userManager.tags.tagList.Add(tag);

				if (onResult != null)
					onResult(tag);
			}
			else
			{
				if (onResult != null)
					onResult(null);
			}
		}

		/// <summary>
		/// Re-enables submission so the user can retry after a failed request; the key is passed
		/// along with a fallback message.
		/// </summary>
		private void ShowSaveError()
		{
			_submitting = false;
			if (_errorLabel != null)
				_errorLabel.text = LocText.GetOr("PopupEditTodoItem_Error_Network",
					"Ça n'a pas marché. Vérifie ta connexion et réessaie.");
		}
	}
}
