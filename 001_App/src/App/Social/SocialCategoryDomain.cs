using System.Collections.Generic;
using App.WebServices;

namespace App.Social
{
    /// <summary>
    /// Parametrage d'un domaine de categories (contacts, groupes). Les
    /// categories sont strictement par-utilisateur : la liste reste generique
    /// et porte l'opposition contacts/groupes via ce parametrage.
    /// </summary>
    public abstract class SocialCategoryDomain
    {
        /// <summary>Cle de locale de l'onglet du selecteur (ex
        /// <c>MenuCategories_Tab_Contacts</c>).</summary>
        public abstract string TabLocKey { get; }

        /// <summary>
        /// Returns an unstarted request; the caller runs it.
        /// </summary>
        public abstract WebServiceBase ListRequest(string token);

        /// <summary>Parse la liste d'un objet de reponse serveur.</summary>
        public abstract List<ISocialCategory> ParseList(Dictionary<string, object> dic);

        /// <param name="showBadge">null = defaut serveur.</param>
        public abstract WebServiceBase CreateRequest(string token, string name, string color, bool? showBadge);

        /// <remarks>Le renommage sert aussi a changer couleur et
        /// visibilite du badge.</remarks>
        public abstract WebServiceBase UpdateRequest(string token, int id, string name, string color, bool? showBadge);

        public abstract WebServiceBase DeleteRequest(string token, int id);

        /// <summary>Passe ordonnee complete des identifiants de categories du
        /// domaine pour l'utilisateur authentifie.</summary>
        public abstract WebServiceBase OrderRequest(string token, List<int> ids);

        /// <summary>
        /// Shared singletons; domains hold no state, so one instance each is enough.
        /// </summary>
        public static readonly SocialCategoryDomain Contacts = new ContactCategoryDomain();
        public static readonly SocialCategoryDomain Groups = new GroupCategoryDomain();
    }

    /// <summary>Categories de contacts, strictement propres a l'utilisateur.</summary>
    public class ContactCategoryDomain : SocialCategoryDomain
    {
        public override string TabLocKey => "MenuCategories_Tab_Contacts";
        public override WebServiceBase ListRequest(string token)
            => new WebServiceApiContactCategoriesList(token);
        public override List<ISocialCategory> ParseList(Dictionary<string, object> dic)
        {
            var list = new List<ISocialCategory>();
            // A null response gives an empty list rather than null.
            if (dic == null) return list;
            foreach (var cat in new ContactCategoryListResponse(dic).Items)
                list.Add(cat);
            return list;
        }
        public override WebServiceBase CreateRequest(string token, string name, string color, bool? showBadge)
            => new WebServiceApiContactCategoryCreate(token, name, color, showBadge);
        public override WebServiceBase UpdateRequest(string token, int id, string name, string color, bool? showBadge)
            => new WebServiceApiContactCategoryRename(token, id, name, color, showBadge);
        public override WebServiceBase DeleteRequest(string token, int id)
            => new WebServiceApiContactCategoryDelete(token, id);
        public override WebServiceBase OrderRequest(string token, List<int> ids)
            => new WebServiceApiContactCategoriesOrder(token, ids);
    }

    /// <summary>Categories de groupes : domaine back separe, mais
    /// strictement propres a l'utilisateur comme les contacts.</summary>
    public class GroupCategoryDomain : SocialCategoryDomain
    {
        public override string TabLocKey => "MenuCategories_Tab_Groups";
        public override WebServiceBase ListRequest(string token)
            => new WebServiceApiGroupCategoriesList(token);
        public override List<ISocialCategory> ParseList(Dictionary<string, object> dic)
        {
            var list = new List<ISocialCategory>();
            if (dic == null) return list;
            foreach (var cat in new GroupCategoryListResponse(dic).Items)
                list.Add(cat);
            return list;
        }
        public override WebServiceBase CreateRequest(string token, string name, string color, bool? showBadge)
            => new WebServiceApiGroupCategoryCreate(token, name, color, showBadge);
        public override WebServiceBase UpdateRequest(string token, int id, string name, string color, bool? showBadge)
            => new WebServiceApiGroupCategoryRename(token, id, name, color, showBadge);
        public override WebServiceBase DeleteRequest(string token, int id)
            => new WebServiceApiGroupCategoryDelete(token, id);
        public override WebServiceBase OrderRequest(string token, List<int> ids)
            => new WebServiceApiGroupCategoriesOrder(token, ids);
    }
}
