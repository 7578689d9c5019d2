using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AlacrityTests
{
    /// <summary>
    /// A fresh stand-in Windows machine for one test: its own HOME (profile folder and Mono's
    /// registry), a copy of the sample services table, and programs of the test's own, all
    /// removed on Dispose.
    /// </summary>
    public class Machine : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "alacrity-" + Guid.NewGuid().ToString("N"));
        public string Folder => Path.Combine(Home, ".config", "AlacrityPC");
        public string Services => Path.Combine(Home, "services.txt");
        public string Table => File.ReadAllText(Services);
        public string Output = "";
        public int ExitCode;
        readonly List<string> names = new List<string>();
        readonly List<Process> started = new List<Process>();

        public Machine()
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.txt"), Services);
        }

        public void Profile(string file, string xml) => File.WriteAllText(Path.Combine(Folder, file), xml);

        /// <summary>A copy of a harmless program under a short name of this test's own.</summary>
        public string Copy(string program, string name = null, string extension = "")
        {
            name = name ?? "z" + Guid.NewGuid().ToString("N").Substring(0, 7);
            names.Add(name);
            string path = Path.Combine(Home, name + extension);
            File.Copy(program, path);
            return path;
        }

        /// <summary>Starts a program that this test owns; its standard input stays open.</summary>
        public int Start(string path, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false, RedirectStandardInput = true });
            started.Add(p);
            return p.Id;
        }

        /// <summary>The live (not zombie) processes that run the program at path.</summary>
        public static int[] Alive(string path) => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path))
            .Where(p => File.Exists("/proc/" + p.Id + "/stat") && !File.ReadAllText("/proc/" + p.Id + "/stat").Contains(") Z "))
            .Select(p => p.Id).ToArray();

        public static string Name(string path) => Path.GetFileNameWithoutExtension(path);

        public void Registry(string key, string name, string value, string type = "string")
        {
            string folder = Path.Combine(Home, ".mono", "registry", "CurrentUser", key);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.xml"),
                "<values><value name=\"" + name + "\" type=\"" + type + "\">" + value + "</value></values>");
        }

        /// <summary>
        /// Runs the program on a profile as a user does, through the stand-in's launcher; the
        /// program's output goes to Output and the log file it wrote is returned. A prefix (shell
        /// commands that start programs first) runs with the program in a process namespace of
        /// its own, where the program is the first process and sees nothing outside it.
        /// </summary>
        public string Run(string profile, string input = "", string prefix = "")
        {
            string output = Path.Combine(Home, "output.txt");
            string shell = "-c '" + prefix + "exec mono \"$0\" $1 > \"$2\" 2>&1' "
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsHost.exe") + " '" + profile + "' " + output;
            ProcessStartInfo psi = new ProcessStartInfo(prefix == "" ? "/bin/sh" : "unshare", (prefix == "" ? "" : "--pid --fork --mount-proc /bin/sh ") + shell)
            { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = Home };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["WINDOWS_STANDIN_SERVICES"] = Services;
            psi.EnvironmentVariables["WINDOWS_STANDIN_FREE_MEMORY"] = "2000000";
            Process program = Process.Start(psi);
            started.Add(program);
            program.StandardInput.Write(input);
            program.StandardInput.Flush();
            Assert.True(program.WaitForExit(120000), "the program did not end");
            ExitCode = program.ExitCode;
            Output = File.ReadAllText(output);
            string log = Path.Combine(Folder, profile + ".log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        /// <summary>Asserts that each text appears, in the order given.</summary>
        public static void InOrder(string text, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                int found = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "missing in order: " + part + "\n" + text);
                at = found + part.Length;
            }
        }

        public void Dispose()
        {
            foreach (Process p in started)
            {
                try { p.StandardInput.Close(); if (!p.HasExited) p.Kill(); } catch (Exception) { }
            }
            foreach (string name in names)
                foreach (int id in Alive(name))
                    try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
            Directory.Delete(Home, true);
        }
    }
}
