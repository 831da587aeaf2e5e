/*
 * Parses Set-Cookie header text into System.Net.Cookie objects and merges them into a
 * CookieContainer. The WebResponse overload of SetCookies passes each header whose name contains
 * set-cookie to the string overload, using the request URI cut down to scheme and authority. The
 * string overload takes one regex match at a time off the front of the text and applies each
 * captured attribute through SetCookieAttribute. It then hands the cookie to UpdateCookie, which
 * adds it to the jar or, when a same-named cookie is already returned for the URI, can copy the
 * new attributes onto it. IsExpired decides whether the cookie is also reported in expiredCookies,
 * and a parse failure throws one of the nested CookieException types, so the rest of the header is
 * not processed.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;
using System.Text;
using Aldetix.CodeLibrary.Utils.Logger;

namespace Aldetix.CodeLibrary.Utils
{
    public static class CookieParser
    {
        #region Helpers

        /// <summary>
        /// Base of the parser's own errors. It is a different type from System.Net.CookieException,
        /// which is why the jar code below names that one in full when catching failures from
        /// CookieContainer.Add.
        /// </summary>
        public class CookieException : ApplicationException
        {
            public CookieException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Thrown by the string SetCookies when the remaining header text does not start with a
        /// name=value cookie.
        /// </summary>
        public class CookieParseException : CookieException
        {
            public CookieParseException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Thrown by SetCookieAttribute when an attribute does not match the attribute pattern or
        /// its value cannot be turned into the Cookie property it sets.
        /// </summary>
        public class AttributeParseException : CookieException
        {
            public AttributeParseException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Thrown for attributes that match syntactically but are not applied, such as any name
        /// outside the standard list.
        /// </summary>
        public class UnsupportedExtensionException : CookieException
        {
            public UnsupportedExtensionException(string message)
                : base(message)
            {
            }
        }

        #endregion

        #region Static Constants

        /// <summary>
        /// Weekday and comma, then day, month and year separated by a dash or a space, then h:m:s
        /// and GMT.
        /// </summary>
        public const string s_patternDateRfc = "([a-z]+), (\\d+)[-\\s]([a-z]+)[-\\s](\\d+) (\\d+):(\\d+):(\\d+) GMT";
        /// <summary>
        /// Weekday, month name, day, time, then the year after the time, ending in GMT.
        /// </summary>
        public const string s_patternDateAmazon = "([a-z]+) ([a-z]+) (\\d+) (\\d+):(\\d+):(\\d+) (\\d+) GMT";

        public static readonly Regex s_regexDateRfc = new Regex(s_patternDateRfc
            , RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static readonly Regex s_regexDateAmazon = new Regex(s_patternDateAmazon
            , RegexOptions.IgnoreCase);

        /// <summary>
        /// The alternatives are tried in order: expires followed by a date in either layout, then a
        /// standard name with an optional quoted or unquoted value, then any other name=value pair.
        /// SetCookieAttribute reads results by group number (4 to 19 for dates; 21, 25 and 26 for
        /// standard attributes), and the cookie pattern embeds this text, so adding or removing a
        /// capturing group shifts those indices.
        /// </summary>
        public static readonly string s_patternAttr =
            // expires=...          fixed syntax, sometimes has quote?
            ";\\s*((expires\\s*=\\s*\"?" +
            "((([a-z]+), (\\d+)[-\\s]([a-z]+)[-\\s](\\d+) (\\d+):(\\d+):(\\d+) GMT)" +       // RFC date format
            "|" +
            "(([a-z]+) ([a-z]+) (\\d+) (\\d+):(\\d+):(\\d+) (\\d+) GMT)" +                   // Amazon date format
            ")\"?)" +
            "|" +
            // std attrs word = optional (=word or ="quote"), word can't contain symbols chars or quotes
            "((expires|comment|commenturl|discard|domain|max-age|path|port|secure|version|httponly)" +
            "(\\s*=\\s*((\"([^\"]*)\")|([^;,\\s]*)))?)" +
            "|" +
            // nonstd attrs = word=optional (=word or ="quote")
            "([^\\s=]+)\\s*=\\s*((\"([^\"]*)\")|([^;,\\s]*)))";

        /// <summary>
        /// Without Multiline the caret matches only at the start of the input, so the attribute
        /// text must begin with its semicolon. Text after the first matching attribute is not
        /// checked.
        /// </summary>
        public static readonly Regex s_regexAttr = new Regex("\\s*^" + s_patternAttr
            , RegexOptions.IgnoreCase);

        /// <summary>
        /// Group 2 is the name, 6 a quoted value without its quotes, and 7 an unquoted value that
        /// ends before a semicolon, comma or whitespace. Group 8 repeats the attribute pattern, and
        /// its Captures hold one ';...' string per attribute. The '=' is required, and with no end
        /// anchor a match covers only the leading cookie.
        /// </summary>
        public static readonly string s_patternCookie =
            // syntax: word1=(quote|nonquote) [attrs:ending with ;]*
            "^(" +
                "([a-z\\$][a-z0-9\\-_.\\*]*)" +        // word1 - lowercase ident (alphanum plus *-_.) '$' 'name' name1 'a-b-c-d'
                "(=" +
                    "((\"([^\"]*)\")|([^;,\\s]*))" +       // delimited attr till terminator (quote or nonquote chars)
                "(" + s_patternAttr + ")*" +
                ")" +
            ")";

        public static readonly Regex s_regexCookie = new Regex(s_patternCookie, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #endregion

        #region Cookie Static Methods / Properties

        /// <summary>
        /// Matches one ';'-prefixed attribute and applies it to the cookie; uri is used only for
        /// logging. Failures are thrown rather than logged, so they propagate out through
        /// SetCookies.
        /// </summary>
        public static void SetCookieAttribute(Cookie cookie, Uri uri, string attr, Logger.Logger logger)
        {
            // Null or empty text is a no-op rather than a parse error.
            if (string.IsNullOrEmpty(attr))
            {
                return;
            }

            LoggerHolder log = new LoggerHolder(logger);

            log.trace("Parsing attr '", attr, "' for ", cookie.Name, " (", uri, ")");

            Match matchAttr = s_regexAttr.Match(attr);
            if (!matchAttr.Success)
            {
                throw new AttributeParseException("attr '" + attr + "' failed to parse against " + s_patternAttr);
            }

            // Only a value in one of the two date layouts reaches this branch; an expires with any
            // other value falls through to the standard-attribute branch below.
            if (matchAttr.Groups[4].Success || matchAttr.Groups[12].Success)
            {
                // Some expiry date
                string dow = null;
                string day = null;
                string month = null;
                string year = null;
                string hours = null;
                string minutes = null;
                string seconds = null;
                if (matchAttr.Groups[4].Success)
                {
                    log.trace("Found RFC date");

                    dow = matchAttr.Groups[5].Value;
                    day = matchAttr.Groups[6].Value;
                    month = matchAttr.Groups[7].Value;
                    year = matchAttr.Groups[8].Value;
                    hours = matchAttr.Groups[9].Value;
                    minutes = matchAttr.Groups[10].Value;
                    seconds = matchAttr.Groups[11].Value;
                }
                else
                {
                    // The Amazon layout puts month before day and year last, so its fields are
                    // copied into the same parts as the RFC ones before the date is rebuilt.
                    log.trace("Found AMAZON date");

                    dow = matchAttr.Groups[13].Value;
                    month = matchAttr.Groups[14].Value;
                    day = matchAttr.Groups[15].Value;
                    hours = matchAttr.Groups[16].Value;
                    minutes = matchAttr.Groups[17].Value;
                    seconds = matchAttr.Groups[18].Value;
                    year = matchAttr.Groups[19].Value;
                }

                // Normalize date to RFC format

                string normalizedDate = string.Format("{0}, {1}-{2}-{3} {4}:{5}:{6} GMT"
                    , dow
                    , day
                    , month
                    , year
                    , hours
                    , minutes
                    , seconds);
                // The format tokens follow the lengths actually captured. For example, a
                // three-letter weekday, two-digit day, three-letter month, four-digit year and
                // two-digit time fields give 'ddd, dd-MMM-yyyy HH:mm:ss GMT'. Weekday and month
                // names not of three letters are read as full names.
                StringBuilder format = new StringBuilder();
                format.Append(dow.Length == 3 ? "ddd" : "dddd");
                format.Append(", ");
                format.Append(day.Length == 1 ? "d" : "dd");
                format.Append('-');
                format.Append(month.Length == 3 ? "MMM" : "MMMM");
                format.Append('-');
                format.Append(year.Length == 2 ? "yy" : "yyyy");
                format.Append(' ');
                format.Append(hours.Length == 1 ? "H" : "HH");
                format.Append(':');
                format.Append(minutes.Length == 1 ? "m" : "mm");
                format.Append(':');
                format.Append(seconds.Length == 1 ? "s" : "ss");
                format.Append(" GMT");

                log.trace("normalizedDate=", normalizedDate, "; format=", format);

                try
                {
                    // With a null provider, ParseExact reads the day and month names using the
                    // current culture.
                    cookie.Expires = DateTime.ParseExact(normalizedDate,
                                      format.ToString(),
                                      null);
                }
                catch (Exception ex)
                {
                    // Marks the cookie expired before throwing; the exception still keeps
                    // SetCookies from adding it to the jar.
                    cookie.Expired = true;
                    throw new AttributeParseException("Unable to parse cookie date " + attr + ": " + ex.Message);
                }
            }
            else if (matchAttr.Groups[21].Success)
            {
                // A rfc standard attr
                string attrName = matchAttr.Groups[21].Value;
                // Stays null when the attribute has no '=' part. Group 25 is the quoted form
                // without its quotes, and group 26 is the unquoted form, which may be empty.
                string attrValue = null;
                if (matchAttr.Groups[25].Success)
                {
                    attrValue = matchAttr.Groups[25].Value;
                }
                else if (matchAttr.Groups[26].Success)
                {
                    attrValue = matchAttr.Groups[26].Value;
                }

                log.debug("Found std ", attrName, "='", attrValue, "'");

                // Lower-cased because the regex matched the name case-insensitively.
                switch (attrName.ToLower())
                {
                    // Reached only when expires had no value or one in neither date layout; such a
                    // cookie is treated as already expired.
                    case "expires":
                        log.trace("Expiring cookie");
                        cookie.Expired = true;
                        break;

                    case "comment":
                        // An empty or missing value leaves the property unchanged rather than
                        // clearing it; domain and path below follow the same rule.
                        if (!string.IsNullOrEmpty(attrValue))
                        {
                            log.trace("Commenting cookie");
                            cookie.Comment = attrValue;
                        }
                        else
                        {
                            log.trace("No comment for cookie; ignoring");
                        }
                        break;

                    case "commenturl":
                        if (!string.IsNullOrEmpty(attrValue))
                        {
                            try
                            {
                                // Relative or malformed text makes the Uri constructor throw,
                                // which is rethrown as an AttributeParseException.
                                cookie.CommentUri = new Uri(attrValue);
                                log.trace("Parsed URL ", attrValue);
                            }
                            catch
                            {
                                throw new AttributeParseException("Error parsing commenturl " + attrValue);
                            }
                        }
                        else
                        {
                            log.trace("No commenturl for cookie; ignoring");
                        }
                        break;

                    case "discard":
                        log.trace("Discarding cookie");
                        cookie.Discard = true;
                        break;

                    case "domain":
                        if (!string.IsNullOrEmpty(attrValue))
                        {
                            log.trace("Setting cookie domain");
                            cookie.Domain = attrValue;
                        }
                        else
                        {
                            log.trace("No domain for cookie; ignoring");
                        }
                        break;

                    case "max-age":
                        if (!string.IsNullOrEmpty(attrValue))
                        {
                            try
                            {
                                // Non-numeric or out-of-range text throws and is rethrown below.
                                // Zero or a negative value expires the cookie. A positive value is
                                // counted from the cookie's TimeStamp, so max-age=3600 gives one
                                // hour after this Cookie object was created.
                                int maxAge = int.Parse(attrValue);
                                if (maxAge <= 0)
                                {
                                    log.trace("Parsed max-age=", maxAge, "; expiring cookie");
                                    cookie.Expired = true;
                                }
                                else
                                {
                                    log.trace("Setting cookie expiry to ", cookie.TimeStamp.AddSeconds(maxAge));
                                    cookie.Expires = cookie.TimeStamp.AddSeconds(maxAge);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new AttributeParseException("Problem setting max-age for " + attrValue + ": " + ex.Message);
                            }
                        }
                        else
                        {
                            log.trace("No max-age for cookie; ignoring");
                        }
                        break;

                    case "path":
                        if (!string.IsNullOrEmpty(attrValue))
                        {
                            log.trace("Setting path for cookie");
                            cookie.Path = attrValue;
                        }
                        else
                        {
                            log.trace("No path for cookie; ignoring");
                        }
                        break;

                    case "port":
                        // Only the quoted form is accepted. For port="80,8080", group 25 holds
                        // 80,8080, and Port gets the quotes put back.
                        if (matchAttr.Groups[25].Success)
                        {
                            log.trace("Setting port for cookie");
                            cookie.Port = "\"" + attrValue + "\"";
                        }
                        else
                        {
                            throw new AttributeParseException("port " + attrValue + " must be double-quoted comma-separated string");
                        }
                        break;

                    case "secure":
                        log.trace("setting secure for cookie");
                        cookie.Secure = true;
                        break;

                    case "version":
                        try
                        {
                            // A bare version with no value passes null to int.Parse, which throws
                            // and is reported the same way as non-numeric text.
                            cookie.Version = int.Parse(attrValue);
                            log.trace("Set version for cookie to ", cookie.Version);
                        }
                        catch (Exception ex)
                        {
                            throw new AttributeParseException("Problem setting version for cookie: " + ex.Message);
                        }
                        break;

                    case "httponly":
                        log.trace("Setting httponly for cookie");
                        cookie.HttpOnly = true;
                        break;

                    default:
                        throw new UnsupportedExtensionException("Unsupported extension " + attrValue + " for cookie " + attrName);
                }
            }
            else
            {
                // Names outside the standard list, matched by the generic name=value alternative,
                // end up here, so one unknown attribute stops the whole header.
                throw new UnsupportedExtensionException("Unsupported attribute " + attr + " for cookie " + cookie.Name);
            }
        }

        /// <summary>
        /// Applies attributes in capture order, so a later attribute of the same kind overrides an
        /// earlier one. The first failure stops the rest.
        /// </summary>
        public static void SetCookieAttributes(Cookie cookie, Uri uri, CaptureCollection captures, Logger.Logger logger)
        {
            if (captures == null)
            {
                return;
            }

            foreach (Capture capture in captures)
            {
                SetCookieAttribute(cookie, uri, capture.Value, logger);
            }
        }

        /// <summary>
        /// A cookie counts as expired when it is flagged, when its value is empty, or when Expires
        /// differs from DateTime.MinValue (the unset default) and lies before local DateTime.Now.
        /// The checks run in that order, and only the first reason that applies is logged.
        /// </summary>
        public static bool IsExpired(Cookie cookie, Logger.Logger logger)
        {
            bool isExpired = false;

            LoggerHolder log = new LoggerHolder(logger);

            if (cookie.Expired)
            {
                isExpired = true;
                log.trace("Auto-expiring cookie ", cookie, " due to Expired flag");
            }
            else if (string.IsNullOrEmpty(cookie.Value))
            {
                log.trace("Auto-expiring cookie ", cookie, " due to empty Value");
                isExpired = true;
            }
            else if (!cookie.Expires.Equals(DateTime.MinValue)
                && cookie.Expires.CompareTo(DateTime.Now) < 0)
            {
                log.trace("Auto-expiring cookie ", cookie, " due to Expires of ", cookie.Expires);
                isExpired = true;
            }

            return isExpired;
        }

        /// <summary>
        /// Finds the first cookie whose name equals the new one's, compared case-sensitively;
        /// domain and path play no part. With replace set, every settable attribute except the name
        /// is copied onto that entry. Returns true with expired describing that entry, or false
        /// with expired false when no name matches.
        /// </summary>
        public static bool UpdateCookie(CookieCollection cookies, Cookie cookie, bool replace, ref bool expired, Logger.Logger logger)
        {
            expired = false;

            LoggerHolder log = new LoggerHolder(logger);

            foreach (Cookie jarCookie in cookies)
            {
                if (jarCookie.Name.Equals(cookie.Name))
                {
                    // Replace existing cookie

                    if (replace)
                    {
                        log.debug("Updating existing cookie ", jarCookie.Name, ": ",
                            "comment=", cookie.Comment,
                            "; commentUri=", cookie.CommentUri,
                            "; discard=", cookie.Discard,
                            "; domain=", cookie.Domain,
                            "; expired=", cookie.Expired,
                            "; expires=", cookie.Expires,
                            "; httpOnly=", cookie.HttpOnly,
                            "; path=", cookie.Path,
                            "; port=", cookie.Port,
                            "; secure=", cookie.Secure,
                            "; value=", cookie.Value,
                            "; version=", cookie.Version);

                        jarCookie.Comment = cookie.Comment;
                        jarCookie.CommentUri = cookie.CommentUri;
                        jarCookie.Discard = cookie.Discard;
                        jarCookie.Domain = cookie.Domain;
                        jarCookie.Expired = cookie.Expired;
                        jarCookie.Expires = cookie.Expires;
                        jarCookie.HttpOnly = cookie.HttpOnly;
                        jarCookie.Path = cookie.Path;
                        jarCookie.Port = cookie.Port;
                        jarCookie.Secure = cookie.Secure;
                        jarCookie.Value = cookie.Value;
                        jarCookie.Version = cookie.Version;
                    }

                    // Checked even when replace is false, so an existing expired cookie is still
                    // reported.
                    expired = IsExpired(jarCookie, logger);

                    return true;
                }
            }

            log.debug("Cookie ", cookie, " not on file");

            return false;
        }

        /// <summary>
        /// Adds the cookie when the jar holds no cookies for the URI or none of the same name, and
        /// otherwise defers to the collection overload. Either way, expired ends up describing the
        /// cookie that now stands for this name.
        /// </summary>
        public static void UpdateCookie(CookieContainer cookieJar, Uri uri, Cookie cookie, bool replace, ref bool expired, Logger.Logger logger)
        {
            LoggerHolder log = new LoggerHolder(logger);

            expired = false;

            log.debug("Updating cookies from URI ", uri);

            // Only cookies the container returns for this URI are compared, so a same-named cookie
            // filed elsewhere is not found and the new one is added beside it.
            CookieCollection cookies = cookieJar.GetCookies(uri);

            if (cookies == null || cookies.Count == 0)
            {
                log.info("Adding first cookie to jar: ", cookie);

                try
                {
                    // If Add throws a System.Net.CookieException, the path is reset to the root
                    // and Add is tried once more; a second failure propagates.
                    cookieJar.Add(uri, cookie);
                }
                catch (System.Net.CookieException ex)
                {
                    cookie.Path = "/";
                    log.warn("Failed adding first cookie to jar: ", cookie, ": ", ex.Message);
                    cookieJar.Add(uri, cookie);
                }

                // Expired cookies are still added; the flag only tells the caller to report them.
                expired = IsExpired(cookie, logger);

                return;
            }

            bool found = UpdateCookie(cookies, cookie, replace, ref expired, logger);

            if (!found)
            {
                log.info("Adding cookie to jar with ", cookieJar.Count, " entries: ", cookie);

                try
                {
                    // Same single root-path retry as in the first-cookie case above.
                    cookieJar.Add(uri, cookie);
                }
                catch (System.Net.CookieException ex)
                {
                    cookie.Path = "/";
                    log.warn("Failed adding first cookie to jar: ", cookie, ": ", ex.Message);
                    cookieJar.Add(uri, cookie);
                }

                expired = IsExpired(cookie, logger);
            }
        }

        /// <summary>
        /// Each pass matches one cookie and its attributes, cuts the match off, trims, and drops
        /// one separating comma, so 'a=1; path=/, b=2' yields two cookies. Every match includes at
        /// least a name character and '=', so each pass shortens the text and the loop ends.
        /// Cookies handled before a failure stay in the jar.
        /// </summary>
        public static void SetCookies(CookieContainer cookieJar, Uri uri, string setCookie, bool replace, CookieCollection expiredCookies, Logger.Logger logger)
        {
            // Null or empty text is a no-op.
            if (string.IsNullOrEmpty(setCookie))
            {
                return;
            }

            LoggerHolder log = new LoggerHolder(logger);

            log.debug("cookieJar=", cookieJar.Count, "; uri=", uri, "; setCookie=", setCookie, "; replace=", replace);

            // Sample: www-form=(quote|noquote|none)

            while (setCookie.Length > 0)
            {
                string data = setCookie;

                Match matchCookie = s_regexCookie.Match(data);
                // The match is anchored at the start, so leading spaces or stray text also fail
                // here.
                if (!matchCookie.Success)
                {
                    throw new CookieParseException("Failed parsing cookie '" + data + "'");
                }

                // Remove next cookie and any seperators
                setCookie = setCookie.Substring(matchCookie.Length).Trim();
                if (setCookie.StartsWith(","))
                {
                    setCookie = setCookie.Substring(1).Trim();
                }

                // Parse next cookie
                Cookie cookie = new Cookie();
                cookie.Name = matchCookie.Groups[2].Value;

                log.trace("Matched next cookie: ", matchCookie.Value);

                // Anything captured inside quotes always gets preserved internally minus
                // the quotes.

                if (matchCookie.Groups[6].Success)
                {
                    // Exactly one of groups 6 and 7 succeeds, because the unquoted form can match
                    // empty text. For 'a=' the value is empty, so IsExpired later reports the
                    // cookie as expired.
                    log.trace("Found quoted value");
                    // Delimited value
                    cookie.Value = matchCookie.Groups[6].Value;
                }
                else if (matchCookie.Groups[7].Success)
                {
                    log.trace("Found unquoted value");
                    // Token value - rfc2068 says a token is a sequence of non-special chars and doesn't
                    // include any separators
                    cookie.Value = matchCookie.Groups[7].Value;
                }

                // Parse extended attrs if we found any
                if (matchCookie.Groups[8].Success)
                {
                    log.trace("Found ", matchCookie.Groups[8].Captures.Count, " cookie attrs");

                    SetCookieAttributes(cookie, uri, matchCookie.Groups[8].Captures, logger);
                }

                // Update our cookie jar if needed
                bool expired = false;
                // The resulting flag decides whether this parsed cookie, not the jar's entry, is
                // added to expiredCookies.
                UpdateCookie(cookieJar, uri, cookie, replace, ref expired, logger);

                // A null expiredCookies skips the report.
                if (expired && expiredCookies != null)
                {
                    expiredCookies.Add(cookie);
                }
            }
        }

        /// <summary>
        /// Case-insensitive membership test that lower-cases each key and the value; a null key or
        /// value throws NullReferenceException.
        /// </summary>
        static bool AllKeysContains(string[] allKeys, string value)
        {
            for (int i = 0; i < allKeys.Length; i++)
            {
                if (allKeys[i].ToLower().Equals(value.ToLower()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the headers by position and feeds each matching value to the string overload.
        /// Cookies are filed against scheme and authority only, with path and query dropped, so the
        /// request path does not affect where they are stored.
        /// </summary>
        public static void SetCookies(CookieContainer cookieJar, Uri uri, WebResponse response, bool replace, CookieCollection expiredCookies, Logger.Logger logger)
        {
            LoggerHolder log = new LoggerHolder(logger);

            Uri site = new Uri(uri.Scheme + "://" + uri.Authority);

            for (int i = 0; i < response.Headers.Count; i++)
            {
                string key = response.Headers.GetKey(i);
                // A substring test in any case, so any header name containing set-cookie
                // qualifies.
                if (key.ToLower().Contains("set-cookie"))
                {
                    string cookieValue = response.Headers[i];

                    log.trace("Found ", key, ": ", cookieValue);

                    SetCookies(cookieJar, site, cookieValue, replace, expiredCookies, logger);
                }
            }
        }
        #endregion
    }
}
