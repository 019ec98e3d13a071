// Stand-in for UnityEngine.Scripting (Unity engine): the code-stripping marker, inert.
namespace UnityEngine.Scripting
{
	public class PreserveAttribute : System.Attribute { }
}
