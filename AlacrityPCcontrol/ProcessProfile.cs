/*
 * Runs one saved profile as a console process from start to finish. It loads the profile named by
 * ProfilePath and, when one is named, a parent profile found by name among the *.profile files. It
 * then closes listed programs, stops services, optionally removes the sidebar, wallpaper and
 * desktop shell, and defragments memory. Next it launches the profile's AutoStart programs in
 * three groups (before, monitored, after) and blocks until every monitored process it started has
 * exited. Finally it undoes its changes: wallpaper, an optional OS pause, shutdown or restart,
 * AutoStart programs, shell, sidebar, services and programs. Fields carry what the shutdown half
 * saved over to the restore half, so StartProcessProfile must make its calls in their fixed order.
 */
using System;
using System.Collections.Generic;
using AlacrityShared;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Timers;
using Microsoft.Win32.SafeHandles;

namespace AlacrityPCcontrol
{
    //data used to close a program on a worker thread
    class CloseProgramObject
    {
        /// <summary>
        /// Process being closed by CloseProgram; its Id is also how ShutdownPrograms spots a
        /// process it has already queued.
        /// </summary>
        public System.Diagnostics.Process pro;
        /// <summary>
        /// Starts unsignalled; CloseProgram sets it in its finally block, and ShutdownPrograms
        /// waits on it.
        /// </summary>
        public System.Threading.ManualResetEvent done;
        /// <summary>
        /// Profile entry the process matched; RestartPrograms later reads its Action, FullPath and
        /// Arguments to start the program again.
        /// </summary>
        public AlacrityShared.ProgramEntry pe;
        /// <summary>
        /// Milliseconds CloseProgram keeps polling after CloseMainWindow, computed as
        /// ProgramTerminationTimeToWait * 1000, so a setting of 10 gives 10000.
        /// </summary>
        public UInt32 maxtime;
        /// <summary>
        /// Copied from the process's StartInfo when the entry is queued.
        /// </summary>
        public System.Diagnostics.ProcessStartInfo psi;
        /// <summary>
        /// Window state from GetWindowPlacement taken just before closing, or 255 when the process
        /// had no main window; RestartPrograms maps it back to a ProcessWindowStyle.
        /// </summary>
        public int showCmd;
    }
    /// <summary>
    /// Holds the state of one profile run; a single instance is driven by StartProcessProfile, and
    /// the fields below link its shutdown steps to the matching restore steps.
    /// </summary>
    class ProcessProfile
    {
        
        //fields
        private Profile p;
        /// <summary>
        /// Parent profile, or null when none is named or none could be loaded; most steps check
        /// both p and parent_p before acting.
        /// </summary>
        private Profile parent_p;
        /// <summary>
        /// Profile file name inside Profile.ProfileFolder; it must be set before
        /// StartProcessProfile, which also names the log file after it.
        /// </summary>
        private string profile_path;
        /// <summary>
        /// Free memory measured before anything is stopped, logged for comparison with the later
        /// readings.
        /// </summary>
        private float startFreeMemory;
        /// <summary>
        /// Wallpaper value saved by RemoveDesktopWallpaper, written back by
        /// RestoreDesktopWallpaper.
        /// </summary>
        private string OriginalWallPaper;
        /// <summary>
        /// Path of a killed sidebar process; while it stays empty, RestartSidebar starts nothing.
        /// </summary>
        private string Sidebar = "";
        /// <summary>
        /// Shell path read from the user's Winlogon key, or windir\explorer.exe when that value is
        /// missing; RestartDesktopShell starts it again.
        /// </summary>
        private string UserShell;
        /// <summary>
        /// AutoRestartShell value found before it was set to 0 (1 when the value was missing);
        /// RestartDesktopShell writes it back.
        /// </summary>
        private int AutoRestartShell;
        /// <summary>
        /// Every ServiceEntry passed to StopService, with dependents inserted at the front;
        /// RestartServices walks it in that order.
        /// </summary>
        private System.Collections.ArrayList services_list;
        /// <summary>
        /// CloseProgramObject entries from both ShutdownPrograms calls, used to avoid queuing the
        /// same process twice and later to restart programs.
        /// </summary>
        private System.Collections.ArrayList programs_list;
        /// <summary>
        /// Processes from the Before and After AutoStart groups, which ShutdownAutoStartPrograms
        /// closes at the end; monitored processes are kept out of it.
        /// </summary>
        private System.Collections.ArrayList autostart_list;
        /// <summary>
        /// One handle per monitored process started, built by Start_Programs_Monitored; it must run
        /// before StartProcessProfile reads Length.
        /// </summary>
        private WaitHandle[] monitored_waitHandles;
        /// <summary>
        /// Set by Minimize_Program when either profile asks to minimize, so the window is restored
        /// only if it was minimized.
        /// </summary>
        private bool bDoMinimize;

        // properties
        public string ProfilePath
        {
            get { return profile_path; }
            set { profile_path = value; }
        }

