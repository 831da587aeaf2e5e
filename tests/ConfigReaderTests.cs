/*
 * Exercises the configuration readers: a standard ASP.NET-style reader over the test application's
 * own settings, and SPWebPartReader over config files written into fresh temporary folders.
 * WriteConfig and TempDir are shared with the other test classes, so every test works on files
 * under one root that the static constructor empties once per run. The tests cover value typing
 * and conversion errors, escape decoding, $[...] substitution, decryption, redirects, and
 * re-reading after a refresh or a file change. They also show that an explicit search path wins
 * over a registered folder, and that a host- and port-specific registry folder is used when a
 * reader reports both.
 */
using System;
using System.IO;
using System.Reflection;
using Aldetix.CodeLibrary.Utils.ConfigReaders;
using Microsoft.Win32;
using Xunit;

namespace Aldetix.CodeLibrary.Utils.Tests
{
    /// <summary>A caller's provider that reads one given config file.</summary>
    internal class FileConfigProvider : IConfigReaderProvider
    {
        /// <summary>
        /// Path of the config file every reader from this provider opens; it is fixed at
        /// construction.
        /// </summary>
        private readonly string _path;

        public FileConfigProvider(string path) { _path = path; }

        /// <summary>
        /// Builds a new SPWebPartReader on every get, so each caller gets its own reader over the
        /// same file, owned by the test assembly.
        /// </summary>
        public BaseReader GetConfigReader
        {
            get { return new SPWebPartReader(_path, typeof(FileConfigProvider).Assembly); }
        }
    }

    public class ConfigReaderTests
    {
        /// <summary>
        /// The test assembly, handed to readers as their owning assembly.
        /// </summary>
        private static readonly Assembly Me = typeof(ConfigReaderTests).Assembly;

        /// <summary>Writes a config file whose appSettings hold the given 'add' elements.</summary>
        internal static string WriteConfig(string path, string adds)
        {
            // Creates the folder first so callers can pass a path inside a new temp folder;
            // WriteAllText then overwrites any earlier file, which the refresh test relies on.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<?xml version=\"1.0\"?><configuration><appSettings>" + adds + "</appSettings></configuration>");
            return path;
        }

        /// <summary>Each run's folders go under one root, emptied when the run starts.</summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "aldetix-tests");

        /// <summary>
        /// Runs once, before the first use of the class; deleting and recreating Root clears files
        /// left by earlier runs, so every folder handed out starts empty.
        /// </summary>
        static ConfigReaderTests()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
        }

        /// <summary>
        /// Returns a new, empty folder under Root for one test; LoggingTests and HelperTests call
        /// it too, which also triggers the static constructor.
        /// </summary>
        internal static string TempDir()
        {
            return Paths.CreateTempDir(Root, "t").FullName;
        }

        [Fact]
        public void SPWebPartReader_AfterRefresh_KeepsAnsweringAndRereadsAChangedFile()
        {
            string path = WriteConfig(Path.Combine(TempDir(), "refresh.config"), "<add key=\"V\" value=\"one\" />");
            SPWebPartReader reader = new SPWebPartReader(path, Me);

            // Refresh comes before the first read; the two reads after it check that the reader
            // still answers and gives the same value each time.
            reader.Refresh();
            Assert.Equal("one", reader.AppSetting("V"));
            Assert.Equal("one", reader.AppSetting("V"));

            WriteConfig(path, "<add key=\"V\" value=\"two\" />");
            // Moving the write time a minute ahead makes the change visible even when both writes
            // fall within the file system's timestamp resolution; the next read must pick up the
            // new value with no further Refresh.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(1));
            Assert.Equal("two", reader.AppSetting("V"));
        }
    
        [Fact]
        public void AspNetStdReader_ReadsTheApplicationsAppSettings()
        {
            // Reads the test application's own App.config, so every expected value below must
            // match that file.
            BaseReader reader = new AspNetStdReaderProvider().GetConfigReader;

            Assert.Equal("Aldetix tests", reader.ApplicationName);
            Assert.Equal("Server=localhost;Database=tests", reader.ConnectionString);
            Assert.Equal(30, reader.DefaultDatabaseTimeout);
            // FqDataDir joins the configured data folder with each part: 'logs' and 7 give
            // .../logs/7.
            Assert.Equal("/tmp/aldetix-data/logs/7", reader.FqDataDir("logs", 7));
            // Boolean settings accept either a word or a number; a zero reads as false.
            Assert.True(reader.AppSettingBool("Flag.Word"));
            Assert.True(reader.AppSettingBool("Flag.Number"));
            Assert.False(reader.AppSettingBool("Flag.Zero"));
            // 5000000000 is above int's maximum, so it needs AppSettingLong; AppSettingInt on the
            // same key overflows in the next test.
            Assert.Equal(5000000000L, reader.AppSettingLong("Big.Number"));
            // A missing key gives null here rather than an exception; the typed getters do throw
            // on it.
            Assert.Null(reader.AppSetting("Missing"));
        }

