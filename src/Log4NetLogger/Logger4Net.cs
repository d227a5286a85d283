/*
 * Adapts log4net to ILogger in two ways, chosen by constructor. The default constructor makes sure
 * this assembly's log4net repository is configured from the application configuration, attaches
 * each of its root appenders to a newly created repository, and keeps one static logger for later
 * calls. The id constructor builds, once per id, a repository holding only the appenders whose
 * names end with that id, and stores a logger under the id. Static dictionaries share this state
 * across instances, and GetLog picks the logger for each instance. Every level method forwards
 * unchanged to that logger, so filtering and formatting are left to log4net.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Reflection;
namespace Log4NetLogger
{
    /// <summary>
    /// Wrapper class for Log4Net
    /// </summary>
    public class Logger4Net : LoggerAbstraction.Logger.ILogger
    {
        /// <summary>
        /// Shared by every instance without an id; each run of the default constructor replaces it.
        /// </summary>
        private static ILog log;
        //added: dictionairy for several log files
        private static Dictionary<string, ILog> logLookup = new Dictionary<string, ILog>();
        /// <summary>
        /// Ids whose repository has been created, checked first because log4net rejects a second
        /// repository with an existing name; only ids with at least one matching appender get an
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, ILoggerRepository> repositories = new Dictionary<string, ILoggerRepository>();
        /// <summary>
        /// Instances built with an id read their own entry from the shared lookup; all others use
        /// the static logger.
        /// </summary>
        public ILog GetLog
        {
            get
            {
                if (!string.IsNullOrEmpty(appenderId))
                    return logLookup[appenderId];
                else
                    return log;
            }
        }
        private string appenderId = string.Empty;
        /// <summary>
        /// Dot-terminated list of appender type names, for example
        /// "RollingFileAppender.ConsoleAppender.". It starts null and each constructor appends to
        /// it, so it stays null when no appender is found.
        /// </summary>
        public string CurrentReposAppenders { get; private set; }

        /// <summary>
        /// default constructor, create dafult repository logger and add all appenders
        /// </summary>
        public Logger4Net()
        {
            Logger logger = null;
            // New repository named after the full class name, which the loop below fills with the
            // same appender objects the assembly root holds.
            var newRepos = LogManager.CreateRepository(typeof(Logger4Net).ToString()) as Hierarchy;
            var reposRoot = LogManager.GetRepository(Assembly.GetExecutingAssembly()) as Hierarchy;
            var appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Published as a global context property, so any layout can print it with
            // %property{ApplicationVersion}.
            log4net.GlobalContext.Properties["ApplicationVersion"] = appVersion;
            // A root without appenders means this assembly's repository is not configured yet, so
            // the application configuration is loaded into it; otherwise the parameterless
            // overload reloads the configuration into the calling assembly's repository.
            if (reposRoot.Root.Appenders.Count == 0)
            {
                XmlConfigurator.Configure(reposRoot);
            }
            else
            {
                log4net.Config.XmlConfigurator.Configure();
            }

            AssignAllAppenders();
            // Each root appender is attached both to the logger named after the new repository and
            // to that repository's root. ActivateOptions is then called so the appender applies
            // its current settings.
            foreach (IAppender appender in reposRoot.Root.Appenders)
            {
                logger = LogManager.GetLogger(newRepos.Name).Logger as Logger;
                logger.Parent = null;
                logger.Hierarchy = newRepos;
                logger.AddAppender(appender);
                var appenderActivator = appender as log4net.Core.IOptionHandler;
                if (appenderActivator is object)
                    appenderActivator.ActivateOptions();
                reposRoot.Configured = true;
                newRepos.Configured = true;
                // A logger without its own level is opened to All, and the root copies that level,
                // so no event is dropped at this point.
                if (logger.Level == null)
                    logger.Level = log4net.Core.Level.All;
                newRepos.Root.Level = logger.Level;
                newRepos.Root.AddAppender(appender);
            }
            // logger stays null only when the loop had nothing to iterate, so a configuration
            // without root appenders stops construction.
            if (logger is null)
                throw new Exception("[WARN] No appenders found — check log4net configuration.");
            log = LogManager.GetLogger(typeof(Logger4Net).ToString());
        }

        /// <summary>
        /// Reads only the appenders attached to the root of the calling assembly's repository;
        /// appenders on named loggers are not listed.
        /// </summary>
        private void AssignAllAppenders()
        {
            var internalRepository = LogManager.GetRepository() as Hierarchy;
            foreach (IAppender appender in internalRepository.Root.Appenders)
            {
                CurrentReposAppenders += appender.GetType().Name + ".";
            }
        }
        /// <summary>
        /// constructor to include the appenderId (name of the logging file) into the filename
        /// </summary>
        /// <param name="appenderId"></param>
        public Logger4Net(string appenderId)
        {
            Logger logger = null;
            if (!repositories.ContainsKey(appenderId))
            {
              
                var newRepos = LogManager.CreateRepository(appenderId) as Hierarchy;
                var reposRoot = LogManager.GetRepository(Assembly.GetExecutingAssembly()) as Hierarchy;
                // Configures the assembly repository from the application config when no default
                // logger has done so yet.
                if (!reposRoot.Configured)
                    XmlConfigurator.Configure(reposRoot);
                // GetAppenders returns appenders from the whole hierarchy, not only the root, so
                // appenders tied to named loggers can match too.
                foreach (IAppender appender in reposRoot.GetAppenders())
                {
                    // Case-sensitive suffix match: id "Sdk" selects appenders named "Sdk" or
                    // "FileSdk" but not "SdkFile". Several matches all join one logger, because
                    // LogManager returns the same logger for the same name.
                    if (appender.Name.EndsWith(appenderId))
                    {
                        logger = LogManager.GetLogger(newRepos.Name).Logger as Logger;
                        logger.Parent = null;
                        logger.Hierarchy = newRepos;
                        logger.AddAppender(appender);
                        var appenderActivator = appender as log4net.Core.IOptionHandler;
                        if (appenderActivator is object)
                            appenderActivator.ActivateOptions();
                        reposRoot.Configured = true;
                        newRepos.Configured = true;
                        if (logger.Level == null)
                            logger.Level = log4net.Core.Level.All;
                        newRepos.Root.Level = logger.Level;
                        newRepos.Root.AddAppender(appender);
                        // Recorded only inside a match, so an id with no matching appender gets no
                        // entry.
                        repositories[appenderId] = newRepos;
                    }
                }
            }
            // Every instance, also a second one for the same id, lists the appender type names of
            // the assembly repository, which CheckCurrentAppenders searches.
            foreach (IAppender appender in LogManager.GetRepository(Assembly.GetExecutingAssembly()).GetAppenders())
            {
                CurrentReposAppenders += appender.GetType().Name + ".";
            }
            // For a repeated id, logger is still null, but the stored repository prevents the
            // exception; only an id seen for the first time with no match fails.
            if (logger is null && !repositories.ContainsKey(appenderId))
                throw new Exception("[WARN] No matching appender found for ID " + appenderId + ".");
            // Set on every construction, so a second instance for the same id replaces the shared
            // entry that all instances with this id read.
            logLookup[appenderId] = LogManager.GetLogger(appenderId);
            this.appenderId = appenderId;

        }
        /// <summary>
        /// Takes the text after the last dot of a new appender's ToString, which for a type without
        /// its own ToString is the full type name, giving
        /// "AppenderForSdkVersionRollingFileAppender". That name is then searched as a substring of
        /// CurrentReposAppenders, which must not be null here.
        /// </summary>
        public bool CheckCurrentAppenders()
        {
            var appenderNames = new Logging.Log4Net.AppenderForSdkVersionRollingFileAppender().ToString().Split('.');
            var nameToCheck = appenderNames[appenderNames.Length - 1];
            return (CurrentReposAppenders.Contains(nameToCheck));

        }
        /// <summary>
        /// With an id, counts all appenders in the repository of that name, which must already
        /// exist. With a null or empty id, counts only the root appenders of this assembly's
        /// repository, so the two branches measure different sets.
        /// </summary>
        public static int GetAmountOfAppenders(string appenderId)
        {
            if (!String.IsNullOrEmpty(appenderId))
                return ((Hierarchy)LogManager.GetRepository(appenderId)).GetAppenders().Length;
            else
                return ((Hierarchy)LogManager.GetRepository(Assembly.GetExecutingAssembly())).Root.Appenders.Count;

        }

        /// <summary>
        /// Every level method forwards its arguments unchanged, so the logger chosen at
        /// construction and log4net's level checks decide what is written.
        /// </summary>
        public void Debug(object message)
        { GetLog.Debug(message); }

        public void Debug(object message, Exception exception)
        { GetLog.Debug(message, exception); }

        public void DebugFormat(string format, object arg0)
        { GetLog.DebugFormat(format, arg0); }

        public void DebugFormat(string format, params object[] args)
        { GetLog.DebugFormat(format, args); }

        public void DebugFormat(IFormatProvider provider, string format, params object[] args)
        { GetLog.DebugFormat(provider, format, args); }

        public void DebugFormat(string format, object arg0, object arg1)
        { GetLog.DebugFormat(format, arg0, arg1); }

        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        { GetLog.DebugFormat(format, arg0, arg1, arg2); }

        public void Error(object message)
        { GetLog.Error(message); }

        public void Error(object message, Exception exception)
        { GetLog.Error(message, exception); }

        public void ErrorFormat(string format, object arg0)
        { GetLog.ErrorFormat(format, arg0); }

        public void ErrorFormat(string format, params object[] args)
        { GetLog.ErrorFormat(format, args); }

        public void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        { GetLog.ErrorFormat(provider, format, args); }

        public void ErrorFormat(string format, object arg0, object arg1)
        { GetLog.ErrorFormat(format, arg0, arg1); }

        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        { GetLog.ErrorFormat(format, arg0, arg1, arg2); }

        public void Fatal(object message)
        { GetLog.Fatal(message); }

        public void Fatal(object message, Exception exception)
        { GetLog.Fatal(message, exception); }

        public void FatalFormat(string format, object arg0)
        { GetLog.FatalFormat(format, arg0); }

        public void FatalFormat(string format, params object[] args)
        { GetLog.FatalFormat(format, args); }

        public void FatalFormat(IFormatProvider provider, string format, params object[] args)
        { GetLog.FatalFormat(provider, format, args); }

        public void FatalFormat(string format, object arg0, object arg1)
        { GetLog.FatalFormat(format, arg0, arg1); }

        public void FatalFormat(string format, object arg0, object arg1, object arg2)
        { GetLog.FatalFormat(format, arg0, arg1, arg2); }

        public void Info(object message)
        { GetLog.Info(message); }

        public void Info(object message, Exception exception)
        { GetLog.Info(message, exception); }

        public void InfoFormat(string format, object arg0)
        { GetLog.InfoFormat(format, arg0); }

        public void InfoFormat(string format, params object[] args)
        { GetLog.InfoFormat(format, args); }

        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        { GetLog.InfoFormat(provider, format, args); }

        public void InfoFormat(string format, object arg0, object arg1)
        { GetLog.InfoFormat(format, arg0, arg1); }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        { GetLog.InfoFormat(format, arg0, arg1, arg2); }

        public void Warn(object message)
        { GetLog.Warn(message); }

        public void Warn(object message, Exception exception)
        { GetLog.Warn(message, exception); }

        public void WarnFormat(string format, object arg0)
        { GetLog.WarnFormat(format, arg0); }

        public void WarnFormat(string format, params object[] args)
        { GetLog.WarnFormat(format, args); }

        public void WarnFormat(IFormatProvider provider, string format, params object[] args)
        { GetLog.WarnFormat(provider, format, args); }

        public void WarnFormat(string format, object arg0, object arg1)
        { GetLog.WarnFormat(format, arg0, arg1); }

        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        { GetLog.WarnFormat(format, arg0, arg1, arg2); }
    }
}
