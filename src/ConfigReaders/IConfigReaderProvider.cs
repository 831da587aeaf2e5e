namespace Aldetix.CodeLibrary.Utils.ConfigReaders
{
    /// <summary>
    /// Provides a config reader instance.
    /// </summary>
    public interface IConfigReaderProvider
    {
        /// <summary>
        /// A property rather than a method, though implementations may return a new reader on each
        /// access.
        /// </summary>
        BaseReader GetConfigReader { get; }
    }
}
