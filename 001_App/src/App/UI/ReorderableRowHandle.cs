/*
 * Makes a row reorderable by forwarding its drag events and its screen-reader slider gestures to
 * the list it is bound to, which holds all state and does the moving. The list drives visibility
 * through SetVisible, which also refreshes the spoken label from the row's text. Before Bind is
 * called, every gesture is dropped because the owner is null.
 */
using App.UI;
using TMPro;
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.EventSystems;

namespace App.UI
{
    // Poignée qui rend une rangée réordonnable : geste d'accessibilité
    // (incrément/décrément) et glisser-déplacer.
    //
    // Elle reçoit ses propres gestes et les transmet au ReorderableList
    // propriétaire, qui porte l'état (non interactif en dehors du mode
    // réordonnancement).
    public class ReorderableRowHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [SerializeField] private RectTransform _rowRoot;

        public RectTransform rowRoot => _rowRoot;

        private ReorderableList _owner;
        private AccessibleElement _accessible;

        private void Awake()
        {
            // Without an explicit root, the handle's parent is taken as the row. If that parent is
            // not a RectTransform, the root stays null and the list skips this row.
            if (_rowRoot == null) { _rowRoot = transform.parent as RectTransform; }
            SetupAccessibility();
        }

        public void Bind(ReorderableList owner) { _owner = owner; }

        public void SetVisible(bool visible)
        {
            if (gameObject.activeSelf != visible) { gameObject.SetActive(visible); }
            if (visible && _accessible != null)
            {
                _accessible.runtimeLabel = AccessibilityLabels
                    .Localize("Accessibility_ReorderRow")?.Replace("%NAME%", RowName());
            }
        }

        // Incrémenter remonte la rangée d'un cran, décrémenter la descend.
        private void SetupAccessibility()
        {
            _accessible = AccessibleElement.Ensure<AccessibleElement>(this);
            _accessible.role = UnityEngine.Accessibility.AccessibilityRole.Slider;
            // Increment maps to -1, toward the top, because positions count from the top of the
            // list.
            _accessible.incremented += () => { _owner?.MoveRow(this, -1); };
            _accessible.decremented += () => { _owner?.MoveRow(this, 1); };
            // The spoken value is recomputed on each query, so it follows every move.
            _accessible.valueGetter = PositionLabel;
        }

        private string PositionLabel()
        {
            if (_owner == null) { return string.Empty; }
            (int index, int count) = _owner.PositionOf(this);
            return AccessibilityLabels.Localize("Accessibility_ReorderPosition")?
                .Replace("%INDEX%", index.ToString()).Replace("%COUNT%", count.ToString()) ?? string.Empty;
        }

        // Nom de la rangée, d'après son texte localisé.
        private string RowName()
        {
            // The first child text that yields a non-empty name wins; if none does, an empty
            // string is returned.
            foreach (TMP_Text text in _rowRoot.GetComponentsInChildren<TMP_Text>())
            {
                string name = AccessibilityLabels.TextOf(text);
                if (name.Length > 0) { return name; }
            }
            return string.Empty;
        }

        void IBeginDragHandler.OnBeginDrag(PointerEventData ped) { _owner?.BeginDrag(this, ped); }
        void IDragHandler.OnDrag(PointerEventData ped) { _owner?.UpdateDrag(this, ped); }
        void IEndDragHandler.OnEndDrag(PointerEventData ped) { _owner?.EndDrag(this); }
    }
}
