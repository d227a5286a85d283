/*
 * Hands out loggers: a log4net-backed logger when the log4net assembly can be found by reflection,
 * and a console logger otherwise. Calls without an appender id share one instance, either the
 * logger given to SetLogger or one created on first use. Calls with an id get a log4net logger
 * cached in loggerLookup under the id's last two characters. GetLogger holds a lock while it
 * chooses or creates a logger. The fallback path replaces a log4net instance with a console one
 * but keeps any other logger that was set earlier.
 */
using Solvomex.ECR.Terminal.Logger;
using System;
using LoggerAbstraction.Logger;
using System.Collections.Generic;

namespace Solvomex.ECR.Terminal.Logger
{
    public static class LogManager
    {
        /// <summary>
        /// The key is the last two characters of the appender id, or the whole id when it is
        /// shorter, so "Term01" and "Kasse01" share one logger.
        /// </summary>
        public static readonly Dictionary<string, ILogger> loggerLookup = new Dictionary<string, ILogger>();

        private static readonly object locker = new object();

        private static ILogger loggerInstance = null;

        /// <summary>
        /// Sets the shared instance that GetLogger returns for calls without an appender id. The
        /// fallback path keeps this instance unless it is a log4net logger.
        /// </summary>
        public static void SetLogger(ILogger logger)
        {
            if (logger != null)
            {
                loggerInstance = logger;
                return;
            }

            throw new Exception("Logger must not be null!");
        }

        public static ILogger GetLogger(string appenderId = "")
        {
            lock (locker)
            {
                if (CheckLog4NetAvailable())
                {
                    if (string.IsNullOrEmpty(appenderId))
                        return InstantiateLogger();
                    else
                        return InstantiateLoggerWithAppender(appenderId);
                }
                else
                {
                    return InstantiateFallbackLogger();
                }
            }
        }

        private static bool CheckLog4NetAvailable()
        {
            try
            {
                // Resolves the type by its assembly-qualified name. Type.GetType returns null
                // rather than throwing when the assembly is absent, and the catch covers load
                // failures.
                Type log4NetManager = Type.GetType("log4net.LogManager, log4net");
                System.Reflection.MethodInfo log4NetGetLogger = log4NetManager?.GetMethod("GetLogger", new Type[] { typeof(string) });
                return log4NetManager != null && log4NetGetLogger != null;
            }
            catch
            {
                return false;
            }
        }

        private static ILogger InstantiateLoggerWithAppender(string appenderId)
        {
            try
            {
                string key = appenderId.Length >= 2 ? appenderId.Substring(appenderId.Length - 2) : appenderId;

                if (!loggerLookup.ContainsKey(key))
                {
                    loggerLookup[key] = new Log4NetLogger.Logger4Net(appenderId);
                }

                return loggerLookup[key];
            }
            catch (Exception)
            {
                // A failed log4net construction also replaces the shared instance, so later calls
                // without an id get the console logger as well.
                loggerInstance = InstantiateFallbackLogger();
                loggerInstance.Info("log4net not available - using ConsoleLogger.");
                return loggerInstance;
            }
        }

        private static ILogger InstantiateLogger()
        {
            if (loggerInstance == null)
            {
                try
                {
                    loggerInstance = new Log4NetLogger.Logger4Net();
                }
                catch (Exception e)
                {
                    loggerInstance = InstantiateFallbackLogger();
                    loggerInstance.Error(e.Message);
                    loggerInstance.Info("log4net not available - using ConsoleLogger.");
                }
            }
            return loggerInstance;
        }

        private static ILogger InstantiateFallbackLogger()
        {
            if (loggerInstance == null || loggerInstance is Log4NetLogger.Logger4Net)
            {
                loggerInstance = new Log4NetLogger.ConsoleLogger();
            }
            return loggerInstance;
        }

        internal static int GetAppenderCount(string appenderId)
        {
            try
            {
                // Uses the same two-character suffix as the logger cache. An id shorter than two
                // characters throws here and lands in the catch, so the method returns 0.
                if (!string.IsNullOrEmpty(appenderId))
                    appenderId = appenderId.Substring(appenderId.Length - 2);

                if (CheckLog4NetAvailable())
                    return Log4NetLogger.Logger4Net.GetAmountOfAppenders(appenderId);
            }
            catch
            {
                lock (locker)
                {
                    if(loggerLookup.TryGetValue(appenderId, out var logger))
                    {
                        logger.Error("Problem encountered with retrieving appender key: " + appenderId + "!");
                    }
                }
            }
            return 0;
        }

        internal static bool CheckCurrentAppender(ILogger log)
        {
            if (loggerInstance == null)
                throw new Exception("Please init Logger first!");

            return log is Log4NetLogger.Logger4Net && ((Log4NetLogger.Logger4Net)log).CheckCurrentAppenders();
        }
    }
}
