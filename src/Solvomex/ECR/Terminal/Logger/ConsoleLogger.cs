using System;
using LoggerAbstraction.Logger;

namespace Solvomex.ECR.Terminal.Logger
{
    /// <summary>
    /// This class is used to print log information to the console. 
    /// 
    /// This class should be used for debugging purposes / non operational systems.
    /// 
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        // define the format of timestamp
        private string pattern = "yyyy-MM-dd HH:mm:ss,fff";

        /// <summary>
        /// This method returns a formatted string with the current date and time.
        /// </summary>
        /// <returns></returns>
        private string GetFormattedDate()
        {
            // format the current time as defined above
            return DateTime.Now.ToString(pattern);
        }

        #region DEBUG
        /// <summary>
        /// Log a message with the DEBUG level.
        /// </summary>
        /// <param name="message"></param>
        public void Debug(object message)
        {
            // Concatenating a null message yields an empty string, so the line still prints with
            // the timestamp and level tag. A non-string object is written through its ToString().
            Console.WriteLine(GetFormattedDate() + " DEBUG " + message);
        }

        /// <summary>
        /// Log a message and exception with the  DEBUG level. 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Debug(object message, Exception exception)
        {
            // The exception must not be null, because its Message is read directly. Only the
            // message text is written, so the stack trace and inner exceptions do not appear in
            // the output.
            Console.WriteLine(GetFormattedDate() + " DEBUG " + message + " " + exception.Message);
        }

