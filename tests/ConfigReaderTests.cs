using System;
using System.IO;
using System.Reflection;
using Aldetix.CodeLibrary.Utils.ConfigReaders;
using Xunit;

namespace Aldetix.CodeLibrary.Utils.Tests
{
    public class ConfigReaderTests
    {
        private static readonly Assembly Me = typeof(ConfigReaderTests).Assembly;

        /// <summary>Writes a config file whose appSettings hold the given 'add' elements.</summary>
        private static string WriteConfig(string path, string adds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<?xml version=\"1.0\"?><configuration><appSettings>" + adds + "</appSettings></configuration>");
            return path;
        }

        private static string TempDir()
        {
            return Paths.CreateTempDir(Path.GetTempPath(), "aldetix-config-").FullName;
        }

        [Fact]
        public void SPWebPartReader_AfterRefresh_KeepsAnsweringAndRereadsAChangedFile()
        {
            string path = WriteConfig(Path.Combine(TempDir(), "refresh.config"), "<add key=\"V\" value=\"one\" />");
            SPWebPartReader reader = new SPWebPartReader(path, Me);

            reader.Refresh();
            Assert.Equal("one", reader.AppSetting("V"));
            Assert.Equal("one", reader.AppSetting("V"));

            WriteConfig(path, "<add key=\"V\" value=\"two\" />");
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(1));
            Assert.Equal("two", reader.AppSetting("V"));
        }
    }
}
