/*
 * Holds a user's avatar URL and its update time, read from a dictionary; UpdateData ignores a null
 * dictionary and leaves UpdatedAt at DateTime.MinValue when updated_at does not parse.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;



[System.Serializable]
public class UserAvatar
{
    public System.DateTime UpdatedAt;

    public const string KEY_AVATAR_URL = "url";
    public const string KEY_AVATAR_UPDATED_AT = "updated_at";

    public string AvatarUrl;

    public UserAvatar(Dictionary<string,dynamic> dic)
    {
        this.UpdateData(dic);
    }

    public void UpdateData(Dictionary<string, dynamic> dic)
    {
        if (dic == null)
            return;

        this.AvatarUrl = DicTools.GetValueString(dic, KEY_AVATAR_URL);
        System.DateTime.TryParse(DicTools.GetValueString(dic, KEY_AVATAR_UPDATED_AT), out this.UpdatedAt);
    }
}
