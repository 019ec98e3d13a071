/*
 * Names the four built-in alert type keys and maps each one to its localisation key. ALL lists
 * them in a fixed order.
 */
namespace App.Social
{
    public static class AlertTypes
    {
        public const string NOT_WELL = "not_well";

        public const string CRISIS = "crisis";

        public const string LOST = "lost";

        public const string IMPORTANT_QUESTION = "important_question";

        /// <summary>
        /// readonly protects only the array reference; any caller can still reassign its elements.
        /// </summary>
        public static readonly string[] ALL = { NOT_WELL, CRISIS, LOST, IMPORTANT_QUESTION };

        //--------------------------------------------------------------------------------------------------------------------
        public static string LocKey(string type)
        {
            switch (type)
            {
                case NOT_WELL: return "AlertType_NotWell";
                case CRISIS: return "AlertType_Crisis";
                case LOST: return "AlertType_Lost";
                case IMPORTANT_QUESTION: return "AlertType_Question";
                // Any other value, null included, falls back to the not-well key, so callers
                // always get a key to look up.
                default: return "AlertType_NotWell";
            }
        }
    }
}
