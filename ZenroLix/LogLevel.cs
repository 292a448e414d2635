using System;

namespace ZenroLix
{
	/// <summary>
	/// Levels of the messages written to a <see cref="LogFile"/>; a message is written
	/// when the bits of its level are all in the level of the file.
	/// </summary>
	[Flags]
	public enum LogLevel
	{
		None = 0,
		error = 1,
		Detailed = 2,
		Debug = 4,
		VERBOSE = 8,
		/// <summary>
		/// All is 15, so a file at All writes messages of every level.
		/// </summary>
		All = error | Detailed | Debug | VERBOSE
	}
}
