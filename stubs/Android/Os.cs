// Stand-in for Android.OS, Android.Runtime, Android.Util, Android.Net, Android.Provider and Android.Media: plain .NET state, no Android here.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute
	{
	}

	public static class AndroidEnvironment
	{
		public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

		public static bool RaiseUnhandled(Exception e)
		{
			if (UnhandledExceptionRaiser == null)
				return false;
			var args = new RaiseThrowableEventArgs(e);
			UnhandledExceptionRaiser(null, args);
			return args.Handled;
		}
	}

	public class RaiseThrowableEventArgs : EventArgs
	{
		public Exception Exception { get; private set; }
		public bool Handled { get; set; }

		public RaiseThrowableEventArgs(Exception e)
		{
			Exception = e;
		}
	}

	public static class Extensions
	{
		public static T JavaCast<T>(this Java.Lang.Object instance) where T : class
		{
			return (T)(object)instance;
		}
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		public Bundle()
		{
		}

		public Bundle(Bundle other)
		{
			if (other != null)
				foreach (var pair in other.Values)
					Values[pair.Key] = pair.Value;
		}

		public ICollection<string> KeySet()
		{
			return Values.Keys;
		}

		public bool ContainsKey(string key)
		{
			return Values.ContainsKey(key);
		}

		public bool IsEmpty
		{
			get { return Values.Count == 0; }
		}

		public void PutString(string key, string value) { Values[key] = value; }
		public void PutInt(string key, int value) { Values[key] = value; }
		public void PutLong(string key, long value) { Values[key] = value; }
		public void PutDouble(string key, double value) { Values[key] = value; }
		public void PutBoolean(string key, bool value) { Values[key] = value; }
		public void Remove(string key) { Values.Remove(key); }

		public object Get(string key)
		{
			return Values.TryGetValue(key, out object value) ? value : null;
		}

		public string GetString(string key)
		{
			// A stored non-string comes back as its ToString text, for example an int 5 as "5".
			// Android returns null for a value of another type.
			return Values.TryGetValue(key, out object value) ? value as string ?? value?.ToString() : null;
		}

		public string GetString(string key, string defaultValue)
		{
			return GetString(key) ?? defaultValue;
		}

		public int GetInt(string key, int defaultValue = 0)
		{
			return Values.TryGetValue(key, out object value) && value is int i ? i : defaultValue;
		}

		public long GetLong(string key, long defaultValue = 0)
		{
			return Values.TryGetValue(key, out object value) && value is long l ? l : defaultValue;
		}

		public double GetDouble(string key, double defaultValue = 0)
		{
			return Values.TryGetValue(key, out object value) && value is double d ? d : defaultValue;
		}

		public bool GetBoolean(string key, bool defaultValue = false)
		{
			return Values.TryGetValue(key, out object value) && value is bool b ? b : defaultValue;
		}
	}

	public interface IBinder
	{
	}

	public interface IParcelable
	{
	}

	public enum BuildVersionCodes
	{
		JellyBean = 16,
		JellyBeanMr1 = 17,
		Kitkat = 19,
		Lollipop = 21,
		M = 23,
		N = 24,
		O = 26
	}

	public static class Build
	{
		public static class VERSION
		{
			public static BuildVersionCodes SdkInt
			{
				// Fixed at API 24. Version checks in the app always take the N branch, whatever
				// device is imitated.
				get { return BuildVersionCodes.N; }
			}
		}

		public static string Model = "stand-in";
		public static string Manufacturer = "stand-in";
	}

	public static class Environment
	{
		public static string DirectoryPictures = "Pictures";
	}

	public class Handler : Java.Lang.Object
	{
		public Handler()
		{
		}

		public Handler(Looper looper)
		{
		}

		public bool Post(Action action)
		{
			Android.StandIn.UiThread.Post(action);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			Android.StandIn.UiThread.PostDelayed(action, delayMillis);
			return true;
		}
	}

	public class Looper : Java.Lang.Object
	{
		public static Looper MainLooper { get; } = new Looper();
	}
}

namespace Android.Util
{
	public interface IAttributeSet
	{
		int AttributeCount { get; }
		string GetAttributeName(int index);
		string GetAttributeValue(int index);
		string GetAttributeValue(string namespaceUri, string name);
	}

