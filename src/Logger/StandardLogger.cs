/*
 * Builds a logger whose output sinks are described in configuration under a per-application
 * prefix. The constructor reads "{prefix}.Logging.Sink.Count" through the provider's reader. If
 * that read fails, it registers one FileLoggerSink writing to C:\{prefix}.log and reports the
 * failure through it; otherwise it walks the numbered sink entries. Each enabled entry becomes a
 * built-in WindowsEventLoggerSink or FileLoggerSink chosen by its Class value, or a user type
 * found by reflection. That type must implement ILoggerSink and expose a (Logger,
 * IConfigReaderProvider, StandardLoggerLevelMgr, string) constructor. The static factories take
 * the prefix from an assembly name and build the matching StandardLoggerLevelMgr first.
 */
using System;
using System.IO;
using Aldetix.CodeLibrary.Utils.ConfigReaders;
using System.Reflection;
using System.Security.Permissions;

namespace Aldetix.CodeLibrary.Utils.Logger
{
    public class StandardLogger : StandardLoggerBase
    {
        private IConfigReaderProvider _configReaderProvider;

        public StandardLogger(string configPrefix, StandardLoggerLevelMgr mgr, IConfigReaderProvider configReaderProvider) :
            base(mgr)
        {
            _configReaderProvider = configReaderProvider;

            // For example, prefix "MyApp" gives the key "MyApp.Logging.Sink.Count".
            string configKey = string.Format("{0}.Logging.Sink.Count", configPrefix);
            int count = 0;
            // Set together with countError when reading the count fails, so the fallback branch
            // runs instead of the configured sinks.
            bool countFailed = false;
            string countError = null;
            try
            {
                // Any exception is caught, whether it comes from getting the reader or from
                // AppSettingInt on a missing or non-numeric value. A count of 0 takes the normal
                // branch, registers no sinks, and still logs the final message.
                count = _configReaderProvider.GetConfigReader.AppSettingInt(configKey);
            }
            catch (Exception exc)
            {
                countFailed = true;
                countError = exc.ToString();
            }

            if (countFailed)
            {
                // Emergency fallback to simple "C:\{configPrefix}.log"

                string fileName = string.Format(
                    @"C:\{0}.log",
                    configPrefix);

                // The emergency sink gets a file name in the string argument, where configured
                // sinks receive their Args value instead.
                FileLoggerSink sink = new FileLoggerSink(
                    this,
                    _configReaderProvider,
                    mgr,
                    fileName);

                // Registered before logging, but the failure is written through sink.Log directly
                // rather than through this logger.
                RegisterSink(sink);

                // Logging the fallback reason must not stop construction; any failure here is
                // caught and only stored in countError.
                try
                {
                    // countError is always set when countFailed is, so this branch is the one that
                    // runs; the else branch reports a null reader or the reader's context.
                    if (countError != null)
                    {
                        // Writes the full exception text, including the stack trace from ToString,
                        // at FATAL level.
                        sink.Log(
                            this, StandardLoggerLevel.FATAL,
                            "Failed retrieving count of sinks: ",
                            countError);
                    }
                    else
                    {
                        string readerError = null;
                        BaseReader br = null;
                        try { br = _configReaderProvider.GetConfigReader; }
                        catch (Exception readerExc) { readerError = readerExc.ToString(); }
                        if (br == null)
                        {
                            sink.Log(
                                this, StandardLoggerLevel.FATAL,
                                "NULL Config Reader: ", readerError);
                        }
                        else
                        {
                            sink.Log(
                                this, StandardLoggerLevel.ERROR,
                                "Resorting to built-in sink: ", br.ConfigInitContext);
                        }
                    }
                }
                catch (Exception exc)
                {
                    countError = exc.ToString();
                }
            }
            else 
            {
                // The reader is fetched once and reused for every entry. An exception from
                // GetConfigReader here is not caught and ends construction.
                BaseReader br = _configReaderProvider.GetConfigReader;

                // Entries are numbered from 1. With prefix "MyApp", iLog 0 reads
                // "MyApp.Logging.Sink.1.Class", ".Args", ".Enabled" and ".Assembly".
                for (int iLog = 0; iLog < count; iLog++)
                {
                    string configKeyAssemblyNameIn = string.Format(
                        "{0}.Logging.Sink.{1}.Assembly",
                        configPrefix, 
                        iLog + 1);
                    string configKeyClassNameIn = string.Format(
                        "{0}.Logging.Sink.{1}.Class",
                        configPrefix, 
                        iLog + 1);
                    string configKeyConfigArgIn = string.Format(
                        "{0}.Logging.Sink.{1}.Args",
                        configPrefix, 
                        iLog + 1);
                    string configKeyEnabledIn = string.Format(
                        "{0}.Logging.Sink.{1}.Enabled",
                        configPrefix, 
                        iLog + 1);
                    string className = br.AppSetting(configKeyClassNameIn);
                    string paramS = br.AppSetting(configKeyConfigArgIn);
                    // The Args check comes before the Enabled check, so a disabled entry with no
                    // Args value still aborts construction.
                    if (string.IsNullOrEmpty(paramS))
                    {
                        throw new LoggerException(configKeyConfigArgIn + " is null or empty for logging sink " + configPrefix);
                    }

                    // Starts as true, and exceptions from AppSettingBool are swallowed. A missing
                    // or unparseable Enabled value therefore leaves the sink enabled, while
                    // "false" or "0" skips the entry.
                    bool needToLoad = true;
                    try
                    {
                        needToLoad = br.AppSettingBool(configKeyEnabledIn);
                    }
                    catch
                    {
                    }

                    if (!needToLoad)
                    {
                        continue;
                    }

                    // Class values are compared with ordinal, case-sensitive string equality, so
                    // "filesinkLOGGER"-style variants fall through to the user-defined path.
                    string builtInEvent = "WindowsEventLoggerSink";
                    string builtInFile = "FileLoggerSink";

                    // ===== BEGIN Built in sinks ======================
                    if (builtInEvent.Equals(className))
                    {
                        WindowsEventLoggerSink sink = null;
                        try
                        {
                            // The whole Args value is passed to the sink's constructor. Any
                            // failure is rewrapped as a LoggerException, which aborts the whole
                            // logger constructor.
                            sink = new WindowsEventLoggerSink(
                                this, configReaderProvider, mgr, paramS);
                        }
                        catch (Exception exc)
                        {
                            throw new LoggerException(
                                "Error creating built-in WindowsEventLoggerSink for logger entry " + configPrefix + ": " +
                                exc.Message, exc);
                        }

                        RegisterSink(sink);
                        continue;
                    }

                    if (builtInFile.Equals(className))
                    {
                        FileLoggerSink sink = null;
                        try
                        {
                            sink = new FileLoggerSink(
                                this, configReaderProvider, mgr, paramS);
                        }
                        catch (Exception exc)
                        {
                            throw new LoggerException(
                                "Error creating built-in FileLoggerSink for logger entry " + configPrefix + ": " +
                                exc.Message, exc);
                        }

                        RegisterSink(sink);
                        continue;
                    }
                    // ===== END Built in sinks ======================

                    string assemblyClassName = null; // type name, optionally assembly-qualified
                    string ctorArg = null;
                    // For "UserDefinedLoggerSink", Args has the form "TypeName;ctorArg". For
                    // example, "My.Sink, MyAsm; level=2" gives type "My.Sink, MyAsm" and
                    // constructor argument "level=2". A pos below 1 covers both no ';' (-1) and a
                    // leading ';' (0); in either case the whole Args value, untrimmed, is used as
                    // the type name. For any other Class, Class is the type name and the whole
                    // Args value is the constructor argument.
                    if ("UserDefinedLoggerSink".Equals(className))
                    {
                        int pos = paramS.IndexOf(';');
                        if (pos < 1)
                        {
                            assemblyClassName = paramS;  // required; type name
                            ctorArg = "";
                        }
                        else
                        {
                            assemblyClassName = paramS.Substring(0, pos);
                            ctorArg = paramS.Substring(pos + 1);
                            if (ctorArg == null)
                            {
                                ctorArg = "";
                            }
                            else
                            {
                                ctorArg = ctorArg.Trim();
                            }
                        }
                    }
                    else
                    {
                        assemblyClassName = className; 
                        ctorArg = paramS;
                    }

                    // ===== BEGIN User Defined sinks ======================
                    Type type = null;
                    string packageLocationAssembly = null; // assembly path

                    try
                    {
                        // The Assembly key is optional, and any exception while reading it is
                        // ignored, leaving the path null.
                        packageLocationAssembly = br.AppSetting(configKeyAssemblyNameIn);
                    }
                    catch
                    {
                    }

                    // If assembly location is specified and file exists, attempt to load it via reflection.
                    // If load fails, or the type is not found there, fall back to the type lookups below.
                    if (!string.IsNullOrEmpty(packageLocationAssembly) && File.Exists(packageLocationAssembly))
                    {
                        try
                        {
                            Assembly assembly = Assembly.LoadFrom(packageLocationAssembly);
                            type = assembly.GetType(assemblyClassName); // right-most typename
                        }
                        catch
                        {
                        }
                    }

                    if (type == null)
                    {
                        try
                        {
                            // Type.GetType resolves assembly-qualified names, or plain names in
                            // the calling assembly and mscorlib. It returns null when the type is
                            // not found, so only other failures, such as malformed names, reach
                            // the catch.
                            type = Type.GetType(assemblyClassName);
                        }
                        catch (Exception exc)
                        {
                            throw new LoggerException(
                                "Error retrieving user-defined class type '" + assemblyClassName + "' for logger entry " +
                                configPrefix + ": " + exc.Message, exc);
                        }
                    }

                    if (type == null)
                    {
                        // Last resort: a case-insensitive search (ignoreCase true, throwOnError
                        // false) in this assembly, then in the entry assembly. GetEntryAssembly
                        // can be null, for example when the process was not started from a managed
                        // executable.
                        type = Assembly.GetExecutingAssembly().GetType(assemblyClassName, false, true);
                        if (type == null && Assembly.GetEntryAssembly() != null)
                        {
                            type = Assembly.GetEntryAssembly().GetType(assemblyClassName, false, true);
                        }
                    }

                    if (type == null)
                    {
                        throw new LoggerException(
                            "Error locating user-defined class type '" + assemblyClassName + "' for logger entry " +
                            configPrefix);
                    }

                    // Checked before the constructor lookup so that the cast in RegisterSink below
                    // cannot fail.
                    if (!typeof (ILoggerSink).IsAssignableFrom(type))
                    {
                        throw new LoggerException(
                            "User-defined logger sink '" + assemblyClassName + "' (" + type.FullName +
                            ") does not appear to implement required interface " + typeof (ILoggerSink).FullName +
                            " for logger entry " + configPrefix);
                    }

                    ConstructorInfo ctor = null;
                    try
                    {
                        // GetConstructor matches public instance constructors with exactly these
                        // parameter types, in this order. It returns null rather than throwing
                        // when none matches, which the null check below handles.
                        ctor = type.GetConstructor(
                            new Type[]
                            {
                                typeof (Logger), typeof (IConfigReaderProvider), typeof (StandardLoggerLevelMgr),
                                typeof (string)
                            });
                    }
                    catch (Exception exc)
                    {
                        throw new LoggerException(
                            "User-defined logger sink '" + assemblyClassName + "' (" + type.FullName +
                            ") does not appear to provide required constructor matching (" + typeof (Logger).FullName +
                            ", " + typeof (IConfigReaderProvider).FullName + ", " + typeof (StandardLoggerLevelMgr).FullName + ", " + typeof (string).FullName +
                            ") for logger entry " + configPrefix + ": " + exc.Message, exc);
                    }

                    if (ctor == null)
                    {
                        throw new LoggerException(
                            "User-defined logger sink '" + assemblyClassName + "' (" + type.FullName +
                            ") does not appear to provide required constructor matching (" + typeof (Logger).FullName +
                            ", " + typeof (IConfigReaderProvider).FullName + ", " + typeof(StandardLoggerLevelMgr).FullName + ", " + typeof(string).FullName +
                            ") for logger entry " + configPrefix + ": [no exception generated]");
                    }

                    object obj = null;
                    try
                    {
                        // The string passed is ctorArg, which is the part after ';' for
                        // UserDefinedLoggerSink, or the whole Args value otherwise.
                        obj = ctor.Invoke(new object[] {this, configReaderProvider, mgr, ctorArg});
                    }
                    catch (Exception exc)
                    {
                        // ConstructorInfo.Invoke wraps exceptions thrown by the constructor in
                        // TargetInvocationException. exc.Message is therefore the generic wrapper
                        // text, and the sink's own error is in the inner exception.
                        throw new LoggerException(
                            "For logger entry " + configPrefix + ": Error creating instance of user-defined logger sink '" +
                            assemblyClassName + "' (" + type.FullName + "): " + exc.Message, exc);
                    }

                    if (obj == null)
                    {
                        throw new LoggerException(
                            "For logger entry " + configPrefix + ": Failed creating instance of user-defined logger sink '" +
                            assemblyClassName + "' (" + type.FullName + "): [no exception generated]");
                    }

                    RegisterSink((ILoggerSink) obj);
                    // ===== END User Defined sinks ======================
                }

                // Written once, after all entries are processed. ConfigInitContext is "Not
                // implemented" unless the reader overrides it.
                Log(
                    StandardLoggerLevel.ERROR_LEVEL.INFO, StandardLoggerLevel.VOLUME_LEVEL.LOW, 
                    "Initialized logger based on config context of: ", 
                    br.ConfigInitContext); 
            }
        }

