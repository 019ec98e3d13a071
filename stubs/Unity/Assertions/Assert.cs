// Stand-in for UnityEngine.Assertions (Unity engine): imported by the code but nothing in it is used.
namespace UnityEngine.Assertions
{
	public static class Assert { }
}
