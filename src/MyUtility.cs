/*
 * Holds the file extensions and names used for pack files, their index files, the version file and
 * temporary folders.
 */
using UnityEngine;

public class MyUtility
{
    //文件标记
    public const string PACK_TEXT_DECODE_EXTENSION = ".ini";
    public const string PACK_FILE_EXTENSION = ".pack";
    //版本文件名
    public const string PACK_FILE_NAME_VERSION_FILE = "/version";
    //temp 文件夹的名称
    public const string PACK_FILE_NAME_TEMP = "temp";
    //下载temp文件夹名称
    public const string PACK_FILE_NAME_DOWNLOAD_TEMP = "download.temp";
}
