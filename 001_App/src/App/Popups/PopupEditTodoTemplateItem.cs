/*
 * Drives a popup that creates, edits or deletes one item of a to-do template on the server. The
 * caller first calls InitNewTodoTemplateItem or EditTodoTemplateItem, and whether _item ends up
 * set decides the mode. The input fields and the toggle feed _name, _notes and _isImportant
 * through listeners wired in Awake. OK or a confirmed delete starts one coroutine at a time,
 * guarded by _submitting. On success each coroutine updates the cached templates in userManager,
 * then hands its result to a callback that either shows a generic error or raises
 * onTodoTemplateItemChanged and closes the popup.
 */
using System.Collections;
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ExternalTools.Common.UI;
using App.WebServices;
using LangManager = ExternalTools.LangManager;

namespace App.Popups
{
    public class PopupEditTodoTemplateItem : Popup
    {
        /// <summary>
        /// Tells listeners of onTodoTemplateItemChanged which operation succeeded. The item passed
        /// with ADDED and UPDATED is the server's copy; with DELETED it is the popup's own _item.
        /// </summary>
        public enum TodoTemplateItemEvent
        {
            ADDED,
            UPDATED,
            DELETED,
        }

        [Header("PopupEditTodoTemplateItem")]
        [SerializeField] private Button _okButton;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private TextLocalisation _titleLoca;
        [SerializeField] private TMP_InputField _label;
        [SerializeField] private TMP_InputField _desc;
        [SerializeField] private TextMeshProUGUI _errorLabel;
        // Optional toggle for "Important this week"; may be null.
        [SerializeField] private SkinnedToggleIcon _importantToggle;

        // Fired on add / update / delete so the caller can rebuild its list.
        public UnityEvent<TodoTemplateItemEvent, UserTodoLists.TodoItem> onTodoTemplateItemChanged;

        // Null when creating a new template item; non-null when editing an existing one.
        private UserTodoLists.TodoItem _item;
        /// <summary>
        /// Template that every web call targets; both init methods set it, and each request sends
        /// it.
        /// </summary>
        private string _templateId;

        /// <summary>
        /// Current field values, filled only by the change listeners below. Create and update send
        /// these, not the input fields' text read directly.
        /// </summary>
        private string _name;
        private string _notes;
        private bool _isImportant;
        /// <summary>
        /// True while a request is in flight. It blocks a second OK or delete until the result
        /// callback clears it, whether the call succeeded or not.
        /// </summary>
        private bool _submitting;

        /// <summary>
        /// Sets up new-item mode. _item stays unassigned, so OK takes the create path. The delete
        /// button is hidden because DeleteEnum needs _item.id.
        /// </summary>
        public void InitNewTodoTemplateItem(string templateId)
        {
            _templateId = templateId;
            _titleLoca.SetId("PopupEditTodoTemplateItem_Title_New");
            _deleteButton.gameObject.SetActive(false);
            _isImportant = false;
            if (_importantToggle != null)
            {
                _importantToggle.toggle.SetIsOnWithoutNotify(false);
            }
        }

        /// <summary>
        /// Sets up edit mode. _name and _notes are not assigned here; they are filled only through
        /// the fields' onValueChanged listeners. The toggle is set without notify, so _isImportant
        /// is copied from the item directly.
        /// </summary>
        public void EditTodoTemplateItem(UserTodoLists.TodoItem item, string templateId)
        {
            _item = item;
            _templateId = templateId;
            _label.text = item.title;
            _desc.text = item.notes;
            _isImportant = item.isImportant;
            if (_importantToggle != null)
            {
                _importantToggle.toggle.SetIsOnWithoutNotify(item.isImportant);
            }
        }

        #region Unity Methods
        /// <summary>
        /// Wires the UI events. The important toggle and its label are optional, so each is
        /// null-checked before use.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _okButton.onClick.AddListener(OnOkClicked);
            _deleteButton.onClick.AddListener(OnDeleteClicked);
            _label.onValueChanged.AddListener(OnLabelChanged);
            _desc.onValueChanged.AddListener(OnNotesChanged);
            if (_importantToggle != null)
            {
                _importantToggle.toggle.onValueChanged.AddListener(OnImportantChanged);
                if (_importantToggle.label != null)
                {
                    _importantToggle.label.text = LangManager.L.Get("PopupEditTodoTemplateItem_Important_Label");
                }
            }
        }

