using System.IO;
using System.Linq;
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
        byte[] whole = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray();
        File.WriteAllBytes(data.Folder + "/Apk/game.apk", whole);
        string local = Harness.NewDir() + "/game.apk.temp";
        File.WriteAllBytes(local, whole.Take(100000).ToArray());
        using (Cdn cdn = new Cdn(data.Folder))
        using (HttpDownloadForUnityEx hdu = new HttpDownloadForUnityEx(cdn.Url + "/Apk/game.apk", local, -1, false, true, null))
        {
            hdu.Download(async);
            for (int i = 0; i < 500 && !hdu.Completed; i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(hdu.Result);
            Assert.Equal(300000, hdu.TotalSize);
        }
        Assert.Equal(whole, File.ReadAllBytes(local));
    }
}
