/*
 * Lazily creates one shared T with its parameterless constructor on first access; after
 * DestroyInstance the next access builds a new one.
 */
using UnityEngine;

public class Singleton<T> where T : new()
{
	#region accesseur
	private static T s_instance = default(T);
	public static T instance
	{
		get
		{
			if (s_instance == null)
			{
				s_instance = new T();
			}
			return s_instance;
		}
    }
	#endregion
 
	public static void DestroyInstance()
	{
		s_instance = default(T);
    }

    public static bool IsInstanceValid()
    {
        return (s_instance != null);
    }
}
