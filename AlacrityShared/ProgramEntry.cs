/*
 * Describes a program that the tool can act on: its name, full path, description, status text,
 * arguments, owner and an AlacrityAction. Only Arguments, Action and UserName can change after
 * construction. The action is exposed both as the enum and as display text, and the two
 * ActionString accessors map between them.
 */
using System;

namespace AlacrityShared
{
	public class ProgramEntry
	{
		private string program_name;
		private string program_description;
		private string program_fullpath;
		private string program_status;
		private string program_arguments;
		private AlacrityAction program_action;
		private string program_owner;

		public string Arguments
		{
			get { return program_arguments; }
			set { program_arguments=value; }
		}
		public string Name
		{
			get {return program_name;}
		}
		public string Description
		{
			get {return program_description;}
		}
		public string FullPath
		{
			get {return program_fullpath;}
		}
		public string Status
		{
			get {return program_status;}
		}
		public string ActionString
		{
			get {
				// Enum values not listed fall to the default and read "Invalid", the same as
				// Invalid itself.
				switch( program_action )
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
			set {
				// Matching is case-insensitive through ToLower, so "STOP" gives Shutdown; any
				// other text, including "invalid", sets Invalid, and a null value throws on the
				// ToLower call.
				switch( value.ToLower() )
				{
					case "nothing":
						program_action = AlacrityAction.Nothing;
						break;
					case "stop then restart":
						program_action = AlacrityAction.Restart;
						break;
					case "stop":
						program_action = AlacrityAction.Shutdown;
						break;
					case "start":
						program_action = AlacrityAction.StartOnly;
						break;
					default:
						program_action = AlacrityAction.Invalid;
						break;
				}
			}
		}
		public AlacrityAction Action
		{
			get {return program_action;}
			set {program_action=value;}
		}

		public string UserName
		{
			get {return program_owner;}
			set {program_owner=value;}
		}

		/// <summary>
		/// Copies fields one by one from another entry; the strings are shared, which is harmless
		/// because strings are immutable.
		/// </summary>
		public ProgramEntry(ProgramEntry m_pe)
		{
			program_name=m_pe.program_name;
			program_description=m_pe.program_description;
			program_fullpath=m_pe.program_fullpath;
			program_action =m_pe.program_action;
			program_status=m_pe.program_status;
			program_arguments=m_pe.program_arguments;
		}
		public ProgramEntry(string m_program_name,string m_fullpath,
			string m_descr, string m_status,AlacrityAction m_action,
			string m_args)
		{
			program_name=m_program_name;
			program_description = m_descr;
			program_fullpath=m_fullpath;
			program_status=m_status;
			program_action=m_action;
			program_arguments=m_args;
		}
	}
}
