using System;

namespace Aldetix.CodeLibrary.Utils
{
   // static class for string-related and general helper methods
   public static class Global
   {
      #region CDATA
      /// <summary>Start of a CDATA embedded literal for XML</summary>
      public static readonly string CDATA_START = "<![CDATA[";

      /// <summary>End of a CDATA embedded literal for XML</summary>
      public static readonly string CDATA_END = "]]>";

      /// <summary>If 2 CDATA start tags are nested, throw failure for opening the second, no matter the validity of it all</summary>
      public class EncodeXmlException : System.Exception
      {
         /// <summary>
         /// Thrown by EncodeXml when a CDATA start has no matching end after it.
         /// </summary>
         public EncodeXmlException(string s)
            : base(s)
         { }
      }
      
      /// <summary>Wraps input in a CDATA tag, except for existing nested CDATA, which is simply acceped</summary>
      /// <param name="xml">XML to be CDATA wrapped, such that any nested cdata is preserved correctly</param>
      /// <returns><paramref name="xml"/> but wrapped in CDATA tags, correctly (nested existing CDATA sections are not re-nested</returns>
      public static string EncodeXml(string xml)
      {
         // Markup as CDATA if the argument has any valid CDATA sections.
         // An incomplete CDATA section is treated as invalid
         // Note that the source does not need to be valid XML for this to work.
         if (string.IsNullOrEmpty(xml)) { return ""; }
         
         // Current XML being wrapped
         string xmlUc = xml.ToUpper();

         // See if there's nothing to wrap
         int i = xmlUc.IndexOf(CDATA_START);          
         // With no CDATA start anywhere, the whole input becomes one section, e.g. "a<b" gives
         // "<![CDATA[a<b]]>".
         if (i < 0) 
         { 
            return CDATA_START + xml + CDATA_END; 
         }

         // Loop through and parse CDs    
         System.Text.StringBuilder sb = new System.Text.StringBuilder(xml.Length + CDATA_START.Length + CDATA_END.Length);
         // Marks the first character of xml not yet copied into sb; it is always just past the
         // last copied CDATA end.
         int marker = 0;
         while (i >= 0) 
         {                              
            // Text between the previous section and this start is wrapped in its own CDATA; when
            // two sections touch, no empty wrapper is added.
            if (i > marker) 
            {
               sb.Append(CDATA_START);
               sb.Append(xml.Substring(marker, i-marker));
               sb.Append(CDATA_END);
            }                        
            // The end is searched from the start position, so only the first end after a start
            // closes it, even if another start comes between them.
            int j = xmlUc.IndexOf(CDATA_END, i);
            if (j < 0) 
            { 
               // Error: Cannot have a nested CD because an XML parser will always be in a state where it is either inside or outside a CD. 
               // Therefore, since nested CDs are illegal, they are always assumed not to occur. Thus, the end of the first nested CD marks the end of the outer CD,
               // which is why embedding is not possible.
               throw new EncodeXmlException("Invalid embedded XML CDATA detected at position " + i + ": no CDEND"); 
            }                        

            // The existing section is copied as it stands, from its start marker through its end
            // marker.
            sb.Append(xml.Substring(i, (j+CDATA_END.Length)-i));
            marker = j + CDATA_END.Length;             
            // The search for the next start begins at j, which is the first character of the end
            // marker, so an end marker is never taken as the next start.
            i = xmlUc.IndexOf(CDATA_START, j); 
            if (i < 0) 
            { 
               // Any text after the last section is wrapped too, even when it is empty, so
               // "<![CDATA[x]]>" gives "<![CDATA[x]]><![CDATA[]]>".
               return sb.ToString() + CDATA_START + xml.Substring(marker) + CDATA_END; 
            }
         }
         // The loop only leaves by one of the returns or by a throw, so this line is never
         // reached.
         throw new EncodeXmlException("Error detected in EncodedXml (no response available)");
      }
      #endregion // CDATA

