/*
 * Holds one log entry's message, stack trace and type, plus the DebugMessage callback that handles
 * it.
 */
using UnityEngine;

public struct LogStruct
{
    public DebugMessage Cabblack;

    public string logString;
    public string stackTrace;

    public LogType type;

    public LogStruct(DebugMessage c, string l, string s, LogType t)
    {
        Cabblack = c;

        logString = l;
        stackTrace = s;
        type = t;
    }
}
