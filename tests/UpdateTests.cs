/*
 * Runs the loader scene end to end against a local CDN server built from CdnData folders or sample
 * folders, covering forced pack updates, install-pack offers, retries and the network boxes. Each
 * test starts a scene with Harness.Start and a fresh data folder, then steps it with
 * Harness.Screens or RunUntil until a screen or box condition holds. It then clicks box buttons
 * and checks files and version.ini in the data folder. Application.internetReachability,
 * Application.Opened and Application.IsQuitting are static values that the tests set or read
 * between steps.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

// The update jobs and their message boxes, from the loader scene's start.
public class UpdateTests
{
    /// <summary>
    /// The install pack's file name, used in the CDN's Apk folder and in the data folder, with
    /// ".temp" appended for a partial download.
    /// </summary>
    const string Apk = "1_0_1(0)longqizhange.apk";
    /// <summary>
    /// The whole box text is compared, so any change to the loader's wording breaks these asserts.
    /// </summary>
    static readonly string NetworkBox = "box: The network is unavailable or slow. Please check your connection. [cancel: Quit] [ok: Retry]";

    /// <summary>
    /// Keeps the scene text from the first "box: " marker onward and drops the screen line before
    /// it; with no box shown, IndexOf gives -1 and Substring throws.
    /// </summary>
    static string Box(LoaderScene scene)
    {
        string shown = scene.Show();
        return shown.Substring(shown.IndexOf("box: "));
    }

    /// <summary>
    /// Sets the static reachability every scene reads; it stays set until the next call.
    /// </summary>
    static void Online(bool online)
    {
        Application.internetReachability = online ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
    }

    [Fact]
    public void QuittingDuringAForcedUpdateStopsItAndTheNextStartFinishesIt()
    {
        CdnData cdn = new CdnData();
        cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/resources/text/news.txt", "news"));
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            LoaderScene scene = Harness.Start(server.Url, data);
            Harness.Screens(scene, () => scene.Show().StartsWith("loading: Downloading update"));
            // The quit is requested while the pack download screen is up.
            Application.Quit();
            // The condition never holds, so this just runs the scene for one second so the loader
            // can react to the quit.
            scene.RunUntil(() => false, 1);
            // Neither the unpacked file nor the pack's version entry may exist, so the next start
            // still sees the pack as missing.
            Assert.False(File.Exists(data + "/resources/text/news.txt"));
            Assert.False(new TextVersionContainerEx(data + "/version.ini").HasPackVersion("resources_forceupdate1"));

            scene = Harness.Start(server.Url, data);
            Harness.UntilGameStarts(scene);
            Assert.Equal("news", File.ReadAllText(data + "/resources/text/news.txt"));
        }
    }

    [Fact]
    public void AFailedForcedPackIsTriedAgainThroughTheNetworkBoxWhenOffline()
    {
        CdnData cdn = new CdnData();
        // 3000 characters make the pack long enough that its first 1000 bytes are a truncated
        // pack.
        Pack pack = cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/resources/text/news.txt", new string('n', 3000)));
        string packFile = cdn.Folder + "/Assets/0/resources_forceupdate1.pack";
        File.WriteAllBytes(packFile, pack.Bytes.Take(1000).ToArray());
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            LoaderScene scene = Harness.Start(server.Url, data);
            // Online, the loader tries again by itself.
            Harness.Screens(scene, () => scene.Show().StartsWith("loading: Downloading update"));
            // For two seconds while online, no box or game appears, because the failed pack is
            // retried silently.
            Assert.False(scene.RunUntil(() => scene.BoxOpen || scene.GameStarted, 2));

            // Going offline makes the same failure surface as the network box.
            Online(false);
            Harness.Screens(scene, () => scene.BoxOpen);
            Assert.Equal(NetworkBox, Box(scene));

            // The full pack is restored before Retry, so the next attempt succeeds and writes all
            // 3000 characters.
            File.WriteAllBytes(packFile, pack.Bytes);
            Online(true);
            scene.Click(true);
            Harness.UntilGameStarts(scene);
            Assert.Equal(new string('n', 3000), File.ReadAllText(data + "/resources/text/news.txt"));
        }
    }

    [Fact]
    public void ANewerGameOffersTheInstallPackAndOkDownloadsAndInstallsIt()
    {
        CdnData cdn = new CdnData();
        // Raising both GameVersion and HighVersion to 1.0.1 puts the installed 1.0.0 behind the
        // CDN.
        cdn.Header = cdn.Header.Replace("<GameVersion>1.0.0", "<GameVersion>1.0.1").Replace("<HighVersion>1.0.0", "<HighVersion>1.0.1");
        cdn.Save();
        // 300000 bytes in a repeating 0..252 pattern, so any misplaced byte fails the equality
        // check.
        byte[] apk = Enumerable.Range(0, 300000).Select(i => (byte)(i % 253)).ToArray();
        File.WriteAllBytes(cdn.Folder + "/Apk/" + Apk, apk);
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder, "600k"))
        {
            LoaderScene scene = Harness.Start(server.Url, data);
            Harness.Screens(scene, () => scene.BoxOpen);
            Assert.Equal("box: A new version of the game is available. Your version: 1.0.0 [cancel: Later] [ok: Update]", Box(scene));
            scene.Click(true);
            List<string> screens = Harness.Screens(scene, () => Application.Opened.Count > 0);
            // 300000 bytes / 1024 = 292.97KB, the total the progress screen shows.
            Assert.Contains(screens, s => s.StartsWith("loading: Downloading the new version: ") && s.Contains(" / 292.97KB (please stay online)"));
            Assert.Equal("file://" + data + "/" + Apk, Application.Opened[0]);
            Assert.Equal(apk, File.ReadAllBytes(data + "/" + Apk));

            // Once downloaded, it is handed over at once.
            scene = Harness.Start(server.Url, data);
            Harness.Screens(scene, () => Application.Opened.Count > 0);
            Assert.False(scene.BoxOpen);
        }
    }

    [Fact]
    public void CancelOnTheInstallPackBoxGoesIntoTheGame()
    {
        CdnData cdn = new CdnData();
        cdn.Header = cdn.Header.Replace("<GameVersion>1.0.0", "<GameVersion>1.0.1").Replace("<HighVersion>1.0.0", "<HighVersion>1.0.1");
        cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/resources/text/news.txt", "news"));
        using (Cdn server = new Cdn(cdn.Folder))
        {
            string data = Harness.NewDir();
            LoaderScene scene = Harness.Start(server.Url, data);
            Harness.Screens(scene, () => scene.BoxOpen);
            // Later skips the install pack, but the forced pack update still runs before the game
            // starts.
            scene.Click(false);
            Harness.UntilGameStarts(scene);
            Assert.Equal("news", File.ReadAllText(data + "/resources/text/news.txt"));
        }
    }

    [Fact]
    public void AFailedInstallPackDownloadIsTriedAgainAndResumes()
    {
        CdnData cdn = new CdnData();
        // Only GameVersion is raised here; HighVersion is left at 1.0.0.
        cdn.Header = cdn.Header.Replace("<GameVersion>1.0.0", "<GameVersion>1.0.1");
        cdn.Save();
        byte[] apk = Enumerable.Range(0, 300000).Select(i => (byte)(i % 249)).ToArray();
        string data = Harness.NewDir();
        // A 100000-byte partial download whose bytes match the start of the file later served.
        File.WriteAllBytes(data + "/" + Apk + ".temp", apk.Take(100000).ToArray());
        using (Cdn server = new Cdn(cdn.Folder))
        {
            LoaderScene scene = Harness.Start(server.Url, data);
            Harness.Screens(scene, () => scene.BoxOpen);
            scene.Click(true);
            // The CDN has no install pack yet, so for one second the download neither opens a file
            // nor shows a box.
            Assert.False(scene.RunUntil(() => scene.BoxOpen || Application.Opened.Count > 0, 1));

            // Once the file appears, the ongoing retries finish the download, and the result must
            // equal all 300000 bytes.
            File.WriteAllBytes(cdn.Folder + "/Apk/" + Apk, apk);
            Harness.Screens(scene, () => Application.Opened.Count > 0);
            Assert.Equal(apk, File.ReadAllBytes(data + "/" + Apk));
        }
    }

    [Fact]
    public void AfterACoverInstallTheSavedPacksCarryOverAndTheGameStarts()
    {
        string data = Harness.NewDir();
        using (Cdn sample = new Cdn(Path.Combine(Harness.Repo, "example/sample/cdn")))
        {
            // A first full run from the sample CDN fills the data folder and its version.ini.
            Harness.UntilGameStarts(Harness.Start(sample.Url, data));
        }
        // Adds a pack entry to the local version.ini that the new install and CDN do not list.
        File.AppendAllText(data + "/version.ini", "<PackName>resources_extra</PackName><Version>1.0.3</Version>\n");
        // The new install pack bundles version 1.0.1, as the CDN now says.
        string streaming = Harness.CopyOf("StreamingAssets");
        File.WriteAllText(streaming + "/version.ini", File.ReadAllText(streaming + "/version.ini").Replace("<GameVersion>1.0.0", "<GameVersion>1.0.1"));
        // The CDN copy is raised to 1.0.1 as well, so the new install is neither behind nor ahead
        // of it.
        string cdnFolder = Harness.CopyOf("cdn");
        File.WriteAllText(cdnFolder + "/version.ini", File.ReadAllText(cdnFolder + "/version.ini").Replace("<GameVersion>1.0.0", "<GameVersion>1.0.1").Replace("<HighVersion>1.0.0", "<HighVersion>1.0.1"));
        using (Cdn cdn = new Cdn(cdnFolder))
        {
            // After this run, the local file must show the new game version and a finished copy,
            // and must keep both the extra pack's 1.0.3 and the forced pack's 1.0.1.
            Assert.Contains("game: InitStartInfo", Harness.UntilGameStarts(Harness.Start(cdn.Url, data, streaming: streaming)));
        }
        TextVersionContainerEx local = new TextVersionContainerEx(data + "/version.ini");
        Assert.Equal("1.0.1", local.GetGameVersion().version);
        Assert.True(local.GetCopyDone());
        Assert.Equal("1.0.3", local.GetPackVersion("resources_extra").version);
        Assert.Equal("1.0.1", local.GetPackVersion("resources_forceupdate1").version);
    }

    [Fact]
    public void AnInstalledGameOlderThanTheOldVersionIsTooOld()
    {
        string streaming = Harness.CopyOf("StreamingAssets");
        // The installed copy claims 0.9.0, while the CDN below claims 1.1.0.
        File.WriteAllText(streaming + "/version.ini", File.ReadAllText(streaming + "/version.ini").Replace("<GameVersion>1.0.0", "<GameVersion>0.9.0"));
        CdnData cdn = new CdnData();
        cdn.Header = cdn.Header.Replace("<GameVersion>1.0.0", "<GameVersion>1.1.0");
        cdn.Add("resources_forceupdate1", "1.0.1", Pack.Entry("/resources/text/news.txt", "news"));
        string data = Harness.NewDir();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            LoaderScene scene = Harness.Start(server.Url, data, streaming: streaming);
            Harness.Screens(scene, () => scene.BoxOpen);
            Assert.Equal("box: A new version of the game is available. Your version: 0.9.0 [cancel: Later] [ok: Update]", Box(scene));
            // The box comes after the bundled files are copied, as the copy flag and story.txt
            // show.
            Assert.True(scene.Loader.ApkTooOld);
            Assert.True(new TextVersionContainerEx(data + "/version.ini").GetCopyDone());
            Assert.True(File.Exists(data + "/resources/text/story.txt"));

            // Later still starts the game, but the forced pack is not fetched, so news.txt stays
            // absent.
            scene.Click(false);
            Harness.UntilGameStarts(scene);
            Assert.False(File.Exists(data + "/resources/text/news.txt"));
        }
    }

    [Fact]
    public void WithoutNetworkAtStartRetryWaitsForItAndQuitQuits()
    {
        using (Cdn server = new Cdn(Path.Combine(Harness.Repo, "example/sample/cdn")))
        {
            LoaderScene scene = Harness.Start(server.Url, Harness.NewDir(), online: false);
            Harness.Screens(scene, () => scene.BoxOpen);
            Assert.Equal(NetworkBox, Box(scene));
            // Retry while still offline closes the box, which then stays closed for 2.5 seconds
            // and reopens within another 2.
            scene.Click(true);
            Assert.False(scene.RunUntil(() => scene.BoxOpen, 2.5));
            Harness.Screens(scene, () => scene.BoxOpen, 2);

            Online(true);
            scene.Click(true);
            Assert.Contains("game: InitStartInfo", Harness.UntilGameStarts(scene));

            // A second offline start in a new folder checks that Quit sets IsQuitting.
            scene = Harness.Start(server.Url, Harness.NewDir(), online: false);
            Harness.Screens(scene, () => scene.BoxOpen);
            scene.Click(false);
            Assert.True(Application.IsQuitting);
        }
    }

    [Fact]
    public void WithTheNetworkUpAFailedVersionDownloadIsTriedAgain()
    {
        CdnData cdn = new CdnData();
        // Without version.ini on the CDN, the version download fails.
        File.Delete(cdn.Folder + "/version.ini");
        using (Cdn server = new Cdn(cdn.Folder))
        {
            LoaderScene scene = Harness.Start(server.Url, Harness.NewDir());
            // With the network up, the failure neither shows a box nor starts the game for 1.5
            // seconds; saving the file lets the retry succeed.
            Assert.False(scene.RunUntil(() => scene.BoxOpen || scene.GameStarted, 1.5));
            cdn.Save();
            Harness.UntilGameStarts(scene);
        }
    }

    [Fact]
    public void AVersionCheckStillRunningAfterTenSecondsShowsTheHintBoxUntilItEnds()
    {
        // Port 0 gets a free loopback port; the listener accepts the connection but never replies,
        // so the version check hangs.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
        LoaderScene scene = Harness.Start(url, Harness.NewDir());
        Socket held = null;
        Harness.Screens(scene, () =>
        {
            // The connection is accepted once, inside the step condition, and is held open for up
            // to 15 seconds.
            if (held == null && silent.Pending())
            {
                held = silent.AcceptSocket();
            }
            return scene.BoxOpen;
        }, 15);
        // This hint box has only an OK button, unlike the retry box.
        Assert.Equal("box: The network is unavailable or slow. Please check your connection. [ok: OK]", Box(scene));

        // Closing the held socket ends the request, after which the box closes within 5 seconds
        // and the game still has not started.
        held.Close();
        silent.Stop();
        Harness.Screens(scene, () => !scene.BoxOpen, 5);
        Assert.False(scene.GameStarted);
    }

    [Fact]
    public void ACdnBehindTheInstalledGameWaitsUnlessHighEnterIsOn()
    {
        CdnData cdn = new CdnData();
        // The CDN's 0.9.0 is behind the installed 1.0.0, so the loader refuses and its only button
        // quits.
        cdn.Header = cdn.Header.Replace("<GameVersion>1.0.0", "<GameVersion>0.9.0");
        cdn.Save();
        using (Cdn server = new Cdn(cdn.Folder))
        {
            LoaderScene scene = Harness.Start(server.Url, Harness.NewDir());
            Harness.Screens(scene, () => scene.BoxOpen);
            Assert.Equal("box: The server is being updated. Please try again later. [ok: Quit]", Box(scene));
            scene.Click(true);
            Assert.True(Application.IsQuitting);

            // With HighEnter set to 1, the same behind CDN lets a new start go into the game.
            cdn.Header += "<HighEnter>1</HighEnter>";
            cdn.Save();
            Assert.Contains("game: InitStartInfo", Harness.UntilGameStarts(Harness.Start(server.Url, Harness.NewDir())));
        }
    }
}