      #region URIs
      /// <summary>Returns host portion plus 'http(s):// if required from absolute URI</summary>
      /// <remarks>Makes sure to append port number if needed; getting username is not supported; do not append path</remarks>
      /// <param name="uri">URI to be filtered</param>
      /// <returns>Just the host portion of the URI in easy string format</returns>
      public static string GetFullHost(System.Uri uri)
      {
         // The result has no path and no user info; the port is appended below only when it is not
         // the scheme default.
         string host = string.Format("{0}://{1}", uri.Scheme, uri.Host);

         // Shove in the port if valid
         if (uri.Port > 0) 
         {
            bool showPort = false;
            
            // Scheme comparison is exact and case sensitive; Uri returns the scheme in lower case.
            if ( uri.Scheme.Equals("http") ) 
            {
               // add the port to the host if not the standard 
               if ( uri.Port != 80 ) showPort = true;
            }

            if ( uri.Scheme.Equals("https") )
            {
               // add the port to the host if not the standard 
               if ( uri.Port != 443 ) showPort = true;
            }
            
            // Only http and https can set showPort, so a port on any other scheme is never shown.
            if ( showPort )
            {
               host += ":" + uri.Port.ToString();
            }
         }

         return host;
      }

      /// <summary>Returns true if string is a full (begins with protocol) URI/URL</summary>
      /// <param name="uriCandidate">String which may or not be an absolute (begins with valid protocol) URI/URL</param>
      /// <returns>True if <paramref name="uriCandidate"/> is nabsolute (begins with valid protocol) URI/URL</returns>
      public static bool IsFullUri(string uriCandidate)
      {
         System.Text.RegularExpressions.Regex http = new System.Text.RegularExpressions.Regex(@"^\s*https?://");
         return http.Match(uriCandidate).Success;                                          
      }
      /// <summary>Returns full URI, uses candidate if absolute; appends to base URI if relative</summary>
      /// <param name="uriBase">URI used to make <paramref name="uriCandidate"/> full URI to if necessary</param>
      /// <param name="uriCandidate">URI being checked for absoluteness and created from <paramref name="uriBase"/> if not</param>
      /// <returns>Full URI if <paramref name="uriCandidate"/> is absolute, relative to <paramref name="uriBase"/> if not</returns>
      public static System.Uri MakeFullUri(System.Uri uriBase, string uriCandidate) 
      {                         
         System.Uri uri = null;
         if ( IsFullUri(uriCandidate) ) 
         {                                                         
            uri = new System.Uri( uriCandidate );
         }
         else
         {
            uri = new System.Uri( new System.Uri(GetFullHost(uriBase)), uriCandidate );
         }

         return uri;                                               
      }
      /// <summary>Just like <see cref="System.IO.Path.GetFileName"/> except this works for URIs</summary>
      /// <remarks>Does not return leading path characters</remarks>
      /// <param name="uri">URI to use</param>
      /// <returns>The last path element</returns>
      public static string GetLastUriElement(System.Uri uri) 
      {
         System.Uri uriUnused;
         string lastElem;
         // The overload that also returns the URI without its last element does the work; that
         // output is discarded here.
         GetLastUriElement(uri, out uriUnused, out lastElem);
         return lastElem;
      }
      /// <summary>Just like <see cref="System.IO.Path.GetFileName"/> except this works for URIs</summary>
      /// <param name="uri">URI to use</param>
      /// <param name="uriUpToLastElement">URI without last element</param>
      /// <param name="lastElement">last element of path (without the leading '/')</param>
      public static void GetLastUriElement(System.Uri uri, out System.Uri uriUpToLastElement, out string lastElement)
      {
         uriUpToLastElement = null;
         lastElement = null;

         // AbsoluteUri always contains "//" after the scheme, so on a normal absolute URI the else
         // branch is not reached.
         string s = uri.AbsoluteUri;
         int pos = s.LastIndexOf('/');
         if ( pos >= 0 )
         {
            uriUpToLastElement = new System.Uri( s.Substring(0, pos) );
            lastElement = s.Substring(pos+1);               
         }
         else 
         {
            // No separator, just return it, nothing sensible to do
            uriUpToLastElement = uri;
            // In this branch the last element stays null and the given URI is returned unchanged.
            lastElement = null;
         }
      }

