using System;
using System.Reflection;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    /// <summary>
    /// Exceptions for Singleton helper
    /// </summary>
    public class LoggerSingletonHelperException : System.ApplicationException
    {
        /// <summary>
        /// Thrown when a config reader or logger cannot be made; details also go to LastError.
        /// </summary>
        public LoggerSingletonHelperException( string message ) : base( message ) {}
        public LoggerSingletonHelperException( string message, System.Exception innerException ) : base( message, innerException ) {}
    }
    
    /// <summary>POD for a LoggerSingleton helper class</summary>
    /// <remarks>Include an instance of this class into your <see cref="System.Web.UI.UserControl"/> derived class to use</remarks>
    public abstract class LoggerSingletonHelper
    {
        /// <summary>App.config key to see if library is to use external config or not</summary>
        public static string LOG_KEY_SELECTION_NAME = "Aldetix.CodeLibrary.Utils.LoggingSingletonHelper.useExternalConfig";

        /// <summary>
        /// Singleton access object accessed from GetLogger()
        /// </summary>
        protected Assembly _configAssembly;

        /// <summary>Supplier of configured <see cref="Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider"/> if some external source is to be used</summary>
        protected Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider _configReaderProvider;

        /// <summary>
        /// Singleton access to the logger, typically not accessed directly but may be for existing uses of static loggers
        /// </summary>
        protected StandardLogger _logger;

        /// <summary>
        /// Set true when initialized, prevents configuration glitches
        /// </summary>
        protected bool _initialized = false;

        /// <summary>
        ///  Configuration assembly for this logger (the assembly attributed with the source code, not the assembly this object instance is defined in als)
        /// </summary>
        protected virtual Assembly ConfigAssembly
        {
            get
            {
                // Subclasses may override this to supply another assembly; every config provider
                // and logger is built from this value.
                return _configAssembly;
            }
        }

        /// <summary>
        /// Object whose is locked for configuring, accessing this object as a static object
        /// </summary>
        protected object _lock = new object();

        /// <summary>
        /// Last error occurring for this type of object 
        /// </summary>
        protected string _lastError = "";

        /// <summary>
        /// Cannot create a LoggerSingletonHelper without providing the calling assembly so we can detect LoggingConfigReader.xml
        /// </summary>
        /// <param name="configAssembly">Assembly for configuration file</param>
        protected LoggerSingletonHelper(Assembly configAssembly)
        {
            _configAssembly = configAssembly;
        }


        /// <summary>
        /// Used when the app setting asks for external config, or when reading that setting fails.
        /// </summary>
        protected virtual Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider SpecificExternalConfigProvider
        {
            get
            {
                // This class type defined...
                return new Aldetix.CodeLibrary.Utils.ConfigReaders.SPWebPartConfigReaderProvider(ConfigAssembly);
            }
        }

        /// <summary>
        /// Read first, to find the setting that picks the provider; it is also the default
        /// provider.
        /// </summary>
        protected virtual Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider SpecificAspNetConfigProvider
        {
            get
            {
                return new Aldetix.CodeLibrary.Utils.ConfigReaders.AspNetStdReaderProvider();
            }
        }

        /// <summary>Return the current <see cref="Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider"/></summary>
        /// <returns>Currently active provider</returns>
        public virtual Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider GetConfigReaderProvider()
        {
            // Lock for status check and setting it up
            lock (_lock)
            {
                // The provider is chosen once per instance, under the lock, and then kept for
                // good.
                if (_configReaderProvider != null) { return _configReaderProvider; }


                // Default: the standard ASP.NET reader, even outside an ASP.NET context
                Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider stdLibProvider = SpecificAspNetConfigProvider;

                // Poll external config map setting first 
                bool useExternal = false;
                try
                {
                    // When reading the setting throws, the catch below chooses the external
                    // provider.
                    useExternal = stdLibProvider.GetConfigReader.AppSettingBool(LOG_KEY_SELECTION_NAME);
                }
                catch
                {
                    // Any failure reading the setting chooses the external provider, not the
                    // standard one.
                    useExternal = true; // eh, why not...
                }

                if (!useExternal)
                {                       
                    _configReaderProvider = stdLibProvider;
                    return _configReaderProvider;
                }

                // Now Use This Class's type to determine external reader type (vs. alternative)
                _configReaderProvider = SpecificExternalConfigProvider;
                return _configReaderProvider;
            }
        }

        /// <summary>Return the current <see cref="Aldetix.CodeLibrary.Utils.ConfigReaders.BaseReader"/></summary>
        /// <returns>Currently active provider</returns>
        public virtual Aldetix.CodeLibrary.Utils.ConfigReaders.BaseReader GetConfigReaderInstance()
        {
            return GetConfigReaderProvider().GetConfigReader;
        }

        /// <summary>
        /// GetLogger as a by-config-name logger instance
        /// </summary>
        /// <returns></returns>
        public virtual StandardLogger GetLogger()
        {
            Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider provider = null;
            try
            {
                provider = GetConfigReaderProvider();
            }
            catch (System.Exception ex)
            {
                _lastError = "Failed determining the correct config reader to use: " + ex.ToString( );
                // The full exception text goes to LastError; only its message goes into this
                // exception, which has no inner exception.
                throw new LoggerSingletonHelperException("Failed accessing config reader: " + ex.Message);
            }

            return GetLogger( provider );
        }

        /// <summary>
        /// GetLogger using config reader
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public virtual StandardLogger GetLogger(Aldetix.CodeLibrary.Utils.ConfigReaders.IConfigReaderProvider provider)
        {
            lock (_lock)
            {
                // Once a logger is made, later calls return it and ignore the provider passed in.
                if (_initialized) { return _logger; }

                // Ho boy:
                try
                {
                    // If this throws, _initialized stays false, so the next call tries again.
                    _logger = StandardLogger.MakeStandardLogger(this.ConfigAssembly, provider);
                }
                catch (System.Exception ex)
                {
                    _lastError = "MakeStandardLogger: " + ex.ToString();
                    throw new LoggerSingletonHelperException("GetLogger failed calling MakeStandardLogger", ex);
                }
                // _initialized is set only after a logger is made.
                _initialized = true;

                return _logger;
            }            
        }

        /// <summary>
        /// Allows the user to get the last error' message, if there was one (which is logged...)
        /// </summary>
        public string LastError
        {
            get { return _lastError; }
        }
      
        /// <summary>
        /// Every exception is swallowed, so logging can never throw into the caller; that includes
        /// GetLogger failures.
        /// </summary>
        private void log_internal(StandardLoggerLevel level, params object[] items)
        {
            // Update frame for self debug...
            try
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
                // Frame 2 skips log_internal and the public wrapper, so the log names the method
                // that called log, trace and the rest.
                GetLogger().CurrentThreadContext.CurrentFrame = st.GetFrame(2);
            }
            catch { }
            finally
            {
                // Make sure log is done with the updated frame
                try
                {
                    // In the finally block, the log call runs even when setting the frame failed.
                    GetLogger().Log(level, items);
                }
                catch { }
            }
        }

        /// <summary>
        /// Call hijacked for this helper class: prepare self debugging info
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void log(StandardLoggerLevel level, params object[] items) 
        {
            log_internal(level, items);
        }
        /// <summary>
        /// Shortcut to log an item at a level
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void trace( params object[] items )
        {
            log_internal(StandardLoggerLevel.TRACE_LOW, items);
        }

        /// <summary>
        /// Shortcut to log an item at a level
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void debug( params object[] items )
        {
            log_internal(StandardLoggerLevel.INFO_TRACE, items);
        }

        /// <summary>
        /// Shortcut to log an item at a level
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void info( params object[] items )
        {
            log_internal(StandardLoggerLevel.INFO_LOW, items);
        }

        /// <summary>
        /// Shortcut to log an item at a level
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void msg( params object[] items )
        {
            log_internal(StandardLoggerLevel.INFO_HIGH, items);
        }

        /// <summary>
        /// Shortcut to log an item at a level
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void warn( params object[] items )
        {
            log_internal(StandardLoggerLevel.WARNING, items);
        }

        /// <summary>
        /// Shortcut to log an item at a level
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void error(params object[] items)
        {
            log_internal(StandardLoggerLevel.ERROR, items);
        }

        /// <summary>
        /// Shortcut to log an item at a level
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public void fatal( params object[] items )
        {
            log_internal(StandardLoggerLevel.FATAL, items);
        }
    }

    /// <summary>Helper holder class for a <see cref="Logger"/> that auto-captures calling StackTrace for output</summary>
    public class LoggerHolder
    {
        /// <summary>Where we log...</summary>
        protected Logger _logger;
        
        /// <summary>Config reader used for creation, you never know</summary>
        protected Aldetix.CodeLibrary.Utils.ConfigReaders.BaseReader _configReader;

        /// <summary>Helper for actual logging given a logger</summary>
        protected virtual void log_internal(StandardLoggerLevel level, params object[] items)
        {
            // Silently do nothing if no logger
            if ( _logger == null ) { return; }

            // Update frame for self debug...
            try
            {
                // A frame already set by the caller is kept; one is captured only when none is
                // set.
                if (_logger.CurrentThreadContext.CurrentFrame == null)
                {                    
                     System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
                    // Two more calls deep due to log() and these calls...
                    _logger.CurrentThreadContext.CurrentFrame = st.GetFrame(2);
                }
            }
            catch { }
            finally
            {
                // Make sure log is done with the updated frame
                try
                {
                    // Logging runs whether or not the frame was set; any failure is swallowed so
                    // the caller never sees it.
                    _logger.Log(level, items);
                }
                catch { }
            }
        }

        /// <summary>Default no-holder new, for initializing members later...</summary>
        public LoggerHolder() { }

        /// <summary>Thre prior style constructor using the helper types</summary>
        /// <param name="loggerSingletonHelper">The <see cref="LoggerSingletonHelper"/> class instance for both a <see cref="Logger"/> and <see cref="ConfigReaders.BaseReader"/></param>
        public LoggerHolder(LoggerSingletonHelper loggerSingletonHelper)
           : this(loggerSingletonHelper.GetLogger(), loggerSingletonHelper.GetConfigReaderInstance()) 
        { }

        /// <summary>Most common constructor, use a logger, don't know or care about config reader</summary>
        /// <param name="logger">The <see cref="Logger"/> where to we log!?</param>
        public LoggerHolder(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>Bang on constructor, tell log where to go (and have  a config reader to remmeber nuttin'</summary>
        /// <param name="logger">The <see cref="Logger"/> where to we log!?</param>
        /// <param name="configReader">The <see cref="ConfigReaders.BaseReader"/> for anyone else's usage who cares about this</param>
        public LoggerHolder(Logger logger, ConfigReaders.BaseReader configReader)
        {
           _logger = logger;
           _configReader = configReader;
        }

        /// <summary>
        /// Call hijacked for this helper class: prepare self debugging info
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void log(StandardLoggerLevel level, params object[] items) 
        {
            log_internal(level, items);
        }

        /// <summary>
        /// Shortcut to log an item at a <see cref="StandardLoggerLevel.TRACE_LOW"/>
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void trace( params object[] items )
        {
            log_internal(StandardLoggerLevel.TRACE_LOW, items);
        }

        /// <summary>
        /// Shortcut to log an item at a <see cref="StandardLoggerLevel.INFO_TRACE"/>
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void debug( params object[] items )
        {
            log_internal(StandardLoggerLevel.INFO_TRACE, items);
        }

        /// <summary>
        /// Shortcut to log an item at a <see cref="StandardLoggerLevel.INFO_LOW"/>
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void info( params object[] items )
        {
            log_internal(StandardLoggerLevel.INFO_LOW, items);
        }

        /// <summary>
        /// Shortcut to log an item at a <see cref="StandardLoggerLevel.INFO_HIGH"/>
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void msg( params object[] items )
        {
            log_internal(StandardLoggerLevel.INFO_HIGH, items);
        }

        /// <summary>
        /// Shortcut to log an item at a <see cref="StandardLoggerLevel.WARNING"/>
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void warn( params object[] items )
        {
            log_internal(StandardLoggerLevel.WARNING, items);
        }

        /// <summary>
        /// Shortcut to log an item at a <see cref="StandardLoggerLevel.ERROR"/>
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void error(params object[] items)
        {
            log_internal(StandardLoggerLevel.ERROR, items);
        }

        /// <summary>
        /// Shortcut to log an item at a <see cref="StandardLoggerLevel.FATAL"/>
        /// </summary>
        /// <see cref="Logger.Log(StandardLoggerLevel, object[])"/>
        public virtual void fatal( params object[] items )
        {
            log_internal(StandardLoggerLevel.FATAL, items);
        }

        /// <summary>POD get: log where?</summary>
        public virtual Logger Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        /// <summary>Same as get <see cref="Logger"/> but this does not throw</summary>
        public Logger LoggerOrNull
        {
            get
            {
                try
                {
                    // Logger is virtual; the catch covers an override whose getter throws.
                    return this.Logger;
                }
                catch { }
                return null;
            }
        }

        /// <summary>POD get/set log reader config</summary>
        public virtual Aldetix.CodeLibrary.Utils.ConfigReaders.BaseReader ConfigReader
        {
            get { return _configReader; }
            set { _configReader = value; }
        }

    }
}
