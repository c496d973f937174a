/*
 * Round-trips version.ini and pack .ini files: each test sets fields through a container, saves,
 * makes further changes, and then rereads the file with a new container. The asserts show which
 * values reached the disk and how padded strings and duplicates come back.
 */
using System.IO;
using Xunit;

public class VersionFileTests
{
    [Fact]
    public void AChangedVersionIniReadsBackTheSame()
    {
        string path = Harness.NewDir() + "/version.ini";
        TextVersionContainerEx saved = new TextVersionContainerEx(path);
        // The padded text reads back as "1.2.3", so the spaces are trimmed.
        saved.SetVersion(" 1.2.3 ");
        saved.SetGameVersion(new StringVersionEx("2.0.1"));
        saved.SetOldGameVersion("1.9.0");
        saved.SetHighVersion("2.1.0");
        saved.SetAssetVersion("1.2.4");
        saved.SetCopyDone(true);
        saved.SetOpenApk(false);
        saved.SetOpenAsset(false);
        saved.SetHighEnter(true);
        saved.AddPackVersion(new PackVersionEx(new StringVersionEx("1.0.7"), "resources_a", 12, 0, 3, 4, 5, "resources_b", "00ff", 1000, 200));
        saved.AddPackVersion(new PackVersionEx(new StringVersionEx("1.0.0"), "resources_b", 1, 0, 1, 1, 1, "", "", 10, 2));
        saved.SetPackVersion("resources_b", new StringVersionEx("1.0.2"));
        saved.SetPackLevel("resources_b", 70);
        saved.Save();
        // Removal returns true while the pack exists and false once it is gone.
        Assert.True(saved.RemovePackVersion("resources_a") && !saved.RemovePackVersion("resources_a"));
        // The removal and re-add come after Save; the reread still finds both packs, so Count is
        // 2.
        saved.AddPackVersion(new PackVersionEx(new StringVersionEx("1.0.7"), "resources_a", 12, 0, 3, 4, 5, "resources_b", "00ff", 1000, 200));

        TextVersionContainerEx read = new TextVersionContainerEx(path);
        Assert.Equal(new[] { "1.2.3", "2.0.1", "1.9.0", "2.1.0", "1.2.4" }, new[] { read.GetVersion().version, read.GetGameVersion().version, read.GetOldGameVersion().version, read.GetHighVersion().version, read.GetAssetVersion().version });
        Assert.Equal(new[] { true, false, false, true }, new[] { read.GetCopyDone(), read.GetOpenApk(), read.GetOpenAsset(), read.GetHighEnter() });
        Assert.Equal(2, read.Count);
        Assert.Equal("1.0.7", read.GetPackVersion("resources_a").version);
        // The fields follow the constructor's argument order, skipping its 0 argument.
        Assert.Equal(new object[] { (ushort)12, 3u, 4u, 5u, "resources_b", "00ff", 1000L, 200L },
            new object[] { read.GetPackLevel("resources_a"), read.GetPackChapter("resources_a"), read.GetPackPetID("resources_a"), read.GetPackMountID("resources_a"), read.GetPackPreviousPack("resources_a"), read.GetPackMD5Code("resources_a"), read.GetPackSize("resources_a"), read.GetDecodeSize("resources_a") });
        Assert.Equal("1.0.2", read.GetPackVersion("resources_b").version);
        // resources_b's level, raised to 70, beats resources_a's 12, so both the maximum level and
        // its pack name come from resources_b.
        Assert.Equal((ushort)70, read.GetMaxLevel());
        Assert.Equal("resources_b", read.GetMaxPackName());
        // Compared with the stored 1.9.0, the argument 2.0.0 gives a positive result.
        Assert.True(read.CompareOldGameVersion(new StringVersionEx("2.0.0")) > 0);
    }

    [Fact]
    public void AChangedPackIniReadsBackTheSame()
    {
        string path = Harness.NewDir() + "/resources_a.ini";
        TextConfigContainerEx saved = new TextConfigContainerEx(path);
        saved.SetVersion(new IntVersionEx("1.0.3"));
        saved.Append(new TextLineEx("/r/a.txt", 10), false);
        saved.Append(new TextLineEx("/r/b.txt", 20), false);
        // The padded key " /r/b.txt " replaces the existing entry; a key not present returns false
        // and adds nothing.
        Assert.True(saved.SetTextLine("/r/b.txt", new TextLineEx(" /r/b.txt ", 25)));
        Assert.False(saved.SetTextLine("/r/c.txt", new TextLineEx("/r/c.txt", 1)));
        saved.Save();
        // Appends with true reach the file even after Save: c adds 5 and a's 10 becomes 15, so 15
        // + 25 + 5 = 45 across 3 entries.
        saved.Append(new TextLineEx("/r/c.txt", 5), true);
        saved.Append(new TextLineEx("/r/a.txt", 15), true);

        TextConfigContainerEx read = new TextConfigContainerEx(path);
        Assert.Equal("1.0.3", read.GetVersion().version);
        Assert.Equal(3, read.Count);
        Assert.Equal(45, read.TotalSize);
        Assert.Equal(25, read.GetTextLineElement("/r/b.txt").size);
        Assert.Null(read.GetTextLineElement("/r/d.txt"));
        // DeletedFile removes the .ini from disk.
        read.DeletedFile();
        Assert.False(File.Exists(path));
    }
}