      /// <summary>Variation of: "%" + Hex(Byte) for ASCII only</summary>
      public static readonly string URL_RESERVED_CHARS = "$&+,/:;=?@ '<>#%{}|\\^~[]`";

      /// <summary>Url-specific reserved characters as a char[]</summary>
      public static readonly char[] URL_RESERVED_CHAR_AR = URL_RESERVED_CHARS.ToCharArray();

      /// <summary>Url-specific reserved characters as a byte[] [ASCII]</summary>
      public static readonly byte[] URL_RESERVED_ASCII_BYTES = System.Text.Encoding.UTF8.GetBytes(URL_RESERVED_CHARS);

      /// <summary>URL-encodes the reserved characters of the input; all other characters are kept as they are</summary>
      /// <param name="data">Input to be URL-encoded</param>
      /// <returns><paramref name="data"/> input URL-encoded</returns>
      public static string UrlEncode(string data)
      {
         // No reserved characters?  Return exact same string
         if ( data.IndexOfAny(URL_RESERVED_CHAR_AR) < 0 ) { return data; }

         // Characters are looked up one by one in URL_RESERVED_CHARS; its index is also the index
         // of that character's byte in URL_RESERVED_ASCII_BYTES.
         System.Text.StringBuilder sb = new System.Text.StringBuilder(data.Length);
         for (int i = 0; i < data.Length; ++i)
         {                                          
            // A reserved character such as ' ' becomes "%20"; the hex digits come from its single
            // ASCII byte, in upper case.
            int idx = URL_RESERVED_CHARS.IndexOf(data[i]);
            if ( idx >= 0 ) 
            {                  
               // Because each reserved character is ASCII, it is one UTF-8 byte, so the char and
               // byte tables stay aligned index for index.
               sb.Append( string.Format("%{0:X2}", URL_RESERVED_ASCII_BYTES[idx]) );
            }
            else 
            {
               sb.Append( data[i] );
            }
         }

         return sb.ToString();
      }

      /// <summary>Converts ASCII byte array block to .net string string</summary>
      /// <remarks>http://stackoverflow.com/questions/18366409/converting-byte-array-to-string-in-c-sharp</remarks>
      /// <param name="characters">byte array to be in string format</param>
      /// <returns>Characters in byte array as a string</returns>
      public static string FromASCIIByteArray(byte[] characters, int index, int count) 
      {
         // UTF-8 decoding returns the same text as ASCII for bytes below 128; other bytes are
         // decoded as UTF-8.
         string constructedString = System.Text.Encoding.UTF8.GetString(characters, index, count);
         return constructedString;
      }



      /// <summary>Converts "WEIRD" byte array block to .net string. Client use ONLY. UNTESTED on the .net Server!</summary>
      /// <remarks>http://stackoverflow.com/questions/18366409/converting-byte-array-to-string-in-c-sharp</remarks>
      /// <param name="characters">data buffer to be in string format</param>
      /// <param name="index">byte array index to start from, usually 0</param>
      /// <param name="count">byte array length, usually characters.Length</param>
      /// <returns>Characters in byte array as a string</returns>
      public static string FromUnicodeByteArray(byte[] characters, int index, int count)
      {
         // UnicodeEncoding with the default constructor reads UTF-16 little-endian, two bytes per
         // character.
         System.Text.UnicodeEncoding unicodeEncoder = new System.Text.UnicodeEncoding(); // UTF16 equiv:
         string constructedString = unicodeEncoder.GetString(characters, index, count);

         return constructedString;
      }
      #endregion // URI

