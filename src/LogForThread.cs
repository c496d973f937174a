using System.Collections;
using System.Collections.Generic;
using System;
#if UNITY_2017 || UNITY_2018 || UNITY_2019
using UnityEngine.Networking;
#endif
using UnityEngine;

class LogForThread : MonoBehaviour
{
    static LogForThread m_instance;
    void Awake()
    {
        if (m_instance != null)
        {
            Destroy(this);
            return;
        }

        m_instance = this;       
    }

    // 记录异常
    static private Queue<LogStruct> m_logQueue = new Queue<LogStruct>();
    static int m_maxCount = 100;
    static bool m_close = true;

    void Update()
    {
        if (m_close)
        {
            return;
        }

        // Worker threads enqueue while this dequeues, so both take the queue's lock.
        lock (m_logQueue)
        {
            if (m_logQueue.Count > 0)
            {
                LogStruct log = m_logQueue.Dequeue();

                if (log.Cabblack != null)
                {
                    log.Cabblack(log.logString, log.stackTrace, log.type);
                    log.Cabblack = null;
                }
            }
        }
    }


    static void ToConsole(string l, string s, LogType t)
    {
        string LogLine = "[LogType]:" + t.ToString() +
               "\r\n[Exception Occurred]:" + l +
               "\r\n[Stack Trace]:" + s +
               "\r\n\r\n";

        switch (t)
        {
            case LogType.Assert:
                {
                    Debug.LogError(LogLine);
                }
                break;
            case LogType.Exception:
                {
                    Debug.LogError(LogLine);
                    break;
                }
            case LogType.Error:
                {
                    Debug.LogError(LogLine);
                    break;
                }
            case LogType.Warning:
                {
                    Debug.LogWarning(LogLine);
                    break;
                }
            case LogType.Log:
                {
                    Debug.Log(LogLine);
                    break;
                }
            default:
                break;
        }

    }

    static void AddLogToQueue(string l, string s, LogType t)
    {
        if (m_close)
        {
            return;
        }

        try
        {
            lock (m_logQueue)
            {
                if (m_logQueue.Count < m_maxCount)
                {
                    LogStruct logStruct = new LogStruct(ToConsole, l, s, t);

                    if (m_logQueue.Contains(logStruct))
                    {
                        return;
                    }                

                    m_logQueue.Enqueue(logStruct);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public static void Log(string msg)
    {
        if (msg == null)
        {
            AddLogToQueue("NULL", "", LogType.Log);

            return;
        }

        AddLogToQueue(msg, "", LogType.Log);
    }

    public static void LogWarning(string msg)
    {
        if (msg == null)
        {
            AddLogToQueue("NULL", "", LogType.Warning);

            return;
        }

        AddLogToQueue(msg, "", LogType.Warning);
    }

    public static void LogError(string msg)
    {
        if (msg == null)
        {
            AddLogToQueue("NULL", "", LogType.Error);

            return;
        }

        AddLogToQueue(msg, "", LogType.Error);
    }

    public static void DebugLogException(Exception ex)
    {
        AddLogToQueue(ex.Message, ex.StackTrace, LogType.Exception);
    }

    public static void DebugLogWebException(System.Net.WebException ex)
    {
        AddLogToQueue(ex.Message, ex.Status.ToString(), LogType.Exception);
    }

    public static void DebugLogException(string l, string s = "")
    {
        AddLogToQueue(l, s, LogType.Exception);
    }

    public static void SetLogActive(bool active)
    {
        if(m_instance != null)
        {
            m_close = !active;

            m_instance.enabled = active;
        }
    }
}
