using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO;

using Aldetix.CodeLibrary.Utils.Logger;
using Aldetix.CodeLibrary.Utils.ConfigReaders;

namespace Aldetix.CodeLibrary.Utils
{
    /// <summary>
    /// Class used to encode (ends-up encapsulating) MIME HTTP form posting.
    /// See the following URLs for more info:
    ///     http://www.ietf.org/rfc/rfc1867.txt
    ///     http://www.ietf.org/rfc/rfc1738.txt
    ///     http://www.w3.org/TR/REC-html40/interact/forms.html
    ///     http://www.faqs.org/rfcs/rfc2396.html
    /// 
    /// The main gist:
    ///   1.  Form information is stored as ordered name-value pairs in the message entity body / eg. encoded data.
    ///   2.  Values themselves are a MIME encoded part.  That is they are separated by a TEXT identifier that
    ///           contains the form variables and (optionally) file data.  The separators are placed in the
    ///           HTTP header and encoded data and are identical.  They are of the form:
    ///           --[GUID-TEXT]\r\n
    ///   3.  Values in the entity body / encoded data can be either URL encoded (using the name value pairs seperated 
    ///           by ampersands) or the format as described by step #2. 
    /// </summary>
    public class PostEncodedForm
    {
        /// <summary>
        /// Bytes that represent an End of Line for sending HTTP files
        /// </summary>
        public static readonly byte[] ENDL_BYTES = { 0x0d, 0x0A }; // \r\n
        /// <summary>
        /// Utility object that points to the bytes above
        /// </summary>
        public static readonly string ENDL = Global.FromASCIIByteArray(ENDL_BYTES, 0, ENDL_BYTES.Length);
        /// <summary>
        /// These must be a string per the HTTP RFC
        /// </summary>
        public const string DOUBLE_DASH = "--";
        /// <summary>
        /// Holds the logger reference so as to contain log data to this specific instance
        /// </summary>
        private LoggerHolder _lh = null;
        /// <summary>
        /// This variable determines whether or not we force the
        /// "multipart/form-data" encoding (RFC 1867) on all posts or the
        /// intelligent version which detects the existence of a "FILE" reference.
        /// </summary>
        private bool _forceMultipartFormDataEncoding = false;
        /// <summary>
        /// Contains all data that is to be encoded.  This ends up being placed into the HTTP message body.
        /// </summary>
        private BaseDataList _dataItems = new BaseDataList();
        /// <summary>
        /// Contains the GUID boundary for each "form element" segment
        /// </summary>
        private Guid _guidBoundary = Guid.NewGuid();

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Reference to the Logger object - used to write all log data</param>
        /// <param name="configReader">Reference to the ConfigReader used to supply logging configuration</param>
        public PostEncodedForm(Logger.Logger logger, BaseReader configReader)
        {
            // The logger holder is built before any data item is added, so tracing in the other
            // constructor and in Length and Write always has one to use.
            _lh = new LoggerHolder(logger, configReader);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dataItems">Supplies a list of raw data items (in or out of this class) that need to be
        ///                                  encoded to HTTP POST format</param>
        public PostEncodedForm(BaseData[] dataItems, Logger.Logger logger, BaseReader configReader)
            : this(logger, configReader)
        {
            // A null array leaves DataItems empty. An empty list in URL-encoded mode writes zero
            // bytes.
            if (dataItems != null)
            {
                // The items are appended in the given order, and that is the order they are
                // written to the body.
                this.DataItems.AddRange(dataItems);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Retrieves the encapsulated LoggerHolder that supplies much of the logging functionality
        /// for this class
        /// </summary>
        protected LoggerHolder LH
        {
            get
            {
                return _lh;
            }
        }
        /// <summary>
        /// Retrieves the encapsulated GUID that stores the boundary characters to use when
        /// "chunking" the POSTed data out during transmission
        /// </summary>
        public Guid GuidBoundary
        {
            get
            {
                return _guidBoundary;
            }
        }
        /// <summary>
        /// Retrieves or stores a flag which potentially forces usage of the "multipart/form-data" 
        /// content-type header to be used (RFC 1867).  If this is left to false, the content-type
        /// header will either be "application/x-www-form-urlencoded" for simple content, or
        /// "multipart/form-data" if any of the data items are of non-simple content formats
        /// </summary>
        public bool ForceMultipartFormDataEncoding
        {
            get
            {
                return _forceMultipartFormDataEncoding;
            }
            set
            {
                _forceMultipartFormDataEncoding = value;
            }
        }
        /// <summary>
        /// Returns true if all of the contained data elements can be encoded as "simple" POST form data.
        /// Simple data is defined as a list of URL-encoded name=value pairs joined by ampersands.
        /// This yields a content-type of "application/x-www-form-urlencoded"
        /// </summary>
        public bool IsSimpleContent
        {
            get
            {
                // Forcing multipart wins even when the list is empty. In that case Write emits
                // only the terminator.
                if (this.ForceMultipartFormDataEncoding)
                {
                    return false;
                }

                foreach (BaseData data in this.DataItems)
                {
                    // Only FileUploadData switches to multipart. StringData and SearchData items
                    // keep the form URL-encoded. A SearchData item can only be used in this mode,
                    // because its Length and Write throw NotSupportedException.
                    if (data is FileUploadData)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
        /// <summary>
        /// Return the form content type that should be specified by the HTTP sender / receiver
        /// </summary>
        public string FormContentType
        {
            get
            {
                if (this.IsSimpleContent)
                {
                    return "application/x-www-form-urlencoded";
                }
                // The boundary here must match the one written into the body. That holds only
                // because GuidBoundary is created once per instance and never changes, so this
                // header may be read before or after Write.
                return String.Format("multipart/form-data; boundary={0}", this.GuidBoundary.ToString());
            }
        }
        /// <summary>
        /// Return the "bundary" portion of the MIME encoded HTTP message body / entity.
        /// </summary>
        public string FormVarDelimiter
        {
            get
            {
                // With the 36-character default Guid text and the two-character ENDL, this
                // delimiter is 40 bytes.
                return String.Format("{0}{1}{2}", DOUBLE_DASH, GuidBoundary.ToString(), ENDL);
            }
        }

        public byte[] FormVarDelimiterBytes
        {
            get
            {
                return Encoding.UTF8.GetBytes(this.FormVarDelimiter);
            }
        }
        /// <summary>
        /// Return the terminator to be placed after the last form data portion
        /// </summary>
        public string FormVarsTerminator
        {
            get
            {
                // The final boundary carries a trailing "--". With a 36-character Guid it is 42
                // bytes.
                return String.Format("{0}{1}{0}{2}", DOUBLE_DASH, GuidBoundary.ToString(), ENDL);
            }
        }

        public byte[] FormVarsTerminatorBytes
        {
            get
            {
                return System.Text.Encoding.UTF8.GetBytes(this.FormVarsTerminator);
            }
        }
        /// <summary>
        /// Retrieves the list of raw data to translate into HTTP POST formatted entity body
        /// </summary>
        public BaseDataList DataItems
        {
            get
            {
                return _dataItems;
            }
        }

        /// <summary>
        /// Returns the length that this encapsulated form would be if encoded to an HTTP
        /// message body / entity
        /// </summary>
        public int Length
        {
            get
            {
                // Length must equal the count that Write returns. Callers may send it as the
                // Content-Length before writing. Both branches therefore rebuild exactly what
                // Write produces, and the two must be changed together.
                if (this.IsSimpleContent)
                {
                    StringBuilder sb = new StringBuilder();
                    int len = 0;

                    foreach (BaseData dataItem in this.DataItems)
                    {
                        // The "&" goes only between pairs, so there is none before the first pair
                        // or after the last. Two items give "a=1&b=2".
                        if (sb.Length > 0)
                        {
                            sb.Append('&');
                        }
                        String encoded = string.Format("{0}={1}", Global.UrlEncode(dataItem.Name), Global.UrlEncode(Global.SafeStr(dataItem.Value)));
                        sb.Append(encoded);
                    }
                    // This uses the same ASCII encoding as Write, so the byte count matches what
                    // is sent.
                    byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());
                    len = bytes.Length;

                    LH.trace("Returning ", len);
                    return len;
                }
                else
                {
                    byte[] varDelimiter = this.FormVarDelimiterBytes;
                    byte[] varTerminator = this.FormVarsTerminatorBytes;
                    int length = 0;

                    foreach (BaseData dataItem in this.DataItems)
                    {
                        int dataLength = dataItem.Length;
                        LH.trace("dataItem ", dataItem, " returned length of ", dataLength);

                        // Each item is preceded by one delimiter. For two items of 100 and 50
                        // bytes the total is 2*40 + 150 + 42 = 272.
                        length += varDelimiter.Length + dataLength;
                    }
                    // The terminator is counted once, after the last item, even when the list is
                    // empty.
                    length += varTerminator.Length;
                    LH.trace("Returning ", length);
                    return length;
                }
            }
        }
        #endregion

        #region Write
        /// <summary>
        /// This function writes the encoded form out to a Stream object
        /// </summary>
        /// <param name="stream">The stream object to write to (this is a thread-boundary object)</param>
        /// <returns>the number of bytes written</returns>
        public int Write(Stream stream)
        {
            if (this.IsSimpleContent)
            {
                StringBuilder sb = new StringBuilder();
                foreach (BaseData dataItem in this.DataItems)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append('&');
                    }
                    String encoded = string.Format("{0}={1}", Global.UrlEncode(dataItem.Name), Global.UrlEncode(Global.SafeStr(dataItem.Value)));
                    sb.Append(encoded);
                }
                LH.trace("Writing: ", sb.ToString());
                byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());
                stream.Write(bytes, 0, bytes.Length);
                return bytes.Length;
            }
            else
            {
                // The multipart body is built in memory first. If any item throws (a SearchData
                // item does), nothing at all has reached the target stream.
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] varDelimiter = this.FormVarDelimiterBytes;
                    byte[] varTerminator = this.FormVarsTerminatorBytes;

                    foreach (BaseData dataItem in this.DataItems)
                    {
                        LH.trace("Writing dataItem ", dataItem);
                        // The delimiter comes before each item. Each item ends with its own ENDL,
                        // so the next delimiter starts on a new line.
                        ms.Write(varDelimiter, 0, varDelimiter.Length);
                        dataItem.Write(this, ms);
                    }

                    LH.trace("Writing terminator");
                    ms.Write(varTerminator, 0, varTerminator.Length);
                    LH.trace("Write was successful");

                    byte[] abyWhole = ms.ToArray();

                    // The byte-by-byte dump runs only when this trace level is enabled, because it
                    // walks the whole body.
                    if (LH.Logger.ShouldLog(StandardLoggerLevel.TRACE_TRACE))
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (byte b in abyWhole)
                        {
                            char ch = (char)b;
                            // Each byte is shown as the char with the same code. Whitespace such
                            // as CR and LF is kept as is. Other control bytes are printed as hex,
                            // so 0x00 becomes "\x00".
                            if (Char.IsWhiteSpace(ch) || Char.GetUnicodeCategory(ch) != UnicodeCategory.Control)
                            {
                                sb.Append(ch);
                            }
                            else
                            {
                                sb.Append(String.Format("\\x{0:x2}", b));
                            }
                        }
                        LH.trace("Writing: ", sb.ToString());
                    }
                    // The whole buffer goes out in one write, and the count returned equals Length
                    // for the same items.
                    stream.Write(abyWhole, 0, abyWhole.Length);
                    return abyWhole.Length;
                }
            }
        }
        #endregion

