// Stand-in for the Procedural UI Image core (UnityEngine.UI.ProceduralImage): the image graphic, the modifier base
// the vendored modifiers derive from, and their ModifierID attribute. No rounded-corner mesh is drawn.
using System;

namespace UnityEngine.UI.ProceduralImage
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ModifierIDAttribute : Attribute
	{
		public string Name { get; }
		public ModifierIDAttribute(string name) { Name = name; }
	}

	[DisallowMultipleComponent]
	public abstract class ProceduralImageModifier : MonoBehaviour
	{
		protected Graphic _graphic;
		protected Graphic graphic => _graphic != null ? _graphic : (_graphic = GetComponent<Graphic>());
		public abstract bool IsChanged { get; }
		public abstract Vector4 CalculateRadius(Rect imageRect);
	}

	public class ProceduralImage : Image
	{
		[SerializeField] private float borderWidth;
		[SerializeField] private float falloffDistance = 1;
		public ProceduralImageModifier Modifier => GetComponent<ProceduralImageModifier>();
		public Vector4 Radius => Modifier != null ? Modifier.CalculateRadius(rectTransform.rect) : Vector4.zero;
	}
}
