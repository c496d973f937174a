/*
 * Tests the HTTP download classes against local servers: resuming onto a partial file, creating a
 * missing folder, accepting a file that is already whole, reading a reply with no length, and
 * pausing a byte download. The file tests serve a CdnData folder through Cdn, or use a one-shot
 * TCP server for the no-length case. They then poll the downloader's Completed flag before
 * checking Result and the bytes on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class DownloadTests
{
    // With needOld, an interrupted download goes on after the bytes already on disk.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AResumedDownloadAppendsToTheBytesOnDisk(bool async)
    {
        CdnData data = new CdnData();
        // The varied byte pattern means bytes appended at the wrong offset would fail the final
        // comparison.
        byte[] whole = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray();
        File.WriteAllBytes(data.Folder + "/Apk/game.apk", whole);
        string local = Harness.NewDir() + "/game.apk.temp";
        // The first 100000 of the 300000 bytes are already in the .temp file, yet TotalSize is
        // expected to report the full 300000.
        File.WriteAllBytes(local, whole.Take(100000).ToArray());
        using (Cdn cdn = new Cdn(data.Folder))
        using (HttpDownloadForUnityEx hdu = new HttpDownloadForUnityEx(cdn.Url + "/Apk/game.apk", local, -1, false, true, null))
        {
            hdu.Download(async);
            // Polls at most 500 times at 10 ms, about five seconds, and asserts Result even if
            // Completed never became true.
            for (int i = 0; i < 500 && !hdu.Completed; i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(hdu.Result);
            Assert.Equal(300000, hdu.TotalSize);
        }
        // Read only after the using block has disposed the downloader and the server.
        Assert.Equal(whole, File.ReadAllBytes(local));
    }

    // A save path whose folder isn't there yet gets its folder, a file already whole on disk
    // counts as done, and a reply that gives no length is read to its end.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AWholeFileArrivesInANewFolderAndWithNoLengthGiven(bool async)
    {
        CdnData data = new CdnData();
        byte[] whole = Enumerable.Range(0, 30000).Select(i => (byte)(i * 7 % 251)).ToArray();
        File.WriteAllBytes(data.Folder + "/Apk/game.apk", whole);
        string local = Harness.NewDir() + "/new/game.apk";
        using (Cdn cdn = new Cdn(data.Folder))
        {
            Assert.True(Fetch(cdn.Url + "/Apk/game.apk", local, false, async));
            Assert.Equal(whole, File.ReadAllBytes(local));
            // The second run passes needOld true onto a file that is already whole and must still
            // succeed and leave it unchanged.
            Assert.True(Fetch(cdn.Url + "/Apk/game.apk", local, true, async));
            Assert.Equal(whole, File.ReadAllBytes(local));
        }
        // Reuses the same path after the Cdn is disposed; this server answers a single request.
        Assert.True(Fetch(NoLength(whole), local, false, async));
        Assert.Equal(whole, File.ReadAllBytes(local));
    }

    // Pause holds a byte download until Continue.
    [Fact]
    public void APausedDownloadWaitsUntilContinued()
    {
        CdnData data = new CdnData();
        File.WriteAllBytes(data.Folder + "/Apk/game.apk", new byte[100]);
        using (Cdn cdn = new Cdn(data.Folder))
        using (HttpDownloadSynchro http = new HttpDownloadSynchro(-1))
        {
            List<byte> bytes = new List<byte>();
            bool result = false;
            http.Pause();
            Thread thread = new Thread(() => result = http.DownloadBytes(bytes, 64, cdn.Url + "/Apk/game.apk"));
            thread.Start();
            // A failed one-second Join shows the thread is still held by the earlier Pause.
            Assert.False(thread.Join(1000));
            Assert.Empty(bytes);
            http.Continue();
            Assert.True(thread.Join(5000) && result);
            // 64 of the file's 100 bytes are expected, matching the count passed to DownloadBytes.
            Assert.Equal(64, bytes.Count);
        }
    }

    static bool Fetch(string url, string local, bool needOld, bool async)
    {
        using (HttpDownloadForUnityEx hdu = new HttpDownloadForUnityEx(url, local, -1, false, needOld, null))
        {
            hdu.Download(async);
            for (int i = 0; i < 500 && !hdu.Completed; i++)
            {
                Thread.Sleep(10);
            }
            return hdu.Result;
        }
    }

    // Serves body once over HTTP/1.0 with no Content-Length, so the reply ends when the
    // connection closes.
    static string NoLength(byte[] body)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Thread thread = new Thread(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream);
                // Skips the request line and headers up to the blank line; a null from a closed
                // connection also ends the loop.
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
            listener.Stop();
        });
        // As a background thread it does not keep the test process alive if no client ever
        // connects.
        thread.IsBackground = true;
        thread.Start();
        return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/game.apk";
    }
}
