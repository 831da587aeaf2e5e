using System;
using System.IO;
using System.Text;


namespace Aldetix.CodeLibrary.Utils
{
    /// <summary>Paths is a collection of methods pertaining to working with paths, file systems, etc</summary>
    public class Paths
    {
        /// <summary>You may not 'new' a Paths, as the methods are all 'static'</summary>
        protected Paths() {}

        /// <summary>Assert the parent directory has read permissions</summary>
        /// <exception cref="System.Exception">On lack of permission</exception>
        /// <param name="path">Path to folder to access</param>
        private static void checkParentPerms(string path)
        {            
            // Assert stops the permission stack walk for the path, so callers higher up are not
            // checked for read access.
            System.Security.Permissions.FileIOPermission perms = new System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.Read, path);
            perms.Assert();   // THROWS
        }

        /// <summary>Assert the with all required permissions for a new folder</summary>
        /// <exception cref="System.Exception">On lack of permission</exception>
        /// <param name="path">Path to folder to access</param>
        private static void checkChildPerms(string path)
        {
            // Asserts read, write and path-discovery access on the new folder before it is
            // created.
            System.Security.Permissions.FileIOPermission perms = new System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.Read | System.Security.Permissions.FileIOPermissionAccess.Write | System.Security.Permissions.FileIOPermissionAccess.PathDiscovery, path);
            perms.Assert();   // THROWS
        }

        /// <summary>Create a folder in a given path if it does not exist, returning the filled out <see cref="System.IO.DirectoryInfo"/> if creating a folder</summary>
        /// <param name="parentPath">Path to folder into which new folder will be created</param>
        /// <param name="folderName">Name of folder to be created</param>
        /// <returns>null if folder already exists, filled out <see cref="System.IO.DirectoryInfo"/> of the created folder otherwise</returns>
        private static DirectoryInfo createUnique(string parentPath, string folderName)
        {
            // permErr is true only while an Assert runs, so only permission failures are wrapped;
            // other failures are rethrown as they are.
            bool permErr = false;
            try
            {
                // parentPath should have no trailing separator, otherwise the path gets a doubled
                // separator.
                string fullpath = parentPath + Path.DirectorySeparatorChar + folderName;
                permErr = true;   // TURN ON PERM CHECK
                checkParentPerms(parentPath);
                permErr = false;  // TURN OFF PERM CHECK
                if (!Directory.Exists(fullpath))
                {
                    permErr = true;   // TURN ON PERM CHECK
                    checkChildPerms(fullpath);                    
                    permErr = false;  // TURN OFF PERM CHECK

                    // Create
                    Directory.CreateDirectory(fullpath);
                    return new DirectoryInfo(Path.GetFullPath(fullpath));
                }
                else {
                    // An existing folder gives null, which tells CreateTempDir to try the next
                    // name.
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                if (permErr)
                {
                    throw new System.Exception("Permission failure--cannot create folder: " + ex.Message);
                }
                throw;
            }
        }

        /// <summary>Create a folder name with no prefix within a given base folder</summary>
        /// <param name="basePath">Path to parent folder into which we are to create a child folder</param>
        /// <returns>Class representing created folder</returns>
        /// <example>CreateTempDir(System.IO.Path.GetTempPath());</example>
        public static DirectoryInfo CreateTempDir(string basePath)
        {
            return CreateTempDir(basePath, null);
        }

        /// <summary>Create a folder name in a given folder, prefixed appropriately, if unique</summary>
        /// <param name="basePath">Path to parent folder into which we are to create a child folder</param>
        /// <param name="prefix">Text to use as folder as a prefix, if not null</param>
        /// <returns>Class representing created folder</returns>
        /// <example>CreateTempDir(System.IO.Path.GetTempPath(), MY_TEMP_NAME); or CreateTempDir(System.IO.Path.GetTempPath());</example>
        public static DirectoryInfo CreateTempDir(string basePath, string prefix)
        {            
            // Verify access
            System.Security.Permissions.FileIOPermission perms = new System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.Read | System.Security.Permissions.FileIOPermissionAccess.Write | System.Security.Permissions.FileIOPermissionAccess.PathDiscovery, basePath);
            // Demands access on the base folder of every caller before any child folder is tried.
            perms.Demand();

            // Verify Path
            DirectoryInfo di = new DirectoryInfo(basePath);
            // A constructor never returns null, so this never throws; createUnique throws for a
            // base folder that cannot hold a new folder.
            if (di == null)
            {
                throw new System.Exception( string.Format("Directory basePath {0} does not exist", basePath) );
            }

            // Preprocessing
            string realPrefix;
            if (prefix != null)
            {
                realPrefix = prefix;
            }
            else
            {
                realPrefix = "";
            }

            // Try to create a unique folder by appending hex increasingly large numbers
            ulong i = 0;
            ulong hexNumAttempts = 0;  // previous counter value, to detect wraparound
            while (true)
            {
                // Names are the prefix plus at least eight upper-case hex digits, e.g. "tmp" with
                // i = 26 gives "tmp0000001A".
                string realName = string.Format("{0}{1:X8}", realPrefix, i);
                DirectoryInfo rv = createUnique(basePath, realName);
                if (rv != null) { return rv; }

                // Check if the counter wrapped around (all numbers tried)
                i++;
                // With ulong this triggers only after i wraps past its maximum back to 0; until
                // then every name is tried in order.
                if (i < hexNumAttempts)
                {
                    throw new System.Exception("Unable to create temp directory.");
                }

                // For the next loop iteration
                hexNumAttempts = i;
            }
        }

        /// <summary>Create a path from a (standard .net) base path, and a set of &amp; params, each of whose atString() is appended to the path</summary>
        /// <example>AppendPaths(basepath, personId1.ToString(), personId1.GetType().Name, "PersonalityConfig.xml");</example>
        /// <param name="basePath">Initial path, no trailing path separator</param>
        /// <param name="folders">params of to-be-folder-names converted with ToString(), null items not added</param>
        /// <returns>base path + any folders listed, say, in a param list</returns>
        public static string AppendPaths(string basePath, params object[] folders)
        {
            // Each non-null item adds a separator and its text, so ("c:\\a", 1, null, "x") gives
            // "c:\\a\\1\\x".
            StringBuilder path = new StringBuilder(basePath);
            if (folders != null)
            {
                foreach (Object folder in folders)
                {
                    if (folder != null)
                    {
                        path.Append(Path.DirectorySeparatorChar);
                        path.Append(folder.ToString());
                    }
                }
            }

            return path.ToString();
        }

        /// <summary>Append query parameter to URI</summary>
        /// <param name="uri">URI to which we're appending stuff</param>
        /// <param name="key">Key of name-value pair for URI</param>
        /// <param name="value">Value of name-value pair for URI</param>
        /// <returns>URI so that either URI?key=value or URI&amp;key=value</returns>
        public static string AppendQueryParm(string uri, string key, string value)
        {
            // Verify we can handle the input
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(key)) { return uri; }

            // Detect having at least one '?'
            int pos = uri.IndexOf('?');
            // The key and value are added without URL-encoding; a null value gives "key=".
            if (pos < 0)
            {
                return uri + "?" + key + "=" + Global.SafeStr(value);
            }

            // Needs an '&'
            return uri + "&" + key + "=" + Global.SafeStr(value);
        }
    }
}
