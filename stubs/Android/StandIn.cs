// Stand-in for the Android device runtime: the app's resources, its UI thread and the device's state (position, network, GCM).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Android.StandIn
{
	/// <summary>
	/// The app's resources: the generated Resource class of the app assembly and the files of
	/// its Resources/ and Assets/ folders, copied beside the app's dll by the build.
	/// </summary>
	public static class AppResources
	{
		static Assembly appAssembly;
		static readonly Dictionary<string, Dictionary<string, int>> byKind = new Dictionary<string, Dictionary<string, int>>();
		static readonly Dictionary<int, string> names = new Dictionary<int, string>();
		static readonly Dictionary<int, string> kinds = new Dictionary<int, string>();
		static Dictionary<string, string> strings;
		static Dictionary<string, string> colors;

		public static string Directory { get; private set; }
		public static string PackageName { get; private set; } = "app";

		public static Assembly AppAssembly
		{
			get { return appAssembly; }
		}

		public static void Load(Assembly assembly)
		{
			appAssembly = assembly;
			Directory = Path.GetDirectoryName(assembly.Location);
			byKind.Clear();
			names.Clear();
			kinds.Clear();
			strings = null;
			colors = null;
			var resource = assembly.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
			if (resource != null)
			{
				foreach (var kind in resource.GetNestedTypes())
				{
					var map = new Dictionary<string, int>();
					foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static))
					{
						if (field.FieldType != typeof(int))
							continue;
						int value = (int)field.GetValue(null);
						map[field.Name] = value;
						if (kind.Name != "Styleable")
						{
							names[value] = field.Name;
							kinds[value] = kind.Name;
						}
					}
					byKind[kind.Name] = map;
				}
			}
			string manifest = Path.Combine(Directory, "Properties", "AndroidManifest.xml");
			if (File.Exists(manifest))
				PackageName = (string)XDocument.Load(manifest).Root.Attribute("package") ?? PackageName;
		}

		public static int GetId(string kind, string name)
		{
			if (byKind.TryGetValue(kind, out var map) && map.TryGetValue(name, out int value))
				return value;
			if (kind == "Id" && !string.IsNullOrEmpty(name))
				return (int?)typeof(Android.Resource.Id).GetField(char.ToUpperInvariant(name[0]) + name.Substring(1))?.GetValue(null) ?? 0;
			return 0;
		}

		public static string GetName(int id)
		{
			if (names.TryGetValue(id, out string name))
				return name;
			// The platform's resources (android.R), by their Java names.
			var platform = typeof(Android.Resource).GetNestedTypes().SelectMany(t => t.GetFields()).FirstOrDefault(f => (int)f.GetValue(null) == id);
			return platform == null ? null : char.ToLowerInvariant(platform.Name[0]) + platform.Name.Substring(1);
		}

		public static string GetKind(int id)
		{
			return kinds.TryGetValue(id, out string kind) ? kind : null;
		}

		public static string FilePath(string folder, int id)
		{
			string name = GetName(id);
			if (name == null)
				return null;
			string dir = Path.Combine(Directory, "Resources", folder);
			if (!System.IO.Directory.Exists(dir))
				return null;
			return System.IO.Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name);
		}

		public static XDocument LoadXml(string folder, int id)
		{
			string path = FilePath(folder, id);
			if (path == null)
				throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x") + " (" + folder + ")");
			return XDocument.Load(path);
		}

		static Dictionary<string, string> LoadValues(string tag)
		{
			var values = new Dictionary<string, string>();
			string dir = Path.Combine(Directory ?? ".", "Resources", "values");
			if (!System.IO.Directory.Exists(dir))
				return values;
			foreach (var file in System.IO.Directory.GetFiles(dir, "*.xml"))
			{
				foreach (var element in XDocument.Load(file).Root.Elements(tag))
					values[(string)element.Attribute("name")] = element.Value;
			}
			return values;
		}

		public static string GetString(int id)
		{
			if (id == Android.Resource.String.Ok)
				return "OK";
			if (id == Android.Resource.String.Cancel)
				return "Annuler";
			if (strings == null)
				strings = LoadValues("string");
			string name = GetName(id);
			if (name == null || !strings.TryGetValue(name, out string text))
				throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
			return Unescape(text);
		}

		public static bool TryGetString(string name, out string text)
		{
			if (strings == null)
				strings = LoadValues("string");
			if (strings.TryGetValue(name, out text))
			{
				text = Unescape(text);
				return true;
			}
			return false;
		}

		static string Unescape(string text)
		{
			text = text.Trim();
			if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
				text = text.Substring(1, text.Length - 2);
			return Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
		}

		/// <summary>
		/// The value of a named enum of an attribute declared in values/attrs.xml.
		/// </summary>
		public static int? AttributeEnumValue(string attribute, string name)
		{
			string dir = Path.Combine(Directory ?? ".", "Resources", "values");
			foreach (var file in System.IO.Directory.GetFiles(dir, "*.xml"))
				foreach (var attr in XDocument.Load(file).Descendants("attr").Where(a => (string)a.Attribute("name") == attribute))
					foreach (var value in attr.Elements("enum").Where(e => (string)e.Attribute("name") == name))
						return (int)Convert.ToInt64((string)value.Attribute("value"), 10);
			return null;
		}

		public static int GetColor(int id)
		{
			if (colors == null)
				colors = LoadValues("color");
			string name = GetName(id);
			if (name != null && colors.TryGetValue(name, out string value))
				return ParseColor(value);
			return Android.Graphics.Color.Black.ToArgb();
		}

		public static int ParseColor(string value)
		{
			value = value.Trim().TrimStart('#');
			if (value.Length == 3 || value.Length == 4)
				value = string.Concat(value.Select(c => new string(c, 2)));
			if (value.Length == 6)
				value = "FF" + value;
			return unchecked((int)Convert.ToUInt32(value, 16));
		}

		/// <summary>
		/// Reads a reference such as "@string/x" or "@+id/x" to its int, or resolves a string
		/// reference to its text.
		/// </summary>
		public static int ResolveReference(string value)
		{
			var match = Regex.Match(value ?? "", @"^@\+?(?:android:)?(\w+)/(\w+)$");
			if (!match.Success)
				return 0;
			string kind = match.Groups[1].Value;
			kind = char.ToUpper(kind[0]) + kind.Substring(1);
			if (kind == "Attr")
				kind = "Attribute";
			return GetId(kind, match.Groups[2].Value);
		}

		public static string ResolveText(string value)
		{
			if (value != null && value.StartsWith("@string/"))
				return GetString(ResolveReference(value));
			return value;
		}

		public static Stream OpenAsset(string fileName)
		{
			return File.OpenRead(Path.Combine(Directory, "Assets", fileName));
		}

		/// <summary>
		/// Java's String.format for the placeholders that resource strings use (%s, %d, %f,
		/// with an optional n$ position).
		/// </summary>
		public static string FormatJava(string format, object[] args)
		{
			int next = 0;
			return Regex.Replace(format, @"%(?:(\d+)\$)?([-#+ 0,(]*)(\d+)?(?:\.(\d+))?([sdfx%])", m =>
			{
				if (m.Groups[5].Value == "%")
					return "%";
				int index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++;
				object arg = index < args.Length ? args[index] : null;
				if (arg is Java.Lang.Integer integer)
					arg = integer.Value;
				else if (arg is Java.Lang.Double number)
					arg = number.Value;
				else if (arg is Java.Lang.Object)
					arg = arg.ToString();
				string text;
				switch (m.Groups[5].Value)
				{
				case "d":
					text = Convert.ToInt64(arg).ToString();
					break;
				case "f":
					text = Convert.ToDouble(arg).ToString("F" + (m.Groups[4].Success ? m.Groups[4].Value : "6"));
					break;
				case "x":
					text = Convert.ToInt64(arg).ToString("x");
					break;
				default:
					text = arg?.ToString() ?? "null";
					break;
				}
				if (m.Groups[3].Success)
					text = m.Groups[2].Value.Contains('-') ? text.PadRight(int.Parse(m.Groups[3].Value)) : text.PadLeft(int.Parse(m.Groups[3].Value));
				return text;
			});
		}
	}

	/// <summary>
	/// The one UI thread: RunOnUiThread, Handler and View posts, activity and fragment
	/// transactions run on it in order.
	/// </summary>
	public static class UiThread
	{
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		static Thread thread;
		static int pending;
		static long lastActivity;

		public static bool IsCurrent
		{
			get { return Thread.CurrentThread == thread; }
		}

		public static void Start()
		{
			if (thread != null)
				return;
			thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			thread.Start();
		}

		static void Loop()
		{
			foreach (var action in queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Crash(e);
				}
				finally
				{
					Interlocked.Exchange(ref lastActivity, Environment.TickCount64);
					Interlocked.Decrement(ref pending);
				}
			}
		}

		/// <summary>
		/// An exception that escaped the app's code ends the app as on a phone: the app's
		/// UnhandledExceptionRaiser runs first and, unless it marks the exception handled, the
		/// exception is printed and the process exits.
		/// </summary>
		static void Crash(Exception e)
		{
			if (Android.Runtime.AndroidEnvironment.RaiseUnhandled(e))
				return;
			Console.WriteLine("FATAL EXCEPTION: main " + e);
			Environment.Exit(1);
		}

		public static void Post(Action action)
		{
			Start();
			Interlocked.Increment(ref pending);
			queue.Add(action);
		}

		public static void PostDelayed(Action action, long delayMillis)
		{
			Interlocked.Increment(ref pending);
			System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMillis))).ContinueWith(t =>
			{
				Post(action);
				Interlocked.Decrement(ref pending);
			});
		}

		/// <summary>
		/// Runs the action on the UI thread and waits for it.
		/// </summary>
		public static void Invoke(Action action)
		{
			if (IsCurrent)
			{
				action();
				return;
			}
			var done = new ManualResetEventSlim();
			Exception error = null;
			Post(() =>
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					// The device's own errors (no such view, a disabled button) never pass
					// through the app's code; what does is a crash.
					if (new System.Diagnostics.StackTrace(e).GetFrames().Any(f => f.GetMethod()?.DeclaringType?.Assembly == AppResources.AppAssembly))
						Crash(e);
					error = e;
				}
				finally
				{
					done.Set();
				}
			});
			done.Wait();
			if (error != null)
				throw new InvalidOperationException(error.Message, error);
		}

		/// <summary>
		/// Whether the app has work running off the UI thread (a request's reply being read, a
		/// store being loaded) that may still post to it.
		/// </summary>
		static bool PoolBusy()
		{
			ThreadPool.GetAvailableThreads(out int available, out _);
			ThreadPool.GetMaxThreads(out int max, out _);
			return max - available > 0;
		}

		/// <summary>
		/// Counts work that is not on the queue yet but will post to it (a request in flight).
		/// </summary>
		public static void BeginWork()
		{
			Interlocked.Increment(ref pending);
		}

		public static void EndWork()
		{
			Interlocked.Exchange(ref lastActivity, Environment.TickCount64);
			Interlocked.Decrement(ref pending);
		}

		/// <summary>
		/// Waits until nothing has been queued or run for quietMillis, or until timeoutMillis.
		/// </summary>
		public static void WaitIdle(int quietMillis = 300, int timeoutMillis = 15000)
		{
			long start = Environment.TickCount64;
			while (Environment.TickCount64 - start < timeoutMillis)
			{
				if (Volatile.Read(ref pending) <= 0 && !PoolBusy() && Environment.TickCount64 - Interlocked.Read(ref lastActivity) >= quietMillis)
					return;
				if (PoolBusy())
					Interlocked.Exchange(ref lastActivity, Environment.TickCount64);
				Thread.Sleep(20);
			}
		}
	}

	/// <summary>
	/// What the person holding the phone sets: its position and its network.
	/// </summary>
	public static class DeviceState
	{
		public static double? Latitude;
		public static double? Longitude;
		public static bool NetworkAvailable = true;

		public static event Action LocationChanged;

		public static void SetLocation(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
			LocationChanged?.Invoke();
		}

		/// <summary>
		/// Everything that leaves the app for the phone (sounds, calls, browser, notifications)
		/// is printed here.
		/// </summary>
		public static void Print(string line)
		{
			lock (Output)
			{
				Output.WriteLine(line);
				Output.Flush();
			}
			Printed?.Invoke(line);
		}

		/// <summary>
		/// Where the phone shows what it prints: the device's screen output.
		/// </summary>
		public static System.IO.TextWriter Output = Console.Out;

		public static event Action<string> Printed;
	}
}
