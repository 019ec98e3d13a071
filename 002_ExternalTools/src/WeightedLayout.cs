using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// A wheighted layout container
[ExecuteAlways]
[AddComponentMenu("Layout/lw/Weighted Layout", 140)]
public class WeightedLayout : UIBehaviour, ILayoutGroup
{
	public enum LayoutType
	{
		Vertical,
		Horizontal
	}

	[SerializeField]
	[Tooltip("If layout is vertical, forces the object to take all the horizontal space, and vice-versa")]
	protected bool m_bChildForceExpand = true;
	public bool bChildForceExpand
    {
		get
        {
			return m_bChildForceExpand;
        }
		set
        {
			m_bChildForceExpand = value;
			SetDirty();
        }
    }

	[SerializeField]
	protected LayoutType m_eLayout;
	public LayoutType eLayout
    {
		get
        {
			return m_eLayout;
        }
		set
        {
			m_eLayout = value;
			SetDirty();
        }
    }

	[SerializeField]
	[Tooltip("Distance in pixels separating elements")]
	protected float m_fSpacing;
	public float fSpacing
    {
		get
        {
			return m_fSpacing;
        }
		set
        {
			m_fSpacing = value;
			SetDirty();
        }
    }


	private bool isRootLayoutGroup
	{
		get
		{
			if (transform.parent == null)
			{
				return true;
			}
			return transform.parent.GetComponent(typeof(ILayoutGroup)) == null;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		SetDirty();
	}

	protected override void OnDisable()
	{
		m_drtt.Clear();
		LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
		base.OnDisable();
	}


	protected override void OnDidApplyAnimationProperties()
	{
		SetDirty();
	}


	protected override void OnRectTransformDimensionsChange()
	{
		base.OnRectTransformDimensionsChange();
		if (isRootLayoutGroup)
		{
			SetDirty();
		}
	}

	protected void OnTransformChildrenChanged()
	{
		SetDirty();
	}

	protected override void Awake()
	{
		base.Awake();
		SetDirty();
	}

	/// <summary>
	/// Generates the RectTransform anchors of it's childs in order to be align horizontally
	/// </summary>
	public void SetLayoutHorizontal()
	{
		// Children are laid out left to right from x = 0. Example: a 300px width, two weight-1
		// children, one with 20px of additional pixels, and 10px spacing leaves 270px to share;
		// widths come out as 155 and 135, at x 0..155 and 165..300.
		if (m_eLayout == LayoutType.Horizontal)
		{
			RectTransform[] rtChildren;
			uint[] nWeights;
			float[] nPixels;
			bool[] bIgnore;
			uint nTotalWeight = CalculateChildrenWeights(out rtChildren, out nWeights, out bIgnore, out nPixels);

			// Compute the available space by substracting what each child ask for
			float fAvailableWidth = ((RectTransform)transform).rect.width;
			foreach (float nPx in nPixels)
            {
				fAvailableWidth -= nPx;
            }

			// Spacing is counted only between children taking part in the layout.
			fAvailableWidth -= (CountParticipating(bIgnore) - 1) * m_fSpacing;

			float fPosX = 0;
			for (int i = 0; i < rtChildren.Length; i++)
			{
                if (bIgnore[i]) continue;

				// ---------
				// WIDTH
				// ---------
				rtChildren[i].anchorMin = new Vector2(0, m_bChildForceExpand ? 0 : rtChildren[i].anchorMin.y);
				rtChildren[i].anchorMax = new Vector2(0, m_bChildForceExpand ? 1 : rtChildren[i].anchorMax.y);

				rtChildren[i].offsetMin = new Vector2(fPosX, m_bChildForceExpand ? 0 : rtChildren[i].offsetMin.y);
				fPosX += nPixels[i];
				// When the total weight is zero, each child gets only its additional pixels.
				if(nTotalWeight > 0)
                {
					fPosX += ((float)nWeights[i] / (float)nTotalWeight) * fAvailableWidth;

				}
				rtChildren[i].offsetMax = new Vector2(fPosX, m_bChildForceExpand ? 0 : rtChildren[i].offsetMax.y);

				fPosX += m_fSpacing;
			}
		}
	}
	/// <summary>
	/// Generates the RectTransform anchors of it's childs in order to be align vertically
	/// </summary>
	public void SetLayoutVertical()
	{
		// Positions grow upward from a bottom anchor, and children are iterated in reverse, so the
		// first child ends up at the top.
		if (m_eLayout == LayoutType.Vertical)
		{
			RectTransform[] rtChildren;
			uint[] nWeights;
			float[] nPixels;
			bool[] bIgnore;
			uint nTotalWeight = CalculateChildrenWeights(out rtChildren, out nWeights, out bIgnore, out nPixels);

			// Compute the available space by substracting what each child ask for
			float fAvailableHeight = ((RectTransform)transform).rect.height;
			foreach (float nPx in nPixels)
			{
				fAvailableHeight -= nPx;
			}

			fAvailableHeight -= (CountParticipating(bIgnore) - 1) * m_fSpacing;

			float fPosY = 0;

			// Loop backwards to have the first child at the very top
			for (int i = rtChildren.Length - 1; i >= 0; i--)
			{
				if (bIgnore[i]) continue;
				// ---------
				// HEIGHT
				// ---------
				rtChildren[i].anchorMin = new Vector2(m_bChildForceExpand ? 0 : rtChildren[i].anchorMin.x, 0);
				rtChildren[i].anchorMax = new Vector2(m_bChildForceExpand ? 1 : rtChildren[i].anchorMax.x, 0);

				rtChildren[i].offsetMin = new Vector2(m_bChildForceExpand ? 0 : rtChildren[i].offsetMin.x, fPosY);
				fPosY += nPixels[i];
				if (nTotalWeight > 0)
				{
					fPosY += ((float)nWeights[i] / (float)nTotalWeight) * fAvailableHeight;
				}
				rtChildren[i].offsetMax = new Vector2(m_bChildForceExpand ? 0 : rtChildren[i].offsetMax.x, fPosY);

				fPosY += m_fSpacing;
			}
		}
	}

	/// <summary>
	/// Collects the children, their weights and additional pixels, and drives their RectTransforms.
	/// Returns the sum of the weights of the children taking part in the layout.
	/// </summary>
	private uint CalculateChildrenWeights(out RectTransform[] rtChildren, out uint[] nWeights, out bool[] bIgnore, out float[] nPixels)
	{
		// The tracker is reset on every pass so that children which were removed or are now
		// ignored are released from being driven.
		m_drtt.Clear();
		uint nWeightTotal = 0;


		rtChildren = new RectTransform[transform.childCount];
		nWeights = new uint[transform.childCount];
		nPixels = new float[transform.childCount];
		bIgnore = new bool[transform.childCount];

		int index = 0;
		for (int i = 0; i < transform.childCount; i++)
		{
			if (m_eLayout == LayoutType.Vertical)
            {
				// Reversed index as the unity system to put first column on top
				index = transform.childCount - 1 - i;
            }
            else
            {
				index = i;
			}

			rtChildren[index] = transform.GetChild(index) as RectTransform;

			if (rtChildren[index] != null)
			{
				ILayoutIgnorer ignorer = rtChildren[index].GetComponent<ILayoutIgnorer>();

				if (ignorer != null)
				{
					bIgnore[index] = ignorer.ignoreLayout || !rtChildren[index].gameObject.activeInHierarchy;
				}
				else
				{
					// Inactive children are always ignored. With an ILayoutIgnorer, its
					// ignoreLayout can also exclude an active child.
					bIgnore[index] = !rtChildren[index].gameObject.activeInHierarchy;
				}

				BaseWeightedLayoutElement wle = rtChildren[index].GetComponent<BaseWeightedLayoutElement>();

				// A disabled child neither asks for space nor takes part in the layout.
				if (!rtChildren[index].gameObject.activeInHierarchy)
				{
					nWeights[index] = 0;
					nPixels[index] = 0;
				}
				else if (wle != null)
				{
					// A child whose element has useWeight off still takes part in the layout, with
					// weight 0: it gets only its additional pixels.
					nWeights[index] = (uint)(wle.useWeight ? wle.nWeight : 0);
					nPixels[index] = wle.useAdditionalPixels ? wle.nAdditionalPixels : 0;
				}
				else if (!bIgnore[index])
				{
					// No weight element: default weight of 1, no additional pixels
					nWeights[index] = 1;
					nPixels[index] = 0;
				}
				else
				{
					// Layout-ignored child with no weight element: it takes no part in the pass
					nWeights[index] = 0;
					nPixels[index] = 0;
				}


				if (!bIgnore[index])
				{
					// Apply our transform values
					switch (m_eLayout)
					{
						case LayoutType.Vertical:
							m_drtt.Add(this, rtChildren[index], DrivenTransformProperties.AnchorMaxY
																| DrivenTransformProperties.AnchorMinY
																| DrivenTransformProperties.SizeDeltaY
																| DrivenTransformProperties.AnchoredPositionY);
							if (m_bChildForceExpand)
							{
								// Driven property for forcing child width
								m_drtt.Add(this, rtChildren[index], DrivenTransformProperties.AnchorMinX
																	| DrivenTransformProperties.AnchorMaxX
																	| DrivenTransformProperties.SizeDeltaX
																	| DrivenTransformProperties.AnchoredPositionX);
							}
							break;
						case LayoutType.Horizontal:
							m_drtt.Add(this, rtChildren[index], DrivenTransformProperties.AnchorMinX
																| DrivenTransformProperties.AnchorMaxX
																| DrivenTransformProperties.SizeDeltaX
																| DrivenTransformProperties.AnchoredPositionX);
							if (m_bChildForceExpand)
							{
								// Driven property for forcing child height
								m_drtt.Add(this, rtChildren[index], DrivenTransformProperties.AnchorMinY
																	| DrivenTransformProperties.AnchorMaxY
																	| DrivenTransformProperties.SizeDeltaY
																	| DrivenTransformProperties.AnchoredPositionY);
							}
							break;
					}

					// Sum
					nWeightTotal += nWeights[index];
				}
			}
		}
		return nWeightTotal;
	}

	/// <summary>
	/// These calls position the children once more, then the tracker is cleared so they are no
	/// longer driven.
	/// </summary>
	protected override void OnDestroy()
	{
        SetLayoutHorizontal();
        SetLayoutVertical();
		m_drtt.Clear();
		base.OnDestroy();
    }

	private static int CountParticipating(bool[] bIgnore)
	{
		int nCount = 0;
		foreach (bool b in bIgnore)
		{
			if (!b) nCount++;
		}
		return nCount;
	}

	private DrivenRectTransformTracker m_drtt;

	protected void SetDirty()
	{
		if (!IsActive())
			return;

		LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
	}
}
