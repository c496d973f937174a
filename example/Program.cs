using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

// Starts the loader as Unity would: sets up the engine stand-in from the command line, builds the
// loader scene, runs frames and prints what the screen shows as it changes, until the game has
// started, the player quits or an install pack was handed to the device. Standard input is read on
// a thread of its own, so frames go on while a message box is open, as in Unity; while one is open,
// a typed "ok" or "cancel" clicks that button, and the end of input quits.
public static class Program
{
    const string Usage = "usage: Example.exe --data DIR --cdn URL [--streaming DIR] [--resources DIR] [--platform Android|WindowsEditor|IPhonePlayer|OSXEditor] [--offline] [--screen WxH]";

    public static int Main(string[] args)
    {
        Dictionary<string, string> options = new Dictionary<string, string>
        {
            { "--streaming", "example/sample/StreamingAssets" },
            { "--resources", "src/Resources" },
            { "--platform", "Android" },
            { "--screen", "1024x768" },
        };
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--offline")
            {
                options[args[i]] = "";
            }
            else if (args[i].StartsWith("--") && i + 1 < args.Length)
            {
                options[args[i]] = args[++i];
            }
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }
        if (!options.ContainsKey("--data") || !options.ContainsKey("--cdn"))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        Application.persistentDataPath = Path.GetFullPath(options["--data"]);
        Application.streamingAssetsPath = Path.GetFullPath(options["--streaming"]);
        Resources.Folder = Path.GetFullPath(options["--resources"]);
        Application.platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), options["--platform"]);
        Application.internetReachability = options.ContainsKey("--offline") ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
        string[] size = options["--screen"].Split('x');
        Screen.width = int.Parse(size[0]);
        Screen.height = int.Parse(size[1]);
        Directory.CreateDirectory(Application.persistentDataPath);

        // Typed lines, then null at the end of input.
        Queue<string> typed = new Queue<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            do
            {
                line = Console.ReadLine();
                lock (typed)
                {
                    typed.Enqueue(line);
                }
            } while (line != null);
        });
        reader.IsBackground = true;
        reader.Start();

        LoaderScene scene = LoaderScene.Build(options["--cdn"].TrimEnd('/'));
        string shown = null;
        int opened = 0;
        while (!scene.GameStarted && !Application.IsQuitting && opened == 0)
        {
            Engine.Frame();
            string now = scene.Show();
            if (now != shown)
            {
                shown = now;
                Console.WriteLine("screen: " + (now.Length == 0 ? "(blank)" : now));
                if (scene.BoxOpen)
                {
                    Console.WriteLine("> ok or cancel?");
                }
            }
            opened = Application.Opened.Count;
            lock (typed)
            {
                if (scene.BoxOpen && typed.Count > 0)
                {
                    string answer = typed.Dequeue();
                    if (answer == null)
                    {
                        Console.WriteLine();
                        Application.Quit();
                    }
                    else if (answer.Trim() == "ok" || answer.Trim() == "cancel")
                    {
                        scene.Click(answer.Trim() == "ok");
                    }
                }
            }
            Thread.Sleep(15);
        }
        Console.WriteLine(Application.IsQuitting ? "quit" : opened > 0 ? "installing" : "game started");
        return 0;
    }
}
