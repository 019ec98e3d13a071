using System;
using System.Collections.Generic;
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Button that opens the Select Tags popup, showing the currently selected tags as chips.
//   • Init( tagIds, onButtonClicked )  +  UpdateViews( tagIds )
//   • empty-state label shown when tagIds.Count == 0
public class TagListButton : MonoBehaviour
{
	[SerializeField] private Button _button;
	[SerializeField] private TagView _elemPrefab;
	[SerializeField] private Transform _elemsRoot;
	[SerializeField] private EnergyView _energyView;
	[SerializeField] private TMP_Text _emptyLabel;

	private Action _onButtonClicked;
	private List<TagView> _elems;

	public void Init( List<string> tagIds, Action onButtonClicked = null )
	{
		_onButtonClicked = onButtonClicked;
		UpdateViews( tagIds );
	}

	/// <summary>
	/// Destroys and respawns all chips. Unknown ids are skipped, so the empty label tracks the
	/// chips that were actually shown, not tagIds.Count.
	/// </summary>
	public void UpdateViews( List<string> tagIds )
	{
		if ( _elems != null )
		{
			foreach ( TagView elem in _elems ) Destroy( elem.gameObject );
			_elems.Clear();
		}
		else
		{
			_elems = new List<TagView>();
		}

		if ( tagIds != null )
		{
			for ( int i = 0; i < tagIds.Count; i++ )
			{
				UserTags.Tag tag = AppManager.instance.userManager.tags.GetTagFromId( tagIds[i] );
				if ( tag == null ) continue;
				TagView newView = Instantiate( _elemPrefab, _elemsRoot );
				newView.Init( tag );
				// Re-apply the label contrast after spawn, when the chip is a real layout element.
				newView.GetComponentInChildren<SkinnedLabelConstrast>()?.ApplyContrast();
				_elems.Add( newView );
			}
		}

		if ( _emptyLabel != null ) _emptyLabel.gameObject.SetActive( _elems.Count == 0 );

		// The energy total is computed from the raw id list, including ids that produced no chip.
		_energyView.Init( AppManager.instance.userManager.tags.GetTagsEnergy( tagIds ), false );
	}

	private void OnButtonClicked()
	{
		_onButtonClicked?.Invoke();
	}

	private void Awake()
	{
		_button.onClick.AddListener( OnButtonClicked );
	}

	private void OnDestroy()
	{
		_button.onClick.RemoveListener( OnButtonClicked );
		_onButtonClicked = null;
	}
}
