using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace VTCMobile.Tests
{
	/// <summary>
	/// One stand-in phone (stubs/Device) in its own process and HOME, driven by typed commands
	/// as a person would, each answered with the screen it prints.
	/// </summary>
	public sealed class PhoneSession : IDisposable
	{
		readonly Process process;
		readonly bool ownHome;
		readonly StringBuilder log = new StringBuilder();
		bool stopReported;
		public string Home { get; private set; }

		/// <summary>
		/// A phone with a HOME of its own, deleted at the end, or the given one (the same phone
		/// started again), kept.
		/// </summary>
		public PhoneSession(string serverUrl = null, string home = null)
		{
			ownHome = home == null;
			Home = home ?? Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Home);
			var start = new ProcessStartInfo("dotnet", Path.Combine(BuildOutput("stubs/Device"), "Device.dll"))
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8
			};
			start.Environment["HOME"] = Home;
			if (serverUrl != null)
			{
				start.Environment["VTC_API_BASE_ADDRESS"] = serverUrl + "/index.php/";
				start.Environment["GOOGLE_MAPS_BASE_ADDRESS"] = serverUrl + "/maps/api/";
			}
			process = Process.Start(start);
			process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			process.BeginErrorReadLine();
			Screen = ReadScreen();
		}

		/// <summary>
		/// The last screen the phone printed, with the lines it printed before it (toasts,
		/// sounds, other apps).
		/// </summary>
		public string Screen { get; private set; }

		public string Do(string command)
		{
			try
			{
				process.StandardInput.WriteLine(command);
				process.StandardInput.Flush();
			}
			catch (IOException)
			{
			}
			return Screen = ReadScreen();
		}

		string ReadScreen()
		{
			var text = new StringBuilder();
			bool inScreen = false;
			string line;
			while ((line = process.StandardOutput.ReadLine()) != null)
			{
				text.AppendLine(line);
				if (line.StartsWith("=== ") && line.EndsWith(" ==="))
					inScreen = true;
				else if (line == "===" && inScreen)
					return text.ToString();
			}
			throw Stopped(text.ToString());
		}

		/// <summary>
		/// The phone's process has ended: what it showed last and the crash its log ends with.
		/// </summary>
		Exception Stopped(string screen)
		{
			process.WaitForExit();
			stopReported = true;
			string crash;
			lock (log)
				crash = log.ToString();
			int fatal = crash.LastIndexOf("FATAL EXCEPTION");
			crash = fatal >= 0 ? crash.Substring(fatal) : crash.Substring(Math.Max(0, crash.Length - 4000));
			return new InvalidOperationException("The phone stopped (exit code " + process.ExitCode + "):\n" + screen + "\n" + crash);
		}

		/// <summary>
		/// The folder a project of the solution was built to, beside this test's own build.
		/// </summary>
		public static string BuildOutput(string project)
		{
			var bin = new DirectoryInfo(AppContext.BaseDirectory);
			string configuration = bin.Parent.Name;
			var root = bin;
			while (!File.Exists(Path.Combine(root.FullName, "VTCMobile.sln")))
				root = root.Parent;
			return Path.Combine(root.FullName, project, "bin", configuration, bin.Name);
		}

		public void Dispose()
		{
			bool stopped = process.HasExited;
			try
			{
				process.StandardInput.WriteLine("quit");
				if (!process.WaitForExit(5000))
					process.Kill(true);
			}
			catch (Exception)
			{
			}
			try
			{
				if (ownHome)
					Directory.Delete(Home, true);
			}
			catch (Exception)
			{
			}
			if (stopped && !stopReported)
				throw Stopped(Screen);
		}
	}
}