        #region Base Data Class

        /// <summary>
        /// Encapsulates any object that contains raw data that is either to be encoded to POST format
        /// to write to the HTTP header / MIME message body / entity OR read from and placed into a data
        /// object of this class.
        /// 
        /// Any data that is not ultimately encoded into a form posting is simply ignored
        /// </summary>
        public abstract class BaseData
        {
            /// <summary>
            /// Points to the LoggerHolder that supplies logging functionality for all classes in this namespace
            /// </summary>
            private LoggerHolder _lh = null;
            /// <summary>
            /// Holds a human-readable name of the variable
            /// </summary>
            protected string _name = null;
            /// <summary>
            /// Holds the value of the variable being encapsulated
            /// </summary>
            protected object _value = null;

            /// <summary>
            /// This MUST be implement to write the variable itself to a Stream object
            /// </summary>
            /// <param name="form">Points back to the parent</param>
            /// <param name="stream">The stream object to write to (this is a thread-boundary object)</param>
            public abstract void Write(PostEncodedForm form, Stream stream);
            /// <summary>
            /// This MUST be implemented to return the total length that this class would return if Write() was called
            /// </summary>
            public abstract int Length { get; }
            /// <summary>
            /// This MUST be implemented to return the Content-Disposition header line for this header / MIME message body / entity.
            /// Line ends with an "\r\n"
            /// </summary>
            public abstract string ContentDispositionLine { get; }

