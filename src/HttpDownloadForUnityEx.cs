/*
 * Downloads one URL into a file, either blocking (Download(false) runs Downloading and returns the
 * result) or through a chain of asynchronous callbacks. The async chain runs an optional HEAD
 * check, then a ranged GET, then repeated BeginRead/EndRead calls that append 4096-byte chunks to
 * the file. A ranged GET starts at the file's current length, so a kept partial file is resumed
 * rather than fetched again. The callbacks share m_writeStream, m_httpState and the size counters,
 * and they end by setting m_result and m_end, which the caller polls through Completed, Result,
 * DoneSize and TotalSize. A FlagState supplied by the caller stops reading once its State goes
 * false, and Dispose stops the chain at its next check.
 */
using System;
using System.IO;
using System.Net;

public class HttpDownloadForUnityEx : IDisposable
{
    #region 静态
    /// <summary>
    /// Size of each read in both the blocking and the async path.
    /// </summary>
    static int BuffSize = 4096;

    /// <summary>
    /// Holds the request, response, stream and buffer of one async request, and is passed as
    /// AsyncState to its callbacks. WriteSize counts only the bytes written by this request,
    /// whereas m_doneSize also counts the bytes that were already on disk.
    /// </summary>
    private class HttpAsyncState
    {
        public HttpWebRequest Request = null;
        public HttpWebResponse Response = null;

        public Stream ReceiveStream = null;

        /// <summary>
        /// Makes Abort run its body only once.
        /// </summary>
        private bool m_isAbort;
        public byte[] Buffer;
        public long WriteSize;

        public HttpAsyncState()
        {
            m_isAbort = false;
        }

        //结束请求
        public  void Abort()
        {
            // The request field is cleared after aborting, so a later Release finds nothing more
            // to abort.
            if (!m_isAbort)
            {
                m_isAbort = true;

                if (Request != null)
                {
                    Request.Abort();
                    Request = null;
                }
            }
        }

        //结束应答
        public void CloseResponse(){
            if (Response != null)
            {
                Response.Close();
                Response = null;
            }
        }

        //结束流
        public void CloseStream()
        {
            if (ReceiveStream != null)
            {
                ReceiveStream.Dispose();
                ReceiveStream.Close();
                ReceiveStream = null;
            }
        }

        //释放
        public void Release()
        {
            // Each step checks its field for null and clears it, so calling Release twice does no
            // more work.
            Abort();
            CloseResponse();
            CloseStream();
        }
    }

    #endregion

    #region 变量

    //URL
    private string m_sUrl;

    //存储路径
    private string m_savePath;

    //出错等待时间
    private int m_timeout;

    //请求
    private HttpWebRequest m_request;

    //是否在下载
    private bool m_starting;

    //是否结束
    private bool m_end;

    //是否开始加载
    private bool m_beginLoad;

    //是否保持句柄
    private bool m_keepAlive;

    //是否清理
    private bool m_disposed;

    //是否需要对比校验
    private bool m_needOld;

    //是否异步
    private bool m_async;

    //是否写日记
    private bool m_log;

    //加载回来数量
    private long m_responseSize;

    public bool Log { get { return m_log; } set { m_log = value; } }

    //以前的大小
    private long m_oldSize;

    //已完成的数量
    private long m_doneSize;

    //写入流
    private FileStream m_writeStream;

    //HTTP请求状态
    private HttpAsyncState m_httpState;

    //状态标识
    private FlagState m_flagState;

    private bool m_result;
    //加载结果
    public bool Result { get { return m_result; } }

    //是否结束
    public bool Completed { get { return m_end; } }

    //总大小
    public long TotalSize { get { return m_beginLoad ? m_responseSize + m_oldSize : 0; } }

    //已完成的大小
    public long DoneSize { get { return m_doneSize; } }

    #endregion 变量

    #region 实现接口 构造函数、析构函数

