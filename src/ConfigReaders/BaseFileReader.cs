/*
 * Loads the appSettings "add" entries of an XML config file into a per-reader dictionary and
 * resolves lookups against them. Parsed entries are also kept in a static cache keyed by file
 * path, and a reader reuses them while the file's last write time is not newer than the cached
 * read time. A lookup can decrypt a value, expand $[name] references through this reader or the
 * chain of readers it is based on, or follow a redirect that opens a new reader on another file.
 * ReadConfigFile, reached through RefreshInternal, must fill the dictionary before lookups can
 * succeed, and the static cache object serves as the lock for both reading and lookups.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using Aldetix.CodeLibrary.Utils.Xml;

namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    public abstract class BaseFileReader : BaseReader
    {
        public class CachedAssembly
        {
            protected String _assemblyFullName;
            protected String _configFileName;

            internal String AssemblyFullName
            {
                get { return _assemblyFullName; }
                set { _assemblyFullName = value; }
            }

            internal String ConfigFileName
            {
                get { return _configFileName; }
                set { _configFileName = value; }
            }
        }

        /// <summary>
        /// Assembly cache entries keyed by name; stored in s_cachedAssemblies.
        /// </summary>
        public class CachedAssemblies : Dictionary<String, CachedAssembly>
        {
        }

        /// <summary>
        /// One cached parse of a config file; LastRead holds the file's write time when it was
        /// parsed, not the time the parse happened.
        /// </summary>
        public class CachedConfigFile
        {
            protected String _configFileName;
            protected DateTime _lastRead;

            public String ConfigFileName
            {
                get { return _configFileName; }
                set { _configFileName = value; }
            }

            public DateTime LastRead
            {
                get { return _lastRead; }
                set { _lastRead = value; }
            }

            public AppValuesType AppValues
            {
                get { return _appValues; }
            }

            protected AppValuesType _appValues = new AppValuesType();
        }

        public class CachedConfigFiles : Dictionary<String, CachedConfigFile>
        {
        }

        public class AppValueType
        {
            public AppValueType()
            {
            }

            private String _key;

            public String Key
            {
                get { return _key; }
                set { _key = value; }
            }

            private bool _encrypted;

            public bool Encrypted
            {
                get { return _encrypted; }
                set { _encrypted = value; }
            }

            private String _value;

            public String Value
            {
                get { return _value; }
                set { _value = value; }
            }

            /// <summary>
            /// Set to true by AppSettingLocal once the entry has been processed, including just
            /// before it throws on a malformed redirect.
            /// </summary>
            public bool Resolved { get; set; }
        }

        public class AppValuesType : Dictionary<String, AppValueType>
        {
        }

        protected static CachedAssemblies s_cachedAssemblies = new CachedAssemblies();
        /// <summary>
        /// Shared by every reader and keyed by config file path; the same object is locked around
        /// reading, merging and lookups so that concurrent readers see whole entries.
        /// </summary>
        protected static CachedConfigFiles s_cachedConfigFiles = new CachedConfigFiles();

        protected string _configFile;

        protected string _assemblyName;

        /// <summary>
        /// Holds the same AppValueType objects as the cache entry for this file, so a change to an
        /// entry, such as its Resolved flag, shows through both.
        /// </summary>
        protected AppValuesType _appValues = new AppValuesType();

        protected BaseFileReader()
            : base()
        {
        }

        protected BaseFileReader(string configFile)
        {
            _configFile = configFile;
        }

        public String ConfigFile
        {
            get { return _configFile; }
        }

        public String AssemblyName
        {
            get { return _assemblyName; }
        }

        /// <summary>
        /// Gets the value corresponding to the key from the config
        /// file or throws an exception if not found
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public override string AppSettingNonRecursive(string key)
        {
            if (_appValues.ContainsKey(key))
                return _appValues[key].Value;

            throw new ConfigReaderException("Missing key '" + key + "' for assembly " + _assemblyName + " from WebPart config file " + _configFile);
        }

        protected abstract void ValidateFileAccessPermissions(String file);

        protected abstract DateTime FileLastWriteTime(String file);

        protected abstract String ReadConfigFileData(String configFile);

        protected abstract String CurrentConfigPath { get; }

        /// <summary>
        /// Expands every $[name] in the value; $[CURRENT_CONFIG_PATH] becomes CurrentConfigPath,
        /// and any other name is resolved as a setting. Example: "a$[X]b" copies 'a', finds '$[' at
        /// position 1, takes "X" from positions 3 up to the ']' at 4, appends the resolved value,
        /// jumps p to 4, then copies the final 'b'.
        /// </summary>
        protected virtual String VarSubstitution(String value)
        {
            if (value == null || value.Equals(String.Empty))
                return value;

            // Finds all occurrence of $[blah] and calls AppSetting("blah")
            int p = value.IndexOf("$[");
            if (p < 0)
                return value;

            StringBuilder sb = new StringBuilder();
            bool doMore = true;

            // A pass is repeated on the newly built string only when a value taken from the reader
            // chain itself contains "$[", so nested references in chained values get expanded.
            while (doMore)
            {
                p = -1;
                doMore = false;

                while (p < value.Length)
                {
                    p++;

                    if (p >= value.Length)
                        break;

                    // The last character is copied as is, which also keeps value[p + 1] below in
                    // range; a lone trailing '$' stays literal.
                    if (p == value.Length - 1)
                    {
                        sb.Append(value[p]);
                        break;
                    }

                    if (value[p] == '$' && value[p + 1] == '[')
                    {
                        int p1 = p + 2;
                        int p2 = value.IndexOf(']', p1);
                        if (p2 < 0)
                            throw new ConfigReaderException("Unable to do replacement at pos " + p + " for value '" + value + "'");

                        String var = value.Substring(p1, p2 - p1);

                        if (var.Equals("CURRENT_CONFIG_PATH"))
                        {
                            if (_configFile == null)
                                throw new ConfigReaderException("Error resolving CURRENT_CONFIG_PATH: NULL _configFile");

                            String currentConfigPath = CurrentConfigPath;


                            sb.Append(currentConfigPath);
                        }
                        else
                        {
                            String res = null;

                            // With no base reader, or when the name is the auto-redirect key, the
                            // name is resolved on this reader with AppSetting.
                            bool useLocal = _basedOn == null ? true : false;
                            if ( ! useLocal)
                            {
                                if (var.ToLower().Equals(BaseReader.s_AUTO_REDIRECT_KEY.ToLower()))
                                    useLocal = true;
                            }

                            if (useLocal)
                            {
                                res = AppSetting(var);
                            }
                            else
                            {
                                // Build stack of readers
                                Stack<BaseReader> readers = new Stack<BaseReader>();
                                readers.Push(this);
                                // Pushing this reader first and each further ancestor on top means
                                // popping starts at the root of the chain and ends back at this
                                // reader.
                                readers.Push(_basedOn);

                                BaseReader current = _basedOn;
                                BaseReader next = _basedOn.BasedOn;
                                while (next != null)
                                {
                                    current = next;
                                    readers.Push(current);
                                    next = current.BasedOn;
                                }

                                // Now call AppSetting for all but the root
                                while (readers.Count > 0)
                                {
                                    BaseReader cur = readers.Pop();

                                    // Each reader other than this one is tried in turn; a missing
                                    // key or a value beginning with the redirect tag moves on to
                                    // the next reader, while a plain value ends the search.
                                    if (readers.Count > 0)
                                    {
                                        try
                                        {
                                            res = cur.AppSettingNonRecursive(var);
                                            if (res.StartsWith(s_REDIRECT_TAG))
                                                continue;
                                        }
                                        catch
                                        {
                                            continue;
                                        }

                                        break;
                                    }

                                    // Reached only for this reader, as the last one popped: it
                                    // takes its raw value unless it has an auto-redirect key, in
                                    // which case the full AppSetting lookup is used.
                                    if ( ! _appValues.ContainsKey(s_AUTO_REDIRECT_KEY))
                                        res = cur.AppSettingNonRecursive(var);
                                    else
                                        res = AppSetting(var);
                                }

                                if (res.IndexOf("$[") >= 0)
                                    doMore = true;
                            }
                            sb.Append(res);
                        }

                        // Skip to end of replacement
                        p = p2;
                    }
                    else
                        sb.Append(value[p]);
                }

                if (doMore)
                {
                    value = sb.ToString();
                    sb.Length = 0;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decrypts the entry if it is flagged as encrypted, then either runs variable substitution
        /// or, when the value begins with the redirect tag, follows a file redirect. The redirect
        /// form is the redirect tag, "::", the file tag, "=", an optional "key;" and a ';'
        /// separated list of candidate paths.
        /// </summary>
        protected virtual String AppSettingLocal(String key, AppValueType origValue)
        {
            if (origValue == null || origValue.Value.Equals(String.Empty))
            {
                origValue.Resolved = true;
                return origValue.Value;
            }

            // Now process redirect if any
            String strValue = null;
            if (origValue.Encrypted)
                strValue = Decrypt(origValue.Value);
            else
                strValue = origValue.Value;

            if ( ! strValue.StartsWith(s_REDIRECT_TAG))
            {
                String strRet = VarSubstitution(strValue);
                origValue.Resolved = true;
                return strRet;
            }


            // Everything after the redirect tag must begin with "::" followed by the file tag; any
            // other tag ends in an exception.
            String val = strValue.Substring(s_REDIRECT_TAG.Length);
            if ( ! val.StartsWith("::"))
            {
                origValue.Resolved = true;
                throw new ConfigReaderException("Key '" + key + "': Missing '::' separator for redirection: '" + strValue + "'");
            }

            var tagIndex = 0;

            val = val.Substring(2);

            var redirectFile = val.StartsWith(s_REDIRECT_FILE_TAG);

            if ( ! redirectFile)
            {
                origValue.Resolved = true;
                throw new ConfigReaderException("Key '" + key + "': Unknown redirect tag at '" + val + "' for redirection: '" + strValue + "'");
            }

            if(redirectFile)
                val = val.Substring(s_REDIRECT_FILE_TAG.Length);


            // Eat off final redirect portion (if any; e.g. ::[$BASE_DIRECTORY]/*.config)
            tagIndex = val.IndexOf("::[$");
            if (tagIndex >= 0)
            {
                // Not used for now
                String tailPortion = val.Substring(tagIndex);
                val = val.Substring(0, tagIndex);
            }

            if (redirectFile)
            {
                if ( ! val.StartsWith("="))
                {
                    origValue.Resolved = true;
                    throw new ConfigReaderException("Key '" + key + "': Missing '=' for " + s_REDIRECT_FILE_TAG + " tag within '" + strValue + "'");
                }

                val = val.Substring(1);

                String keyToUse = key;
                // Only a ';' after the first character counts: "=Other;a.config;b.config" looks up
                // key "Other" in the first existing file of a.config and b.config, while a value
                // with no ';' looks up the same key as the current lookup.
                int semicolonIndex = val.IndexOf(';');
                if (semicolonIndex > 0)
                {
                    keyToUse = VarSubstitution(val.Substring(0, semicolonIndex));
                    // Eat off
                    val = val.Substring(semicolonIndex + 1);
                }

                String strVal = VarSubstitution(val);

                String[] paths = strVal.Split(';');
                String fileToUse = null;
                // Candidate paths are checked in order and the first that exists is used; if none
                // exists, fileToUse stays null when it is passed to NewReader.
                foreach(var path in paths)
                    if (File.Exists(path))
                    {
                        fileToUse = path;
                        break;
                    }

                BaseReader newRdr = NewReader(this, fileToUse, key );
                // Linking the new reader back to this one lets its own $[name] references fall
                // back through this reader's chain in VarSubstitution.
                newRdr.BasedOn = this;

                newRdr.Initialize();

                String ret = null;

                ret = newRdr.AppSetting(keyToUse);               

                origValue.Resolved = true;

                return ret;
            }

            return val;
        }

        /// <summary>
        /// Serves a lookup under the cache lock: a local key is resolved by AppSettingLocal,
        /// otherwise the auto-redirect setting may name another file to look in, and anything else
        /// throws a missing-key exception.
        /// </summary>
        protected override String AppSettingInternal(String key)
        {
            lock (s_cachedConfigFiles)
            {
                if (_appValues.ContainsKey(key))
                    return AppSettingLocal(key, _appValues[key]);

                // The key check keeps the auto-redirect key from triggering itself.
                if ( ! key.Equals(BaseReader.s_AUTO_REDIRECT_KEY) && _appValues.ContainsKey(BaseReader.s_AUTO_REDIRECT_KEY))
                {
                    String file = null;
                    try
                    {
                        // Failures in resolving the auto-redirect value are swallowed; the file
                        // stays null and the lookup ends in the missing-key exception below.
                        file = AppSetting(BaseReader.s_AUTO_REDIRECT_KEY);
                    }
                    catch
                    {
                    }

                    if ( ! String.IsNullOrEmpty(file))
                    {
                        try
                        {
                            ValidateFileAccessPermissions(file);
                        }
                        catch (Exception ex)
                        {
                            throw new ConfigReaderException("Missing key '" + key + "' for assembly " + _assemblyName + " from config file " + _configFile + "; auto-redirect key " + BaseReader.s_AUTO_REDIRECT_KEY +
                                                            " specifies problematic file '" + file + "' (" + ex.Message + ")");
                        }



                        // Builds a redirect whose path is the auto-redirect setting, with no key
                        // part, so the target file is searched for the same key. Adding it to this
                        // reader's dictionary makes the recursive lookup below, and later lookups
                        // of the same key, go through AppSettingLocal's redirect branch.
                        String redirectString = String.Format("{0}::{1}=$[{2}]", s_REDIRECT_TAG, s_REDIRECT_FILE_TAG, s_AUTO_REDIRECT_KEY);
                        AppValueType val = new AppValueType();
                        val.Value = redirectString;
                        _appValues.Add(key, val);

                        return AppSetting(key);
                    }
                }

                throw new ConfigReaderException("Missing key '" + key + "' for assembly " + _assemblyName + " from WebPart config file " + _configFile);
            }
        }

        /// <summary>
        /// Locates the single configuration element and, inside it, the single appSettings element,
        /// throwing when more than one of either is found or when the first found is not an
        /// element.
        /// </summary>
        protected virtual XmlElement DereferenceXmlAppSettingsElement(XmlDocument doc)
        {
            XmlNodeCollection configSecs = XmlHelpers.GetElementsByTagNameNonRecursive(doc, "configuration");
            if (configSecs.Count > 1)
                throw new ConfigReaderException("Too many 'configuration' elements (" + configSecs.Count + ")");

            XmlElement configElem = configSecs[0] as XmlElement;
            if (configElem == null)
                throw new ConfigReaderException("Could not locate configuration section for assembly " + _assemblyName + " within " + _configFile);

            XmlNodeCollection appSettingsSecs = XmlHelpers.GetElementsByTagNameNonRecursive(configElem, "appSettings");
            if (appSettingsSecs.Count > 1)
                throw new ConfigReaderException("Too many 'appSettings' elements (" + appSettingsSecs.Count + ")");

            XmlElement appSettingsSection = appSettingsSecs[0] as XmlElement;
            if (appSettingsSection == null)
                throw new ConfigReaderException("Could not locate appSettings section for assembly " + _assemblyName + " within " + _configFile);

            return appSettingsSection;
        }

        /// <summary>
        /// Rebuilds the dictionary from the "add" children only; other nodes are skipped and not
        /// counted, so the index in error messages is the 1-based position among "add" elements.
        /// </summary>
        protected virtual void ReadXmlAppSettingsElement(XmlElement appSettingsElement)
        {
            _appValues.Clear();

            int addElementCount = 0;
            foreach (XmlNode node in appSettingsElement.ChildNodes)
            {
                String nodeName = node.Name;
                if (nodeName.Equals("add"))
                {
                    addElementCount++;
                    String key = Global.SafeStr(XmlHelpers.SafeString(node.Attributes["key"]));
                    if (String.IsNullOrEmpty(key))
                    {
                        throw new ConfigReaderException(nodeName + ": Invalid 'add' element (missing 'key' attribute) at index " + addElementCount.ToString() + " for assembly " + _assemblyName + " within " + _configFile);
                    }

                    String strVal = Global.SafeStr(XmlHelpers.SafeString(node.Attributes["value"]));
                    // A missing value attribute throws; an empty value is accepted and later
                    // returned unchanged by AppSettingLocal.
                    if (strVal == null)
                    {
                        throw new ConfigReaderException(nodeName + ": Invalid 'add' element (missing 'value' attribute) at index " + addElementCount.ToString() + " for assembly " + _assemblyName + " within " + _configFile);
                    }

                    bool encrypted = false;
                    XmlAttribute encryptedAttr = node.Attributes["encrypted"];
                    if (encryptedAttr != null)
                        encrypted = Global.SafeBool(encryptedAttr.Value);

                    // Unencrypted...do replacement of html encoded elements
                    if ( ! encrypted)
                        strVal = ReplaceHtmlEncodedElements(strVal);

                    // A key repeated within one appSettings section is an error instead of letting
                    // the later entry win.
                    if (_appValues.ContainsKey(key))
                        throw new ConfigReaderException(nodeName + ": Duplicate 'add' element ('key' attribute value '" + key + "') at index " + addElementCount.ToString() + " for assembly " + _assemblyName + " within " + _configFile);

                    AppValueType val = new AppValueType();
                    val.Key = key;
                    val.Value = strVal;
                    val.Encrypted = encrypted;

                    _appValues.Add(key, val);
                }


            }


        }

        protected virtual DateTime ConfigFileLastWriteTime(String configFile)
        {
            FileInfo fi = new FileInfo(_configFile);
            return fi.LastWriteTime;
        }

        /// <summary>
        /// Parses the section outside the lock, then under it refills this reader's dictionary and
        /// merges the entries into the file's cache entry. The merge adds or overwrites keys but
        /// never removes them, so a key deleted from the file stays in the cache entry.
        /// </summary>
        protected virtual void LoadXmlAppSettings(XmlDocument doc)
        {
            XmlElement appSettingsElement = DereferenceXmlAppSettingsElement(doc);
            lock (s_cachedConfigFiles)
            {
                ReadXmlAppSettingsElement(appSettingsElement);


                CachedConfigFile cfg = null;
                if (s_cachedConfigFiles.ContainsKey(_configFile))
                    cfg = s_cachedConfigFiles[_configFile];
                else
                {
                    cfg = new CachedConfigFile();
                    cfg.ConfigFileName = _configFile;
                    s_cachedConfigFiles.Add(_configFile, cfg);
                }

                // Storing the file's write time makes a later ReadConfigFile treat the cache as
                // fresh until the file is written again.
                cfg.LastRead = ConfigFileLastWriteTime(_configFile);

                foreach (String key in _appValues.Keys)
                {
                    if (cfg.AppValues.ContainsKey(key))
                        cfg.AppValues[key] = _appValues[key];
                    else
                        cfg.AppValues.Add(key, _appValues[key]);
                }
            }
        }

        /// <summary>
        /// Called when the file data is null or empty; by default this throws, so the settings are
        /// not loaded.
        /// </summary>
        protected virtual void HandleNullDocumentFromReadConfigFileData(String configFile)
        {
            throw new ConfigReaderException("Unknown error loading config file " + configFile);
        }

        /// <summary>
        /// Uses the cached entries when the file has not been written since they were parsed;
        /// otherwise reads, parses and loads the file. Permission checks, reading and XML parsing
        /// failures are wrapped in a ConfigReaderException that includes the full inner exception
        /// text.
        /// </summary>
        protected virtual void ReadConfigFile()
        {
            if (_configFile == null || _configFile.Length == 0)
                throw new ConfigReaderException("No config file found for assembly " + Global.SafeStr(_assemblyName) + "; cannot read");

            XmlDocument doc = null;

            try
            {
                ValidateFileAccessPermissions(_configFile);
                lock (s_cachedConfigFiles)
                {
                    if (s_cachedConfigFiles.ContainsKey(_configFile))
                    {
                        CachedConfigFile ccf = s_cachedConfigFiles[_configFile];

                        bool readFile = false;

                        // The cache is stale when LastRead is earlier than the file's current
                        // write time; an equal time counts as fresh.
                        if ( ! readFile)
                            readFile = ccf.LastRead.CompareTo(FileLastWriteTime(_configFile)) < 0;

                        if ( ! readFile)
                        {
                            readFile = ccf.AppValues == null;
                            if ( ! readFile)
                            {
                                // Cached entries are copied over this reader's dictionary without
                                // clearing it first, so keys already present and absent from the
                                // cache remain.
                                foreach (String key in ccf.AppValues.Keys)
                                    _appValues[key] = ccf.AppValues[key];

                                return;
                            }
                        }
                    }
                }

                {
                    // A null or empty result leaves doc null, which is handled after the try block
                    // rather than by the XML parser.
                    String strDoc = ReadConfigFileData(_configFile);

                    if ( ! String.IsNullOrEmpty(strDoc))
                    {
                        doc = new XmlDocument();
                        doc.LoadXml(strDoc);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ConfigReaderException("Failed to load config file " + _configFile + ": " + ex.ToString());
            }

            if (doc == null)
                HandleNullDocumentFromReadConfigFileData(_configFile);

            // Loading happens outside the try block, so its errors propagate without the wrapping
            // above, and a handler override that does not throw simply leaves the settings
            // unloaded.
            if (doc != null)
                LoadXmlAppSettings(doc);
        }

        /// <summary>
        /// The key is ignored; the whole file is reread, or taken from the cache when it is
        /// unchanged.
        /// </summary>
        protected override void RefreshInternal(String key)
        {
            ReadConfigFile();
        }

    }
}
