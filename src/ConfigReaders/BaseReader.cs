/*
 * Abstract base for configuration readers. Subclasses supply the raw key lookup, a per-key refresh
 * and a way to create chained readers; this class adds typed accessors, well-known keys,
 * decryption and percent-decoding on top. Every typed or named accessor goes through AppSetting,
 * which runs RefreshInternal first once Refresh has been called, then calls AppSettingInternal.
 * Decrypt uses the Crypto handler created in the constructor with the key set through
 * DecryptionKey, so that key must be assigned before decryption is used.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Permissions;

namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    /// <summary>
    /// Base class for Aldetix.CodeLibrary.Utils.ConfigReaders.AspNetStdReader
    /// and Aldetix.CodeLibrary.Utils.ConfigReaders.StandardIniReader, offering
    /// both abstract key retrieval methods as well as service methods to
    /// improve developer performance in using these concepts.
    /// </summary>
    public abstract class BaseReader
    {
        /// <summary>
        /// Can only be set from outside through the write-only DecryptionKey property, and stays
        /// null until then.
        /// </summary>
        protected string _decryptionKey;
        /// <summary>
        /// Set only by Refresh. Because it is private, derived readers cannot clear it, and this
        /// class never resets it.
        /// </summary>
        private bool _needsRefresh;
        protected BaseReader _basedOn;
        private Crypto _cryptoHandler;

        protected BaseReader()
        {
            // This is the default handler that CryptoHandler returns. A subclass that overrides
            // CryptoHandler makes Decrypt use its handler instead of this instance.
            _cryptoHandler = new Crypto.TripleDES();
        }

        public virtual void Initialize()
        {
            // No-op.
        }

        /// <summary>
        /// StandardLogger writes this value into its log, so any reader that does not override it
        /// reports "Not implemented" there.
        /// </summary>
        public virtual string ConfigInitContext
        {
            get { return "Not implemented"; }
        }

        protected abstract string AppSettingInternal(string key);
        public abstract string AppSettingNonRecursive(string key);

        protected abstract void RefreshInternal(string key);

        /// <summary>
        /// AspNetStdReader ignores pathToUse and key, and only records caller in BasedOn on the new
        /// reader.
        /// </summary>
        public abstract BaseReader NewReader(
            BaseReader caller,
            string pathToUse,
            string key);

        public BaseReader BasedOn
        {
            get { return _basedOn; }
            set { _basedOn = value; }
        }

        public virtual Crypto CryptoHandler
        {
            get { return _cryptoHandler; }
        }

        public string DecryptionKey
        {
            set { _decryptionKey = value; }
        }

        protected virtual string Decrypt(string encryptedValue)
        {
            return CryptoHandler.Decrypt(encryptedValue, _decryptionKey);
        }

        /// <summary>
        /// Since the refresh flag stays set, every lookup after a Refresh call first runs
        /// RefreshInternal for that key and stamps LastRefreshed with the local time.
        /// </summary>
        public string AppSetting(string key)
        {
            if (_needsRefresh)
            {
                RefreshInternal(key);
                SetLastRefreshed(DateTime.Now);
            }

            return AppSettingInternal(key);
        }

        public bool AppSettingBool(string key)
        {
            string val = AppSetting(key);
            try
            {
                // Boolean.Parse accepts "True" or "False" in any case, with surrounding white
                // space allowed. Anything else, including null, throws and is retried as an
                // integer below.
                return Boolean.Parse(val);
            }
            catch
            {
                // Fall-through to parsing it as an int
            }

            // Int32.Parse throws on null or non-numeric text, so a value like "yes" escapes as an
            // exception. "0" gives false, while "5" or "-1" give true.
            int isTrue = Int32.Parse(val);
            if (isTrue != 0)
            {
                return true; // Anything != 0 is assumed true
            }

            return false;
        }

        public int AppSettingInt(string key)
        {
            string val = AppSetting(key);
            // Throws when the key is missing (null) or its value is not a whole number within
            // Int32 range.
            int i = int.Parse(val);
            return i;
        }

        public long AppSettingLong(string key)
        {
            string val = AppSetting(key);
            long l = long.Parse(val);
            return l;
        }

        public string DataDir
        {
            get
            {
                return AppSetting("DataDir");
            }
        }

        public string FqDataDir(params object[] folders)
        {
            string path = Paths.AppendPaths(DataDir, folders);
            FileIOPermission fp = new FileIOPermission
                (FileIOPermissionAccess.PathDiscovery, path);
            // Asserts PathDiscovery only for this path, so GetFullPath works even when callers
            // lack that permission. The assertion ends when this method returns. A relative path
            // resolves against the current directory.
            fp.Assert();
            return Path.GetFullPath(path);
        }

        public virtual string ApplicationConfigID
        {
            get { return "Aldetix.Config"; }
        }

        public virtual string ApplicationName
        {
            get
            {
                return AppSetting("ApplicationName");
            }
        }

        public virtual string ConnectionString
        {
            get { return AppSetting("ConnectionString"); }
        }

        public virtual void Refresh()
        {
            // Only marks the reader. The actual reload happens lazily inside the next AppSetting
            // call.
            _needsRefresh = true;
        }

        protected static string s_REDIRECT_TAG = "[$REDIRECT$]";
        protected static string s_REDIRECT_FILE_TAG = "[$FILE$]";
        protected static string s_AUTO_REDIRECT_KEY = "Aldetix.CodeLibrary.Utils.AutoRedirectConfigFilePath";

        private DateTime _lastRefreshed = DateTime.MinValue;

        public virtual DateTime LastRefreshed
        {
            get { return _lastRefreshed; }
        }

        protected virtual void SetLastRefreshed(DateTime lastRefreshed)
        {
            _lastRefreshed = lastRefreshed;
        }

        public virtual int DefaultDatabaseTimeout
        {
            get
            {
                // No default is applied: a missing or non-numeric value throws, as in
                // AppSettingInt.
                int iTimeout = AppSettingInt("DefaultDatabaseTimeout");
                return iTimeout;
            }
        }

        /// <summary>
        /// Converts '%xx' values into single character counterparts, where 
        /// 'xx' is a HEX value specifying the Character in question.  Example: %26
        /// would be translated into '&', or 'ampersand'.
        /// 
        /// This function is very useful since reserved characters such
        /// as ampersands and other characters can be encoded into proper
        /// returned values from the AppSetting family of functions.
        /// </summary>
        /// <param name="value">The value to be converted.</param>
        /// <returns>The converted value string.</returns>
        public static string ReplaceHtmlEncodedElements(string value)
        {
            // "$$" is treated as another spelling of '%', so "a$$41" first becomes "a%41" and then
            // "aA" (0x41 is 65).
            value = value.Replace("$$", "%");

            StringBuilder sb = new StringBuilder();

            int i = 0;
            while (i < value.Length)
            {
                bool replaced = value[i] == '%';
                if (replaced)
                {
                    // Two characters must follow the '%'. A '%' in either of the last two
                    // positions is copied literally.
                    replaced = ((i + 2) < value.Length);
                    if (replaced)
                    {
                        // Non-hex letters also pass this check. For "%zz", Convert.ToInt32 throws,
                        // the catch clears replaced, and the text is copied unchanged.
                        replaced = (Char.IsLetterOrDigit(value[i + 1]) &&
                            (Char.IsLetterOrDigit(value[i + 2])));
                        if (replaced)
                        {
                            string hexVal = value.Substring(i + 1, 2);
                            try
                            {
                                // Two hex digits cover 0 to 255. For example, "%26" parses to 38,
                                // which gives '&', and the index then skips all three characters.
                                int htmlVal = Convert.ToInt32(hexVal, 16);
                                char htmlChar = Convert.ToChar(htmlVal);
                                sb.Append(htmlChar);
                                i = i + 3;
                            }
                            catch // In case value has bogus encoding %xx
                            {
                                replaced = false; // Will be handled directly below
                            }
                        }
                    }
                }

                // Copies one character and moves on by one. After a rejected sequence such as
                // "%zz", the two characters after '%' are examined separately.
                if (!replaced)
                {
                    sb.Append(value[i]);
                    i++;
                }
            }

            return sb.ToString();
        }
    } // public abstract class BaseReader
}
