/*
 * Streams one packed file, from a given start offset, into a list of AssetInfoEx entries in order.
 * Compress opens the file or takes a stream. It hashes the bytes from the start offset to the end
 * with MD5, then rewinds to that offset so reading can begin. IsEqual compares that hash with the
 * expected code. CompressList holds the entry list and the move and delete helpers.
 * CompressListByList.DecodeAllFile does the reading, feeding each entry at most BUFFER_SIZE bytes
 * at a time through one shared buffer until that entry reports complete. Dispose closes the stream
 * and clears the hashes.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Security.Cryptography;

public class Compress : IDisposable
{
    /// <summary>
    /// Upper bound for one read, 32768 bytes, so a 50000-byte entry is fed in two reads of 32768
    /// and 17232.
    /// </summary>
    protected const int BUFFER_SIZE = 32768;                    //缓冲区大小 32 k
    /// <summary>
    /// One buffer is reused by every read, so an instance must not be used from several threads at
    /// once.
    /// </summary>
    protected byte[] m_buffer;                                  //缓冲区不断改变
    /// <summary>
    /// Byte offset where hashing and reading begin; both constructors set it from md5CodeLen.
    /// </summary>
    protected long m_startPosition;                             //文件读取的起始位置

    private Stream m_stream;                                    //文件流
    private bool m_disposed;                                    //是否已经释放
    private string m_md5CodeParam;                              //传入工具的md5码
    /// <summary>
    /// Stays empty when the file is missing or hashing throws.
    /// </summary>
    private string m_md5CodeFile;                               //文件实际的md5码

    //获取文件的md5码
    private static string GetMD5Code(Stream stream)
    {
        // ComputeHash reads from the stream's current position to its end, so the caller sets
        // Position first. Each of the 16 hash bytes becomes two lowercase hex digits, giving a
        // 32-character string.
        MD5 md5 = new MD5CryptoServiceProvider();
        //从指定的流中读取字节序列并计算其哈希值。
        byte[] md5_byte = md5.ComputeHash(stream);
        string str = string.Empty;
        for (int i = 0; i < md5_byte.Length; i++)
        {
            str += md5_byte[i].ToString("x2");
        }
        //将流指针设置回起始位置
        stream.Position = 0;
        stream = null;
        return str;
    }

    /// <summary>
    /// True when there is no stream or every byte has been read; DecodeAllFile uses it to require
    /// that the entries consumed the whole file.
    /// </summary>
    protected bool IsReadEnd
    {
        get
        {
            if (m_stream == null)
            {
                return true;
            }
            return m_stream.Position == m_stream.Length;
        }
    }

    /// <summary>
    /// Leaves m_stream null when the path does not exist, so every later read returns 0 and
    /// FileSize returns 0. Exceptions are logged, not thrown, so a partly built object can be
    /// returned.
    /// </summary>
    public Compress(string path, string md5Code, int md5CodeLen)
    {
        m_startPosition = md5CodeLen;
        try
        {
            m_md5CodeFile = string.Empty;
            m_buffer = new byte[BUFFER_SIZE];
            if (File.Exists(path))
            {
                // Opened read-only; the file stays open until Dispose.
                m_stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                // Hashing starts at the start offset, so bytes before it are left out of the MD5
                // that IsEqual compares.
                m_stream.Position = m_startPosition;
                m_md5CodeParam = md5Code;
                m_md5CodeFile = GetMD5Code(m_stream);
                //验证之后定位到开始传输的位置
                m_stream.Position = m_startPosition;
            }
        }
        catch (System.Exception e)
        {
            LogForThread.DebugLogException(e);
        }
    }

    /// <summary>
    /// Takes the caller's stream, which must be seekable because Position is set; Dispose later
    /// closes it.
    /// </summary>
    public Compress(Stream stream, string md5Code, int md5CodeLen)
    {
        m_startPosition = md5CodeLen;
        try
        {
            m_md5CodeFile = string.Empty;
            m_buffer = new byte[BUFFER_SIZE];
            m_stream = stream;
            m_stream.Position = m_startPosition;
            m_md5CodeParam = md5Code;
            m_md5CodeFile = GetMD5Code(m_stream);
            //验证之后定位到开始传输的位置
            m_stream.Position = m_startPosition;
        }
        catch (System.Exception e)
        {
            LogForThread.DebugLogException(e);
        }
    }

    //析构函数！
    ~Compress()
    {
        // The finalizer passes false; Dispose(bool) does the same cleanup either way.
        Dispose(false);
    }

    public bool IsEqual()
    {
        // Compares the hash computed at construction with the expected code by ordinal string
        // equality, so case matters and only a lowercase expected code can match.
        return m_md5CodeFile.Equals(m_md5CodeParam);
    }

    public long FileSize()
    {
        if (m_stream != null)
        {
            // Whole stream length, including the bytes before the start offset.
            return m_stream.Length;
        }
        return 0;
    }

    public void Dispose()
    {
        //必须为true
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    //读文件
    protected int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            if (m_stream == null)
            {
                return 0;
            }

            // May return fewer bytes than count. A return of 0 means end of stream, and also
            // stands for no stream or a read error, since both of those return 0 here too.
            return m_stream.Read(buffer, offset, count);
        }
        catch (System.Exception e)
        {
            LogForThread.DebugLogException(e);
            return 0;
        }
    }

    //重载dispose方法
    protected virtual void Dispose(bool disposing)
    {
        try
        {
            //检查是否 Dispose 方法已经被调用
            if (m_disposed)
            {
                return;
            }
            //释放托管资源和非托管资源
            if (m_stream != null)
            {
                // The m_disposed flag makes any later Dispose call return before touching the
                // stream again.
                m_stream.Dispose();
                m_stream.Close();
                m_stream = null;
            }
            // Buffer and hashes are cleared, so the object cannot decode again after this.
            m_buffer = null;
            m_md5CodeParam = string.Empty;
            m_md5CodeFile = string.Empty;
            //通知，已经释放
            m_disposed = true;
        }
        catch (System.Exception e)
        {
            LogForThread.DebugLogException(e);
        }
    }
}



//非线程安全，有缓冲区！！也是这里取名为list的原因
public abstract class CompressList : Compress
{
    /// <summary>
    /// Entries are written in list order, so that order must match the order of their bytes in the
    /// file.
    /// </summary>
    protected List<AssetInfoEx> m_fileList;                     //文件列表
    /// <summary>
    /// Separate from the base class's flag, which is private to it.
    /// </summary>
    private bool m_disposed;                                    //是否已经释放
    protected int m_fileCount;                                  //列表内存储文件数量
    /// <summary>
    /// Set by DecodeAllFile once every entry is written, even when trailing bytes then make it
    /// return false.
    /// </summary>
    protected bool m_isCompleted;                               //是否解压完成

    public int FileCount
    {
        get { return m_fileCount; }
    }

    public bool IsCompleted
    {
        get { return m_isCompleted; }
    }

    public abstract bool DecodeAllFile(out int currentDecord, out float percent);

    public CompressList(string path, string md5Code, int md5CodeLen, List<AssetInfoEx> list)
        : base(path, md5Code, md5CodeLen)
    {
        m_fileList = list;
        m_disposed = false;
        m_fileCount = 0;
        m_isCompleted = false;
    }

    public CompressList(Stream stream, string md5Code, int md5CodeLen, List<AssetInfoEx> list)
        : base(stream, md5Code, md5CodeLen)
    {
        m_fileList = list;
        m_disposed = false;
        m_fileCount = 0;
        m_isCompleted = false;
    }

    //析构函数！
    ~CompressList()
    {
        Dispose(false);
    }

    /// <summary>
    /// Skips null entries and asks each remaining entry to delete its file.
    /// </summary>
    public void DeletedTempFile()
    {
        if (m_fileList == null)
        {
            return;
        }
        for (int i = 0, imax = m_fileList.Count; i < imax; i++)
        {
            if (m_fileList[i] != null)
            {
                m_fileList[i].DeletedFile();
            }
        }
    }

    /// <summary>
    /// percent starts at 1 and rises to 2 as entries are moved: with 4 entries it becomes 1.25,
    /// 1.5, 1.75 and 2. Null entries are skipped but still counted, and a null list leaves it at 1.
    /// </summary>
    public void MoveTempToLocal(out float percent)
    {
        percent = 1.0f;
        if (m_fileList == null)
        {
            return;
        }
        int i = 0;
        int imax = m_fileList.Count;
        while (i < imax)
        {
            if (m_fileList[i] != null)
            {
                m_fileList[i].MoveTempPathToLocal();
            }
            ++i;
            percent = 1.0f + i / ((float)imax);
        }
    }

    //把没有写进去的数据移动到数组前面
    private int SetUnWriteToForward(byte[] buffer, int writeCount, int count)
    {
        // Shifts the unwritten tail to the front: with count 10 and writeCount 6, bytes 6 to 9
        // move to 0 to 3 and 4 is returned.
        int reserve = count - writeCount;
        for (int i = 0; i < reserve; i++)
        {
            buffer[i] = buffer[writeCount + i];
        }
        return reserve;
    }

    //有非托管资源需要释放，必须重载这个函数
    protected override void Dispose(bool disposing)
    {
        // Base cleanup runs first and closes the stream, then this class resets its own state.
        base.Dispose(disposing);
        //检查是否 Dispose 方法已经被调用
        if (m_disposed)
        {
            return;
        }
        m_fileCount = 0;
        //通知，已经释放
        m_disposed = true;
    }
}

//当超出BUFFER_SIZE时，分批解压，每次write完毕，取消AssetInfoEx的脏数据
public class CompressListByList : CompressList
{
    public CompressListByList(string path, string md5Code, int md5CodeLen, List<AssetInfoEx> list)
        : base(path, md5Code, md5CodeLen, list)
    {
    }

    public CompressListByList(Stream stream, string md5Code, int md5CodeLen, List<AssetInfoEx> list)
        : base(stream, md5Code, md5CodeLen, list)
    {
    }

    //析构函数！
    ~CompressListByList()
    {
        Dispose(false);
    }

    public override bool DecodeAllFile(out int currentDecord, out float percent)
    {
        // The count is taken from the list on each call; a null list gives 0, so the loop is
        // skipped and only IsReadEnd decides the result.
        m_fileCount = m_fileList == null ? 0 : m_fileList.Count;
        currentDecord = 0;
        percent = 0.0f;
        int readCount = 0;
        AssetInfoEx assetInfo = null;
        try
        {
            for (int i = 0; i < m_fileCount; ++i)
            {
                assetInfo = m_fileList[i];
                // A negative result from CalculateHasDown stops decoding with false before any
                // bytes are read for that entry.
                if (!(assetInfo.CalculateHasDown(false) >= 0))
                {
                    return false;
                }
                //若没写完，则继续读取，阻塞操作
                while (!assetInfo.CheckCompleted())
                {
                    // Asks for no more than the entry still lacks, capped at BUFFER_SIZE, so no
                    // bytes meant for the next entry are consumed.
                    readCount = ReadBuffer(m_buffer, (int)assetInfo.UnWriteSize());
                    // A return of 0 means the file ended, or could not be read, before this entry
                    // was complete.
                    if (readCount == 0)
                    {
                        assetInfo.Dispose();
                        assetInfo = null;
                        LogForThread.Log("FileSize not equal m_fileList total size, is read completing, Index = " + i);
                        return false;
                    }
                    long realWriteCount = assetInfo.AddDate(m_buffer, 0, readCount);
                    // Any short write stops decoding, since bytes already read from the stream
                    // cannot be re-read for a retry.
                    if (realWriteCount != readCount)
                    {
                        LogForThread.Log("DecodeAllFile fail. realWriteCount != readCount   file path = " + assetInfo.localPath);
                        return false;
                    }
                }
                assetInfo.Completed();
                assetInfo.Dispose();
                assetInfo = null;
                ++currentDecord;
                // With 4 entries, percent goes 0.25, 0.5, 0.75 and then 1 as each entry completes.
                percent = currentDecord / (float)m_fileCount;
            }
            m_isCompleted = true;
            // Every entry got its bytes; data left past the last entry still counts as failure.
            if (IsReadEnd)
            {
                return true;
            }
            LogForThread.Log("FileSize not equal m_fileList total size, is read completed");
            return false;
        }
        catch (System.Exception e)
        {
            LogForThread.DebugLogException(e);
            return false;
        }
        finally
        {
            // Disposes an entry left open by a return or exception partway through it.
            if (assetInfo != null)
            {
                assetInfo.Dispose();
                assetInfo = null;
            }
        }
    }

    //从文件读取尽可能多的数据，返回读取的数量
    private int ReadBuffer(byte[] buffer, int count)
    {
        // Caps the request at BUFFER_SIZE: a count of 100000 reads at most 32768, and a count of
        // 500 reads at most 500.
        int length = count > BUFFER_SIZE ? BUFFER_SIZE : count;
        return Read(buffer, 0, length);
    }
}
