using System.Collections.Generic;
using App.Managers;
using App.Popups;
using UnityEngine;

namespace App.Guides
{
    /// <summary>
    /// Repères visés par les guides, nommés "Owner/Repère" (owner = NOM DE TYPE du
    /// composant ; repère = chaîne libre, un composant peut en porter plusieurs).
    /// Les cibles sont des objets EXISTANTS de l'app : le guide les surligne.
    /// Un Popup actif se retrouve sous son nom de type : son panneau ("Panel")
    /// et son bouton de fermeture ("Close") se ciblent sans enregistrement.
    /// </summary>
    public static class GuideAnchors
    {
        public const string PANEL = "Panel";
        public const string CLOSE = "Close";

        private class Entry
        {
            public Component owner;
            public string id;
            public RectTransform[] targets;
            public bool list;
        }
        private static readonly List<Entry> _entries = new List<Entry>();

        // Guides pris en charge par une autre vue (ex. Ma journée).
        public static void SetPending(string id, bool pending)
        {
            if (pending) _pending.Add(id);
            else _pending.Remove(id);
        }
        public static bool IsPending(string id) => !string.IsNullOrEmpty(id) && _pending.Contains(id);
        private static readonly HashSet<string> _pending = new HashSet<string>();

        public static void Register(Component owner, string name, params Component[] targets)
        {
            // The id uses the runtime type name, so a subclass registers under its own name.
            if (owner != null) RegisterAs(owner, owner.GetType().Name, name, targets);
        }

        /// <summary>
        /// Rangées d'une liste comme repère : la première rangée VISIBLE est visée
        /// au moment de la recherche.
        /// </summary>
        public static void RegisterList(Component owner, string name, Transform rows, string ownerName = null)
        {
            if (owner == null || !(rows is RectTransform rt)) return;
            Add(owner, (ownerName ?? owner.GetType().Name) + "/" + name, new RectTransform[]{ rt }, true);
        }

        /// <summary>
        /// ownerName : clé stable utilisée à la place du nom de type dans l'id.
        /// </summary>
        public static void RegisterAs(Component owner, string ownerName, string name, params Component[] targets)
        {
            if (owner == null || targets == null) return;
            List<RectTransform> valid = new List<RectTransform>();
            foreach (Component t in targets)
                if (t != null && t.transform is RectTransform rt) valid.Add(rt);
            // If no target has a RectTransform, nothing is registered.
            if (valid.Count == 0) return;
            Add(owner, ownerName + "/" + name, valid.ToArray(), false);
        }

        public static bool TryFind(string id, out RectTransform[] targets)
        {
            targets = null;
            if (string.IsNullOrEmpty(id)) return false;
            // Unity's == null is true for destroyed components, so entries of destroyed owners are
            // purged here.
            _entries.RemoveAll(e => e.owner == null);
            foreach (Entry e in _entries)
            {
                // Several owners may register the same id. The first whose owner is active and has
                // a visible target wins.
                if (e.id != id || !e.owner.gameObject.activeInHierarchy) continue;
                List<RectTransform> valid = new List<RectTransform>();
                if (e.list)
                {
                    // A list entry stores only the rows container. The row is picked now, so it
                    // follows rebuilt or scrolled lists.
                    RectTransform row = FirstRow(e.targets[0]);
                    if (row != null) valid.Add(row);
                }
                else foreach (RectTransform t in e.targets) if (Visible(t)) valid.Add(t);
                // If nothing is visible, the next entry with this id is tried, then the popup
                // lookup.
                if (valid.Count == 0) continue;
                targets = valid.ToArray();
                return true;
            }
            return TryFindPopupPart(id, out targets);
        }

        private static void Add(Component owner, string id, RectTransform[] targets, bool list)
        {
            // There is one entry per owner and id. Registering again replaces the targets rather
            // than adding a duplicate.
            _entries.RemoveAll(e => e.owner == null || (e.owner == owner && e.id == id));
            _entries.Add(new Entry { owner = owner, id = id, targets = targets, list = list });
        }

        private static bool Visible(RectTransform rt)
            => rt != null && rt.gameObject.activeInHierarchy && rt.rect.width >= 1f && rt.rect.height >= 1f;

        private static RectTransform FirstRow(RectTransform rows)
        {
            if (rows == null || !rows.gameObject.activeInHierarchy) return null;
            foreach (Transform child in rows)
                if (child is RectTransform rt && Visible(rt)) return rt;
            return null;
        }

        // L'id "NomDeType/Repère" part sur un Popup si le type est actif
        // et, pour "Close", s'il a un bouton de fermeture.
        private static bool TryFindPopupPart(string id, out RectTransform[] targets)
        {
            targets = null;
            int cut = id.IndexOf('/');
            // Skips ids with no slash or an empty type part.
            if (cut <= 0) return false;
            string part = id.Substring(cut + 1);
            if (part != PANEL && part != CLOSE) return false;
            string type = id.Substring(0, cut);
            // two overlays open → target the topmost one
            PopupManager pm = AppManager.instance != null ? AppManager.instance.popupManager : null;
            if (pm == null || pm.popupRoot == null) return false;
            // Children are scanned from last to first because the last sibling draws on top.
            for (int i = pm.popupRoot.childCount - 1; i >= 0; i--)
            {
                Popup popup = pm.popupRoot.GetChild(i).GetComponent<Popup>();
                if (popup == null || !popup.gameObject.activeInHierarchy || popup.GetType().Name != type) continue;
                if (part == CLOSE)
                {
                    // Only the topmost popup of that type is checked. If its close button is
                    // missing or inactive, the lookup fails without trying lower popups.
                    if (popup.closeButton == null || !popup.closeButton.gameObject.activeInHierarchy) return false;
                    targets = new RectTransform[]{ (RectTransform)popup.closeButton.transform };
                    return true;
                }
                // "Visual" = le VRAI panneau : le popup racine s'étire sur tout l'écran
                Transform p = FindChild(popup.transform, "Visual");
                // Without a "Visual" descendant, the full-screen root is targeted. FindChild
                // searches depth-first, and the first match wins.
                targets = new RectTransform[]{ (RectTransform)(p != null ? p : popup.transform) };
                return true;
            }
            return false;
        }

        private static Transform FindChild(Transform parent, string name)
        {
            foreach (Transform c in parent)
            {
                if (c.name == name) return c;
                Transform r = FindChild(c, name);
                if (r != null) return r;
            }
            return null;
        }
    }
}
