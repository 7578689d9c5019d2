using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlacrityShared;
using Xunit;

namespace AlacrityTests
{
    /// <summary>
    /// The library's public calls, in this process, over the stand-in for Windows and a profile
    /// folder of the test's own.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own Machine, disposed
        /// after the test.
        /// </summary>
        readonly Machine m = new Machine();

        public LibraryTests()
        {
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_SERVICES", m.Services);
            // On Linux, ApplicationData resolves from XDG_CONFIG_HOME, so ProfileFolder lands
            // under this machine's home.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m.Home, ".config"));
        }

        public void Dispose() => m.Dispose();

        [Fact]
        public void ServiceEntryReadsStopsAndStartsAService()
        {
            ServiceEntry fax = new ServiceEntry("Fax", AlacrityAction.Nothing);
            Assert.Equal(("Fax", "Sends and receives faxes through the print spooler.", "Running", "Manual", "Spooler"),
                (fax.DisplayName, fax.Description, fax.Status, fax.Startup, fax.Dependencies));
            Assert.Equal("Fax", new ServiceEntry("Spooler", AlacrityAction.Nothing).Dependents_ServiceName);
            // Several dependents are joined with ", ".
            Assert.Equal("Schedule, Spooler, WSearch, RemoteRegistry", new ServiceEntry("RpcSs", AlacrityAction.Nothing).Dependents_ServiceName);

            fax.Stop();
            // A fresh entry reads the status again. A stopped service reads as "", not "Stopped".
            Assert.Equal("", new ServiceEntry("Fax", AlacrityAction.Nothing).Status);
            fax.Start();
            Assert.Equal("Running", new ServiceEntry("Fax", AlacrityAction.Nothing).Status);
        }

        [Fact]
        public void ServiceEntryErrorsReachTheCaller()
        {
            // Failures reach the caller as InvalidOperationException, carrying the error text.
            Assert.Equal("Error opening service - error 1060",
                Assert.Throws<InvalidOperationException>(() => new ServiceEntry("NoSuchService", AlacrityAction.Nothing)).Message);
            Assert.Equal("A stop control has been sent to Print Spooler that other running services are dependent on.",
                Assert.Throws<InvalidOperationException>(() => new ServiceEntry("Spooler", AlacrityAction.Nothing).Stop()).Message);
            Assert.Equal("Error starting service Remote Registry - error 1058",
                Assert.Throws<InvalidOperationException>(() => new ServiceEntry("RemoteRegistry", AlacrityAction.Nothing).Start()).Message);

            // The lowercase name still finds RpcSs. Stop leaves an excluded service running and
            // sets IsExcluded.
            ServiceEntry rpcss = new ServiceEntry("rpcss", AlacrityAction.Nothing);
            rpcss.Stop();
            Assert.True(rpcss.IsExcluded);
            Assert.Contains("RpcSs|Remote Procedure Call (RPC)|Running", m.Table);
        }

        /// <summary>
        /// Action text is matched ignoring case and shown in its canonical form. "Stop Then
        /// Restart" maps to Restart, and unknown text maps to Invalid.
        /// </summary>
        [Theory]
        [InlineData("STOP", AlacrityAction.Stop, "Stop")]
        [InlineData("stop then restart", AlacrityAction.Restart, "Stop Then Restart")]
        [InlineData("Start", AlacrityAction.Start, "Start")]
        [InlineData("nothing", AlacrityAction.Nothing, "Nothing")]
        [InlineData("Pause", AlacrityAction.Invalid, "Invalid")]
        public void ActionTextsRoundTripIgnoringCase(string text, AlacrityAction action, string shown)
        {
            ServiceEntry se = new ServiceEntry("Themes", AlacrityAction.Nothing) { ActionString = text };
            ProgramEntry pe = new ProgramEntry("notepad", "C:\\Windows\\notepad.exe", "", "", AlacrityAction.Nothing, "") { ActionString = text };
            Assert.Equal((action, shown, action, shown), (se.Action, se.ActionString, pe.Action, pe.ActionString));
        }

        [Fact]
        public void AutoStartTextsRoundTrip()
        {
            AutoStartEntry a = new AutoStartEntry("Start After", "C:\\Games\\game.exe", 0, 1, "", "Above Normal", 5);
            a.WindowStyleAsString = "Maximized";
            // Affinity 5 is binary 101, which reads "CPU2|CPU0", highest CPU first.
            Assert.Equal(("Start After", "Above Normal", "Maximized", "CPU2|CPU0", "game.exe"),
                (a.TypeAsString, a.ProcessPriorityAsString, a.WindowStyleAsString, a.AffinityAsString, a.FileName));
            Assert.Equal(ProcessPriorityClass.AboveNormal, a.ProcessPriorityAsClass);

            // Type text is case-sensitive, so "monitored" gives Invalid. An unknown priority keeps
            // the previous value, and an unknown window style falls back to Normal.
            a.TypeAsString = "monitored";
            a.ProcessPriorityAsString = "Fastest";
            a.WindowStyleAsString = "Tiny";
            // 6 is binary 110, which reads "CPU2|CPU1".
            a.Affinity = 6;
            Assert.Equal((AutoStartType.Invalid, "Above Normal", "Normal", "CPU2|CPU1"),
                (a.Type, a.ProcessPriorityAsString, a.WindowStyleAsString, a.AffinityAsString));
            a.Affinity = 255;
            Assert.Equal("All", a.AffinityAsString);
            // 16 reads as an empty string.
            a.Affinity = 16;
            Assert.Equal("", a.AffinityAsString);

            a.WindowStyleAsString = "Hidden";
            // The copy constructor carries the window style over.
            Assert.Equal(ProcessWindowStyle.Hidden, new AutoStartEntry(a).WindowStyle);
        }

