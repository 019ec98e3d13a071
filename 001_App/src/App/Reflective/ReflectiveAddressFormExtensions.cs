namespace App.Reflective
{
    /// <summary>
    /// Conversion enum (client) ↔ chaine API. Les valeurs non reconnues,
    /// dont <see cref="ReflectiveAddressForm.Unset"/>, retombent sur "tu".
    /// </summary>
    public static class ReflectiveAddressFormExtensions
    {
        public const string API_TU = "tu";
        public const string API_VOUS = "vous";

        /// <summary>
        /// Any value other than Vous, including Unset, is sent as "tu".
        /// </summary>
        public static string ToApiString(this ReflectiveAddressForm f)
        {
            switch (f)
            {
                case ReflectiveAddressForm.Tu: return API_TU;
                case ReflectiveAddressForm.Vous: return API_VOUS;
                // Unset et valeurs inconnues retombent sur "tu".
                default: return API_TU;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null or unknown strings give Tu, never Unset.
        /// </summary>
        public static ReflectiveAddressForm FromApiString(string s)
        {
            switch (s)
            {
                case API_TU: return ReflectiveAddressForm.Tu;
                case API_VOUS: return ReflectiveAddressForm.Vous;
                default: return ReflectiveAddressForm.Tu;
            }
        }
    }
}
