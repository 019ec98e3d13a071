/*
 * Keeps an in-memory cache of the user's tags and tag categories, built from the lists the tags
 * and categories web services return. Refresh reconciles both caches by id: matching items are
 * updated in place, unknown ones are added, and cached items absent from the new list are dropped.
 * onTagDeleted fires for each dropped tag once the list is already pruned. Lookups are linear
 * scans over the lists. The formatting and energy helpers turn a list of tag ids into a
 * comma-separated label string, a rich-text string or an energy total, skipping ids not found in
 * the cache.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine;
using UnityEngine.UI;

public class UserTags
{
    // ---------- Structures de données ----------
    public class Tag
    {
        public const string KEY_ID          = "id";
        public const string KEY_CATEGORY    = "category_id";
        public const string KEY_LABEL       = "label";
        public const string KEY_COLOR       = "color";
        public const string KEY_ENERGY_POINTS = "energy_points";

        public string id { get; private set; }
        public string categoryId { get; private set; }
        public string label { get; private set; }
        public Color color { get; private set; }
        public int energy { get; private set; }

        /// <summary>
        /// Nonzero energy is appended in parentheses with an explicit sign. For example, label
        /// "Sport" with energy 3 gives "Sport (+3)" inside the color tag, and energy -2 gives
        /// "Sport (-2)" because the minus comes from the number itself. &lt;nobr&gt; keeps the
        /// label from wrapping across lines.
        /// </summary>
        public string GetColoredLabel()
        {
            if (energy != 0)
                return string.Format("<nobr><color={0}>{1} ({2}{3})</color></nobr>",
                    UtilsColor.ToHTML(color), label, energy > 0 ? "+" : "", energy);
            return "<nobr><color=" + UtilsColor.ToHTML(color) + ">" + label + "</color></nobr>";
        }

        public Tag(Dictionary<string, object> dic)
        {
            UpdateData(dic);
        }

        /// <summary>
        /// A null dictionary keeps every current value. Otherwise all fields are overwritten: an
        /// unreadable color becomes magenta, and a missing energy becomes 0.
        /// </summary>
        public void UpdateData(Dictionary<string, object> dic)
        {
            if (dic == null)
                return;

            id = DicTools.GetValueString(dic, KEY_ID);
            categoryId = DicTools.GetValueString(dic, KEY_CATEGORY);
            label = DicTools.GetValueString(dic, KEY_LABEL);
            color = UtilsColor.FromHTML(DicTools.GetValueString(dic, KEY_COLOR), Color.magenta);
            energy = DicTools.GetValueInt32(dic, KEY_ENERGY_POINTS, 0);
        }
    }

    public class Category
    {
        public const string KEY_ID = "id";
        public const string KEY_NAME = "name";
        public const string KEY_DESC = "description";

        public string id { get; private set; }
        public string name { get; private set; }
        public string description { get; private set; }

        public Category(Dictionary<string, object> dic)
        {
            UpdateData(dic);
        }

        /// <summary>
        /// A null dictionary keeps the current values.
        /// </summary>
        public void UpdateData(Dictionary<string, object> dic)
        {
            if (dic == null)
                return;

            id = DicTools.GetValueString(dic, KEY_ID);
            name = DicTools.GetValueString(dic, KEY_NAME);
            description = DicTools.GetValueString(dic, KEY_DESC);
        }
    }

    // ---------- Fields ----------
    private List<Tag> _tagList;
    private List<Category> _categoryList;

    // ---------- Propriétés ----------
    public List<Tag> tagList
    {
        get
        {
            return _tagList;
        }
    }

    public List<Category> categoryList
    {
        get
        {
            return _categoryList;
        }
    }

    // ---------- Constructeur ----------
    public UserTags(List<object> tagList, List<object> categoryList)
    {
        _tagList = new List<Tag>();
        _categoryList = new List<Category>();
        // The lists are created empty first, so Refresh treats every incoming item as new.
        Refresh(tagList, categoryList);
    }

    // ---------- Méthodes ----------
    public void Refresh(List<object> tagList, List<object> categoryList)
    {
        if (_tagList == null)
        {
            _tagList = new List<Tag>();
        }

        if (_categoryList == null)
        {
            _categoryList = new List<Category>();
        }

        // CATEGORIES
        // Les catégories présentes dans la liste sont soit mises à jour soit nouvellement ajoutées
        HashSet<string> categoryIdSet = new HashSet<string>();

        if (categoryList != null)
        {
            foreach (object catObj in categoryList)
            {
                // Entries that are not dictionaries are ignored. When an id appears twice in the
                // list, the second entry updates the category created by the first.
                if (catObj is Dictionary<string, object> dic)
                {
                    string id = DicTools.GetValueString(dic, Category.KEY_ID);
                    // An entry without an id is still added below but is missing from the id set,
                    // so the removal pass drops it again in the same call.
                    if (!string.IsNullOrEmpty(id))
                    {
                        categoryIdSet.Add(id);
                    }
                    
                    Category cat = GetCategoryFromId(id);
                    if (cat != null)
                    {
                        cat.UpdateData(dic);
                    }
                    else
                    {
                        _categoryList.Add(new Category(dic));
                    }
                }
            }
        }
            
        // Les catégories présentes localement mais pas dans la liste sont 
        // considérées comme supprimées (donc retirées)
        for (int i = _categoryList.Count - 1; i >= 0; i--)
        {
            // Iterating backwards keeps the remaining indices valid while removing. Tags of a
            // removed category stay in the tag list here, unlike with RemoveCategory.
            if (!categoryIdSet.Contains(_categoryList[i].id))
            {
                _categoryList.RemoveAt(i);
            }
        }

        // TAGS
        // Les tags présents dans la liste sont soit mis à jour soit nouvellements ajoutées
        HashSet<string> tagIdSet = new HashSet<string>();
        
        if (tagList != null)
        {
            foreach (object tagObj in tagList)
            {
                if (tagObj is Dictionary<string, object> dic)
                {
                    string id = DicTools.GetValueString(dic, Tag.KEY_ID);
                    if (!string.IsNullOrEmpty(id))
                    {
                        tagIdSet.Add(id);
                    }
                    
                    Tag tag = GetTagFromId(id);
                    if (tag != null)
                    {
                        tag.UpdateData(dic);
                    }
                    else
                    {
                        _tagList.Add(new Tag(dic));
                    }
                }
            }
        }

        // Les tags présents localement mais pas dans la liste sont considérés comme
        // supprimées (donc retirées)
        List<Tag> removedTagList = new List<Tag>();
        
        // Removed tags are collected first and the events raised afterwards, so handlers see a tag
        // list that no longer contains any of them.
        for (int i = _tagList.Count - 1; i >= 0; i--)
        {
            if (!tagIdSet.Contains(_tagList[i].id))
            {
                removedTagList.Add(_tagList[i]);
                _tagList.RemoveAt(i);
            }
        }

        foreach (Tag t in removedTagList)
        {
            onTagDeleted?.Invoke(t);
        }
    }

    /// <summary>
    /// Returns the first tag with an exactly equal id, or null, which includes the case where the
    /// cache holds no such id.
    /// </summary>
    public Tag GetTagFromId(string id)
    {
        foreach (Tag tag in _tagList)
        {
            if (tag.id == id)
            {
                return tag;
            }
        }

        return null;
    }

    /// <summary>
    /// Both label and category must match exactly, with case-sensitive comparison.
    /// </summary>
    public Tag GetTagFromNameInCategory(string name, string categoryId)
    {
        foreach (Tag tag in _tagList)
        {
            if (tag.label == name && tag.categoryId == categoryId)
            {
                return tag;
            }    
        }

        return null;
    }

    // Retrouve un tag par son label seul, en comparaison insensible à la casse.
    public Tag GetTagFromName(string name)
    {
        // Null or empty names never match, and when several labels differ only by case the first
        // one in the list wins.
        if (string.IsNullOrEmpty(name))
            return null;

        foreach (Tag tag in _tagList)
        {
            if (tag.label != null && string.Equals(tag.label, name, System.StringComparison.OrdinalIgnoreCase))
            {
                return tag;
            }
        }

        return null;
    }

    /// <summary>
    /// Swaps in the given object for the cached tag with the same id, which moves it to the end of
    /// the list. Unknown ids are ignored.
    /// </summary>
    public void UpdateTag(Tag tag)
    {
        Tag t = GetTagFromId(tag.id);
        if (t != null)
        {
            _tagList.Remove(t);
            _tagList.Add(tag);
        }
    }

    public event System.Action<Tag> onTagDeleted;

    /// <summary>
    /// The event fires only when the tag instance was actually in the list, so removing it twice
    /// notifies once.
    /// </summary>
    public void RemoveTag(Tag tag)
    {
        if (_tagList.Contains(tag))
        {
            _tagList.Remove(tag);
            onTagDeleted?.Invoke(tag);
        }
    }

    public Category GetCategoryFromId(string id)
    {
        foreach (Category cat in _categoryList)
        {
            if (cat.id == id)
            {
                return cat;
            }
        }

        return null;
    }

    public Category GetCategoryFromName(string name)
    {
        foreach (Category cat in _categoryList)
        {
            if (cat.name == name)
            {
                return cat;
            }
        }

        return null;
    }

    /// <summary>
    /// Same swap as UpdateTag: the category moves to the end of the list, and unknown ids are
    /// ignored.
    /// </summary>
    public void UpdateCategory(Category cat)
    {
        Category t = GetCategoryFromId(cat.id);
        if (t != null)
        {
            _categoryList.Remove(t);
            _categoryList.Add(cat);
        }
    }

    public void RemoveCategory(Category cat)
    {
        // Removes the category's tags first, raising onTagDeleted for each. The loop runs
        // backwards because RemoveTag shrinks the list under it.
        for (int i = _tagList.Count - 1; i >= 0; i--)
        {
            if (_tagList[i].categoryId == cat.id)
            {
                RemoveTag(_tagList[i]);
            }
        }

        if (_categoryList.Contains(cat))
        {
            _categoryList.Remove(cat);
        }
    }

    /// <summary>
    /// Unknown ids are skipped. For example, ids ["a", "x", "b"], where "x" is not cached, give
    /// "LabelA, LabelB". A null list gives an empty string.
    /// </summary>
    public string GetTagsAsString(List<string> tagIdList)
    {
        string result = "";
        if (tagIdList != null)
        {
            foreach (string id in tagIdList)
            {
                Tag t = GetTagFromId(id);
                if (t != null)
                {
                    if (!string.IsNullOrEmpty(result))
                    {
                        result = result + ", " + t.label;
                    }
                    else
                    {
                        result = t.label;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Same joining rule as GetTagsAsString, but each part is the rich-text label from
    /// GetColoredLabel.
    /// </summary>
    public string GetColoredTagsAsString(List<string> tagIdList)
    {
        string result = "";
        if (tagIdList != null)
        {
            foreach (string id in tagIdList)
            {
                Tag t = GetTagFromId(id);
                if (t != null)
                {
                    if (!string.IsNullOrEmpty(result))
                    {
                        result = result + ", " + t.GetColoredLabel();
                    }
                    else
                    {
                        result = t.GetColoredLabel();
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Sums the energy of the known tags only. For example, tags worth +3 and -2 plus one unknown
    /// id give 1, and a null list gives 0.
    /// </summary>
    public int GetTagsEnergy(List<string> tagIdList)
    {
        int energy = 0;
        if (tagIdList != null)
        {
            foreach (string id in tagIdList)
            {
                Tag t = GetTagFromId(id);
                if (t != null)
                {
                    energy += t.energy;
                }
            }
        }

        return energy;
    }
}
