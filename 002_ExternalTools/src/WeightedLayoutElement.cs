using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


/// A component that can be added to any GameObject being laid out by a WeightedLayout.
[AddComponentMenu("Layout/lw/Layout Weighted Element", 140)]
public class WeightedLayoutElement : BaseWeightedLayoutElement
{
	[SerializeField]
	private float m_AdditionalPixels;
	[SerializeField]
	private uint m_nWeight = 1;

	/// <summary>
	/// m_nWeight starts at 1, so a newly added element gets an equal share next to children with no
	/// weight element.
	/// </summary>
	protected override uint weightValue { get => m_nWeight; set => m_nWeight = value; }
	protected override float additionalPixelsValue { get => m_AdditionalPixels; set => m_AdditionalPixels = value; }


	public void SetWeight(uint weight)
	{
		SetnWeight(weight, true);
	}

	/// <summary>
	/// Uses the default tagDirtyIfNeeded, so a real change notifies listeners and rebuilds the
	/// layout.
	/// </summary>
	public void SetWeightAdditionalPixels(float additionalPixels)
	{
		SetnWeightAdditionalPixels(additionalPixels);
	}
}
