/*
 * Checks the logger factory and the file appender against the log4net setup in the test
 * configuration. Per-id loggers must write only to their own file and the default logger only to
 * the shared file. A card number must reach the log only masked, and a header is written once per
 * file. An unknown id swaps in a console logger until SetLogger restores the configured one. Files
 * are read through Read while the appenders still hold them open, and checks look for a fresh GUID
 * mark so that lines from earlier runs cannot satisfy them.
 */
using System;
using System.IO;
using LoggerAbstraction.Logger;
using log4net.Layout;
using Logging.Log4Net;
using Solvomex.ECR.Terminal.Helper;
using Solvomex.ECR.Terminal.Logger;
using Solvomex.ECR.Terminal.ZVT;
using Xunit;

namespace Solvomex.ECR.Terminal.Tests
{
    /// <summary>
    /// Logging as configured in App.config (copied to testhost.dll.config): log4net for the
    /// default logger and one logger per appender id. Log files land under the test output folder.
    /// </summary>
    public class LoggingTests
    {
        /// <summary>
        /// Log files sit in a logs folder beside the test binaries, where the configured appenders
        /// are expected to write.
        /// </summary>
        private static string LogFile(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "logs", name);
        }

        /// <summary>
        /// Reads a log file while its appender may still hold it open.
        /// </summary>
        private static string Read(string name)
        {
            // ReadWrite and Delete sharing let this open succeed while the appender still has the
            // file open for writing; without them FileStream throws an IOException.
            using (FileStream stream = new FileStream(LogFile(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static int Count(string text, string part)
        {
            // Split yields one more piece than there are occurrences: "a,b,a" split on "a" gives
            // three pieces, so the count is two.
            return text.Split(new string[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void TwoTerminalsLogIntoTheirOwnFiles()
        {
            // A new mark for each run, so only lines written by this test can match.
            string mark = Guid.NewGuid().ToString("N");
            ILogger t1 = LogManager.GetLogger("T1");
            ILogger t2 = LogManager.GetLogger("T2");
            ILogger main = LogManager.GetLogger();
            Assert.IsType<Log4NetLogger.Logger4Net>(t1);
            Assert.IsType<Log4NetLogger.Logger4Net>(t2);
            Assert.IsType<Log4NetLogger.Logger4Net>(main);

            t1.Info("first terminal " + mark);
            t2.Info("second terminal " + mark);
            main.Info("default " + mark);

            string first = Read("T1.log");
            string second = Read("T2.log");
            string shared = Read("ecr-tests.log");
            Assert.Contains("first terminal " + mark, first);
            Assert.Contains("second terminal " + mark, second);
            Assert.Contains("default " + mark, shared);
            // Removing the single expected line must leave no trace of the mark, which shows the
            // message was written here once and no other logger wrote into this file.
            Assert.DoesNotContain(mark, first.Replace("first terminal " + mark, ""));
            Assert.DoesNotContain(mark, second.Replace("second terminal " + mark, ""));
            Assert.DoesNotContain(mark, shared.Replace("default " + mark, ""));
            // The library activates the configured appender a second time; the header stays single.
            Assert.StartsWith("Terminal log T1", first);
            // StartsWith alone would still pass if a repeated header appeared further down the
            // file.
            Assert.Equal(1, Count(first, "Terminal log T1"));
        }

        [Fact]
        public void ZvtCardNumberReachesTheLogOnlyMasked()
        {
            // Result code 00 and a PAN of this run (LLVAR 08), parsed with T1's DEBUG logger.
            string pan = "4" + new Random().Next(100000000, 999999999) + "001111";
            // The length byte 0D covers the 13 bytes after it: two for the result code, three for
            // the PAN tag and its F0 F8 length, and eight BCD bytes holding the sixteen digits.
            byte[] apdu = Converter.HexStringToByteArray("040F0D270022F0F8" + pan);
            // Built with id T1, the parser logs through T1's logger, so the result is read from
            // T1.log.
            new ZVTResponse("T1").Parse(apdu);

            string log = Read("T1.log");
            Assert.Contains("PAN: ************1111", log);
            // The random middle digits keep a line from an earlier run from matching.
            Assert.DoesNotContain(pan, log);
        }

        [Fact]
        public void CheckCurrentAppendersFindsTheSdkVersionAppender()
        {
            // The default logger must be the log4net one here; the fallback test below replaces it
            // and then puts it back.
            Assert.IsType<Log4NetLogger.Logger4Net>(LogManager.GetLogger());
            Assert.True(((Log4NetLogger.Logger4Net)LogManager.GetLogger("T1")).CheckCurrentAppenders());
            // A second logger for the same id, and a console logger, which is no log4net logger.
            Assert.True(new Log4NetLogger.Logger4Net("T1").CheckCurrentAppenders());
            // CheckCurrentAppender accepts any ILogger and reports false for one that is not
            // log4net.
            Assert.False(LogManager.CheckCurrentAppender(new Log4NetLogger.ConsoleLogger()));
        }

        /// <summary>
        /// Builds the appender by hand with size-based rolling, append mode and a header of HEADER
        /// plus a newline, then activates it, which opens the file.
        /// </summary>
        private static AppenderForSdkVersionRollingFileAppender OpenAppender(string path)
        {
            AppenderForSdkVersionRollingFileAppender appender = new AppenderForSdkVersionRollingFileAppender();
            appender.File = path;
            appender.AppendToFile = true;
            appender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
            PatternLayout layout = new PatternLayout("%message%newline");
            layout.Header = "HEADER" + Environment.NewLine;
            appender.Layout = layout;
            appender.ActivateOptions();
            return appender;
        }

        private static void Append(AppenderForSdkVersionRollingFileAppender appender, string message)
        {
            // The event goes straight to the appender through DoAppend, bypassing the logger
            // hierarchy.
            appender.DoAppend(new log4net.Core.LoggingEvent(typeof(LoggingTests), null, "test", log4net.Core.Level.Info, message, null));
        }

        [Fact]
        public void HeaderGoesOnlyIntoANewOrEmptyFile()
        {
            string path = LogFile("header.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Starts from an existing but empty file, which must still get the header, as a new
            // file would.
            File.WriteAllText(path, "");

            AppenderForSdkVersionRollingFileAppender first = OpenAppender(path);
            // Reactivated as Logger4Net does with the appenders it takes from the configuration.
            first.ActivateOptions();
            Append(first, "one");
            first.Close();
            // Reopened on a file that now has content, so no second header may be written.
            AppenderForSdkVersionRollingFileAppender second = OpenAppender(path);
            Append(second, "two");
            second.Close();

            string nl = Environment.NewLine;
            // One header, then both messages in the order they were appended.
            Assert.Equal("HEADER" + nl + "one" + nl + "two" + nl, File.ReadAllText(path));
        }

        [Fact]
        public void UnknownAppenderIdFallsBackToConsoleLoggerAndSetLoggerRestores()
        {
            ILogger configured = LogManager.GetLogger();
            Assert.IsType<Log4NetLogger.Logger4Net>(configured);
            try
            {
                // No appender is configured for Q9, so the factory falls back to the console
                // logger.
                ILogger fallback = LogManager.GetLogger("Q9");
                Assert.IsType<Log4NetLogger.ConsoleLogger>(fallback);
                // The fallback also replaces the shared default logger.
                Assert.Same(fallback, LogManager.GetLogger());
                // SetLogger refuses null with a plain Exception, and the fallback stays in place.
                Assert.Throws<Exception>(() => LogManager.SetLogger(null));
            }
            finally
            {
                // Restored in finally because the default logger is static and later tests expect
                // the log4net one.
                LogManager.SetLogger(configured);
            }
            Assert.Same(configured, LogManager.GetLogger());
        }
    }
}
