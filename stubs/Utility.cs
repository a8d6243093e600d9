// Stand-in for the host framework: its exceptions and its message log. The log is the standard
// output here.
using System;

namespace DRAVEVIO.PCM.Utility.Logging
{
	/// <summary>
	/// Severity of a message in the host's log.
	/// </summary>
	public enum Category
	{
		Critical,
		Event,
		Information,
		Warning,
		Error
	}

	/// <summary>
	/// A message for the host's log; constructing it writes it.
	/// </summary>
	public class PCMToolMessage
	{
		public PCMToolMessage(string message, Category category) : this(message, category, "", "")
		{
		}

		public PCMToolMessage(string message, Category category, string source, string caption)
		{
			Console.WriteLine(category + " " + caption + ": " + message);
		}
	}
}

namespace DRAVEVIO.PCM.Utility.Exceptions
{
	using DRAVEVIO.PCM.Utility.Logging;

	/// <summary>
	/// An error of a tool; constructing it writes its text to the host's log.
	/// </summary>
	public class PCMToolException : Exception
	{
		public PCMToolException(string message) : this(message, Category.Error)
		{
		}

		public PCMToolException(string message, Category category) : base(message)
		{
			new PCMToolMessage(message, category);
		}
	}

	/// <summary>
	/// Thrown when the user cancels the opening of a session.
	/// </summary>
	public class BeginSessionCancelledException : Exception
	{
	}
}
