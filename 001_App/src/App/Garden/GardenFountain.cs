using UnityEngine;

namespace App.Garden
{
    /// <summary>
    /// The fountain's water: flow 0 is still water and each flow step turns on one more jet, in
    /// array order (the server's fountain flow runs from 0 to 4). A flow above the jet count
    /// shows every jet.
    /// </summary>
    public class GardenFountain : MonoBehaviour
    {
        [SerializeField] private GameObject[] _jets = new GameObject[0];

        public void SetFlow(int flow)
        {
            if (_jets == null)
                return;
            for (int i = 0; i < _jets.Length; i++)
            {
                if (_jets[i] != null)
                    _jets[i].SetActive(i < flow);
            }
        }
    }
}
