using log4net.Appender;
using log4net.Layout;
using System.IO;

namespace Logging.Log4Net
{
    public class AppenderForSdkVersionRollingFileAppender : RollingFileAppender
    {
        /// <summary>
        /// Writes the layout header only when a file is new or empty, so appending to an existing
        /// log adds no repeated header.
        /// </summary>
        protected override void OpenFile(string fileName, bool append)
        {
            // Closing a file still open from an earlier activation puts its buffered header into
            // the file before its length is checked, so reactivating does not write it twice.
            CloseFile();
            if (append && Layout is PatternLayout && System.IO.File.Exists(fileName) && new System.IO.FileInfo(fileName).Length > 0)
            {
                PatternLayout layout = (PatternLayout)Layout;
                var savedHeader = layout.Header;
                layout.Header = null;
                try
                {
                    base.OpenFile(fileName, append);
                }
                finally
                {
                    // Put back in finally so that even if opening fails, later new files still get
                    // their header.
                    layout.Header = savedHeader;
                }
            }
            else
            {
                base.OpenFile(fileName, append);
            }
        }
    }
}
