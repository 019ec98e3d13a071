using System.Text;
using System.Text.RegularExpressions;

namespace App.Help
{
    /// <summary>
    /// Turns the same small markdown subset as the backend writes for steps_md/tip_md
    /// ("1. ", "- ", **bold**, blank lines between paragraphs) into TextMeshPro rich text.
    /// Good enough for these texts; not a general markdown parser.
    /// </summary>
    public static class HelpMarkdown
    {
        /// <summary>
        /// The lazy match pairs each ** with the nearest following **, so "**a** and **b**" gives
        /// two bold runs.
        /// </summary>
        private static readonly Regex BOLD = new Regex(@"\*\*(.+?)\*\*", RegexOptions.Multiline);
        private static readonly Regex NUMBERED = new Regex(@"^\s*(\d+)[.)]\s+(.*)$", RegexOptions.Multiline);
        private static readonly Regex BULLET = new Regex(@"^\s*[-*]\s+(.*)$", RegexOptions.Multiline);

        public static string ToRichText(string markdown)
        {
            if (string.IsNullOrEmpty(markdown))
                return string.Empty;

            var sb = new StringBuilder();

            foreach (string rawLine in markdown.Replace("\r\n", "\n").Split('\n'))
            {
                // A newline is added before every line once output exists, so blank source lines
                // stay as blank lines and leading blank lines are dropped.
                if (sb.Length > 0)
                    sb.Append('\n');

                string line = rawLine.TrimEnd();
                if (line.Length == 0)
                    continue;

                var numbered = NUMBERED.Match(line);
                // A numbered match wins, so the bullet pattern is only tried on lines that are not
                // numbered.
                var bullet = numbered.Success ? Match.Empty : BULLET.Match(line);

                if (numbered.Success)
                {
                    // Both "1." and "1)" are written as "1."; the indent keeps wrapped text lined
                    // up after the marker.
                    sb.Append("<b>").Append(numbered.Groups[1].Value).Append(".</b><indent=1.4em>")
                        .Append(Inline(numbered.Groups[2].Value)).Append("</indent>");
                }
                else if (bullet.Success)
                {
                    sb.Append("•<indent=1.4em>").Append(Inline(bullet.Groups[1].Value)).Append("</indent>");
                }
                else
                {
                    sb.Append(Inline(line));
                }
            }

            return sb.ToString();
        }

        private static string Inline(string text)
        {
            // Escape any literal '<' so it does not get read as a (mis)spelled tag.
            string escaped = text.Replace("<", "<noparse><</noparse>");
            // Bold is applied after escaping, so the inserted <b> tags are not escaped themselves.
            return BOLD.Replace(escaped, "<b>$1</b>");
        }
    }
}
