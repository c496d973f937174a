/*
 * Checks CompressListByList on a pack built in memory. It verifies the MD5, decodes every entry
 * without writing into place, then moves the results into place. An entry marked with true as the
 * last flag keeps its old file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class UnpackTests
{
    [Fact]
    public void PackDataIsUnpackedIntoPlaceAndAnIgnoredFileStays()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir + "/res");
        File.WriteAllText(dir + "/res/kept.txt", "old");
        Pack pack = new Pack(Pack.Entry("/res/a.txt", "alpha"), Pack.Entry("/res/kept.txt", "new"), Pack.Entry("/res/b.txt", "beta!"));
        List<AssetInfoEx> infos = new List<AssetInfoEx>
        {
            new AssetInfoEx("", dir + "/res/a.txt", 5, true, false),
            new AssetInfoEx("", dir + "/res/kept.txt", 3, true, true),
            new AssetInfoEx("", dir + "/res/b.txt", 5, true, false),
        };
        int count;
        float percent;
        // The data starts after the 20 header bytes and the index; until MoveTempToLocal, a.txt is
        // still absent.
        using (CompressListByList decode = new CompressListByList(new MemoryStream(pack.Bytes), pack.Md5, 20 + (int)pack.DecodeSize, infos))
        {
            Assert.True(decode.IsEqual());
            Assert.True(decode.DecodeAllFile(out count, out percent));
            Assert.False(File.Exists(dir + "/res/a.txt"));
            decode.MoveTempToLocal(out percent);
        }
        // The count includes all three entries, the ignored one among them.
        Assert.Equal(3, count);
        Assert.Equal("alpha", File.ReadAllText(dir + "/res/a.txt"));
        Assert.Equal("beta!", File.ReadAllText(dir + "/res/b.txt"));
        Assert.Equal("old", File.ReadAllText(dir + "/res/kept.txt"));
        // Exactly three files remain, so no temporary files are left beside them.
        Assert.Equal(3, Directory.GetFiles(dir + "/res").Length);
    }
}
