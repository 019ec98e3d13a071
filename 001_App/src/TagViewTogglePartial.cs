using UnityEngine;

// Tri-state toggle that adds a distinct "partial" appearance for when only some
// of the edited items carry the tag.
//   • Init( tag, cat, selected, partialSelection )  — when partialSelection is true the
//     toggle is left unchecked and _partialSelection is shown instead; a subsequent
//     user toggle clears the partial state
public class TagViewTogglePartial : TagViewToggle
{
	[SerializeField] private GameObject _partialSelection;

	public void Init( UserTags.Tag tag, UserTags.Category cat, bool selected, bool partialSelection = false )
	{
		// A partial selection always starts unchecked, whatever the value of selected.
		base.Init( tag, cat, selected && !partialSelection );
		_partialSelection.SetActive( partialSelection );
	}

	protected override void OnToggleChanged( bool toggle )
	{
		_partialSelection.SetActive( false ); // user toggle resolves partial state
		base.OnToggleChanged( toggle );
	}

	protected override void Awake()
	{
		base.Awake();
		// Hidden on Awake so a row that is never initialised with partialSelection stays
		// two-state.
		_partialSelection.SetActive( false );
	}
}
