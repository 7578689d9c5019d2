using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

namespace AlacrityShared
{
	/// <summary>
	/// One profile file in the profile folder: its info, options, services, programs and
	/// AutoStart programs, each read by its own Load_ call.
	/// </summary>
	public class Profile
	{
		private string file_name;
		private string name;
		private string parent_profile;
		private Dictionary<string, ServiceEntry> services = new Dictionary<string, ServiceEntry>();
		private Dictionary<string, ProgramEntry> programs = new Dictionary<string, ProgramEntry>();
		private List<KeyValuePair<int, AutoStartEntry>> autostarts_before = new List<KeyValuePair<int, AutoStartEntry>>();
		private List<KeyValuePair<int, AutoStartEntry>> autostarts_monitored = new List<KeyValuePair<int, AutoStartEntry>>();
		private List<KeyValuePair<int, AutoStartEntry>> autostarts_after = new List<KeyValuePair<int, AutoStartEntry>>();

		public ProfileBoolean AutoRestartPrograms;
		public ProfileBoolean MinimizeWhenRunning;
		public ProfileBoolean ForceIdleTasksToExecute;
		public ProfileBoolean DefragmentMemory;
		public ProfileBoolean RestartSidebar;
		public ProfileBoolean RestartDesktopShell;
		public ProfileBoolean RemoveDesktopWallpaper;
		public int DefragmentMemoryRepeat;
		public int ProgramTerminationTimeToWait;
		public ProfileRestartOSAction RestartOSAction;

		/// <summary>
		/// The user's application-data folder plus AlacrityPC.
		/// </summary>
		public static string ProfileFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlacrityPC"); }
		}
		public string FileName
		{
			get { return file_name; }
			set { file_name = value; }
		}
		public string Name
		{
			get { return name; }
		}
		public string ParentProfile
		{
			get { return parent_profile; }
		}
		public Dictionary<string, ServiceEntry> Services
		{
			get { return services; }
		}
		public Dictionary<string, ProgramEntry> Programs
		{
			get { return programs; }
		}
		public List<KeyValuePair<int, AutoStartEntry>> AutoStarts_Before
		{
			get { return autostarts_before; }
		}
		public List<KeyValuePair<int, AutoStartEntry>> AutoStarts_Monitored
		{
			get { return autostarts_monitored; }
		}
		public List<KeyValuePair<int, AutoStartEntry>> AutoStarts_After
		{
			get { return autostarts_after; }
		}

