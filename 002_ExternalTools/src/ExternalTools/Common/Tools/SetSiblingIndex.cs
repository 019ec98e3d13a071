/*
 * Moves this object to a chosen place among its siblings. The move is reapplied when the object is
 * enabled and whenever inspector values change, including in edit mode.
 */
using UnityEngine;

namespace ExternalTools.Common.Tools
{
	[ExecuteAlways]
	public class SetSiblingIndex : MonoBehaviour
	{
		public bool alwaysFirst;
		public bool alwaysLast;

		public int index;

		private bool UseIndex()
		{
			return !alwaysFirst && !alwaysLast;
		}

		private void OnValidate()
		{
			SetIndex();
		}

		private void OnEnable()
		{
			SetIndex();
		}

		public void SetIndex()
		{
			if (UseIndex())
			{
				transform.SetSiblingIndex(index);
				return;
			}

			// When both flags are set, alwaysFirst takes priority over alwaysLast.
			if (alwaysFirst)
			{
				transform.SetAsFirstSibling();
				return;
			}

			transform.SetAsLastSibling();
		}
	}
}
