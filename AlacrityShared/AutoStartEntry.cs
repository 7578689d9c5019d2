/*
 * Holds the launch settings for one program: its type, path, delay, ordering priority, arguments,
 * process priority, CPU affinity mask and window style. Each enum setting has a paired string
 * property that turns it into display text and parses that text back. The seven-argument
 * constructor uses those string setters, and the copy constructor duplicates every field. FileName
 * and AffinityAsString work out their values from FullPath and Affinity each time they are read.
 */
using System;

namespace AlacrityShared
{
	/// <summary>
	/// Describes a program launched around the main work, with delay, ordering, priority, affinity
	/// and window style.
	/// </summary>
	public class AutoStartEntry
	{
		/// <summary>
		/// Starts as Invalid, so an entry whose type text was never recognised reports "Invalid"
		/// from TypeAsString.
		/// </summary>
		private AutoStartType type = AutoStartType.Invalid;
		private string fullpath;
		private int delay;
		private int priority;
		private string cmd_args;
		private AutoStartProcessPriority process_priority;
		/// <summary>
		/// 255 is the default mask, shown as "All".
		/// </summary>
		private int affinity=255;
		/// <summary>
		/// Left at its enum default, Normal, unless set, because the seven-argument constructor
		/// takes no window style.
		/// </summary>
		private System.Diagnostics.ProcessWindowStyle process_window_style;

		public AutoStartType Type 
		{
			get { return type;}
			set { type =value;}
		}
		/// <summary>
		/// The getter produces exactly the strings the setter accepts, so display text round-trips.
		/// "Invalid" and unknown text both parse to Invalid through the default case.
		/// </summary>
		public string TypeAsString
		{
			get 
			{
				switch( type )
				{
					case AutoStartType.Invalid:
						return "Invalid";
					case AutoStartType.Monitored:
						return "Monitored";
					case AutoStartType.StartAfter:
						return "Start After";
					case AutoStartType.StartBefore:
						return "Start Before";
					default:
						return "Invalid";
				}
			}
			set 
			{
				// Matching is case-sensitive here, unlike the action parsers; any other text
				// becomes Invalid.
				switch( value )
				{
					// The spaced spellings such as "Start Before" must match the getter's output
					// exactly, or a saved value would read back as Invalid.
					case "Start Before":
						type=AutoStartType.StartBefore;
						break;
					case "Start After":
						type=AutoStartType.StartAfter;
						break;
					case "Monitored":
						type=AutoStartType.Monitored;
						break;
					default:
						type=AutoStartType.Invalid;
						break;
				}
			}
		}
		public AutoStartProcessPriority ProcessPriority
		{
			get {return process_priority;}
			set {process_priority=value;}
		}

