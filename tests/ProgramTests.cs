/*
 * Runs the program end to end with xUnit against a fresh Machine per test. Each test writes
 * profile XML, often copies /bin/sleep or /bin/cat so each listed program has its own name, and
 * starts those copies before calling m.Run. Checks then read the returned log, m.Output, m.Table
 * (rows shaped name|display name|state) and Alive(path), the live process IDs for a path. InOrder
 * receives phrases in the sequence each run should write them.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
using static AlacrityTests.Machine;

namespace AlacrityTests
{
    /// <summary>
    /// The program run on profiles as a user runs it, through the stand-in for Windows.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void RunsTheProfileAfterItsParentFoundByName()
        {
            // The using block disposes the Machine after the test, even when an assertion throws
            // first.
            using (Machine m = new Machine())
            {
                // Two separate copies give the parent's and the child's Program entries different
                // names, so each Stop can be checked on its own.
                string parents = m.Copy("/bin/sleep"), own = m.Copy("/bin/sleep");
                // An argument of 100 keeps each sleep alive long enough for the run to reach it.
                m.Start(parents, "100");
                m.Start(own, "100");
                m.Profile("Other.profile", "<Profile Name=\"Other\"><Services><Service Name=\"Themes\" Action=\"Stop\" /></Services></Profile>");
                m.Profile("Base.profile", "<Profile Name=\"Base\"><Services><Service Name=\"WSearch\" Action=\"Start\" /></Services>"
                    + "<Programs><Program Name=\"" + Name(parents) + "\" Action=\"Stop\" /></Programs></Profile>");
                // Game names Base as its parent and sets Themes to Nothing, so Themes is left
                // alone.
                m.Profile("Game.profile", "<Profile Name=\"Game\" ParentProfile=\"Base\"><Services><Service Name=\"Themes\" Action=\"Nothing\" />"
                    + "<Service Name=\"Spooler\" Action=\"Stop\" /></Services><Programs><Program Name=\"" + Name(own) + "\" Action=\"Stop\" /></Programs></Profile>");

                string log = m.Run("Game.profile");

                // The parent's programs are handled before the profile's own programs, and the
                // parent's services before the profile's own services.
                InOrder(log, "Processing parent profile for programs to stop", "Program: " + Name(parents), "Processing profile for programs to stop",
                    "Program: " + Name(own), "Processing parent profile for services to stop", "Service: Windows Search Action = Start",
                    "Processing profile for services to stop", "Service Print Spooler has stopped.", "Free Memory at exit");
                // Base's Start on WSearch leaves it Running in the service table.
                Assert.Contains("WSearch|Windows Search|Running", m.Table);
                Assert.Contains("Themes|Themes|Running", m.Table);
                Assert.Empty(Alive(parents));
                Assert.Empty(Alive(own));
                // Every line of the log file written next to the profile also appears on the
                // console output.
                foreach (string line in File.ReadAllLines(Path.Combine(m.Folder, "Game.profile.log")))
                    Assert.Contains(line, m.Output);
            }
        }

        [Fact]
        public void WithoutAProfileItPrintsUsage()
        {
            using (Machine m = new Machine())
            {
                // An empty profile argument should give exit code 1 and output that begins with
                // the usage text.
                m.Run("");
                Assert.Equal(1, m.ExitCode);
                Assert.StartsWith("Usage:", m.Output);
            }
        }

        [Fact]
        public void ClosesListedProgramsAndRestartsTheRestartOnes()
        {
            using (Machine m = new Machine())
            {
                // absent is copied but never started, so the run finds nothing under that name.
                string stop = m.Copy("/bin/sleep"), restart = m.Copy("/bin/cat"), absent = m.Copy("/bin/sleep");
                int restarted = m.Start(restart, "");
                for (int k = 0; k < 65; k++)
                    m.Start(stop, "100");
                m.Profile("P.profile", "<Profile Name=\"P\"><Options AutoRestartPrograms=\"Default\" ProgramTerminationTimeToWait=\"2\" /><Programs>"
                    + "<Program Name=\"" + Name(stop) + "\" FullPath=\"" + stop + "\" Action=\"Stop\" />"
                    + "<Program Name=\"" + Name(restart) + "\" FullPath=\"" + restart + "\" Action=\"Stop Then Restart\" Arguments=\"-u\" />"
                    + "<Program Name=\"" + Name(absent) + "\" FullPath=\"" + absent + "\" Action=\"Stop\" /></Programs></Profile>");

                string log = m.Run("P.profile");

                Assert.Empty(Alive(stop));
                // A listed program with no process is logged as skipped instead of failing the
                // run.
                Assert.Contains(Name(absent) + " is not running, skipping", log);
                int[] now = Alive(restart);
                Assert.Single(now);
                Assert.NotEqual(restarted, now[0]);
                // /proc/<pid>/cmdline separates arguments with NUL bytes, so this ending shows -u
                // reached the restarted process as its last argument.
                Assert.EndsWith("\0-u\0", File.ReadAllText("/proc/" + now[0] + "/cmdline"));
                // The start message joins the full path and the arguments with no space, which
                // gives "...-u has started."
                InOrder(log, "Program " + Name(restart) + " ID " + restarted + " has been stopped.", "Restarting programs marked for Restart",
                    "Program " + restart + "-u has started.");
            }
        }

        [Fact]
        public void AutoRestartProgramsClosesEveryLocalProgramAndRestartsThemAll()
        {
            using (Machine m = new Machine())
            {
                string a = m.Copy("/bin/sleep"), b = m.Copy("/bin/sleep");
                m.Profile("R.profile", "<Profile Name=\"R\"><Options AutoRestartPrograms=\"True\" ProgramTerminationTimeToWait=\"2\" /></Profile>");

                // The third argument is shell text that puts a and b into the background with 100
                // and then waits one second; the profile lists no programs at all.
                string log = m.Run("R.profile", "", a + " 100 & " + b + " 100 & sleep 1; ");

                // With AutoRestartPrograms True, each unlisted running program is stopped as Stop
                // Then Restart and then started again from its path.
                foreach (string path in new[] { a, b })
                    InOrder(log, "AutoShutdown Programs is set, shutting down all programs", "Program: " + Name(path) + " ID: ",
                        "Action = Stop Then Restart", "Restarting programs marked for Restart", "Program " + path + " has started.");
            }
        }

        [Fact]
        public void StopsServicesAfterTheirDependentsAndRestartsThemDependenciesFirst()
        {
            using (Machine m = new Machine())
            {
                m.Profile("S.profile", "<Profile Name=\"S\"><Services>"
                    + "<Service Name=\"Spooler\" Action=\"Stop Then Restart\" /><Service Name=\"RpcSs\" Action=\"Stop\" />"
                    + "<Service Name=\"Themes\" Action=\"stop\" /><Service Name=\"WSearch\" Action=\"Start\" />"
                    + "<Service Name=\"NoSuchService\" Action=\"Stop\" /><Service Name=\"RemoteRegistry\" Action=\"Start\" /></Services></Profile>");

                string log = m.Run("S.profile");

                // Fax is stopped before Spooler because it depends on it. On restart, Spooler
                // comes up before Fax.
                InOrder(log, "Stopping dependent service Fax", "Service Fax has stopped.", "Service Print Spooler has stopped.",
                    "Restarting services marked for Restart", "Starting parent service Print Spooler", "Service Fax has started.");
                // RpcSs is listed as Stop but stays Running because it is on the excluded list.
                Assert.Contains("Remote Procedure Call (RPC) was not stopped because it is in the list of excluded services.", log);
                // Only WSearch and RemoteRegistry are Start entries, so RemoteRegistry is the
                // second of two.
                Assert.Contains("(2/2) Service: Remote Registry Action = Start", log);
                // A failed start is logged with its error number, here 1058, and the run goes on.
                Assert.Contains("Exception caught when starting service Remote Registry : Error starting service Remote Registry - error 1058", log);
                foreach (string line in new[] { "Spooler|Print Spooler|Running", "Fax|Fax|Running", "RpcSs|Remote Procedure Call (RPC)|Running",
                    "Schedule|Task Scheduler|Stopped", "Themes|Themes|Stopped", "WSearch|Windows Search|Running" })
                    Assert.Contains(line, m.Table);
            }
        }

        [Theory]
        [InlineData("Running", false)]
        [InlineData("Stopped", true)]
        public void ForcesIdleTasksAndWarnsWithoutTheTaskScheduler(string state, bool warned)
        {
            using (Machine m = new Machine())
            {
                // Rewrites the services file so Task Scheduler is in the given state. The warning
                // should appear only in the Stopped row.
                File.WriteAllText(m.Services, m.Table.Replace("Schedule|Task Scheduler|Running", "Schedule|Task Scheduler|" + state));
                m.Profile("I.profile", "<Profile Name=\"I\"><Options ForceIdleTasksToExecute=\"True\" /></Profile>");

                string log = m.Run("I.profile");

                Assert.Contains("Force Idle Tasks to Execute", log);
                Assert.Equal(warned, log.Contains("Unable to execute ProcessIdleTasks"));
            }
        }

        [Fact]
        public void TakesSidebarWallpaperAndShellAwayThenBringsThemBack()
        {
            using (Machine m = new Machine())
            {
                // No process named sidebar exists beforehand, so the later Alive counts only this
                // test's copy.
                Assert.Empty(Alive("sidebar"));
                // The sidebar copy is asked for under the name sidebar, and the shell copy with an
                // .exe ending.
                string sidebar = m.Copy("/bin/cat", "sidebar"), shell = m.Copy("/bin/cat", null, ".exe");
                int old_sidebar = m.Start(sidebar, ""), old_shell = m.Start(shell, "");
                string wallpaper = Path.Combine(m.Home, "wall.bmp");
                // The registry values point the wallpaper and the logon Shell at this test's own
                // files.
                m.Registry("control panel/desktop", "Wallpaper", wallpaper);
                m.Registry("software/microsoft/windows nt/currentversion/winlogon", "Shell", shell);
                m.Profile("D.profile", "<Profile Name=\"D\"><Options RestartSidebar=\"True\" RemoveDesktopWallpaper=\"True\" RestartDesktopShell=\"True\" /></Profile>");

                string log = m.Run("D.profile");

                // Removal and restore are nested: the sidebar goes first and returns last, while
                // the wallpaper is cleared and then restored around the shell.
                InOrder(m.Output, "Shutting down Sidebar", "wallpaper ''", "Shutting down Desktop Shell",
                    "wallpaper '" + wallpaper + "'", "Restarting Desktop Shell", "Restarting Sidebar");
                foreach (string path in new[] { sidebar, shell })
                {
                    int[] now = Alive(path);
                    Assert.Single(now);
                    // Each path must have exactly one live process and neither of the old PIDs,
                    // which shows both were restarted.
                    Assert.DoesNotContain(old_sidebar, now);
                    Assert.DoesNotContain(old_shell, now);
                }
                // The original wallpaper path is written back to the current user's registry
                // store.
                Assert.Contains(wallpaper, File.ReadAllText(Path.Combine(m.Home, ".mono/registry/CurrentUser/control panel/desktop/values.xml")));

                // With Shell stored as an int, reading it as the user shell fails. The exception
                // is logged, yet the shell and sidebar restart steps still run.
                m.Registry("software/microsoft/windows nt/currentversion/winlogon", "Shell", "1", "int");
                m.Run("D.profile");
                InOrder(m.Output, "Exception attempting to read User Shell", "Restarting Desktop Shell", "Restarting Sidebar");
            }
        }

        [Fact]
        public void DefragmentsMemoryWithExtraPasses()
        {
            using (Machine m = new Machine())
            {
                // A repeat of 1 adds one pass to the first, so the log shows pass 1 of 2 and pass
                // 2 of 2.
                m.Profile("M.profile", "<Profile Name=\"M\"><Options DefragmentMemory=\"True\" DefragmentMemoryRepeat=\"1\" /></Profile>");

                string log = m.Run("M.profile");

                InOrder(log, "Starting Defragment Memory pass 1 of 2", "acquiring 1 memory blocks", "releasing memory blocks",
                    "Starting Defragment Memory pass 2 of 2", "releasing memory blocks", "Defragment complete");
            }
        }

        [Fact]
        public void StartsAutoStartsInOrderWaitsForMonitoredAndClosesTheOthers()
        {
            using (Machine m = new Machine())
            {
                string first = m.Copy("/bin/sleep"), second = m.Copy("/bin/sleep"), monitored = m.Copy("/bin/sleep"), after = m.Copy("/bin/sleep");
                m.Profile("A.profile", "<Profile Name=\"A\"><AutoStarts>"
                    + "<AutoStart Type=\"Start Before\" FullPath=\"" + second + "\" Args=\"30\" Priority=\"2\" />"
                    + "<AutoStart Type=\"Start Before\" FullPath=\"" + first + "\" Args=\"30\" Priority=\"1\" Delay=\"1\" ProcessPriority=\"Below Normal\" />"
                    + "<AutoStart Type=\"Monitored\" FullPath=\"/nonexistent/zmissing.exe\" Priority=\"1\" />"
                    + "<AutoStart Type=\"Monitored\" FullPath=\"" + monitored + "\" Args=\"3\" Priority=\"2\" Affinity=\"1\" WindowStyle=\"Hidden\" />"
                    + "<AutoStart Type=\"Start After\" FullPath=\"" + after + "\" Args=\"30\" Priority=\"1\" /></AutoStarts></Profile>");

                Stopwatch watch = Stopwatch.StartNew();
                string log = m.Run("A.profile");

                // The monitored sleep runs for 3 seconds, and the run waits for it, so at least
                // 3000 ms must pass.
                Assert.True(watch.ElapsedMilliseconds >= 3000);
                InOrder(log, "Starting program " + Name(first), "Starting 1 second delay", "Starting program " + Name(second),
                    "Error launching AutoStart (Monitored) program zmissing.exe", "Starting program " + Name(monitored),
                    "Starting program " + Name(after), "Waiting for monitored program(s) to stop", "Monitored program(s) have stopped",
                    "Shutting down AutoStart programs");
                // Setting ProcessPriority, Affinity and WindowStyle must not log any "Error
                // setting" message.
                Assert.DoesNotContain("Error setting", log);
                // The sleep 30 copies are still running when the monitored one ends, so they must
                // be gone once the run shuts down its AutoStart programs.
                foreach (string path in new[] { first, second, after })
                    Assert.Empty(Alive(path));
            }
        }

        [Fact]
        public void MinimizesTheConsoleWhileMonitoredProgramsRun()
        {
            using (Machine m = new Machine())
            {
                m.Profile("W.profile", "<Profile Name=\"W\"><Options MinimizeWhenRunning=\"True\" /><AutoStarts>"
                    + "<AutoStart Type=\"Monitored\" FullPath=\"" + m.Copy("/bin/sleep") + "\" Args=\"1\" /></AutoStarts></Profile>");

                m.Run("W.profile");

                // The console is minimized before the wait begins and set back to normal before
                // the stop is reported.
                InOrder(m.Output, "ShowWindow SW_SHOWMINIMIZED", "Waiting for monitored program(s) to stop",
                    "ShowWindow SW_SHOWNORMAL", "Monitored program(s) have stopped");
            }
        }

        [Theory]
        [InlineData("PauseToContinue", "press ENTER to continue", true)]
        [InlineData("Shutdown", "ExitWindowsEx shutdown", false)]
        [InlineData("Restart", "ExitWindowsEx restart", false)]
        public void ActsOnTheOperatingSystemAfterTheTask(string action, string said, bool restored)
        {
            using (Machine m = new Machine())
            {
                m.Profile("O.profile", "<Profile Name=\"O\"><Options RestartOSAction=\"" + action + "\" /></Profile>");

                // The second argument supplies a newline for the run; the PauseToContinue row
                // prompts for ENTER.
                m.Run("O.profile", "\n");

                InOrder(m.Output, "Monitored program(s) have stopped", said);
                // Stopped services are restored only in the pause row. The Shutdown and Restart
                // rows have no such restore message in their output.
                Assert.Equal(restored, m.Output.Contains("Restarting services marked for Restart"));
            }
        }
    }
}
