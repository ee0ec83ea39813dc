using System;
using System.IO;
using System.Text;
using System.Threading;

namespace TradingPlatformCommons
{
    /// <summary>
    /// The text log of one module: a file named filePrefix + creation time, written by any thread and flushed
    /// every flushMilliseconds. Past limitKB (-1: no limit) it writes "Log Full" and drops the later lines.
    /// </summary>
    public class ModuleTextFileLog
    {
        private readonly StreamWriter m_writer;
        private readonly int m_limitKB;
        private readonly bool m_logTime;
        private readonly Timer m_flushTimer;
        private long m_length;

        public ModuleTextFileLog(string directory, string filePrefix, int limitKB, bool logTime, string fileTimeFormat, int flushMilliseconds)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, filePrefix + DateTime.Now.ToString(fileTimeFormat) + ".txt");
            // Append mode, so a reopened name with the same timestamp continues the file.
            // ReadWrite sharing lets others read it while it is open.
            m_writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
            m_limitKB = limitKB;
            m_logTime = logTime;
            // The field keeps the timer from being collected. The first flush comes after
            // flushMilliseconds.
            m_flushTimer = new Timer(o => Flush(), null, flushMilliseconds, flushMilliseconds);
        }

        public void LogText(string text)
        {
            lock (m_writer)
            {
                if (m_limitKB >= 0 && m_length >= m_limitKB * 1024L)
                {
                    return;
                }
                string line = m_logTime ? DateTime.Now.ToString("HH:mm:ss.fff ") + text : text;
                // Counts UTF-8 bytes plus one per line ending, so the size is approximate. With
                // limitKB 1, the line that crosses 1024 bytes is still written. "Log Full" follows
                // once, and later lines are dropped.
                m_length += Encoding.UTF8.GetByteCount(line) + 1;
                m_writer.WriteLine(line);
                if (m_limitKB >= 0 && m_length >= m_limitKB * 1024L)
                {
                    m_writer.WriteLine("Log Full");
                }
            }
        }

        public void Flush()
        {
            lock (m_writer)
            {
                m_writer.Flush();
            }
        }
    }
}