		/// <summary>
		/// Gives the process priority in the system's own ProcessPriorityClass form. Any unmapped
		/// value falls back to Normal.
		/// </summary>
		public System.Diagnostics.ProcessPriorityClass ProcessPriorityAsClass
		{
            get
            {
                switch (process_priority)
                {
                    case AutoStartProcessPriority.Normal:
                        return System.Diagnostics.ProcessPriorityClass.Normal;
                    case AutoStartProcessPriority.AboveNormal:
                        return System.Diagnostics.ProcessPriorityClass.AboveNormal;
                    case AutoStartProcessPriority.BelowNormal:
                        return System.Diagnostics.ProcessPriorityClass.BelowNormal;
                    case AutoStartProcessPriority.Realtime:
                        return System.Diagnostics.ProcessPriorityClass.RealTime;
                    case AutoStartProcessPriority.Low:
                        // Low maps to the Idle priority class, the lowest the system offers.
                        return System.Diagnostics.ProcessPriorityClass.Idle;
                    case AutoStartProcessPriority.High:
                        return System.Diagnostics.ProcessPriorityClass.High;
                    default:
                        return System.Diagnostics.ProcessPriorityClass.Normal;
                }
            }
		}
		/// <summary>
		/// Uses the same six spellings in both directions, so text written by the getter parses
		/// back to the same value.
		/// </summary>
		public string ProcessPriorityAsString
		{
			get 
			{
				switch( process_priority )
				{
					case AutoStartProcessPriority.Normal:
						return "Normal";
					case AutoStartProcessPriority.AboveNormal:
						return "Above Normal";
					case AutoStartProcessPriority.BelowNormal:
						return "Below Normal";
					case AutoStartProcessPriority.Realtime:
						return "Realtime";
					case AutoStartProcessPriority.Low:
						return "Low";
					case AutoStartProcessPriority.High:
						return "High";
					default:
						return "Normal";
				}
			}
			set 
			{
				// Unrecognised text leaves the current priority unchanged rather than resetting
				// it.
				switch( value )
				{
					case "Normal":
						process_priority=AutoStartProcessPriority.Normal;
						break;
					case "Above Normal":
						process_priority=AutoStartProcessPriority.AboveNormal;
						break;
					case "Below Normal":
						process_priority=AutoStartProcessPriority.BelowNormal;
						break;
					case "Realtime":
						process_priority=AutoStartProcessPriority.Realtime;
						break;
					case "Low":
						process_priority=AutoStartProcessPriority.Low;
						break;
					case "High":
						process_priority=AutoStartProcessPriority.High;
						break;
				}
			}
		}
		/// <summary>
		/// Stored without any check, and FileName depends on it.
		/// </summary>
		public string FullPath 
		{
			get { return fullpath;}
			set { fullpath=value;}
		}
		public string FileName
		{
			get 
			{
				// Takes the name after the last directory part, for example "tool.exe" from
				// "C:\bin\tool.exe"; throws if the path is null.
				System.IO.FileInfo fi = new System.IO.FileInfo(fullpath);
				return fi.Name;
			}
		}	
		public int Delay{
			get { return delay; }
			set { delay = value;}
		}
		/// <summary>
		/// A plain integer, separate from ProcessPriority, stored as given with no range check.
		/// </summary>
		public int Priority
		{
			get { return priority; }
			set { priority = value;}
		}
		public string Args
		{
			get { return cmd_args; }
			set { cmd_args = value;}
		}
		/// <summary>
		/// Any integer is accepted, but AffinityAsString names only the low four bits.
		/// </summary>
		public  int Affinity
		{
			get {return affinity;}
			set { affinity=value;}
		}
		/// <summary>
		/// Only bits 0 to 3 are named, highest first: mask 5 gives "CPU2|CPU0".
		/// </summary>
		public  string AffinityAsString
		{
			get 
			{
				// Only exactly 255 gives "All". Mask 15 gives "CPU3|CPU2|CPU1|CPU0", and 0 or 16
				// gives an empty string because no named bit is set.
				if (affinity==255)
					return "All";
				else
				{
					string s="";
					if ((affinity&8)==8)
						s="CPU3|";
					if ((affinity&4)==4)
						s=s+"CPU2|";
					if ((affinity&2)==2)
						s=s+"CPU1|";
					if ((affinity&1)==1)
						s=s+"CPU0";

					// Drops a trailing separator left when CPU0 is not set, so mask 6 gives
					// "CPU2|CPU1".
					if (s.EndsWith("|"))
						s=s.Substring(0,s.Length-1);

					return s;
				}
			}
		}
		public  System.Diagnostics.ProcessWindowStyle WindowStyle
		{
			get {return process_window_style;}
			set { process_window_style=value;}
		}
		/// <summary>
		/// Unlike ProcessPriorityAsString, unrecognised text here resets the style to Normal
		/// instead of leaving it unchanged.
		/// </summary>
		public  string WindowStyleAsString
		{
			get 
			{
				switch( process_window_style )
				{
					case System.Diagnostics.ProcessWindowStyle.Normal:
						return "Normal";
					case System.Diagnostics.ProcessWindowStyle.Minimized:
						return "Minimized";
					case System.Diagnostics.ProcessWindowStyle.Maximized:
						return "Maximized";
					case System.Diagnostics.ProcessWindowStyle.Hidden:
						return "Hidden";
					default:
						return "Normal";
				}
			}
			set 
			{
				switch( value )
				{
					case "Normal":
                        process_window_style = System.Diagnostics.ProcessWindowStyle.Normal;
						break;
					case "Minimized":
                        process_window_style = System.Diagnostics.ProcessWindowStyle.Minimized;
						break;
					case "Maximized":
                        process_window_style = System.Diagnostics.ProcessWindowStyle.Maximized;
						break;
					case "Hidden":
                        process_window_style = System.Diagnostics.ProcessWindowStyle.Hidden;
						break;
					default:
                        process_window_style = System.Diagnostics.ProcessWindowStyle.Normal;
						break;
				}
			}
		}

		/// <summary>
		/// Every field is a value type or an immutable string, so the copy can be changed without
		/// affecting the source.
		/// </summary>
		public AutoStartEntry(AutoStartEntry m_ase)
		{
			type=m_ase.type;
			fullpath=m_ase.fullpath;
			delay=m_ase.delay;
			priority=m_ase.priority;
			cmd_args=m_ase.cmd_args;
			process_priority=m_ase.process_priority;
			affinity=m_ase.affinity;
			process_window_style=m_ase.process_window_style;
		}
		public AutoStartEntry(string m_type, string m_path,int m_delay,int m_priority,
			string m_args,string m_process_priority,int m_affinity)
		{
			// Goes through the string setters so the type and priority text are parsed into enum
			// values.
			TypeAsString = m_type;
			// The path is not checked here, so a null path only throws later when FileName is
			// read.
			fullpath=m_path;
			delay=m_delay;
			priority=m_priority;
			cmd_args = m_args;
			// Unrecognised priority text leaves process_priority at the field's initial default,
			// because the setter ignores unknown strings.
			ProcessPriorityAsString=m_process_priority;
			// The mask is stored as passed. Passing 255 makes AffinityAsString show "All".
			affinity=m_affinity;
		}
	}
}
