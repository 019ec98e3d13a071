using System.Collections.Generic;
using ExternalTools.LangManager;

namespace App.Guides
{
    /// <summary>
    /// Catégories du centre de guides pour l'utilisateur lambda (pas les clés
    /// internes SPEC §5.1, pas le menu). Nom FR de repli si la clé est absente de
    /// la langue résolue.
    /// </summary>
    public static class GuideGroups
    {
        public class Group
        {
            public string key;
            public string fallbackLabel;
            public string[] guideIds;
            /// <summary>
            /// Looks up the key "GuideGroup_" + key, e.g. "GuideGroup_Care", and falls back to the
            /// French name.
            /// </summary>
            public string label => LocText.GetOr("GuideGroup_" + key, fallbackLabel);
        }

        public static readonly Group[] all = new Group[]
        {
            new Group { key = "FirstSteps", fallbackLabel = "Premiers pas", guideIds = new string[]{ "first_launch", "widgets" } },
            new Group { key = "Agenda", fallbackLabel = "Agenda", guideIds = new string[]{ "agenda" } },
            new Group { key = "Social", fallbackLabel = "Social et messages", guideIds = new string[]{ "social", "prerecorded" } },
            new Group { key = "Emergency", fallbackLabel = "Contacts d'urgence", guideIds = new string[]{ "emergency" } },
            new Group { key = "Infos", fallbackLabel = "Mes informations", guideIds = new string[]{ "my_infos", "campus_infos", "useful_apps" } },
            new Group { key = "Orga", fallbackLabel = "Mon organisation", guideIds = new string[]{ "todo_lists", "time_timer", "activity_report" } },
            new Group { key = "Care", fallbackLabel = "Prendre soin de moi", guideIds = new string[]{ "day_review", "my_energy", "ambiances", "sensors", "reflexive_time", "garden" } },
        };

        /// <summary>
        /// OTHER lists no ids. It only collects orphans and always comes last.
        /// </summary>
        private static readonly Group OTHER = new Group { key = "Other", fallbackLabel = "Autres guides", guideIds = new string[0] };

        /// <summary>
        /// Sert les guides par catégorie, puis tout guide encore orphelin (jamais
        /// perdu, SPEC 7.7). Seules les catégories ayant au moins un guide sont
        /// renvoyées. Liste vide ⇒ vue vide (la réponse du serveur fait foi).
        /// </summary>
        public static List<KeyValuePair<Group, List<AppGuide>>> Served(IReadOnlyList<AppGuide> guides)
        {
            var result = new List<KeyValuePair<Group, List<AppGuide>>>();
            // A null list gives the same empty result as an empty one.
            if (guides == null) return result;
            var used = new HashSet<string>();
            foreach (Group group in all)
            {
                var members = new List<AppGuide>();
                // Groups keep the order of all, and members keep the server's order. Ids the
                // server does not send simply do not appear.
                foreach (AppGuide g in guides) if (System.Array.IndexOf(group.guideIds, g.id) >= 0) members.Add(g);
                if (members.Count == 0) continue;
                foreach (AppGuide g in members) used.Add(g.id);
                result.Add(new KeyValuePair<Group, List<AppGuide>>(group, members));
            }
            var orphans = new List<AppGuide>();
            // An orphan is any guide whose id no group lists, such as one added on the server
            // only.
            foreach (AppGuide g in guides) if (!used.Contains(g.id)) orphans.Add(g);
            if (orphans.Count > 0) result.Add(new KeyValuePair<Group, List<AppGuide>>(OTHER, orphans));
            return result;
        }
    }
}
