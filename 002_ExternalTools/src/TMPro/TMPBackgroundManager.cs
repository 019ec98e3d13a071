/*
 * On Awake, stores the ObjectPool from this object in a static field and initialises it with the
 * background prefab and this transform; each Awake overwrites the static.
 */
using ExternalTools.Common.Pooling;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace TMPro
{
    public class TMPBackgroundManager : MonoBehaviour
    {
        public static ObjectPool backgroundPool = null;
        public GameObject backgroundPrefab;

        private void Awake()
        {
            backgroundPool = GetComponent<ObjectPool>();
            backgroundPool.Init(backgroundPrefab, 8, transform, true);
        }
    }
}
