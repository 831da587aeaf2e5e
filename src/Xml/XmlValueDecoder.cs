/*
 * Expands $ tokens in a string. DecodeValue repeatedly finds a ${name} or $name token, asks the
 * overridable replacementValue for its text and splices that text in until no token remains. The
 * base rules map default to the caller's default value and drop every other token, so an input of
 * $default returns the default.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Aldetix.CodeLibrary.Utils.Xml
{
    public class XmlValueDecoder
    {
        protected XmlValueDecoder()
        {
        }

        #region Public Methods

        /// <summary>
        /// Each pass takes the first ${...} anywhere in the string before any $word, so 'a$x
        /// ${default}' with default 'd' becomes 'a$x d' and then 'a d'.
        /// </summary>
        public virtual string DecodeValue(string value, string defaultValue)
        {
            StringBuilder sb = new StringBuilder();
            
            Regex re1 = new Regex("\\$\\{([^\\{\\}]*)\\}");     // ${xxxx}
            Regex re2 = new Regex("\\$([A-Za-z0-9_]+)");        // $xxxxxx

            while(true)
            {
                // Locate next $ token
                Match match = re1.Match(value);
                if (!match.Success)
                    match = re2.Match(value);

                if (!match.Success)
                    break;

                string token = match.Groups[1].Value.ToLower();
                string replacementText = replacementValue(value, token, match, defaultValue);

                sb = new StringBuilder();

                if (match.Index > 0)
                    sb.Append(value.Substring(0, match.Index));

                if (replacementText != null)
                    sb.Append(replacementText);

                int rightHandStart = match.Index + match.Length;

                if (rightHandStart < value.Length)
                    sb.Append(value.Substring(rightHandStart));

                value = sb.ToString();
            }

            return value;
        }

        #endregion

        #region Virtual Methods

        /// <summary>
        /// The token arrives lower-cased, and returning null removes it from the string.
        /// </summary>
        protected virtual string replacementValue(string value, string token, Match match, string defaultValue)
        {
            if (token.Equals("null"))
            {
                return null;
            }

            if(token.Equals("default"))
            {
                return defaultValue;
            }

            return null;
        }

        #endregion
    }
}
