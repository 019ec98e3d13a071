using System.Collections.Generic;
using UnityEngine;

namespace ExternalTools.Common.Pooling
{
    /// <summary>
    /// Keeps inactive copies of a prefab under a parent and hands them out again, so often used
    /// objects are not instantiated and destroyed each time.
    /// </summary>
    public class ObjectPool : MonoBehaviour
    {
        private readonly Stack<GameObject> m_freeObjects = new Stack<GameObject>();
        private GameObject m_prefab;
        private Transform m_parent;
        private bool m_bCanGrow;

        /// <param name="bCanGrow">When the pool is empty GetInstance makes a new copy; otherwise it
        /// gives null.</param>
        public void Init(GameObject prefab, int nInitialCount, Transform parent, bool bCanGrow)
        {
            m_prefab = prefab;
            m_parent = parent;
            m_bCanGrow = bCanGrow;
            for (int i = 0; i < nInitialCount; i++)
                PoolObject(Instantiate(prefab, parent));
        }

        /// <summary>
        /// An active object, taken from the pool (copies destroyed meanwhile are skipped) or new.
        /// </summary>
        public GameObject GetInstance()
        {
            GameObject instance = null;
            while (instance == null && m_freeObjects.Count > 0)
                instance = m_freeObjects.Pop();
            if (instance == null && m_bCanGrow)
                instance = Instantiate(m_prefab, m_parent);
            if (instance != null)
                instance.SetActive(true);
            return instance;
        }

        public void PoolObject(GameObject instance)
        {
            instance.SetActive(false);
            instance.transform.SetParent(m_parent, false);
            m_freeObjects.Push(instance);
        }
    }
}