        /// <summary>
        /// Mirrors Awake's wiring, then drops _item, _templateId and the event's listeners so none
        /// of them outlive the popup.
        /// </summary>
        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            _label.onValueChanged.RemoveListener(OnLabelChanged);
            _desc.onValueChanged.RemoveListener(OnNotesChanged);
            if (_importantToggle != null)
            {
                _importantToggle.toggle.onValueChanged.RemoveListener(OnImportantChanged);
            }
            _item = null;
            _templateId = null;
            onTodoTemplateItemChanged = null;
            base.OnDestroy();
        }
        #endregion

        #region Callbacks
        /// <summary>
        /// Validates, then dispatches. The empty-name check comes before the _submitting guard, so
        /// its error shows even while a request is pending. _item decides between create and
        /// update. Example: after InitNewTodoTemplateItem and typing a name, _item is null and
        /// CreateEnum runs.
        /// </summary>
        private void OnOkClicked()
        {
            if (string.IsNullOrEmpty(_name))
            {
                _errorLabel.text = LangManager.L.Get("PopupEditTodoTemplateItem_Error_Empty");
                return;
            }

            if (_submitting)
            {
                return;
            }

            _submitting = true;

            if (_item != null)
            {
                StartCoroutine(UpdateEnum(OnUpdateResult));
            }
            else
            {
                StartCoroutine(CreateEnum(OnAddResult));
            }
        }

        /// <summary>
        /// Any edit clears a previous error message.
        /// </summary>
        private void OnLabelChanged(string name)
        {
            _name = name;
            _errorLabel.text = string.Empty;
        }

        private void OnNotesChanged(string notes)
        {
            _notes = notes;
            _errorLabel.text = string.Empty;
        }

        private void OnImportantChanged(bool value)
        {
            _isImportant = value;
        }

        /// <summary>
        /// Deletion needs a second confirmation; only the confirm popup's onValidPopup leads to the
        /// request.
        /// </summary>
        private void OnDeleteClicked()
        {
            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
            popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteTodoTemplateItem_Title"));
            popup.SetBody(LangManager.L.Get("PopupConfirm_DeleteTodoTemplateItem_Body"));
            popup.onValidPopup += OnDeleteConfirmed;
        }

        /// <summary>
        /// Guarded the same way as OK, so confirming twice does not send two deletes.
        /// </summary>
        private void OnDeleteConfirmed()
        {
            if (_submitting)
            {
                return;
            }
            _submitting = true;
            StartCoroutine(DeleteEnum(OnDeleteResult));
        }

        /// <summary>
        /// _submitting is cleared before the result is checked, so a failed call leaves the popup
        /// open and allows a retry.
        /// </summary>
        private void OnDeleteResult(bool result)
        {
            _submitting = false;
            if (!result)
            {
                _errorLabel.text = LangManager.L.Get("Social_Error_Generic");
                return;
            }

            onTodoTemplateItemChanged?.Invoke(TodoTemplateItemEvent.DELETED, _item);
            ClosePopup();
        }

        /// <summary>
        /// A null item means the request failed. Otherwise the server's copy is reported, not the
        /// edited fields.
        /// </summary>
        private void OnUpdateResult(UserTodoLists.TodoItem item)
        {
            _submitting = false;
            if (item == null)
            {
                _errorLabel.text = LangManager.L.Get("Social_Error_Generic");
                return;
            }

            onTodoTemplateItemChanged?.Invoke(TodoTemplateItemEvent.UPDATED, item);
            ClosePopup();
        }

        private void OnAddResult(UserTodoLists.TodoItem item)
        {
            _submitting = false;
            if (item == null)
            {
                _errorLabel.text = LangManager.L.Get("Social_Error_Generic");
                return;
            }

            onTodoTemplateItemChanged?.Invoke(TodoTemplateItemEvent.ADDED, item);
            ClosePopup();
        }
        #endregion

        #region External Calls
        /// <summary>
        /// Deletes the item on the server, then removes it from the cached template before
        /// reporting. Listeners that read the cache therefore already see the item gone.
        /// </summary>
        private IEnumerator DeleteEnum(System.Action<bool> onResult = null)
        {
            string token = AppManager.instance.userManager.token;
            WebServiceApiTodoDeleteTemplateItem ws = new WebServiceApiTodoDeleteTemplateItem(token, _templateId, _item.id);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                // Remove the item from the in-memory cached template.
                AppManager.instance.userManager.todoTemplates.RemoveTodoItem(_item, _templateId);
                onResult?.Invoke(true);
            }
            else
            {
                onResult?.Invoke(false);
            }
        }

        /// <summary>
        /// Sends the current field values and importance for _item and rebuilds the item from the
        /// response dictionary. It replaces that item in the cache before calling back with it; on
        /// failure the callback gets null.
        /// </summary>
        private IEnumerator UpdateEnum(System.Action<UserTodoLists.TodoItem> onResult = null)
        {
            string token = AppManager.instance.userManager.token;
            WebServiceApiTodoUpdateTemplateItem ws = new WebServiceApiTodoUpdateTemplateItem(token,
                _templateId,
                _item.id,
                _name,
                _notes,
                isImportant: _isImportant);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UserTodoLists.TodoItem updatedItem = new UserTodoLists.TodoItem(ws.GetResultAsDic());
                AppManager.instance.userManager.todoTemplates.UpdateTodoTemplateItem(updatedItem, _templateId);
                onResult?.Invoke(updatedItem);
            }
            else
            {
                onResult?.Invoke(null);
            }
        }

        /// <summary>
        /// Same flow as UpdateEnum but without an item id, since the server creates the item. The
        /// copy built from the response goes to the same cache method the update path uses.
        /// </summary>
        private IEnumerator CreateEnum(System.Action<UserTodoLists.TodoItem> onResult = null)
        {
            string token = AppManager.instance.userManager.token;
            WebServiceApiTodoCreateTemplateItem ws = new WebServiceApiTodoCreateTemplateItem(token,
                _templateId,
                _name,
                _notes,
                isImportant: _isImportant);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UserTodoLists.TodoItem newItem = new UserTodoLists.TodoItem(ws.GetResultAsDic());
                AppManager.instance.userManager.todoTemplates.UpdateTodoTemplateItem(newItem, _templateId);
                onResult?.Invoke(newItem);
            }
            else
            {
                onResult?.Invoke(null);
            }
        }
        #endregion
    }
}
