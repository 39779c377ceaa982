// The stand-in phone's console: launches the app, prints the screen, then runs one typed command a line.
using System;

namespace Device
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			// What the app writes to the console is its log: it goes to standard error, and the
			// screen to standard output.
			var screen = Console.Out;
			Console.SetOut(Console.Error);
			var phone = new Phone(typeof(VTCMobile_Android.MainActivity).Assembly, screen);
			phone.Launch();
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim() == "quit")
					break;
				phone.Run(line);
			}
			return 0;
		}
	}
}
