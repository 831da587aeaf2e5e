using System.Configuration;

namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    /// <summary>
    /// Presents a consistent interface for accessing the AppSettings
    /// section of the WebConfig file. Available from the 
    /// Aldetix.CodeLibrary.Utils.ConfigReaders namespace.  Designed to be a drop-in
    /// replacement when upgrading legacy Asp.Net applications to this 
    /// framework.
    /// (Please visit the Aldetix.CodeLibrary.Utils.ConfigReaders.BaseReader
    /// class for all AppSetting... methods concerning key look-ups).
    /// </summary>
    public class AspNetStdReader : BaseReader
    {
        public AspNetStdReader()
        {

        }

        protected override string AppSettingInternal(string key)
        {
            // Reads ConfigurationManager.AppSettings directly and returns null for a missing key.
            return ConfigurationManager.AppSettings[key];
        }

        public override string AppSettingNonRecursive(string key)
        {
            return AppSettingInternal(key); // Does not support recursion
        }

        /// <summary>
        /// Left empty because ConfigurationManager is read on every lookup, so a refresh has
        /// nothing to reload.
        /// </summary>
        protected override void RefreshInternal(string key)
        {

        }

        public override BaseReader NewReader(
            BaseReader caller,
            string pathToUse,
            string key)
        {
            // Path and key are ignored; the new reader reads the same app settings and only
            // records the caller in BasedOn.
            BaseReader obj = new AspNetStdReader();
            obj.BasedOn = caller;
            return obj;
        }
    } // public class AspNetStdReader
}
