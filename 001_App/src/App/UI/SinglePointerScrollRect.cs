using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace App.UI
{
    // ScrollRect à un seul propriétaire de geste.
    // Évite que deux doigts fassent défiler deux fois : seul le pointeur qui
    // a commencé le glissement peut le poursuivre.
    public class SinglePointerScrollRect : ScrollRect
    {
        /// <summary>
        /// This sentinel is below every pointer id Unity uses: mouse buttons are -1 to -3 and
        /// touches start at 0.
        /// </summary>
        private const int NO_POINTER = -1000;

        private bool _panLocked;
        private int _dragPointerId = NO_POINTER;

        // Verrouillage du défilement : tant qu'il est actif, aucun glissement
        // ne commence ni ne se poursuit. La molette (OnScroll) n'est pas
        // concernée.
        public bool PanLocked
        {
            get => _panLocked;
            set
            {
                if (_panLocked == value) { return; }
                _panLocked = value;
                if (!_panLocked) { return; }

                // Un glissement déjà en cours meurt avec le verrou.
                _dragPointerId = NO_POINTER;
                // StopMovement also ends any inertia left over from the cut-off drag.
                StopMovement();
            }
        }

        public override void OnBeginDrag(PointerEventData eventData)
        {
            // A second finger cannot start a drag while one finger already owns it.
            if (_panLocked || _dragPointerId != NO_POINTER) { return; }
            _dragPointerId = eventData.pointerId;
            base.OnBeginDrag(eventData);
        }

        public override void OnDrag(PointerEventData eventData)
        {
            // Drag events from any pointer other than the owner are dropped.
            if (_panLocked || eventData.pointerId != _dragPointerId) { return; }
            base.OnDrag(eventData);
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            // The pointer slot is freed only when the owner's drag ends.
            if (eventData.pointerId == _dragPointerId)
            {
                _dragPointerId = NO_POINTER;
            }
            else if (_dragPointerId != NO_POINTER)
            {
                return;
            }
            base.OnEndDrag(eventData);
        }
    }
}
