/*
 * Blocking spinner popup: background taps are ignored, and Update turns _progressTr about its
 * forward axis at _speed × 5 degrees per second.
 */
using UnityEngine;

namespace App.Popups
{
    public class PopupLock : Popup
    {
        [Header("PopupLock")]
        [SerializeField] private Transform _progressTr;
        [SerializeField] private float _speed = 1f;

        protected override void OnBackgroundClicked()
        {
        }

        private void Update()
        {
            _progressTr.Rotate(Vector3.forward, _speed * Time.deltaTime * 5);
        }
    }
}
