namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    /// <summary>
    /// Exception thrown by Aldetix.CodeLibrary.Utils.ConfigReaders.AspNetStdReader
    /// and Aldetix.CodeLibrary.Utils.ConfigReaders.StandardIniReader.
    /// </summary>
    public class ConfigReaderException : System.ApplicationException
    {
        /// <summary>
        /// Takes no params.
        /// </summary>
        public ConfigReaderException()
        {

        }

        /// <summary>
        /// Takes the exception message as a param.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public ConfigReaderException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// Takes the exception message and an inner exception as params.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ConfigReaderException(string message, System.Exception innerException)
            : base(message, innerException)
        {

        }
    } // public class ConfigReaderException : System.ApplicationException
}
