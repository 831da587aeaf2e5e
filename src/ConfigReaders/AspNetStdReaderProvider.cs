/*
 * Supplies a config reader by creating a new AspNetStdReader on every read of GetConfigReader.
 */
using System.Web;

namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    public class AspNetStdReaderProvider : IConfigReaderProvider
    {
        public virtual BaseReader GetConfigReader
        {
            get { return new AspNetStdReader(); }
        }
    }
}
