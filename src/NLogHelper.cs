/*
 * Builds NLog loggers over one shared configuration that is read lazily from an XML file.
 * XmlConfig tries the copy in the user's application-data settings folder first, then the copy
 * beside the executing assembly, and yields null if neither loads; both logger methods then use an
 * empty configuration instead. CreateOrGetLogger only opens a logger on that configuration.
 * CreateOrGetMultiLogger first adds a file target and a rule for each identifier, cloned from a
 * base target and base rule when these exist. GetPath finds such a target by the logger's name and
 * renders its current file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace Jaltelio.Common.Utils.Logging
{
    [Serializable]
    public static class NLogHelper
    {
        /// <summary>
        /// File name for config
        /// </summary>        
        private const string CurrentConfigFile = "NlogConfig.xml";

        /// <summary>
        /// Directory for config
        /// </summary>        
        private static readonly string CurrentConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Genesis\\");

        /// <summary>
        /// Configuration the loggers use when no config file loads
        /// </summary>
        private static readonly LoggingConfiguration FallbackConfig = new LoggingConfiguration();

        /// <summary>
        /// File path for config
        /// </summary>
        public static string GetCurrentApplicationFolder()
        {
            // Joins the config file name to the directory of the executing assembly, so the result
            // is a file path.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), CurrentConfigFile);
        }

        /// <summary>
        /// File path for config
        /// </summary>
        public static string GetApplicationDataPath()
        {
            // Joins the config file name to the settings folder under the user's application-data
            // directory; the Lazy loader checks this path first.
            return Path.Combine(CurrentConfigDir, CurrentConfigFile);
        }

        /// <summary>
        /// Instantiate static object
        /// </summary>
        public static readonly Lazy<XmlLoggingConfiguration> XmlConfig = new Lazy<XmlLoggingConfiguration>(() =>
        {
            //Trying to load configuration
            try
            {
                // The settings-folder copy wins over the program-folder copy; a file that exists
                // but fails to parse (NLog does not throw by default, it reports that the load
                // did not succeed) falls through to the next location.
                if (File.Exists(GetApplicationDataPath()))
                {
                    // Any exception thrown while reading this file is swallowed below, so loading
                    // goes on with the program-folder copy.
                    XmlLoggingConfiguration config = new XmlLoggingConfiguration(GetApplicationDataPath());
                    if (config.InitializeSucceeded == true)
                    {
                        return config;
                    }
                }
            }
            catch (Exception) { }

            try
            {
                // The same checks run for the copy beside the assembly; if both fail,
                // XmlConfig.Value stays null for the whole process, because Lazy caches its
                // result.
                if (File.Exists(GetCurrentApplicationFolder()))
                {
                    XmlLoggingConfiguration config = new XmlLoggingConfiguration(GetCurrentApplicationFolder());
                    if (config.InitializeSucceeded == true)
                    {
                        return config;
                    }
                }
            }
            catch (Exception) { }

            // Null when neither file loads; the loggers then use FallbackConfig.
            return null;
        });

        /// <summary>
        /// Get the path of a NLog logger file
        /// </summary>
        /// <returns>Logger Path</returns>
        public static string GetPath(ILogger logger)
        {
            string path = "";
            // The target is looked up by the logger's own name, which fits the targets
            // CreateOrGetMultiLogger registers, since there the target and the logger share the
            // ident.
            Target target = logger.Factory.Configuration.FindTargetByName(logger.Name);
          
            if (target != null)
            {
                // Only one buffering layer is unwrapped, which matches the single wrapper
                // CreateOrGetMultiLogger may add around a file target.
                if (target is BufferingTargetWrapper wrapper) 
                {
                    target = wrapper.WrappedTarget;
                }
                if (target is FileTarget fileTarget)
                {

                    // Rendering against an event stamped now resolves the time-based parts of the
                    // file name layout to current values, so a daily name gives today's file.
                    LogEventInfo lei = new LogEventInfo { TimeStamp = DateTime.Now };
                    path = fileTarget.FileName.Render(lei);
                }
            }
            return path;
        }

        /// <summary>
        /// This function creates a logger instance for a MachineMonitor module with the corresponding parameters. If the 
        /// logger exists, it connects with the current logger. 
        /// </summary>
        /// <returns>Logger object</returns>
        public static ILogger CreateOrGetLogger(string name)
        {
            // Each call builds a new LogFactory over the shared configuration object; the name is
            // not checked against existing rules, so its output depends only on the rules already
            // in that configuration.
            LogFactory fac = new LogFactory(XmlConfig.Value ?? FallbackConfig);
            return fac.GetLogger(name);
        }

        /// <summary>
        /// Adds a file target and a logging rule for the identifier to the shared configuration,
        /// then returns a logger with that name. A second call with the same ident finds both and
        /// only creates the logger. Example with the defaults and ident "3": both base names become
        /// "MeterBase", and if that target is missing the file is Meter_Slot3.log in the fixed
        /// folder on drive C.
        /// </summary>
        public static ILogger CreateOrGetMultiLogger(string ident,
         string identText = "Slot", string type="Meter", string baseTarget = null, string baseRule=null )
        {
            // A null ident becomes an empty name; the logger, the target and the rule pattern all
            // use this same string.
            string loggerName = (ident ?? "");
            string loggerRuleName = (ident ?? "");
            // Targets and rules are added to this shared object itself, so they stay in place for
            // every later call.
            LoggingConfiguration config = XmlConfig.Value ?? FallbackConfig;

            //If we add a new logger with parameters that don't exist yet
            if (config.FindTargetByName(loggerName) == null
           || !config.LoggingRules.Any(a => a.LoggerNamePattern.Equals(loggerRuleName)))
            {
                //Because now we can choose this, we add this if clausule, falling back to 
                //Meter default
                if (baseTarget == null || baseTarget == string.Empty)
                {
                    // Null or empty base names default from type, e.g. type "Meter" gives
                    // "MeterBase" for both the target and the rule.
                    baseTarget = type+ "Base";
                }

                if (baseRule == null || baseRule == string.Empty)
                {
                    baseRule = type + "Base";
                }


                //Rules section
                BufferingTargetWrapper bTarget = null;
                FileTarget auxTarget;
                // Without a base target, the file name is built from type, identText and ident,
                // and every other file setting keeps its default.
                if (config.FindTargetByName( baseTarget) == null)
                {
                    //create log file target with file name
                    auxTarget = new FileTarget(loggerName)
                    {
                        FileName = @"C:\GenesisLog\" + type + "_" + identText + ident + ".log"
                    };
                }
                else
                {
                    auxTarget = new FileTarget(loggerName);
                    Target target = config.FindTargetByName(baseTarget);

                    // A buffered base yields a new wrapper with the same timeout and buffer
                    // settings, named like the file target, and the copying goes on from the inner
                    // target.
                    if (target is BufferingTargetWrapper wrapped)
                    {
                        bTarget = new BufferingTargetWrapper(loggerName, auxTarget);
                        bTarget.SlidingTimeout = wrapped.SlidingTimeout;
                        bTarget.OptimizeBufferReuse = wrapped.OptimizeBufferReuse;
                        bTarget.FlushTimeout = wrapped.FlushTimeout;
                        bTarget.BufferSize = wrapped.BufferSize;
                        target = wrapped.WrappedTarget;
                    }
                    // The base file name acts as a template: quotes are stripped from its text
                    // form and BASE is replaced by identText plus the ident without LedRawData, so
                    // 'logs/BASE.log' with ident LedRawData3 and identText Slot becomes
                    // logs/Slot3.log.
                    if (target is FileTarget fileTarget)
                    {
                        ((FileTarget)auxTarget).FileName = fileTarget.FileName.ToString().Replace("'", "").Replace("BASE", identText + loggerName.Replace("LedRawData", ""));
                        // The archive name is templated only when the base has one; all the
                        // remaining file settings are copied across unchanged.
                        if (fileTarget.ArchiveFileName != null)
                        {
                            ((FileTarget)auxTarget).ArchiveFileName = fileTarget.ArchiveFileName.ToString().Replace("'", "").Replace("BASE", identText + loggerName.Replace("LedRawData", ""));
                        }
                        ((FileTarget)auxTarget).ArchiveAboveSize = fileTarget.ArchiveAboveSize;
                        ((FileTarget)auxTarget).ArchiveDateFormat = fileTarget.ArchiveDateFormat;
                        ((FileTarget)auxTarget).ArchiveEvery = fileTarget.ArchiveEvery;
                        ((FileTarget)auxTarget).ArchiveFileKind = fileTarget.ArchiveFileKind;
                        ((FileTarget)auxTarget).ArchiveNumbering = fileTarget.ArchiveNumbering;
                        ((FileTarget)auxTarget).ArchiveOldFileOnStartup = fileTarget.ArchiveOldFileOnStartup;
                        ((FileTarget)auxTarget).AutoFlush = fileTarget.AutoFlush;
                        ((FileTarget)auxTarget).BufferSize = fileTarget.BufferSize;
                        ((FileTarget)auxTarget).CleanupFileName = fileTarget.CleanupFileName;
                        ((FileTarget)auxTarget).ConcurrentWriteAttemptDelay = fileTarget.ConcurrentWriteAttemptDelay;
                        ((FileTarget)auxTarget).ConcurrentWriteAttempts = fileTarget.ConcurrentWriteAttempts;
                        ((FileTarget)auxTarget).ConcurrentWrites = fileTarget.ConcurrentWrites;
                        ((FileTarget)auxTarget).CreateDirs = fileTarget.CreateDirs;
                        ((FileTarget)auxTarget).DeleteOldFileOnStartup = fileTarget.DeleteOldFileOnStartup;
                        ((FileTarget)auxTarget).DiscardAll = fileTarget.DiscardAll;
                        ((FileTarget)auxTarget).EnableArchiveFileCompression = fileTarget.EnableArchiveFileCompression;
                        ((FileTarget)auxTarget).EnableFileDelete = fileTarget.EnableFileDelete;
                        ((FileTarget)auxTarget).Encoding = fileTarget.Encoding;
                        ((FileTarget)auxTarget).FileAttributes = fileTarget.FileAttributes;
                        ((FileTarget)auxTarget).FileNameKind = fileTarget.FileNameKind;
                        ((FileTarget)auxTarget).Footer = fileTarget.Footer;
                        ((FileTarget)auxTarget).ForceManaged = fileTarget.ForceManaged;
                        ((FileTarget)auxTarget).ForceMutexConcurrentWrites = fileTarget.ForceMutexConcurrentWrites;
                        ((FileTarget)auxTarget).Header = fileTarget.Header;
                        ((FileTarget)auxTarget).KeepFileOpen = fileTarget.KeepFileOpen;
                        ((FileTarget)auxTarget).Layout = fileTarget.Layout;
                        ((FileTarget)auxTarget).LineEnding = fileTarget.LineEnding;
                        ((FileTarget)auxTarget).MaxArchiveFiles = fileTarget.MaxArchiveFiles;
                        ((FileTarget)auxTarget).NetworkWrites = fileTarget.NetworkWrites;
                        ((FileTarget)auxTarget).OpenFileCacheSize = fileTarget.OpenFileCacheSize;
                        ((FileTarget)auxTarget).OpenFileCacheTimeout = fileTarget.OpenFileCacheTimeout;
                        ((FileTarget)auxTarget).OptimizeBufferReuse = fileTarget.OptimizeBufferReuse;
                        ((FileTarget)auxTarget).ReplaceFileContentsOnEachWrite = fileTarget.ReplaceFileContentsOnEachWrite;
                        ((FileTarget)auxTarget).WriteFooterOnArchivingOnly = fileTarget.WriteFooterOnArchivingOnly;
                    }
                }
                // The registered target is the wrapper when one was made, otherwise the bare file
                // target, and the rule must point at that same object.
                Target myTarget = auxTarget;

                //add the file target first to NLog
                if (bTarget!=null)
                {
                    // Only the wrapper is registered, so FindTargetByName on the ident returns the
                    // wrapper, which GetPath unwraps.
                    config.AddTarget(bTarget.Name, bTarget);
                    myTarget = bTarget;
                }
                else
                {
                    config.AddTarget(auxTarget.Name, auxTarget);
                }

                //add logging rule for this file target
                var baseRuleInfo = config.LoggingRules.FirstOrDefault(f => f.LoggerNamePattern.Equals(baseRule));
                LoggingRule lRule;
                // The rule matches the ident exactly as its logger name pattern; with no base rule
                // it logs Debug and every level above it.
                if (baseRuleInfo == null)
                {
                    lRule = new LoggingRule(loggerRuleName, LogLevel.Debug, myTarget);
                }
                else
                {
                    // Takes the lowest level the base rule enables and enables that level and
                    // every level above it for the new rule.
                    lRule = new LoggingRule(loggerRuleName,
                        baseRuleInfo.Levels.Min(),
                        myTarget);
                }

                // The existence check at the top finds this appended rule on the next call with
                // the same ident.
                config.LoggingRules.Add(lRule);
 

            }
            LogFactory fac = new LogFactory(config);
            return fac.GetLogger(loggerRuleName);
        }
    }
}
