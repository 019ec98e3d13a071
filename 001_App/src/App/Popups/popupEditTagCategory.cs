/*
 * Drives a popup that creates, edits or deletes a tag category with a name and description.
 * InitNewCategory prepares a new entry and EditCategory loads an existing one, while typed values
 * are tracked in _name and _desc. OK validates the name and either updates the category or, after
 * a name-uniqueness check, creates it. Each coroutine calls a tag-category web service, updates
 * the tag store in userManager, and passes the result to a handler. That handler raises
 * onCategoryChanged and closes, or shows an error. _submitting blocks overlapping requests and
 * resets only on failure.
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
	public class PopupEditTagCategory : Popup
	{
		[Header("PopupEditTagCategory")]
		[SerializeField] private Button				_okButton;
		[SerializeField] private Button				_deleteButton;
		[SerializeField] private TextLocalisation	_titleLoca;
		[SerializeField] private SkinnedInputField	_inputName;
		[SerializeField] private SkinnedInputField	_inputDesc;
		[SerializeField] private TextMeshProUGUI  	_errorLabel;

		/// <summary>
		/// Raised only after a successful request, with ADDED, UPDATED or DELETED and the matching
		/// category.
		/// </summary>
		public UnityEvent<CategoryEvent, UserTags.Category>	onCategoryChanged;

		private UserTags.Category					_cat;
		private string								_name;
		private string								_desc;
		private bool								_submitting;

		public enum CategoryEvent
		{
			ADDED,
			UPDATED,
			DELETED
		}

		public void InitNewCategory()
		{
			_titleLoca.SetId("PopupEditTagCategory_Title_New");
			// Hiding delete matters because OnDeleteClicked and DeleteCategoryEnum assume _cat is
			// set.
			_deleteButton.gameObject.SetActive(false);
		}

		public void EditCategory(UserTags.Category cat)
		{
			_cat = cat;
			// The inputs are filled here, but saving sends _name and _desc, which are set only
			// through the change handlers.
			_inputName.text = _cat.name;
			_inputDesc.text = _cat.description;
		}

		protected override void Awake()
		{
			base.Awake();

			_okButton.onClick.AddListener(OnOkClicked);
			_deleteButton.onClick.AddListener(OnDeleteClicked);
			_inputName.onValueChanged.AddListener(OnNameChanged);
			_inputDesc.onValueChanged.AddListener(OnDescChanged);
		}
		protected override void OnDestroy()
		{
			_okButton.onClick.RemoveListener(OnOkClicked);
			_deleteButton.onClick.RemoveListener(OnDeleteClicked);
			_inputName.onValueChanged.RemoveListener(OnNameChanged);
			_inputDesc.onValueChanged.RemoveListener(OnDescChanged);
			_cat = null;
			onCategoryChanged = null;
			base.OnDestroy();
		}

		private void Start()
		{
			_errorLabel.text = string.Empty;
		}

		private void OnNameChanged(string name)
		{
			_name = name;
			_errorLabel.text = string.Empty;
		}

		private void OnDescChanged(string desc)
		{
			_desc = desc;
			_errorLabel.text = string.Empty;
		}

		private void OnDeleteClicked()
		{
			PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
			popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteTagCategory_Title"));
			popup.SetBody(LangManager.L.Get("PopupConfirm_DeleteTagCategory_Body"));
			// OnDeleteCategory runs only if the user validates the confirm popup.
			popup.onValidPopup += OnDeleteCategory;
		}

		private void OnOkClicked()
		{
			if (_submitting)
				return;

			if (string.IsNullOrEmpty(_name))
			{
				_errorLabel.text = LangManager.L.Get("PopupEditTagCategory_Error_Empty");
				return;
			}

			// Editing skips the uniqueness check and goes straight to an update.
			if (_cat != null)
			{
				_submitting = true;
				StartCoroutine(UpdateCategoryEnum(OnUpdateCategoryResult));
				return;
			}

			// Uniqueness is checked by name across all locally loaded categories, and only for new
			// ones.
			if (AppManager.instance.userManager.tags.GetCategoryFromName(_name) != null)
			{
				_errorLabel.text = LangManager.L.Get("PopupEditTagCategory_Error_Already");
				return;
			}

			_submitting = true;
			StartCoroutine(AddCategoryEnum(OnAddCategoryResult));
		}

		private void OnDeleteCategory()
		{
			if (_submitting)
				return;

			_submitting = true;
			StartCoroutine(DeleteCategoryEnum(OnDeleteCategoryResult));
		}

		private void OnDeleteCategoryResult(bool result)
		{
			if (result == false)
			{
				ShowSaveError();
				return;
			}

			if (onCategoryChanged != null)
				onCategoryChanged.Invoke(CategoryEvent.DELETED, _cat);

			ClosePopup();
		}

		private void OnAddCategoryResult(UserTags.Category result)
		{
			if (result == null)
			{
				ShowSaveError();
				return;
			}

			if (onCategoryChanged != null)
				onCategoryChanged.Invoke(CategoryEvent.ADDED, result);

			ClosePopup();
		}

		private void OnUpdateCategoryResult(UserTags.Category result)
		{
			if (result == null)
			{
				ShowSaveError();
				return;
			}

			if (onCategoryChanged != null)
				onCategoryChanged.Invoke(CategoryEvent.UPDATED, result);

			ClosePopup();
		}

		private System.Collections.IEnumerator DeleteCategoryEnum(System.Action<bool> onResult = null)
		{
			string token = AppManager.instance.userManager.token;
			var ws = new WebServices.WebServiceApiTagsCategoriesDelete(token, _cat.id);

			yield return ws.Run();

			if (ws.hasFailed == false)
			{
				// The category is removed from the store only after the server confirms the
				// delete.
				AppManager.instance.userManager.tags.RemoveCategory(_cat);

				if (onResult != null)
					onResult(true);
			}
			else
			{
				if (onResult != null)
					onResult(false);
			}
		}

		private System.Collections.IEnumerator UpdateCategoryEnum(System.Action<UserTags.Category> onResult = null)
		{
			string token = AppManager.instance.userManager.token;

			var ws = new WebServices.WebServiceApiTagsCategoriesUpdate(token, _cat.id, _name, _desc);

			yield return ws.Run();

			if (ws.hasFailed == false)
			{
				// _cat is replaced by the server's version, so the store and the UPDATED event use
				// the returned data.
				_cat = new UserTags.Category(ws.GetResultAsDic());

				AppManager.instance.userManager.tags.UpdateCategory(_cat);

				if (onResult != null)
					onResult(_cat);
			}
			else
			{
				if (onResult != null)
					onResult(null);
			}
		}

		private System.Collections.IEnumerator AddCategoryEnum(System.Action<UserTags.Category> onResult = null)
		{
			string token = AppManager.instance.userManager.token;
			var ws = new WebServices.WebServiceApiTagsCategoriesCreate(token, _name, _desc);

			yield return ws.Run();

			if (ws.hasFailed == false)
			{
				var cat = new UserTags.Category(ws.GetResultAsDic());
				// New categories are appended directly to categoryList rather than going through
				// UpdateCategory.
				AppManager.instance.userManager.tags.categoryList.Add(cat);

				if (onResult != null)
					onResult(cat);
			}
			else
			{
				if (onResult != null)
					onResult(null);
			}
		}

		private void ShowSaveError()
		{
			// Clearing _submitting lets OK or delete be retried after a failure, with the key
			// passed alongside a fallback message.
			_submitting = false;
			if (_errorLabel != null)
				_errorLabel.text = LocText.GetOr("PopupEditTodoItem_Error_Network",
					"Ça n'a pas marché. Vérifie ta connexion et réessaie.");
		}
	}
}
