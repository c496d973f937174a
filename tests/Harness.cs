using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The CDN stand-in (stubs/cdn.sh) serving a folder on a free port of 127.0.0.1.
public class Cdn : IDisposable
{
    public readonly string Folder;
    public readonly string Url;
    readonly int m_port;

    readonly string m_rate;

    public Cdn(string folder, string rate = "0")
    {
        m_rate = rate;
        Folder = folder;
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + m_port;
        Script("start");
    }

    void Script(string action)
    {
        ProcessStartInfo start = new ProcessStartInfo("bash", Harness.Repo + "/stubs/cdn.sh " + action + " " + Folder + " " + m_port) { UseShellExecute = false };
        start.EnvironmentVariables["RATE"] = m_rate;
        Process p = Process.Start(start);
        p.WaitForExit();
    }

    public void Dispose() { Script("stop"); }
}

// Starts the loader scene on the engine stand-in, as the example does, and runs its frames.
public static class Harness
{
    public static readonly string Repo = FindRepo();

    static string FindRepo()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Loader.slnx")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return dir;
    }

    // A new folder that only its owner can read, as mktemp -d makes it: the CDN stand-in serves
    // such folders too.
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "loader-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        chmod(dir, Convert.ToInt32("700", 8));
        return dir;
    }

    [DllImport("libc")]
    static extern int chmod(string path, int mode);

    // A copy of a folder of the sample, for a test that changes it.
    public static string CopyOf(string sample)
    {
        string to = NewDir();
        string from = Path.Combine(Repo, "example/sample", sample);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = to + file.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return to;
    }

    public static LoaderScene Start(string cdn, string data, Action<LoaderScene> configure = null, RuntimePlatform platform = RuntimePlatform.Android, bool online = true, string streaming = null)
    {
        Application.persistentDataPath = data;
        Application.streamingAssetsPath = streaming ?? Path.Combine(Repo, "example/sample/StreamingAssets");
        Application.platform = platform;
        Application.internetReachability = online ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
        Resources.Folder = Path.Combine(Repo, "src/Resources");
        return LoaderScene.Build(cdn, scene =>
        {
            scene.Splash.logoTime1 = 0;
            scene.Splash.logoTime2 = 0;
            if (configure != null)
            {
                configure(scene);
            }
        });
    }

    // Runs frames until the condition holds, and gives each screen that was shown on the way.
    public static List<string> Screens(LoaderScene scene, Func<bool> until, double seconds = 20)
    {
        List<string> shown = new List<string>();
        Assert.True(scene.RunUntil(() =>
        {
            string now = scene.Show();
            if (shown.Count == 0 || shown[shown.Count - 1] != now)
            {
                shown.Add(now);
            }
            return until();
        }, seconds), "timed out; screens: " + string.Join("\n", shown));
        return shown;
    }

    // Runs the scene until the game has started, and gives what the game printed.
    public static string UntilGameStarts(LoaderScene scene, List<string> screens = null)
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            List<string> shown = Screens(scene, () => scene.GameStarted);
            if (screens != null)
            {
                screens.AddRange(shown);
            }
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}

// A CDN folder made by a test: version.ini with a header and one line a pack, and the packs under
// Assets/0/.
public class CdnData
{
    public readonly string Folder = Harness.NewDir();
    public string Header = "<Version>1.0.1</Version><GameVersion>1.0.0</GameVersion><OldVersion>1.0.0</OldVersion><HighVersion>1.0.0</HighVersion><AssetVersion>1.0.1</AssetVersion>";
    readonly List<string> m_lines = new List<string>();

    public CdnData()
    {
        Directory.CreateDirectory(Folder + "/Assets/0");
        Directory.CreateDirectory(Folder + "/Apk");
        Save();
    }

    public Pack Add(string name, string version, params KeyValuePair<string, string>[] entries)
    {
        Pack pack = new Pack(entries);
        File.WriteAllBytes(Folder + "/Assets/0/" + name + ".pack", pack.Bytes);
        m_lines.Add(pack.Line(name, version));
        Save();
        return pack;
    }

    public void Save()
    {
        File.WriteAllText(Folder + "/version.ini", Header + "\n" + string.Join("\n", m_lines.ToArray()) + "\n");
    }
}
