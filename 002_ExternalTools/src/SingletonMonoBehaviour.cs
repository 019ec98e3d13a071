/*
 * Provides one shared component of type T, looked up in the loaded scenes or, when none exists,
 * created on a new GameObject named after the type. SetInstance caches it and keeps a root object
 * alive across scene loads. DestroyInstance destroys the object and clears the cache, while
 * FreeInstance only forgets it.
 */
using UnityEngine;

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
	#region accesseur
	public static T instance
	{
		get
		{
			if (SearchInstance() == null)
			{
				CreateInstance();
			}
			return s_instance;
		}
    }
    #endregion

    #region variables statiques
    private static T s_instance = null;
    #endregion

    #region assignment singleton

    private static void SetInstance(T newInstance)
    {
        if(newInstance != null)
        {
            s_instance = newInstance;
           // DontDestroyOnLoad applies only to root objects, so a parented instance stays tied to
           // its scene.
           if (s_instance.transform.parent == null)
            {
               DontDestroyOnLoad(s_instance.gameObject);
            }
        }     
    }

    #endregion

    public static T SearchInstance()
	{
		if (s_instance == null)
		{
			SetInstance(FindAnyObjectByType(typeof(T)) as T);
		}
		return s_instance;
	}
	
	public static T CreateInstance()
	{
		if (s_instance == null)
		{
			SetInstance(new GameObject(typeof(T).ToString()).AddComponent<T>());
		}
		return s_instance;
	}

	public static void DestroyInstance()
	{
        if (IsInstanceValid())
		{
			Destroy(s_instance.gameObject);
			FreeInstance();
		}	
	}

	public static void FreeInstance()
	{
		s_instance = null;
    }

    public static bool IsInstanceValid()
    {
        return (s_instance != null);
    }

    public static bool IsInstanceEqualTo(T otherInstance)
    {
        return s_instance == otherInstance;
    }
}
