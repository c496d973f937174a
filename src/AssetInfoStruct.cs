using System;
using System.IO;

/// <summary>
/// One pack to fetch: where it comes from, where it is saved and what version.ini says of it.
/// </summary>
public class AssetInfoStruct
{
    public string assetName;
    public string md5Code;
    public string saveDirect;
    public string localPath;
    public string downloadUrl;
    public long packSize;
    public long decodeSize;

    public AssetInfoStruct(string assetName, string md5Code, string saveDirect, string localPath, string downloadUrl, long packSize, long decodeSize)
    {
        this.assetName = assetName;
        this.md5Code = md5Code;
        this.saveDirect = saveDirect;
        this.localPath = localPath;
        this.downloadUrl = downloadUrl;
        this.packSize = packSize;
        this.decodeSize = decodeSize;
    }

    //删除下载的包
    public void Deleted()
    {
        try
        {
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }
    }
}
