using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Legacy.Script
{
    public static class LegacyStringExtension
    {
        private const string KIX_ESCAPE_QUOTES = "chr(34)";

        /// <summary>
        /// Arguments that have quotes need special treatment in Kix (that's what this is doing).
        /// eg: if (command = '-c "hello"') ; will error because we are saying that command should
        ///     equal -c " because quotes cannot be interpreted as part of the string, instead
        ///     they are concatenating " to the string
        /// </summary>
        public static string ToKixEscaped(this string value, bool surroundWithQuotes = false)
        {
            // A value already holding a joined CRLF expression is returned untouched, so escaping
            // it twice would break the concatenation.
            if (value.Contains("\" + @CRLF + \""))
                return value;

            // Each quote becomes a closed string, chr(34) and a reopened string, e.g. a"b gives a"
            // + chr(34) + "b.
            var resultString = value.Replace("\"", "\" + {0} + \"".F(KIX_ESCAPE_QUOTES));

            if (resultString.Contains(KIX_ESCAPE_QUOTES))
            {
                // A leading quote leaves an empty "" + at the start; trimming it lets the value
                // begin with chr(34) instead of needing an opening quote.
                if (resultString.StartsWith("\" + "))
                    resultString = resultString.Substring("\" + ".Length,
                        resultString.Length - "\" + ".Length);
                else if (surroundWithQuotes)
                    resultString = "\"" + resultString;
                // Likewise a trailing quote leaves + "" at the end, which is trimmed rather than
                // closed.
                if (resultString.EndsWith(" + \""))
                    resultString = resultString.Substring(0,
                        resultString.Length - " + \"".Length);
                else if (surroundWithQuotes)
                    resultString += "\"";
            }
            else
            {
                resultString = surroundWithQuotes ? "\"{0}\"".F(resultString) : resultString;
            }

            return resultString;
        }

        /// <summary>
        ///     Generally used to fix quotes when dealing with escaped values for Kix scripts.
        /// </summary>
        public static string ToQuote(this string value)
        {
            var result = value;
            // Only adds the outer quote where the value does not already start or end with
            // chr(34), matching the trimming done by ToKixEscaped.
            if (!result.StartsWith(KIX_ESCAPE_QUOTES))
                result = "\"{0}".F(result);

            if (!result.EndsWith(KIX_ESCAPE_QUOTES))
                result = "{0}\"".F(result);
            return result;
        }
    }
}
