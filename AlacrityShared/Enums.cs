namespace AlacrityShared
{
	/// <summary>
	/// What a profile does with a service or program; the parsers give Shutdown for "Stop" and
	/// StartOnly for "Start", which ProcessProfile names Stop and Start.
	/// </summary>
	public enum AlacrityAction
	{
		Invalid,
		Nothing,
		Restart,
		Shutdown,
		StartOnly,
		Default,
		Stop = Shutdown,
		Start = StartOnly
	}

	/// <summary>
	/// When an AutoStart program is launched around the main work.
	/// </summary>
	public enum AutoStartType
	{
		Invalid,
		Monitored,
		StartAfter,
		StartBefore
	}

	/// <summary>
	/// The process priority an AutoStart program is given.
	/// </summary>
	public enum AutoStartProcessPriority
	{
		Normal,
		AboveNormal,
		BelowNormal,
		Realtime,
		Low,
		High
	}

	/// <summary>
	/// A profile option; Default means the parent profile's value.
	/// </summary>
	public enum ProfileBoolean
	{
		Default,
		True,
		False
	}

	/// <summary>
	/// What happens to the operating system once the monitored programs have ended.
	/// </summary>
	public enum ProfileRestartOSAction
	{
		None,
		PauseToContinue,
		Shutdown,
		Restart
	}
}
