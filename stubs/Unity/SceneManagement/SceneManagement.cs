// Stand-in for UnityEngine.SceneManagement (Unity engine): imported by the code but nothing in it is used; one scene only.
namespace UnityEngine.SceneManagement
{
	public struct Scene { }
}