	public static class Log
	{
		public static int Info(string tag, string msg)
		{
			Console.WriteLine("I/" + tag + ": " + msg);
			return 0;
		}

		public static int Debug(string tag, string msg)
		{
			Console.WriteLine("D/" + tag + ": " + msg);
			return 0;
		}

		public static int Error(string tag, string msg)
		{
			Console.WriteLine("E/" + tag + ": " + msg);
			return 0;
		}
	}

	public enum ComplexUnitType
	{
		Px = 0,
		Dip = 1,
		Sp = 2
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density = 2f;
		public int WidthPixels = 1080;
		public int HeightPixels = 1920;
	}

	public static class TypedValue
	{
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
		{
			// Sp is scaled by Density (2 here, so 14sp gives 28px). Android scales it by the font
			// scaled density instead.
			return unit == ComplexUnitType.Px ? value : value * metrics.Density;
		}
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string value;

		Uri(string value)
		{
			this.value = value;
		}

		public static Uri Parse(string uriString)
		{
			return new Uri(uriString);
		}

		public static Uri FromFile(Java.IO.File file)
		{
			return new Uri("file://" + file.AbsolutePath);
		}

		public string Scheme
		{
			get
			{
				int colon = value.IndexOf(':');
				return colon > 0 ? value.Substring(0, colon) : null;
			}
		}

		public string Path
		{
			// For a non-file scheme the whole string comes back, scheme included. Android gives
			// only the path part, such as "/system/notification_sound".
			get { return Scheme == "file" ? value.Substring("file://".Length) : value; }
		}

		public override string ToString()
		{
			return value;
		}
	}

	public class NetworkInfo : Java.Lang.Object
	{
		public bool IsConnected
		{
			get { return Android.StandIn.DeviceState.NetworkAvailable; }
		}

		public bool IsConnectedOrConnecting
		{
			get { return IsConnected; }
		}
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";

		public NetworkInfo ActiveNetworkInfo
		{
			get { return Android.StandIn.DeviceState.NetworkAvailable ? new NetworkInfo() : null; }
		}
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public static class System
		{
			public static Android.Net.Uri DefaultNotificationUri = Android.Net.Uri.Parse("content://settings/system/notification_sound");
		}
	}

	public static class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		public const string ExtraOutput = "output";
	}
}

namespace Android.Media
{
	public enum Orientation
	{
		Undefined = 0,
		Normal = 1,
		Rotate180 = 3,
		Rotate90 = 6,
		Rotate270 = 8
	}

	/// <summary>
	/// Reads no EXIF block: the stand-in camera writes none, so every picture is Normal.
	/// </summary>
	public class ExifInterface : Java.Lang.Object
	{
		public const string TagOrientation = "Orientation";
		readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

		public ExifInterface(string filename)
		{
		}

		public int GetAttributeInt(string tag, int defaultValue)
		{
			return attributes.TryGetValue(tag, out string value) && int.TryParse(value, out int i) ? i : defaultValue;
		}

		public void SetAttribute(string tag, string value)
		{
			attributes[tag] = value;
		}

		/// <summary>
		/// Nothing is written to the file. Attributes set here live only in this object, so a new
		/// ExifInterface on the same file reads none of them.
		/// </summary>
		public void SaveAttributes()
		{
		}
	}

	public class Ringtone : Java.Lang.Object
	{
		readonly Android.Net.Uri uri;

		internal Ringtone(Android.Net.Uri uri)
		{
			this.uri = uri;
		}

		public void Play()
		{
			Android.StandIn.DeviceState.Print("[sound] " + uri);
		}
	}

	public static class RingtoneManager
	{
		public static Ringtone GetRingtone(Context context, Android.Net.Uri uri)
		{
			return new Ringtone(uri);
		}
	}

	public class MediaPlayer : Java.Lang.Object
	{
		readonly int resId;

		MediaPlayer(int resId)
		{
			this.resId = resId;
		}

		public static MediaPlayer Create(Context context, int resId)
		{
			return new MediaPlayer(resId);
		}

		public void Start()
		{
			Android.StandIn.DeviceState.Print("[sound] raw/" + Android.StandIn.AppResources.GetName(resId));
		}

		public void Stop()
		{
			Android.StandIn.DeviceState.Print("[sound stopped] raw/" + Android.StandIn.AppResources.GetName(resId));
		}

		public void Release()
		{
		}
	}
}
