using System;

namespace Aldetix.CodeLibrary.Utils.UserDefinedEnumeration
{
    /// <summary>
    /// Represents one drop-down item that supports binding between a text and any related Enum, Ushort, or any other related object value.
    /// </summary>
    public class SingleValue
    {
        #region fields

        private string _text;
        private object _value;
        private string _valueString;
        /// <summary>
        /// Defaults to false, so new items start unselected.
        /// </summary>
        private Boolean _selected;

        #endregion fields


        #region constructors

        public SingleValue()
        {
        }

        /// <summary>
        /// If only one argument is used, both Text, Value and ValueString will contain the same value!
        /// </summary>
        /// <param name="text"></param>
        public SingleValue(string text)
        {
            _text = text;
            _value = text;
            _valueString = text;
        }

        /// <summary>
        /// If only two arguments are used, 'value' will be assigned to Value and value.ToString() to ValueString.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="value"></param>
        public SingleValue(string text, object value)
        {
            _text = text;
            _value = value;
            // Throws NullReferenceException when value is null; use the three-argument constructor
            // for a null value.
            _valueString = value.ToString();
        }

        /// <summary>
        /// If three arguments are used you have full control of the object related values of the object.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="value"></param>
        /// <param name="valueString"></param>
        public SingleValue(string text, object value, string valueString)
        {
            _text = text;
            _value = value;
            // No consistency between Value and ValueString is enforced here; they can disagree.
            _valueString = valueString;
        }

        #endregion constructors


        #region properties

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string ValueString
        {
            get { return _valueString; }
            set { _valueString = value; }
        }

        public Boolean Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        #endregion
    }
}
