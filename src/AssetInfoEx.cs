using System;
using System.IO;

/// <summary>
/// One file being written: a downloaded pack, or an entry unpacked from one. With temp the bytes
/// go to localPath + ".temp" until MoveTempPathToLocal; an ignored entry takes its bytes without
/// writing, so the file already there stays.
/// </summary>
public class AssetInfoEx : IDisposable
{
    public string downloadUrl;
    public string localPath;
    public long fileSize;

    private bool m_temp;
    private bool m_ignore;
    private long m_writeSize;
    private FileStream m_stream;

    private string WritePath { get { return m_temp ? localPath + ".temp" : localPath; } }

    public AssetInfoEx(string url, string path, long size, bool temp, bool ignore)
    {
        downloadUrl = url;
        localPath = path;
        fileSize = size;
        m_temp = temp;
        m_ignore = ignore;
        m_writeSize = 0;
    }

    /// <summary>
    /// Opens the file for writing and returns the bytes already there, kept only with append;
    /// negative when it can't be opened.
    /// </summary>
    public long CalculateHasDown(bool append)
    {
        Dispose();
        m_writeSize = 0;
        if (m_ignore)
        {
            return 0;
        }
        try
        {
            string dir = Path.GetDirectoryName(WritePath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            m_stream = new FileStream(WritePath, append ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write);
            m_stream.Seek(0, SeekOrigin.End);
            m_writeSize = m_stream.Length;
            return m_writeSize;
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
            return -1;
        }
    }

    public long UnWriteSize()
    {
        return fileSize - m_writeSize;
    }

    public long WriteSize()
    {
        return m_writeSize;
    }

    public bool HasStream()
    {
        return m_stream != null;
    }

    /// <summary>
    /// Writes at most UnWriteSize bytes and returns how many it took.
    /// </summary>
    public long AddDate(byte[] buffer, int offset, int count)
    {
        int take = (int)Math.Min(count, UnWriteSize());
        if (!m_ignore)
        {
            m_stream.Write(buffer, offset, take);
        }
        m_writeSize += take;
        return take;
    }

    public bool CheckCompleted()
    {
        return m_writeSize == fileSize;
    }

    public bool Completed()
    {
        if (!CheckCompleted())
        {
            return false;
        }
        Dispose();
        return true;
    }

    public void Flush()
    {
        if (m_stream != null)
        {
            m_stream.Flush();
        }
    }

    public void MoveTempPathToLocal()
    {
        if (!m_temp || m_ignore || !File.Exists(WritePath))
        {
            return;
        }
        if (File.Exists(localPath))
        {
            File.Delete(localPath);
        }
        File.Move(WritePath, localPath);
    }

    public void DeletedFile()
    {
        Dispose();
        try
        {
            if (m_temp && File.Exists(WritePath))
            {
                File.Delete(WritePath);
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }
    }

    public void Dispose()
    {
        FileStream stream = m_stream;
        m_stream = null;
        if (stream != null)
        {
            stream.Dispose();
        }
    }
}
