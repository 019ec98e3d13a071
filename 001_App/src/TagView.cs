/*
 * Displays one tag's label, color and energy, and opens the tag editor popup from its edit button.
 * The popup's result comes back through OnTagEvent. UPDATED reinitialises the row with the
 * returned tag, and DELETED is raised as DELETE_VIEW so the owning list can drop the row.
 */
using App.Managers;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// List row for a single tag: name, color, energy level and settings button.
//   • onTagViewEvent: DELETE_VIEW — bubbled from the tag settings popup so the list can remove this row
public class TagView : MonoBehaviour
{
	public enum TagViewEvent
	{
		DELETE_VIEW,
	}

	[SerializeField] private TextMeshProUGUI _label;
	[SerializeField] private Image _tint;
	[SerializeField] private EnergyView _energy;
	[SerializeField] private Button _editButton;

	public UnityEvent<TagViewEvent, TagView> onTagViewEvent;
	private UserTags.Tag _tag;
	public string id { get; private set; }

	public void Init( UserTags.Tag tag )
	{
		_tag = tag;
		id = tag.id;

		// A null label shows as empty text.
		_label.text = tag.label ?? "";
		_tint.color = tag.color;
		_energy.Init( tag.energy, false );
	}

	private void OnEditClicked()
	{
		PopupEditTag popup = AppManager.instance.popupManager.OpenPopup<PopupEditTag>( PopupManager.PopupId.EditTag );
		popup.EditTag( _tag );
		// A listener is attached to each popup this button opens.
		popup.onTagChanged.AddListener( OnTagEvent );
	}

	private void OnTagEvent( PopupEditTag.TagEvent tagEvent, UserTags.Tag tag )
	{
		switch ( tagEvent )
		{
			case PopupEditTag.TagEvent.UPDATED:
				// Init replaces _tag and id, so the next edit opens with the updated tag.
				Init( tag );
				break;
			case PopupEditTag.TagEvent.DELETED:
				// The row does not remove itself; the listener decides.
				onTagViewEvent?.Invoke( TagViewEvent.DELETE_VIEW, this );
				break;
		}
	}

	private void Awake()
	{
		_editButton.onClick.AddListener( OnEditClicked );
	}

	private void OnDestroy()
	{
		_editButton.onClick.RemoveListener( OnEditClicked );
		_tag = null;
	}
}