      #region HTML
      /// <summary>Replaces the critical bits (not all, but do not ding valid XML/HTML) for storing in a web page</summary>
      /// <example>'&lt;' -> '&amp;lt;', space -> '&amp;nbsp;'</example>
      /// <remarks><para>Whether input is valid HTML is unknown, this should not care</para></remarks>
      public static string HtmlizeString(string s)
      {
         // Check input - if null or empty do nothing else (no throw)
         if ( s == null || s.Length == 0 ) { return ""; }

         //handle escaping characters
         //http://support.microsoft.com/kb/876021
         System.Text.StringBuilder build = new System.Text.StringBuilder();
         // Only <, >, &, " and space are replaced; the apostrophe and all other characters pass
         // through unchanged.
         for (int i=0; i<s.Length; i++) 
         {
            char c = s[i];
            switch(c) {                          
               case '<':
                  build.Append("&lt;");
                  break;
               case '>':
                  build.Append("&gt;");
                  break;
               case '&':
                  build.Append("&amp;");
                  break;
               case '"':
                  build.Append("&quot;");
                  break;
               // Every space becomes a non-breaking space, so whitespace runs are kept when the
               // page is shown.
               case ' ':
                  build.Append("&nbsp;");
                  break;         
               case '!':
               case '=':
                  build.Append(c);
                  break;
               default:
                  build.Append(c);
                  break;
            }
         }                              
         return build.ToString();
      }
      #endregion // HTML

      #region Conversion Functions

      /// <summary>
      /// Returns the first character of the value's string form, or defaultChar when the value is
      /// null or its text is empty.
      /// </summary>
      public static char SafeChar(object o, char defaultChar)
      {
         if ( o == null ) { return defaultChar; }
         // A boxed char is returned as it is; without this check its text would be taken instead.
         if ( o is char ) { return (char)o; } 

         string tmp = SafeStr(o);            
         if ( string.IsNullOrEmpty(tmp) ) { return defaultChar; } 

         return tmp[0];
      }

      /// <summary>
      /// Never returns null: null, and a ToString that returns null, both give "".
      /// </summary>
      public static string SafeStr(object o)
      {
         if ( o == null  )
         {
            // Default string value is empty
            return "";
         }

         string s = o.ToString();   
         if ( s != null ) { return s; }
         return "";
      }
            
      /// <summary>
      /// Any value Convert.ToDateTime rejects gives defaultValue, and no exception reaches the
      /// caller.
      /// </summary>
      public static DateTime SafeDateTime(object o, DateTime defaultValue)
      {
         if ( o == null ) { return defaultValue; }

         try
         {
            // Strings are parsed with the current culture, so the same text can give different
            // dates on different machines.
            DateTime result = Convert.ToDateTime(o);
            return result;
         }
         catch 
         {
            return defaultValue;  
         }         
      }
      
      /// <summary>
      /// Invalid, overflowing or unconvertible input gives 0, so a real 0 cannot be told apart from
      /// a failure.
      /// </summary>
      public static int SafeInt(object o)
      {
         if ( o == null  ) { return 0; }
         
         try 
         {
            // Convert.ToInt32 rounds doubles to the nearest even value, so 2.5 gives 2; a string
            // like "2.5" throws and gives 0.
            return Convert.ToInt32(o);
         }
         catch 
         {
            return 0;
         }
      }
      
      /// <summary>
      /// As SafeInt, but for 64-bit values; a failure also gives 0.
      /// </summary>
      public static long SafeLong(object o)
      {
         if ( o == null  ) { return 0; }
         
         try 
         {
            return Convert.ToInt64(o);
         }
         catch 
         {
            return 0;
         }
      }

      /// <summary>
      /// A failure gives 0, so it cannot be told from a real 0; strings are parsed with the current
      /// culture.
      /// </summary>
      public static double SafeDouble(object o)
      {
         if ( o == null  ) { return 0; }
         
         try 
         {
            return Convert.ToDouble(o);
         }
         catch 
         {
            return 0;
         }
      }
      