        //tracing
        public static void LogError(object p)
        {
            // The colour only affects the console listener's output; the category string (time
            // plus "|error") is written ahead of the message by every Trace listener.
            Console.ForegroundColor = ConsoleColor.Red;
            Trace.WriteLine(p, DateTime.Now.ToLongTimeString() + "|error");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        public static void LogWarning(object p)
        {
            // Same pattern as LogError with yellow text and a "|warning" category; the colour is
            // reset to gray afterwards.
            Console.ForegroundColor = ConsoleColor.Yellow;
            Trace.WriteLine(p, DateTime.Now.ToLongTimeString() + "|warning");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        public static void LogInfo(object p)
        {
            // White console text with an "|info" category, used for the main progress steps.
            Console.ForegroundColor = ConsoleColor.White;
            Trace.WriteLine(p, DateTime.Now.ToLongTimeString() + "|info");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        public static void LogDebug(object p)
        {
            // Gray text with a "|debug" category, used for per-item detail such as process ids and
            // counters.
            Console.ForegroundColor = ConsoleColor.Gray;
            Trace.WriteLine(p, DateTime.Now.ToLongTimeString() + "|debug");
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        //constructor
        public ProcessProfile()
        {
            // The lists are created here so the stop, start and restart steps can append to them
            // without null checks.
            services_list = new System.Collections.ArrayList();
            programs_list = new System.Collections.ArrayList();
            autostart_list = new System.Collections.ArrayList();
        }

        /// <summary>
        /// Main sequence for one run; it blocks the calling thread until the monitored programs
        /// exit, and it may return early when the profile folder is missing or when an OS shutdown
        /// or restart is issued.
        /// </summary>
        public void StartProcessProfile()
        {
            // Taken before the profile is loaded or anything is stopped, as the baseline for the
            // later memory readings.
            startFreeMemory = AlacrityShared.Win32.GetFreeMemory();

            // The profile object is created empty; setting FileName and loading its info and
            // options is what fills it.
            p = new Profile();

            p.FileName = profile_path;

            //set up TRACE file
            FileStream fs = new FileStream(Profile.ProfileFolder + "\\" + p.FileName + ".log", FileMode.Create, FileAccess.Write);
            // FileMode.Create above truncates any earlier log, so each run's file holds only that
            // run; a second listener echoes the same lines to the console.
            System.Diagnostics.TextWriterTraceListener myWriter = new System.Diagnostics.TextWriterTraceListener(fs);
            Trace.Listeners.Add(myWriter);
            myWriter = new System.Diagnostics.TextWriterTraceListener(Console.Out);
            Trace.Listeners.Add(myWriter);
            // With AutoFlush, each trace line is written out immediately rather than held in a
            // buffer.
            Trace.AutoFlush = true;
            
            LogInfo("Alacrity PC Control - start " + DateTime.Now);
            LogInfo("Profile loaded: " + p.Name + " path = " + p.FileName);
            LogInfo(string.Format("Current Free Memory: {0:N0} Bytes", startFreeMemory));
            
            // The console title shows which profile is active while the window is visible.
            Console.Title = "AlacrityPC - running profile " + p.FileName;

            // Info and options must be loaded before ParentProfile or any option flag below is
            // read.
            p.Load_Profile_Info();
            p.Load_Profile_Options();

            //if the profile has a parent, load it and find ourselves in list
            if (p.ParentProfile != null && p.ParentProfile != "")
            {
                try
                {
                    // Scans only the top level of the profile folder; each *.profile file is
                    // loaded in turn, and the first whose Name equals ParentProfile becomes
                    // parent_p.
                    DirectoryInfo dir = new DirectoryInfo(Profile.ProfileFolder);
                    if (dir.Exists == false)
                    {
                        // Reached only when a parent is named; nothing has been stopped yet, so
                        // returning here leaves nothing to restore.
                        LogError("The profile folder does not exist.  Please run the AlacrityPC program first to setup the profile folder");
                        return;
                    }
                    else
                    {
                        FileInfo[] finfos = dir.GetFiles("*.profile", SearchOption.TopDirectoryOnly);
                        foreach (FileInfo fi in finfos)
                        {
                            // A file that fails to load is skipped by the inner catch, so one bad
                            // profile file does not stop the search.
                            Profile tmp_p = new Profile();
                            try
                            {
                                tmp_p.FileName = fi.Name;
                                tmp_p.Load_Profile_Info();
                                tmp_p.Load_Profile_Options();

                                // Matches on the profile's Name, not its file name; if no file
                                // matches, parent_p stays null and the run goes on with its own
                                // profile only.
                                if (tmp_p.Name == p.ParentProfile)
                                {
                                    parent_p = tmp_p;
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                //do nothing
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure in the scan itself also leaves parent_p null, and processing
                    // continues without a parent.
                    parent_p = null;
                    LogWarning("Unable to load parent profile " + p.ParentProfile + ", skipping");
                }
            }
            

            //bug fix - shutdown programs before services
            if (parent_p != null)
            {
                // Programs are closed before any service is stopped, and the parent's programs are
                // processed before the profile's own.
                LogInfo("Processing parent profile for programs to stop");
                ShutdownPrograms(parent_p);
            }
            
            if (parent_p != null)
            {
                // When the parent has AutoRestartPrograms True, its ShutdownPrograms call has
                // already loaded the local programs and marked each one Restart, so the profile's
                // own list is not processed.
                if (parent_p.AutoRestartPrograms != ProfileBoolean.True)
                {
                    LogInfo("Processing profile for programs to stop");
                    ShutdownPrograms(p);
                }
            }
            else
            {
                LogInfo("Processing profile for programs to stop");
                ShutdownPrograms(p);
            }


            // Runs after programs are closed and before services stop; it returns at once unless
            // either profile enables it.
            ForceIdleTasksToExecute();

            if (parent_p != null)
            {
                // Parent services are stopped first; both calls append to services_list, so the
                // restart at the end covers both profiles.
                LogInfo("Processing parent profile for services to stop");
                ShutdownServices(parent_p);
            }
            
            LogInfo("Processing profile for services to stop");
            ShutdownServices(p);
            

            // Sidebar, wallpaper, shell and memory steps each check their own flags and return
            // when neither profile enables them.
            ShutdownSidebar();
            RemoveDesktopWallpaper();
            ShutdownDesktopShell();
            DefragmentMemory();
            
            //attempt to trim our memory to help out with process memory
            if (Environment.OSVersion.Platform != PlatformID.Win32Windows)
                AlacrityShared.Win32.EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle);

            // Second memory reading, taken after programs, services, shell and defragmenting have
            // had their effect.
            LogInfo(string.Format("Current Free Memory: {0:N0} Bytes", AlacrityShared.Win32.GetFreeMemory()));
            
            //start local profile AutoStart programs
            Start_Programs_Before();
            
            //launch using AutoStart type monitored and wait on them
            Start_Programs_Monitored();
            
            // After-group programs start as soon as the monitored ones have been launched; they do
            // not wait for those to exit.
            Start_Programs_After();
            
            // Minimizes only after all three AutoStart groups have been launched.
            Minimize_Program();
            
            // Length is 0 when no monitored program started, and then the run goes straight on to
            // restoring.
            if (monitored_waitHandles.Length > 0)
            {
                LogInfo("Waiting for monitored program(s) to stop");
                // Blocks with no timeout until every handle is signalled; each handle is a process
                // handle, which becomes signalled when that process exits.
                WaitHandle.WaitAll(monitored_waitHandles);
            }

            if (bDoMinimize)
            {
                // Runs only when Minimize_Program minimized the window.
                Restore_Program();
            }

            LogInfo("Monitored program(s) have stopped");
            
            // The wallpaper is restored before the OS action, so the saved value is back in the
            // registry even if the machine shuts down or restarts next.
            RestoreDesktopWallpaper();

            // True means a shutdown or restart was issued; the remaining restore steps are then
            // skipped. A pause returns false once input arrives, and restoring continues.
            if (ProcessRestartOSAction())
                return;

            // AutoStart programs are closed before the shell, sidebar, services and programs are
            // brought back.
            ShutdownAutoStartPrograms();
            RestartDesktopShell();
            RestartSidebar();
            LogInfo("Restarting services marked for Restart");
            RestartServices();
            LogInfo("Restarting programs marked for Restart");
            RestartPrograms();
            LogInfo(string.Format("Free Memory at exit: {0:N0} Bytes", AlacrityShared.Win32.GetFreeMemory()));
        }
        /// <summary>
        /// Returns the console window to its normal state after the monitored programs exit.
        /// </summary>
        private void Restore_Program()
        {
            LogInfo("Restoring window from minimized state");

            IntPtr h = AlacrityShared.Win32.GetConsoleWindow();

            // Uses SW_SHOWNORMAL whatever the window's state was before it was minimized.
            AlacrityShared.Win32.ShowWindow(h, AlacrityShared.ShowCmd.SW_SHOWNORMAL);
        }
        /// <summary>
        /// Either profile's MinimizeWhenRunning set to True minimizes the console; bDoMinimize is
        /// only ever set to true here, never cleared.
        /// </summary>
        private void Minimize_Program()
        {
            if (parent_p != null && parent_p.MinimizeWhenRunning == ProfileBoolean.True)
                bDoMinimize = true;

            if (p.MinimizeWhenRunning == ProfileBoolean.True)
                bDoMinimize = true;

            if (bDoMinimize)
            {
                LogInfo("Minimizing while monitored programs are running");

                IntPtr h = AlacrityShared.Win32.GetConsoleWindow();

                AlacrityShared.Win32.ShowWindow(h, ShowCmd.SW_SHOWMINIMIZED);
            }
        }


        /// <summary>
        /// Returns true only when a shutdown or restart was issued, which tells StartProcessProfile
        /// to stop. When the parent's action is Pause, Shutdown or Restart, that action decides and
        /// the profile's own action is not looked at.
        /// </summary>
        private bool ProcessRestartOSAction()
        {
            if (parent_p != null)
            {
                if (parent_p.RestartOSAction != ProfileRestartOSAction.None)
                {
                    //Pause configured
                    if (parent_p.RestartOSAction == ProfileRestartOSAction.PauseToContinue)
                    {
                        LogWarning("Pausing profile processing - press ENTER to continue");
                        // Waits for console input; with the usual line-buffered console, Read
                        // returns once ENTER is pressed.
                        Console.Read();
                        return false;
                    }
                    else if (parent_p.RestartOSAction == ProfileRestartOSAction.Shutdown)
                    {
                        LogWarning("Issuing shutdown command to Operating System");
                        // The argument picks the action: false for shutdown, true for restart, as
                        // the two branches show.
                        AlacrityShared.Win32.ShutdownOS(false);
                        return true;
                    }
                    else if (parent_p.RestartOSAction == ProfileRestartOSAction.Restart)
                    {
                        LogWarning("Issuing restart command to Operating System");
                        AlacrityShared.Win32.ShutdownOS(true);
                        return true;
                    }
                }
            }

            //Pause configured
            if (p.RestartOSAction == ProfileRestartOSAction.PauseToContinue)
            {
                LogWarning("Pausing profile processing - press ENTER to continue");
                Console.Read();
                return false;
            }
            else if (p.RestartOSAction == ProfileRestartOSAction.Shutdown)
            {
                LogWarning("Issuing shutdown command to Operating System");
                AlacrityShared.Win32.ShutdownOS(false);
                return true;
            }
            else if (p.RestartOSAction == ProfileRestartOSAction.Restart)
            {
                LogWarning("Issuing restart command to Operating System");
                AlacrityShared.Win32.ShutdownOS(true);
                return true;
            }

            // None, or any value not matched above, continues with the normal restore steps.
            return false;
            
        }

        /// <summary>
        /// Closes the Before and After AutoStart processes: a close request to the main window, a
        /// fixed 2 second wait, then Kill if the process is still running. The loop variable p
        /// hides the profile field inside this method.
        /// </summary>
        private void ShutdownAutoStartPrograms()
        {
            if (autostart_list.Count > 0)
            {
                LogInfo("Shutting down AutoStart programs");
            }

            foreach (System.Diagnostics.Process p in autostart_list)
            {
                // Refresh discards cached process information before the state checks.
                p.Refresh();
                if (p.HasExited == false)
                {
                    LogDebug(p.ProcessName + " (pid = " + p.Id + "): Attempting to close main window");
                    try
                    {
                        p.CloseMainWindow();
                    }
                    //PlatformNotSupported on Windows 98
                    catch (System.PlatformNotSupportedException)
                    {
                    }

                    // The 2000 ms grace period is per running process, so three programs still
                    // running add about six seconds.
                    Thread.Sleep(2000);
                    p.Refresh();

                    if (p.HasExited == false)
                    {
                        LogDebug(p.ProcessName + " (pid = " + p.Id + "): Attempting to close using Kill");
                        try
                        {
                            // Kill throws InvalidOperationException when the process has already
                            // exited, and that case is ignored as harmless here.
                            p.Kill();
                        }
                        catch (System.InvalidOperationException)
                        {
                        }
                        catch (System.ComponentModel.Win32Exception e)
                        {
                            LogError("Unable to kill " + p.ProcessName + " ID " + p.Id
                                 + " - error = " + e.Message);
                        }
                        catch (SystemException e)
                        {
                            LogError("Unable to kill " + p.ProcessName + " ID " + p.Id
                                + " - error = " + e.Message);
                        }
                    }
                }

                // Releases the Process object's resources whether or not the process was killed;
                // the object is not used again.
                p.Close();
            }
        }

        /// <summary>
        /// Runs when the profile's own option is True, or when it is not True and a parent exists
        /// whose option is True.
        /// </summary>
        private void ForceIdleTasksToExecute()
        {
            //get latest
            if (p.ForceIdleTasksToExecute != ProfileBoolean.True)
            {
                if (parent_p != null)
                {
                    if (parent_p.ForceIdleTasksToExecute != ProfileBoolean.True)
                        return;
                }
                else
                    return;
            }


            LogInfo("Force Idle Tasks to Execute...this could take a while");

            // The call blocks until the idle tasks have run, which can take a long time; a nonzero
            // return is an error code.
            UInt32 err = AlacrityShared.Win32.ProcessIdleTasks();

            if (err != 0)
            {
                // Besides this case, any other nonzero code is logged as a number; in both cases
                // the run continues.
                if (err == 1753 )  //RPC isn't started
                    LogWarning("Unable to execute ProcessIdleTasks - make sure the services RPC Locator and Task Scheduler are running in order to use this feature");
                else
                    LogWarning("ProcessIdleTasks API returned error code " + err);
            }
        }


        /// <summary>
        /// Starts the parent's monitored AutoStart entries and then the profile's own, and turns
        /// the started processes into monitored_waitHandles. These processes go into a local list
        /// and not into autostart_list, so ShutdownAutoStartPrograms never closes them.
        /// </summary>
        private void Start_Programs_Monitored()
        {
            LogInfo("Starting programs to be monitored");

            System.Collections.ArrayList alstartup = new System.Collections.ArrayList();

            if (parent_p != null)
            {
                // AutoStarts are reloaded on each call, since this method and the Before and After
                // methods each read a different group from the profile.
                parent_p.Load_Profile_AutoStarts();
                
                foreach (KeyValuePair<int, AutoStartEntry> kvp in parent_p.AutoStarts_Monitored)
                {
                    AutoStartEntry a = kvp.Value;

                    ProcessStartInfo pminfo = new ProcessStartInfo(a.FullPath, a.Args);
                    // The working directory is the folder of the program's own path, so relative
                    // files resolve next to the executable.
                    pminfo.WorkingDirectory = Path.GetDirectoryName(a.FullPath);
                    // On the Windows 9x family PlatformID is Win32Windows, and there the process
                    // is started directly rather than through the shell.
                    if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
                        pminfo.UseShellExecute = false;
                    pminfo.WindowStyle = a.WindowStyle;

                    Process pm = null;

                    // With no error dialog, a launch failure surfaces as an exception, which is
                    // logged before going on to the next entry.
                    pminfo.ErrorDialog = false;

                    try
                    {
                        pm = Process.Start(pminfo);
                        // Process.Start returns null when no new process was started; such an
                        // entry is skipped and not monitored.
                        if (pm == null)
                        {
                            LogWarning("Error launching AutoStart (Monitored) program " + a.FileName + ": null returned by Process.Start");
                            continue;
                        }

                        // "inherited" marks an entry that came from the parent profile.
                        LogDebug("Starting inherited program " + a.FileName + " pid = " + pm.Id);

                        alstartup.Add(pm);
                    }
                    catch (Exception e)
                    {
                        LogWarning("Error launching AutoStart (Monitored) program " + a.FileName + ": " + e.Message);
                        continue;
                    }


                    try
                    {
                        // An Affinity of 255 leaves the processor affinity untouched; any other
                        // value is used as a bitmask, so 3 restricts the process to the first two
                        // processors.
                        if (a.Affinity != 255)
                            pm.ProcessorAffinity = (IntPtr)a.Affinity;
                    }
                    catch (Exception e)
                    {

                        LogWarning("Error setting processor affinity for AutoStart (Monitored) program " + a.FileName + ": " + e.Message);
                    }

                    try
                    {
                        // Setting the priority fails if the process has already exited or access
                        // is denied; only a warning is logged.
                        pm.PriorityClass = a.ProcessPriorityAsClass;
                    }
                    catch (Exception e)
                    {
                        LogWarning("Error setting process priority for AutoStart (Monitored) program " + a.FileName + ": " + e.Message);
                    }

                    //delay before starting next one
                    if (a.Delay != 0)
                    {
                        LogDebug("Starting " + a.Delay + " second delay");
                        // Delay is in seconds, so a Delay of 5 pauses 5000 ms; the pause also
                        // follows the last entry.
                        Thread.Sleep(a.Delay * 1000);
                    }
                }
            }

            p.Load_Profile_AutoStarts();
            foreach (KeyValuePair<int, AutoStartEntry> kvp in p.AutoStarts_Monitored)
            {
                AutoStartEntry a = kvp.Value;

                // Same launch steps as the parent loop above, now for the profile's own monitored
                // entries.
                ProcessStartInfo pminfo = new ProcessStartInfo(a.FullPath, a.Args);
                pminfo.WorkingDirectory = Path.GetDirectoryName(a.FullPath);
                if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
                    pminfo.UseShellExecute = false;
                pminfo.WindowStyle = a.WindowStyle;

                Process pm = null;

                pminfo.ErrorDialog = false;

                try
                {
                    pm = Process.Start(pminfo);
                    if (pm == null)
                    {
                        LogWarning("Error launching AutoStart (Monitored) program " + a.FileName + ": null returned by Process.Start");
                        continue;
                    }

                    LogDebug("Starting program " + a.FileName + " pid = " + pm.Id);

                    alstartup.Add(pm);
                }
                catch (Exception e)
                {
                    LogWarning("Error launching AutoStart (Monitored) program " + a.FileName + ": " + e.Message);
                    continue;
                }


                try
                {
                    if (a.Affinity != 255)
                        pm.ProcessorAffinity = (IntPtr)a.Affinity;
                }
                catch (Exception e)
                {

                    LogWarning("Error setting processor affinity for AutoStart (Monitored) program " + a.FileName + ": " + e.Message);
                }

                try
                {
                    pm.PriorityClass = a.ProcessPriorityAsClass;
                }
                catch (Exception e)
                {
                    LogWarning("Error setting process priority for AutoStart (Monitored) program " + a.FileName + ": " + e.Message);
                }

                //delay before starting next one
                if (a.Delay != 0)
                {
                    LogDebug("Starting " + a.Delay + " second delay");
                    Thread.Sleep(a.Delay * 1000);
                }
            }

            
            //alacrity must be single threaded to keep processes alive
            //when alacrity shuts down due to processes closing
            //there would have been multiple alacritys trying to shutdown
            //multiple times simultaneously
            //get our list of WaitHandles
            monitored_waitHandles = new WaitHandle[alstartup.Count];
            // Index into monitored_waitHandles, kept in step with the order of alstartup.
            int icount = 0;


            foreach (System.Diagnostics.Process pcess in alstartup)
            {
                // The AutoResetEvent only serves as a WaitHandle object; the next line replaces
                // its handle with the process handle, so waiting on it waits for the process to
                // exit.
                monitored_waitHandles[icount] = new AutoResetEvent(false);
                // Only processes that launched without error are in alstartup, so the array has
                // one handle per running monitored program.
                monitored_waitHandles[icount].SafeWaitHandle = new SafeWaitHandle(pcess.Handle, true);
                icount++;
            }
        }

        /// <summary>
        /// Same launch steps as the monitored group for the After entries, parent first; the
        /// started processes are added to autostart_list so they are closed at the end.
        /// </summary>
        private void Start_Programs_After()
        {
            LogInfo("Starting programs after");

            if (parent_p != null)
            {
                // Reloaded here as in the other AutoStart methods, then only AutoStarts_After is
                // read.
                parent_p.Load_Profile_AutoStarts();
                
                foreach (KeyValuePair<int, AutoStartEntry> kvp in parent_p.AutoStarts_After)
                {
                    AutoStartEntry a = kvp.Value;

                    ProcessStartInfo pminfo = new ProcessStartInfo(a.FullPath, a.Args);
                    pminfo.WorkingDirectory = Path.GetDirectoryName(a.FullPath);
                    if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
                        pminfo.UseShellExecute = false;
                    pminfo.WindowStyle = a.WindowStyle;

                    Process pm = null;

                    pminfo.ErrorDialog = false;
                    try
                    {
                        pm = Process.Start(pminfo);
                        if (pm == null)
                        {
                            LogWarning("Error launching AutoStart (After) program " + a.FileName + ": null returned by Process.Start");
                            continue;
                        }

                        LogDebug("Starting inherited program " + a.FileName + " pid = " + pm.Id);

                        // Listed for ShutdownAutoStartPrograms; a failed launch is never added.
                        autostart_list.Add(pm);
                    }
                    catch (Exception e)
                    {
                        LogWarning("Error launching AutoStart (After) program " + a.FileName + ": " + e.Message);
                        continue;
                    }


                    try
                    {
                        if (a.Affinity != 255)
                            pm.ProcessorAffinity = (IntPtr)a.Affinity;
                    }
                    catch (Exception e)
                    {

                        LogWarning("Error setting processor affinity for AutoStart (After) program " + a.FileName + ": " + e.Message);
                    }

                    try
                    {
                        pm.PriorityClass = a.ProcessPriorityAsClass;
                    }
                    catch (Exception e)
                    {
                        LogWarning("Error setting process priority for AutoStart (After) program " + a.FileName + ": " + e.Message);
                    }

                    //delay before starting next one
                    if (a.Delay != 0)
                    {
                        LogDebug("Starting " + a.Delay + " second delay");
                        Thread.Sleep(a.Delay * 1000);
                    }
                }
            }

            // The profile's own After entries follow the parent's, and their processes go into the
            // same autostart_list.
            p.Load_Profile_AutoStarts();
            foreach (KeyValuePair<int, AutoStartEntry> kvp in p.AutoStarts_After)
            {
                AutoStartEntry a = kvp.Value;

                ProcessStartInfo pminfo = new ProcessStartInfo(a.FullPath, a.Args);
                pminfo.WorkingDirectory = Path.GetDirectoryName(a.FullPath);
                if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
                    pminfo.UseShellExecute = false;
                pminfo.WindowStyle = a.WindowStyle;

                Process pm = null;

                pminfo.ErrorDialog = false;
                try
                {
                    pm = Process.Start(pminfo);
                    if (pm == null)
                    {
                        LogWarning("Error launching AutoStart (After) program " + a.FileName + ": null returned by Process.Start");
                        continue;
                    }

                    LogDebug("Starting program " + a.FileName + " pid = " + pm.Id);

                    autostart_list.Add(pm);
                }
                catch (Exception e)
                {
                    LogWarning("Error launching AutoStart (After) program " + a.FileName + ": " + e.Message);
                    continue;
                }


                try
                {
                    if (a.Affinity != 255)
                        pm.ProcessorAffinity = (IntPtr)a.Affinity;
                }
                catch (Exception e)
                {

                    LogWarning("Error setting processor affinity for AutoStart (After) program " + a.FileName + ": " + e.Message);
                }

                try
                {
                    pm.PriorityClass = a.ProcessPriorityAsClass;
                }
                catch (Exception e)
                {
                    LogWarning("Error setting process priority for AutoStart (After) program " + a.FileName + ": " + e.Message);
                }

                //delay before starting next one
                if (a.Delay != 0)
                {
                    LogDebug("Starting " + a.Delay + " second delay");
                    Thread.Sleep(a.Delay * 1000);
                }
            }
        }

        /// <summary>
        /// Same launch steps for the Before entries, parent first; these start before the monitored
        /// group, and their processes are also closed at the end.
        /// </summary>
        private void Start_Programs_Before()
        {
            LogInfo("Starting programs before");

            if (parent_p != null)
            {
                // Reloaded here as in the other AutoStart methods, then only AutoStarts_Before is
                // read.
                parent_p.Load_Profile_AutoStarts();
                
                foreach (KeyValuePair<int, AutoStartEntry> kvp in parent_p.AutoStarts_Before)
                {
                    AutoStartEntry a = kvp.Value;

                    ProcessStartInfo pminfo = new ProcessStartInfo(a.FullPath, a.Args);
                    pminfo.WorkingDirectory = Path.GetDirectoryName(a.FullPath);
                    if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
                        pminfo.UseShellExecute = false;
                    pminfo.WindowStyle = a.WindowStyle;

                    Process pm = null;

                    pminfo.ErrorDialog = false;
                    try
                    {
                        pm = Process.Start(pminfo);
                        if (pm == null)
                        {
                            LogWarning("Error launching AutoStart (Before) program " + a.FileName + ": null returned by Process.Start");
                            continue;
                        }

                        LogDebug("Starting inherited program " + a.FileName + " pid = " + pm.Id);

                        autostart_list.Add(pm);
                    }
                    catch (Exception e)
                    {
                        LogWarning("Error launching AutoStart (Before) program " + a.FileName + ": " + e.Message);
                        continue;
                    }


                    try
                    {
                        if (a.Affinity != 255)
                            pm.ProcessorAffinity = (IntPtr)a.Affinity;
                    }
                    catch (Exception e)
                    {

                        LogWarning("Error setting processor affinity for AutoStart (Before) program " + a.FileName + ": " + e.Message);
                    }

                    try
                    {
                        pm.PriorityClass = a.ProcessPriorityAsClass;
                    }
                    catch (Exception e)
                    {
                        LogWarning("Error setting process priority for AutoStart (Before) program " + a.FileName + ": " + e.Message);
                    }

                    //delay before starting next one
                    if (a.Delay != 0)
                    {
                        LogDebug("Starting " + a.Delay + " second delay");
                        Thread.Sleep(a.Delay * 1000);
                    }
                }
            }

            // The profile's own Before entries follow the parent's and run before any monitored
            // program is launched.
            p.Load_Profile_AutoStarts();
            foreach (KeyValuePair<int, AutoStartEntry> kvp in p.AutoStarts_Before)
            {
                AutoStartEntry a = kvp.Value;

                ProcessStartInfo pminfo = new ProcessStartInfo(a.FullPath, a.Args);
                pminfo.WorkingDirectory = Path.GetDirectoryName(a.FullPath);
                if (Environment.OSVersion.Platform == PlatformID.Win32Windows)
                    pminfo.UseShellExecute = false;
                pminfo.WindowStyle = a.WindowStyle;

                Process pm = null;

                pminfo.ErrorDialog = false;
                try
                {
                    pm = Process.Start(pminfo);
                    if (pm == null)
                    {
                        LogWarning("Error launching AutoStart (Before) program " + a.FileName + ": null returned by Process.Start");
                        continue;
                    }

                    LogDebug("Starting program " + a.FileName + " pid = " + pm.Id);

                    autostart_list.Add(pm);
                }
                catch (Exception e)
                {
                    LogWarning("Error launching AutoStart (Before) program " + a.FileName + ": " + e.Message);
                    continue;
                }

                try
                {
                    if (a.Affinity != 255)
                        pm.ProcessorAffinity = (IntPtr)a.Affinity;
                }
                catch (Exception e)
                {

                    LogWarning("Error setting processor affinity for AutoStart (Before) program " + a.FileName + ": " + e.Message);
                }

                try
                {
                    pm.PriorityClass = a.ProcessPriorityAsClass;
                }
                catch (Exception e)
                {
                    LogWarning("Error setting process priority for AutoStart (Before) program " + a.FileName + ": " + e.Message);
                }

                //delay before starting next one
                if (a.Delay != 0)
                {
                    LogDebug("Starting " + a.Delay + " second delay");
                    Thread.Sleep(a.Delay * 1000);
                }
            }
        }

        /// <summary>
        /// When a parent exists, only the parent's DefragmentMemory and repeat count are used;
        /// otherwise the profile's own are. Each pass empties working sets, fills free memory with
        /// 1 MiB blocks, holds them for 10 seconds, then frees them.
        /// </summary>
        private void DefragmentMemory()
        {
            int defrag_repeat = 0;
            
            if (parent_p != null)
            {
                if (parent_p.DefragmentMemory != ProfileBoolean.True)
                    return;
                else
                    defrag_repeat = parent_p.DefragmentMemoryRepeat;
            }
            else
            {
                //no parent
                if (p.DefragmentMemory == ProfileBoolean.True)
                    defrag_repeat = p.DefragmentMemoryRepeat;
                else
                    return;
            }
            
            // Repeat counts extra passes: a repeat of 2 gives three passes, logged as "pass 1 of
            // 3" up to "pass 3 of 3".
            for (int defrag = 0; defrag <= defrag_repeat; defrag++)
            {
                if (defrag_repeat > 0)
                {
                    LogInfo("Starting Defragment Memory pass " + (defrag + 1) + " of " + (defrag_repeat + 1));
                }
                else
                {
                    LogInfo("Starting Defragment Memory (no repeat)");
                }

                // On non-9x systems, pages are first moved out of every process's working set;
                // processes that cannot be opened throw and are skipped silently.
                if (Environment.OSVersion.Platform != PlatformID.Win32Windows)
                {
                    LogDebug("Move as many pages out from the working sets of all running processes");
                    //move as many pages out from the working sets of all running processes first
                    System.Diagnostics.Process[] pcesses = System.Diagnostics.Process.GetProcesses();
                    foreach (System.Diagnostics.Process pcess in pcesses)
                    {
                        try
                        {
                            // A false return is only logged at debug level; reading MainModule for
                            // the log line can itself throw, and the empty catch covers that too.
                            if (AlacrityShared.Win32.EmptyWorkingSet(pcess.Handle) == false)
                                LogDebug("Error calling EmptyWorkingSet for process " + pcess.MainModule.ModuleName);
                        }
                        catch (Exception)
                        {
                            
                        }
                    }
                    
                }

                

                // 1 MiB per block, kept as a float so the division below keeps any fraction.
                float BLOCKSIZE = 1024 * 1024;
                {
                    try
                    {
                        // Number of blocks is free bytes divided by 1 MiB: 536,870,912 free bytes
                        // gives 512, and the loop below allocates blocks 0 to 511.
                        float TOTALBLOCKS = AlacrityShared.Win32.GetFreeMemory() / BLOCKSIZE;
                        LogDebug("Defragmenting - acquiring " + (int)TOTALBLOCKS + " memory blocks");

                        // Capacity is preset to the expected count, so the list does not grow
                        // while memory is being filled.
                        ArrayList pages = new ArrayList((int)TOTALBLOCKS);

                        int i = 0;
                        try
                        {
                            for (i = 0; i < TOTALBLOCKS; i++)
                            {
                                // Each block is 1,048,576 bytes, and the inner loop writes every
                                // one of them before the block is kept.
                                Byte[] block = new byte[(int)BLOCKSIZE];
                                // Each kept block is reported to the GC as memory pressure; the
                                // release loop removes the same amount once per block still held
                                // in pages.
                                GC.AddMemoryPressure((long)BLOCKSIZE);
                                for (int j = 0; j < BLOCKSIZE; j++)
                                {
                                    block[j] = 0;
                                }
                                pages.Add(block);
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                        }


                        // The blocks are held for 10 seconds on every pass, so three passes add at
                        // least 30 seconds.
                        Thread.Sleep(10000);

                        LogDebug("Defragmenting - releasing memory blocks");

                        //remove references in reverse order allocated
                        for (int x = pages.Count - 1; x >= 0; x--)
                        {
                            GC.RemoveMemoryPressure((long)BLOCKSIZE);
                            // Removing from the end means no elements shift while the list is
                            // emptied.
                            pages.RemoveAt(x);
                        }

                        pages = null;

                        // Forces a collection so the released blocks are reclaimed before the next
                        // pass or the next step.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with its stack trace; the loop moves on to
                        // the next pass.
                        LogError(ex.Message);
                        LogError(ex.StackTrace);
                    }
                }
            }

            LogInfo("Defragment complete");
        }

        /// <summary>
        /// Kills every process named "sidebar" when either profile's RestartSidebar is True,
        /// remembering an executable path so RestartSidebar can start it again.
        /// </summary>
        private void ShutdownSidebar()
        {
            if (p.RestartSidebar != ProfileBoolean.True)
            {
                if (parent_p != null)
                {
                    if (parent_p.RestartSidebar != ProfileBoolean.True)
                        return;
                }
                else
                    return;
            }

            LogInfo("Shutting down Sidebar");
            Process[] pCesses = Process.GetProcessesByName("sidebar");

            foreach (Process pCess in pCesses)
            {

                if (pCess.HasExited == false)
                {
                    // The path is read before Kill while the process is still running; with
                    // several sidebar processes, the last one read wins.
                    Sidebar = pCess.MainModule.FileName;
                    try
                    {
                        pCess.Kill();
                    }
                    catch (System.InvalidOperationException)
                    {
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        // An access failure is logged with the process id, and the loop goes on to
                        // the next sidebar process.
                        LogError("Unable to kill " + pCess.MainModule.ModuleName + " ID " + pCess.Id
                            + " - error = " + e.Message);
                    }
                    catch (SystemException e)
                    {
                        LogError("Unable to kill " + pCess.MainModule.ModuleName + " ID " + pCess.Id
                            + " - error = " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same enable test as ShutdownSidebar, so it runs only when that method was meant
        /// to have run.
        /// </summary>
        private void RestartSidebar()
        {
            if (p.RestartSidebar != ProfileBoolean.True)
            {
                if (parent_p != null)
                {
                    if (parent_p.RestartSidebar != ProfileBoolean.True)
                        return;
                }
                else
                    return;
            }

            LogInfo("Restarting Sidebar");

            // Starts a single instance from the saved path, even if several were killed; when none
            // was found, Sidebar is still empty and nothing starts.
            if (Sidebar != "")
                System.Diagnostics.Process.Start(Sidebar);
        }

        /// <summary>
        /// Reads the user's shell path, turns off automatic shell restart on non-9x systems, then
        /// kills every process whose name matches the shell's file name. It runs when either
        /// profile's RestartDesktopShell is True.
        /// </summary>
        private void ShutdownDesktopShell()
        {
            if (p.RestartDesktopShell != ProfileBoolean.True)
            {
                if (parent_p != null)
                {
                    if (parent_p.RestartDesktopShell != ProfileBoolean.True)
                        return;
                }
                else
                    return;
            }

            LogInfo("Shutting down Desktop Shell");

            RegistryKey key;
            try
            {
                // Read only access to the user's Winlogon key; if the key is missing, the next
                // line throws and the catch below returns before anything is changed.
                key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", false);
                UserShell = (string)key.GetValue("Shell");
                key.Close();

                // No per-user Shell value means the default shell under the windir folder is used.
                if (UserShell == null)
                    UserShell = System.Environment.GetEnvironmentVariable("windir") + "\\explorer.exe";

                LogDebug("user shell = " + UserShell);
            }
            catch (Exception e)
            {
                LogError("Exception attempting to read User Shell - " + e.Message);
                // Returning here leaves AutoRestartShell untouched and no process killed.
                return;
            }



            //disable Auto Restart Shell
            if (System.Environment.OSVersion.Platform != PlatformID.Win32Windows)
            {
                try
                {
                    key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
                    // The current value is saved, with 1 when the value is missing, and then set
                    // to 0 so Windows does not restart the shell itself after the kill below.
                    AutoRestartShell = (int)key.GetValue("AutoRestartShell", 1);
                    key.SetValue("AutoRestartShell", 0);
                    key.Close();

                }
                catch (Exception e)
                {
                    // Writing under HKLM can fail without enough rights; the error is logged and
                    // the shell is still killed.
                    LogError("Exception attempting to set AutoRestartShell - " + e.Message);
                }
            }

            FileInfo fiShell = new FileInfo(UserShell);
            // The process name is the file name without its extension: a shell of
            // C:\Windows\explorer.exe gives "explorer".
            Process[] pCesses = Process.GetProcessesByName(fiShell.Name.Replace(fiShell.Extension, ""));

            // Every process with that name is killed, not only those of the current user.
            foreach (Process pCess in pCesses)
            {

                if (pCess.HasExited == false)
                {
                    try
                    {
                        pCess.Kill();
                    }
                    catch (System.InvalidOperationException)
                    {
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        LogError("Unable to kill " + pCess.MainModule.ModuleName + " ID " + pCess.Id
                            + " - error = " + e.Message);
                    }
                    catch (SystemException e)
                    {
                        LogError("Unable to kill " + pCess.MainModule.ModuleName + " ID " + pCess.Id
                            + " - error = " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same enable test as ShutdownDesktopShell; starts the saved shell, then writes
        /// back the saved AutoRestartShell value.
        /// </summary>
        private void RestartDesktopShell()
        {
            if (p.RestartDesktopShell != ProfileBoolean.True)
            {
                if (parent_p != null)
                {
                    if (parent_p.RestartDesktopShell != ProfileBoolean.True)
                        return;
                }
                else
                    return;
            }
            
            LogInfo("Restarting Desktop Shell");

            // UserShell stays null if reading it failed; then there is no shell to start.
            if (!string.IsNullOrEmpty(UserShell))
                System.Diagnostics.Process.Start(UserShell);

            //set Auto Restart Shell back
            if (System.Environment.OSVersion.Platform != PlatformID.Win32Windows)
            {
                try
                {
                    RegistryKey key;
                    key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon", true);
                    // Restores the value read by ShutdownDesktopShell, such as 1 when it was
                    // missing before.
                    key.SetValue("AutoRestartShell", AutoRestartShell);
                    key.Close();
                }
                catch (Exception e)
                {
                    LogError("Exception attempting to set AutoRestartShell - " + e.Message);
                }
            }
        }

        /// <summary>
        /// Saves the current wallpaper setting (empty when missing), clears it in the registry, and
        /// calls SetWallpaper with an empty path. It runs when either profile's
        /// RemoveDesktopWallpaper is True.
        /// </summary>
        private void RemoveDesktopWallpaper()
        {
            if (p.RemoveDesktopWallpaper != ProfileBoolean.True)
            {
                if (parent_p != null)
                {
                    if (parent_p.RemoveDesktopWallpaper != ProfileBoolean.True)
                        return;
                }
                else
                    return;
            }

            LogInfo("Removing desktop wallpaper");
            
            try
            {
                RegistryKey key;
                key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
                // A missing value is saved as an empty string, and that empty string is what gets
                // written back later.
                OriginalWallPaper = (string)key.GetValue("Wallpaper", "");
                key.SetValue("Wallpaper", "");
                key.Close();

                // The registry change alone only stores the setting; SetWallpaper also applies the
                // empty wallpaper.
                AlacrityShared.Win32.SetWallpaper("");
            }
            catch (Exception e)
            {
                // A failure here leaves OriginalWallPaper as it was, and RestoreDesktopWallpaper
                // then writes back that value.
                LogError("Exception attempting to set Wallpaper - " + e.Message);
            }
        }

        /// <summary>
        /// Uses the same enable test as RemoveDesktopWallpaper and writes the saved value back to
        /// the registry and through SetWallpaper.
        /// </summary>
        private void RestoreDesktopWallpaper()
        {
            if (p.RemoveDesktopWallpaper != ProfileBoolean.True)
            {
                if (parent_p != null)
                {
                    if (parent_p.RemoveDesktopWallpaper != ProfileBoolean.True)
                        return;
                }
                else
                    return;
            }

            LogInfo("Restoring desktop wallpaper");

            //set Wallpaper back
            try
            {
                RegistryKey key;
                key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
                key.SetValue("Wallpaper", OriginalWallPaper);
                key.Close();

                AlacrityShared.Win32.SetWallpaper(OriginalWallPaper);
            }
            catch (Exception e)
            {
                LogError("Exception attempting to set Wallpaper - " + e.Message);
            }
        }

        /// <summary>
        /// Starts again every closed program whose Action is Restart, in the order they were
        /// queued. Each CloseProgramObject gives one start, so a program that had three processes
        /// closed is started three times.
        /// </summary>
        private void RestartPrograms()
        {
            // Position counter for the log lines; it advances on every entry except one whose
            // start threw, because continue skips the increment.
            int i = 1;
            
            foreach (CloseProgramObject cpo in programs_list)
            {
                if (cpo.pe.Action == AlacrityAction.Restart)
                {
                    try
                    {
                        LogDebug("(" + i + "/" + programs_list.Count
                                            + ") Program: " + cpo.pe.Name + " Action = " + cpo.pe.ActionString);

                        // Uses the profile entry's FullPath and Arguments, not the closed
                        // process's own start data; ShutdownPrograms may have filled Arguments
                        // from the process.
                        ProcessStartInfo psi = new ProcessStartInfo(cpo.pe.FullPath, cpo.pe.Arguments);
                        psi.WorkingDirectory = Path.GetDirectoryName(cpo.pe.FullPath);

                        // showCmd holds the window state saved before the program closed; other
                        // values, including 255 for no main window, give Hidden.
                        switch ((ShowCmd)cpo.showCmd)
                        {
                            case ShowCmd.SW_HIDE:
                                psi.WindowStyle = ProcessWindowStyle.Hidden;
                                break;
                            case ShowCmd.SW_SHOWNORMAL:
                                psi.WindowStyle = ProcessWindowStyle.Normal;
                                break;
                            case ShowCmd.SW_SHOWMINIMIZED:
                                psi.WindowStyle = ProcessWindowStyle.Minimized;
                                break;
                            case ShowCmd.SW_SHOWMAXIMIZED:
                                psi.WindowStyle = ProcessWindowStyle.Maximized;
                                break;
                            default:
                                psi.WindowStyle = ProcessWindowStyle.Hidden;
                                break;
                        }
                        // The new Process object is not kept, so nothing here waits for or tracks
                        // the restarted program.
                        Process.Start(psi);
                        LogDebug("Program " + cpo.pe.FullPath + cpo.pe.Arguments + " has started.");
                    }
                    catch (Exception e)
                    {
                        LogWarning(e.Message);
                        //just log it
                        continue;
                    }
                }

                i++;
            }
        }

        /// <summary>
        /// Starts each service named in Dependencies that is not running before starting se itself,
        /// recursing through their dependencies in the same way.
        /// </summary>
        private void StartService(ServiceEntry se)
        {
            //start parent(s) if needed first
            try
            {
                // Dependencies is split on single spaces, so "A B" gives the two names A and B; an
                // empty string means no dependencies.
                if (se.Dependencies != "")
                {
                    string[] parents = se.Dependencies.Split( ' ');
                    foreach (string parent in parents)
                    {
                        ServiceEntry se_parent = new ServiceEntry(parent, AlacrityAction.Default);
                        // Services in any other state are left as they are.
                        if (se_parent.Status == "")  //stopped
                        {
                            LogDebug("Starting parent service " + se_parent.DisplayName);
                            // The recursive call catches its own errors, so a dependency that
                            // fails to start is logged and se.Start below is still tried.
                            StartService(se_parent);
                        }
                    }
                }

                se.Start();
                LogDebug("Service " + se.DisplayName + " has started.");
            }
            catch (Exception e)
            {
                // Covers errors outside the recursive calls, such as building a ServiceEntry or
                // se.Start itself; the caller goes on with the next service.
                LogWarning("Exception while starting service " + se.DisplayName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Starts again each service in services_list whose Action is Restart, through StartService
        /// so dependencies come up first.
        /// </summary>
        private void RestartServices()
        {
            int i = 1;
            
            foreach (ServiceEntry se in services_list)
            {
                if (se.Action == AlacrityAction.Restart)
                {
                    try
                    {
                        // The count is the whole list, including entries not marked Restart, which
                        // are only counted.
                        LogDebug("(" + i + "/" + services_list.Count
                            + ") Service: " + se.DisplayName + " Action = " + se.ActionString);

                        StartService(se);
                    }
                    catch (Exception e)
                    {
                        LogWarning(e.Message);
                        //just log it
                        continue;
                    }
                }

                i++;
            }
        }

        /// <summary>
        /// Records se in services_list, stops its running or paused dependents first (recursively),
        /// waits 100 ms, then stops se unless it is excluded. Example: X with dependents "Y, Z"
        /// leaves the list as [Z, Y, X], so RestartServices starts Z, then Y, then X.
        /// </summary>
        private void StopService(ServiceEntry se, bool bDependent)
        {
            try
            {
                // A top-level call appends se; a dependent found by recursion goes to the front,
                // so it comes before the service it depends on.
                if (bDependent == false)
                    services_list.Add(se);
                else
                    services_list.Insert(0, se);
                
                //stop dependent services
                if (se.Dependents_ServiceName != "")
                {
                    // Dependents are comma-separated; empty parts are dropped and TrimStart
                    // removes the space after each comma.
                    string[] services = se.Dependents_ServiceName.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0; i < services.Length; i++)
                    {
                        try
                        {
                            ServiceEntry tmp_se = new ServiceEntry(services[i].TrimStart(), AlacrityAction.Default);
                            // A dependent takes its parent's Action, so dependents of a Restart
                            // service are also started again at the end.
                            tmp_se.Action = se.Action;
                            
                            // Only running or paused dependents are stopped and recorded; a
                            // dependent already stopped is not added to services_list.
                            if (tmp_se.Status == "Running" || tmp_se.Status == "Paused")
                            {
                                LogDebug("Stopping dependent service " + tmp_se.DisplayName);
                                StopService(tmp_se, true);
                            }
                        }
                        catch (Exception)
                        {
                            // A dependent that cannot be looked up or stopped is skipped, and the
                            // rest are still processed.
                            continue;
                        }
                    }

                    // A short pause after the dependents, before se itself is stopped.
                    Thread.Sleep(100);
                }

                // An excluded service is not stopped, but it was already recorded in services_list
                // above.
                if (se.IsExcluded == false)
                {
                    se.Stop();
                    LogDebug("Service " + se.DisplayName + " has stopped.");
                }
                else
                {
                    LogDebug("Service " + se.DisplayName + " was not stopped because it is in the list of excluded services.");
                }

            }
            catch (Exception e)
            {
                // Any failure, including from se.Stop, is logged as a warning so the caller's loop
                // continues.
                LogWarning(e.Message);
            }

        }

        /// <summary>
        /// The parameter p hides the profile field here, so this works on whichever profile is
        /// passed in. Services are sorted into three groups and handled in order: those with
        /// dependents, those without, then services to start.
        /// </summary>
        private void ShutdownServices(Profile p)
        {
            // Only Win32NT systems have services; any other platform skips this step.
            if (System.Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                //Windows 9x / ME does not have services
                LogInfo("Operating System does not have services, skipping");
                return;
            }
            
            int i = 1;
            LogInfo("Shutting down services according to profile");

            // Loads the services of the profile passed in, the parent or the profile's own.
            p.Load_Profile_Services();

            ArrayList services_dependent = new ArrayList();
            ArrayList services_nodependent = new ArrayList();
            ArrayList services_toStart = new ArrayList();

            // Stop and Restart entries count only when running or paused; Start entries count only
            // when their Status is empty.
            foreach (AlacrityShared.ServiceEntry se in p.Services.Values)
            {
                if (se.Action == AlacrityAction.Stop || se.Action == AlacrityAction.Restart)
                {
                    if (se.Status == "Running" || se.Status == "Paused")
                    {
                        // A non-empty Dependents_ServiceName puts the service in the first group,
                        // whose StopService calls stop the dependents before the service.
                        if (se.Dependents_ServiceName != "")
                            services_dependent.Add(se);
                        else
                            services_nodependent.Add(se);
                    }
                }
                else if (se.Action == AlacrityAction.Start)
                {
                    if (se.Status == "")
                        services_toStart.Add(se);
                }
             }

            LogDebug("Shutting down services that have dependent services");
            // Services with dependents go first, so the dependents are stopped and recorded ahead
            // of the services they depend on.
            foreach (ServiceEntry se in services_dependent)
            {
                LogDebug("(" + i + "/" + services_dependent.Count
                                    + ") Service: " + se.DisplayName + " Action = " + se.ActionString);
                if (se.Action != AlacrityAction.Start)
                {
                    //stop dependent services
                    StopService(se, false);  // this will recursize stop

                    i++;
                }
            }

            i = 1;
            LogDebug("Shutting down services that have no dependent services");
            // Services with no dependents are stopped next, each appended to services_list.
            foreach (ServiceEntry se in services_nodependent)
            {
                LogDebug("(" + i + "/" + services_nodependent.Count
                                    + ") Service: " + se.DisplayName + " Action = " + se.ActionString);
                if (se.Action != AlacrityAction.Start)
                {
                    StopService(se, false);
                    i++;
                }
            }

            LogDebug("Starting any services marked to start");
            i = 1;
            foreach (ServiceEntry se in services_toStart)
            {
                LogDebug("(" + i + "/" + services_toStart.Count
                                    + ") Service: " + se.DisplayName + " Action = " + se.ActionString);
                try
                {
                    // Started directly, without the dependency handling of StartService, and not
                    // recorded, so these services are left running at the end.
                    se.Start();
                }
                catch (Exception e)
                {
                    LogWarning("Exception caught when starting service " + se.DisplayName + " : " + e.Message);
                }
                i++;
            }
        }

        // thread pool callback that closes a program and signals when done
        private static void CloseProgram(object state)
        {
            // Runs on a pool thread. It must always reach the finally block, because
            // ShutdownPrograms waits on cpo.done with no timeout.
            CloseProgramObject cpo = (CloseProgramObject)state;
            // The callback receives a CloseProgramObject; if the process has a main window it asks
            // it to close and polls up to maxtime, then kills whatever is still running.
            Process pro = cpo.pro;
            try
            {
                try
                {
                    try
                    {
                        if (cpo.pe.Name.ToLower() != "explorer")
                        {
                            // The placement is read before the close request, while the window
                            // still exists.
                            if (pro.MainWindowHandle != System.IntPtr.Zero)
                            {
                                WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
                                // GetWindowPlacement needs length set to the structure's size
                                // before the call.
                                wp.length = Marshal.SizeOf(wp);
                                AlacrityShared.Win32.GetWindowPlacement(pro.MainWindowHandle, ref wp);
                                cpo.showCmd = (int)wp.showCmd;
                            }
                            else
                            {
                                cpo.showCmd = 255;
                            }

                            // CloseMainWindow returns false when the process has no main window or
                            // cannot receive the close message; the kill step below then handles
                            // it.
                            if (pro.CloseMainWindow())
                            {
                                // Start time in milliseconds for the polling loop; the int
                                // subtraction below still gives the right elapsed time if
                                // TickCount wraps.
                                int iwaitTimeMs = Environment.TickCount;
                                
                                do
                                {
                                    // Each pass refreshes the cached state and tries the four exit
                                    // tests in order; WaitForExit(50) sets the pace, so a maxtime
                                    // of 5000 allows about 100 passes.
                                    pro.Refresh();

                                    if (pro.HasExited == true)
                                    {
                                        LogDebug(cpo.pe.Name + "(pid " + pro.Id + "): closed");
                                        // A return inside try still runs the finally block, so
                                        // done is set on this path too.
                                        return;
                                    }
                                    else if (pro.Responding == false)
                                    {
                                        LogDebug(cpo.pe.Name + "(pid " + pro.Id + "): not responding");
                                        // A hung process leaves the loop at once and goes to the
                                        // kill step below without waiting out maxtime.
                                        break;
                                    }
                                    else if (pro.WaitForExit(50))
                                    {
                                        LogDebug(cpo.pe.Name + "(pid " + pro.Id + "): closed");
                                        return;
                                    }
                                    else if (pro.MainWindowHandle == System.IntPtr.Zero)
                                    {
                                        // A process whose main window is gone counts as closed and
                                        // is not killed, even if it is still running.
                                        LogDebug(cpo.pe.Name + "(pid " + pro.Id + "): closed");
                                        return;
                                    }
                                } while (Environment.TickCount - iwaitTimeMs < (int)cpo.maxtime);

                                // Timed out: control falls through to the kill step below.
                                LogDebug(cpo.pe.Name + "(pid " + pro.Id + "): still running after " + cpo.maxtime + "ms");
                            }
                            else
                            {
                                LogDebug(cpo.pe.Name + "(pid " + pro.Id + "): Unable to send CloseMainWindow");
                            }
                        }
                        else 
                        {
                            //kill explorer
                            //bug, when we telne explorer to close it attempts to restart
                            LogDebug("Not sending close to explorer");
                        }
                    }
                    catch (System.PlatformNotSupportedException)
                    {

                    }


                    // Reached after a timeout, a hang, a failed close request, the explorer case,
                    // or a platform without CloseMainWindow support.
                    pro.Refresh();
                    if (pro.HasExited == false)
                    {
                        LogDebug("Terminating program " + cpo.pe.Name + " ID " + pro.Id + " by Kill method");

                        try
                        {
                            // InvalidOperationException here means the process has exited in the
                            // meantime, so it is ignored.
                            pro.Kill();
                        }
                        catch (System.InvalidOperationException)
                        {
                        }
                        catch (System.ComponentModel.Win32Exception e)
                        {
                            LogError("Unable to kill " + cpo.pe.Name + " ID " + pro.Id
                                + " - error = " + e.Message);
                        }
                        catch (SystemException e)
                        {

                            LogError("Unable to kill " + cpo.pe.Name + " ID " + pro.Id
                                + " - error = " + e.Message);
                        }
                    }


                    // Logged after the kill attempt, even if that attempt failed and was logged as
                    // an error.
                    LogDebug("Program " + cpo.pe.Name + " ID " + pro.Id + " has been stopped.");
                }
                catch (Exception e)
                {
                    // Logs any other failure; returning still runs the finally block and sets
                    // done.
                    LogError("Exception caught while trying to terminate program " + cpo.pe.Name + " ID " + pro.Id + " - error " + e.Message);
                    return;
                }
               
            }
            finally 
            {
                //fire our object
                cpo.done.Set();
            }
        }


        /// <summary>
        /// The parameter p hides the profile field, while parent_p is still the field. Picks the
        /// programs for the profile passed in, queues a CloseProgram callback for each matching
        /// running process not already queued, then waits for all callbacks.
        /// </summary>
        private void ShutdownPrograms(Profile p)
        {
            // Counts program entries, not processes, for the log lines.
            int i = 1;
            
            //autoshutdown is not configured for program(s)
            //load only specified programs
            if (p.AutoRestartPrograms == ProfileBoolean.False ||
                    (p.AutoRestartPrograms == ProfileBoolean.Default && 
                    (parent_p == null || parent_p.AutoRestartPrograms == ProfileBoolean.False)))
            {
                // Listed programs only, when AutoRestartPrograms is False, or Default with no
                // parent or a parent set to False. When this is called with the parent itself and
                // its value is Default, that test fails, so the else branch loads all local
                // programs.
                p.Load_Profile_Programs();
            }
            else
            {
                p.Load_Local_Programs();
                foreach (AlacrityShared.ProgramEntry pe in p.Programs.Values)
                {
                    // Every local program is marked Restart, so each one closed here is started
                    // again by RestartPrograms.
                    pe.Action = AlacrityAction.Restart;
                }
                LogWarning("AutoShutdown Programs is set, shutting down all programs");
            }


            // With no programs, nothing is queued and nothing is waited for.
            if (p.Programs.Values.Count > 0)
            {
                LogDebug("Attempting to close programs by closing the main window (if applicable)");

                

                foreach (AlacrityShared.ProgramEntry pe in p.Programs.Values)
                {
                    // Only Stop and Restart entries are closed; other actions are counted and
                    // skipped.
                    if (pe.Action == AlacrityShared.AlacrityAction.Stop ||
                        pe.Action == AlacrityShared.AlacrityAction.Restart)
                    {
                        //we need a ptr to the Process
                        Process[] pcesses = Process.GetProcessesByName(pe.Name);

                        // Matching is by process name, so every process with that name is closed,
                        // and a name that is not running is only logged.
                        if (pcesses.Length == 0)
                        {
                            LogDebug(pe.Name + " is not running, skipping");
                        }
                        else
                        {
                            //we need to try to shutdown an process with this name
                            //even though there may be more than one, othewise a memory leak occurs

                            foreach (Process pcess in pcesses)
                            {
                                try
                                {
                                    // HasExited can throw for processes this account cannot open;
                                    // the catch below logs it and moves on to the next process.
                                    if (pcess.HasExited == false)
                                    {
                                        //only send close to approve programs.
                                        //these are: 
                                        //1) programs to stop
                                        //2) the program.Action == Restart
                                        //

                                        bool bOldCloseProgram = false;
                                        // Checks every entry queued so far, including those from
                                        // the earlier call for the parent, so a process is never
                                        // closed twice.
                                        foreach (CloseProgramObject cpo in programs_list)
                                        {
                                            if (cpo.pro.Id == pcess.Id)
                                            {
                                                bOldCloseProgram = true;
                                                break;
                                            }
                                        }

                                        if (bOldCloseProgram == false)
                                        {
                                            LogDebug("(" + i + "/" + p.Programs.Values.Count
                                                        + ") Program: " + pe.Name + " ID: " + pcess.Id 
                                                        + " Action = " + pe.ActionString);

                                            // The object is filled before it is queued, because
                                            // the callback reads it on a pool thread right away.
                                            CloseProgramObject cpo = new CloseProgramObject();
                                            cpo.pro = pcess;
                                            cpo.psi = pcess.StartInfo;
                                            cpo.done = new ManualResetEvent(false);
                                            cpo.pe = pe;
                                            // Arguments the profile gives are kept for the restart;
                                            // only an entry without them takes the StartInfo
                                            // arguments, empty for a process this tool did not
                                            // start.
                                            if (string.IsNullOrEmpty(cpo.pe.Arguments))
                                                cpo.pe.Arguments = pcess.StartInfo.Arguments;
                                            // Seconds to milliseconds: a
                                            // ProgramTerminationTimeToWait of 10 gives 10000.
                                            cpo.maxtime = (uint)(p.ProgramTerminationTimeToWait * 1000);
                                            
                                            // The callback starts closing at once on a pool
                                            // thread, while this loop goes on queuing more.
                                            ThreadPool.QueueUserWorkItem(new WaitCallback(CloseProgram), cpo);

                                            // Added after queuing, so the done event waited on
                                            // below belongs to a callback already on its way.
                                            programs_list.Add(cpo);
                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    LogError("Exception trying to close " + pe.Name + " - error = " + e.Message);
                                    continue;
                                }

                            }
                        }
                    }

                    // Advances once per program entry, whether or not any of its processes were
                    // queued.
                    i++;
                }

                // Built from the whole programs_list, which also holds entries from an earlier
                // ShutdownPrograms call (parent then own profile). Their events stay set, so
                // waiting on them again returns at once.
                WaitHandle[] handles = new WaitHandle[programs_list.Count];
                // Index into handles, kept in step with the order of programs_list.
                int j = 0;
                foreach (CloseProgramObject cpo in programs_list)
                {
                    handles[j] = cpo.done;
                    j++;
                }

                if (handles.Length >= 1)
                {
                    // Waits until every queued CloseProgram callback has signalled, which its
                    // finally block guarantees even on error or early return. One handle at a
                    // time, since WaitAll takes at most 64 and a program may run more processes.
                    foreach (WaitHandle handle in handles)
                        handle.WaitOne();
                }
            }
        }
    }
}
