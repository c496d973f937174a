using System.Collections;
using System.Collections.Generic;
using System;
#if UNITY_2017 || UNITY_2018 || UNITY_2019
using UnityEngine.Networking;
#endif
using UnityEngine;

public class MyLog : MonoBehaviour
{
    // 是否调试模式
    static public bool bDebug = true;
    public bool m_debug = true;
    // 保存日志路径
    static string sDebugFilePath;
    // 历史Log最多显示条数
    static readonly int maxLogNum = 100;
    static List<LogStruct> m_logHistoryList = new List<LogStruct>();
    static Queue<LogStruct> m_logQueue = new Queue<LogStruct>();
    static bool m_collectLogMsg = false;

    void Awake()
    {
        enabled = true;

        DontDestroyOnLoad(gameObject);

        // 创建保存日志的文件夹
        sDebugFilePath = Application.persistentDataPath + "/debug";
        if (!System.IO.Directory.Exists(sDebugFilePath))
        {
            System.IO.Directory.CreateDirectory(sDebugFilePath);
        }

        bDebug = m_debug;
        m_collectLogMsg = Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer;
    }

    void Update()
    {
        if (m_logQueue.Count > 0)
        {
            LogStruct log = m_logQueue.Dequeue();

            if (log.Cabblack != null)
            {
                log.Cabblack(log.logString, log.stackTrace, log.type);
            }

            //更新历史消息
            AddLogToHistory(log);
        }
    }

    static void AddLogToHistory(LogStruct log)
    {
        if(m_logHistoryList.Count>=maxLogNum)
        {
            m_logHistoryList.RemoveAt(0);
        }
        m_logHistoryList.Add(log);
    }

    void OnEnable()
    {
        Application.RegisterLogCallback(new Application.LogCallback(HandleLog));
    }
    void OnDisable()
    {
        Application.RegisterLogCallback(null);
    }
    //Log打印回调 精确到每帧
    void HandleLog(string logString, string stackTrace, LogType type)
    {
        if(m_collectLogMsg)
        {
            if (type == LogType.Exception || type == LogType.Assert)
            {
                AddLogToQueue(logString, stackTrace, type);
            }
        }     
    }

    static void WriteToText(string l, string s, LogType t)
    {
        if(!System.IO.Directory.Exists(sDebugFilePath))
        {
            System.IO.Directory.CreateDirectory(sDebugFilePath);
        }

        string daytimeStr = "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Day.ToString();
        string LogLine = "[LogType]:" + t.ToString() +
               "\r\n[Exception Occurred]:" + l +
               "\r\n[Stack Trace]:" + s +
               "\r\n\r\n";
        switch (t)
        {
            case LogType.Assert:
                {
                    MobileTextStream.CreateFile(sDebugFilePath, "LogAssert" + daytimeStr + ".txt", LogLine, false);
                }
                break;
            case LogType.Exception:
                {
                    MobileTextStream.CreateFile(sDebugFilePath, "LogException" + daytimeStr + ".txt", LogLine, false);
                    break;
                }
            case LogType.Error:
                {
                    MobileTextStream.CreateFile(sDebugFilePath, "LogError" + daytimeStr + ".txt", LogLine, false);
                    break;
                }
            case LogType.Warning:
                {
                    MobileTextStream.CreateFile(sDebugFilePath, "LogWarning" + daytimeStr + ".txt", LogLine, false);
                    break;
                }
            case LogType.Log:
                {

                    MobileTextStream.CreateFile(sDebugFilePath, "LogLog" + daytimeStr + ".txt", LogLine, false);
                    break;
                }
            default:
                break;
        }

    }

    static void AddLogToQueue(string l, string s, LogType t)
    {
        try
        {
            LogStruct logStruct = new LogStruct(WriteToText, l, s, t);
            if(m_logQueue.Contains(logStruct))
            {
                return;
            }
            if(m_logHistoryList.Contains(logStruct))
            {
                return;
            }
            
            m_logQueue.Enqueue(logStruct);
        }
        catch (Exception)
        {
        }
    }
    public static void Log(object msg)
    {
        if(bDebug)
        {
            Debug.Log(msg);
        }
        else
        {
            if(m_collectLogMsg)
            {
                LogStruct log = new LogStruct(null, msg.ToString(), string.Empty, LogType.Log);
                AddLogToHistory(log);
            }
        }
    }
    public static void LogWarning(object msg)
    {
        if (bDebug)
        {
            Debug.LogWarning(msg);
        }
        else
        {
            if (m_collectLogMsg)
            {
                LogStruct log = new LogStruct(null, msg.ToString(), string.Empty, LogType.Warning);
                AddLogToHistory(log);
            }
        }
    }
    public static void LogError(object msg)
    {
        if (bDebug)
        {
            Debug.LogError(msg);
        }
        else
        {
            if (m_collectLogMsg)
            {
                Debug.LogError(msg);
                LogStruct log = new LogStruct(null, msg.ToString(), string.Empty, LogType.Error);
                AddLogToHistory(log);
            }
        }
    }

    public static void DebugVector3(Vector3 v)
    {
        Log("(" + v.x + "," + v.y + "," + v.z + ")");
    }

    public static void DebugLogException(Exception ex)
    {
        if (m_collectLogMsg)
        {
            AddLogToQueue(ex.Message, ex.StackTrace, LogType.Exception);
        }            
        else
        {
            LogError("[Exception Occurred]:" + ex.Message + "\r\n[Stack Trace]:" + ex.StackTrace);
        }
            
    }

    public static void DebugLogWebException(System.Net.WebException ex)
    {
    }

    public static void DebugLogException(string l, string s = "")
    {
        if (m_collectLogMsg)
        {
            AddLogToQueue(l, s, LogType.Exception);     
        }
        else
        {
            LogError("[Exception Occurred]:" + l + "\r\n[Stack Trace]:" + s);
        }
    }

    public static void DebugLog(string l)
    {
        Debug.Log(l);
    }

    public List<LogStruct> GetHistoryList()
    {
        return m_logHistoryList;
    }
   

}
