/*
 * Holds download settings as mutable properties, by default at most 5 parallel downloads, 3
 * retries after a failure, the version check ignored, no forced stop and a timeout of -1.
 */
using System.Threading;
using UnityEngine;

public class DownloadInfo
{
    //最大的并发下载数量
    private int maxCopyDownLoadCount = 5;
    //下载最大的重试次数
    private int maxDownloadFailedRetryCount = 3;
    //是否忽略版本控制检查
    private bool ignoreVER = true;
    //强行终止更新线程，外部设置外部释放
    private bool forceStop = false;
    //超时时间
    private int _timeout = -1;

    public int MaxCopyDownLoadCount { get { return maxCopyDownLoadCount; } set { maxCopyDownLoadCount = value; } }
    public int MaxDownloadFailedRetryCount { get { return maxDownloadFailedRetryCount; } set { maxDownloadFailedRetryCount = value; } }
    public bool IgnoreVER { get { return ignoreVER; } set { ignoreVER = value; } }
    public bool ForceStop { get { return forceStop; } set { forceStop = value; } }
    public int Timeout { get{ return _timeout; } set { _timeout = value; } }
}