        /// <summary>
        /// Log a formatted message string with the DEBUG level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        public void DebugFormat(string format, object arg0)
        {
            // string.Format throws ArgumentNullException when format is null and FormatException
            // when a placeholder index is higher than the number of arguments given, for example
            // "{1}" with only arg0. That exception reaches the caller and nothing is printed.
            Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, arg0));
        }

        /// <summary>
        /// Log a formatted message string with the  DEBUG level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void DebugFormat(string format, params object[] args)
        {
            // A params call with no arguments passes an empty array, which is fine as long as the
            // format has no placeholders. Passing a null array explicitly makes string.Format
            // throw.
            Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, args));
        }

        /// <summary>
        /// Log a message string with a format with the defined DEBUG level.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void DebugFormat(IFormatProvider provider, string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(provider, format, args));
        }

        /// <summary>
        /// Log a message string with the DEBUG level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        public void DebugFormat(string format, object arg0, object arg1)
        {
            // The two- and three-argument overloads follow the same rules as the one-argument
            // form. A placeholder beyond the supplied arguments throws FormatException before
            // anything is written.
            Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, arg0, arg1));
        }

        /// <summary>
        /// Log a message string with the DEBUG level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        public void DebugFormat(string format, object arg0, object arg1, object arg2)
        {
            // Every DEBUG line has the layout "yyyy-MM-dd HH:mm:ss,fff DEBUG text". The timestamp
            // is always 23 characters, with a comma before the three millisecond digits.
            Console.WriteLine(GetFormattedDate() + " DEBUG " + string.Format(format, arg0, arg1, arg2));
        }
        #endregion

        #region ERROR

        /// <summary>
        /// Log a message with the ERROR level.
        /// </summary>
        /// <param name="message"></param>
        public void Error(object message)
        {
            // The timestamp is taken from DateTime.Now on every call, so it is local time and will
            // jump when the clock or daylight saving changes. Each call writes one whole line, so
            // lines from different threads do not mix within a line.
            Console.WriteLine(GetFormattedDate() + " ERROR " + message);
        }

        /// <summary>
        /// Log a message and exception with the ERROR level.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Error(object message, Exception exception)
        {
            // The same rule as the DEBUG overload applies here: exception must not be null, and
            // only its Message is appended after a single space.
            Console.WriteLine(GetFormattedDate() + " ERROR " + message + " " + exception.Message);
        }

        /// <summary>
        /// Log a message string with the format with ERROR level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        public void ErrorFormat(string format, object arg0)
        {
            // A format error throws FormatException to the caller instead of being written as an
            // ERROR line.
            Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, arg0));
        }

        /// <summary>
        /// Log a message string with the format with ERROR level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ErrorFormat(string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, args));
        }

        /// <summary>
        /// Log a message string with the ERROR level.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(provider, format, args));
        }

        /// <summary>
        /// Log a message string with the ERROR level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        public void ErrorFormat(string format, object arg0, object arg1)
        {
            Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, arg0, arg1));
        }

        /// <summary>
        /// Log a message string with the ERROR level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        public void ErrorFormat(string format, object arg0, object arg1, object arg2)
        {
            Console.WriteLine(GetFormattedDate() + " ERROR " + string.Format(format, arg0, arg1, arg2));
        }
        #endregion


        #region FATAL

        /// <summary>
        /// Log a message with the FATAL level.
        /// </summary>
        /// <param name="message"></param>
        public void Fatal(object message)
        {
            Console.WriteLine(GetFormattedDate() + " FATAL " + message);
        }

        /// <summary>
        /// Log a message and exception with the  FATAL level. 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Fatal(object message, Exception exception)
        {
            // exception must not be null, and only exception.Message follows the message text.
            Console.WriteLine(GetFormattedDate() + " FATAL " + message + " " + exception.Message);
        }

        /// <summary>
        /// Log a message string with the format with FATAL level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        public void FatalFormat(string format, object arg0)
        {
            // A malformed format throws here and no FATAL line is written.
            Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, arg0));
        }

        /// <summary>
        /// Log a message string with the format with FATAL level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void FatalFormat(string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, args));
        }

        /// <summary>
        /// Log a message string with the FATAL level.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void FatalFormat(IFormatProvider provider, string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(provider, format, args));
        }

        /// <summary>
        /// Log a message string with the FATAL level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        public void FatalFormat(string format, object arg0, object arg1)
        {
            Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, arg0, arg1));
        }

        /// <summary>
        /// Log a message string with the FATAL level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        public void FatalFormat(string format, object arg0, object arg1, object arg2)
        {
            Console.WriteLine(GetFormattedDate() + " FATAL " + string.Format(format, arg0, arg1, arg2));
        }
        #endregion

        #region INFO

        /// <summary>
        /// Log a message  with the INFO  level.
        /// </summary>
        /// <param name="message"></param>
        public void Info(object message)
        {
            // INFO is followed by two spaces so that the message starts in the same column as
            // after the five-letter DEBUG, ERROR and FATAL tags; keep this padding if the level
            // names change.
            Console.WriteLine(GetFormattedDate() + " INFO  " + message);
        }

        /// <summary>
        /// Log a message and exception with the INFO level.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Info(object message, Exception exception)
        {
            // exception must not be null, and the two-space INFO padding is kept in this form too.
            Console.WriteLine(GetFormattedDate() + " INFO  " + message + " " + exception.Message);
        }

        /// <summary>
        /// Log a message string with the format with the INFO level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        public void InfoFormat(string format, object arg0)
        {
            Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, arg0));
        }

        /// <summary>
        /// Log a message string with the format with the INFO level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void InfoFormat(string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, args));
        }

        /// <summary>
        /// Log a message string with the INFO level.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(provider, format, args));
        }

        /// <summary>
        /// Log a message string with the INFO level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        public void InfoFormat(string format, object arg0, object arg1)
        {
            Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, arg0, arg1));
        }
        /// <summary>
        /// Log a message string with the INFO level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
            Console.WriteLine(GetFormattedDate() + " INFO  " + string.Format(format, arg0, arg1, arg2));
        }
        #endregion

        #region WARN

        /// <summary>
        /// Log a message with the WARN level.
        /// </summary>
        /// <param name="message"></param>
        public void Warn(object message)
        {
            // WARN has the same extra space as INFO, which keeps every level tag five characters
            // wide plus one separator.
            Console.WriteLine(GetFormattedDate() + " WARN  " + message);
        }

        /// <summary>
        /// Log a message or exception with the WARN level.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Warn(object message, Exception exception)
        {
            // exception must not be null, and only its Message is logged after the message.
            Console.WriteLine(GetFormattedDate() + " WARN  " + message + " " + exception.Message);
        }

        /// <summary>
        /// Log a message string with the format of with the WARN level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        public void WarnFormat(string format, object arg0)
        {
            // Literal braces in format must be doubled, as in "{{" and "}}", or string.Format
            // throws FormatException.
            Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, arg0));
        }

        /// <summary>
        /// Log a message string with the format of with the WARN level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void WarnFormat(string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, args));
        }

        /// <summary>
        /// Log a message string with the format with the WARN level.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void WarnFormat(IFormatProvider provider, string format, params object[] args)
        {
            Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(provider, format, args));
        }

        /// <summary>
        /// Log a message string with the format of with the WARN level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        public void WarnFormat(string format, object arg0, object arg1)
        {
            Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, arg0, arg1));
        }

        /// <summary>
        /// Log a message string with the format of with the WARN level.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        public void WarnFormat(string format, object arg0, object arg1, object arg2)
        {
            Console.WriteLine(GetFormattedDate() + " WARN  " + string.Format(format, arg0, arg1, arg2));
        }
        #endregion
    }
}
