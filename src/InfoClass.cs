/*
 * Small data holders for the updater: MyNetworkCredential keeps a server URL, UpdateProgress
 * gathers byte totals and done counts per update kind with check and unpack progress, and
 * DownloadCallbackContainer pairs an UpdateAssetsCallback with the object passed back to it.
 */
using System;
using UnityEngine;

using Object = UnityEngine.Object;

public class MyNetworkCredential
{
    private string _httpAddress;

    public string HttpAddress { get { return _httpAddress; } }

    public MyNetworkCredential(RuntimePlatform platform, string url)
    {
        _httpAddress = url;
    }
}

public class UpdateProgress
{
    //对应 文件信息列表 总大小
    public long totalSize = 0;
    //新增加的资源 文件信息列表 总大小
    public long totalSizeNew = 0;
    //MD5数据 文件信息列表 总大小
    public long totalSizeMD5 = 0;
    //强制更新 文件信息列表 总大小
    public long totalSizeFoeceUpdate = 0;

    //已经下载的总大小
    public long doneSize = 0;
    //下载已经下载的所有新增加内容大小
    public long doneSizeNew = 0;
    //下载已经下载的所有新MD5数据大小
    public long doneSizeMD5 = 0;
    //下载已经下载的所有新强制更新数据大小
    public long doneSizeFoeceUpdate = 0;
    //当前更新列表已经完成大小
    public long doneSectionSize = 0;
    //资源对比进度
    public float checkProgress = 0;
    // 0 ~ 1
    public float compressProgress = 0;
    //当前文件名
    public string currentFilename = string.Empty;
}

public class DownloadCallbackContainer
{
    public UpdateAssetsCallback Callback;
    public object Parm;

    public DownloadCallbackContainer(UpdateAssetsCallback c, object p)
    {
        Callback = c;
        Parm = p;
    }
}
