using UnityEngine;

namespace UnityEngine.UI.ProceduralImage {
	/// <summary>
	/// Modifier that rounds all corners by half of the image's smaller side.
	/// </summary>
	[ModifierID("Round")]
	public class RoundModifier : ProceduralImageModifier {


		/// <summary>
		/// Never reports a change; the radius comes from the rect, not stored state.
		/// </summary>
		public override bool IsChanged
		{
			get
			{
				return false;
			}
		}
		/// <summary>
		/// Calculate the independent radiuses.
		/// </summary>
		/// <param name="imageRect"></param>
		public override Vector4 CalculateRadius(Rect imageRect)
		{
			// A 200 x 80 rect gives radius 40 on every corner.
			float radius = Mathf.Min(imageRect.width, imageRect.height) * 0.5f;
			return new Vector4(radius, radius, radius, radius);
		}
	}
}
