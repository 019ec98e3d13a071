namespace ExternalTools.LangManager
{
    public static class LocalisationExtensions
    {
        /// <summary>
        /// The translation of this id in the current language, as L.Get gives it.
        /// </summary>
        public static string Get(this string sId)
        {
            return L.Get(sId);
        }
    }
}
