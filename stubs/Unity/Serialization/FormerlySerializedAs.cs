// Stand-in for UnityEngine.Serialization (Unity engine): the field-rename marker, inert.
namespace UnityEngine.Serialization
{
	[System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = true)]
	public class FormerlySerializedAsAttribute : System.Attribute
	{
		public string oldName { get; }
		public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
	}
}
