/*
 * Tests the pack download and unpack rules of AssetPackManagerEx against a CDN folder served over
 * HTTP. Manager prepares the data directory and builds a checked manager. Begin starts the
 * background worker, and Load waits for its one callback and returns its bool. Each test then
 * checks which files landed in the data directory and which pack versions were saved. Packs come
 * from CdnData.Add, so their MD5, sizes and index match the CDN's version.ini unless a test alters
 * the served bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

// The rules the forced update rests on, through AssetPackManagerEx as LoadingScript creates it.
public class PackRuleTests
{
    /// <summary>
    /// The local header every test starts from; tests append the pack lines they want to be known
    /// locally.
    /// </summary>
    const string LocalHeader = "<Version>1.0.0</Version><GameVersion>1.0.0</GameVersion><CopyDone>2</CopyDone>\n";

    // The version files as LoadVersion leaves them: the local one, and the CDN's in version.tmp.ini.
    internal static AssetPackManagerEx Manager(CdnData cdn, Cdn server, string data, string local)
    {
        Application.persistentDataPath = data;
        Application.platform = RuntimePlatform.Android;
        File.WriteAllText(data + "/version.ini", local);
        // Copied with overwrite on, so the server list always comes from this CDN folder.
        File.Copy(cdn.Folder + "/version.ini", data + "/version.tmp.ini", true);
        // The server's version container is passed before the local one.
        AssetPackManagerEx manager = new AssetPackManagerEx(0, new TextVersionContainerEx(data + "/version.tmp.ini"), new TextVersionContainerEx(data + "/version.ini"), server.Url);
        manager.CanLoadAsset = true;
        // Every manager is checked before it is returned, so tests start from the result of
        // CheckAssets.
        manager.CheckAssets();
        return manager;
    }

    // Starts the worker, once one that called back before has ended.
    internal static void Begin(AssetPackManagerEx manager, UpdateAssetsCallback callback)
    {
        // LoadAssets gives false while it cannot start; the loop retries every 20 ms and fails the
        // test after 100 tries, about two seconds.
        for (int i = 0; !manager.LoadAssets(callback); i++)
        {
            Assert.True(i < 100);
            Thread.Sleep(20);
        }
    }

    // Runs the worker and gives what it called back.
    internal static bool Load(AssetPackManagerEx manager)
    {
        ManualResetEvent done = new ManualResetEvent(false);
        // Set on the worker thread and read only after WaitOne returns; a worker that never calls
        // back fails the assert after 20 seconds.
        object result = null;
        Begin(manager, r => { result = r; done.Set(); });
        Assert.True(done.WaitOne(TimeSpan.FromSeconds(20)));
        return (bool)result;
    }

    [Fact]
    public void ForcedPacksRunInOrderAndTheFirstPackDoesNotOverwriteTheirFiles()
    {
        CdnData cdn = new CdnData();
        // Packs are added out of the expected order, so the order assert below tests the manager's
        // own ordering, not insertion order.
        cdn.Add("resources_1first", "1.0.0", Pack.Entry("/r/a.txt", "first"), Pack.Entry("/r/d.txt", "first"));
        cdn.Add("resources_forceupdate2", "1.0.0", Pack.Entry("/r/b.txt", "f2"));
        cdn.Add("resources_forceupdate1", "1.0.0", Pack.Entry("/r/a.txt", "f1"), Pack.Entry("/r/b.txt", "f1"));
        cdn.Add("resources_script", "1.0.1", Pack.Entry("/r/c.txt", "script"));
        cdn.Add("resources_forceupdate", "1.0.0", Pack.Entry("/r/e.txt", "f0"));
        // resources_new is not forced, so only its file's absence is checked.
        cdn.Add("resources_new", "1.0.0", Pack.Entry("/r/n.txt", "new"));
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            AssetPackManagerEx manager = Manager(cdn, server, data, LocalHeader + "<PackName>resources_script</PackName><Version>1.0.0</Version>\n");
            // Each pack's version is saved as soon as it is unpacked.
            List<string> order = new List<string>();
            // Runs after each pack and records every pack whose local version now equals the
            // server's, so order lists packs in the sequence they finished.
            manager.RegistSetPackVersion(p =>
            {
                foreach (KeyValuePair<string, PackVersionEx> pack in manager.XmlLocalVersion.Versions)
                {
                    if (!order.Contains(pack.Key) && pack.Value.intVersion.Compare(manager.XmlServerVersion.GetPackVersion(pack.Key)) == 0)
                    {
                        order.Add(pack.Key);
                    }
                }
            });
            Assert.True(manager.HasForceUpdate());
            manager.EnqueueFoeceUpdateAssetPackList();
            Assert.True(Load(manager));

            // The script pack comes first, then the forced packs with the unnumbered one before 1
            // and 2, and resources_1first last.
            Assert.Equal(new[] { "resources_script", "resources_forceupdate", "resources_forceupdate1", "resources_forceupdate2", "resources_1first" }, order);
            // a.txt is in both resources_1first and resources_forceupdate1; it ends as f1 even
            // though resources_1first ran last. d.txt, which only resources_1first has, is still
            // written.
            Assert.Equal("f1", File.ReadAllText(data + "/r/a.txt"));
            Assert.Equal("f2", File.ReadAllText(data + "/r/b.txt"));
            Assert.Equal("first", File.ReadAllText(data + "/r/d.txt"));
            Assert.False(File.Exists(data + "/r/n.txt"));
            // The forced pack keeps its index file; resources_1first leaves neither its index nor
            // its pack behind, yet its version is saved.
            Assert.True(File.Exists(data + "/resources_forceupdate1.ini"));
            Assert.False(File.Exists(data + "/resources_1first.ini"));
            Assert.False(File.Exists(data + "/resources_1first.pack"));
            Assert.Equal("1.0.0", new TextVersionContainerEx(data + "/version.ini").GetPackVersion("resources_1first").version);
        }
    }

    [Fact]
    public void FilesOfAForcedPackFromAnEarlierRunAreNotOverwrittenByOtherPacks()
    {
        CdnData cdn = new CdnData();
        Pack forced = cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/r/a.txt", "f1"));
        cdn.Add("resources_extra", "1.0.0", Pack.Entry("/r/a.txt", "extra"), Pack.Entry("/r/x.txt", "extra"));
        string data = Harness.NewDir();
        Directory.CreateDirectory(data + "/r");
        File.WriteAllText(data + "/r/a.txt", "f1 from before");
        // The forced pack is already at the server version and its index from the earlier run
        // lists a.txt, so HasForceUpdate is false, and a.txt must survive resources_extra writing
        // the same path.
        File.WriteAllText(data + "/resources_forceupdate1.ini", "<Version>1.0.0</Version>\n<Index>1</Index><Path>/r/a.txt</Path><FileSize>2</FileSize>\n");
        using (Cdn server = new Cdn(cdn.Folder))
        {
            AssetPackManagerEx manager = Manager(cdn, server, data, LocalHeader + forced.Line("resources_forceupdate1", "1.0.1") + "\n");
            Assert.False(manager.HasForceUpdate());
            // Every pack is queued, not only forced ones; resources_extra is the one that needs
            // downloading.
            manager.EnqueueAllAssetPackDownloadTaskMonitorToList();
            Assert.True(Load(manager));
        }
        Assert.Equal("f1 from before", File.ReadAllText(data + "/r/a.txt"));
        Assert.Equal("extra", File.ReadAllText(data + "/r/x.txt"));
    }

    [Fact]
    public void APackResumesFromMatchingBytesOnDiskAndADataMismatchStartsOverFromZero()
    {
        CdnData cdn = new CdnData();
        Pack pack = cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/r/a.txt", new string('a', 5000)));
        string data = Harness.NewDir();
        // The MD5 header and the index are right, the data that follows is not.
        byte[] partial = new byte[pack.Bytes.Length - 1000];
        // Only the 20 header bytes plus the index are copied; the rest stays zero, so the file has
        // the length of a partly downloaded pack, 1000 bytes short, but wrong data.
        Array.Copy(pack.Bytes, partial, 20 + pack.DecodeSize);
        File.WriteAllBytes(data + "/resources_forceupdate1.pack", partial);
        using (Cdn server = new Cdn(cdn.Folder))
        {
            AssetPackManagerEx manager = Manager(cdn, server, data, LocalHeader);
            // The bytes on disk count as done, the whole partial file, before its data has been
            // checked.
            manager.WindUpAnAccount();
            Assert.Equal(partial.Length, manager.ProgressFoeceUpdateDoneSize);
            manager.EnqueueFoeceUpdateAssetPackList();

            // The load resumes from those bytes, fails the data check, deletes the pack and writes
            // no file.
            Assert.False(Load(manager));
            Assert.False(File.Exists(data + "/r/a.txt"));
            Assert.False(File.Exists(data + "/resources_forceupdate1.pack"));
            // After the failure the done size is zero again, and the next load downloads from the
            // start and succeeds.
            manager.WindUpAnAccount();
            Assert.Equal(0, manager.ProgressFoeceUpdateDoneSize);

            Assert.True(Load(manager));
            Assert.Equal(new string('a', 5000), File.ReadAllText(data + "/r/a.txt"));
        }
    }

    [Fact]
    public void APackWithAnEntryOutsidePersistentDataIsAborted()
    {
        CdnData cdn = new CdnData();
        // The second path climbs out of the data directory; the whole pack is aborted, so even the
        // valid a.txt is not written and no version is saved.
        cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/r/a.txt", "in"), Pack.Entry("/../outside.txt", "out"));
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            AssetPackManagerEx manager = Manager(cdn, server, data, LocalHeader);
            manager.EnqueueFoeceUpdateAssetPackList();
            Assert.False(Load(manager));
        }
        Assert.False(File.Exists(data + "/r/a.txt"));
        Assert.False(File.Exists(data + "/../outside.txt"));
        Assert.False(new TextVersionContainerEx(data + "/version.ini").HasPackVersion("resources_forceupdate1"));
    }

    [Fact]
    public void APackWhoseHeaderOnTheCdnDiffersFromVersionIniIsNotDownloaded()
    {
        CdnData cdn = new CdnData();
        Pack pack = cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/r/a.txt", "new"));
        byte[] other = (byte[])pack.Bytes.Clone();
        // Flipping the first byte changes the MD5 in the served header, so it no longer matches
        // the MD5 in the CDN's version.ini, which still describes the original pack.
        other[0] ^= 0xff;
        File.WriteAllBytes(cdn.Folder + "/Assets/0/resources_forceupdate1.pack", other);
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            AssetPackManagerEx manager = Manager(cdn, server, data, LocalHeader);
            manager.EnqueueFoeceUpdateAssetPackList();
            Assert.False(Load(manager));
        }
        Assert.False(File.Exists(data + "/resources_forceupdate1.pack"));
    }
}
