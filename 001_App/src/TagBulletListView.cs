/*
 * Rebuilds a row of TagBulletView children each time Init is called. Earlier bullets are destroyed
 * first. Each id is resolved through the user's tag store, and ids with no matching tag are
 * skipped, so there can be fewer bullets than ids.
 */
using System.Collections.Generic;
using App.Managers;
using UnityEngine;
using UnityEngine.UI;

// Horizontal strip of colored bullet views for a set of tags.
public class TagBulletListView : MonoBehaviour
{
	[SerializeField] private TagBulletView _elemPrefab;
	[SerializeField] private Transform _elemsRoot;

	private List<TagBulletView> _elems;

	public void Init( List<string> tagIds )
	{
		// The list is null only before the first Init call.
		if ( _elems != null )
		{
			foreach ( TagBulletView elem in _elems ) Destroy( elem.gameObject );
			_elems.Clear();
		}
		else
		{
			_elems = new List<TagBulletView>();
		}

		if ( tagIds != null )
		{
			for ( int i = 0; i < tagIds.Count; i++ )
			{
				UserTags.Tag tag = AppManager.instance.userManager.tags.GetTagFromId( tagIds[i] );
				if ( tag == null ) continue;
				TagBulletView newView = Instantiate( _elemPrefab, _elemsRoot );
				newView.Init( tag );
				_elems.Add( newView );
			}
		}

		// Forces the layout rebuild now, so the strip's size is updated within this call rather
		// than waiting for the next layout pass.
		LayoutRebuilder.ForceRebuildLayoutImmediate( _elemsRoot as RectTransform );
	}

	private void OnDestroy()
	{
		_elems = null;
	}
}
