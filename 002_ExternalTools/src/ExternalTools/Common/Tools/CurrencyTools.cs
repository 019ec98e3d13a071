/*
 * Looks up currency data by region English name or ISO currency code, and picks how to display a
 * currency in TextMesh Pro text. Both lookup methods call InitCurrencyTools first, which fills two
 * static tables from the installed cultures the first time. Each table entry points to the same
 * CurrencyModel instance. GetCurrencyDisplay does not use the tables; it returns the symbol only
 * when the default TMP font can draw it, and otherwise the code.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;

namespace ExternalTools.Common.Tools
{
    public static class CurrencyTools
    {
        /// <summary>
        /// Holds an ISO code and a display symbol; one instance is stored in both tables, so
        /// changing it changes what both lookups return.
        /// </summary>
        public class CurrencyModel
        {
            public string ISOCurrencySymbol;
            public string CurrencySymbol;
            public CurrencyModel() { }
        }

        static Dictionary<string, CurrencyModel> currencyModelPerCountryEnglishName;
        static Dictionary<string, CurrencyModel> currencyModelPerISOCurrencySymbol;

        static bool isInitialized;
        /// <summary>
        /// The tables are built lazily and only once; isInitialized is set only after the loop
        /// ends, so if an exception escapes, the next lookup builds the tables again from scratch.
        /// </summary>
        static void InitCurrencyTools()
        {
            if (isInitialized) return;
            
            currencyModelPerCountryEnglishName = new Dictionary<string, CurrencyModel>();
            currencyModelPerISOCurrencySymbol = new Dictionary<string, CurrencyModel>();
            CultureInfo[] cultureList = CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.SpecificCultures |
                                                                                        CultureTypes.InstalledWin32Cultures);
            for (int counter = 0; counter < cultureList.Length; counter++)
            {
                // Neutral cultures have no region, so they are skipped.
                if (cultureList[counter].IsNeutralCulture == false)
                {
                    RegionInfo ri = null;
                    // The RegionInfo constructor can throw for some LCIDs; such cultures are
                    // silently left out.
                    try
                    {
                        ri = new RegionInfo(cultureList[counter].LCID);
                    }
                    catch
                    {
                    }
                    if(ri != null)
                    {
                        string currencySymbol = ri.CurrencySymbol;
                        // If the region has no symbol, the culture's own currency format symbol is
                        // used instead.
                        if(string.IsNullOrEmpty(currencySymbol)) currencySymbol = cultureList[counter].NumberFormat.CurrencySymbol;

                        CurrencyModel model = new CurrencyModel();
                        model.ISOCurrencySymbol = ri.ISOCurrencySymbol;
                        model.CurrencySymbol = currencySymbol;
                        // Several cultures can map to one region, for example en-US and es-US both
                        // giving the United States; the first one in GetCultures order wins for
                        // each key.
                        if (!currencyModelPerCountryEnglishName.ContainsKey(ri.EnglishName)) currencyModelPerCountryEnglishName[ri.EnglishName] = model;
                        if (!currencyModelPerISOCurrencySymbol.ContainsKey(ri.ISOCurrencySymbol)) currencyModelPerISOCurrencySymbol[ri.ISOCurrencySymbol] = model;
                    }
                }
            }

            isInitialized = true;
        }

        public static bool TryGetCurrencyModelWithEnglishCountryName(string EnglishName, out CurrencyModel currencyModel)
        {
            InitCurrencyTools();
            return currencyModelPerCountryEnglishName.TryGetValue(EnglishName, out currencyModel);
        }

        public static bool TryGetCurrencyModelWithISOCurrencySymbol(string ISOCurrencySymbol, out CurrencyModel currencyModel)
        {
            InitCurrencyTools();
            return currencyModelPerISOCurrencySymbol.TryGetValue(ISOCurrencySymbol, out currencyModel);
        }

        public static string GetCurrencyDisplay(string currencyCode, string currencySymbol)
        {
            if (!string.IsNullOrEmpty(currencySymbol))
            {
                // HasCharacters needs every character of the symbol in the font; if "€" is
                // missing, the call with "EUR" and "€" returns "EUR".
                if (TMP_Settings.defaultFontAsset.HasCharacters(currencySymbol, out List<char> missingCharacters))
                {
                    return currencySymbol;
                }
            }
            return currencyCode;
        }
    }
}
