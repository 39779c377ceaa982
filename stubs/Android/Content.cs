// Stand-in for Android.Content (with .PM and .Res): contexts, intents, receivers and resources, read from the app's own Resources/ folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public string Permission { get; set; }
		public bool Enabled { get; set; }
		public bool Exported { get; set; }
		public string Name { get; set; }
	}

	public abstract class Context : Java.Lang.Object
	{
		public const string LayoutInflaterService = "layout_inflater";
		public const string InputMethodService = "input_method";
		public const string NotificationService = "notification";
		public const string ConnectivityService = "connectivity";
		public const string LocationService = "location";
		public const string WindowService = "window";

		static Android.Content.Res.Resources resources;
		static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

		public virtual Android.Content.Res.Resources Resources
		{
			get { return resources ?? (resources = new Android.Content.Res.Resources()); }
		}

		public virtual string PackageName
		{
			get { return AppResources.PackageName; }
		}

		public virtual Android.Content.PM.PackageManager PackageManager
		{
			get { return Android.Content.PM.PackageManager.Instance; }
		}

		public virtual Context ApplicationContext
		{
			get { return Android.App.Application.Context; }
		}

		public virtual Android.Content.Res.AssetManager Assets
		{
			get { return Android.Content.Res.AssetManager.Instance; }
		}

		public virtual Android.Views.LayoutInflater LayoutInflater
		{
			get { return new Android.Views.LayoutInflater(this); }
		}

		public string GetString(int resId)
		{
			return Resources.GetString(resId);
		}

		public string GetString(int resId, params Java.Lang.Object[] formatArgs)
		{
			return Resources.GetString(resId, formatArgs);
		}

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			if (name == LayoutInflaterService)
				return new Android.Views.LayoutInflater(this);
			lock (services)
			{
				if (!services.TryGetValue(name, out var service))
				{
					switch (name)
					{
					case InputMethodService:
						service = new Android.Views.InputMethods.InputMethodManager();
						break;
					case NotificationService:
						service = new Android.App.NotificationManager();
						break;
					case ConnectivityService:
						service = new Android.Net.ConnectivityManager();
						break;
					default:
						return null;
					}
					services[name] = service;
				}
				return service;
			}
		}

		public virtual void StartActivity(Intent intent)
		{
			Android.App.ActivityManager.Start(null, intent, -1, null);
		}

		public void StartActivity(Type type)
		{
			StartActivity(new Intent(this, type));
		}

		public virtual ComponentName StartService(Intent service)
		{
			Android.App.ActivityManager.StartService(this, service);
			return new ComponentName(PackageName, service.ComponentType?.FullName);
		}

		public virtual void SendBroadcast(Intent intent)
		{
			Android.App.ActivityManager.SendBroadcast(this, intent);
		}

		/// <summary>
		/// The folder is a files subfolder of the user's Personal folder, created if absent,
		/// whereas Android uses the app's folder on external storage and can give null when that
		/// storage is not mounted.
		/// </summary>
		public Java.IO.File GetExternalFilesDir(string type)
		{
			string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "files", type ?? "");
			Directory.CreateDirectory(dir);
			return new Java.IO.File(dir);
		}

		/// <summary>
		/// The array reads raw values from the attribute set alone, whereas Android also takes
		/// values the set lacks from the style and theme.
		/// </summary>
		public Android.Content.Res.TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs)
		{
			return new Android.Content.Res.TypedArray(set, attrs);
		}
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper()
		{
		}
	}

	public class ComponentName : Java.Lang.Object
	{
		public string PackageName { get; private set; }
		public string ClassName { get; private set; }

		public ComponentName(string packageName, string className)
		{
			PackageName = packageName;
			ClassName = className;
		}
	}

	[Flags]
	public enum ActivityFlags
	{
		NewTask = 0x10000000,
		ClearTop = 0x04000000,
		SingleTop = 0x20000000,
		ClearTask = 0x00008000,
		NoHistory = 0x40000000
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionCall = "android.intent.action.CALL";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
		public const string ActionMain = "android.intent.action.MAIN";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Package { get; private set; }
		public ICollection<string> Categories { get; private set; }
		public ActivityFlags Flags { get; private set; }
		public Bundle Extras { get; private set; }

		/// <summary>
		/// The app class the intent names (an explicit intent), or null.
		/// </summary>
		public Type ComponentType { get; private set; }

		public Intent()
		{
		}

		public Intent(Context packageContext, Type type)
		{
			ComponentType = type;
		}

		public Intent(string action)
		{
			Action = action;
		}

		public Intent(string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public Intent SetAction(string action)
		{
			Action = action;
			return this;
		}

		public Intent SetData(Android.Net.Uri data)
		{
			Data = data;
			return this;
		}

		public Intent SetPackage(string packageName)
		{
			Package = packageName;
			return this;
		}

		public Intent AddCategory(string category)
		{
			if (Categories == null)
				Categories = new List<string>();
			Categories.Add(category);
			return this;
		}

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public Intent SetFlags(ActivityFlags flags)
		{
			Flags = flags;
			return this;
		}

		Bundle Put(string name, object value)
		{
			if (Extras == null)
				Extras = new Bundle();
			Extras.Values[name] = value;
			return Extras;
		}

		public Intent PutExtra(string name, string value) { Put(name, value); return this; }
		public Intent PutExtra(string name, int value) { Put(name, value); return this; }
		public Intent PutExtra(string name, long value) { Put(name, value); return this; }
		public Intent PutExtra(string name, double value) { Put(name, value); return this; }
		public Intent PutExtra(string name, bool value) { Put(name, value); return this; }
		public Intent PutExtra(string name, IParcelable value) { Put(name, value); return this; }

		public Intent PutExtras(Bundle extras)
		{
			foreach (var pair in extras.Values)
				Put(pair.Key, pair.Value);
			return this;
		}

		public string GetStringExtra(string name)
		{
			return Extras?.GetString(name);
		}

		public int GetIntExtra(string name, int defaultValue)
		{
			return Extras == null ? defaultValue : Extras.GetInt(name, defaultValue);
		}

		public bool GetBooleanExtra(string name, bool defaultValue)
		{
			return Extras == null ? defaultValue : Extras.GetBoolean(name, defaultValue);
		}

		public T GetParcelableExtra<T>(string name) where T : class
		{
			return Extras?.Get(name) as T;
		}

		public ComponentName ResolveActivity(Android.Content.PM.PackageManager packageManager)
		{
			return packageManager.Resolve(this);
		}

		public override string ToString()
		{
			return "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (ComponentType != null ? "cmp=" + ComponentType.Name + " " : "") + "}";
		}
	}

	public class IntentFilter : Java.Lang.Object
	{
		public List<string> Actions { get; private set; } = new List<string>();

		public IntentFilter()
		{
		}

		public IntentFilter(string action)
		{
			Actions.Add(action);
		}

		public void AddAction(string action)
		{
			Actions.Add(action);
		}
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public interface IDialogInterface
	{
		void Cancel();
		void Dismiss();
	}

	public interface IDialogInterfaceOnCancelListener
	{
		void OnCancel(IDialogInterface dialog);
	}

	public interface IDialogInterfaceOnDismissListener
	{
		void OnDismiss(IDialogInterface dialog);
	}

	public interface IDialogInterfaceOnClickListener
	{
		void OnClick(IDialogInterface dialog, int which);
	}

	public class DialogClickEventArgs : EventArgs
	{
		public int Which { get; private set; }

		public DialogClickEventArgs(int which)
		{
			Which = which;
		}
	}

	public enum DialogButtonType
	{
		Positive = -1,
		Negative = -2,
		Neutral = -3
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		KeyboardHidden = 0x20,
		Keyboard = 0x10,
		ScreenSize = 0x400
	}

	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2,
		SingleInstance = 3
	}

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1
	}

	[Flags]
	public enum PackageInfoFlags
	{
		MetaData = 0x80
	}

	public enum Permission
	{
		Granted = 0,
		Denied = -1
	}

	public class ApplicationInfo : Java.Lang.Object
	{
		public string PackageName { get; internal set; }
		internal string Label;
	}

	/// <summary>
	/// The apps the stand-in phone has beside this one: a browser, a phone, a camera and the
	/// Maps app. Each answers the intents of its kind.
	/// </summary>
	public class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();

		static readonly Dictionary<string, string> labels = new Dictionary<string, string>
		{
			{ "com.android.browser", "Navigateur" },
			{ "com.android.phone", "Téléphone" },
			{ "com.android.camera", "Appareil photo" },
			{ "com.google.android.apps.maps", "Maps" }
		};

		/// <summary>
		/// Only the four apps in labels answer implicit intents, and an explicit intent resolves to
		/// this app for any type, whereas Android checks the type against the installed manifests.
		/// </summary>
		internal ComponentName Resolve(Intent intent)
		{
			if (intent.ComponentType != null)
				return new ComponentName(AppResources.PackageName, intent.ComponentType.FullName);
			string package = HandlerOf(intent);
			if (package == null || (intent.Package != null && intent.Package != package))
				return null;
			return new ComponentName(package, package + ".Main");
		}

		internal static string HandlerOf(Intent intent)
		{
			string scheme = intent.Data?.Scheme;
			switch (intent.Action)
			{
			case Intent.ActionView:
				if (scheme == "http" || scheme == "https")
					return "com.android.browser";
				if (scheme == "google.navigation" || scheme == "geo")
					return "com.google.android.apps.maps";
				return null;
			case Intent.ActionCall:
				return "com.android.phone";
			case Android.Provider.MediaStore.ActionImageCapture:
				return "com.android.camera";
			}
			return null;
		}

		public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
		{
			// Only the four packages in labels are known, so this app's own package name throws
			// NameNotFoundException here, whereas Android finds every installed package.
			if (!labels.TryGetValue(packageName, out string label))
				throw new NameNotFoundException(packageName);
			return new ApplicationInfo { PackageName = packageName, Label = label };
		}

		public string GetApplicationLabel(ApplicationInfo info)
		{
			return info.Label;
		}

		public class NameNotFoundException : Exception
		{
			public NameNotFoundException(string name) : base(name)
			{
			}
		}
	}
}

