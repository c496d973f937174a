/*
 * Downloads one asset pack to a local file and unpacks its entries. The pack file starts with a
 * 16-byte MD5 code and 4 bytes that this class skips, since it takes the index length from
 * packInfo.decodeSize instead. Next comes a text index of that length listing entry paths and
 * sizes, then the packed data. The constructor checks the MD5 header of any existing local file to
 * decide whether to resume it. Down must succeed before CompressFile: Down checks the remote MD5
 * header and then downloads, and CompressFile reads the index, places entries under the save
 * directory and unpacks them. Fresh and DownloadSize read the byte counters that Down updates, and
 * an MD5 mismatch during unpacking resets the download state so the next Down starts over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using UnityEngine;

public class AssetPackDownloadTaskEx : IDisposable
{
    /// <summary>
    /// 标记数据 未下载 正在下载 未完成下载
    /// </summary>
    private int m_decodeSize;
    private long m_totalSize;
    private long m_downloadedSize;
    /// <summary>
    /// Bytes received by the transfer in progress; HttpDownloadSynchro writes it by ref during
    /// Down, which then adds it to m_downloadedSize and zeroes it.
    /// </summary>
    private long m_tempDownloadedSize;
    private int m_outtime;
    private int m_fileCount;
    private int m_compressCount;
    /// <summary>
    /// Lowercase hex of the first 16 bytes of an existing local file; it stays empty when there is
    /// no file or the file is 20 bytes or shorter.
    /// </summary>
    private string m_localMD5Code;
    private eAssetTaskType m_taskType;
    private bool m_isDownCompleted;
    private bool m_isCompressCompleted;
    /// <summary>
    /// Set only after the remote MD5 header has matched once; ReDown leaves it set, so a redownload
    /// skips the remote check.
    /// </summary>
    private bool m_isProvingRemoteMD5CodeCompleted;
    /// <summary>
    /// True when the next download should continue the existing local file instead of starting it
    /// afresh.
    /// </summary>
    private bool m_append;
    private bool m_disposed;
    public string PackName { get { return m_pack.assetName; } }
    public long TotalSize { get { return m_totalSize; } }
    public long DownloadSize { get { return m_downloadedSize + m_tempDownloadedSize; } }
    public bool IsCompleted { get { return m_isDownCompleted && m_isCompressCompleted; } }
    public List<string> WriteFileList { get { return m_writeFileList; } }

    public eAssetTaskType TaskType { get { return m_taskType; } set { m_taskType = value; } }
    /// <summary>
    /// A forced update unpacks every entry and ignores the ignore list, except for the pack named
    /// AssetPackManagerEx.FIRST_PACK.
    /// </summary>
    public bool Override { get { return m_taskType == eAssetTaskType.FoeceUpdate && !PackName.Equals(AssetPackManagerEx.FIRST_PACK); } }
    public int FileCount { get { return m_fileCount; } }
    public int CompressCount { get { return m_compressCount; } }

    /// <summary>
    /// 数据
    /// </summary>

    private AssetInfoStruct m_pack;
    /// <summary>
    /// Index keys of the entries that were not ignored by CompressFile; cleared when CompressFile
    /// fails or the pack is deleted.
    /// </summary>
    private List<string> m_writeFileList = new List<string>();
    private TextConfigContainerEx m_decode;
    private AssetInfoEx m_packInfo;

    /// <summary>
    /// 存储压缩包的 MD5 16
    /// 存储解压需要字节的长度 4
    /// </summary>
    private static int MD5_CODE_LENGTH = 16;
    private static int DECODE_SIZE_LENGTH = 4;

    public AssetPackDownloadTaskEx(int timeOut, AssetInfoStruct packInfo)
    {
        m_fileCount = 0;
        m_compressCount = 0;
        m_pack = packInfo;
        m_outtime = timeOut;
        m_localMD5Code = string.Empty;
        m_isDownCompleted = false;
        m_isCompressCompleted = false;
        m_isProvingRemoteMD5CodeCompleted = false;
        m_decode = null;
        m_decodeSize = (int)packInfo.decodeSize;
        // Example: packSize 1000 and decodeSize 200 give 1000 + 200 + 16 + 4 = 1220.
        m_totalSize = packInfo.packSize + packInfo.decodeSize + MD5_CODE_LENGTH + DECODE_SIZE_LENGTH;
        m_downloadedSize = 0;
        m_append = false;

        m_packInfo = new AssetInfoEx(m_pack.downloadUrl, m_pack.localPath, m_totalSize, false, false);

        try
        {
            if (File.Exists(packInfo.localPath))
            {
                FileStream fs = new FileStream(packInfo.localPath, FileMode.Open, FileAccess.Read);
                // Files of 20 bytes or fewer are not read, so m_append stays false and the
                // download starts from zero.
                if (fs.Length > (MD5_CODE_LENGTH + DECODE_SIZE_LENGTH))
                {
                    //读取本地文件存储的 MD5 code
                    byte[] md5Bytes = new byte[MD5_CODE_LENGTH];
                    int readCount = fs.Read(md5Bytes, 0, MD5_CODE_LENGTH);
                    for (int i = 0; i < readCount; i++)
                    {
                        m_localMD5Code += md5Bytes[i].ToString("x2");
                    }

                    //MD5 code 相等数据才有效
                    m_append = m_localMD5Code.Equals(m_pack.md5Code);

                    if (m_append)
                    {
                        // The whole existing length, header included, counts as downloaded, which
                        // agrees with m_totalSize also counting the 20 header bytes.
                        m_downloadedSize = fs.Length;
                    }
                }

                fs.Dispose();
                fs.Close();
                fs = null;
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }
    }

    ~AssetPackDownloadTaskEx()
    {
        Dispose(false);
    }

    /// <summary>
    /// Polled for progress: while downloading, takes the size written so far from the pack's open
    /// stream, less the in-flight bytes that DownloadSize adds to it.
    /// </summary>
    public void Fresh()
    {
        try
        {
            if (!m_isDownCompleted && m_packInfo != null && m_packInfo.HasStream())
            {
                m_downloadedSize = m_packInfo.WriteSize() - m_tempDownloadedSize;
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }
    }

    public bool Down()
    {
        if (m_isDownCompleted)
        {
            return m_isDownCompleted;
        }

        bool ret = false;

        // Down fails without downloading until the first 16 bytes at the download URL match the
        // pack's MD5 code.
        if (!ProvingRemoteMD5Code(m_localMD5Code))
        {
            return false;
        }

        Thread.Sleep(500);

        using (HttpDownloadSynchro syncHttpDownload = new HttpDownloadSynchro(m_outtime))
        {
            try
            {
                // The first attempt uses the resume decision from the constructor; m_append is
                // then forced true so a retry after a partial transfer continues the bytes already
                // written.
                bool appendCache = m_append;
                m_append = true;

                ret = syncHttpDownload.DownloadAssetInfo(m_packInfo, appendCache, ref m_tempDownloadedSize);
                syncHttpDownload.Dispose();

                if (ret)
                {
                    // On success the pack's write stream is released before CompressFile reopens
                    // the file for reading.
                    m_packInfo.Dispose();
                }

                // Runs on failure as well, so the bytes of a partial transfer stay counted for the
                // next appended attempt.
                m_downloadedSize += m_tempDownloadedSize;
                m_tempDownloadedSize = 0;
            }
            catch (Exception ex)
            {             
                LogForThread.DebugLogException(m_pack.localPath + "    \r\nMessage : " + ex.Message, ex.StackTrace);
                ret = false;
            }
        }

        m_isDownCompleted = ret;
        return m_isDownCompleted;
    }

    /// <summary>
    /// Returns false until Down has completed, and true at once after an earlier success. Any
    /// failure, including a bad entry path or a missing index, returns false and clears
    /// WriteFileList.
    /// </summary>
    public bool CompressFile(List<string> ignoreList, out float percent)
    {
        percent = 0;
        if (!m_isDownCompleted)
        {
            LogForThread.Log("AssetPackDownloadTaskEx CompressFile Pack : " + m_pack.assetName + " . Must Down Be Competed");
            return m_isDownCompleted;
        }

        if (m_isCompressCompleted)
        {
            return m_isCompressCompleted;
        }

        bool ret = false;

        FileStream fs = null;

        try
        {
            fs = new FileStream(m_pack.localPath, FileMode.Open, FileAccess.Read);

            // The index is parsed once and kept; ReDown drops it so a redownloaded file is parsed
            // again. If GetDecode returns null, the next line throws and the call fails.
            if (m_decode == null)
            {
                m_decode = GetDecode(m_decodeSize, fs);
            }

            //所有分包内的文件
            Dictionary<string, TextLineEx> allContents = m_decode.FileList;

            List<AssetInfoEx> infos = new List<AssetInfoEx>();

            bool isIgnoreListHandler = ignoreList != null;
            bool isIgnore = false;
            foreach (KeyValuePair<string, TextLineEx> keyValue in allContents)
            {
                // When Override is true the ignore list is skipped, so isIgnore keeps its initial
                // false for every entry.
                if (isIgnoreListHandler && !Override)
                {
                    isIgnore = ignoreList.Contains(keyValue.Key);
                }

                // Index keys may use backslashes; they are normalized and appended to saveDirect
                // with no separator added.
                string entryPath = m_pack.saveDirect + keyValue.Key.Replace('\\','/');
                // Rejects keys that resolve outside saveDirect, such as ones with '..' segments;
                // the thrown exception is caught below, so the whole unpack fails.
                if (!IsPathInDirect(m_pack.saveDirect, entryPath))
                {
                    throw new InvalidDataException("Pack entry path is outside the save directory : " + keyValue.Key);
                }

                AssetInfoEx info = new AssetInfoEx("", entryPath, keyValue.Value.size, true, isIgnore);
                infos.Add(info);

                if (!isIgnore)
                {
                    m_writeFileList.Add(keyValue.Key);
                }
            }

            m_fileCount = infos.Count;


            //解包
            using (CompressListByList decode = new CompressListByList(fs, m_pack.md5Code, (MD5_CODE_LENGTH + DECODE_SIZE_LENGTH + m_decodeSize), infos))
            {
                // The unpacker gets the offset 20 + m_decodeSize, where packed data starts (e.g.
                // 220 for decodeSize 200); IsEqual decides between unpacking and a full reset.
                if (decode.IsEqual())
                {
                    ret = decode.DecodeAllFile(out m_compressCount, out percent);
                    if (ret)
                    {
                        decode.MoveTempToLocal(out percent);
                    }
                    else
                    {
                        decode.DeletedTempFile();
                    }
                }
                else
                {
                    ret = false;
                    // The local file's MD5 does not match the pack record, so the download state
                    // is reset and the next Down fetches the pack from the start.
                    ReDown();

                    LogForThread.Log("Loaded File MD5 code is not equal decode file MD5 code . Pack = " + m_pack.localPath);
                }

                decode.Dispose();
            }

            if (fs != null)
            {
                fs.Dispose();
                fs.Close();
                fs = null;
            }
        }
        catch (Exception exception)
        {
            LogForThread.DebugLogException(m_pack.localPath + "    \r\nMessage : " + exception.Message, exception.StackTrace);
        }
        finally
        {
            if (fs != null)
            {
                fs.Dispose();
                fs.Close();
                fs = null;
            }
        }

        m_isCompressCompleted = ret;

        if (!ret)
        {
            m_writeFileList.Clear();
        }

        return ret;
    }

    /// <summary>
    /// Removes the pack file through m_pack and, if asked, the saved index file, and empties the
    /// written-entry list.
    /// </summary>
    public void DeletedPack(bool deletedDecode)
    {
        m_pack.Deleted();

        if (deletedDecode)
        {
            DeletedDecode();
        }

        m_writeFileList.Clear();
    }

    /// <summary>
    /// m_decode is built from a stream with an empty path until SaveDecode saves it, so this
    /// deletes the file last written by SaveDecode.
    /// </summary>
    public void DeletedDecode()
    {
        if (m_decode != null)
        {
            m_decode.DeletedFile();
        }
    }

    public void SaveDecode(string direct)
    {
        if (m_decode != null)
        {
            // Writes the index as direct/PackName.ini and makes that the index's file path.
            m_decode.Save(direct + "/" + PackName + ".ini");
        }
    }

    /// <summary>
    /// Resolves both paths to full form and accepts path only if it begins with the base and is
    /// strictly longer. Example: with direct "/save/", "/save/img/a.png" passes, "/save/../x"
    /// resolves to "/x" and fails, and "/save/" itself fails on length. An empty direct stands for
    /// the current directory.
    /// </summary>
    private static bool IsPathInDirect(string direct, string path)
    {
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(direct) ? "." + Path.DirectorySeparatorChar : direct);
        string pathFull = Path.GetFullPath(string.IsNullOrEmpty(direct) ? "." + Path.DirectorySeparatorChar + path : path);
        return pathFull.StartsWith(baseFull, StringComparison.Ordinal) && pathFull.Length > baseFull.Length;
    }

    /// <summary>
    /// Clears download and index state so the next Down starts a fresh, non-appended download and
    /// CompressFile parses the index again.
    /// </summary>
    private void ReDown()
    {
        m_isDownCompleted = false;
        m_downloadedSize = 0;
        m_append = false;
        m_decode = null;
        m_fileCount = 0;
        m_compressCount = 0;
    }

    //读取解包文件
    private TextConfigContainerEx GetDecode(int length, string path)
    {
        //读取解包数据
        TextConfigContainerEx ret = null;

        int decodeReadBufferSize = 1024 * 32;
        int readCount = 0;
        int skipCount = 0;
        int readBufferCount = 0;
        int totalWriteCount = 0;
        byte[] decodeBytes = new byte[decodeReadBufferSize];

        try
        {
            // Same chunked read as the stream overload below, on a file opened here from path.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                //开始读取解包的数据
                fs.Position = MD5_CODE_LENGTH + DECODE_SIZE_LENGTH;

                using (MemoryStream ms = new MemoryStream())
                {
                    do
                    {
                        //解包数据
                        readCount = fs.Read(decodeBytes, 0, decodeReadBufferSize);
                        if (readCount <= 0)
                        {
                            break;
                        }
                        skipCount += readCount;
                        if (skipCount >= length)
                        {
                            readBufferCount = readCount - (skipCount - length);
                        }
                        else
                        {
                            readBufferCount = readCount;
                        }
                        ms.Write(decodeBytes, 0, readBufferCount);

                        //写入缓存文件的长度大于解码文件长度后，退出循环
                        totalWriteCount += readBufferCount;
                    } while (skipCount <= length);

                    if (totalWriteCount == length)
                    {
                        ms.Position = 0;
                        ret = new TextConfigContainerEx(ms);
                    }
                    else
                    {
                        LogForThread.Log("AssetPackDownloadTaskEx GetDecode totalWriteCount != length");
                    }    

                    ms.Dispose();
                    ms.Close();
                }

                fs.Dispose();
                fs.Close();
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }

        return ret;
    }

    /// <summary>
    /// Reads length bytes of index text starting at byte 20, in 32 KB chunks, and trims the last
    /// chunk so nothing past the index is copied. Example: length 40000 copies 32768 bytes, then
    /// 7232 bytes of the next chunk, and stops. If the stream ends early the total falls short, the
    /// mismatch is logged and null is returned; length 0 gives an empty index.
    /// </summary>
    private TextConfigContainerEx GetDecode(int length, Stream stream)
    {
        //读取解包数据
        TextConfigContainerEx ret = null;

        int decodeReadBufferSize = 1024 * 32;
        int readCount = 0;
        int skipCount = 0;
        int readBufferCount = 0;
        int totalWriteCount = 0;
        byte[] decodeBytes = new byte[decodeReadBufferSize];

        try
        {
            //开始读取解包的数据
            stream.Position = (MD5_CODE_LENGTH + DECODE_SIZE_LENGTH);

            using (MemoryStream ms = new MemoryStream())
            {
                do
                {
                    //解包数据
                    readCount = stream.Read(decodeBytes, 0, decodeReadBufferSize);
                    if (readCount <= 0)
                    {
                        break;
                    }
                    // skipCount counts all bytes read so far; once it reaches length the chunk is
                    // cut to the part still inside the index, and a pass starting at exactly
                    // length copies nothing.
                    skipCount += readCount;
                    if (skipCount >= length)
                    {
                        readBufferCount = readCount - (skipCount - length);
                    }
                    else
                    {
                        readBufferCount = readCount;
                    }
                    ms.Write(decodeBytes, 0, readBufferCount);

                    //写入缓存文件的长度大于解码文件长度后，退出循环
                    totalWriteCount += readBufferCount;
                } while (skipCount <= length);

                if (totalWriteCount == length)
                {
                    ms.Position = 0;
                    ret = new TextConfigContainerEx(ms);
                }
                else
                {
                    LogForThread.Log("AssetPackDownloadTaskEx GetDecode totalWriteCount != length");
                }

                ms.Dispose();
                ms.Close();
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }

        return ret;
    }


    /// <summary>
    /// 比对远程下载包的md5码和分包信息中的md5码是否相同，
    /// 检查下载包是否存在错误
    /// </summary>
    /// <param name="md5CodeLocal"></param>
    private bool ProvingRemoteMD5Code(string md5CodeLocal)
    {
        // A match found once is kept, so later calls return true without a request; failures are
        // not kept, so the next Down asks again.
        if (m_isProvingRemoteMD5CodeCompleted)
        {
            return m_isProvingRemoteMD5CodeCompleted;
        }

        try
        {
            List<byte> byteMD5Code = new List<byte>();

            bool ret_syncLoaded = false;

            using (HttpDownloadSynchro httpRemoteMD5Code = new HttpDownloadSynchro(m_outtime))
            {
                // Fetches only the first 16 bytes at the pack URL, which hold the MD5 header.
                ret_syncLoaded = httpRemoteMD5Code.DownloadBytes(byteMD5Code, MD5_CODE_LENGTH, m_pack.downloadUrl);
            }

            if (ret_syncLoaded)
            {
                string remoteMD5Code = string.Empty;
                // Formats as lowercase hex like the local header; the comparison below is
                // case-sensitive. Fewer than 16 bytes in the list make the indexing throw, which
                // is caught as a failure.
                for (int j = 0; j < MD5_CODE_LENGTH; j++)
                {
                    remoteMD5Code += byteMD5Code[j].ToString("x2");
                }

                bool ret_proving = m_pack.md5Code.Equals(remoteMD5Code);

                if (!ret_proving)
                {
                    LogForThread.Log("Pack : " + m_pack.assetName + ". Remote MD5Code Not Equal PackDecode MD5Code. Remode = " + remoteMD5Code + " , Decode = " + m_pack.md5Code);
                    m_isProvingRemoteMD5CodeCompleted = false;
                }
                else
                {
                    m_isProvingRemoteMD5CodeCompleted = true;
                }
            }
            else
            {
                LogForThread.Log("Pack : " + m_pack.assetName + ". Get Remote MD5Code Fail");
                m_isProvingRemoteMD5CodeCompleted = false;
            }           
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(m_pack.localPath + "    \r\nMessage : " + ex.Message, ex.StackTrace);
            m_isProvingRemoteMD5CodeCompleted = false;
        }

        return m_isProvingRemoteMD5CodeCompleted;
    }


    /************************************************************************/
    /* 释放
    /************************************************************************/
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path leaves m_packInfo alone and only drops the index reference; m_disposed
    /// makes repeated calls do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (m_disposed)
        {
            return;
        }
        try
        {
            if (disposing)
            {
                if (m_packInfo != null)
                {
                    m_packInfo.Dispose();
                    m_packInfo = null;
                }
            }
            
            m_decode = null;
            m_disposed = true;
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }
    }
}
