using System.Globalization;
using System.Text;

namespace App.WebServices
{
    /// <summary>
    /// Shared root for document requests. Every subclass appends its own path after "/documents".
    /// </summary>
    public class WebServiceApiDocumentBase : WebServiceApiBase
    {
        public WebServiceApiDocumentBase(string token) : base(token)
        {
            URL += "/documents";
        }

        // Multipart filenames reject non-ASCII bytes ("Invalid characters in header content"),
        // so strip accents/NFD-decompose and keep only ASCII for upload filenames
        protected static string SanitizeFilename(string filename)
        {
            // A null, empty or all-non-ASCII name falls back to "document". The upload still gets
            // a filename this way.
            if (string.IsNullOrEmpty(filename))
                return "document";

            // "naïve.png" -> "naive.png"
            var normalized = filename.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                // Drop combining marks left by the NFD split and anything outside ASCII
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                // Characters outside ASCII that have no decomposition are dropped entirely. For
                // example, "日本.pdf" becomes ".pdf".
                if (c < 128)
                    sb.Append(c);
            }

            // Trim removes spaces left at the ends once dropped characters are gone.
            var clean = sb.ToString().Trim();
            return string.IsNullOrEmpty(clean) ? "document" : clean;
        }
    }
}
