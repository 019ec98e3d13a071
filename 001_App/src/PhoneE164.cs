public static class PhoneE164
{
    /// <summary>
    /// Used both as the fallback prefix and, without the plus, for detecting numbers that already
    /// carry the code.
    /// </summary>
    public const string DEFAULT_COUNTRY_CODE = "+33";

    /// Pattern minimal E.164 : `^\+[1-9]\d{7,14}$`.
    public static bool IsValid(string e164)
    {
        if (string.IsNullOrEmpty(e164)) return false;
        // The length check guarantees that index 1 exists below.
        if (e164.Length < 9 || e164.Length > 16) return false; // "+" + 8 à 15
        if (e164[0] != '+') return false;
        if (e164[1] < '1' || e164[1] > '9') return false;
        // Starts at 1 so the leading plus is skipped; the first digit was already kept off 0.
        for (int i = 1; i < e164.Length; i++)
            if (e164[i] < '0' || e164[i] > '9') return false;
        return true;
    }

    /// Best-effort normalisation pour les pastes / saisies libres. Retourne
    /// null si le résultat est invalide. Règles :
    ///  - `+…` : conservé tel quel (déjà E.164)
    ///  - `00…` : remplacement `00` → `+` (convention ITU-T E.123)
    ///  - `0…` : remplacement du `0` par `+33` (convention France)
    ///  - `33…` assez long : déjà avec indicatif, on rétablit le `+`
    ///  - sinon : préfixe par `+33`
    public static string Normalize(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        var sb = new System.Text.StringBuilder(raw.Length);
        bool leadingPlus = false;
        foreach (char ch in raw)
        {
            if (ch >= '0' && ch <= '9') sb.Append(ch);
            else if (ch == '+' && sb.Length == 0) leadingPlus = true;
            // skip toute autre ponctuation (espaces, tirets, parenthèses)
        }
        string digits = sb.ToString();
        if (digits.Length == 0) return null;

        string cc = DEFAULT_COUNTRY_CODE.Substring(1); // sans le `+`
        string e164;
        if (leadingPlus)
            e164 = "+" + digits;
        else if (digits.StartsWith("00"))
            e164 = "+" + digits.Substring(2);
        else if (digits[0] == '0')
            e164 = DEFAULT_COUNTRY_CODE + digits.Substring(1);
        else if (digits.StartsWith(cc) && digits.Length > cc.Length + 6)
            // numéro déjà avec indicatif, on rétablit le +
            e164 = "+" + digits;
        else
            e164 = DEFAULT_COUNTRY_CODE + digits;

        // Every path is checked by IsValid, so a bad result is returned as null and never partly
        // formatted.
        return IsValid(e164) ? e164 : null;
    }
}
