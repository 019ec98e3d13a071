/*
 * Builds a collapsible header for one tag category and fills it with a TagView for each tag whose
 * categoryId matches, keeping the add-tag button as the last child. It listens to each row's
 * DELETE_VIEW to hide that row and forget it. It also listens to the popups opened from its own
 * buttons. An ADDED tag appends a row, and an UPDATED category refreshes the label. A DELETED
 * category is passed outward as DELETE_VIEW, and the parent decides what to do with this header.
 */
using App.Managers;
using App.Popups;
using App.Views;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Retractable section header in Manage Tags listing one category and the tag views it owns.
//   • onTagCategoryEvent: DELETE_VIEW — bubbled from the category editor so the list can drop this header
public class TagCategoryView : MonoBehaviour
{
	public enum TagCategoryEvent
	{
		DELETE_VIEW,
	}

	[SerializeField] private TextMeshProUGUI _label;
	[SerializeField] private RectTransform _viewsRT;
	[SerializeField] private TagView _viewPrefab;
	[SerializeField] private RetractableCategory _rectractableCat;
	[SerializeField] private Button _addTagButton;
	[SerializeField] private Button _editCatButton;

	public UnityEvent<TagCategoryEvent, TagCategoryView> onTagCategoryEvent;

	private UserTags.Category _cat;
	private System.Collections.Generic.List<TagView> _views;
	/// <summary>
	/// Copied from the category in UpdateCategory. Init filters tags by it, so it must be set
	/// before that loop runs.
	/// </summary>
	public string id { get; private set; }

	public void Init( UserTags.Category cat )
	{
		UpdateCategory( cat );

		foreach ( UserTags.Tag tag in AppManager.instance.userManager.tags.tagList )
		{
			// Tags of other categories are skipped. An empty category creates no rows and leaves
			// _views null.
			if ( tag.categoryId != id ) continue;
			AddView( tag );
		}

		// Newly spawned rows are appended after the button, so the button is moved back to the
		// end.
		_addTagButton.transform.SetAsLastSibling();

		// Rebuilds first, so the children's sizes are current when Expand runs.
		LayoutRebuilder.ForceRebuildLayoutImmediate( _viewsRT );
		_rectractableCat.Expand();
	}

	private void AddView( UserTags.Tag tag )
	{
		// Created lazily on the first row.
		if ( _views == null ) _views = new System.Collections.Generic.List<TagView>();
		TagView newView = Instantiate( _viewPrefab, _viewsRT );
		newView.Init( tag );
		newView.onTagViewEvent.AddListener( OnTagViewEvent );
		_views.Add( newView );
	}

	private void OnTagViewEvent( TagView.TagViewEvent tagViewEvent, TagView view )
	{
		// The Contains check ignores a repeated delete event for a row already removed.
		if ( tagViewEvent == TagView.TagViewEvent.DELETE_VIEW && _views.Contains( view ) )
		{
			// The row is deactivated, not destroyed, and stays hidden under _viewsRT.
			view.gameObject.SetActive( false );
			_views.Remove( view );
		}
	}

	public void UpdateCategory( UserTags.Category cat )
	{
		_cat = cat;
		id = cat.id;

		// For example, name "Work" and description "Office" give "Work - Office".
		_label.text = cat.name + " - " + cat.description;
	}

	private void OnAddTagClicked()
	{
		PopupEditTag popup = AppManager.instance.popupManager.OpenPopup<PopupEditTag>( PopupManager.PopupId.EditTag );
		popup.InitNewTag( _cat.id );
		// A listener is attached to each popup this button opens.
		popup.onTagChanged.AddListener( OnTagEvent );
	}

	/// <summary>
	/// A new tag is added as a row on ADDED; the button is moved back to the end afterwards.
	/// </summary>
	private void OnTagEvent( PopupEditTag.TagEvent tagEvent, UserTags.Tag tag )
	{
		if ( tagEvent == PopupEditTag.TagEvent.ADDED )
		{
			AddView( tag );
			_addTagButton.transform.SetAsLastSibling();
		}
	}

	private void OnEditCatClicked()
	{
		PopupEditTagCategory popup = AppManager.instance.popupManager.OpenPopup<PopupEditTagCategory>( PopupManager.PopupId.EditTagCategory );
		popup.EditCategory( _cat );
		popup.onCategoryChanged.AddListener( OnCategoryEvent );
	}

	private void OnCategoryEvent( PopupEditTagCategory.CategoryEvent catEvent, UserTags.Category cat )
	{
		switch ( catEvent )
		{
			case PopupEditTagCategory.CategoryEvent.UPDATED:
				UpdateView( cat );
				break;
			case PopupEditTagCategory.CategoryEvent.DELETED:
				// Nothing is torn down here; removal is left to the listener.
				onTagCategoryEvent?.Invoke( TagCategoryEvent.DELETE_VIEW, this );
				break;
		}
	}

	private void UpdateView( UserTags.Category cat )
	{
		UpdateCategory( cat );
	}

	private void Awake()
	{
		_addTagButton.onClick.AddListener( OnAddTagClicked );
		_editCatButton.onClick.AddListener( OnEditCatClicked );
	}

	private void OnDestroy()
	{
		_addTagButton.onClick.RemoveListener( OnAddTagClicked );
		_editCatButton.onClick.RemoveListener( OnEditCatClicked );

		_cat = null;
		_views = null;
	}
}