            #region Constructor
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name">Name corresponding to the value to POST (must be unique for 'each' form)</param>
            /// <param name="value">Value to POST</param>
            /// <param name="logger">Reference to the Logger - need to pass this around because we need to supply
            ///                                a different callback each time this thread object is created.</param>
            /// <param name="configReader">Reference to the ConfigReader used to supply logging configuration</param>
            protected BaseData(String name, object value, Logger.Logger logger, BaseReader configReader)
            {
                // The logger holder is created before the name check, so it exists even for an
                // instance whose constructor throws.
                _lh = new LoggerHolder(logger, configReader);

                // Name can never be null. Equals, GetHashCode and ToString rely on this when they
                // call it without a check.
                if (name == null)
                {
                    throw new ArgumentNullException("name");
                }

                _name = name;
                _value = value;
            }
            #endregion

            #region Protected Properties
            /// <summary>
            /// Retrieves the encapsulated LoggerHolder that supplies much of the logging functionality
            /// for this class
            /// </summary>
            protected LoggerHolder LH
            {
                get
                {
                    return _lh;
                }
            }
            #endregion

            #region Methods
            /// <summary>
            /// Retrieves the human-readable name associated with the raw data being encapsulated
            /// </summary>
            public virtual string Name
            {
                get
                {
                    return _name;
                }
            }
            /// <summary>
            /// Retrieves the raw data value associated with the raw data being encapsulated.
            /// This is either a string or a byte array - depending on whether a "string-like" raw
            /// data list was supplied.  If you are supplied with a "binary" oriented
            /// raw data type (such as through the use of the "FileUploadData" class below), then the
            /// byte array will be encapsulated by this member.
            /// </summary>
            public virtual object Value
            {
                get
                {
                    return _value;
                }
            }
            #endregion

