/*
 * Implements ILogger without log4net appenders: every call builds one line from a local timestamp,
 * a level word and the message, and writes it to standard output with Console.WriteLine. Format
 * variants pass their arguments to string.Format. Exception variants append only the exception's
 * Message, so stack traces and inner exceptions are not shown. INFO and WARN carry an extra space
 * so that the message starts at the same column as after the five-letter DEBUG, ERROR and FATAL.
 * The constructor's only use of log4net is a thread context property, which these writes never
 * read.
 */
using System;
namespace Log4NetLogger
{
    /// <summary>
    /// Logging class for the cashier pc
    /// </summary>
    public class ConsoleLogger : LoggerAbstraction.Logger.ILogger
    {
        /// <summary>
        /// Custom date pattern with a 24-hour clock and milliseconds after a comma; the dashes are
        /// literal, but each ':' is replaced by the current culture's time separator.
        /// </summary>
        private string pattern = "yyyy-MM-dd HH:mm:ss,fff";

        /// <summary>
        /// default constructor, adding current thread id to the thread context
        /// </summary>
        public ConsoleLogger()
        {
            // log4net thread context properties belong to the calling thread, so this records only
            // the id of the thread that builds the logger. A log4net layout using
            // %property{threadid} on that thread would show it, while this class's own output
            // ignores it.
            log4net.ThreadContext.Properties["threadid"] = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// same as in Log4Net, for testing purposes
        /// </summary>
        /// <returns></returns>
        private string GetFormattedDate()
        {
            // Local time from DateTime.Now, formatted with the current culture; it is called once
            // per message, so each line carries the moment it was written.
            return DateTime.Now.ToString(pattern);
        }

        /// <summary>
        /// A null message concatenates as empty text, giving just the timestamp and level.
        /// </summary>
        public void Debug(object message)
        { Console.WriteLine(GetFormattedDate() + " DEBUG " + message); }

        /// <summary>
        /// Only exception.Message is appended after a space; a null exception throws
        /// NullReferenceException before anything is written.
        /// </summary>
        public void Debug(object message, Exception exception)
        { Console.WriteLine(GetFormattedDate() + " DEBUG " + message + " " + exception.Message); }

        /// <summary>
        /// string.Format throws FormatException if the format names an index above 0, and then
        /// nothing is printed.
        /// </summary>
        public void DebugFormat(string format, object arg0)
        { Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, arg0)); }

        /// <summary>
        /// Receives calls with four or more arguments or an explicit array; a null array makes
        /// string.Format throw ArgumentNullException.
        /// </summary>
        public void DebugFormat(string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, args)); }

        /// <summary>
        /// The provider shapes only the formatted arguments; the timestamp in front still follows
        /// the current culture.
        /// </summary>
        public void DebugFormat(IFormatProvider provider, string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(provider, format, args)); }

        public void DebugFormat(string format, object arg0, object arg1)
        { Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, arg0, arg1)); }

        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        { Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, arg0, arg1, arg2)); }

        /// <summary>
        /// Error and Fatal go to standard output like every other level, not to the error stream.
        /// </summary>
        public void Error(object message)
        { Console.WriteLine(GetFormattedDate() + " ERROR " + message); }

        public void Error(object message, Exception exception)
        { Console.WriteLine(GetFormattedDate() + " ERROR " + message + " " + exception.Message); }

        public void ErrorFormat(string format, object arg0)
        { Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, arg0)); }

        public void ErrorFormat(string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, args)); }

        public void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(provider, format, args)); }

        public void ErrorFormat(string format, object arg0, object arg1)
        { Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, arg0, arg1)); }

        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        { Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, arg0, arg1, arg2)); }

        public void Fatal(object message)
        { Console.WriteLine(GetFormattedDate() + " FATAL " + message); }

        public void Fatal(object message, Exception exception)
        { Console.WriteLine(GetFormattedDate() + " FATAL " + message + " " + exception.Message); }

        public void FatalFormat(string format, object arg0)
        { Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, arg0)); }

        public void FatalFormat(string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, args)); }

        public void FatalFormat(IFormatProvider provider, string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(provider, format, args)); }

        public void FatalFormat(string format, object arg0, object arg1)
        { Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, arg0, arg1)); }

        public void FatalFormat(string format, object arg0, object arg1, object arg2)
        { Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, arg0, arg1, arg2)); }

        /// <summary>
        /// Two spaces after INFO pad it to the five-character width of DEBUG, ERROR and FATAL.
        /// </summary>
        public void Info(object message)
        { Console.WriteLine(GetFormattedDate() + " INFO  " + message); }

        public void Info(object message, Exception exception)
        { Console.WriteLine(GetFormattedDate() + " INFO  " + message + " " + exception.Message); }

        public void InfoFormat(string format, object arg0)
        { Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, arg0)); }

        public void InfoFormat(string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, args)); }

        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(provider, format, args)); }

        public void InfoFormat(string format, object arg0, object arg1)
        { Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, arg0, arg1)); }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        { Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, arg0, arg1, arg2)); }

        public void Warn(object message)
        { Console.WriteLine(GetFormattedDate() + " WARN  " + message); }

        public void Warn(object message, Exception exception)
        { Console.WriteLine(GetFormattedDate() + " WARN  " + message + " " + exception.Message); }

        public void WarnFormat(string format, object arg0)
        { Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, arg0)); }

        public void WarnFormat(string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, args)); }

        public void WarnFormat(IFormatProvider provider, string format, params object[] args)
        { Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(provider, format, args)); }

        public void WarnFormat(string format, object arg0, object arg1)
        { Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, arg0, arg1)); }

        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        { Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, arg0, arg1, arg2)); }
    }
}