        [Fact]
        public void HourGlassShowsTheWaitCursorForAUsingBlock()
        {
            using (new HourGlass())
                Assert.True(HourGlass.Enabled);
            Assert.False(HourGlass.Enabled);
        }

        [Fact]
        public void ProfileLoadsItsFile()
        {
            m.Profile("Gaming.profile", "<Profile Name=\"Gaming\" ParentProfile=\"Base\">"
                + "<Options MinimizeWhenRunning=\"True\" RestartSidebar=\"Default\" DefragmentMemoryRepeat=\"2\" RestartOSAction=\"Shutdown\" ProgramTerminationTimeToWait=\"5\" />"
                + "<Services><Service Name=\"Spooler\" Action=\"Stop Then Restart\" /><Service Name=\"NoSuchService\" Action=\"Stop\" /></Services>"
                + "<Programs><Program Name=\"notepad\" FullPath=\"C:\\Windows\\notepad.exe\" Action=\"Stop\" Arguments=\"-x\" /></Programs>"
                + "<AutoStarts><AutoStart Type=\"Start Before\" FullPath=\"C:\\b2.exe\" Priority=\"2\" />"
                + "<AutoStart Type=\"Monitored\" FullPath=\"C:\\Games\\game.exe\" Args=\"-fullscreen\" Delay=\"3\" Priority=\"1\" ProcessPriority=\"High\" Affinity=\"3\" WindowStyle=\"Maximized\" />"
                + "<AutoStart Type=\"Start Before\" FullPath=\"C:\\b1.exe\" Priority=\"1\" /></AutoStarts></Profile>");
            Profile p = new Profile { FileName = "Gaming.profile" };

            p.Load_Profile_Info();
            p.Load_Profile_Options();
            p.Load_Profile_Services();
            p.Load_Profile_Programs();
            p.Load_Profile_AutoStarts();
            // The second call checks that the AutoStart lists are replaced, not appended to.
            p.Load_Profile_AutoStarts();

            Assert.Equal(("Gaming", "Base"), (p.Name, p.ParentProfile));
            // "Default" is kept as Default rather than folded to False. Options the file leaves
            // out read False.
            Assert.Equal((ProfileBoolean.True, ProfileBoolean.Default, ProfileBoolean.False, ProfileBoolean.False, 2, 5, ProfileRestartOSAction.Shutdown),
                (p.MinimizeWhenRunning, p.RestartSidebar, p.AutoRestartPrograms, p.RemoveDesktopWallpaper, p.DefragmentMemoryRepeat,
                p.ProgramTerminationTimeToWait, p.RestartOSAction));
            // Only one service remains because NoSuchService is skipped.
            Assert.Equal(AlacrityAction.Restart, Assert.Single(p.Services).Value.Action);
            ProgramEntry pe = p.Programs["notepad"];
            Assert.Equal(("C:\\Windows\\notepad.exe", AlacrityAction.Stop, "-x"), (pe.FullPath, pe.Action, pe.Arguments));
            // b1 (Priority 1) comes before b2 (Priority 2) although the file lists b2 first.
            Assert.Equal(new[] { "C:\\b1.exe", "C:\\b2.exe" }, p.AutoStarts_Before.Select(kvp => kvp.Value.FullPath));
            Assert.Empty(p.AutoStarts_After);
            AutoStartEntry a = Assert.Single(p.AutoStarts_Monitored).Value;
            Assert.Equal(("-fullscreen", 3, 1, ProcessPriorityClass.High, 3, ProcessWindowStyle.Maximized),
                (a.Args, a.Delay, a.Priority, a.ProcessPriorityAsClass, a.Affinity, a.WindowStyle));
        }

        [Fact]
        public void ProfileWithoutOptionsReadsFalseZeroAndNone()
        {
            m.Profile("Bare.profile", "<Profile Name=\"Bare\" />");
            Profile p = new Profile { FileName = "Bare.profile" };

            p.Load_Profile_Info();
            p.Load_Profile_Options();

            Assert.Equal("", p.ParentProfile);
            Assert.Equal((ProfileBoolean.False, ProfileBoolean.False, ProfileBoolean.False, 0, 0, ProfileRestartOSAction.None),
                (p.AutoRestartPrograms, p.MinimizeWhenRunning, p.DefragmentMemory, p.DefragmentMemoryRepeat, p.ProgramTerminationTimeToWait, p.RestartOSAction));
        }

        [Fact]
        public void ProfileListsTheLocalPrograms()
        {
            // The copy runs under its own name, so the lookup by that name finds this process.
            string path = m.Copy("/bin/sleep");
            m.Start(path, "30");
            Profile p = new Profile();

            p.Load_Local_Programs();

            ProgramEntry pe = p.Programs[Machine.Name(path)];
            Assert.Equal((path, "Running", AlacrityAction.Nothing), (pe.FullPath, pe.Status, pe.Action));
            // The test runner's own process is never listed.
            Assert.False(p.Programs.ContainsKey(Process.GetCurrentProcess().ProcessName));
        }
    }
}
