using System;
using System.Collections.Generic;
using System.Text;

namespace Aldetix.CodeLibrary.Utils
{
    /// <summary>
    /// Represents a collection of one or several items per this class.
    /// </summary>
    public class CallbackListItemsList : List<CallbackListItems>
    {
        /// <summary>
        /// Provides debugging info.
        /// </summary>
        public override string ToString()
        {
            // Format is "COUNT=n;ITEMS=a;b;", and the ITEMS part is left out when the list is
            // empty.
            StringBuilder builder = new StringBuilder();
            builder.Append("COUNT=" + this.Count.ToString() + ";");
            if (this.Count > 0)
            {
                builder.Append("ITEMS=");
                for (int i = 0; i < this.Count; i++)
                {
                    builder.Append(this[i].ToString() + ";");
                }
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Represents one collection of several items for a given ID.
    /// </summary>
    public class CallbackListItems
    {
        #region fields

        private string _clientID = null; //as rendered per control
        /// <summary>
        /// Created with the object and read-only through Items, so callers add to it and never see
        /// null.
        /// </summary>
        private NameDescriptionList _items = new NameDescriptionList();

        #endregion


        #region properties

        /// <summary> The client ID of the given tree item. </summary>
        public string ClientID
        {
            get { return _clientID; }
            set { _clientID = value; }
        }

        /// <summary> Returns all items list (DropDownList or ListBox) for the given clientID. </summary>
        public NameDescriptionList Items
        {
            get { return _items; }
        }

        #endregion


        #region methods

        /// <summary>
        /// Provides debugging info.
        /// </summary>
        public override String ToString()
        {
            // Nested lists print inline, so the result has several "ITEMS=" parts.
            StringBuilder builder = new StringBuilder();
            builder.Append("ID=" + ClientID + ";");
            builder.Append("ITEMS=" + Items.ToString() + ";");
            return builder.ToString();
        }

        #endregion methods


        #region sub-class NameDescriptionList

        public class NameDescriptionList : List<NameDescription>
        {
            /// <summary>
            /// Provides debugging info.
            /// </summary>
            public override String ToString()
            {
                // Same "COUNT=n;ITEMS=..." format as the outer list, each entry ending with ';'.
                StringBuilder builder = new StringBuilder();
                builder.Append("COUNT=" + this.Count.ToString() + ";");
                if (this.Count > 0)
                {
                    builder.Append("ITEMS=");
                    for (int i = 0; i < this.Count; i++)
                    {
                        builder.Append(this[i].ToString() + ";");
                    }
                }
                return builder.ToString();
            }
        }

        public class NameDescription
        {
            #region fields

            private string _name;
            private string _description;

            #endregion


            #region properties

            /// <summary>
            /// The anchor name or page name.
            /// </summary>
            public string Name
            {
                get { return _name; }
                set {_name = value;}
            }

            /// <summary>
            /// The descritive text that is displayed.
            /// </summary>
            public string Description
            {
                get { return _description; }
                set { _description = value; }
            }

            #endregion properties


            #region methods

            /// <summary>
            /// Provides debugging info.
            /// </summary>
            public override String ToString()
            {
                // Only the name is printed; the description is left out of debug output.
                return "NAME=" + _name;
            }

            #endregion methods

        }
        #endregion sub-class
    }
}