		/// <summary>
		/// Each Load_ call reads the file again, so FileName must be set first; it is joined to
		/// ProfileFolder.
		/// </summary>
		private XmlElement Load()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(ProfileFolder, file_name));
			return doc.DocumentElement;
		}
		private static IEnumerable<XmlElement> Entries(XmlElement root, string path)
		{
			return root.SelectNodes(path).Cast<XmlElement>();
		}
		/// <summary>
		/// A missing Options element or attribute gives the fallback. A present value must name a
		/// member of T in matching case, or Enum.Parse throws.
		/// </summary>
		private static T Option<T>(XmlElement options, string option, T missing)
		{
			if (options == null || options.HasAttribute(option) == false)
				return missing;
			return (T)Enum.Parse(typeof(T), options.GetAttribute(option));
		}
		/// <summary>
		/// A missing element or attribute reads 0. A value that is not an integer makes int.Parse
		/// throw.
		/// </summary>
		private static int Number(XmlElement e, string attribute)
		{
			return e == null || e.HasAttribute(attribute) == false ? 0 : int.Parse(e.GetAttribute(attribute));
		}

		public void Load_Profile_Info()
		{
			XmlElement root = Load();
			// A missing attribute reads as an empty string, so a profile without a parent has
			// ParentProfile "".
			name = root.GetAttribute("Name");
			parent_profile = root.GetAttribute("ParentProfile");
		}
		/// <summary>
		/// An option the file leaves out reads False, 0 or None.
		/// </summary>
		public void Load_Profile_Options()
		{
			XmlElement options = (XmlElement)Load().SelectSingleNode("Options");
			AutoRestartPrograms = Option(options, "AutoRestartPrograms", ProfileBoolean.False);
			MinimizeWhenRunning = Option(options, "MinimizeWhenRunning", ProfileBoolean.False);
			ForceIdleTasksToExecute = Option(options, "ForceIdleTasksToExecute", ProfileBoolean.False);
			DefragmentMemory = Option(options, "DefragmentMemory", ProfileBoolean.False);
			RestartSidebar = Option(options, "RestartSidebar", ProfileBoolean.False);
			RestartDesktopShell = Option(options, "RestartDesktopShell", ProfileBoolean.False);
			RemoveDesktopWallpaper = Option(options, "RemoveDesktopWallpaper", ProfileBoolean.False);
			RestartOSAction = Option(options, "RestartOSAction", ProfileRestartOSAction.None);
			DefragmentMemoryRepeat = Number(options, "DefragmentMemoryRepeat");
			ProgramTerminationTimeToWait = Number(options, "ProgramTerminationTimeToWait");
		}
		/// <summary>
		/// A service this machine does not have is left out.
		/// </summary>
		public void Load_Profile_Services()
		{
			// The dictionary is cleared first, so a second call replaces the entries rather than
			// adding to them.
			services.Clear();
			foreach (XmlElement e in Entries(Load(), "Services/Service"))
			{
				ServiceEntry se;
				// An unknown service throws InvalidOperationException from the constructor, and
				// only that is skipped. Any other exception reaches the caller.
				try
				{
					se = new ServiceEntry(e.GetAttribute("Name"), AlacrityAction.Nothing);
				}
				catch (InvalidOperationException)
				{
					continue;
				}
				se.ActionString = e.GetAttribute("Action");
				// If a name appears twice, the later entry wins.
				services[se.Name] = se;
			}
		}
		public void Load_Profile_Programs()
		{
			programs.Clear();
			foreach (XmlElement e in Entries(Load(), "Programs/Program"))
			{
				ProgramEntry pe = new ProgramEntry(e.GetAttribute("Name"), e.GetAttribute("FullPath"), "", "",
					AlacrityAction.Nothing, e.GetAttribute("Arguments"));
				pe.ActionString = e.GetAttribute("Action");
				programs[pe.Name] = pe;
			}
		}
		/// <summary>
		/// One entry per process name running on this machine, except this program's own; a
		/// process whose main module cannot be read is skipped.
		/// </summary>
		public void Load_Local_Programs()
		{
			programs.Clear();
			string own_name = Process.GetCurrentProcess().ProcessName;
			foreach (Process pcess in Process.GetProcesses())
			{
				// The first process seen for each name is kept. Later ones with the same name are
				// skipped before MainModule is touched.
				if (pcess.ProcessName == own_name || programs.ContainsKey(pcess.ProcessName))
					continue;
				// Reading MainModule or the version info can throw, for example when a process has
				// already exited. Any such process is left out.
				try
				{
					string path = pcess.MainModule.FileName;
					programs[pcess.ProcessName] = new ProgramEntry(pcess.ProcessName, path,
						FileVersionInfo.GetVersionInfo(path).FileDescription, "Running", AlacrityAction.Nothing, "");
				}
				catch (Exception)
				{
				}
			}
		}
		/// <summary>
		/// Sorts the entries by type, each list in Priority order.
		/// </summary>
		public void Load_Profile_AutoStarts()
		{
			// All three lists are cleared so that loading again does not duplicate entries.
			autostarts_before.Clear();
			autostarts_monitored.Clear();
			autostarts_after.Clear();
			// OrderBy is stable, so equal priorities keep file order. A missing Priority reads 0
			// and sorts first.
			foreach (XmlElement e in Entries(Load(), "AutoStarts/AutoStart").OrderBy(e => Number(e, "Priority")))
			{
				AutoStartEntry a = new AutoStartEntry(e.GetAttribute("Type"), e.GetAttribute("FullPath"), Number(e, "Delay"),
					Number(e, "Priority"), e.GetAttribute("Args"), e.GetAttribute("ProcessPriority"),
					e.HasAttribute("Affinity") ? Number(e, "Affinity") : 255);
				a.WindowStyleAsString = e.GetAttribute("WindowStyle");
				KeyValuePair<int, AutoStartEntry> kvp = new KeyValuePair<int, AutoStartEntry>(a.Priority, a);
				// A Type that parses to none of the three lists, such as Invalid, is dropped.
				if (a.Type == AutoStartType.StartBefore)
					autostarts_before.Add(kvp);
				else if (a.Type == AutoStartType.Monitored)
					autostarts_monitored.Add(kvp);
				else if (a.Type == AutoStartType.StartAfter)
					autostarts_after.Add(kvp);
			}
		}
	}
}