namespace Android.Content.Res
{
	public class Configuration : Java.Lang.Object
	{
	}

	public class Resources : Java.Lang.Object
	{
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

		public string GetString(int id)
		{
			return AppResources.GetString(id);
		}

		public string GetString(int id, params Java.Lang.Object[] formatArgs)
		{
			return AppResources.FormatJava(AppResources.GetString(id), formatArgs);
		}

		public Android.Graphics.Color GetColor(int id)
		{
			return new Android.Graphics.Color(AppResources.GetColor(id));
		}

		/// <summary>
		/// defPackage is ignored, unlike in Android, which looks in the named package, and defType
		/// is capitalised before the lookup, so string becomes String.
		/// </summary>
		public int GetIdentifier(string name, string defType, string defPackage)
		{
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(defType))
				return 0;
			string kind = char.ToUpper(defType[0]) + defType.Substring(1);
			return AppResources.GetId(kind, name);
		}

		public class NotFoundException : Exception
		{
			public NotFoundException(string message) : base(message)
			{
			}
		}
	}

	public class AssetManager : Java.Lang.Object
	{
		internal static readonly AssetManager Instance = new AssetManager();

		public Stream Open(string fileName)
		{
			return AppResources.OpenAsset(fileName);
		}
	}

	public class TypedArray : Java.Lang.Object
	{
		readonly Android.Util.IAttributeSet set;
		readonly int[] attrs;

		internal TypedArray(Android.Util.IAttributeSet set, int[] attrs)
		{
			this.set = set;
			this.attrs = attrs;
		}

		string Value(int index)
		{
			if (set == null || index < 0 || index >= attrs.Length)
				return null;
			string name = AppResources.GetName(attrs[index]);
			for (int i = 0; i < set.AttributeCount; i++)
			{
				string attribute = set.GetAttributeName(i);
				if (attribute == name || attribute.EndsWith(":" + name))
					return set.GetAttributeValue(i);
			}
			return null;
		}

		public bool GetBoolean(int index, bool defValue)
		{
			return bool.TryParse(Value(index), out bool value) ? value : defValue;
		}

		public int GetInt(int index, int defValue)
		{
			string text = Value(index);
			if (int.TryParse(text, out int value))
				return value;
			return text == null ? defValue : AppResources.AttributeEnumValue(AppResources.GetName(attrs[index]), text) ?? defValue;
		}

		public string GetString(int index)
		{
			return AppResources.ResolveText(Value(index));
		}

		/// <summary>
		/// Recycle does nothing here, whereas in Android it hands the array back for reuse, after
		/// which the array must not be read.
		/// </summary>
		public void Recycle()
		{
		}
	}
}
