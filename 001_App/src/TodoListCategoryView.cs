using TMPro;
using UnityEngine;

// Non-interactive section header row shown above a categorized todo list segment.
public class TodoListCategoryView : MonoBehaviour
{
	[SerializeField] private TextMeshProUGUI _label;

	/// <summary>
	/// The label is stored as given; null is passed straight to the text field.
	/// </summary>
	public void SetLabel( string label )
	{
		_label.text = label;
	}
}
