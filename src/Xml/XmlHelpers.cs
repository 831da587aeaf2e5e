using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;

namespace Aldetix.CodeLibrary.Utils.Xml
{
    /// <summary>
    /// A collection that stores <see cref='System.Xml.XmlNode'/> objects.
    /// </summary>
    /// <seealso cref='XmlNodeCollection'/>
    public class XmlNodeCollection : CollectionBase
    {
        /// <summary>
        /// Typed wrapper over CollectionBase, so callers get XmlNode without casting.
        /// </summary>
        public XmlNode this[int index]
        {
            get { return  ((XmlNode)(List[index])); }
            set { List[index] = value; }
        }

        public int Add(XmlNode node)
        {
            return List.Add(node);
        }

        public void Insert(int index, XmlNode node)
        {
            List.Insert(index, node);
        }

        public void Remove(XmlNode node)
        {
            List.Remove(node);
        }

        public bool Contains(XmlNode node)
        {
            return (List.Contains(node));
        }
    }

    public abstract class XmlHelpers
    {
        #region Helper Class

        internal class DefaultXmlValueDecoder : XmlValueDecoder
        {
            public DefaultXmlValueDecoder()
            {
            }
        }

        #endregion

        #region Member Variable

        private static DefaultXmlValueDecoder _defaultDecoder = new DefaultXmlValueDecoder();

        #endregion

        #region Helper Methods

        /// <summary>
        /// Looks only at direct children, matching the tag name without regard to case. tagExists
        /// is true if one or more such children exist, but a value comes back only when exactly one
        /// does. Duplicates count as present with no value.
        /// </summary>
        protected static string extractTagValue(XmlElement element, string tagName, out bool tagExists)
        {
            tagExists = false;

            if (element == null)
                return null;

            if (!element.HasChildNodes)
                return null;

            ArrayList arraylist = new ArrayList();

            foreach (XmlNode child in element.ChildNodes)
            {
                if (child.Name.ToLower().Equals(tagName.ToLower()))
                {
                    arraylist.Add(child);
                }
            }

            tagExists = (arraylist.Count > 0);

            if (arraylist.Count != 1 )
                return null;

            XmlNode node = arraylist[0] as XmlNode;
            if (node == null)
                return null;

            if (node.InnerText == null)
                return null;

            return node.InnerText;
        }

        #endregion

        #region Public Methods

        public static string ExtractTagString(XmlElement element, string tagName)
        {
            return ExtractTagString(element, tagName, "", "", _defaultDecoder);
        }

        public static string ExtractTagString(XmlElement element, string tagName, XmlValueDecoder valueDecoder)
        {
            return ExtractTagString(element, tagName, "", "", valueDecoder);
        }

        public static string ExtractTagString(XmlElement element, string tagName, string defaultValue)
        {
            return ExtractTagString(element, tagName, defaultValue, defaultValue, _defaultDecoder);
        }

        public static string ExtractTagString(XmlElement element, string tagName, string defaultValue, XmlValueDecoder valueDecoder)
        {
            return ExtractTagString(element, tagName, defaultValue, defaultValue, valueDecoder);
        }

        public static string ExtractTagString(XmlElement element, string tagName, string defaultValueExists, string defaultValueNotExists)
        {
            return ExtractTagString(element, tagName, defaultValueExists, defaultValueNotExists, _defaultDecoder);
        }

        /// <summary>
        /// A missing tag gives defaultValueNotExists. A duplicated tag gives defaultValueExists.
        /// Both go through the decoder as "$default". A single tag returns its text undecoded, even
        /// when it is empty.
        /// </summary>
        public static string ExtractTagString(XmlElement element, string tagName, string defaultValueExists, string defaultValueNotExists, XmlValueDecoder valueDecoder)
        {
            bool tagExists;

            string value = extractTagValue(element, tagName, out tagExists);
            if (!tagExists)
            {
                // With the default decoder, "$default" becomes the given default. A null default
                // makes the token vanish and returns "".
                return valueDecoder.DecodeValue("$default", defaultValueNotExists);
            }

            if (value == null)
            {
                return valueDecoder.DecodeValue("$default", defaultValueExists);
            }

            return value;
        }