            #region Override Base Class Methods
            /// <summary>
            /// Equality uses the name only, ignoring the value and the type. List operations such
            /// as Contains and Remove on DataItems therefore match any item with the same name.
            /// </summary>
            public override bool Equals(object obj)
            {
                BaseData data = obj as BaseData;
                if (data == null)
                {
                    return false;
                }
                return data.Name.Equals(this.Name);
            }

            public override int GetHashCode()
            {
                // This hash agrees with Equals: items with equal names hash alike.
                return this.Name.GetHashCode();
            }

            public override string ToString()
            {
                String sRetVal = String.Format("Name={0}; Value={1}", this.Name, Global.SafeStr(this.Value));
                LH.trace("Returning '", sRetVal, "'");
                return sRetVal;
            }
            #endregion
        }

        /// <summary>
        /// This is a strongly typed list of BaseData
        /// </summary>
        public class BaseDataList : List<BaseData>
        {
            /// <summary>
            /// Constructor
            /// </summary>
            public BaseDataList() : base()
            {
            }
        }
        #endregion /// Base Data Class

        #region Data Search Items
        /// <summary>
        /// This class implements BaseData for a named search option.  It cannot be encoded
        /// into a form posting.
        /// </summary>
        public class SearchData : BaseData
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name">Name to be used to utilize the value within a future search operation</param>
            /// <param name="logger">Reference to the Logger - need to pass this around because we need to supply
            ///                                a different callback each time this thread object is created.</param>
            /// <param name="configReader">Reference to the BaseReader instance used to configure logging</param>
            public SearchData(String name, Logger.Logger logger, BaseReader configReader)
                : base(name, null, logger, configReader)
            {
            }

