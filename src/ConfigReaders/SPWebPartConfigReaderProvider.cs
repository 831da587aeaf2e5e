using System.Reflection;

namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    /// <summary>
    /// A CodeReaderProvider normally produce a instance of themselves or an IConfigReaderProvider.
    /// NOTE that this particular provides returns instances of SPWebPartReader.
    /// </summary>
    public class SPWebPartConfigReaderProvider : IConfigReaderProvider
    {
        protected Assembly _assembly = null;

        /// <summary>
        /// The assembly is stored as given; each reader locates its config file from it when
        /// created.
        /// </summary>
        public SPWebPartConfigReaderProvider(Assembly assembly)
        {
            _assembly = assembly;
        }

        public virtual BaseReader GetConfigReader
        {
            // Every access builds a new reader and runs the file search again; repeat lookups are
            // shortened by the shared cache.
            get { return new SPWebPartReader(_assembly); }
        }

        /// <summary> Provides access to the config reader's assembly (instance). WebParts may use this info when calculating registry enviroment information.
        /// </summary>
        public Assembly Assembly
        {
            get { return _assembly; }
        }

    }
}
