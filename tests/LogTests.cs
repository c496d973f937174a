/*
 * Tests the engine's logging components by running simulated frames and capturing what they print
 * to standard error. LogForThread takes entries from any thread and prints them one per frame.
 * MyLog writes exceptions to a daily file under persistentDataPath and keeps a bounded history,
 * MylogRendFile reads such a file back, and MobileTextStream creates, reads and deletes plain text
 * files. Tests that run frames call Engine.Clear first. Wherever Console.Error is swapped, it is
 * put back in a finally block so a failed assert cannot leave later output going into a
 * StringWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

public class LogTests
{
    // A script whose Update throws, so the engine logs an exception.
    class Thrower : MonoBehaviour
    {
        /// <summary>
        /// Public so the test can change the text between frames; every Update throws with whatever
        /// the field holds at that moment.
        /// </summary>
        public string message = "boom";

        void Update()
        {
            // Throws on every frame, so three frames give three identical exceptions; the MyLog
            // test expects each distinct message only once in the file and the history.
            throw new InvalidOperationException(message);
        }
    }

    // Runs frames and gives what the engine printed.
    static string Frames(int count)
    {
        StringWriter printed = new StringWriter();
        // The real writer is kept here and restored in finally, so an exception thrown out of
        // Engine.Frame still leaves standard error as it was.
        TextWriter error = Console.Error;
        Console.SetError(printed);
        try
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Frame();
            }
        }
        finally
        {
            Console.SetError(error);
        }
        // Holds only what these frames printed, not earlier output, which is why callers
        // concatenate the results of successive calls.
        return printed.ToString();
    }

    [Fact]
    public void LogForThreadPrintsOneQueuedEntryAFrameOnceTheGameTurnsItOn()
    {
        Engine.Clear();
        // A new start: the one LogForThread of an earlier start is gone.
        typeof(LogForThread).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        new GameObject("LogForThread").AddComponent<LogForThread>();
        // Logged while logging is still off; the final assert expects it never to print, even
        // after all later frames.
        LogForThread.Log("dropped");
        // Logging is a static switch turned on only for this test and turned off again in finally,
        // so later tests start with it off.
        LogForThread.SetLogActive(true);
        try
        {
            // Every entry is logged from a worker thread, and the thread is joined before the
            // first frame, so all entries are waiting when frames start.
            Thread worker = new Thread(() =>
            {
                // Logged twice; the count below expects this text once over all 152 frames, so the
                // repeat is collapsed.
                LogForThread.LogWarning("from a thread");
                LogForThread.LogWarning("from a thread");
                // The asserts expect error 0 through error 98 to print and error 99 never to
                // print, which with the one warning is 100 entries kept.
                for (int i = 0; i < 150; i++)
                {
                    LogForThread.LogError("error " + i);
                }
            });
            worker.Start();
            worker.Join();

            // Two frames print two entries: the warning with its type line, then error 0, while
            // error 1 has not printed yet.
            string printed = Frames(2);
            Assert.Contains("[Warning] [LogType]:Warning\r\n[Exception Occurred]:from a thread", printed);
            Assert.Contains("[Exception Occurred]:error 0\r\n", printed);
            Assert.DoesNotContain("error 1\r\n", printed);
            // 150 more frames are enough to print every remaining entry, so anything still missing
            // was never kept.
            printed += Frames(150);
            // Splitting on the text and subtracting one counts its occurrences: a single
            // occurrence gives two parts.
            Assert.Equal(1, printed.Split(new[] { "from a thread" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("error 98\r\n", printed);
            Assert.DoesNotContain("error 99\r\n", printed);
            Assert.DoesNotContain("dropped", printed);
        }
        finally
        {
            LogForThread.SetLogActive(false);
        }
    }

    [Fact]
    public void MyLogWritesEnginesExceptionsToADailyFileAndKeepsAHistory()
    {
        Engine.Clear();
        string data = Harness.NewDir();
        // Both settings are static and read by MyLog; the file path checked below is built from
        // this fresh directory.
        Application.persistentDataPath = data;
        Application.platform = RuntimePlatform.Android;
        MyLog log = new GameObject("MyLog").AddComponent<MyLog>();
        GameObject thrower = new GameObject("Thrower");
        thrower.AddComponent<Thrower>();
        Frames(3);
        thrower.GetComponent<Thrower>().message = "bang";
        Frames(3);
        UnityEngine.Object.Destroy(thrower.GetComponent<Thrower>());

        // Month and day are written without padding, so March 5 gives LogException_3_5.txt.
        string file = data + "/debug/LogException_" + DateTime.Now.Month + "_" + DateTime.Now.Day + ".txt";
        string text = File.ReadAllText(file);
        // Three frames threw "boom", yet the file holds it once: a repeated message is written
        // only the first time.
        Assert.Equal(1, text.Split(new[] { "boom" }, StringSplitOptions.None).Length - 1);
        Assert.StartsWith("[LogType]:Exception\r\n[Exception Occurred]:InvalidOperationException: boom\r\n[Stack Trace]:", text);
        Assert.Contains("[Exception Occurred]:InvalidOperationException: bang\r\n", text);
        // Six exceptions with two distinct messages leave two history entries.
        Assert.Equal(2, log.GetHistoryList().Count);

        // Read back, with and without repeats.
        File.AppendAllText(file, text);
        // After the append the file holds its contents twice. With true every entry is read,
        // giving four in file order, and with false repeats are skipped, giving two.
        MylogRendFile all = new MylogRendFile(file, true);
        all.Read();
        Assert.Equal(new[] { "InvalidOperationException: boom", "InvalidOperationException: bang", "InvalidOperationException: boom", "InvalidOperationException: bang" }, all.GetLogList().Select(l => l.logString));
        // The type comes from the entry's [LogType] line in the file.
        Assert.Equal(LogType.Exception, all.GetLogList()[0].type);
        MylogRendFile once = new MylogRendFile(file, false);
        once.Read();
        Assert.Equal(2, once.GetLogList().Count);
        // Reading again, or after Release, stops quietly.
        all.Read();
        once.Release();
        once.Read();

        // The history keeps the last 100.
        for (int i = 0; i < 120; i++)
        {
            // Logged through the static method; the history is checked only after frames have run.
            MyLog.DebugLogException("line " + i);
        }
        Frames(120);
        Assert.Equal(100, log.GetHistoryList().Count);
        Assert.Equal("line 119", log.GetHistoryList()[99].logString);

        StringWriter printed = new StringWriter();
        TextWriter error = Console.Error;
        Console.SetError(printed);
        // bDebug is static. With it on, Log prints "[Log] " and the message to standard error;
        // with it off, nothing prints, yet the entry still reaches the history. It is set back to
        // true before the end.
        MyLog.bDebug = true;
        MyLog.Log("shown");
        MyLog.bDebug = false;
        MyLog.Log("kept");
        MyLog.bDebug = true;
        Console.SetError(error);
        Assert.Equal("[Log] shown" + Environment.NewLine, printed.ToString());
        Assert.Equal("kept", log.GetHistoryList().Last().logString);
    }

    [Fact]
    public void MobileTextStreamCreatesAppendsReadsAndDeletesFiles()
    {
        string dir = Harness.NewDir() + "/logs";
        // CreateFile without the flag replaces the contents; with false it appends a line, as
        // LoadFile returning both lines shows. dir is a fresh path under a new directory.
        MobileTextStream.CreateFile(dir, "a.txt", "one");
        MobileTextStream.CreateFile(dir, "a.txt", "two", false);
        Assert.Equal(new object[] { "one", "two" }, MobileTextStream.LoadFile(dir, "a.txt").ToArray());
        MobileTextStream.CreateFile(dir, "a.txt", "three");
        // A list is written one item per line.
        MobileTextStream.CreateFile(dir, "b.txt", new List<string> { "x", "y" });
        Assert.Equal(new object[] { "three" }, MobileTextStream.LoadFile(dir, "a.txt").ToArray());
        Assert.Equal(new object[] { "x", "y" }, MobileTextStream.LoadFile(dir, "b.txt").ToArray());
        MobileTextStream.DeleteFile(dir, "a.txt");
        // For a deleted file LoadFile gives null, not an empty list.
        Assert.Null(MobileTextStream.LoadFile(dir, "a.txt"));
    }
}
