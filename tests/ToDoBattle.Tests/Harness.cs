using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToDoBattle.Tests
{
    /// <summary>
    /// The built player, run as a user does: arguments, commands on standard input, its output read back.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binaries' folder to the first ancestor that holds a
        /// stubs folder.
        /// </summary>
        internal static readonly string Root = FindRoot();
        /// <summary>
        /// Mirrors the test build's configuration: with tests in bin/Debug/net10.0 the parent name
        /// is Debug, so Built is Root/stubs/Player/bin/Debug/net10.0.
        /// </summary>
        internal static readonly string Built = Path.Combine(Root, "stubs", "Player", "bin",
            new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name, "net10.0");
        internal static readonly string Certificate = Path.Combine(Root, "stubs", "server", "cert", "server.pem");

        private readonly Process process;
        /// <summary>
        /// Both output streams append here from event threads, so every read and write takes a lock
        /// on the list.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Passed as HOME to the process, so launches that reuse it share saved preferences and
        /// sign-in state.
        /// </summary>
        internal readonly string Home;
        /// <summary>
        /// Either Built itself or a private copy when the runtime is replaced, so other tests never
        /// see the altered node.exe.
        /// </summary>
        internal readonly string Folder;

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            return folder.FullName;
        }

        /// <summary>
        /// runtime, when given, replaces Runtime/node.exe in a copy of the player; home keeps prefs and the vault between launches.
        /// </summary>
        internal Game(string home = null, string runtime = null, params string[] arguments)
        {
            // A fresh empty folder when none is given, so each Game starts with no saved state.
            Home = home ?? NewFolder();
            Folder = Built;
            if (runtime != null)
            {
                // The whole build is copied file by file, keeping relative paths, into a new temp
                // folder.
                Folder = NewFolder();
                foreach (var file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(Folder, Path.GetRelativePath(Built, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                var node = Path.Combine(Folder, "Runtime", "node.exe");
                File.Delete(node);
                // An empty string leaves node.exe deleted with nothing in its place; any other
                // text becomes the new file's content.
                if (runtime != "") File.WriteAllText(node, runtime);
                // Marks the script executable for the owner, needed for a shell script such as
                // Traced to be run.
                if (runtime != "") File.SetUnixFileMode(node, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // Arguments go through ArgumentList, so each one reaches the player unsplit, spaces
            // included.
            info.ArgumentList.Add(Path.Combine(Folder, "Player.dll"));
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            info.Environment["HOME"] = Home;
            info.Environment["SSL_CERT_FILE"] = Certificate;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            // The stderr prefix keeps both streams in one ordered list while still telling them
            // apart.
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>A node.exe that records what the client and the simulator say to each other in Runtime/trace.*.</summary>
        internal const string Traced = "#!/bin/sh\ntee -a \"$PWD/trace.in\" | node \"$@\" | tee -a \"$PWD/trace.out\"\n";

        internal static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "todobattle-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A home whose saved preferences are the given JSON object.</summary>
        internal static string HomeWith(string prefs)
        {
            var home = NewFolder();
            Directory.CreateDirectory(Path.Combine(home, ".config", "ToDoBattle"));
            File.WriteAllText(Path.Combine(home, ".config", "ToDoBattle", "prefs.json"), prefs);
            return home;
        }

        /// <summary>
        /// A snapshot joined with newlines; later output does not change the returned string.
        /// </summary>
        internal string Output { get { lock (lines) return string.Join("\n", lines); } }

        internal void Send(params string[] commands)
        {
            // Each command is one line; the flush after the batch makes the player see them
            // without buffering delay.
            foreach (var command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Checks the condition before any sleep, so a condition that is already true returns at
        /// once; after that it polls every 100 ms and throws TimeoutException naming what once the
        /// time is up.
        /// </summary>
        internal static void Until(Func<bool> condition, string what, double seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for a line of output that holds text.</summary>
        internal string WaitFor(string text, double seconds = 20)
        {
            // Returns the earliest matching line in the whole run, not the newest; the timeout
            // message holds the output as it stood when WaitFor was called.
            string found = null;
            Until(() => { lock (lines) found = lines.FirstOrDefault(l => l.Contains(text)); return found != null; },
                text + " in\n" + Output, seconds);
            return found;
        }

        /// <summary>The next `screen` print.</summary>
        internal string Screen()
        {
            int before;
            // The count of end markers before the request lets the wait tell a new print from
            // older ones.
            lock (lines) before = lines.Count(l => l == "== end");
            Send("screen");
            Until(() => { lock (lines) return lines.Count(l => l == "== end") > before; }, "screen:\n" + Output);
            lock (lines)
            {
                int end = lines.FindLastIndex(l => l == "== end");
                // Searches backward from the newest end marker, so start is the header of that
                // same print; with == screen, a, b, == end at 0..3 the result is the lines a and
                // b.
                int start = lines.FindLastIndex(end, l => l == "== screen");
                return string.Join("\n", lines.Skip(start + 1).Take(end - start - 1));
            }
        }

        /// <summary>Prints the screen until it holds text.</summary>
        internal string ScreenWith(string text, double seconds = 20)
        {
            string shown = "";
            try
            {
                // Each poll sends a fresh screen command, so a slow screen gets printed many
                // times.
                Until(() => (shown = Screen()).Contains(text), text, seconds);
            }
            catch (TimeoutException)
            {
                // Rethrown with the last screen seen, which shows what was there instead of text.
                throw new TimeoutException("Waited for " + text + " on screen:\n" + shown);
            }
            return shown;
        }

        internal int Exit(double seconds = 15)
        {
            // Fails the test with the collected output when the player is still running after the
            // timeout.
            Assert.True(process.WaitForExit((int)(seconds * 1000)), "the player did not exit:\n" + Output);
            // The call without a timeout also waits for the redirected output to be fully read, so
            // the exit code and the final lines are complete.
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>The match states that the simulator sent, from a traced run.</summary>
        internal List<JsonElement> States() =>
            Lines("trace.out").Where(l => l.Contains("\"kind\":\"state\"")).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("s")).ToList();

        /// <summary>
        /// Returns only lines that start with a brace, and an empty array until the trace file
        /// exists.
        /// </summary>
        internal string[] Lines(string name)
        {
            var file = Path.Combine(Folder, "Runtime", name);
            if (!File.Exists(file)) return Array.Empty<string>();
            // ReadWrite sharing lets the file be read while tee still has it open for appending.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd().Split('\n').Where(l => l.StartsWith("{")).ToArray();
        }

        /// <summary>
        /// Throws when no player has the id, which defaults to pilot.
        /// </summary>
        internal static JsonElement Pilot(JsonElement state, string id = "pilot") =>
            state.GetProperty("players").EnumerateArray().First(p => p.GetProperty("id").GetString() == id);

        /// <summary>
        /// Throws when no state has been traced yet.
        /// </summary>
        internal JsonElement Latest() => States().Last();

        /// <summary>Waits for a traced state that passes the test.</summary>
        internal JsonElement WaitState(Func<JsonElement, bool> test, string what, double seconds = 30)
        {
            JsonElement found = default;
            // Rereads the whole trace on every poll and returns the earliest state that passes,
            // not the latest.
            Until(() => { var match = States().Where(test).ToList(); if (match.Count > 0) found = match[0]; return match.Count > 0; }, what, seconds);
            return found;
        }

        public void Dispose()
        {
            try
            {
                // Sends quit first and kills the whole process tree only when the player has not
                // exited within 5 s; errors are ignored, so disposal never fails a test.
                if (!process.HasExited)
                {
                    Send("quit");
                    if (!process.WaitForExit(5000)) process.Kill(true);
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The online stand-in, started through stubs/server/start; its standard input takes drop and expire.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private Process process;
        /// <summary>
        /// Collects stdout and stderr without a prefix, since Start and Command match exact lines.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public Server() => Start();

        internal void Start()
        {
            var info = new ProcessStartInfo(Path.Combine(Game.Root, "stubs", "server", "start"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Also stops waiting when the process exits, so a failed start ends early instead of
            // waiting out the full 120 s.
            Game.Until(() => { lock (lines) return lines.Contains("listening on 127.0.0.1:443") || process.HasExited; }, "the online stand-in", 120);
            lock (lines) Assert.True(lines.Contains("listening on 127.0.0.1:443"), string.Join("\n", lines));
        }

        internal void Command(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            Game.Until(() => { lock (lines) return lines.Contains(command + " done"); }, command);
            // Removes the acknowledgement so the next identical command waits for its own.
            lock (lines) lines.Remove(command + " done");
        }

        internal void Stop()
        {
            process.Kill(true);
            process.WaitForExit();
            // Clearing the output keeps a later Start from matching the previous run's listening
            // line.
            lock (lines) lines.Clear();
        }

        /// <summary>The browser's part: opens the address that the client printed after OpenURL.</summary>
        internal static void Visit(Game game)
        {
            // WaitFor returns the first OpenURL line of the run, so in a run that pairs twice this
            // still yields the first address.
            var address = game.WaitFor("OpenURL ").Substring("OpenURL ".Length);
            using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
            using var browser = new HttpClient(handler);
            // A failed request throws and a non-success status fails the assertion.
            Assert.True(browser.GetAsync(address).Result.IsSuccessStatusCode);
        }

        public void Dispose() => Stop();
    }

    /// <summary>
    /// Every test class in the online collection receives the same Server instance, started once
    /// and disposed after the last of them.
    /// </summary>
    [CollectionDefinition("online")]
    public sealed class OnlineCollection : ICollectionFixture<Server> { }
}
