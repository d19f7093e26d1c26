using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrewConnection.Tests.Helpers
{
    static class Paths
    {
        public static string Root
        {
            get
            {
                // Walks up from the test binaries' folder until it finds a folder holding
                // CrewConnection.sln, and uses that folder as the root.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "CrewConnection.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// Reuses the configuration folder of the current test run. With tests in
        /// bin/Debug/net10.0, the base directory's parent is Debug, which gives
        /// stubs/Server/bin/Debug/net10.0/Server.dll.
        /// </summary>
        public static string Built(string project) =>
            Path.Combine(Root, "stubs", project, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", project + ".dll");

        public static string NewFolder()
        {
            // A new GUID-named temp folder on each call keeps every server data file and device
            // data folder apart.
            var path = Path.Combine(Path.GetTempPath(), "crewconnection-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Xamarin.Forms and the main loop stand-in, for the app's code run in the test's own process.</summary>
    static class InProcess
    {
        public static void Start()
        {
            // The IsInitialized guard lets Start be called from every test, while Forms.Init and
            // the main loop start only once per process.
            if (!Xamarin.Forms.Forms.IsInitialized)
            {
                Xamarin.Forms.Forms.Init(null, null);
                StandIns.MainLoop.Start();
            }
        }
    }

    /// <summary>The ship server stand-in on 127.0.0.1:8080, from its data file with the test's changes.</summary>
    sealed class ShipServer : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Collects the server's stdout and stderr lines. They are written from event-handler
        /// threads, so every read and write locks it.
        /// </summary>
        readonly StringBuilder log = new StringBuilder();

        public ShipServer(Action<JObject> change = null)
        {
            // The test's change edits the parsed JSON before it is written to a fresh folder, so
            // the data file under stubs is left as it is.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Paths.Root, "stubs", "Server", "server-data.json")));
            change?.Invoke(data);
            var file = Path.Combine(Paths.NewFolder(), "server-data.json");
            File.WriteAllText(file, data.ToString());
            process = Start(Paths.Built("Server"), file, log);
            // Construction returns only after the server prints its start line, and throws
            // TimeoutException after 20 s otherwise.
            Until(() => Log.Contains("Ship server on"), 20);
        }

        public string Log { get { lock (log) return log.ToString(); } }

        internal static Process Start(string dll, string arguments, StringBuilder output, bool input = false)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = input,
                UseShellExecute = false,
            };
            var process = Process.Start(info);
            // Null Data marks the end of a stream and is dropped, and stderr lines get a prefix so
            // they stay distinguishable in the shared text.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine("stderr: " + e.Data); };
            // Reading runs asynchronously, so both pipes keep draining while the test does other
            // work.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        internal static void Until(Func<bool> done, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition met on the last look
            // still passes; looks are 50 ms apart.
            while (!done())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. An InvalidOperationException is swallowed,
            // so disposing completes even when there is no process left to kill.
            try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>The device stand-in running the app, driven as the person at the phone.</summary>
    sealed class Device : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Device(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Paths.NewFolder();
            // Standard input is redirected only for the device, which reads its commands from it.
            // The data folder and the BeaconAddressSetting preference go on its command line.
            process = ShipServer.Start(Paths.Built("Device"), $"--data \"{DataFolder}\" --pref BeaconAddressSetting=127.0.0.1", output, true);
            // The first dashed line closes the first printed screen, after which the app accepts
            // commands.
            ShipServer.Until(() => Output.Contains("----------------"), 30);
        }

        public string DataFolder { get; }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Gives the command and returns the screen printed after it.</summary>
        public string Do(string command, int seconds = 30)
        {
            var echo = "> " + command + "\n";
            // The output length before the write bounds the search, so an earlier echo of the same
            // command is not picked up.
            var start = Output.Length;
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            string screen = null;
            ShipServer.Until(() =>
            {
                // Carriage returns are removed so that the markers, which end in \n, match on
                // either line ending.
                var text = Output.Replace("\r", "");
                var at = text.IndexOf(echo, Math.Max(0, start - 1), StringComparison.Ordinal);
                if (at < 0)
                    return false;
                var open = text.IndexOf("---- screen ----\n", at, StringComparison.Ordinal);
                var close = open < 0 ? -1 : text.IndexOf("\n----------------", open, StringComparison.Ordinal);
                if (close < 0)
                    return false;
                // The returned text runs from the echo through the screen header, up to but not
                // including the closing dashes.
                screen = text.Substring(at, close - at);
                return true;
            }, seconds + 20);
            return screen;
        }

        /// <summary>Waits until the text is on the screen, failing the test if it never comes.</summary>
        public string Wait(string text, int seconds = 15)
        {
            var screen = Do($"wait {text} {seconds}", seconds);
            // The device itself does the waiting, so a screen reporting that the text is not on
            // the screen fails the test here.
            Assert.DoesNotContain("is not on the screen", screen);
            return screen;
        }

        /// <summary>Signs in from the login page and waits for the first tab to load.</summary>
        public string SignIn(string user, string password, string expect = "Active carrier")
        {
            Wait("Sign in");
            Do("type Username " + user);
            Do("type Password " + password);
            Do("tap Sign in");
            return Wait(expect, 20);
        }

        /// <summary>Looks again until the text has left the screen (or 15 s have passed).</summary>
        public string UntilGone(string text)
        {
            var screen = Do("screen");
            // At most 30 extra looks are taken, 500 ms apart. The last screen is returned even if
            // the text is still on it, so callers must check it.
            for (int i = 0; i < 30 && screen.Contains(text); i++)
            {
                Thread.Sleep(500);
                screen = Do("screen");
            }
            return screen;
        }

        public string SecureStorage
        {
            get
            {
                var file = Path.Combine(DataFolder, "secure_storage.json");
                // Returns an empty string when the app has not written a secure storage file.
                return File.Exists(file) ? File.ReadAllText(file) : "";
            }
        }

        public string Preferences => File.ReadAllText(Path.Combine(DataFolder, "preferences.json"));

        public void Quit()
        {
            // Asks the app to exit by command and waits up to 20 s, so a later Device can be given
            // the same DataFolder.
            process.StandardInput.WriteLine("quit");
            process.StandardInput.Flush();
            process.WaitForExit(20000);
        }

        public void Dispose()
        {
            try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }
}