        [Fact]
        public void AppSettingConversions_ThrowOnMissingOrWrongText()
        {
            BaseReader reader = new AspNetStdReaderProvider().GetConfigReader;

            // Text that is neither a boolean word nor a number fails with FormatException.
            Assert.Throws<FormatException>(() => reader.AppSettingBool("ApplicationName"));
            Assert.Throws<OverflowException>(() => reader.AppSettingInt("Big.Number"));
            // The null from a missing key reaches the int conversion, which throws
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => reader.AppSettingInt("Missing"));
        }

        [Fact]
        public void ReplaceHtmlEncodedElements_DecodesHexEscapes()
        {
            // A percent escape takes two hex digits: %3D, %26 and %20 give '=', '&' and a space.
            Assert.Equal("a=b&c d", BaseReader.ReplaceHtmlEncodedElements("a%3Db%26c%20d"));
            // A '$$' prefix also marks a two-digit hex escape, so '$$26' gives '&'.
            Assert.Equal("a&b", BaseReader.ReplaceHtmlEncodedElements("a$$26b"));
            // A marker not followed by two hex digits, or sitting at the end of the text, stays as
            // written.
            Assert.Equal("%zz and 5%", BaseReader.ReplaceHtmlEncodedElements("%zz and 5%"));
        }

        [Fact]
        public void SPWebPartReader_ReadsValues_DecodedSubstitutedAndDecrypted()
        {
            string dir = TempDir();
            // The value is encrypted with the same key that is later set as DecryptionKey, so the
            // reader can decrypt the entry flagged encrypted.
            string secret = new Crypto.TripleDES().Encrypt("s3cret", "pw");
            string path = WriteConfig(Path.Combine(dir, "app.config"),
                "<add key=\"Base\" value=\"/srv/app\" />" +
                "<add key=\"Logs\" value=\"$[Base]/logs\" />" +
                "<add key=\"Here\" value=\"$[CURRENT_CONFIG_PATH]\" />" +
                "<add key=\"Query\" value=\"a%3Db%26c\" />" +
                "<add key=\"Secret\" value=\"" + secret + "\" encrypted=\"true\" />");

            SPWebPartReader reader = new SPWebPartReader(path, Me);
            // Must be set before Secret is first read.
            reader.DecryptionKey = "pw";

            // $[Base] is replaced with the value of the Base key: '/srv/app' + '/logs'.
            Assert.Equal("/srv/app/logs", reader.AppSetting("Logs"));
            // CURRENT_CONFIG_PATH gives the folder holding the config file, not the file itself.
            Assert.Equal(dir, reader.AppSetting("Here"));
            Assert.Equal("a=b&c", reader.AppSetting("Query"));
            Assert.Equal("s3cret", reader.AppSetting("Secret"));
        }

        /// <summary>A web part reader told its port and host name.</summary>
        private class WwwReader : SPWebPartReader
        {
            public WwwReader(Assembly assembly) : base(assembly) { }

            /// <summary>
            /// Together with the host name below, this makes the reader use the registry value
            /// ConfigDataDir_www_8080 written in the search test.
            /// </summary>
            public override int PortDifferentiator { get { return 8080; } }

            public override string HostNameDifferentiator { get { return "www"; } }
        }

        [Fact]
        public void SPWebPartReader_FindsTheConfigFile_BySearchPathRegistryAndAssemblyFolder()
        {
            // The library's own config file; the reader caches a found file while it exists.
            Assembly library = typeof(SPWebPartReader).Assembly;
            string searched = TempDir(), registered = TempDir(), www = TempDir();
            // No config file exists yet in the search folder, so construction fails.
            Assert.Throws<ConfigReaderException>(() => new SPWebPartReader(library, searched));

            // Under the search path, the file name is the assembly name plus '.config'.
            string file = WriteConfig(Path.Combine(searched, "Aldetix.CodeLibrary.Utils.config"), "<add key=\"V\" value=\"search path\" />");
            Assert.Equal("search path", new SPWebPartReader(library, searched).AppSetting("V"));
            File.Delete(file);

            try
            {
                // Writes under HKLM, so the test needs the rights to create this key; the finally
                // block removes the whole tree again.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\dorvaFen\Aldetix\Webparts"))
                {
                    key.SetValue("ConfigDataDir", registered);
                    // The host- and port-specific folder, used only by readers whose
                    // differentiators are 'www' and 8080.
                    key.SetValue("ConfigDataDir_www_8080", www);
                }

                // In the registered folder the file name ends in '.dll.config'.
                file = WriteConfig(Path.Combine(registered, "Aldetix.CodeLibrary.Utils.dll.config"), "<add key=\"V\" value=\"registry\" />");
                SPWebPartReader reader = new SPWebPartReader(library);
                Assert.Equal("registry", reader.AppSetting("V"));
                // ConfigInitContext records where the reader found its file.
                Assert.Contains("Found ConfigDataDir in '" + registered + "'", reader.ConfigInitContext);
                Assert.Equal("Aldetix.CodeLibrary.Utils", new SPWebPartReader(library).AssemblyName);
                string again = WriteConfig(Path.Combine(searched, "Aldetix.CodeLibrary.Utils.config"), "<add key=\"V\" value=\"search path\" />");
                // While both hold a file, a search path given to the constructor wins over the
                // registered folder.
                Assert.Equal("search path", new SPWebPartReader(library, searched).AppSetting("V"));
                File.Delete(again);
                File.Delete(file);

                WriteConfig(Path.Combine(www, "Aldetix.CodeLibrary.Utils.config"), "<add key=\"V\" value=\"www 8080\" />");
                // The plain registered file was deleted above, so the value can only come from the
                // www/8080 folder.
                Assert.Equal("www 8080", new WwwReader(library).AppSetting("V"));
            }
            finally
            {
                // Passing false means no exception is thrown if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\dorvaFen", false);
            }

            // The test assembly's own App.config lies beside it.
            Assert.Equal("Aldetix tests", new SPWebPartConfigReaderProvider(Me).GetConfigReader.AppSetting("ApplicationName"));
        }

        [Fact]
        public void SPWebPartReader_FollowsRedirects_AndTheAutoRedirectKey()
        {
            string dir = TempDir();
            // Renamed uses $[Base], a key that only main.config defines.
            WriteConfig(Path.Combine(dir, "other.config"), "<add key=\"Renamed\" value=\"$[Base]/moved\" />");
            WriteConfig(Path.Combine(dir, "shared.config"), "<add key=\"Shared\" value=\"from shared\" />");
            string path = WriteConfig(Path.Combine(dir, "main.config"),
                "<add key=\"Base\" value=\"/srv/app\" />" +
                "<add key=\"Moved\" value=\"[$REDIRECT$]::[$FILE$]=Renamed;$[CURRENT_CONFIG_PATH]/gone.config;$[CURRENT_CONFIG_PATH]/other.config\" />" +
                "<add key=\"Aldetix.CodeLibrary.Utils.AutoRedirectConfigFilePath\" value=\"$[CURRENT_CONFIG_PATH]/shared.config\" />");

            SPWebPartReader reader = new SPWebPartReader(path, Me);

            // The redirect reads the key Renamed from the first listed file that exists;
            // gone.config is never written, so other.config is used, and $[Base] still resolves to
            // '/srv/app'.
            Assert.Equal("/srv/app/moved", reader.AppSetting("Moved"));
            // Shared is not in main.config; it is found through the file named by the
            // AutoRedirectConfigFilePath key.
            Assert.Equal("from shared", reader.AppSetting("Shared"));
        }

        [Fact]
        public void SPWebPartReader_ReportsMissingDuplicateAndMalformedEntries()
        {
            string dir = TempDir();
            // The malformed cases are a single colon after the redirect marker, the unknown tag
            // [$URL$], a missing '=', and an unclosed $[.
            SPWebPartReader reader = new SPWebPartReader(WriteConfig(Path.Combine(dir, "bad.config"),
                "<add key=\"NoColons\" value=\"[$REDIRECT$]:[$FILE$]=x\" />" +
                "<add key=\"UnknownTag\" value=\"[$REDIRECT$]::[$URL$]=x\" />" +
                "<add key=\"NoEquals\" value=\"[$REDIRECT$]::[$FILE$]x\" />" +
                "<add key=\"Unclosed\" value=\"$[Base\" />"), Me);

            // These entries load without error and fail only when read; a key that is absent also
            // throws here, unlike the ASP.NET reader.
            foreach (string key in new[] { "Missing", "NoColons", "UnknownTag", "NoEquals", "Unclosed" })
            {
                Assert.Throws<ConfigReaderException>(() => reader.AppSetting(key));
            }

            string duplicate = WriteConfig(Path.Combine(dir, "duplicate.config"), "<add key=\"V\" value=\"1\" /><add key=\"V\" value=\"2\" />");
            // A duplicate key, or an add element with no key, fails already in the constructor.
            Assert.Throws<ConfigReaderException>(() => new SPWebPartReader(duplicate, Me));
            string keyless = WriteConfig(Path.Combine(dir, "keyless.config"), "<add value=\"1\" />");
            Assert.Throws<ConfigReaderException>(() => new SPWebPartReader(keyless, Me));
        }
    }
}
