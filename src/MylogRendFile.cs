/*
 * Parses a log file of blank-line-separated entries, each with "[LogType]:", "[Exception
 * Occurred]:" and "[Stack Trace]:" lines, back into LogStruct values. Read calls ReadOne until the
 * stream ends or Release sets m_isDispose, collects entries into m_logList and then closes the
 * stream, so each instance reads its file once.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;

public class MylogRendFile
{
    StreamReader m_Stream;

    List<LogStruct> m_logList = new List<LogStruct>();

    bool m_showRepeat;

    bool m_isDispose;

    /// <summary>
    /// With showRepeat false, entries equal to one already read are skipped.
    /// </summary>
    public MylogRendFile(string file, bool showRepeat)
    {
        m_Stream = new StreamReader(file);

        m_showRepeat = showRepeat;
    }

    public void Release()
    {
        if (m_Stream != null)
        {
            m_Stream.Close();
            m_Stream = null;
        }

        m_logList.Clear();
        // After Release, GetLogList returns null.
        m_logList = null;

        m_isDispose = true;
    }

    public List<LogStruct> GetLogList()
    {
        return m_logList;
    }

    public void Read()
    {
        LogStruct log;

        if (m_Stream == null)
        {
            return;
        }

        while (!m_isDispose && ReadOne(out log))
        {
            if (m_showRepeat)
            {
                m_logList.Add(log);
            }
            else
            {
                // Contains compares struct fields by value, so a duplicate means the same type,
                // message, stack trace and callback.
                if (!m_logList.Contains(log))
                {
                    m_logList.Add(log);
                }
            }
        }

        m_Stream.Close();
        m_Stream = null;
    }

    bool ReadOne(out LogStruct oneLog)
    {
        // Fields not found stay at their defaults; the type defaults to LogType.Error, the enum's
        // zero value.
        oneLog = new LogStruct();

        // The blank lines between entries start no entry of their own.
        while (m_Stream.Peek() == '\r' || m_Stream.Peek() == '\n')
        {
            m_Stream.ReadLine();
        }

        if (m_Stream.EndOfStream)
        {
            return false;
        }

        string strLine;

        // An entry ends at its first empty line, at the end of the stream, or when Release is
        // called.
        do
        {
            strLine = m_Stream.ReadLine();

            // The substring offsets equal the marker lengths and assume the marker starts the
            // line: "[LogType]:Warning" yields "Warning", which Enum.Parse turns into
            // LogType.Warning. A failed parse is reported through LogForThread, and the entry
            // keeps its default type.
            if (strLine.Contains("[LogType]:"))
            {
                try
                {
                    string str = strLine.Substring(10);
                    str.Trim();
                    oneLog.type = (UnityEngine.LogType)System.Enum.Parse(typeof(UnityEngine.LogType), str);
                }
                catch (System.Exception ex)
                {
                    LogForThread.DebugLogException(ex);
                    LogForThread.DebugLogException(strLine, "");
                }
            }
            else if (strLine.Contains("[Exception Occurred]:"))
            {
                try
                {
                    string str = strLine.Substring(21);
                    oneLog.logString = str;
                }
                catch (System.Exception ex)
                {
                    LogForThread.DebugLogException(ex);
                    LogForThread.DebugLogException(strLine, "");
                }
            }
            else if (strLine.Contains("[Stack Trace]:"))
            {
                try
                {
                    string str = strLine.Substring(14);
                    oneLog.stackTrace = str;
                }
                catch (System.Exception ex)
                {
                    LogForThread.DebugLogException(ex);
                    LogForThread.DebugLogException(strLine, "");
                }
            }
            else if (!string.IsNullOrEmpty(strLine))
            {
                // Unmarked non-empty lines are further stack-trace lines, appended after a
                // newline.
                oneLog.stackTrace += "\n" + strLine;
            }
        } while (!m_isDispose && !(m_Stream.EndOfStream || string.IsNullOrEmpty(strLine) || strLine == "\r\n" || strLine == "\n"));

        return true;
    }

}
