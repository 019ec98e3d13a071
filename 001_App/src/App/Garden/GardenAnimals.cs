/*
 * Shows the first count animal slots and hides the rest. Awake hides every slot.
 */
using UnityEngine;

namespace App.Garden
{
    public class GardenAnimals : MonoBehaviour
    {
        [SerializeField] private GameObject[] _animals = new GameObject[0];

        public int SlotCount => _animals == null ? 0 : _animals.Length;

        public void SetVisibleCount(int count)
        {
            if (_animals == null)
                return;
            for (int i = 0; i < _animals.Length; i++)
            {
                if (_animals[i] == null)
                    continue;
                // A count of 0 or below hides every slot, and a count above SlotCount shows them
                // all. Null slots are skipped but still take up an index.
                _animals[i].SetActive(i < count);
            }
        }

        private void Awake()
        {
            // Start with nothing shown until a count is set.
            SetVisibleCount(0);
        }
    }
}
