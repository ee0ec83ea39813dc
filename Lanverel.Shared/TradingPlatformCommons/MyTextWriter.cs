using System.IO;
using System.Text;

namespace TradingPlatformCommons
{
    /// <summary>
    /// Hands each line written to it (e.g. through a TextWriterTraceListener) on to the loggers.
    /// </summary>
    public class MyTextWriter : TextWriter
    {
        private readonly StringBuilder m_line = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            // Serializes access to m_line, which StringBuilder does not do on its own.
            lock (m_line)
            {
                if (value == '\n')
                {
                    // TrimEnd drops the '\r' of "\r\n" endings; text with no final newline stays
                    // buffered.
                    LanverelUtility.Log(m_line.ToString().TrimEnd('\r'));
                    m_line.Clear();
                }
                else
                {
                    m_line.Append(value);
                }
            }
        }

        public override void Flush()
        {
            LanverelUtility.FlushLog();
        }
    }
}
