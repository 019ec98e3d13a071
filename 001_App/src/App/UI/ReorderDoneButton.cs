using UnityEngine;
using UnityEngine.UI;

namespace App.UI
{
    // Generic "Done" affordance for reorder mode. Its content is shown
    // in reorder mode and hidden otherwise; clicking calls
    // ReorderableList.CommitActive().
    public class ReorderDoneButton : MonoBehaviour
    {
        [SerializeField] private GameObject _content;
        [SerializeField] private Button _button;

        private void Awake()
        {
            if (_button != null)
            {
                _button.onClick.AddListener(OnClicked);
            }
            if (_content != null)
            {
                // Hidden until a list announces reorder mode.
                _content.SetActive(false);
            }
            // Static event, so the OnDestroy unsubscribe is required or a destroyed button is
            // still called.
            ReorderableList.onAnyModeChanged += OnModeChanged;
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnClicked);
            }
            ReorderableList.onAnyModeChanged -= OnModeChanged;
        }

        private void OnModeChanged(bool active)
        {
            if (_content != null)
            {
                _content.SetActive(active);
            }
        }

        private void OnClicked()
        {
            ReorderableList.CommitActive();
        }
    }
}
