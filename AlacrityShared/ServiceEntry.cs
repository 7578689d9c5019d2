/*
 * Reads a Windows service's state and configuration through the service control manager, and can
 * stop or start it. The main constructor opens the manager and the service and fills in the
 * status, display name, binary path, start type, dependency names and description. It also lists
 * the dependent services and marks the entry excluded if its name is in ExcludedServices. Both
 * handles are closed before it returns. Stop and Start each reopen their own handles, send the
 * request, and poll until the service settles or a time limit passes, keeping the Status text in
 * step. Failures surface as InvalidOperationException carrying the Win32 error number.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
namespace AlacrityShared
{
    public class ServiceEntry
    {
        private string service_name;
        private string service_display_name;
        private string service_description;
        private string service_binary_path;
        /// <summary>
        /// Display text rather than the raw state: the empty string means stopped, otherwise values
        /// such as "Running" or "Stopping"; Stop and Start overwrite it as they go.
        /// </summary>
        private string service_status;
        private string service_startup;
        private AlacrityAction service_action;
        /// <summary>
        /// Names of the services this one depends on, parsed in the main constructor.
        /// </summary>
        private ArrayList service_dependencies;
        /// <summary>
        /// ENUM_SERVICE_STATUS values for services that depend on this one; stays null when the
        /// enumeration needed no buffer, which the Dependents_ properties check for.
        /// </summary>
        private ArrayList service_dependents;
        /// <summary>
        /// Set only by the main constructor from ExcludedServices; it makes Stop return without
        /// acting.
        /// </summary>
        private bool bExcluded;
    
        public string Name
        {
            get { return service_name; }
        }
        public string DisplayName
        {
            get { return service_display_name; }
        }
        public string Description
        {
            get { return service_description; }
        }
        public string Status
        {
            get { return service_status; }
        }
        public string Startup
        {
            get { return service_startup; }
        }
        /// <summary>
        /// Maps the action to display text and back; enum values not listed and unrecognized text
        /// both end as Invalid, and setting null throws on ToLower.
        /// </summary>
        public string ActionString
        {
            get
            {
                switch (service_action)
                {
                    case AlacrityAction.Invalid:
                        return "Invalid";
                    case AlacrityAction.Nothing:
                        return "Nothing";
                    case AlacrityAction.Restart:
                        return "Stop Then Restart";
                    case AlacrityAction.Shutdown:
                        return "Stop";
                    case AlacrityAction.StartOnly:
                        return "Start";
                    default:
                        return "Invalid";
                }
            }
            set
            {
                switch (value.ToLower())
                {
                    case "nothing":
                        service_action = AlacrityAction.Nothing;
                        break;
                    case "stop then restart":
                        service_action = AlacrityAction.Restart;
                        break;
                    case "stop":
                        service_action = AlacrityAction.Shutdown;
                        break;
                    case "start":
                        service_action = AlacrityAction.StartOnly;
                        break;
                    default:
                        service_action = AlacrityAction.Invalid;
                        break;
                }
            }
        }
        public AlacrityAction Action
        {
            get { return service_action; }
            set { service_action = value; }
        }
        /// <summary>
        /// Joins dependency names with single spaces and trims the trailing one, so ["RpcSs",
        /// "Tcpip"] gives "RpcSs Tcpip" and an empty list gives "".
        /// </summary>
        public string Dependencies
        {
            get
            {
                string dep_string = "";

                for (int i = 0; i < service_dependencies.Count; i++)
                {
                    dep_string += (string)service_dependencies[i];
                    dep_string += " ";
                }
                return dep_string.TrimEnd();
            }
        }
        /// <summary>
        /// Joins the dependents' display names, adding ", " only between items; returns "" when no
        /// dependents were enumerated.
        /// </summary>
        public string Dependents_DisplayName
        {
            get
            {
                if (service_dependents == null)
                    return "";
                string dep_string = "";
                for (int i = 0; i < service_dependents.Count; i++)
                {

                    ENUM_SERVICE_STATUS ess = (ENUM_SERVICE_STATUS)service_dependents[i];
                    dep_string += ess.pDisplayName;
                    if (i != service_dependents.Count - 1)
                        dep_string += ", ";
                }
                return dep_string;
            }
        }
        /// <summary>
        /// Same joining as Dependents_DisplayName, but with the short service names.
        /// </summary>
        public string Dependents_ServiceName
        {
            get
            {
                if (service_dependents == null)
                    return "";
                string dep_string = "";
                for (int i = 0; i < service_dependents.Count; i++)
                {

                    ENUM_SERVICE_STATUS ess = (ENUM_SERVICE_STATUS)service_dependents[i];
                    dep_string += ess.pServiceName;
                    if (i != service_dependents.Count - 1)
                        dep_string += ", ";
                }
                return dep_string;
            }
        }
        public bool IsExcluded
        {
            get { return bExcluded; }
        }
        /// <summary>
        /// Copies every field; the two ArrayLists are shared with the source rather than
        /// duplicated.
        /// </summary>
        public ServiceEntry(ServiceEntry m_source)
        {
            service_name = m_source.service_name;
            service_display_name = m_source.service_display_name;
            service_description = m_source.service_description;
            service_binary_path = m_source.service_binary_path;
            service_status = m_source.service_status;
            service_startup = m_source.service_startup;
            service_action = m_source.service_action;
            service_dependencies = m_source.service_dependencies;
            service_dependents = m_source.service_dependents;
            bExcluded = m_source.bExcluded;
        }
        /// <summary>
        /// Throws InvalidOperationException if the manager or the service cannot be opened; the
        /// finally block still closes whichever handle was opened.
        /// </summary>
        public ServiceEntry(string m_name, AlacrityAction m_action)
        {
            service_name = m_name;
            service_action = m_action;

            IntPtr SCMHandle = IntPtr.Zero;
            IntPtr serviceHandle = IntPtr.Zero;
            try
            {

                // Asks for full access to the manager, while the service itself is opened below
                // with only query and enumerate rights.
                SCMHandle = Win32.OpenSCManager(null,null,Win32.SC_MANAGER_ALL_ACCESS); 
                if (SCMHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Error opening service control manager - error " + Marshal.GetLastWin32Error());
                }

                serviceHandle = Win32.OpenService(SCMHandle,m_name,
                    Win32.SERVICE_QUERY_STATUS | Win32.SERVICE_QUERY_CONFIG | Win32.SERVICE_ENUMERATE_DEPENDENTS); 
                if (serviceHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Error opening service - error " + Marshal.GetLastWin32Error());
                }

                    
                uint bytesNeeded = 0;
                SERVICE_STATUS status = new SERVICE_STATUS();

                Win32.QueryServiceStatus(serviceHandle,ref status);
                // A stopped service gets an empty status string rather than "Stopped"; any state
                // outside the listed ones reads "Unknown".
                switch(status.dwCurrentState)
                {
                    case SERVICE_STATE.SERVICE_STOPPED:
                        service_status = "";
                        break;
                    case SERVICE_STATE.SERVICE_STOP_PENDING:
                        service_status = "Stopping" ;
                        break;
                    case SERVICE_STATE.SERVICE_START_PENDING:
                        service_status = "Starting" ;
                        break;
                    case SERVICE_STATE.SERVICE_RUNNING:
                        service_status = "Running" ;
                        break;
                    case SERVICE_STATE.SERVICE_PAUSED:
                        service_status = "Paused" ;
                        break;
                    case SERVICE_STATE.SERVICE_PAUSE_PENDING:
                        service_status = "Pausing" ;
                        break;
                    case SERVICE_STATE.SERVICE_CONTINUE_PENDING:
                        service_status = "Continuing" ;
                        break;
                    default:
                        service_status = "Unknown";
                        break;
                }
        
                // The first call passes no buffer and only reports the size needed in bytesNeeded;
                // the second call fills a buffer of that size.
                Win32.QueryServiceConfig(serviceHandle,IntPtr.Zero,0,out bytesNeeded);
                IntPtr c = Marshal.AllocHGlobal((int)bytesNeeded);
                    
                Win32.QueryServiceConfig(serviceHandle,c,bytesNeeded,out bytesNeeded); 
                QUERY_SERVICE_CONFIG config = new QUERY_SERVICE_CONFIG();
                // Copies the config into a managed object; lpDependencies stays a pointer into c,
                // so the dependencies must be read before c is freed below.
                Marshal.PtrToStructure(c, config);
        
                service_display_name = config.lpDisplayName;
                service_binary_path = config.lpBinaryPathName;

                // Walks the dependency block byte by byte. A nonzero byte is appended as a
                // character, and a single zero byte is passed over. Two zero bytes in a row close
                // the current name, and two more with no name between them end the loop. For the
                // bytes a,0,b,0,0,0,0,0 this adds "ab" and stops.
                int index = 0;
                IntPtr dep_ptr = config.lpDependencies;
                string cur_dep = "";
                service_dependencies = new ArrayList();
                bool last_was_end_char = false;
                while (true)
                {
                    byte bb = Marshal.ReadByte(dep_ptr, index);

                    if (bb == 0)
                    {
                        if (last_was_end_char == false)
                        {
                            last_was_end_char = true;
                        }
                        else
                        {
                            if (cur_dep != "")
                            {
                                service_dependencies.Add(cur_dep);
                                last_was_end_char = false;
                                cur_dep = "";
                            }
                            else
                                break;
                        }
                    }
                    else
                    {
                        cur_dep += (char)bb;
                        last_was_end_char = false;
                    }
                    index++;
                }
                // Start types 2, 3 and 4 show as Automatic, Manual and Disabled; any other value,
                // such as 0 or 1, reads "Unknown".
                switch (config.dwStartType)
                {
                    case 0x00000002:
                        service_startup = "Automatic";
                        break;
                    case 0x00000003:
                        service_startup = "Manual";
                        break;
                    case 0x00000004:
                        service_startup = "Disabled";
                        break;
                    default:
                        service_startup = "Unknown";
                        break;
                }
                // Freed only after the dependency bytes and the config strings have been read out
                // of it.
                Marshal.FreeHGlobal(c);

                // Same two-call sizing as the config query, this time for the description record.
                Win32.QueryServiceConfig2(serviceHandle,Win32.SERVICE_CONFIG_DESCRIPTION,IntPtr.Zero,0,out bytesNeeded);
                IntPtr descr_ptr = Marshal.AllocHGlobal((int)bytesNeeded);

                Win32.QueryServiceConfig2(serviceHandle,Win32.SERVICE_CONFIG_DESCRIPTION,descr_ptr,bytesNeeded,out bytesNeeded); 

                SERVICE_DESCRIPTION service_descr_object = new SERVICE_DESCRIPTION();
                Marshal.PtrToStructure(descr_ptr,service_descr_object); 
                // The buffer can go here because the description string was already copied into
                // the managed object.
                Marshal.FreeHGlobal(descr_ptr);

                service_description = service_descr_object.lpDescription;

                // Fills service_dependents; the service handle was opened with
                // enumerate-dependents rights for this call.
                GetDependentServices(serviceHandle);
                // Compares the lowercased name against ExcludedServices, so its entries must be
                // lowercase; the first match sets bExcluded.
                foreach(string s in ExcludedServices)
                {
                    if(m_name.ToLower()==s)
                    {
                        bExcluded=true;
                        break;
                    }
                }

            }
            catch( Exception exs )
            {
                throw exs;
            }
            finally
            {
                // Each handle is closed only if it was opened, so a failure partway through leaves
                // neither open; the service handle goes before the manager it was opened through.
                if (serviceHandle!=IntPtr.Zero)
                    Win32.CloseServiceHandle(serviceHandle);
                if (SCMHandle!=IntPtr.Zero)
                    Win32.CloseServiceHandle(SCMHandle);
            }  

        }

        /// <summary>
        /// Uses a sizing pattern: the first call passes no buffer. If that call succeeds, no buffer
        /// was needed and service_dependents stays null. If it fails, it reports
        /// requiredBufferSize, and the second call must then succeed or an exception is thrown.
        /// </summary>
        private void GetDependentServices(IntPtr svchandle)
        {
            int requiredBufferSize = 0;
            int numReturned = 0;
            if (Win32.EnumDependentServices(
                svchandle,			 
                SERVICE_STATES.SERVICE_STATE_ALL, 
                IntPtr.Zero,
                0,    
                ref requiredBufferSize,   
                ref numReturned) == false)
            {
                IntPtr buffer = Marshal.AllocHGlobal(requiredBufferSize);

                if (Win32.EnumDependentServices(
                    svchandle,			 
                    SERVICE_STATES.SERVICE_STATE_ALL, 
                    buffer,
                    requiredBufferSize,   
                    ref requiredBufferSize,   
                    ref numReturned) == false)
                {
                    throw new InvalidOperationException("Error calling EnumDependentServices - error " + Marshal.GetLastWin32Error());
                }

                service_dependents = new ArrayList();

                ENUM_SERVICE_STATUS ess;
                // Walks the returned array as a raw address held in a 64-bit integer, so the
                // arithmetic works with either pointer size; entry i is read at buffer + i ×
                // ENUM_SERVICE_STATUS.SizeOf.
                long ind = buffer.ToInt64();
                for (int i = 0; i < numReturned; i++)
                {
                    ess = (ENUM_SERVICE_STATUS)Marshal.PtrToStructure(new IntPtr(ind), typeof(ENUM_SERVICE_STATUS));
                    service_dependents.Add(ess);
                    ind += ENUM_SERVICE_STATUS.SizeOf;
                }
                // Freed once every entry has been copied into the list.
                Marshal.FreeHGlobal(buffer);

            }

        }
        private void GetParentServices(IntPtr svchandle)
        {
            int requiredBufferSize = 0;
            int numReturned = 0;
            if (Win32.EnumDependentServices(
                svchandle,			 
                SERVICE_STATES.SERVICE_STATE_ALL, 
                IntPtr.Zero,
                0,    
                ref requiredBufferSize,   
                ref numReturned) == false)
            {
                IntPtr buffer = Marshal.AllocHGlobal(requiredBufferSize);

                if (Win32.EnumDependentServices(
                    svchandle,			 
                    SERVICE_STATES.SERVICE_STATE_ALL, 
                    buffer,
                    requiredBufferSize,   
                    ref requiredBufferSize,   
                    ref numReturned) == false)
                {
                    throw new InvalidOperationException("Error calling EnumDependentServices - error " + Marshal.GetLastWin32Error());
                }

                service_dependents = new ArrayList();

                ENUM_SERVICE_STATUS ess;
                long ind = buffer.ToInt64();
                for (int i = 0; i < numReturned; i++)
                {
                    ess = (ENUM_SERVICE_STATUS)Marshal.PtrToStructure(new IntPtr(ind), typeof(ENUM_SERVICE_STATUS));
                    service_dependents.Add(ess);
                    ind += ENUM_SERVICE_STATUS.SizeOf;
                }
                Marshal.FreeHGlobal(buffer);

            }

        }


        /// <summary>
        /// Does nothing for excluded services or ones already stopped. Otherwise it sends STOP and
        /// blocks, polling, until the service reports stopped or 60 seconds have passed since the
        /// request.
        /// </summary>
        public void Stop()
        {
            IntPtr SCMHandle = IntPtr.Zero;
            IntPtr serviceHandle = IntPtr.Zero;


            if (service_name==null)
                throw new ArgumentNullException("service_name");
            // Excluded services are left running, and no error is raised.
            if (bExcluded)
                return;
            try
            {
                SCMHandle = Win32.OpenSCManager(null, null, Win32.SC_MANAGER_ALL_ACCESS); 
                if (SCMHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Error opening service control manager - error " + Marshal.GetLastWin32Error());
                }

                // Opens with stop and query rights only, enough for the control request and the
                // polling below.
                serviceHandle = Win32.OpenService(SCMHandle, service_name,
                    Win32.SERVICE_STOP | Win32.SERVICE_QUERY_STATUS | Win32.SERVICE_QUERY_CONFIG); 
                if (serviceHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Error opening service " + service_display_name  + " - error " + Marshal.GetLastWin32Error());
                }
                SERVICE_STATUS status = new SERVICE_STATUS();

                if (Win32.QueryServiceStatus(serviceHandle,ref status)==false)
                {
                    throw new InvalidOperationException("Error querying service " + service_display_name + " - error " + Marshal.GetLastWin32Error());
                }
                if (status.dwCurrentState == SERVICE_STATE.SERVICE_STOPPED)
                    return;

                // Taken just before the request, so the 60-second limit below covers the whole
                // stop.
                int startStop_tick = System.Environment.TickCount;
                if (Win32.ControlService(serviceHandle, SERVICE_CONTROL.STOP, ref status)==false)
                {
                    // Known refusals get a readable message; any other error falls through to the
                    // generic message with its number.
                    if (Marshal.GetLastWin32Error() == 1052)        // ERROR_INVALID_SERVICE_CONTROL   
                    {
                        throw new InvalidOperationException ("Unable to stop service " + service_display_name + " because this service does not respond to STOP requests.");
                    }
                    else if (Marshal.GetLastWin32Error() == 1053)       // ERROR_SERVICE_REQUEST_TIMEOUT    
                    {
                        throw new InvalidOperationException(service_display_name + " did not respond to the STOP request in a timely fashion.");
                    }
                    else if (Marshal.GetLastWin32Error() == 1051)       // ERROR_DEPENDENT_SERVICES_RUNNING     
                    {
                        throw new InvalidOperationException("A stop control has been sent to " + service_display_name + " that other running services are dependent on.");
                    }

                    throw new InvalidOperationException("Error stopping service " + service_display_name  + " - error " + Marshal.GetLastWin32Error());

                }

                // Marked before the wait, so the entry reads "Stopping" if the loop below throws.
                service_status = "Stopping";

                // ControlService refreshed status, so a service that stopped at once skips the
                // loop.
                while (status.dwCurrentState != SERVICE_STATE.SERVICE_STOPPED)
                {
                    // Sleeps for the service's wait hint clamped to 1 to 5 seconds: a 30000 ms
                    // hint waits 5000 ms, and a hint of 0 waits 1000 ms.
                    int millisecs = (int)status.dwWaitHint;
                    if (millisecs > 5000) millisecs = 5000;
                    if (millisecs < 1000) millisecs = 1000;
                    Thread.Sleep(millisecs);
                    if (Win32.QueryServiceStatus(serviceHandle,ref status)==false)
                    {
                        throw new InvalidOperationException("Error querying service " + service_display_name  + " - error " + Marshal.GetLastWin32Error());
                    }
                    if (status.dwCurrentState == SERVICE_STATE.SERVICE_STOPPED)
                        break;

                    // There is no progress check here: any stop taking longer than 60000 ms from
                    // the request throws, leaving Status as "Stopping".
                    if ((System.Environment.TickCount - startStop_tick) > 60000)
                    {
                        throw new InvalidOperationException(service_display_name + " : timeout waiting for it to stop");
                    }
                }			

                // An empty status means stopped, matching the constructor's mapping.
                service_status = "";
            }
            catch( Exception exs )
            {
                throw exs;
            }
            finally
            {
                if( serviceHandle != IntPtr.Zero )
                    Win32.CloseServiceHandle( serviceHandle );
                if (SCMHandle!=IntPtr.Zero)
                    Win32.CloseServiceHandle(SCMHandle);
            }  

        }
        /// <summary>
        /// Starts the service and treats an already running service as success, then polls while it
        /// reports start pending. It does not consult bExcluded.
        /// </summary>
        public void Start()
        {
            IntPtr SCMHandle = IntPtr.Zero;
            IntPtr serviceHandle = IntPtr.Zero;

            if (service_name == null)
                throw new ArgumentNullException("service_name");


            try
            {
                SCMHandle = Win32.OpenSCManager(null, null, Win32.SC_MANAGER_ALL_ACCESS); 
                if (SCMHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Error opening service control manager - error " + Marshal.GetLastWin32Error());
                }


                serviceHandle = Win32.OpenService(SCMHandle, service_name, 
                    Win32.SERVICE_START | Win32.SERVICE_QUERY_STATUS | Win32.SERVICE_QUERY_CONFIG); 
                if (serviceHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Error opening service " + service_display_name  + " - error " + Marshal.GetLastWin32Error());
                }

                // Called with no start arguments.
                if (Win32.StartService(serviceHandle, 0, null) == false)
                {
                    // Hex 0x420 = ERROR_SERVICE_ALREADY_RUNNING     
                    if (Marshal.GetLastWin32Error() != 0x420)
                    {
                        if (Marshal.GetLastWin32Error() == 1053)
                            throw new InvalidOperationException(service_display_name + " did not respond to the START request in a timely fashion.");
                        else
                            throw new InvalidOperationException("Error starting service " + service_display_name  + " - error " + Marshal.GetLastWin32Error());

                    }
                }

                SERVICE_STATUS status = new SERVICE_STATUS(); 

                if (Win32.QueryServiceStatus(serviceHandle,ref status)==false)
                {
                    throw new InvalidOperationException("Error querying service " + service_display_name  + " - error " + Marshal.GetLastWin32Error());
                }
                int startStop_tick = System.Environment.TickCount;
                // The checkpoint the service reports as it advances; the loop compares against it
                // to tell progress from a stall.
                uint prevCheckPoint = status.dwCheckPoint;

                while (status.dwCurrentState == SERVICE_STATE.SERVICE_START_PENDING)
                {
                    // Waits a tenth of the wait hint, clamped to 1 to 10 seconds: a 30000 ms hint
                    // waits 3000 ms, 5000 ms gives 1000, and 200000 ms gives 10000.
                    uint waitTime = status.dwWaitHint / 10;

                    if (waitTime < 1000)
                        waitTime = 1000;
                    else if (waitTime > 10000)
                        waitTime = 10000;

                    Thread.Sleep((int)waitTime);


                    if (Win32.QueryServiceStatus(serviceHandle,ref status)==false)
                    {
                        throw new InvalidOperationException("Error querying service " + service_display_name  + " - error " + Marshal.GetLastWin32Error());
                    }

                    // A rising checkpoint restarts the timer, so a slow but advancing start can
                    // run well past a single wait hint.
                    if (status.dwCheckPoint > prevCheckPoint)
                    {
                        // The service is making progress.
                        startStop_tick = System.Environment.TickCount;
                        prevCheckPoint = status.dwCheckPoint;
                    }
                    else
                    {
                        // The stall is measured from the last checkpoint change; the loop then
                        // ends without throwing, and the final state is judged below.
                        if ( (System.Environment.TickCount - startStop_tick) > status.dwWaitHint)
                        {
                            break;
                        }
                    }
                }

                // A service still pending, or in any other non-running state, is reported as
                // "Starting"; it throws only when the service set a nonzero Win32 or
                // service-specific exit code.
                if (status.dwCurrentState == SERVICE_STATE.SERVICE_RUNNING)
                {
                    service_status = "Running";
                }
                else
                {
                    service_status = "Starting";
                    if (status.dwWin32ExitCode != 0 || status.dwServiceSpecificExitCode != 0)
                    {
                        throw new InvalidOperationException("Service " + service_display_name + " not running: exit code " + 
                            status.dwWin32ExitCode + ", service specific error code " + status.dwServiceSpecificExitCode);
                    }
                }
            }
            catch( Exception exs )
            {
                throw exs;
            }
            finally
            {
                if( serviceHandle != IntPtr.Zero )
                    Win32.CloseServiceHandle( serviceHandle );
                if (SCMHandle!=IntPtr.Zero)
                    Win32.CloseServiceHandle(SCMHandle);
            }  

        }

        /// <summary>
        /// Lowercase names matched by the main constructor; a listed service is marked excluded,
        /// which keeps Stop from acting on it.
        /// </summary>
        static private string[] ExcludedServices = {"rpcss"};
    }
}
