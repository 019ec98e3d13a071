using System;
using System.Text;
using System.Text.RegularExpressions;

public static class SlugHelper
{
    /// <summary>
    /// Returns a lowercase ASCII slug with single hyphens and no hyphen at either end. Empty or
    /// whitespace input gives an empty string.
    /// </summary>
    public static String ToSlug(String text)
    {
        if (String.IsNullOrWhiteSpace(text)) { return String.Empty; }
        
        // Transform everything to lowercase
        text = text.Trim().ToLowerInvariant();
        // Remove accents
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb         = new StringBuilder();
        foreach (var c in normalized)
        {
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        text = sb.ToString();

        // Remove characters that are neither alphanumeric, space, or hyphen
        text = Regex.Replace(text, @"[^a-z0-9\s-]", "");
        // Replace whitespaces by '-'
        text = Regex.Replace(text, @"\s+", "-");
        // Replace multiple dashes by in a row by one signle '-'
        text = Regex.Replace(text, @"-{2,}", "-");
        // Remove '-' at the beginning or end of text.
        text = text.Trim('-');

        return text;
    }
}
