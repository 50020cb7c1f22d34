using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EMSWindows.Tests
{
    /// <summary>
    /// The service's world as the README runs it, on test ports in a temporary folder: the stand-in servers
    /// (stubs/StandIn), the database the meldaRel example makes, and the service under mono-service.
    /// </summary>
    public class ServiceWorld : IDisposable
    {
        public readonly string Dir, DbPath, Root, Config, Ports, AppDir;
        public Process StandIn;
        Process service;
        protected readonly List<string> lines = new List<string>();

        /// <summary>The mobile app's process name in the service's config (appSetting Process).</summary>
        protected virtual string AppProcess { get { return "evteZaWindows"; } }

        public ServiceWorld() : this("2908")
        {
        }

        /// <summary>ports: the first four digits of the five loopback ports the world uses (8085-8089 in the README).</summary>
        protected ServiceWorld(string ports)
        {
            Ports = ports;
            string config = Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "EMSWindows.sln"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            Dir = Path.Combine(Path.GetTempPath(), "ems-world-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            DbPath = Path.Combine(Dir, "db", "evteZaWindows.db");
            AppDir = Path.Combine(Dir, "app");
            Copy(Path.Combine(Root, "EMSWindowsService", "bin", config, "net48"), Path.Combine(Dir, "svc"), "EMSWindowsService.exe.config");
            Copy(Path.Combine(Root, "examples", "MeldaRelExample", "bin", config, "net48"), Path.Combine(Dir, "ex"), "MeldaRelExample.exe.config");
            try
            {
                Begin();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        void Begin()
        {
            StartStandIn();
            var made = new List<string>();
            Process example = Start("mono", "MeldaRelExample.exe", Path.Combine(Dir, "ex"), made);
            Assert.True(example.WaitForExit(300000) && example.ExitCode == 0, "the meldaRel example made no database:\n" + string.Join("\n", made));
            // The device has the mobile app installed: stubs/MobileApp's build as <Process>.exe in the InstallLocation
            // of its Windows Installer product, where the service reads the app's version.
            Directory.CreateDirectory(AppDir);
            File.Copy(Path.Combine(Root, "stubs", "MobileApp", "bin", Config, "net48", "MobileApp.exe"), Path.Combine(AppDir, AppProcess + ".exe"));
            SetAppProductValue("InstallLocation", AppDir + "/");
            service = Start("mono-service", "--no-daemon -l:" + Path.Combine(Dir, "svc.lock") + " EMSWindowsService.exe", Path.Combine(Dir, "svc"), null);
            WaitFor("[NotificationsHub] connected", 0);
        }

        /// <summary>The service's and the example's files, their loopback ports moved to Ports and the database into Dir.</summary>
        void Copy(string from, string to, string configFile)
        {
            foreach (string folder in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, folder.Substring(from.Length + 1)));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string path = Path.Combine(to, configFile);
            File.WriteAllText(path, File.ReadAllText(path).Replace("localhost:808", "localhost:" + Ports).Replace("/tmp/EMSWindows/Database/evteZaWindows.db", DbPath)
                .Replace("\"Process\" value=\"evteZaWindows\"", "\"Process\" value=\"" + AppProcess + "\""));
        }

        public void StartStandIn()
        {
            StandIn = Start("mono", Path.Combine(Root, "stubs", "StandIn", "bin", Config, "net48", "StandIn.exe") + string.Format(" --hub={0}6 --firebase={0}7 --webapi={0}8 --mobile={0}9", Ports), Dir, lines);
            StandIn.StandardInput.AutoFlush = true;
            WaitFor("Ready.", Count);
        }

        /// <summary>Sets a value of the mobile app's Windows Installer product in Mono's emulated registry.</summary>
        public void SetAppProductValue(string name, string value)
        {
            Start("csharp", "-e 'var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)"
                + ".CreateSubKey(\"SOFTWARE\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Installer\\\\UserData\\\\S-1-5-18\\\\Products\\\\APP\\\\InstallProperties\");"
                + " k.SetValue(\"" + name + "\", \"" + value + "\"); k.Close();'", Dir, null).WaitForExit();
        }

        /// <summary>Starts a program of this world: Mono's path mapping, and Mono's emulated registry kept in Dir.</summary>
        public Process Start(string program, string arguments, string folder, List<string> output)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardInput = output != null, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null && output != null) lock (output) { output.Add(e.Data); Monitor.PulseAll(output); } };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null && output != null) lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public int Count { get { lock (lines) return lines.Count; } }

        public string[] Since(int from) { lock (lines) return lines.Skip(from).ToArray(); }

        /// <summary>The first line from index on that holds every part, waiting up to two minutes for it.</summary>
        public string WaitFor(string part, int from, params string[] more)
        {
            DateTime end = DateTime.Now.AddMinutes(2);
            lock (lines)
            {
                while (true)
                {
                    string line = lines.Skip(from).FirstOrDefault(l => l.Contains(part) && more.All(l.Contains));
                    if (line != null) return line;
                    Assert.True(DateTime.Now < end, "no line with '" + part + "' from the stand-in:\n" + string.Join("\n", lines.Skip(from)));
                    Monitor.Wait(lines, 1000);
                }
            }
        }

        /// <summary>Types a command into the NotificationsHub stand-in and returns the service's reply line holding the marker.</summary>
        public string Command(string line, string reply, string marker)
        {
            int from = Count;
            StandIn.StandardInput.WriteLine(line);
            return WaitFor("[NotificationsHub] " + reply + " ", from, marker);
        }

        public void Dispose()
        {
            if (service != null)
            {
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                service.WaitForExit(20000);
            }
            if (StandIn != null && !StandIn.HasExited)
            {
                StandIn.StandardInput.WriteLine("quit");
                if (!StandIn.WaitForExit(10000)) StandIn.Kill();
            }
            Directory.Delete(Dir, true);
        }
    }
}