    /// <summary>
    /// outtime is applied as Request.Timeout only in the blocking path; the async requests never
    /// set it.
    /// </summary>
    public HttpDownloadForUnityEx(string url, string savePath, int outtime, bool keepAlive, bool needOld, FlagState state)
    {
        m_log = true;
        m_disposed = false;
        m_sUrl = url;
        m_savePath = savePath;
        m_timeout = outtime;
        m_keepAlive = keepAlive;
        m_result = false;

        m_starting = false;
        m_end = false;
        m_beginLoad = false;

        m_responseSize = 0;
        m_doneSize = 0;
        m_needOld = needOld;
        m_writeStream = null;

        // Without a caller's FlagState the download gets a private one that nothing here clears,
        // so only disposal or an error ends it early.
        if (state == null)
            m_flagState = new FlagState();
        else
            m_flagState = state;
    }

    /// <summary>
    /// The finalizer passes false, which skips closing the request, file and state and only marks
    /// the download as ended and disposed.
    /// </summary>
    ~HttpDownloadForUnityEx()
    {
        Dispose(false);
    }

    #endregion

    #region 功能接口

    //是否启动成功
    public bool Download(bool async)
    {
        // A download runs once per instance; any later call returns false without starting
        // anything.
        if (m_starting)
            return false;
        else 
            m_starting = true;
        m_async = async;

        // Returns true once the chain has started, even if its first step already failed and set
        // m_end. The caller must poll Completed and then read Result.
        if (async)
        {
            //先判断当前路径下是否有文件
            if (m_needOld){
                BeginGetHead();
            }
            else{
                BeginGetResponse();
            }
        }
        else
        {
            // The blocking path returns the final result directly.
            Downloading();
            return m_result;
        }

        return true;
    }
    #endregion

    #region 胡乱实现

