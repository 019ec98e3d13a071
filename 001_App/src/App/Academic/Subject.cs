/*
 * Maps a dictionary payload onto a subject's id, campus id, code and name through DicTools, with 0
 * as the numeric fallback. A null dictionary leaves every field at its default (0 or null).
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Academic
{
    public class Subject
    {
        public const string KEY_ID = "id";
        public const string KEY_CAMPUS_ID = "campus_id";
        public const string KEY_CODE = "code";
        public const string KEY_NAME = "name";

        public int Id;
        public int CampusId;
        public string Code;
        public string Name;

        public Subject(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            Id = DicTools.GetValueInt32(dic, KEY_ID, 0);
            CampusId = DicTools.GetValueInt32(dic, KEY_CAMPUS_ID, 0);
            Code = DicTools.GetValueString(dic, KEY_CODE);
            Name = DicTools.GetValueString(dic, KEY_NAME);
        }
    }
}
