/*
 * Builds one line of legacy script text: an optional comment prefix, a $scriptstart_ name formed
 * from the section and optional index, then the values joined by commas. Callers chain the fluent
 * setters and then call Write or WriteLine, which also report the name part as the script id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ProfileUnity.Legacy;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Legacy.Script
{
    internal class LegacyScriptHelper : IScriptHelper
    {
        private const string COMMENT_CHAR = "; ";
        private const string SCRIPT_START = "$scriptstart_";
        /// <summary>
        /// Either WriteLine overload sets this and nothing clears it, so any later Write on the
        /// same instance also ends with a newline.
        /// </summary>
        private bool _appendNewLine;

        public LegacyScriptHelper()
        {
            Section = "";
            Comment = false;
            QuotesOnValue = true;
            // -1 means no suffix; any index from 0 up adds _<index> to the name.
            Index = -1;
            Objects = new List<object>();
        }

        public bool Comment { get; set; }

        public int Index { get; set; }

        public List<object> Objects { get; set; }

        public bool QuotesOnValue { get; set; }

        public string Section { get; set; }

        #region IScriptHelper Members

        public IScriptHelper DoNotQuoteValues()
        {
            QuotesOnValue = false;
            return this;
        }

        public IScriptHelper WithSection(string section)
        {
            Section = section;
            return this;
        }

        public IScriptHelper WithIndex(int index)
        {
            Index = index;
            return this;
        }

        /// <summary>
        /// Appends to earlier values, so repeated calls accumulate in order.
        /// </summary>
        public IScriptHelper WithValues(params object[] o)
        {
            Objects.AddRange(o);
            return this;
        }

        /// <summary>
        /// Turning off quoting also skips ToKixEscaped for plain values in Write.
        /// </summary>
        public IScriptHelper AsComment()
        {
            Comment = true;
            QuotesOnValue = false;

            return this;
        }

        public String Write()
        {
            String id;
            return Write(out id);
        }

        public String Write(out string scriptId)
        {
            scriptId = "";
            StringBuilder sb = new StringBuilder();

            if (Comment)
            {
                sb.Append(COMMENT_CHAR);
            }

            if (Section != "")
            {
                sb.Append(SCRIPT_START);
                sb.Append(Section);

                if (Index > -1)
                {
                    sb.Append("_" + Index.ToString());
                }
                // Captured before " = ", so the id holds any comment prefix plus the name, e.g.
                // $scriptstart_X_2 for section X and index 2; with no section it stays empty.
                scriptId = sb.ToString();
                sb.Append(" = ");
            }

            String values = "";


            foreach (Object o in Objects)
            {
                Boolean doQuotes = QuotesOnValue;

                String value;

                if (o == null) //need to explicitly state they can use null
                {
                    value = "";
                }
                else if (o is Boolean || o is Enum)
                {
                    // Bool and enum values print as invariant integers: true becomes 1 and stays 1
                    // because bool has no table, while FilterConditionType 13 becomes legacy 28.
                    value = Convert.ToInt32(o).ConvertToLegacy(o.GetType()).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (o is UnquotedValue)
                {
                    value = o.ToString();
                    doQuotes = false;
                }
                else
                {
                    value = QuotesOnValue ? o.ToString().ToKixEscaped() : o.ToString();
                }
                // Quoting needs both the helper setting and the per-value flag, so an
                // UnquotedValue is never quoted, while null reaches ToQuote as an empty string
                // when quoting is on.
                value = QuotesOnValue && doQuotes ? value.ToQuote() : value;

                if (values == "")
                {
                    values = "{0}".F(value);
                }
                else
                {
                    values += ", {0}".F(value);
                }
            }

            sb.Append(values);

            if (_appendNewLine)
            {
                sb.Append(Environment.NewLine);
            }

            return sb.ToString();
        }

        public String WriteLine()
        {
            _appendNewLine = true;
            return Write();
        }

        public String WriteLine(out string scriptId)
        {
            _appendNewLine = true;
            return Write(out scriptId);
        }

        #endregion
    }
}