      /// <summary>
      /// Convert.ToBoolean accepts only "true"/"false" text and numbers; the catch below handles
      /// other strings.
      /// </summary>
      public static bool SafeBool(object o)
      {
         if ( o == null  ) { return false; }
         
         if ( o is bool ) { return (bool)o; }

         // Convert simple if we can...
         try 
         {
            return Convert.ToBoolean(o);
         }
         catch 
         {
            // Convert string, ok
            string s = o.ToString();
            if ( string.IsNullOrEmpty(s) )
            {
               return false;
            }

            // Convert string: look for true|false
            char fFirstLower = s.ToLowerInvariant()[0];
            // Any text starting with t or y, in any case, is true, so "yes" and "tomato" both give
            // true.
            if ( 't' == fFirstLower || 'y' == fFirstLower ) { return true; }

            // Convert string: try number: 0=False; else True
            int i = SafeInt(s);
            // Text that is not a number gives 0 and so false; "5" gives true; "no" gives false.
            return (0 == i) ? false : true;
         }

      }
      #endregion // Conversion Functions

      #region UserContext
      /// <summary>Gets the context of the current user (if any)</summary>
      /// <param name="logger">Logger for, that is, logging items, silent if null</param>
      /// <param name="principal">(Output) IPrincipal of the user, if any</param>
      /// <param name="identity">(Output) Identity (where authentication is, maybe security ID) for user, if any</param>
      /// <param name="curUserName">(Output) Name for the user, like 'domain\recipient', if any</param>
      public static void GetUserContext(Logger.Logger logger, out System.Security.Principal.IPrincipal principal, out System.Security.Principal.IIdentity identity, out string curUserName )
      {
         // The caller's frame is taken before any logging, so every log line below names the
         // caller rather than this method.
         System.Diagnostics.StackFrame frame = GetCallingStackFrame();
         try 
         {
            // SetPrincipalPolicy throws if a principal has already been set for the domain; that
            // failure is only logged, and the current principal is read anyway.
            System.AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);
         } 
         catch (System.Exception e) 
         {
            if ( logger != null )
            {
               logger.CurrentThreadContext.CurrentFrame = frame;
               logger.Log(Logger.StandardLoggerLevel.WARNING_MEDIUM, "Error setting domain principal policy: ", e);
            }
         }

         identity = null;
         curUserName = null;

         // The out values are always set before any return, so callers get nulls rather than
         // unassigned values on failure.
         principal = System.Threading.Thread.CurrentPrincipal;

         // Basically debug only...
         string errRegion = "a";
         try 
         {
            if ( logger != null )
            {
               logger.CurrentThreadContext.CurrentFrame = frame;
               logger.Log(Logger.StandardLoggerLevel.INFO_TRACE, "Starting");
            }

            if ( principal == null ) 
            {
               if ( logger != null )
               {
                  logger.CurrentThreadContext.CurrentFrame = frame;
                  logger.Log(Logger.StandardLoggerLevel.INFO_TRACE, "No authenticated user; nothing to do");
               }
               return;
            }
            errRegion = "b";
            identity = principal.Identity;
            if ( identity == null ) 
            {
               if ( logger != null )
               {
                  logger.CurrentThreadContext.CurrentFrame = frame;
                  logger.Log(Logger.StandardLoggerLevel.WARNING_MEDIUM, "No Identity available for user; nothing to do");
               }
               return;
            }

            string authenType = identity.AuthenticationType;
            if ( string.IsNullOrEmpty(authenType) )
            {
               authenType = "[none]";
            }
            bool isAuthenticated = identity.IsAuthenticated;
            // curUserName keeps the identity name even when the identity is not authenticated.
            curUserName = identity.Name;
            if ( string.IsNullOrEmpty(curUserName) ) 
            {                           
               if ( logger != null )
               {
                  logger.CurrentThreadContext.CurrentFrame = frame;
                  logger.Log(Logger.StandardLoggerLevel.WARNING_MEDIUM, "Authenticated user has empty identity name; nothing to do (authenType=", authenType, "; isAuthenticated=", isAuthenticated, ")");
               }
               return;
            }
            if ( logger != null )
            {
               logger.CurrentThreadContext.CurrentFrame = frame;
               logger.Log(Logger.StandardLoggerLevel.INFO_LOW, "Current authenticated user is '", curUserName, "' (authenType=", authenType, "; isAuthenticated=", isAuthenticated, ")");
            }
         } 
         catch ( System.Exception e ) 
         {
            if ( logger != null )
            {
               logger.CurrentThreadContext.CurrentFrame = frame;
               logger.Log(Logger.StandardLoggerLevel.WARNING_HIGH, "Problem accessing current user identity at ", errRegion, ": ", e.ToString(), "; nothing to do" );
            }
         }
      }


   

