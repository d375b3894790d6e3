/*
 * Appends diagnostic text to NetCA_log.log in a TrustReader folder under the common application
 * data directory. Log formats an exception into a message and hands it to LogInfo.
 */
using System;
using System.Linq;
using System.Text;

namespace BriroTor
{
    public class NetCALogger
    {
        public static string CommonApplicationDir = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "TrustReader");

        public static void LogInfo(string msg)
        {
            try
            {
                string logPath = System.IO.Path.Combine(CommonApplicationDir, "NetCA_log.log");
                // FileMode.Append creates the file if needed but not its folder; any failure is
                // swallowed, so LogInfo never throws.
                System.IO.FileStream fs = new System.IO.FileStream(logPath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                System.IO.StreamWriter m_streamWriter = new System.IO.StreamWriter(fs);
                m_streamWriter.Write(msg);
                m_streamWriter.Write("\r\n");
                m_streamWriter.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes "str:message", a line break, then the stack trace; ex must not be null, since
        /// this method has no catch.
        /// </summary>
        public static void Log(string str, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(str);
            sb.Append(":");
            sb.Append(ex.Message);
            sb.Append("\r\n");
            sb.Append(ex.StackTrace);

            string msg = sb.ToString();
            LogInfo(msg);
        }
    }
}
