/*
 * Models an establishment with its full campus list and the subset the user selected, both rebuilt
 * from a server dictionary. UpdateData replaces the two lists with new ones built by
 * ParseCampusList, so code holding an earlier list keeps the old contents.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;


/// <summary>
/// Modèle d'un établissement de l'utilisateur.
/// Contient ses campus (sélectionnés ou non) et les données nécessaires à l'affichage.
/// </summary>
[System.Serializable]
public class UserEstablishment
{
    // dictionary keys
    public const string KEY_ID         = "id";
    public const string KEY_NAME       = "name";
    public const string KEY_SLUG       = "slug";
    public const string KEY_CITY       = "city";
    public const string KEY_CAMPUSES          = "campuses";
    public const string KEY_CAMPUSES_SELECTED = "campuses_selected";

    // variables
    public int    id;
    public string name;
    public string slug;
    public string city;
    /// <summary>
    /// These initializers keep both lists empty rather than null after the parameterless
    /// constructor, or when UpdateData gets a null dictionary on a new object.
    /// </summary>
    public List<UserCampus> campuses = new List<UserCampus>();
    public List<UserCampus> campusesSelected = new List<UserCampus>();

    public UserEstablishment() { }

    public UserEstablishment(Dictionary<string, dynamic> dic)
    {
        UpdateData(dic);
    }

    public void UpdateData(Dictionary<string, dynamic> dic)
    {
        if (dic == null)
            return;

        this.id   = DicTools.GetValueInt32(dic, KEY_ID, 0);
        this.name = DicTools.GetValueString(dic, KEY_NAME);
        this.slug = DicTools.GetValueString(dic, KEY_SLUG);
        this.city = DicTools.GetValueString(dic, KEY_CITY);

        this.campuses         = ParseCampusList((List<object>)DicTools.GetValueList(dic, KEY_CAMPUSES));
        // campusesSelected gets its own UserCampus instances, separate from those in campuses, so
        // selected campuses must be matched by id, not by reference.
        this.campusesSelected = ParseCampusList((List<object>)DicTools.GetValueList(dic, KEY_CAMPUSES_SELECTED));
    }

    private static List<UserCampus> ParseCampusList(List<object> raw)
    {
        List<UserCampus> result = new List<UserCampus>();
        if (raw == null)
            return result;

        // Entries that are not dictionaries are skipped silently, and a null list yields an empty
        // result.
        foreach (var item in raw)
        {
            if (item is Dictionary<string, dynamic> campusDic)
                result.Add(new UserCampus(campusDic));
        }
        return result;
    }
}
