/*
 * Drives AssetPackManagerEx as the game would. The tests size a section of packs by a level,
 * chapter, pet or mount limit and download it with LoadAssets, run an update and then a full
 * download while polling progress, and delete everything mid-download. Each test writes packs and
 * a version.ini into a CdnData folder, serves it with Cdn, and builds the manager over a fresh
 * data folder with a local version header. Results are checked through version callbacks, progress
 * sizes and the files left on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The calls the game makes on LoadingScript.Instance.AssetManager once it runs.
public class GameCallTests
{
    /// <summary>
    /// Local version header; a test may append its own pack lines after it.
    /// </summary>
    const string LocalHeader = "<Version>1.0.0</Version><GameVersion>1.0.0</GameVersion><CopyDone>2</CopyDone>\n";

    /// <summary>
    /// Level, chapter, pet and mount all get the same value, so one row number governs every
    /// section type.
    /// </summary>
    static string Values(int value, string previous)
    {
        return "<Level>" + value + "</Level><Chapter>" + value + "</Chapter><PetID>" + value + "</PetID><MountID>" + value + "</MountID><PreviousPack>" + previous + "</PreviousPack>";
    }

    // Packs a to f, each with its level, chapter, pet and mount value and its previous pack.
    static Dictionary<string, Pack> SectionPacks(CdnData cdn)
    {
        Dictionary<string, Pack> packs = new Dictionary<string, Pack>();
        // Each row is name, value and previous pack; d names a pack that does not exist, and c
        // points to e, which comes later.
        string[][] rows =
        {
            new[] { "a", "5", "" }, new[] { "b", "12", "a" }, new[] { "c", "12", "e" },
            new[] { "d", "12", "missing" }, new[] { "e", "10", "" }, new[] { "f", "20", "b" },
        };
        List<string> lines = new List<string>();
        foreach (string[] row in rows)
        {
            // The entry text is the row's letter repeated value times ten, for example 120 'b'
            // characters.
            Pack pack = new Pack(Pack.Entry("/resources/" + row[0] + ".txt", new string(row[0][0], int.Parse(row[1]) * 10)));
            File.WriteAllBytes(cdn.Folder + "/Assets/0/" + row[0] + ".pack", pack.Bytes);
            lines.Add(pack.Line(row[0], "1.0.0", Values(int.Parse(row[1]), row[2])));
            packs[row[0]] = pack;
        }
        // Written directly instead of through CdnData.Add so each line can carry the section
        // values.
        File.WriteAllText(cdn.Folder + "/version.ini", cdn.Header + "\n" + string.Join("\n", lines) + "\n");
        return packs;
    }

    static long Size(Dictionary<string, Pack> packs, params string[] names)
    {
        // Sums pack byte lengths, the unit that ProgressSectionUnloadSize is compared against.
        return names.Sum(n => packs[n].Bytes.Length);
    }

    [Fact]
    public void ASectionOfPacksIsDownloadedAndEachVersionReported()
    {
        CdnData cdn = new CdnData();
        Dictionary<string, Pack> packs = SectionPacks(cdn);
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            AssetPackManagerEx manager = PackRuleTests.Manager(cdn, server, data, LocalHeader);
            int reported = 0;
            manager.RegistSetPackVersion(p => reported++);
            manager.GetSectionDonwLoadCount(eCheckLoadType.Level, 10);
            // With limit 10, a (5) and e (10) count, so the limit is inclusive; b (12) comes in
            // with its previous pack a, while c, d and f stay out.
            Assert.Equal(Size(packs, "a", "b", "e"), manager.ProgressSectionUnloadSize);

            ManualResetEvent done = new ManualResetEvent(false);
            List<object> first = new List<object>();
            bool second = false;
            Assert.True(manager.LoadAssets(r => { first.Add(r); done.Set(); }));
            // A call made while the first worker runs returns false, and its callback is never
            // invoked.
            Assert.False(manager.LoadAssets(r => second = true));
            Assert.True(done.WaitOne(20000));
            Assert.Equal(new object[] { true }, first);
            Assert.False(second);
            // One version report for each of the three packs downloaded.
            Assert.Equal(3, reported);
            Assert.Equal(new[] { "a.txt", "b.txt", "e.txt" }, Directory.GetFiles(data + "/resources").Select(Path.GetFileName).OrderBy(n => n));

            // Once the worker has ended, LoadAssets starts again.
            manager.GetSectionDonwLoadCount(eCheckLoadType.Chapter, 10);
            // a, b and e are now local, so the Chapter section counts only c.
            Assert.Equal(Size(packs, "c"), manager.ProgressSectionUnloadSize);
            Assert.True(PackRuleTests.Load(manager));
            Assert.True(File.Exists(data + "/resources/c.txt"));
        }
    }

    [Theory]
    [InlineData(eCheckLoadType.Level, 65536 + 10, "a b e")]
    [InlineData(eCheckLoadType.Chapter, 10, "a b c e")]
    [InlineData(eCheckLoadType.PetID, 10, "a b c e")]
    [InlineData(eCheckLoadType.MountID, 10, "a b c e")]
    public void ASectionTakesPacksWithinTheLimitOrWhosePreviousPackIs(eCheckLoadType type, uint limit, string expected)
    {
        CdnData cdn = new CdnData();
        Dictionary<string, Pack> packs = SectionPacks(cdn);
        using (Cdn server = new Cdn(cdn.Folder))
        {
            AssetPackManagerEx manager = PackRuleTests.Manager(cdn, server, Harness.NewDir(), LocalHeader);
            manager.GetSectionDonwLoadCount(type, limit);
            Assert.Equal(Size(packs, expected.Split(' ')), manager.ProgressSectionUnloadSize);
        }
    }

    [Fact]
    public void WholeDownloadsTakePreviousPacksFirstAndEndWithTheCdnVersion()
    {
        CdnData cdn = new CdnData();
        cdn.Add("x", "1.0.0", Pack.Entry("/resources/x.txt", new string('x', 200000)));
        cdn.Add("y", "1.0.0", Pack.Entry("/resources/y.txt", "y"));
        cdn.Add("u", "1.0.1", Pack.Entry("/resources/u.txt", "u"));
        // Inserts PreviousPack y into x's line so that x depends on y.
        File.WriteAllText(cdn.Folder + "/version.ini", File.ReadAllText(cdn.Folder + "/version.ini").Replace("<PackName>x</PackName><Version>1.0.0</Version>", "<PackName>x</PackName><Version>1.0.0</Version><PreviousPack>y</PreviousPack>"));
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder, "400k"))
        {
            // Locally u is 1.0.0 against the CDN's 1.0.1, so an update exists; x and y are not
            // local, so new assets exist too.
            AssetPackManagerEx manager = PackRuleTests.Manager(cdn, server, data, LocalHeader + "<PackName>u</PackName><Version>1.0.0</Version>\n");
            Assert.True(manager.HasUpdateAsset());
            Assert.True(manager.HasNewAsset());
            manager.EnqueueMD5AssetPackList();
            // The update pass clears HasUpdateAsset but keeps the new packs pending and leaves
            // version.tmp.ini in place.
            Assert.True(PackRuleTests.Load(manager));
            Assert.False(manager.HasUpdateAsset());
            Assert.True(manager.HasNewAsset());
            Assert.True(File.Exists(data + "/version.tmp.ini"));

            List<string> order = new List<string>();
            // Records the newest local version key at each report, which gives the order the packs
            // were committed.
            manager.RegistSetPackVersion(p => order.Add(manager.XmlLocalVersion.Versions.Keys.Last()));
            manager.EnqueueAllAssetPackDownloadTaskMonitorToList();
            ManualResetEvent done = new ManualResetEvent(false);
            PackRuleTests.Begin(manager, r => done.Set());
            List<long> progress = new List<long>();
            // Polls every 20 ms so that the asserts can find a sample strictly between 0 and
            // ProgressTotalSize.
            while (!done.WaitOne(20))
            {
                manager.Fresh();
                manager.WindUpAnAccount();
                progress.Add(manager.ProgressDoneSize);
            }
            // One last tally after the signal, so that ProgressDoneSize reaches the total.
            manager.WindUpAnAccount();

            // y comes before x although x is listed first, because x names y as its previous pack.
            Assert.Equal(new[] { "y", "x" }, order);
            Assert.Contains(progress, p => p > 0 && p < manager.ProgressTotalSize);
            Assert.True(progress.All(p => p <= manager.ProgressTotalSize));
            Assert.Equal(manager.ProgressTotalSize, manager.ProgressDoneSize);
            Assert.False(manager.HasNewAsset());
            Assert.Equal("1.0.1", new TextVersionContainerEx(data + "/version.ini").GetVersion().version);
            Assert.False(File.Exists(data + "/version.tmp.ini"));
        }
    }

    [Fact]
    public void DeletedAllFileStopsTheWorkerAndRemovesTheDownloads()
    {
        CdnData cdn = new CdnData();
        cdn.Add("big", "1.0.0", Pack.Entry("/resources/big.txt", new string('b', 400000)));
        string data = Harness.NewDir();
        // A folder the manager never downloaded, to show that deletion removes the whole resources
        // tree.
        Directory.CreateDirectory(data + "/resources/old");
        File.WriteAllText(data + "/resources/old/kept.txt", "old");
        using (Cdn server = new Cdn(cdn.Folder, "200k"))
        {
            AssetPackManagerEx manager = PackRuleTests.Manager(cdn, server, data, LocalHeader);
            manager.EnqueueAllAssetPackDownloadTaskMonitorToList();
            bool called = false;
            Assert.True(manager.LoadAssets(r => called = true));
            // Waits up to about two seconds for big.pack, so that the deletion lands mid-download.
            for (int i = 0; i < 200 && !File.Exists(data + "/big.pack"); i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(File.Exists(data + "/big.pack"));

            manager.DeletedAllFile("");
            // After this wait, called is still false, so the load callback did not run after the
            // deletion.
            Thread.Sleep(2500);
            Assert.False(called);
            Assert.False(Directory.Exists(data + "/resources"));
            Assert.False(File.Exists(data + "/big.pack"));
            Assert.False(File.Exists(data + "/version.ini"));
            Assert.False(File.Exists(data + "/version.tmp.ini"));
        }
    }
}