    //开始下载 （同步方式实现）
    private void Downloading()
    {
        m_request = WebRequest.Create(m_sUrl) as HttpWebRequest;
        
        try
        {
            m_request.Proxy = null;
            m_request.KeepAlive = m_keepAlive;
            m_request.Method = "GET";
            // The cache policy allows a cached copy of the reply to be used when one is available.
            m_request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
            m_request.Timeout = m_timeout;

            string dir = Path.GetDirectoryName(m_savePath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // With needOld the existing bytes are kept and the range starts after them. Without
            // it, FileMode.Create truncates the file to zero, so the whole file is requested.
            if (m_needOld)
            {
                m_writeStream = new FileStream(m_savePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }
            else
            {
                m_writeStream = new FileStream(m_savePath, FileMode.Create, FileAccess.ReadWrite);
            }

            //确认文件大小
            m_request.AddRange((int)m_writeStream.Length);
            // The bytes after the range start go after those already on disk.
            m_writeStream.Seek(0, SeekOrigin.End);
            // DoneSize starts at the bytes already on disk, so it reports progress through the
            // whole file.
            m_doneSize = m_writeStream.Length;
            // TotalSize adds this start to the reply length, because a ranged reply counts only
            // the remainder: 300 bytes on disk and a reply of 700 give 1000.
            m_oldSize = m_doneSize;

            using (HttpWebResponse response = m_request.GetResponse() as HttpWebResponse)
            {
                // ContentLength is -1 when the server sends no length.
                m_responseSize = response.ContentLength;
                m_beginLoad = true;
                // A zero-length reply skips reading, so in this path m_result stays false.
                if (m_responseSize != 0)
                {
                    using (Stream receiveStream = response.GetResponseStream())
                    {
                        int count = 0;
                        int writeCount = 0;
                        byte[] buffer = new byte[BuffSize];
                        while ((count = receiveStream.Read(buffer, 0, BuffSize)) > 0)
                        {
                            m_writeStream.Write(buffer, 0, count);
                            m_doneSize += count;
                            writeCount += count;
                            //如果确认关闭了
                            if (!m_flagState.State)
                            {
                                break;
                            }
                        }

                        // The file is flushed and closed before the result is judged, so any bytes
                        // written stay on disk either way.
                        m_writeStream.Flush();
                        m_writeStream.Dispose();
                        m_writeStream.Close();
                        m_writeStream = null;

                        // This compares the bytes written in this call, not the file length, with
                        // the count the server said it would send. With no count (-1) the reply
                        // ends with its connection, so reading to the end without a stop is success.
                        m_result = (m_responseSize == writeCount) || (m_responseSize < 0 && m_flagState.State);

                        if (!m_result)
                        {
                            LogForThread.Log("HttpDownloadForUnityEx Downloading fail responeSize = " + m_responseSize + "   doneSize = " + m_doneSize + "    Url = " + m_sUrl);
                        }

                        receiveStream.Dispose();
                        receiveStream.Close();
                    }
                }
                response.Close();
            }
        }
        catch (WebException e)
        {
            HttpWebResponse response = e.Response as HttpWebResponse;
            // A file already whole on disk asks for a range past its end; the server refuses it
            // with 416 and names the full length, which then equals the length on disk.
            m_result = m_needOld && response != null && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
                && response.Headers["Content-Range"] == "bytes */" + m_oldSize;
            // The error is logged only when the server sent a response.
            if (response != null)
            {
                DebugLogWebException(e);
                response.Close();
            }

            GC.Collect();
            
        }
        catch (Exception e)
        {
            DebugLogException(e);
            GC.Collect();
            m_result = false;
        }

        // Set after the try and after each catch, so every outcome marks the download as ended.
        m_end = true;

        // The request is aborted even after success, which ends it before the field is cleared.
        m_request.Abort();
        m_request = null;
    }

    //开始获得文件头
    private void BeginGetHead()
    {
        // The HEAD state stays local and is not stored in m_httpState; only m_request is kept, so
        // Dispose can abort it.
        HttpAsyncState state = new HttpAsyncState();
        try
        {
            m_request = WebRequest.Create(m_sUrl) as HttpWebRequest;
            state.Request = m_request;

            state.Request.Proxy = null;
            state.Request.KeepAlive = m_keepAlive;
            // HEAD asks for the file's headers and length without its body.
            state.Request.Method = "HEAD";
            state.Request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);

            // The file is opened here so EndGetHead can compare lengths. BeginGetResponse then
            // reuses this open stream, because it opens one only when the field is null.
            if (m_writeStream == null)
            {
                if (File.Exists(m_savePath))
                {
                    if (m_needOld){
                        m_writeStream = new FileStream(m_savePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    }
                    else{
                        m_writeStream = new FileStream(m_savePath, FileMode.Create, FileAccess.ReadWrite);
                    }
                }
                else
                {
                    // A new file may sit in a directory that does not exist yet, so the directory
                    // is created first.
                    string dir = Path.GetDirectoryName(m_savePath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    m_writeStream = new FileStream(m_savePath, FileMode.Create, FileAccess.ReadWrite);
                }
            }

            // These two fields hold the length on disk, which EndGetHead compares with the
            // server's length.
            m_doneSize = m_writeStream.Length;
            m_oldSize = m_doneSize;

            // EndGetHead runs when the response arrives, usually on another thread.
            state.Request.BeginGetResponse(new AsyncCallback(EndGetHead), state);
        }
        catch (WebException e)
        {
            DebugLogWebException(e);

            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
            {
                response.Close();
            }

            GC.Collect();

            // A failure while setting up the request ends the whole download here, because no
            // callback will follow.
            m_result = false;
            m_end = true;
        }
        catch (Exception e)
        {
            DebugLogException(e);

            GC.Collect();
            m_result = false;
            m_end = true;
        }
    }

    //结束获得文件头 
    private void EndGetHead(IAsyncResult result)
    {
        HttpAsyncState state = result.AsyncState as HttpAsyncState;
        try
        {
            // EndGetResponse throws a WebException for an error status, which the catch below
            // turns into a failed result.
            state.Response = state.Request.EndGetResponse(result) as HttpWebResponse;

            // A stop or disposal ends the chain with m_result left as it was, which is false at
            // this point.
            if (m_disposed || !m_flagState.State)
            {
                state.CloseResponse();
                m_end = true;
            }
            else
            {
                //头的判定，= true 认为是完成状态
                m_result = (state.Response.ContentLength == m_doneSize);
                state.CloseResponse();
                // The HEAD request is ended before the GET is built.
                state.Abort();
                m_request = null;

                if (m_result)
                {
                    // m_responseSize stays 0 here, so TotalSize reports just the length on disk.
                    m_beginLoad = true;
                    m_end = true;
                }
                else
                {
                    // Continues the chain with the ranged GET.
                    BeginGetResponse();
                }
            }
        }
        catch (WebException e)
        {
            DebugLogWebException(e);
            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
            {
                response.Close();
            }
            else
            {
                // With no response in the exception, the state's own response, if any, is closed
                // instead.
                state.CloseResponse();
            }

            GC.Collect();
            m_result = false;
            m_end = true;
        }
        catch (Exception e)
        {
            DebugLogException(e);
            GC.Collect();
            m_result = false;
            m_end = true;
        }
    }

    //开始载入
    private void BeginGetResponse()
    {
        try
        {
            //数据
            m_httpState = new HttpAsyncState();
            m_httpState.Request = WebRequest.Create(m_sUrl) as HttpWebRequest;

            //控制
            m_httpState.Request.Proxy = null;
            m_httpState.Request.KeepAlive = m_keepAlive;
            m_httpState.Request.Method = "GET";
            m_httpState.Request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);

            //确认写入了文件已经有的大小
            if (m_writeStream == null)
            {
                string dir = Path.GetDirectoryName(m_savePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                if (m_needOld){
                    m_writeStream = new FileStream(m_savePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                }
                else{
                    m_writeStream = new FileStream(m_savePath, FileMode.Create, FileAccess.ReadWrite);
                }
            }

            //确认文件大小
            m_httpState.Request.AddRange((int)m_writeStream.Length);
            // Seeking to the end makes the new bytes follow those already in the file.
            m_writeStream.Seek(0, SeekOrigin.End);
            // m_oldSize is not set here: with needOld, BeginGetHead already set it, and without
            // needOld the file was just truncated, so it stays 0.
            m_doneSize = m_writeStream.Length;

            // Reset so the final check counts only the bytes of this reply.
            m_httpState.WriteSize = 0;

            //开始
            m_httpState.Request.BeginGetResponse(new AsyncCallback(EndGetResponse), m_httpState);
        }
        catch (WebException e)
        {
            DebugLogWebException(e);

            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
            {
                response.Close();
            }

            GC.Collect();
            m_result = false;
            m_end = true;
        }
        catch (Exception e)
        {
            DebugLogException(e);

            GC.Collect();
            m_result = false;
            m_end = true;
        }
    }

    //结束接收到文件头
    private void EndGetResponse(IAsyncResult result)
    {
        try
        {
            // Reads the response through m_httpState, which is the same object that was passed as
            // AsyncState.
            m_httpState.Response = m_httpState.Request.EndGetResponse(result) as HttpWebResponse;

            // Only disposal is checked here; the stop flag is first checked after the first read.
            if (m_disposed)
            {
                m_httpState.CloseResponse();
                m_end = true;
                return;
            }

            m_responseSize = m_httpState.Response.ContentLength;
            // From here on, TotalSize reports the reply length plus the bytes that were on disk.
            m_beginLoad = true;

            // ContentLength is -1 when the server sends no length; that reply is read to its end.
            // A zero-length reply ends here as success without reading.
            if (m_responseSize != 0)
            {
                // A buffer is made for each request and reused by every read on it.
                m_httpState.Buffer = new byte[BuffSize];
                m_httpState.ReceiveStream = m_httpState.Response.GetResponseStream();
                //开始
                m_httpState.ReceiveStream.BeginRead(m_httpState.Buffer, 0, BuffSize, new AsyncCallback(EndRead), m_httpState);
            }
            else
            {
                // An empty reply counts as success and releases the request without reading
                // anything.
                m_httpState.Release();
                m_httpState = null;
                m_result = true;
                m_end = true;
                return;
            }
        }
        catch (WebException e)
        {
            // The state's stream is closed in both cases, and the state's response is closed only
            // when the exception carries none.
            DebugLogWebException(e);
            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
            {
                response.Close();
                if (m_httpState != null)
                {
                    m_httpState.CloseStream();
                }
            }
            else
            {
                if (m_httpState != null)
                {
                    m_httpState.CloseResponse();
                    m_httpState.CloseStream();
                }
            }

            GC.Collect();
            m_result = false;
            m_end = true;
        }
        catch (Exception e)
        {
            if (m_httpState != null)
            {
                m_httpState.CloseResponse();
                m_httpState.CloseStream();
            }

            DebugLogException(e);
            GC.Collect();
            m_result = false;
            m_end = true;
        }
    }

    //结束接受数据
    private void EndRead(IAsyncResult result)
    {
        // Refreshes m_httpState from the callback's state, which is the object passed with each
        // BeginRead.
        m_httpState = result.AsyncState as HttpAsyncState;
        try
        {
            // A count of 0 means the reply has ended.
            int count = m_httpState.ReceiveStream.EndRead(result);

            // On a stop, the partial bytes are flushed and closed into the file, where a later run
            // with needOld resumes from them. m_result stays false.
            if (m_disposed || !m_flagState.State)
            {
                if (m_httpState != null)
                {
                    m_httpState.CloseResponse();
                    m_httpState.CloseStream();
                    m_httpState = null;

                    if (m_writeStream != null)
                    {
                        m_writeStream.Flush();
                        m_writeStream.Dispose();
                        m_writeStream.Close();
                        m_writeStream = null;
                    }
                }
                m_end = true;
                return;
            }

            //如果还存在，说明有数据
            if (count > 0)
            {
                // Each read is started only after the previous chunk has been written, so only one
                // read is in flight at a time.
                m_writeStream.Write(m_httpState.Buffer, 0, count);
                m_doneSize += count;
                m_httpState.WriteSize += count;
                // Continues the loop; the next EndRead call handles the next chunk.
                m_httpState.ReceiveStream.BeginRead(m_httpState.Buffer, 0, BuffSize, new AsyncCallback(EndRead), m_httpState);
            }
            else
            {
                // End of reply: the network side is closed first, then the file.
                m_httpState.CloseResponse();
                m_httpState.CloseStream();

                m_writeStream.Flush();
                m_writeStream.Dispose();
                m_writeStream.Close();
                m_writeStream = null;

                // Success means this request delivered exactly the advertised count, e.g. 700 of
                // 700 remaining bytes, or read to the end a reply that gave no count.
                m_result = (m_responseSize == m_httpState.WriteSize) || m_responseSize < 0;

                // m_end is set last, after m_result, so a caller that sees Completed also sees the
                // final result.
                m_end = true;
            }
        }
        catch (WebException e)
        {

            // The state's stream is closed in both cases, and the state's response is closed only
            // when the exception carries none.
            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
            {
                DebugLogWebException(e);
                response.Close();
                if (m_httpState != null)
                {
                    m_httpState.CloseStream();
                }
            }
            else
            {
                if (m_httpState != null)
                {
                    m_httpState.CloseResponse();
                    m_httpState.CloseStream();
                }
            }

            GC.Collect();
            m_result = false;
            m_end = true;
        }
        catch (Exception e)
        {
            if (m_httpState != null)
            {
                m_httpState.CloseResponse();
                m_httpState.CloseStream();
            }

            DebugLogException(e);

            GC.Collect();
            m_result = false;
            m_end = true;
        }
    }

    #endregion 胡乱实现

    #region 实现接口

    /// <summary>
    /// Suppresses the finalizer, since the cleanup has already run.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // A second Dispose does nothing.
        if (m_disposed)
            return;

        try
        {
            // Only an explicit Dispose closes the request, the file and the async state; the
            // finalizer skips these steps.
            if (disposing)
            {
                if (m_request != null)
                {
                    m_request.Abort();
                    m_request = null;
                }

                if (m_writeStream != null)
                {
                    m_writeStream.Flush();
                    m_writeStream.Dispose();
                    m_writeStream.Close();
                    m_writeStream = null;
                }

                if (m_httpState != null)
                {
                    m_httpState.Release();
                    m_httpState = null;
                }
            }

            // Marking the download as disposed makes the async callbacks stop at their next check
            // of m_disposed.
            m_end = true;
            m_sUrl = null;
            m_savePath = null;
            m_disposed = true;
        }
        catch (Exception e)
        {
            DebugLogException(e);
        }
    }
    #endregion 实现接口

    #region 通用

    /// <summary>
    /// Both helpers pass the exception on to LogForThread.
    /// </summary>
    private void DebugLogWebException(WebException ex)
    {
        LogForThread.DebugLogWebException(ex);
    }

    private void DebugLogException(Exception ex)
    {
        LogForThread.DebugLogException(ex);
    }
    #endregion
}
