/*
 * Builds one alert type (numeric id, key, label and builtin flag) from a dictionary and chooses
 * the name to show. Builtin types are localised through AlertTypes.LocKey, while other types show
 * their stored label.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class AlertType
    {
        public const string KEY_ID = "id";

        public const string KEY_KEY = "key";

        public const string KEY_LABEL = "label";

        public const string KEY_BUILTIN = "builtin";

        public int Id;

        public string Key;

        public string Label;

        public bool Builtin;

        //--------------------------------------------------------------------------------------------------------------------
        public AlertType(Dictionary<string, object> dic)
        {
            // With a null dictionary every field keeps its default: Id is 0, the strings are null
            // and Builtin is false.
            if (dic == null)
            {
                return;
            }

            Id = DicTools.GetValueInt32(dic, KEY_ID);
            Key = DicTools.GetValueString(dic, KEY_KEY);
            Label = DicTools.GetValueString(dic, KEY_LABEL);
            Builtin = DicTools.GetValueBool(dic, KEY_BUILTIN);
        }

        //--------------------------------------------------------------------------------------------------------------------
        public string DisplayName()
        {
            // A builtin type with an unknown or null Key still gets a localised name, because
            // LocKey falls back to the not-well key.
            return Builtin ? ExternalTools.LangManager.L.Get(AlertTypes.LocKey(Key)) : Label;
        }
    }
}
