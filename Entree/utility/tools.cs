using System;

namespace com.entree.utility
{
	/// <summary>trace and error output of the engine (the web host's console)</summary>
	public class tools
	{
		public static void print(string s)
		{
			// Only the time of day is printed, in 24-hour form.
			Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s);
		}

		public static void printErr(Exception e, string s)
		{
			// Only the exception's message is written, not its stack trace.
			Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s + ": " + e.Message);
		}
	}
}
