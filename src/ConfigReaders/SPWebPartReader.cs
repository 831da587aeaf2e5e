using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    /// <summary>
    /// The link demand makes every caller need read permission on the local machine hive, because
    /// the search reads registry keys there.
    /// </summary>
    [RegistryPermission(SecurityAction.LinkDemand, Read = @"HKEY_LOCAL_MACHINE")]
    public class SPWebPartReader : BaseFileReader
    {
        #region properties

        /// <summary>
        /// Trace of the search, built by prepending, so the newest entry comes first; it ends up in
        /// the not-found exception message.
        /// </summary>
        private string _contextInfo;
        protected const string _defaultRegistryLocationSetting = @"SOFTWARE\dorvaFen\Aldetix\Webparts";
        protected const string _defaultOfficeRegistryLocationSetting = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0";
        protected string _registryLocationSetting;
        protected string _officeRegistryLocationSetting;

        public override string ConfigInitContext
        {
            get { return _contextInfo; }
        }

        /// <summary> When multiple WebParts are served on the same protocol, the port provides is the (preferred)
        /// differentiator. (When non-zero, default Registry ENV calculations reflect the port in their key strings.) </summary>
        public virtual int PortDifferentiator
        {
            // Zero means no port-specific registry value names are tried, leaving only the plain
            // "ConfigDataDir" lookup.
            get { return 0; }
        }

        /// <summary> When multiple WebParts are served on the same protocol and port, the host name
        /// must act as the differentiator. (When non-null and PortDifferentiator > 0, default Registry
        /// ENV calculations reflect the Host name in their key strings.) </summary>
        public virtual string HostNameDifferentiator
        {
            // Only consulted when PortDifferentiator is non-zero; null or empty adds no
            // host-specific value name.
            get { return null; }
        }

        /// <summary>
        /// Controls where we check for the SPWebPart's registry holding the registry location.</summary>
        public virtual string RegistryLocationSetting
        {
            set { _registryLocationSetting = value; }
            // Assigning null restores the default key; an empty string is kept and makes the
            // registry step record "No registry" and skip the lookup.
            get { if (_registryLocationSetting == null) { return _defaultRegistryLocationSetting; } else { return _registryLocationSetting; } }
        }

        /// <summary> Controls where we check for the MOSS/Office registry location for the main Office server.</summary>
        public virtual string OfficeRegistryLocationSetting
        {
            set { _officeRegistryLocationSetting = value; }
            get { if (_officeRegistryLocationSetting == null) { return _defaultOfficeRegistryLocationSetting; } else { return _officeRegistryLocationSetting; } }
        }
        #endregion


        #region methods

        /// <summary>
        /// Determines if the candidate path is a reachable file.
        /// </summary>
        /// <param name="candidatePath">The candidate full path name.</param>
        /// <returns></returns>
        private string accessConfigFile(string candidatePath)
        {
            // Returns an empty string when the file opens for reading and the exception message
            // otherwise, so callers test for empty rather than catch. FileShare.ReadWrite lets the
            // open succeed while another process has the file open for writing.
            try
            {
                //Check existence.
                using (FileStream fs = File.Open(candidatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return "";
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// The assert lets the file probes below run under partial trust without each caller
        /// holding read and path discovery rights.
        /// </summary>
        [FileIOPermission(SecurityAction.Assert, AllFiles = FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery)]
        protected virtual void locateConfigFile(Assembly assembly, params string[] searchPaths)
        {
            // The strong name is the cache key, so two versions of an assembly with the same
            // simple name get separate entries.
            string assemblyFullName = assembly.FullName; //we need the strong-name.
            CachedAssembly cache = null;

            //1. Determine the name of the assembly from which the config file is to be derived.
            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(assemblyFullName);
            // Set before the cache and the search, so it is populated for a cached file too and
            // even when the search throws.
            _assemblyName = assemblyName.Name;

            // The cache is static and shared across readers, so every access is done under a lock
            // on it. Caller-given paths replace the whole search, so they do not read it.
            lock (BaseFileReader.s_cachedAssemblies)
            {
                if ((searchPaths == null || searchPaths.Length == 0) && BaseFileReader.s_cachedAssemblies.ContainsKey(assemblyFullName))
                {
                    cache = BaseFileReader.s_cachedAssemblies[assemblyFullName];
                    // A cached name is only reused if the file still exists; otherwise the full
                    // search runs again and replaces the entry.
                    if (cache.ConfigFileName != null)
                    {
                        try
                        {
                            //Check existence
                            if (File.Exists(cache.ConfigFileName)) { _configFile = cache.ConfigFileName; return; }
                    }
                        catch {_contextInfo = "Cache missing;" + _contextInfo;}
                    }
                }
            }

            //2. Determine the expected path information to the dll file.
            string assemDir = null;
            string rootDir = null;
            string baseDirFullPath = null;
            string configFileName = null;
            string extension = null;

            // Without a CodeBase only the simple name is known; assemDir and baseDirFullPath stay
            // null, so only registry, office and drive-root paths are searched.
            if (!string.IsNullOrEmpty(assembly.CodeBase))
            {
                Uri uri = new Uri(assembly.CodeBase);
                string path = uri.AbsolutePath;
                string fullPath = Path.GetFullPath(path);
                // Unescaping turns escapes such as "%20" in the URI path back into real characters
                // before the file name is taken.
                fullPath = Uri.UnescapeDataString(fullPath);
                assemDir = Path.GetDirectoryName(fullPath);
                configFileName = Path.GetFileNameWithoutExtension(fullPath);
                // Lower-cased so the ".dll" check further down and the "(B)" file name are
                // case-insensitive.
                extension = Path.GetExtension(fullPath).ToLower();

                //Get the root directory relative to the dll.
                rootDir = assemDir + @"\..";
                // One level above the assembly folder, e.g. "C:\site\bin" gives "C:\site".
                baseDirFullPath = Path.GetFullPath(rootDir);
            }
            else
            {
                configFileName = assemblyName.Name;
                extension = @".dll";
            }

            // Make various guesses about where the BaseDir might be. Many (most really) scenarios
            // are dynamically computed. In the fallback  case the most common pattern is to store the config data in the
            // same location as the web part dll, but this can't always be determined in local (development) scenarios.
            // To circumvent this the WebPart configuration looks for a registry key at a known location that contains
            // the path of the configuration data.
            // NOTE that as of 2008-Aug this registry key is "SOFTWARE\dorvaFen\Aldetix\Webparts" and can be overriden
            //  in a sub-class by overriding the virtual property "RegistryLocationSetting".

            List<string> searchPathList = new List<string>();
            // Caller-given paths replace the whole computed search: registry, office and assembly
            // folders are then never tried.
            if (searchPaths != null && searchPaths.Length > 0)
            {
                //Dump the provided search paths if specified in the constructor.
                foreach (string searchPath in searchPaths)
                {
                    _contextInfo = @"Aldetix: sp=" + searchPath + ";" + _contextInfo;
                    searchPathList.Add(searchPath);
                }
            }
            else
            {
                //The user did not specify a search path, we need to compute what the best location for the config fil could be.

                //Registry folder will be the prime candidate.
                //--------------------------------------------
                string registryPath = "";
                String currentStep = "";
                // Any registry failure is only recorded in the trace; the search continues with
                // the remaining candidates.
                try
                {
                    if (String.IsNullOrEmpty(RegistryLocationSetting))
                    {
                        _contextInfo = @"Aldetix: No registry;" + _contextInfo;
                    }
                    else
                    {

                        //Look for web part override registry information (supports multiple dynamic Paths)
                        _contextInfo = "Aldetix: Found RegistryLocation;" + _contextInfo;
                        // Several keys may be listed separated by ';'. A later key that yields a
                        // value overwrites an earlier one, so the last match wins.
                        string[] paths = RegistryLocationSetting.Split(';');
                        foreach (string path in paths)
                        {
                            string keyName = path; //edit this copy, not original
                            currentStep = "open_hkey";
                            RegistryKey rootRegKey = null; //the initial or found root HKEY

                            //Find the root HKEY. All Win32 Registry paths ('reg.exe' refers as "Key Names" in its list command) 
                            // start with an HKEY, the string form of which starts with the literal 'HKEY_' and should match a RegRootKey.
                            Match match = s_regexHkey.Match(keyName); //Pattern: "HKEY_*"
                            // A key without an "HKEY_...\" prefix is read from the local machine
                            // hive.
                            if (!match.Success) 
                            {
                                // No HKEY prefix found, try to use local machine
                                rootRegKey = Registry.LocalMachine;
                                _contextInfo = @"Aldetix: HKLM;" + _contextInfo;
                            }
                            else
                            {
                                // One of the HKEYs was found
                                String rootHandle = match.Groups[1].Value.ToUpper();
                                // Strips the "HKEY_...\" prefix, e.g.
                                // "HKEY_CURRENT_USER\Software\X" becomes "Software\X".
                                keyName = keyName.Substring(match.Length); //re-assign editable copy to just the key name
                                currentStep = "validate_hkey";

#pragma warning disable 618
                                if (rootHandle.Equals("CURRENT_USER")) { rootRegKey = Registry.CurrentUser; }
                                else if (rootHandle.Equals("LOCAL_MACHINE")) { rootRegKey = Registry.LocalMachine; }
                                else if (rootHandle.Equals("USERS")) { rootRegKey = Registry.Users; }
                                else if (rootHandle.Equals("CURRENT_CONFIG")) { rootRegKey = Registry.CurrentConfig; }
                                else { throw new ConfigReaderException("Unknown registry hkey: " + rootHandle); }
#pragma warning restore 618

                                _contextInfo = @"Aldetix: HK " + rootHandle + ";" + _contextInfo;
                            }

                            currentStep = "open_hkey";

                            // Disposing a root hive key also ends the using on it; the static hive
                            // object is not reopened per iteration.
                            using (RegistryKey regKey = rootRegKey)
                            using (RegistryKey folderLocation = regKey.OpenSubKey(keyName))
                            {
                                if (folderLocation == null) 
                                {
                                    _contextInfo = @"Reg " + keyName + " returns NULL;" + _contextInfo;
                                    continue; 
                                }

                                List<String> valueNames = new List<string>();

                                // NOTE that we need to read '0' (or missing/null) PortDifferentiator: i.e. SHOULD NOT get an exception in that case!
                                int  portDifferentiator = PortDifferentiator; // typically 80 or 443 on real net servers
                                string hostNameDifferentiator = HostNameDifferentiator; // typically eg 'dev' or 'www'

                                // Value names are tried most specific first, e.g. host "www", port
                                // 443 gives "ConfigDataDir_www_443", then "ConfigDataDir_443",
                                // then "ConfigDataDir".
                                if (portDifferentiator != 0)
                                {
                                    if (!string.IsNullOrEmpty(hostNameDifferentiator))
                                    {
                                        // Check for host based info with the leading higher priority.
                                        valueNames.Add(@"ConfigDataDir_" + hostNameDifferentiator + "_" + portDifferentiator);
                                    }
                                    // NOTE the following is NOT an else clause: we want to default to top generic setting
                                    valueNames.Add(@"ConfigDataDir_" + portDifferentiator);
                                }

                                // NOTE again that we'll reach here if NOT using hostname and/or port: i.e. SHOULD NOT get an exception in that case!
                                valueNames.Add(@"ConfigDataDir");

                                foreach (string valueName in valueNames)
                                {
                                    currentStep = "check_reg_var_" + valueName;
                                    object regVal = folderLocation.GetValue(valueName, null, RegistryValueOptions.None);
                                    if (regVal != null) 
                                    { 
                                        registryPath = regVal.ToString();
                                        _contextInfo = @"Found " + valueName + " in '" + registryPath + "';" + _contextInfo; 
                                        // The first value found wins; the less specific names are
                                        // not read.
                                        break;
                                    }
                                    _contextInfo = @"Failed registry '" + valueName + "';" + _contextInfo;
                                }
                    }
                }
                }
                }
                catch (System.Security.SecurityException swx)
                {
                    _contextInfo = @"Sec Err at " + currentStep + ": " + swx.Message + ";" + _contextInfo;
                }
                catch (Exception x)
                {
                    _contextInfo = @"Err at " + currentStep + ": " + x.Message + ";" + _contextInfo;
                }

                // Only a non-empty registry value becomes a candidate, and it is searched ahead of
                // every other folder.
                if (registryPath != null && !registryPath.Equals(string.Empty))
                {
                    searchPathList.Add(registryPath);
                }

                //Compute the office path
                string officeDir = @"C:\Program Files\Common Files\Microsoft Shared\web server extensions\12\";
                // If the key or its "Location" value cannot be read, officeDir keeps the
                // hard-coded default.
                try
                {
                    currentStep = "check_moss";
                    using (RegistryKey initKey = Registry.LocalMachine)
                    {
                        _contextInfo = "MOSS: HKLM;" + _contextInfo;
                        currentStep = "access_moss_key";
                        using (RegistryKey officeKey = initKey.OpenSubKey(OfficeRegistryLocationSetting))
                        {
                            _contextInfo = "MOSS: Accessed " + OfficeRegistryLocationSetting + ";" + _contextInfo;
                            currentStep = "access_moss_location";

                            try
                            {
                                // OpenSubKey returns null for a missing key; the exception from
                                // using it is swallowed here, keeping the default folder.
                                object regVal = officeKey.GetValue(@"Location");
                                if (regVal != null) 
                                { 
                                    officeDir = regVal.ToString();
                                    _contextInfo = @"MOSS: officeServerRoot '" + officeDir + "';" + _contextInfo;
                                }
                            }
                            catch {}
                        }
                    }
                }
                catch (System.Security.SecurityException swx)
                {
                    _contextInfo = @"Sec Err at " + currentStep + ": " + swx.Message + ";" + _contextInfo;
                }
                catch (Exception x)
                {
                    _contextInfo = @"Err at " + currentStep + ": " + x.Message + ";" + _contextInfo;
                }

                //There are two reasonable options for dll Dircectory + one for a pre-defined download location under 12 directory.
                currentStep = "search_folders";
                // For a dll the assembly's own folder is searched before its parent; for other
                // extensions the parent comes first.
                if (extension.ToLower().Equals(@".dll"))
                {
                    currentStep = "search_folders_dll";
                    if (!string.IsNullOrEmpty(assemDir)) { searchPathList.Add(assemDir); }
                    if (!string.IsNullOrEmpty(baseDirFullPath)) { searchPathList.Add(baseDirFullPath); }
                }
                else
                {
                    currentStep = "search_folders_exe";
                    if (!string.IsNullOrEmpty(baseDirFullPath)) { searchPathList.Add(baseDirFullPath); }
                    if (!string.IsNullOrEmpty(assemDir)) { searchPathList.Add(assemDir); }
                }

                currentStep = "add_config_id_path";
                // Plain concatenation, so officeDir must end with a path separator as the default
                // does.
                searchPathList.Add(officeDir + ApplicationConfigID);

                currentStep = "add_deprecated_paths";  //Last hope...? Used in old WebParts.
                // Drive roots are the last candidates; they give paths such as "C:\Name.config".
                searchPathList.Add(@"C:");
                searchPathList.Add(@"D:");
            }

            string attemptedPaths = "";  //trace
            try
            {
                int count = 0;  //trace
                foreach (string searchPath in searchPathList)
                {
                    count ++;  //trace

                    // Test 'BaseDir' + '.extension': this will never be the case in web scenario
                    string configFileNameFull = String.Format(@"{0}\{1}.config", searchPath, configFileName);
                    attemptedPaths += "#" + count + "(A)=" + configFileNameFull + ";";  //trace
                    try
                    {
                        if (File.Exists(configFileNameFull))
                        {
                            string err = accessConfigFile(configFileNameFull);
                            // A file that exists but cannot be opened is recorded and the search
                            // moves on.
                            if (String.IsNullOrEmpty(err)) { _configFile = configFileNameFull; break; }
                            _contextInfo = @"!'" + configFileNameFull + @"':" + err + ";" + _contextInfo;
                        }

                        // Test 'BaseDir' + (for example) '.dll.config'
                        configFileNameFull = String.Format(@"{0}\{1}{2}.config", searchPath, configFileName, extension);
                        attemptedPaths += "#" + count + "(B)=" + configFileNameFull + ";";  //trace
                        if (File.Exists(configFileNameFull))
                        {
                            string err = accessConfigFile(configFileNameFull);
                            if (String.IsNullOrEmpty(err)) { _configFile = configFileNameFull; break; }
                            _contextInfo = @"!'" + configFileNameFull + @"':" + err + ";" + _contextInfo;
                        }
                    }
                    catch (System.Security.SecurityException sx)
                    {
                        _contextInfo = @"Sec Err path #" + count + ": " + sx.Message + ";" + _contextInfo;
                    }
                    catch (Exception px)
                    {
                        _contextInfo = @"Err path #" + count + ": " + px.Message + ";" + _contextInfo;
                    }
                }
            }
            catch (Exception e)
            {
                _contextInfo = @"search_path: " + e.Message + ";" + _contextInfo;
                throw;
            }

            // Nothing openable was found; the exception carries the trace, the code base and every
            // attempted path.
            if (_configFile == null || _configFile.Length == 0)
            {
                // Exhausted all our attempts to locate a valid configuration file! 
                throw new ConfigReaderException("Config Err: ctx=(" + _contextInfo + "); asm='" + assembly.CodeBase + "'; paths=" + attemptedPaths);
            }
            else
            {
                // Only a successful lookup is cached; a failed search leaves the cache as it was.
                lock (BaseFileReader.s_cachedAssemblies)
                {
                    if (BaseFileReader.s_cachedAssemblies.ContainsKey(assemblyFullName))
                    {
                        cache = BaseFileReader.s_cachedAssemblies[assemblyFullName];
                        cache.ConfigFileName = _configFile;
                    }
                    else
                    {
                        cache = new CachedAssembly();
                        cache.AssemblyFullName = assemblyFullName;
                        cache.ConfigFileName = _configFile;
                        BaseFileReader.s_cachedAssemblies.Add(assemblyFullName, cache);
                    }
                }
            }
        }

        #endregion methods

        #region constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SPWebPartReader()
        {
        } 

        /// <summary>
        /// Utility constructor
        /// </summary>
        public SPWebPartReader(Assembly assembly)
        {
            // A null search path list selects the registry-based search.
            locateConfigFile(assembly, null);
            ReadConfigFile();
        }

        /// <summary>
        /// Utility constructor
        /// </summary>
        public SPWebPartReader(Assembly assembly, params string[] searchPaths)
        {
            locateConfigFile(assembly, searchPaths);
            ReadConfigFile();
        }


        /// <summary>
        /// Utility constructor.
        /// </summary>
        public SPWebPartReader(string fullPath, Assembly assembly)
        {
            // Bypasses the search and the cache: the given path is read as is.
            AssemblyName assemblyNameObj = new AssemblyName(assembly.FullName); //we need the strong-name.
            _assemblyName = assemblyNameObj.Name;
            _configFile = fullPath;
            ReadConfigFile();
        }

        /// <summary>
        /// Default behavior constructor.
        /// Config full-path name set as protected: used internally and via NewReaderForPath method.
        /// </summary>
        protected SPWebPartReader(string fullPath, string assemblyName)
        {
            _assemblyName = assemblyName;
            _configFile = fullPath;
            ReadConfigFile();
        }

        #endregion constructors


        #region overrides

        /// <summary>
        /// Returns an instance of the current class type using the supplied path or key as input.
        /// Sets the subsequently returned reader's Caller property to the self (the caller) as may be relevant for the clone/sub instance.
        /// </summary>
        /// <param name="caller">The 'parent' reader that "calls" for the key to be loaded from a child reader: must be assigned to the child readers 'BasedOn' property.</param>
        /// <param name="pathToUse">The (optional) path to a sub-folder relative to the current location. NOTE that normally a derived instance would already be specified.</param>
        /// <param name="key">The (typically required) key using which the subsequently returned instance can/must use to look for relevant config data.</param>
        /// <returns>The new reader instance. E.g. for an Http instance: it should return the IPAddress via which the request was done.</returns>
        public override BaseReader NewReader(BaseReader caller, string pathToUse, string key)
        {
            // NOTE this is overriden in SPWebPartReader as used by SharePoint WebParts!
            BaseReader reader = new SPWebPartReader(pathToUse, _assemblyName); //The base reader test for existence.
            // Keys not found in the child are then looked up in the caller.
            reader.BasedOn = caller; //By setting this reader.Basedon = caller, the key lookups in this child reader will refer backup to the parent if not found in self.
            return reader;
        }

        /// <summary>
        /// Returns the path to the config file (not the file path).
        /// </summary>
        protected override string CurrentConfigPath
        {
            get
            {
                FileIOPermission perms = new FileIOPermission(FileIOPermissionAccess.Read, _configFile);
                // Asserted for _configFile only, so the permission covers just this reader's own
                // file.
                perms.Assert();
                string path = Path.GetDirectoryName(_configFile);
                return path;
            }
        }

        protected override void ValidateFileAccessPermissions(string file)
        {
            // The assertion covers _configFile, not the file argument, so another file's existence
            // check still depends on the caller's own rights.
            FileIOPermission perms = new FileIOPermission(FileIOPermissionAccess.Read, _configFile);
            perms.Assert();
            if (!File.Exists(file))
            {
                throw new ConfigReaderException("Unable to access " + file);
            }
        }

        protected override DateTime FileLastWriteTime(string file)
        {
            FileInfo info = new FileInfo(file);
            return info.LastWriteTime;
        }

        protected override string ReadConfigFileData(string configFile)
        {
            //This is the default implementation.
            using (FileStream fs = File.Open(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (TextReader reader = new StreamReader(fs))
            {
                return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// Matches only the four listed roots, case-insensitively, and requires the trailing
        /// backslash; group 1 holds the root name without "HKEY_".
        /// </summary>
        public static Regex s_regexHkey = new Regex(@"HKEY_(CURRENT_USER|LOCAL_MACHINE|USERS|CURRENT_CONFIG)\\", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        #endregion overrides
    }
}
