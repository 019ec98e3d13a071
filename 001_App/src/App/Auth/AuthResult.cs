namespace App.Auth
{
    /// <summary>Résultat d'un appel login/register pour faciliter le branchement UI.</summary>
    public struct AuthResult
    {
        /// <summary>
        /// When ok is false, errorCode and errorMessage describe the failure. The flags below only
        /// carry meaning on success.
        /// </summary>
        public bool ok;
        public string errorCode;
        public string errorMessage;
        public bool accountRecovered; // login via token recovery
        public bool firstLogin;       // true si CREATE_CONTACT vient de s'exécuter
        public bool newAccount;       // true si nouveau compte créé (register OU first-login auto)
    }
}
