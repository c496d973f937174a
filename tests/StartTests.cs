/*
 * End-to-end tests of the boot. Harness starts a LoaderScene against the sample CDN or with the
 * network off, runs frames and records the text of each screen. Tests check the order of the
 * splash, copy and update screens, the files left in the data directory and the start info the
 * game receives. Others cover the loading screen's layout and story slides, boots on other
 * platforms, starting without updates, and the console program running frames while a box waits
 * for input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Printed when the game is started; the tests compare the line as a whole, and the test
    /// without updates expects its third field to be False.
    /// </summary>
    const string StartInfo = "game: InitStartInfo 0$False$True$False$False$1.0.0$False";

    [Fact]
    public void FirstInstallCopiesUpdatesAndStartsTheGameThenASecondRunCopiesNothing()
    {
        string data = Harness.NewDir();
        using (Cdn cdn = new Cdn(Path.Combine(Harness.Repo, "example/sample/cdn")))
        {
            List<string> screens = new List<string>();
            string printed = Harness.UntilGameStarts(Harness.Start(cdn.Url, data), screens);

            Assert.Contains(StartInfo, printed);
            // Positions of the two splashes, the finished copy of three files and the first
            // download screen of the 255-byte update; the assert requires this order and prints
            // every screen if it fails.
            int first = screens.IndexOf("splash: loading_04 + logo_jianti");
            int second = screens.IndexOf("splash: loading_02 + logo_tai");
            int copied = screens.IndexOf("loading: Preparing game files 3 / 3 (no data used) [100.00%]");
            int updated = screens.FindIndex(s => s.StartsWith("loading: Downloading update: ") && s.Contains(" / 255.00B, unpacking "));
            Assert.True(0 <= first && first < second && second < copied && copied < updated, string.Join("\n", screens));
            // The last recorded screen is empty text.
            Assert.Equal("", screens[screens.Count - 1]);
            Assert.Equal("Once upon a time.\n", File.ReadAllText(data + "/resources/text/story.txt"));
            Assert.Equal("News from the CDN: version 1.0.1.\n", File.ReadAllText(data + "/resources/text/news.txt"));
            Assert.Equal("music=on\nspeed=2\n", File.ReadAllText(data + "/resources/data/config.txt"));
            TextVersionContainerEx local = new TextVersionContainerEx(data + "/version.ini");
            // The local version.ini marks the copy done and holds the CDN's 1.0.1 as both the pack
            // version and the asset version.
            Assert.True(local.GetCopyDone());
            Assert.Equal("1.0.1", local.GetPackVersion("resources_forceupdate1").version);
            Assert.Equal("1.0.1", local.GetAssetVersion().version);

            // With the copy marked done, the second run neither restores the deleted story.txt nor
            // shows a Preparing screen.
            File.Delete(data + "/resources/text/story.txt");
            screens.Clear();
            printed = Harness.UntilGameStarts(Harness.Start(cdn.Url, data), screens);
            Assert.Contains(StartInfo, printed);
            Assert.DoesNotContain(screens, s => s.Contains("Preparing"));
            Assert.False(File.Exists(data + "/resources/text/story.txt"));
        }
    }

    [Fact]
    public void TextsComeInTheStoredLanguageAndMissingOnesShowTheirNumbers()
    {
        string data = Harness.NewDir();
        // StateType is set to 1 for a start with the network off; the box then shows 4, 5 and 7 in
        // place of missing texts.
        LoaderScene scene = Harness.Start("http://127.0.0.1:9", data, s => s.Loader.StateType = 1, online: false);
        Harness.Screens(scene, () => scene.BoxOpen);
        Assert.Equal("loading:  [0.00%] | box: 4 [cancel: 5] [ok: 7]", scene.Show());

        // No setup this time, yet StateType reads 1, so the value from the first start was stored
        // in the same data directory and read back.
        scene = Harness.Start("http://127.0.0.1:9", data, null, online: false);
        Harness.Screens(scene, () => scene.BoxOpen);
        Assert.Equal(1, scene.Loader.StateType);
        Assert.Contains("box: 4 [cancel: 5] [ok: 7]", scene.Show());
    }

    [Fact]
    public void LoadingScreenFitsTheScreenAndSlidesStories()
    {
        // Changed for this test only and reset to 1024 by 768 in finally.
        Screen.width = 2048;
        Screen.height = 1536;
        try
        {
            LoaderScene scene = Harness.Start("http://127.0.0.1:9", Harness.NewDir(), s =>
            {
                // Short switch values let the slides happen within the few frames each wait below
                // allows.
                s.Loading.StorySwitchRate = 0.3f;
                s.Loading.StorySwitchTime = 0.05f;
            }, online: false);
            LoadingAsset ui = scene.Loading;
            Harness.Screens(scene, () => scene.BoxOpen);
            // Both backgrounds are sized to the full 2048 by 1536 screen, and bg1's collider is as
            // wide as the screen.
            Assert.Equal(new[] { 2048, 1536, 2048, 1536 }, new[] { ui.bg1.width, ui.bg1.height, ui.bg2.width, ui.bg2.height });
            Assert.Equal(2048f, ui.bg1.GetComponent<BoxCollider>().size.x);
            Assert.Equal("story_01", ui.bg1.mainTexture.name);
            Assert.Equal("story_02", ui.bg2.mainTexture.name);
            Assert.Equal("0.00%", ui.progress.text);

            // On its own after StorySwitchRate: bg1 slides out left and comes back on the right
            // with the next story, while bg2 slides in.
            Harness.Screens(scene, () => ui.bg1.mainTexture.name == "story_03", 5);
            // bg1 has wrapped round to x 2048, one screen width to the right.
            Assert.Equal(2048f, ui.bg1.transform.localPosition.x);
            Harness.Screens(scene, () => ui.bg2.transform.localPosition.x == 0f, 5);

            // A click on LeftButton slides back the other way.
            ui.LeftButton.gameObject.SendMessage("OnClick");
            // The click reverses the slide: bg1 is back at 0 showing story_01 again, and bg2 sits
            // at 2048.
            Harness.Screens(scene, () => ui.bg1.transform.localPosition.x == 0f && ui.bg2.transform.localPosition.x == 2048f, 5);
            Assert.Equal("story_01", ui.bg1.mainTexture.name);
        }
        finally
        {
            Screen.width = 1024;
            Screen.height = 768;
        }
    }

    [Fact]
    public void OnTheWindowsEditorTheSameBootWorks()
    {
        using (Cdn cdn = new Cdn(Path.Combine(Harness.Repo, "example/sample/cdn")))
        {
            string data = Harness.NewDir();
            Assert.Contains(StartInfo, Harness.UntilGameStarts(Harness.Start(cdn.Url, data, null, RuntimePlatform.WindowsEditor)));
            Assert.True(File.Exists(data + "/resources/text/news.txt"));
        }
    }

    [Fact]
    public void OnIPhoneTheMainComponentIsAddedByItsName()
    {
        using (Cdn cdn = new Cdn(Path.Combine(Harness.Repo, "example/sample/cdn")))
        {
            string data = Harness.NewDir();
            // The same boot with the iPhone platform must also reach the game and unpack news.txt.
            LoaderScene scene = Harness.Start(cdn.Url, data, null, RuntimePlatform.IPhonePlayer);
            Assert.Contains(StartInfo, Harness.UntilGameStarts(scene));
            Assert.True(File.Exists(data + "/resources/text/news.txt"));
        }
    }

    [Fact]
    public void WithoutUpdateAssetsTheScriptsLoadAtOnce()
    {
        string data = Harness.NewDir();
        // With UseUpdateAsset false nothing is checked or downloaded: the third start info field
        // is False and no version.ini is written.
        LoaderScene scene = Harness.Start("http://127.0.0.1:9", data, s => s.Loader.UseUpdateAsset = false);
        Assert.Contains("game: InitStartInfo 0$False$False$False$False$1.0.0$False", Harness.UntilGameStarts(scene));
        Assert.False(File.Exists(data + "/version.ini"));
    }

    // Standard input left open with nothing typed: a line comes only when the time is up, and then
    // it is the end of input.
    class NothingTyped : TextReader
    {
        public override string ReadLine()
        {
            // Blocks 40 seconds, then reports end of input; the test expects the program to have
            // kept running frames rather than wait on this call.
            Thread.Sleep(40000);
            return null;
        }
    }

    [Fact]
    public void TheStartRunsFramesWhileABoxWaitsForTypedInput()
    {
        CdnData cdn = new CdnData();
        using (Cdn server = new Cdn(cdn.Folder, "30"))
        {
            StringWriter output = new StringWriter();
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            // Both streams are replaced for Program.Main and restored in finally, so a failure
            // does not leave the console redirected.
            Console.SetIn(new NothingTyped());
            Console.SetOut(output);
            try
            {
                Program.Main(new[] { "--data", Harness.NewDir(), "--cdn", server.Url, "--streaming", Path.Combine(Harness.Repo, "example/sample/StreamingAssets"), "--resources", Path.Combine(Harness.Repo, "src/Resources") });
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            string printed = output.ToString();
            // The network box was shown, and the program still ends with the game started as its
            // last output.
            Assert.Contains("box: The network is unavailable or slow. Please check your connection. [ok: OK]", printed);
            Assert.EndsWith("game started\n", printed);
        }
    }
}
