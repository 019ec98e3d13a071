using App.Managers;
using App.Popups;
using App.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Row view for a single todo item: done-checkbox, title/notes label, edit button, drag handle, and important icon.
//   • onTodoItemViewEvent: DELETE_VIEW or CHANGE_IS_DONE — bubbled to the parent list to mutate persistent state
public class TodoItemView : MonoBehaviour
{
	public enum TodoItemViewEvent
	{
		DELETE_VIEW,
		CHANGE_IS_DONE,
	}

	[SerializeField] private Toggle _toggle;
	[SerializeField] private TextMeshProUGUI _label;
	[SerializeField] private Button _editButton;
	[SerializeField] private ReorderableRowHandle _dragHandle;
	[SerializeField] private ReorderModeTrigger _modeTrigger;
	[SerializeField] private GameObject _importantIcon;
	[SerializeField] private GameObject _datePartGo;
	[SerializeField] private TextMeshProUGUI _dateLabel;
	private const float ROW_HEIGHT = 120f;
	/// <summary>
	/// DATE_HEIGHT is used both as the extra row height and as the layout's top padding, so the
	/// title sits below the date part. For example, 120 + 48 gives 168 while a date shows.
	/// </summary>
	private const float DATE_HEIGHT = 48f; // padding.top while the date part shows

	public UnityEvent<TodoItemView, TodoItemViewEvent, bool> onTodoItemViewEvent;
	private UserTodoLists.TodoItem _item;
	private string _todoListId;
	private bool _canEdit;
	private string _eventLine; // non-empty → date part shown above the title

	public bool isSelected => _toggle.isOn;
	public UserTodoLists.TodoItem item => _item;
	public ReorderableRowHandle dragHandle => _dragHandle;
	public ReorderModeTrigger modeTrigger => _modeTrigger;

	/// <summary>
	/// canEdit gates both the done toggle and the edit button; eventLine controls the date part.
	/// </summary>
	public void Init( UserTodoLists.TodoItem item, string todoListId, bool canEdit = true, string eventLine = null )
	{
		_item = item;
		_canEdit = canEdit;
		_todoListId = todoListId;
		_eventLine = eventLine;

		// When notes are present they are appended in parentheses. A null title then prints as
		// nothing inside the concatenation.
		if ( !string.IsNullOrEmpty( item.notes ) )
		{
			_label.text = item.title + " (" + item.notes + ")";
		}
		else
		{
			_label.text = item.title ?? "";
		}

		_toggle.SetValue( item.isDone );
		_toggle.interactable = canEdit;
		_editButton.gameObject.SetActive( canEdit );

		if ( _dragHandle != null ) _dragHandle.SetVisible( false );
		if ( _importantIcon != null ) _importantIcon.SetActive( item.isImportant );
		UpdateDatePart();
	}

	// Show the non-interactive date part above the title and grow the row to fit it
	private void UpdateDatePart()
	{
		bool hasEvent = !string.IsNullOrEmpty( _eventLine );
		if ( _datePartGo != null ) _datePartGo.SetActive( hasEvent );
		if ( hasEvent && _dateLabel != null ) _dateLabel.text = _eventLine;
		LayoutElement layoutElement = GetComponent<LayoutElement>();
		if ( layoutElement != null ) layoutElement.preferredHeight = hasEvent ? ROW_HEIGHT + DATE_HEIGHT : ROW_HEIGHT;
		HorizontalLayoutGroup hlg = GetComponent<HorizontalLayoutGroup>();
		// Left, right and bottom padding are kept; only the top padding switches between 48 and 0.
		if ( hlg != null ) hlg.padding = new RectOffset( hlg.padding.left, hlg.padding.right, hasEvent ? (int)DATE_HEIGHT : 0, hlg.padding.bottom );
	}

	// Locks the done toggle while a change is pending; a read-only row stays locked.
	public void SetBusy( bool busy )
	{
		_toggle.interactable = _canEdit && !busy;
	}

	/// <summary>
	/// Updates the checkbox without raising CHANGE_IS_DONE and writes the done state straight to
	/// the item.
	/// </summary>
	public void SetSelected( bool selected )
	{
		_toggle.SetIsOnNoCallback( selected );
		_item.SetDone( selected );
	}

	private void OnToggleChanged( bool toggle )
	{
		onTodoItemViewEvent?.Invoke( this, TodoItemViewEvent.CHANGE_IS_DONE, toggle );
	}

	private void OnEditClicked()
	{
		// Commit pending inline edits before the edit popup opens
		ReorderableList.CommitActive();
		PopupEditTodoItem popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoItem>( PopupManager.PopupId.EditTodoItem );
		popup.EditTodoItem( _item, _todoListId );
		popup.onTodoItemChanged.AddListener( OnTodoItemChanged );
	}

	private void OnTodoItemChanged( PopupEditTodoItem.TodoItemEvent itemEvent, UserTodoLists.TodoItem item )
	{
		switch ( itemEvent )
		{
			case PopupEditTodoItem.TodoItemEvent.UPDATED:
				// The same canEdit and event line are passed back in, so an edit never drops the
				// date part or the read-only state.
				Init( item, _todoListId, _canEdit, _eventLine );
				break;
			case PopupEditTodoItem.TodoItemEvent.ADDED: // a relink: the task left this list for another
			case PopupEditTodoItem.TodoItemEvent.DELETED:
				// The bool argument has no meaning for DELETE_VIEW.
				onTodoItemViewEvent?.Invoke( this, TodoItemViewEvent.DELETE_VIEW, false );
				break;
		}
	}

	private void Awake()
	{
		_toggle.onValueChanged.AddListener( OnToggleChanged );
		_editButton.onClick.AddListener( OnEditClicked );
	}

	private void OnDestroy()
	{
		_toggle.onValueChanged.RemoveListener( OnToggleChanged );
		_editButton.onClick.RemoveListener( OnEditClicked );
		onTodoItemViewEvent = null;
	}
}