        /// <summary>
        /// Accepts "true"/"false" in any case, then any integer, where nonzero means true. Anything
        /// else, null included, gives false.
        /// </summary>
        public static bool ConvertBool(string value)
        {
            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                try
                {
                    int n = Convert.ToInt32(value);
                    return (n == 0 ? false : true);
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Convert a string to an integer handling all errors. If an error occurs, 0 is returned
        /// </summary>
        /// <param name="value">The integeter value as a string</param>
        /// <returns>The integer value or 0</returns>
        public static int ConvertInt32(string value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Uses the current culture, so the decimal separator follows the machine's locale.
        /// </summary>
        public static double ConvertDouble(string value)
        {
            try
            {
                return Convert.ToDouble(value);
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// DateTime.MinValue means the value couldn't be read. The parse uses the current culture.
        /// </summary>
        public static DateTime ConvertDateTime(string value)
        {
            try
            {
                return Convert.ToDateTime(value);
            }
            catch
            {
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Return all the elements with a specific tag name that are at the current level of
        /// an XmlNode.
        /// </summary>
        /// <param name="node">The parent node</param>
        /// <param name="tagName">The tag name to search for</param>
        /// <returns>A list of 0 or more XmlNode objects</returns>
        public static XmlNodeCollection GetElementsByTagNameNonRecursive(XmlNode node, string tagName)
        {
            XmlNodeCollection col = new XmlNodeCollection();

            if (node == null)
                return col;

            if (!node.HasChildNodes)
                return col;

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType.Equals(XmlNodeType.Element))
                {
                    XmlElement element = child as XmlElement;
                    if (element != null)
                    {
                        // Unlike extractTagValue, this name match is case-sensitive.
                        if (element.Name.Equals(tagName))
                        {
                            col.Add(element);
                        }
                    }
                }
            }

            return col;
        }

        /// <summary>
        /// Execute an xpath without exceptions. On failure a NULL value is returned.
        /// </summary>
        /// <param name="doc">The root document to search</param>
        /// <param name="xpath">The xpath to execute</param>
        /// <returns>The first node if succesful, NULL otherwise</returns>
        public static XmlNode SafeNode(XmlDocument doc, XmlNamespaceManager nsmgr, string xpath)
        {
            XmlNode node = null;

            if (doc != null)
            {
                // A bad XPath or an undeclared prefix is swallowed, and the result is null, just
                // as when nothing matches.
                try
                {
                    if (nsmgr != null)
                    {
                        node = doc.SelectSingleNode(xpath, nsmgr);
                    }
                    else
                    {
                        node = doc.SelectSingleNode(xpath);
                    }
                }
                catch
                {
                }
            }

            return node;
        }

        /// <summary>
        /// Execute an xpath without exceptions. On failure a NULL value is returned.
        /// </summary>
        /// <param name="doc">The root document to search</param>
        /// <param name="xpath">The xpath to execute</param>
        /// <returns>The first node if succesful, NULL otherwise</returns>
        public static XmlNode SafeNode(XmlDocument doc, string xpath)
        {
            return SafeNode(doc, null, xpath);
        }

        /// <summary>
        /// Execute an xpath without exceptions. On failure a NULL value is returned.
        /// </summary>
        /// <param name="doc">The root document to search</param>
        /// <param name="xpath">The xpath to execute</param>
        /// <param name="index">The index of the matching items identified</param>
        /// <returns>The node at the given index if succesful, NULL otherwise</returns>
        public static XmlNode SafeNode(XmlDocument doc, XmlNamespaceManager nsmgr, string xpath, int index)
        {
            XmlNode node = null;

            if (doc != null)
            {
                try
                {
                    XmlNodeList list = null;

                    if (nsmgr != null)
                    {
                        list = doc.SelectNodes(xpath, nsmgr);
                    }
                    else
                    {
                        list = doc.SelectNodes(xpath);
                    }

                    // A negative index is not checked here; the exception from the list is caught
                    // and null is returned.
                    if (list != null && list.Count > index)
                    {
                        node = list[index];
                    }
                }
                catch
                {
                }
            }

            return node;
        }

        /// <summary>
        /// Execute an xpath without exceptions. On failure a NULL value is returned.
        /// </summary>
        /// <param name="doc">The root document to search</param>
        /// <param name="xpath">The xpath to execute</param>
        /// <param name="index">The index of the matching items identified</param>
        /// <returns>The node at the given index if succesful, NULL otherwise</returns>
        public static XmlNode SafeNode(XmlDocument doc, string xpath, int index)
        {
            return SafeNode(doc, null, xpath, index);
        }

        /// <summary>
        /// Returns the integer value from an xml node - returning defaultValue if any error occurs 
        /// </summary>
        /// <param name="node">The node to extract the value from</param>
        /// <param name="defaultValue">The default value to return if an error occurs</param>
        /// <returns></returns>
        public static int SafeInt(XmlNode node, int defaultValue)
        {
            if (node == null)
                return defaultValue;

            // Blank text gets the default without going through a parse that would throw.
            if (node.InnerText.Equals(string.Empty))
                return defaultValue;

            try
            {
                return Int32.Parse(node.InnerText);
            }
            catch
            {
            }

            return defaultValue;
        }

        public static int SafeInt(XmlNode node)
        {
            return SafeInt(node, 0);
        }

        public static string SafeString(XmlNode node, string defaultValue)
        {
            if (node == null)
                return defaultValue;

            // An existing node with empty text gives "", not the default.
            return node.InnerText;
        }

        public static string SafeString(XmlNode node)
        {
            return SafeString(node, string.Empty);
        }

        #endregion
    }
}
