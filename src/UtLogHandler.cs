using System;
using System.IO;
using DRAVALIN.CommonUtility;

namespace DRAVALIN.Diagnostics
{
    public enum LOG_TYPE
    {
        WARNING
    }

    /// <summary>
    /// Appends each entry as one line (time, type, message) to UTSG.log beside the program. The
    /// serial reader thread logs too, so writes are serialised.
    /// </summary>
    public class UtLogHandler
    {
        private static readonly UtLogHandler m_Instance = new UtLogHandler();
        private readonly object m_Lock = new object();
        private readonly string m_FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UTSG.log");

        private UtLogHandler()
        {
        }

        public static UtLogHandler Instance()
        {
            return m_Instance;
        }

        public void HandleWarning(UtException aException, object aSource)
        {
            this.HandleLog(LOG_TYPE.WARNING, aException, aSource);
        }

        public void HandleLog(LOG_TYPE aType, UtException aException, object aSource)
        {
            // A message of several lines (a stack trace) is folded into one.
            string strLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + aType + "\t"
                + aException.Message.Replace("\r", "").Replace("\n", " ");
            lock (m_Lock)
            {
                File.AppendAllText(m_FileName, strLine + Environment.NewLine);
            }
        }
    }
}
