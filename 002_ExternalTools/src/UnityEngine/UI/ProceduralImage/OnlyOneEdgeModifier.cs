/*
 * Corner modifier that turns one radius and a chosen edge into four corner radii, giving the
 * radius to that edge's two corners and zero to the others.
 */
using UnityEngine;

namespace UnityEngine.UI.ProceduralImage {
	/// <summary>
	/// Rounded corner modifier that rounds only the two corners of one edge.
	/// </summary>
	[ModifierID("Only One Edge")]
	public class OnlyOneEdgeModifier : ProceduralImageModifier {
		public enum ProceduralImageEdge
		{
			Top = 0,
			Bottom = 1,
			Left = 2,
			Right = 3
		}

		[SerializeField] private float radius;
		[SerializeField] private ProceduralImageEdge side;
		private float oldRadius;

		/// <summary>
		/// Corners radius.
		/// </summary>
		public float Radius { get { return radius; } set { radius = value; } }
		public ProceduralImageEdge Side { get { return side; } set { side = value; } }



		/// <summary>
		/// Only radius is compared, so changing side alone does not report a change; each read also
		/// stores radius, consuming the change.
		/// </summary>
		public override bool IsChanged
		{
			get
			{
				if (radius != oldRadius)
				{
					oldRadius = radius;
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Calculate the independent radiuses.
		/// </summary>
		/// <param name="imageRect"></param>
		public override Vector4 CalculateRadius(Rect imageRect)
		{
			// Each case fills two adjacent vector slots; with radius 8, Top yields (8, 8, 0, 0)
			// and Bottom yields (0, 0, 8, 8).
			switch (side)
			{
				case ProceduralImageEdge.Top:
					return new Vector4(radius, radius, 0, 0);
				case ProceduralImageEdge.Right:
					return new Vector4(0, radius, radius, 0);
				case ProceduralImageEdge.Bottom:
					return new Vector4(0, 0, radius, radius);
				case ProceduralImageEdge.Left:
					return new Vector4(radius, 0, 0, radius);

			}
            return new Vector4(0, 0, 0, 0);

        }

	}
}
