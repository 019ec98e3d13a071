using System.Collections.Generic;

namespace App.Social
{
    // Cache global des catégories de contacts de l'utilisateur (categoryId -> catégorie),
    // mis à jour à chaque réception de la liste. Sert à résoudre la pastille et la couleur
    // d'un contact sans nouvel appel réseau.
    public static class ContactCategoryCache
    {
        private static readonly Dictionary<int, ContactCategory> _byId = new Dictionary<int, ContactCategory>();

        private static readonly Dictionary<string, ContactCategory> _byKind = new Dictionary<string, ContactCategory>();

        //--------------------------------------------------------------------------------------------------------------------
        public static void Set(List<ContactCategory> categories)
        {
            // Cleared first, so categories missing from the new list disappear instead of
            // lingering.
            _byId.Clear();
            _byKind.Clear();

            if (categories == null)
            {
                return;
            }

            foreach (ContactCategory category in categories)
            {
                if (category == null)
                {
                    continue;
                }

                // Duplicate ids or kinds keep the last one in the list.
                _byId[category.Id] = category;
                // Categories without a kind are reachable only by id.
                if (!string.IsNullOrEmpty(category.Kind))
                {
                    _byKind[category.Kind] = category;
                }
            }
        }

        //--------------------------------------------------------------------------------------------------------------------
        public static ContactCategory ById(int id)
        {
            // Null when the id is unknown or the list has not been received yet.
            return _byId.TryGetValue(id, out ContactCategory category) ? category : null;
        }

        // Catégorie d'un onglet système (urgences, en attente…).
        public static ContactCategory ByKind(string kind)
        {
            if (string.IsNullOrEmpty(kind))
            {
                return null;
            }

            return _byKind.TryGetValue(kind, out ContactCategory category) ? category : null;
        }
    }
}