            /// <summary>
            /// Not supported for search data
            /// </summary>
            override public string ContentDispositionLine
            {
                get
                {
                    // A search item carries no form content, so every encoding member refuses it.
                    throw new NotSupportedException();
                }
            }
            /// <summary>
            /// Not supported for search data
            /// </summary>
            override public int Length
            {
                get
                {
                    throw new NotSupportedException();
                }
            }
            /// <summary>
            /// Not supported for search data
            /// </summary>
            /// <param name="form">The encapsulating PostEncodedForm object</param>
            /// <param name="stream">The stream that would be written to</param>
            override public void Write(PostEncodedForm form, Stream stream)
            {
                throw new NotSupportedException();
            }
        }
        #endregion /// Data Search Items

        #region String Data
        /// <summary>
        /// This class implements BaseData strings to be POSTed to a simple form.
        /// </summary>
        public class StringData : BaseData
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name">Name corresponding to the value to POST (must be unique for 'each' form)</param>
            /// <param name="value">Value to POST</param>
            /// <param name="logger">Reference to the Logger - need to pass this around because we need to supply
            ///                                a different callback each time this thread object is created.</param>
            /// <param name="configReader">Reference to the ConfigReader used to supply logging configuration</param>
            public StringData(String name, String value, Logger.Logger logger, BaseReader configReader)
                : base(name, value, logger, configReader)
            {
            }

            /// <summary>
            /// Retrieves the value of this data portion as a string value
            /// </summary>
            public String ValueStr
            {
                get
                {
                    return Global.SafeStr(this.Value);
                }
            }

            /// <summary>
            /// Retrieves the dynamically encoded version of this string data
            /// </summary>
            private byte[] encodedData
            {
                get
                {
                    // The disposition line already ends with ENDL. The extra ENDL leaves a blank
                    // line between the header and the value, and a final ENDL closes the value.
                    // For name "a" and value "b" the result is 48 bytes.
                    String sData = String.Format("{0}{1}{2}{1}", this.ContentDispositionLine, ENDL, this.ValueStr);
                    this.LH.trace(sData);

                    // UTF-8 can use several bytes per character, so lengths are taken from these
                    // bytes and not from the string.
                    byte[] abyRaw = Encoding.UTF8.GetBytes(sData);

                    return abyRaw;
                }
            }

            /// <summary>
            /// Retrieves the encoded length that this POST'able data will be written as.
            /// </summary>
            override public int Length
            {
                get
                {
                    // The full encoding is rebuilt on every call, so this always matches what
                    // Write sends for the same name and value.
                    return this.encodedData.Length;
                }
            }
            /// <summary>
            /// This function writes the variable itself out to a Stream object
            /// </summary>
            /// <param name="form">Points back to the parent</param>
            /// <param name="stream">The stream object to write to (this is a thread-boundary object)</param>
            override public void Write(PostEncodedForm form, Stream stream)
            {
                byte[] abyEncoded = this.encodedData;
                this.LH.debug("Writing ", abyEncoded.Length, " encoded form byte(s)");
                stream.Write(abyEncoded, 0, abyEncoded.Length);
                this.LH.trace("Write was successful");
            }

            /// <summary>
            /// Returns the content-disposition line (ended with \r\n) for this header / MIME body.
            /// </summary>
            override public string ContentDispositionLine
            {
                get
                {
                    String sCDHdr = String.Format("Content-Disposition: form-data; name=\"{0}\";{1}", Name, ENDL);
                    LH.trace(sCDHdr);
                    return sCDHdr;
                }
            }
        }
        #endregion /// String Data

        #region File Upload
        /// <summary>
        /// This class implements BaseData file content to be POSTed to a multipart form.
        /// </summary>
        public class FileUploadData : BaseData
        {
            /// <summary>
            /// Holds the file name sent along with the content
            /// </summary>
            protected string _filename = null;
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name">Name corresponding to the value to POST (must be unique for 'each' form)</param>
            /// <param name="filename">File name to post</param>
            /// <param name="content">The raw file content to post</param>
            /// <param name="logger">Reference to the Logger - need to pass this around because we need to supply
            ///                                a different callback each time this thread object is created.</param>
            /// <param name="configReader">Reference to the ConfigReader used to supply logging configuration</param>
            public FileUploadData(String name, String filename, byte[] content, Logger.Logger logger, BaseReader configReader)
                : base(name, content, logger, configReader)
            {
                // The base constructor has already rejected a null name. This check adds the same
                // rule for the file name.
                if (filename == null)
                {
                    throw new ArgumentNullException("filename");
                }
                _filename = filename;
            }

            /// <summary>
            /// Retrieves the file name to be POSTed to the target HTTP server.
            /// </summary>
            public string Filename
            {
                get
                {
                    return _filename;
                }
            }

            /// <summary>
            /// Retrieves the raw data being POSTed to the target HTTP server.
            /// </summary>
            public byte[] Content
            {
                get
                {
                    // The base class stores the content as an object, so it is cast back here.
                    return (byte[])_value;
                }
            }

            /// <summary>
            /// Retrieves the dynamically encoded version of this file data
            /// </summary>
            private byte[] encodedData
            {
                get
                {
                    String sCDHdr = this.ContentDispositionLine;
                    // The headers end with one blank line. Every file is labelled as
                    // application/octet-stream whatever its content.
                    String sData = String.Format("{0}Content-Type: application/octet-stream{1}{1}", sCDHdr, ENDL);

                    byte[] abyRaw = Encoding.UTF8.GetBytes(sData);

                    int nDataLen = 0;
                    // Null content is treated as empty. The part then holds only the headers and
                    // the closing ENDL.
                    if (this.Content != null)
                    {
                        nDataLen = this.Content.Length;
                    }
                    // The buffer size is headers + content + 2. A 10-byte file with 120 header
                    // bytes gives 132.
                    byte[] abyEncoded = new byte[abyRaw.Length + nDataLen + ENDL_BYTES.Length];

                    this.LH.debug("dataLength=", nDataLen, "; abyEncoded.Length=", abyEncoded.Length, "; Encoding: ", sData);

                    int offset = 0;
                    Buffer.BlockCopy(abyRaw, 0, abyEncoded, offset, abyRaw.Length);
                    offset += abyRaw.Length;
                    if (nDataLen > 0)
                    {
                        Buffer.BlockCopy(this.Content, 0, abyEncoded, offset, this.Content.Length);
                        offset += this.Content.Length;
                    }
                    // The closing ENDL puts the next delimiter or the terminator on its own line.
                    Buffer.BlockCopy(ENDL_BYTES, 0, abyEncoded, offset, ENDL_BYTES.Length);

                    return abyEncoded;
                }
            }

            /// <summary>
            /// Retrieves the encoded length that this POST'able data will be written as.
            /// </summary>
            override public int Length
            {
                get
                {
                    return this.encodedData.Length;
                }
            }
            /// <summary>
            /// This function writes the variable itself out to a Stream object
            /// </summary>
            /// <param name="form">Points back to the parent</param>
            /// <param name="stream">The stream object to write to (this is a thread-boundary object)</param>
            override public void Write(PostEncodedForm form, Stream stream)
            {
                byte[] abyEncoded = this.encodedData;
                this.LH.debug("Writing ", abyEncoded.Length, " byte(s)");
                stream.Write(abyEncoded, 0, abyEncoded.Length);
                this.LH.trace("Write was successful");
            }

            /// <summary>
            /// Returns the content-disposition line (ended with \r\n) for this header / MIME body.
            /// </summary>
            override public string ContentDispositionLine
            {
                get
                {
                    String sCDHdr = String.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\";{2}", Name, Filename, ENDL);
                    return sCDHdr;
                }
            }
        }
        #endregion /// File Upload
    }
}