        /// <summary>
        /// The assert covers this whole call, including the constructor's File.Exists and
        /// Assembly.LoadFrom on configured assembly paths.
        /// </summary>
        [FileIOPermission(SecurityAction.Assert, AllFiles =
            FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery)]
        public static StandardLogger MakeStandardLogger(Assembly assembly, IConfigReaderProvider configReaderProvider) 
        {
            // The simple assembly name, without version or culture, becomes the configuration
            // prefix. For example, "MyApp" leads to keys such as "MyApp.Logging.Sink.Count".
            string assemblyName = assembly.GetName().Name;
            StandardLoggerLevelMgr levelMgr = new StandardLoggerLevelMgr(assemblyName, configReaderProvider);
            return (new StandardLogger(assemblyName, levelMgr, configReaderProvider));
        }

        /// <summary>
        /// Same construction as the Assembly overload, but without its FileIOPermission assert, so
        /// file checks during sink loading run under the caller's permissions.
        /// </summary>
        public static StandardLogger MakeStandardLogger(string assemblyName, IConfigReaderProvider configReaderProvider)
        {
            StandardLoggerLevelMgr levelMgr = new StandardLoggerLevelMgr(assemblyName, configReaderProvider);
            return (new StandardLogger(assemblyName, levelMgr, configReaderProvider));
        }

    }
}
