/*
 * Downloads on the calling thread and blocks until each request ends. DownloadAssetInfo resumes
 * one AssetInfoEx file with a ranged GET and hands each 16 KB chunk to the file object through
 * AddDate. DownloadBytes reads the first count bytes of a URL into a list. A ManualResetEvent,
 * which starts signalled, lets another thread Pause and Continue between chunks. Dispose aborts
 * the current file request, releases any paused wait and stops both loops at their next check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

public class HttpDownloadSynchro : IDisposable
{
    #region 静态实现
    static int BUFFER_SIZE = 16384;
    #endregion

    #region 实现

    /// <summary>
    /// A running total across every DownloadAssetInfo call on this instance; only Dispose resets
    /// it.
    /// </summary>
    private long m_downSize;
    private int m_outTime;
    private bool m_disposed;
    private HttpWebRequest m_httpRequest;
    /// <summary>
    /// While this event is reset, each read loop blocks before handling its next chunk.
    /// </summary>
    private ManualResetEvent m_waitOne;
    
    public long DownSize { get { return m_downSize; } }

    public HttpDownloadSynchro(int outtime)
    {
        m_outTime = outtime;
        m_httpRequest = null;
        m_downSize = 0;
        m_waitOne = new ManualResetEvent(true);
    }

    ~HttpDownloadSynchro()
    {
        Dispose(false);
    }

    public void Pause()
    {        
        m_waitOne.Reset();
    }

    public void Continue()
    {
        m_waitOne.Set();
    }

    /// <summary>
    /// 下载具体文件
    /// </summary>
    /// <param name="fileInfo">文件</param>
    /// <param name="append">是否追加写</param>
    /// <param name="downSize">下载大小</param>
    /// <returns></returns>
    //下载文件
    public bool DownloadAssetInfo(AssetInfoEx fileInfo, bool append, ref long downSize)
    {
        // downSize receives the instance-wide total m_downSize, not a count for this file alone.
        downSize = 0;

        try
        {
            if (fileInfo == null)
                return false;

            //本地已经写好的大小 一般就是文件大小 也有不是的时候
            long writeSize = fileInfo.CalculateHasDown(append);
            // A negative result from CalculateHasDown ends the call with false before any request
            // is made.
            if (writeSize < 0)
                return false;

            //还需要补充的大小
            long unWriteSize = fileInfo.UnWriteSize();
            // When nothing remains to be written, the call returns true without any request.
            if (unWriteSize == 0)
                return true;

            //创建web请求 HTTP GET
            m_httpRequest = WebRequest.Create(fileInfo.downloadUrl) as HttpWebRequest;

            //no proxy 设置
            m_httpRequest.Proxy = null;//不使用代理服务器
            m_httpRequest.KeepAlive = false;
            m_httpRequest.Method = "GET";
            m_httpRequest.Timeout = m_outTime;

            //进行缓存设置：本地缓存过 便不再去下载
            m_httpRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);

            //如果已经写入文件里了一部分 继续下载加载 
            if (writeSize > 0)
            {
                // Only a resumed file sends a Range header; a fresh file asks for the whole body.
                m_httpRequest.AddRange("bytes", (int)writeSize, (int)fileInfo.fileSize);
            }

            //得到反馈
            using (HttpWebResponse response = m_httpRequest.GetResponse() as HttpWebResponse)
            {
                //长度不等认为是出毛病了
                if (response.ContentLength != unWriteSize)
                {
                    LogForThread.Log("HttpDownloadSynchro DownloadAssetInfo HttpWebResponse ContentLength size unequal to file size. Path = " + fileInfo.localPath + "\t ContentLength size = " + response.ContentLength + "\t file size = " + unWriteSize);
                    return false;
                }

                //得到收到的数据流
                using (Stream stream = response.GetResponseStream())
                {
                    //读取返应信息 
                    byte[] buffer = new byte[BUFFER_SIZE];
                    int length = stream.Read(buffer, 0, BUFFER_SIZE);

                    while (length > 0 && !m_disposed)
                    {
                        // Pause holds each chunk here until Continue.
                        m_waitOne.WaitOne();
                        long writeOver = fileInfo.AddDate(buffer, 0, length);
                        // When AddDate accepts fewer bytes than it was given, reading stops;
                        // CheckCompleted then decides the result.
                        if (writeOver != length)
                        {
                            break;
                        }
                        m_downSize += length;
                        downSize = m_downSize;
                        length = stream.Read(buffer, 0, BUFFER_SIZE);
                    }

                    //确认stream没有用于写文件
                    if (!fileInfo.Completed())
                        fileInfo.Flush();

                    stream.Dispose();
                    stream.Close();
                }

                response.Close();
            }

            //最后比较文件大小
            return fileInfo.CheckCompleted();
        }
        catch (WebException e)
        {
            //获取返回的信息
            HttpWebResponse response = e.Response as HttpWebResponse;
            // Both branches log the exception and return false; only the first closes a server
            // response.
            if (response != null)
            {
                response.Close();
                LogForThread.DebugLogWebException(e);
            }
            else
            {
                LogForThread.DebugLogWebException(e);
            }
            return false;
        }
        catch (Exception e)
        {
            LogForThread.DebugLogException(e);
            return false;
        }
    }

    public bool DownloadBytes(List<byte> bufferList, int count, string url)
    {
        HttpWebRequest httpRequest = null;
        try
        {
            //创建web请求 HTTP GET
            httpRequest = WebRequest.Create(url) as HttpWebRequest;

            //no proxy 设置
            httpRequest.Proxy = null;//不使用代理服务器
            httpRequest.KeepAlive = false;
            httpRequest.Method = "GET";
            httpRequest.Timeout = m_outTime;

            //进行缓存设置：本地缓存过 便不再去下载
            httpRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
            // The range end is inclusive, so count 64 asks for bytes 0 through 63, exactly count
            // bytes.
            httpRequest.AddRange(0, count - 1);

            //得到反馈
            using (HttpWebResponse response = httpRequest.GetResponse() as HttpWebResponse)
            {
                //长度不等认为是出毛病了
                if (response.ContentLength != count)
                {
                    LogForThread.Log("HttpDownloadSynchro DownloadBytes HttpWebResponse ContentLength size unequal to file size. Path = " + url + "\t ContentLength size = " + response.ContentLength + "\t file size = " + count.ToString());
                    return false;
                }

                //得到收到的数据流
                using (Stream stream = response.GetResponseStream())
                {
                    //读取返应信息 
                    byte[] buffer = new byte[count];
                    int length = stream.Read(buffer, 0, count);

                    // The request here is local, so Dispose cannot abort it; only this m_disposed
                    // check stops the loop.
                    while (length > 0 && !m_disposed)
                    {
                        m_waitOne.WaitOne();
                        for (int i = 0; i < length; i++)
                        {
                            bufferList.Add(buffer[i]);
                        }
                        // The final check compares the list's whole Count with count, so items
                        // already in bufferList count toward the total.
                        length = stream.Read(buffer, 0, count);
                    }

                    stream.Dispose();
                    stream.Close();
                }
                response.Close();
            }
            //最后比较文件大小
            return bufferList.Count == count;
        }
        catch (WebException e)
        {
            //获取返回的信息
            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
            {
                response.Close();
                LogForThread.DebugLogWebException(e);
            }
            else
            {
                LogForThread.DebugLogWebException(e);
            }
            return false;
        }
        catch (Exception e)
        {
            LogForThread.DebugLogException(e);
            return false;
        }
        finally
        {
            // The local request is aborted on every exit, whether the call succeeded, failed or
            // threw.
            if (httpRequest != null)
            {
                httpRequest.Abort();
                httpRequest = null;
            }
        }
    }

    #endregion

    #region 接口

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposing flag is not read, so the finalizer and Dispose run the same cleanup.
    /// </summary>
    protected void Dispose(bool disposing)
    {
        try
        {
            if (m_disposed)
                return;

            if (m_httpRequest != null)
            {
                m_httpRequest.Abort();
                m_httpRequest = null;
            }

            if (m_waitOne != null)
            {
                // A paused download is let go before the event closes.
                m_waitOne.Set();
                m_waitOne.Close();
                m_waitOne = null;
            }
            // After disposal the fields are reset and m_disposed stays true, which ends any
            // running read loop at its next check.
            m_outTime = -1;
            m_downSize = 0;
            m_disposed = true;
        }
        catch (Exception e)
        {
            LogForThread.DebugLogException(e);
        }
    }
    #endregion 实现接口
}
