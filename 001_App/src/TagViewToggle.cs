/*
 * Shows a tag prefixed by its category name and reflects its selection in a Toggle. Every value
 * change of the toggle is forwarded together with the row, and isSelected reads the toggle
 * directly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// List row with a checkbox for selecting a tag (color, label, energy level).
//   • onTagSelectionChanged: fires when the toggle value changes
public class TagViewToggle : MonoBehaviour
{
	[SerializeField] private Toggle _toggle;
	[SerializeField] private TextMeshProUGUI _label;
	[SerializeField] private Image _tint;
	[SerializeField] private EnergyView _energy;

	public UnityEvent<TagViewToggle, bool> onTagSelectionChanged;

	public bool isSelected => _toggle.isOn;

	public string id { get; private set; }

	public void Init( UserTags.Tag tag, UserTags.Category cat, bool selected )
	{
		id = tag.id;

		// For example, category "Work" and tag "Urgent" give "Work / Urgent".
		_label.text = cat.name + " / " + tag.label;
		_tint.color = tag.color;
		_toggle.SetValue( selected );
		_energy.Init( tag.energy, false );
	}

	/// <summary>
	/// Virtual so that a subclass can run its own step before the change is forwarded.
	/// </summary>
	protected virtual void OnToggleChanged( bool toggle )
	{
		onTagSelectionChanged?.Invoke( this, toggle );
	}

	protected virtual void Awake()
	{
		_toggle.onValueChanged.AddListener( OnToggleChanged );
	}

	private void OnDestroy()
	{
		_toggle.onValueChanged.RemoveListener( OnToggleChanged );
		// Drops every listener, so none is kept past the row's lifetime.
		onTagSelectionChanged = null;
	}
}
