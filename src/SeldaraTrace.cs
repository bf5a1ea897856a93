/*
 * Formats an exception as its type, message and stack trace, or joins any values with nothing
 * between them. It appends the entry with a millisecond timestamp to BribeVio.log in the
 * application's base directory. The lock keeps writes from different threads of this process from
 * interleaving.
 */
using System;
using System.IO;
using System.Text;

namespace BribeVio
{
    /// <summary>
    /// Appends the tool's trace lines to BribeVio.log beside the program.
    /// </summary>
    class SeldaraTrace
    {
        static object oLock = new object();

        public static void Trace(string sMessage, Exception e)
        {
            Write(sMessage + ": " + e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }

        public static void Trace(params object[] arrValues)
        {
            StringBuilder sLine = new StringBuilder();
            foreach (object value in arrValues)
            {
                sLine.Append(value);
            }
            Write(sLine.ToString());
        }

        static void Write(string sLine)
        {
            lock (oLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BribeVio.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sLine + Environment.NewLine);
            }
        }
    }
}
