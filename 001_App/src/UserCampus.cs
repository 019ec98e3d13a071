/*
 * Describes one campus by numeric id, name and city. It is built either empty or from a server
 * dictionary whose id is read with 0 passed as the last argument, the same id the parameterless
 * constructor leaves.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;


/// <summary>
/// Modèle d'un campus d'un établissement.
/// </summary>
[System.Serializable]
public class UserCampus
{
    // dictionary keys
    public const string KEY_ID         = "id";
    public const string KEY_NAME       = "name";
    public const string KEY_CITY       = "city";

    // variables
    public int    id;
    public string name;
    public string city;

    public UserCampus() { }

    public UserCampus(Dictionary<string, dynamic> dic)
    {
        this.id   = DicTools.GetValueInt32(dic, KEY_ID, 0);
        this.name = DicTools.GetValueString(dic, KEY_NAME);
        this.city = DicTools.GetValueString(dic, KEY_CITY);
    }
}