      /// <summary>Gets the OS username of the current user</summary>
      /// <param name="logger">Logger for, that is, logging items, silent if null</param>
      /// <param name="nameOnly">Don't include account domain in the name 'domain\recipient'</param>
      /// <returns>OS user name of current user in the current authentication</returns>
      public static string GetUserOsName(Logger.Logger logger, bool nameOnly)
      {
         System.Security.Principal.IPrincipal principal;
         System.Security.Principal.IIdentity identity;
         string curUserName;
         GetUserContext(logger, out principal, out identity, out curUserName);
         // On any failure GetUserContext leaves curUserName null or empty, so this overload then
         // returns "" rather than null.
         if ( string.IsNullOrEmpty(curUserName) ) { return ""; }

         if ( nameOnly )
         {
            int domsep = curUserName.LastIndexOf('\\');
            // The domain is stripped only when a backslash comes after the first character, so
            // "dom\\bob" gives "bob".
            if (domsep > 0) 
            {
               curUserName = curUserName.Substring(domsep + 1);
            }      
         }

         return curUserName;         
      }

      /// <summary>Gets the OS username of the current user with the account domain '\\domain\recipient'</summary>
      /// <param name="logger">Logger for, that is, logging items, silent if null</param>
      /// <returns>OS user name of current user in the current authentication</returns>
      public static string GetUserOsName(Logger.Logger logger)
      {
         // The name is returned as GetUserContext gives it, with the domain kept.
         return GetUserOsName(logger, false);
      }

		/// <summary>Get 'calling' StackFrame (without an established call stack, may go wrong)</summary>
		/// <returns>StackFrame given the current <see cref="System.Diagnostics.StackTrace"/>, null on failure</returns>
		public static System.Diagnostics.StackFrame GetCallingStackFrame()
		{
			try 
			{
				System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
				// Frame 0 is this method, so frame 1 is the method that called
				// GetCallingStackFrame; it can be null if the stack is shorter.
				System.Diagnostics.StackFrame sf = st.GetFrame(1);
				return sf;
			}
			catch 
			{
				return null;
			}
		}
      #endregion // UserContext


      /// <summary>An 'unsafe' code block wrapped with a super-try/catch minus the catch</summary>
      /// <param name="flag">Current location identifier within try...handler block so the error handler can tell how far in...</param>
      public delegate void SafeCodeHandler(ref string flag);
      /// <summary>Error handler (catch block) for the <see cref="SafeCodeHandler"/> 'unsafe code'</summary>
      /// <param name="flag">Copy of last string value <paramref name="flag"/> from last <see cref="SafeCodeHandler"/></param>
      /// <param name="ex">Exception for that catch block...</param>
      public delegate void SafeCodeExceptionHandler(string flag, System.Exception ex);

      /// <summary>A super-try/catch catch-all for an 'unsafe' code block (albeit a .net inconsistency)</summary>
      /// <param name="handler">The code code block to be handled with a super-catch</param>
      /// <param name="errorHandler">Called with the last flag value and the exception if the code block throws</param>
      /// <example>SafeCode((ref string flag) => {some code to be wrapped}, 
      /// (string flag, Exception ex) => { some catch handler to catch}); </example>
      public static void SafeCode(
         SafeCodeHandler handler,
         SafeCodeExceptionHandler errorHandler)
      {
         // The handler updates flag as it goes, so the error handler learns how far it got; flag
         // is "" if it threw before setting it.
         string flag = "";
         try 
         {
            handler(ref flag);                     
         }
         catch ( System.Exception ex ) 
         {
            // An exception thrown by errorHandler itself is not caught and reaches the caller of
            // SafeCode.
            errorHandler(flag, ex);
         }
      }


   }
}
