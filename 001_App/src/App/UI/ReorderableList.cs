/*
 * Keeps an ordered set of row handles under one container and lets the user reorder them, either
 * one step at a time through MoveRow or by dragging through BeginDrag, UpdateDrag and EndDrag. The
 * order is read from the sibling indices of row roots that are direct children of the container.
 * Moving a row therefore means calling SetSiblingIndex relative to the first such row and then
 * forcing a layout rebuild. Only one list is in reorder mode at a time: entering on one list exits
 * the current Active list, and static listeners hear every mode change. Commit finishes a drag in
 * progress, while ExitReorderMode and OnDisable roll it back.
 */
using System;
using System.Collections.Generic;
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace App.UI
{
    // Gestion de la liste d'un écran en mode réordonnancement.
    //
    // Les rangées enregistrées (RegisterRow) ne sont visibles qu'en mode
    // réordonnancement ; elles s'y déplacent d'un cran à la fois par le geste
    // d'accessibilité (MoveRow) ou au glisser-déplacer, chaque changement
    // d'ordre étant signalé par onReordered. Commit() termine un glisser en
    // cours, appelle onCommit puis quitte le mode.
    //
    // EnterReorderMode()/ExitReorderMode()/Commit() restent appelables pour
    // provoquer explicitement l'état.
    public class ReorderableList : MonoBehaviour
    {
        [SerializeField]
        private RectTransform _container;   // conteneur ; transform du composant si non renseigné
        [Tooltip("Prefab du cadre arrondi affiché autour de la ligne en cours de déplacement.")]
        [SerializeField]
        private RectTransform _dragFramePrefab;

        /// <summary>
        /// Receives (from, to) as positions among the ordered draggable rows, not as raw sibling
        /// indices. It is raised on each MoveRow step and once per drag whose end slot differs from
        /// its start.
        /// </summary>
        public Action<int, int> onReordered;
        /// <summary>
        /// Raised by Commit after any drag has been ended and before reorder mode is left, so the
        /// listener sees the final order.
        /// </summary>
        public Action onCommit;

        private readonly List<ReorderableRowHandle> _rows = new List<ReorderableRowHandle>();
        /// <summary>
        /// When false, EnterReorderMode does nothing, but a mode that was already entered is not
        /// left.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Holds the first trigger registered since the last ClearRows. Only that trigger is
        /// flagged as the accessible entry.
        /// </summary>
        private ReorderModeTrigger _entryTrigger;
        /// <summary>
        /// Both the start position and the current slot of the dragged row are -1 whenever no drag
        /// is active.
        /// </summary>
        private int _dragFromIndex = -1;
        private int _dragSlotIndex = -1;
        private ReorderableRowHandle _dragRow;
        private GameObject _dragFrame;
        // Position d'origine de la rangée déplacée, pour annuler le geste.
        private int _dragOriginSibling = -1;

        // Liste en mode réordonnancement. static : un seul écran réordonnable
        // à la fois.
        public static ReorderableList Active { get; private set; }
        /// <summary>
        /// Static, so it reports enters (true) and exits (false) of every list.
        /// </summary>
        public static event Action<bool> onAnyModeChanged;

        public static void CommitActive() { Active?.Commit(); }

        public bool isReorderMode { get; private set; }

        private RectTransform Container => _container != null ? _container : (RectTransform)transform;

        public void SetEnabled(bool enabled) { _enabled = enabled; }

        // Inscrit une rangée et son déclencheur ; le premier déclencheur
        // inscrit sert d'entrée accessible.
        public void RegisterRow(ReorderableRowHandle handle, ReorderModeTrigger trigger)
        {
            // Duplicate rows are ignored. A new row takes the current mode's visibility, so a row
            // added during reorder mode shows at once.
            if (handle != null && !_rows.Contains(handle))
            {
                handle.Bind(this);
                handle.SetVisible(isReorderMode);
                _rows.Add(handle);
            }

            if (trigger != null)
            {
                trigger.Bind(this);
                if (_entryTrigger == null) { _entryTrigger = trigger; }
                trigger.SetAccessibleEntry(trigger == _entryTrigger);
            }
        }

        /// <summary>
        /// Forgets the rows and the entry trigger without unbinding them or changing their
        /// visibility, so the next registered trigger becomes the entry.
        /// </summary>
        public void ClearRows()
        {
            _rows.Clear();
            _entryTrigger = null;
        }

        public void EnterReorderMode()
        {
            if (!_enabled || isReorderMode) { return; }
            // The previous list exits first, which cancels its drag and raises its false mode
            // change before this list raises true.
            if (Active != null && Active != this) { Active.ExitReorderMode(); }
            isReorderMode = true;
            Active = this;
            foreach (ReorderableRowHandle handle in _rows)
            {
                if (handle != null) { handle.SetVisible(true); }
            }
            onAnyModeChanged?.Invoke(true);
            AccessibilityManager.Announce(
                AccessibilityLabels.Localize("Accessibility_ReorderModeOn"));
        }

        public void ExitReorderMode()
        {
            if (!isReorderMode) { return; }
            isReorderMode = false;
            if (Active == this) { Active = null; }
            CancelActiveDrag();
            foreach (ReorderableRowHandle handle in _rows)
            {
                if (handle != null) { handle.SetVisible(false); }
            }
            onAnyModeChanged?.Invoke(false);
        }

        public void Commit()
        {
            if (!isReorderMode) { return; }
            // Ending the drag here keeps the row at its dragged slot and reports it through
            // onReordered; ExitReorderMode alone would move the row back.
            if (_dragRow != null) { EndDrag(_dragRow); }
            onCommit?.Invoke();
            ExitReorderMode();
        }

        /// <summary>
        /// Positions in this list are the ones that onReordered, PositionOf and the drag slots use.
        /// Rows with a null root or a different parent are left out.
        /// </summary>
        private List<RectTransform> OrderedDraggables()
        {
            var list = new List<RectTransform>();
            RectTransform container = Container;
            foreach (ReorderableRowHandle handle in _rows)
            {
                if (handle == null || handle.rowRoot == null) { continue; }
                if (handle.rowRoot.parent != container) { continue; }
                list.Add(handle.rowRoot);
            }
            list.Sort((a, b) => a.GetSiblingIndex().CompareTo(b.GetSiblingIndex()));
            return list;
        }

        public void MoveRow(ReorderableRowHandle row, int delta)
        {
            if (!isReorderMode || row == null || row.rowRoot == null) { return; }
            List<RectTransform> list = OrderedDraggables();
            int index = list.IndexOf(row.rowRoot);
            if (index < 0) { return; }
            // Delta is clamped to the ends. With 4 rows, moving index 0 by -1 gives target 0 and
            // returns with no change, while moving index 1 by +1 gives target 2 and the row
            // becomes sibling first + 2.
            int target = Mathf.Clamp(index + delta, 0, list.Count - 1);
            if (target == index) { return; }
            int first = list[0].GetSiblingIndex();
            row.rowRoot.SetSiblingIndex(first + target);
            // Rebuilding now makes the row rects reflect the new order immediately instead of at
            // the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(Container);
            onReordered?.Invoke(index, target);
            AccessibilityManager.RefreshHierarchy();
        }

        public (int index, int count) PositionOf(ReorderableRowHandle row)
        {
            List<RectTransform> list = OrderedDraggables();
            // The position is 1-based. A null row, or a row missing from the list (where IndexOf
            // gives -1), yields 0.
            return (row != null ? list.IndexOf(row.rowRoot) + 1 : 0, list.Count);
        }

        public void BeginDrag(ReorderableRowHandle row, PointerEventData ped)
        {
            if (!isReorderMode || row == null || row.rowRoot == null) { return; }
            List<RectTransform> list = OrderedDraggables();
            // A row that is not parented to the container gives -1, and the drag is ignored with
            // no drag state set.
            _dragFromIndex = list.IndexOf(row.rowRoot);
            if (_dragFromIndex < 0) { return; }
            _dragRow = row;
            _dragSlotIndex = _dragFromIndex;
            // The raw sibling index is kept so that a cancel can put the row back exactly where it
            // was.
            _dragOriginSibling = row.rowRoot.GetSiblingIndex();
            ShowDragFrame(row.rowRoot);
        }

        public void UpdateDrag(ReorderableRowHandle row, PointerEventData ped)
        {
            // Only the row that began the drag is followed; events from other rows are dropped.
            if (_dragRow == null || _dragRow != row || row.rowRoot == null) { return; }
            RectTransform container = Container;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(container, ped.position, ped.pressEventCamera, out Vector2 localPoint)) { return; }

            List<RectTransform> ordered = OrderedDraggables();
            if (ordered.Count == 0) { return; }
            int first = ordered[0].GetSiblingIndex();

            // Emplacement visé : nombre d'autres rangées dont le centre se
            // trouve au-dessus du pointeur.
            int slot = 0;
            foreach (RectTransform other in ordered)
            {
                if (other == _dragRow.rowRoot) { continue; }
                // Centres are compared in container space with y growing upward. With other rows
                // centred at y 100, 50 and 0 and the pointer at y 30, two rows are above, so the
                // slot is 2.
                Vector2 otherCenter = container.InverseTransformPoint(other.TransformPoint(other.rect.center));
                if (otherCenter.y > localPoint.y) { slot++; }
            }
            slot = Mathf.Clamp(slot, 0, ordered.Count - 1);

            if (slot != _dragSlotIndex)
            {
                _dragSlotIndex = slot;
                // The row moves live during the drag, so EndDrag only has to report the net
                // change.
                _dragRow.rowRoot.SetSiblingIndex(first + slot);
                LayoutRebuilder.ForceRebuildLayoutImmediate(container);
            }
        }

        public void EndDrag(ReorderableRowHandle row)
        {
            if (_dragRow == null || _dragRow != row) { return; }
            // Drag state is cleared before onReordered fires, so a listener sees no drag in
            // progress.
            RestoreDragVisual();
            int from = _dragFromIndex;
            int to = _dragSlotIndex;
            _dragRow = null;
            _dragFromIndex = -1;
            _dragSlotIndex = -1;
            if (to != from && from >= 0 && to >= 0)
            {
                onReordered?.Invoke(from, to);
            }
        }

        /// <summary>
        /// Disabling leaves reorder mode and cancels any drag without raising onCommit.
        /// </summary>
        private void OnDisable() { ExitReorderMode(); }

        // Annule le glisser en cours en remettant la rangée à sa place d'origine.
        private void CancelActiveDrag()
        {
            if (_dragRow == null) { return; }
            if (_dragRow.rowRoot != null && _dragOriginSibling >= 0)
            {
                _dragRow.rowRoot.SetSiblingIndex(_dragOriginSibling);
            }
            _dragOriginSibling = -1;
            RestoreDragVisual();
            _dragRow = null;
            _dragFromIndex = -1;
            _dragSlotIndex = -1;
        }

        // Le cadre est instancié dans la rangée, en dernier enfant, pour être
        // dessiné au-dessus de son contenu.
        private void ShowDragFrame(RectTransform rowRoot)
        {
            if (_dragFramePrefab == null) { return; }
            RectTransform inst = UnityEngine.Object.Instantiate(_dragFramePrefab, rowRoot, false);
            inst.SetAsLastSibling();
            _dragFrame = inst.gameObject;
        }

        private void RestoreDragVisual()
        {
            if (_dragFrame != null)
            {
                UnityEngine.Object.Destroy(_dragFrame);
                _dragFrame = null;
            }
        }
    }
}
