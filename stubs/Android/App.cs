// Stand-in for Android.App: activities, services, fragments, dialogs and notifications, with the activity stack and lifecycle that Android runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	#region Attributes
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public string Name { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public bool Exported { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
		public Android.Content.PM.LaunchMode LaunchMode { get; set; }
		public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
		public Android.Views.SoftInput WindowSoftInputMode { get; set; }
		public Type ParentActivity { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public string Name { get; set; }
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public string[] Actions { get; private set; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public string DataHost { get; set; }

		public IntentFilterAttribute(string[] actions)
		{
			Actions = actions;
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class MetaDataAttribute : Attribute
	{
		public string Value { get; set; }

		/// <summary>
		/// The name argument is dropped in this stub; the real attribute keeps it as the meta-data
		/// name written to the manifest.
		/// </summary>
		public MetaDataAttribute(string name)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class UsesPermissionAttribute : Attribute
	{
		/// <summary>
		/// The permission name is ignored here; the real attribute writes it into the manifest as a
		/// uses-permission entry.
		/// </summary>
		public UsesPermissionAttribute(string name)
		{
		}
	}
	#endregion

	public enum FragmentTransit
	{
		None = 0,
		FragmentOpen = 4097,
		FragmentClose = 8194,
		FragmentFade = 4099
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1,
		FirstUser = 1
	}

	public class Application : ContextWrapper
	{
		static Application instance;

		public static Context Context
		{
			// The stub makes its own Application on first read; on Android the runtime supplies
			// the process's single application context.
			get { return instance ?? (instance = new Application()); }
		}
	}

	public abstract class Service : ContextWrapper
	{
		public virtual void OnCreate()
		{
		}

		public virtual void OnDestroy()
		{
		}

		public virtual void OnTaskRemoved(Intent rootIntent)
		{
		}

		public abstract IBinder OnBind(Intent intent);

		internal void PerformCreate()
		{
			OnCreate();
		}
	}

	public class ActivityNotFoundException : Exception
	{
		public ActivityNotFoundException(string message) : base(message)
		{
		}
	}

	#region Activity
	public class Activity : ContextWrapper
	{
		internal enum States
		{
			Initialized,
			Created,
			Started,
			Resumed,
			Paused,
			Stopped,
			Destroyed
		}

		internal States State = States.Initialized;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal Activity Caller;
		internal Fragment CallerFragment;
		internal int RequestCode = -1;
		internal Menu OptionsMenu;
		FragmentManager fragmentManager;
		Window window;

		public Intent Intent { get; set; }

		public virtual Window Window
		{
			get { return window ?? (window = new Window(this)); }
		}

		public FragmentManager FragmentManager
		{
			get { return fragmentManager ?? (fragmentManager = new FragmentManager(this, null)); }
		}

		public override Android.Views.LayoutInflater LayoutInflater
		{
			get { return new Android.Views.LayoutInflater(this); }
		}

		public MenuInflater MenuInflater
		{
			get { return new MenuInflater(this); }
		}

		public bool IsFinishing { get; private set; }

		public bool IsDestroyed
		{
			get { return State == States.Destroyed; }
		}

		public string Title { get; set; }

		public View CurrentFocus
		{
			get { return Window.DecorView.FindFocus(); }
		}

		public Application Application
		{
			get { return (Application)Android.App.Application.Context; }
		}

		internal ActivityAttribute Attribute
		{
			get { return GetType().GetCustomAttribute<ActivityAttribute>(); }
		}

		#region Lifecycle
		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected virtual void OnStart()
		{
		}

		protected virtual void OnRestart()
		{
		}

		protected virtual void OnResume()
		{
		}

		protected virtual void OnPause()
		{
		}

		protected virtual void OnStop()
		{
		}

		protected virtual void OnDestroy()
		{
		}

		protected virtual void OnSaveInstanceState(Bundle outState)
		{
		}

		protected virtual void OnNewIntent(Intent intent)
		{
		}

		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
		{
		}

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
		}

		public virtual void OnBackPressed()
		{
			if (FragmentManager.BackStackEntryCount > 0)
				FragmentManager.PopBackStack();
			else
				Finish();
		}

		public virtual bool OnCreateOptionsMenu(IMenu menu)
		{
			return true;
		}

		public virtual bool OnPrepareOptionsMenu(IMenu menu)
		{
			return true;
		}

		public virtual bool OnOptionsItemSelected(IMenuItem item)
		{
			return false;
		}

		internal void PerformCreate()
		{
			State = States.Created;
			// savedInstanceState is always null here because this stub never recreates an
			// activity; Android passes the saved bundle back when it recreates one.
			OnCreate(null);
			FragmentManager.MoveTo(FragmentManager.ActivityCreated);
		}

		internal void PerformStart(bool restart)
		{
			if (restart)
				OnRestart();
			OnStart();
			State = States.Started;
			FragmentManager.MoveTo(FragmentManager.Started);
		}

		internal void PerformResume()
		{
			OnResume();
			State = States.Resumed;
			FragmentManager.MoveTo(FragmentManager.Resumed);
		}

		internal void PerformPause()
		{
			FragmentManager.MoveTo(FragmentManager.Started);
			OnPause();
			State = States.Paused;
		}

		internal void PerformStop()
		{
			// The bundle that OnSaveInstanceState fills is dropped, so no saved state ever reaches
			// a later OnCreate.
			OnSaveInstanceState(new Bundle());
			FragmentManager.MoveTo(FragmentManager.ActivityCreated);
			OnStop();
			State = States.Stopped;
		}

		internal void PerformDestroy()
		{
			FragmentManager.MoveTo(FragmentManager.None);
			OnDestroy();
			State = States.Destroyed;
			foreach (var dialog in Dialog.Shown.Where(d => d.Context == this).ToList())
				dialog.Hide();
		}

		internal void PerformActivityResult(int requestCode, Result resultCode, Intent data)
		{
			OnActivityResult(requestCode, resultCode, data);
		}

		internal void PerformNewIntent(Intent intent)
		{
			OnNewIntent(intent);
		}

		/// <summary>
		/// The options menu as Android builds it: the activity's, then that of each fragment
		/// that has one.
		/// </summary>
		public IMenu GetOptionsMenu()
		{
			if (OptionsMenu == null)
			{
				var menu = new Menu(this);
				OnCreateOptionsMenu(menu);
				foreach (var fragment in FragmentManager.AllActive())
					if (fragment.HasOptionsMenu && fragment.IsVisible)
						fragment.OnCreateOptionsMenu(menu, MenuInflater);
				OnPrepareOptionsMenu(menu);
				OptionsMenu = menu;
			}
			return OptionsMenu;
		}

		public bool PerformOptionsItemSelected(IMenuItem item)
		{
			if (OnOptionsItemSelected(item))
				return true;
			foreach (var fragment in FragmentManager.AllActive())
				if (fragment.HasOptionsMenu && fragment.OnOptionsItemSelected(item))
					return true;
			return false;
		}

		public void InvalidateOptionsMenu()
		{
			// Only the cached menu is dropped, and it is rebuilt when GetOptionsMenu is next
			// called; Android rebuilds and redraws the options menu by itself.
			OptionsMenu = null;
		}
		#endregion

		public void SetContentView(int layoutResID)
		{
			Window.SetContentView(LayoutInflater.Inflate(layoutResID, Window.Content, false));
		}

		public void SetContentView(View view)
		{
			Window.SetContentView(view);
		}

		public View FindViewById(int id)
		{
			return Window.DecorView.FindViewById(id);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public void RunOnUiThread(Action action)
		{
			if (UiThread.IsCurrent)
				action();
			else
				UiThread.Post(action);
		}

		public override void StartActivity(Intent intent)
		{
			ActivityManager.Start(this, intent, -1, null);
		}

		public void StartActivityForResult(Intent intent, int requestCode)
		{
			ActivityManager.Start(this, intent, requestCode, null);
		}

		public void StartActivityForResult(Type activityType, int requestCode)
		{
			StartActivityForResult(new Intent(this, activityType), requestCode);
		}

		public void SetResult(Result resultCode)
		{
			ResultCode = resultCode;
		}

		public void SetResult(Result resultCode, Intent data)
		{
			ResultCode = resultCode;
			ResultData = data;
		}

		public virtual void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			UiThread.Post(() => ActivityManager.Remove(this));
		}

		public void SetTitle(int titleId)
		{
			Title = GetString(titleId);
		}
	}

	/// <summary>
	/// The activity stack of the stand-in device, driven as Android drives it, on the UI thread.
	/// </summary>
	public static class ActivityManager
	{
		static readonly List<Activity> stack = new List<Activity>();
		static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();

		public static Activity Top
		{
			get { lock (stack) return stack.LastOrDefault(); }
		}

		public static IList<Activity> Stack
		{
			get { lock (stack) return stack.ToList(); }
		}

		public static void Start(Activity caller, Intent intent, int requestCode, Fragment callerFragment)
		{
			if (intent.ComponentType == null)
			{
				StartExternal(caller, intent, requestCode, callerFragment);
				return;
			}
			UiThread.Post(() => Launch(caller, intent, requestCode, callerFragment));
		}

		static void Launch(Activity caller, Intent intent, int requestCode, Fragment callerFragment)
		{
			Activity top = Top;
			if ((intent.Flags & ActivityFlags.ClearTop) != 0)
			{
				// With ClearTop the stub finishes only the activities above the match and then
				// pushes a new instance on top of it. In the standard launch mode Android also
				// finishes the matched activity and creates it again. With SingleTop, Android
				// instead hands the intent to the existing activity through OnNewIntent.
				var existing = Stack.LastOrDefault(a => a.GetType() == intent.ComponentType && !a.IsFinishing);
				if (existing != null)
				{
					foreach (var above in Stack.SkipWhile(a => a != existing).Skip(1).Reverse())
						Remove(above, false);
					top = Top;
				}
			}
			// A new instance is made on every launch; launch modes and every intent flag other
			// than ClearTop go unread, unlike on Android.
			var activity = (Activity)Activator.CreateInstance(intent.ComponentType);
			activity.Intent = intent;
			activity.Caller = requestCode >= 0 ? caller : null;
			activity.CallerFragment = callerFragment;
			activity.RequestCode = requestCode;
			if (top != null && top.State == Activity.States.Resumed)
				top.PerformPause();
			lock (stack)
				stack.Add(activity);
			activity.PerformCreate();
			if (activity.State == Activity.States.Destroyed || activity.IsFinishing && !Stack.Contains(activity))
				return;
			activity.PerformStart(false);
			activity.PerformResume();
			if (top != null && top != activity && top.State != Activity.States.Destroyed)
			{
				top.PerformStop();
				if (top.Attribute?.NoHistory == true)
					Remove(top, false);
			}
		}

		/// <summary>
		/// An intent for another app of the phone: it comes to the front (the app's screen is
		/// paused and stopped), the phone prints what it does, a camera asked for a picture
		/// writes one and answers Ok, and the person comes back to the app.
		/// </summary>
		static void StartExternal(Activity caller, Intent intent, int requestCode, Fragment callerFragment)
		{
			string handler = Android.Content.PM.PackageManager.HandlerOf(intent);
			if (handler == null || (intent.Package != null && intent.Package != handler))
				throw new ActivityNotFoundException("No Activity found to handle " + intent);
			DeviceState.Print("[" + handler + "] " + intent.Action + " " + intent.Data);
			UiThread.Post(() =>
			{
				var top = Top;
				if (top?.State == Activity.States.Resumed)
				{
					top.PerformPause();
					top.PerformStop();
				}
				if (handler == "com.android.camera" && requestCode >= 0)
				{
					var output = intent.Extras?.Get(Android.Provider.MediaStore.ExtraOutput) as Android.Net.Uri;
					if (output != null)
						System.IO.File.WriteAllBytes(output.Path, Android.Graphics.Bitmap.BlankPng(640, 480));
					DeliverResult(caller, callerFragment, requestCode, Result.Ok, null);
				}
				if (top?.State == Activity.States.Stopped)
				{
					top.PerformStart(true);
					top.PerformResume();
				}
			});
		}

		static void DeliverResult(Activity caller, Fragment fragment, int requestCode, Result resultCode, Intent data)
		{
			if (fragment != null)
				fragment.OnActivityResult(requestCode, resultCode, data);
			else
				caller?.PerformActivityResult(requestCode, resultCode, data);
		}

		internal static void Remove(Activity activity)
		{
			Remove(activity, true);
		}

		static void Remove(Activity activity, bool resumeNext)
		{
			bool wasTop = Top == activity;
			if (!Stack.Contains(activity))
				return;
			if (activity.State == Activity.States.Resumed)
				activity.PerformPause();
			lock (stack)
				stack.Remove(activity);
			Activity next = Top;
			if (activity.RequestCode >= 0)
				DeliverResult(activity.Caller, activity.CallerFragment, activity.RequestCode, activity.ResultCode, activity.ResultData);
			if (wasTop && resumeNext && next != null && next.State != Activity.States.Resumed)
			{
				if (next.State == Activity.States.Stopped)
					next.PerformStart(true);
				next.PerformResume();
			}
			if (activity.State != Activity.States.Stopped && activity.State != Activity.States.Destroyed && activity.State != Activity.States.Initialized)
				activity.PerformStop();
			if (activity.State != Activity.States.Destroyed)
				activity.PerformDestroy();
		}

		public static void StartService(Context context, Intent intent)
		{
			// This only creates the service the first time it starts. Android also calls
			// OnStartCommand on every start, and this stub has no such method.
			if (intent.ComponentType != null)
				UiThread.Post(() => RunningService(intent.ComponentType));
		}

		/// <summary>
		/// The running instance of a service class of the app, created on first use.
		/// </summary>
		public static Service RunningService(Type type)
		{
			if (!services.TryGetValue(type, out Service service))
			{
				service = (Service)Activator.CreateInstance(type);
				services[type] = service;
				service.PerformCreate();
			}
			return service;
		}

		public static T GetService<T>() where T : Service
		{
			return services.Values.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// Hands a broadcast to each receiver class of the app whose IntentFilter lists its
		/// action, as the manifest registers them.
		/// </summary>
		public static void SendBroadcast(Context context, Intent intent)
		{
			if (AppResources.AppAssembly == null)
				return;
			foreach (var type in AppResources.AppAssembly.GetTypes())
			{
				if (type.IsAbstract || !typeof(BroadcastReceiver).IsAssignableFrom(type))
					continue;
				if (!type.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
					continue;
				var receiver = (BroadcastReceiver)Activator.CreateInstance(type);
				UiThread.Post(() => receiver.OnReceive(context, intent));
			}
		}
	}
	#endregion

	#region Fragments
	public class Fragment : Java.Lang.Object
	{
		internal int StateValue = FragmentManager.None;
		internal FragmentManager Manager;
		internal int ContainerId;
		internal bool FromLayout;
		FragmentManager childFragmentManager;

		public Activity Activity { get; internal set; }
		public Context Context { get { return Activity; } }
		public View View { get; internal set; }
		public int Id { get; internal set; }
		public string Tag { get; internal set; }
		public Bundle Arguments { get; set; }
		public bool HasOptionsMenu { get; private set; }
		public bool IsHidden { get; internal set; }
		public bool RetainInstance { get; set; }

		public bool IsAdded
		{
			get { return Activity != null && Manager != null; }
		}

		public bool IsVisible
		{
			get { return IsAdded && !IsHidden && View != null && View.IsShown; }
		}

		public bool IsResumed
		{
			get { return StateValue == FragmentManager.Resumed; }
		}

		public FragmentManager FragmentManager
		{
			get { return Manager; }
		}

		public FragmentManager ChildFragmentManager
		{
			get { return childFragmentManager ?? (childFragmentManager = new FragmentManager(Activity, this)); }
		}

		public Android.Content.Res.Resources Resources
		{
			get { return Activity?.Resources ?? Application.Context.Resources; }
		}

		public Fragment ParentFragment
		{
			get { return Manager?.Parent; }
		}

		public string GetString(int resId)
		{
			return Resources.GetString(resId);
		}

		public string GetString(int resId, params Java.Lang.Object[] formatArgs)
		{
			return Resources.GetString(resId, formatArgs);
		}

		public void SetHasOptionsMenu(bool hasMenu)
		{
			HasOptionsMenu = hasMenu;
			Activity?.InvalidateOptionsMenu();
		}

		public void StartActivity(Intent intent)
		{
			ActivityManager.Start(Activity, intent, -1, null);
		}

		public void StartActivityForResult(Intent intent, int requestCode)
		{
			ActivityManager.Start(Activity, intent, requestCode, this);
		}

		#region Lifecycle
		public virtual void OnInflate(Activity activity, Android.Util.IAttributeSet attrs, Bundle savedInstanceState)
		{
		}

		public virtual void OnAttach(Activity activity)
		{
		}

		public virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		public virtual View OnCreateView(Android.Views.LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return null;
		}

		public virtual void OnViewCreated(View view, Bundle savedInstanceState)
		{
		}

		public virtual void OnActivityCreated(Bundle savedInstanceState)
		{
		}

		public virtual void OnStart()
		{
		}

		public virtual void OnResume()
		{
		}

		public virtual void OnPause()
		{
		}

		public virtual void OnStop()
		{
		}

		public virtual void OnDestroyView()
		{
		}

		public virtual void OnDestroy()
		{
		}

		public virtual void OnDetach()
		{
		}

		public virtual void OnHiddenChanged(bool hidden)
		{
		}

		public virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
		}

		public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
		}

		public virtual bool OnOptionsItemSelected(IMenuItem item)
		{
			return false;
		}

		internal virtual Android.Views.LayoutInflater GetLayoutInflater()
		{
			return new Android.Views.LayoutInflater(Activity) { Owner = this };
		}

		/// <summary>
		/// Moves the fragment up or down to the state its manager is in, calling each lifecycle
		/// method on the way, as Android's FragmentManager does.
		/// </summary>
		internal void MoveTo(int target)
		{
			while (StateValue < target)
			{
				switch (StateValue)
				{
				case FragmentManager.None:
					if (!FromLayout)
						OnAttach(Activity);
					OnCreate(null);
					StateValue = FragmentManager.Created;
					if (!FromLayout)
						CreateView(Manager.FindContainer(ContainerId));
					break;
				case FragmentManager.Created:
					if (View == null && FromLayout)
						CreateView(null);
					OnActivityCreated(null);
					StateValue = FragmentManager.ActivityCreated;
					break;
				case FragmentManager.ActivityCreated:
					OnStart();
					StateValue = FragmentManager.Started;
					break;
				case FragmentManager.Started:
					OnResume();
					StateValue = FragmentManager.Resumed;
					break;
				}
				childFragmentManager?.MoveTo(StateValue);
			}
			while (StateValue > target)
			{
				childFragmentManager?.MoveTo(StateValue - 1);
				switch (StateValue)
				{
				case FragmentManager.Resumed:
					OnPause();
					StateValue = FragmentManager.Started;
					break;
				case FragmentManager.Started:
					OnStop();
					StateValue = FragmentManager.ActivityCreated;
					break;
				case FragmentManager.ActivityCreated:
					StateValue = FragmentManager.Created;
					break;
				case FragmentManager.Created:
					if (View != null)
					{
						OnDestroyView();
						if (!FromLayout)
							(View.Parent as ViewGroup)?.RemoveView(View);
						View = null;
					}
					OnDestroy();
					OnDetach();
					StateValue = FragmentManager.None;
					break;
				}
			}
		}

		internal View CreateView(ViewGroup container)
		{
			View = OnCreateView(GetLayoutInflater(), container, null);
			if (View != null)
			{
				if (container != null && !FromLayout)
					container.AddView(View);
				if (IsHidden)
					View.Visibility = ViewStates.Gone;
				OnViewCreated(View, null);
			}
			return View;
		}
		#endregion
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal const int None = 0;
		internal const int Created = 1;
		internal const int ActivityCreated = 2;
		internal const int Started = 3;
		internal const int Resumed = 4;

		internal readonly Activity Host;
		internal readonly Fragment Parent;
		internal int State = None;
		readonly List<Fragment> fragments = new List<Fragment>();
		readonly List<FragmentTransaction> backStack = new List<FragmentTransaction>();

		internal FragmentManager(Activity host, Fragment parent)
		{
			Host = host;
			Parent = parent;
			if (parent != null)
				State = parent.StateValue;
		}

		public int BackStackEntryCount
		{
			get { return backStack.Count; }
		}

		public IList<Fragment> Fragments
		{
			get { return fragments.ToList(); }
		}

		public IEnumerable<Fragment> AllActive()
		{
			foreach (var fragment in fragments.ToList())
			{
				yield return fragment;
				if (fragment.StateValue > None)
					foreach (var child in fragment.ChildFragmentManager.AllActive())
						yield return child;
			}
		}

		public FragmentTransaction BeginTransaction()
		{
			return new FragmentTransaction(this);
		}

		public T FindFragmentById<T>(int id) where T : Fragment
		{
			return (T)fragments.LastOrDefault(f => f.Id == id);
		}

		public Fragment FindFragmentById(int id)
		{
			return fragments.LastOrDefault(f => f.Id == id);
		}

		public T FindFragmentByTag<T>(string tag) where T : Fragment
		{
			return (T)fragments.LastOrDefault(f => f.Tag == tag);
		}

		public Fragment FindFragmentByTag(string tag)
		{
			return fragments.LastOrDefault(f => f.Tag == tag);
		}

		public void PopBackStack()
		{
			UiThread.Post(() => PopBackStackImmediate());
		}

		public bool PopBackStackImmediate()
		{
			if (backStack.Count == 0)
				return false;
			var transaction = backStack[backStack.Count - 1];
			backStack.RemoveAt(backStack.Count - 1);
			transaction.Reverse();
			return true;
		}

		public bool ExecutePendingTransactions()
		{
			// This runs nothing and always returns false, so pending commits still wait on the UI
			// thread queue. Android's version runs them at once and returns true if there were
			// any.
			return false;
		}

		internal ViewGroup FindContainer(int containerId)
		{
			if (containerId == 0)
				return null;
			View root = Parent != null ? Parent.View : Host?.Window.DecorView;
			var container = root?.FindViewById(containerId) as ViewGroup;
			if (container == null && Parent == null)
				throw new ArgumentException("No view found for id 0x" + containerId.ToString("x") + " (" + AppResources.GetName(containerId) + ") for fragment");
			return container;
		}

		internal void AddFragment(Fragment fragment)
		{
			fragment.Manager = this;
			fragment.Activity = Host;
			if (!fragments.Contains(fragment))
				fragments.Add(fragment);
			fragment.MoveTo(State);
		}

		internal void RemoveFragment(Fragment fragment)
		{
			fragments.Remove(fragment);
			fragment.MoveTo(None);
			fragment.Manager = null;
		}

		/// <summary>
		/// A fragment of a &lt;fragment&gt; tag: created with its view at once, so the inflater
		/// can put that view in place.
		/// </summary>
		internal View AddFromLayout(Fragment fragment, int id, string tag, Android.Util.IAttributeSet attrs, ViewGroup parent)
		{
			fragment.Id = id;
			fragment.Tag = tag;
			fragment.FromLayout = true;
			fragment.Manager = this;
			fragment.Activity = Host;
			fragment.OnInflate(Host, attrs, null);
			fragment.OnAttach(Host);
			fragments.Add(fragment);
			fragment.MoveTo(Math.Min(Created, State == None ? Created : State));
			if (fragment.View == null)
				fragment.CreateView(parent);
			if (State > Created)
				fragment.MoveTo(State);
			return fragment.View;
		}

		internal void MoveTo(int state)
		{
			State = state;
			foreach (var fragment in fragments.ToList())
				fragment.MoveTo(state);
		}

		internal void PushBackStack(FragmentTransaction transaction)
		{
			backStack.Add(transaction);
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{

		readonly FragmentManager manager;
		readonly List<Action> operations = new List<Action>();
		readonly List<Action> reverse = new List<Action>();
		bool addToBackStack;

		internal FragmentTransaction(FragmentManager manager)
		{
			this.manager = manager;
		}

		public FragmentTransaction Add(int containerViewId, Fragment fragment)
		{
			return Add(containerViewId, fragment, null);
		}

		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
		{
			operations.Add(() =>
			{
				fragment.ContainerId = containerViewId;
				fragment.Id = containerViewId;
				fragment.Tag = tag;
				manager.AddFragment(fragment);
				reverse.Insert(0, () => manager.RemoveFragment(fragment));
			});
			return this;
		}

		public FragmentTransaction Add(Fragment fragment, string tag)
		{
			return Add(0, fragment, tag);
		}

		public FragmentTransaction Replace(int containerViewId, Fragment fragment)
		{
			return Replace(containerViewId, fragment, null);
		}

		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
		{
			operations.Add(() =>
			{
				foreach (var old in manager.Fragments.Where(f => f.ContainerId == containerViewId && f != fragment && !f.FromLayout))
				{
					manager.RemoveFragment(old);
					reverse.Insert(0, () =>
					{
						old.StateValue = FragmentManager.None;
						manager.AddFragment(old);
					});
				}
			});
			return Add(containerViewId, fragment, tag);
		}

		public FragmentTransaction Remove(Fragment fragment)
		{
			operations.Add(() =>
			{
				manager.RemoveFragment(fragment);
				reverse.Insert(0, () => manager.AddFragment(fragment));
			});
			return this;
		}

		public FragmentTransaction Show(Fragment fragment)
		{
			operations.Add(() => SetHidden(fragment, false));
			return this;
		}

		public FragmentTransaction Hide(Fragment fragment)
		{
			operations.Add(() => SetHidden(fragment, true));
			return this;
		}

		void SetHidden(Fragment fragment, bool hidden)
		{
			if (fragment.IsHidden == hidden)
				return;
			fragment.IsHidden = hidden;
			if (fragment.View != null)
				fragment.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
			fragment.OnHiddenChanged(hidden);
			reverse.Insert(0, () => SetHidden(fragment, !hidden));
		}

		public FragmentTransaction SetTransition(FragmentTransit transit)
		{
			// The transition is ignored and no animation runs, unlike Android.
			return this;
		}

		public FragmentTransaction AddToBackStack(string name)
		{
			addToBackStack = true;
			return this;
		}

		public int Commit()
		{
			// There is no saved-state check here, so CommitAllowingStateLoss acts the same as
			// Commit; Android's Commit throws IllegalStateException once the activity has saved
			// its state.
			UiThread.Post(Run);
			// This is always 0; Android returns the back stack entry's id after AddToBackStack,
			// and a negative number otherwise.
			return 0;
		}

		public int CommitAllowingStateLoss()
		{
			return Commit();
		}

		internal void Run()
		{
			foreach (var operation in operations)
				operation();
			if (addToBackStack)
				manager.PushBackStack(this);
			manager.Host?.InvalidateOptionsMenu();
		}

		internal void Reverse()
		{
			foreach (var operation in reverse.ToList())
				operation();
			manager.Host?.InvalidateOptionsMenu();
		}
	}

	public class DialogFragment : Fragment, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
	{
		bool dismissed;

		public Dialog Dialog { get; private set; }
		public bool Cancelable { get; set; } = true;
		public bool ShowsDialog { get; set; } = true;

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			return new Dialog(Activity);
		}

		public void Show(FragmentManager manager, string tag)
		{
			dismissed = false;
			manager.BeginTransaction().Add(this, tag).Commit();
		}

		public void Dismiss()
		{
			if (dismissed)
				return;
			dismissed = true;
			Dialog?.Dismiss();
			if (Manager != null)
				Manager.BeginTransaction().Remove(this).Commit();
		}

		public void DismissAllowingStateLoss()
		{
			Dismiss();
		}

		public virtual void OnCancel(IDialogInterface dialog)
		{
		}

		public virtual void OnDismiss(IDialogInterface dialog)
		{
			if (!dismissed)
			{
				dismissed = true;
				if (Manager != null)
					Manager.BeginTransaction().Remove(this).Commit();
			}
		}

		internal override Android.Views.LayoutInflater GetLayoutInflater()
		{
			Dialog = OnCreateDialog(null);
			Dialog.SetCancelable(Cancelable);
			Dialog.OwnerFragment = this;
			return base.GetLayoutInflater();
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			if (View != null)
				Dialog?.SetContentView(View);
		}

		public override void OnStart()
		{
			Dialog?.Show();
		}

		public override void OnStop()
		{
			Dialog?.Hide();
		}

		public override void OnDestroyView()
		{
			if (Dialog != null && Dialog.IsShowing)
			{
				dismissed = true;
				Dialog.Dismiss();
			}
		}
	}
	#endregion

	#region Dialogs
	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		/// <summary>
		/// The dialogs on screen, the last on top.
		/// </summary>
		public static readonly List<Dialog> Shown = new List<Dialog>();

		internal DialogFragment OwnerFragment;
		IDialogInterfaceOnCancelListener cancelListener;
		IDialogInterfaceOnDismissListener dismissListener;

		public Context Context { get; private set; }
		public string Title { get; protected set; }
		public View ContentView { get; protected set; }
		public bool Cancelable { get; private set; } = true;

		public event EventHandler CancelEvent;
		public event EventHandler DismissEvent;

		public Dialog(Context context)
		{
			Context = context;
		}

		public bool IsShowing
		{
			get { lock (Shown) return Shown.Contains(this); }
		}

		public virtual void SetTitle(string title)
		{
			Title = title;
		}

		public virtual void SetTitle(int titleId)
		{
			Title = Context.GetString(titleId);
		}

		public void SetContentView(View view)
		{
			ContentView = view;
		}

		public void SetCancelable(bool flag)
		{
			Cancelable = flag;
		}

		/// <summary>
		/// The flag is ignored in this stub; Android keeps it and, when it is true, cancels the
		/// dialog on a tap outside it.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel)
		{
		}

		public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener)
		{
			cancelListener = listener;
		}

		public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener)
		{
			dismissListener = listener;
		}

		public View FindViewById(int id)
		{
			return ContentView?.FindViewById(id);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public virtual void Show()
		{
			lock (Shown)
			{
				if (Shown.Contains(this))
					return;
				Shown.Add(this);
			}
		}

		public void Hide()
		{
			lock (Shown)
				Shown.Remove(this);
		}

		public void Dismiss()
		{
			bool wasShown;
			lock (Shown)
				wasShown = Shown.Remove(this);
			if (!wasShown)
				return;
			UiThread.Post(() =>
			{
				dismissListener?.OnDismiss(this);
				DismissEvent?.Invoke(this, EventArgs.Empty);
				OwnerFragment?.OnDismiss(this);
			});
		}

		public void Cancel()
		{
			if (!IsShowing)
				return;
			UiThread.Post(() =>
			{
				cancelListener?.OnCancel(this);
				CancelEvent?.Invoke(this, EventArgs.Empty);
				OwnerFragment?.OnCancel(this);
			});
			Dismiss();
		}
	}

	public class AlertDialog : Dialog
	{
		public string Message { get; internal set; }
		public string[] Items { get; internal set; }
		internal EventHandler<DialogClickEventArgs> ItemsHandler;
		readonly Dictionary<DialogButtonType, Button> buttons = new Dictionary<DialogButtonType, Button>();

		internal AlertDialog(Context context) : base(context)
		{
		}

		public void SetMessage(string message)
		{
			Message = message;
		}

		public Button GetButton(int whichButton)
		{
			// Buttons exist here as soon as the builder adds them; on Android GetButton gives null
			// until the dialog itself has been created, for example by showing it.
			return buttons.TryGetValue((DialogButtonType)whichButton, out Button button) ? button : null;
		}

		public IReadOnlyDictionary<DialogButtonType, Button> Buttons
		{
			get { return buttons; }
		}

		internal void AddButton(DialogButtonType type, string text, EventHandler<DialogClickEventArgs> handler)
		{
			var button = new Button(Context) { Text = text };
			button.SetOnClickListener(new View.ClickListener(v =>
			{
				handler?.Invoke(this, new DialogClickEventArgs((int)type));
				Dismiss();
			}));
			buttons[type] = button;
		}

		/// <summary>
		/// A tap on item which of a list dialog.
		/// </summary>
		public void ClickItem(int which)
		{
			ItemsHandler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

		public class Builder : Java.Lang.Object
		{
			readonly Context context;
			readonly AlertDialog dialog;

			public Builder(Context context)
			{
				this.context = context;
				dialog = new AlertDialog(context);
			}

			/// <summary>
			/// The theme resource is ignored.
			/// </summary>
			public Builder(Context context, int themeResId) : this(context)
			{
			}

			public Context Context
			{
				get { return context; }
			}

			public Builder SetTitle(string title)
			{
				dialog.Title = title;
				return this;
			}

			public Builder SetTitle(int titleId)
			{
				return SetTitle(context.GetString(titleId));
			}

			public Builder SetMessage(string message)
			{
				dialog.Message = message;
				return this;
			}

			public Builder SetMessage(int messageId)
			{
				return SetMessage(context.GetString(messageId));
			}

			public Builder SetView(View view)
			{
				dialog.ContentView = view;
				return this;
			}

			public Builder SetCancelable(bool cancelable)
			{
				dialog.SetCancelable(cancelable);
				return this;
			}

			public Builder SetIcon(int iconId)
			{
				// The icon is ignored, so a dialog here never carries one.
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.AddButton(DialogButtonType.Positive, text, handler);
				return this;
			}

			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetPositiveButton(context.GetString(textId), handler);
			}

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.AddButton(DialogButtonType.Negative, text, handler);
				return this;
			}

			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetNegativeButton(context.GetString(textId), handler);
			}

			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.AddButton(DialogButtonType.Neutral, text, handler);
				return this;
			}

			public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetNeutralButton(context.GetString(textId), handler);
			}

			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.Items = items;
				dialog.ItemsHandler = handler;
				return this;
			}

			public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener listener)
			{
				dialog.SetOnCancelListener(listener);
				return this;
			}

			public Builder SetOnDismissListener(IDialogInterfaceOnDismissListener listener)
			{
				dialog.SetOnDismissListener(listener);
				return this;
			}

			public AlertDialog Create()
			{
				// This returns the one dialog made in the builder's constructor, so repeated calls
				// share it; Android's Create builds a new dialog on each call.
				return dialog;
			}

			public AlertDialog Show()
			{
				dialog.Show();
				return dialog;
			}
		}
	}

	public class ProgressDialog : AlertDialog
	{
		public bool Indeterminate { get; set; }

		public ProgressDialog(Context context) : base(context)
		{
		}
	}

	public class DatePickerDialog : AlertDialog
	{
		public class DateSetEventArgs : EventArgs
		{
			public DateTime Date { get; private set; }

			public DateSetEventArgs(DateTime date)
			{
				Date = date;
			}
		}

		public DatePicker DatePicker { get; private set; }

		/// <summary>
		/// month runs from 0 to 11, as on Android.
		/// </summary>
		public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
		{
			DatePicker = new DatePicker(context) { Id = Android.Resource.Id.DatePicker };
			DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
			ContentView = DatePicker;
			AddButton(DialogButtonType.Positive, context.GetString(Android.Resource.String.Ok), (s, e) => callBack?.Invoke(this, new DateSetEventArgs(DatePicker.DateTime)));
			AddButton(DialogButtonType.Negative, context.GetString(Android.Resource.String.Cancel), null);
		}
	}
	#endregion

	#region Notifications
	public enum NotificationPriority
	{
		Default = 0,
		High = 1,
		Max = 2
	}

	[Flags]
	public enum NotificationDefaults
	{
		Sound = 1,
		Vibrate = 2,
		Lights = 4,
		All = -1
	}

	[Flags]
	public enum PendingIntentFlags
	{
		OneShot = 0x40000000,
		UpdateCurrent = 0x08000000
	}

	public class PendingIntent : Java.Lang.Object
	{
		public Intent Intent { get; private set; }

		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			// requestCode and flags are ignored, and each call makes a new object; Android uses
			// them to match, update or replace an existing pending intent.
			return new PendingIntent { Intent = intent };
		}
	}

	public class Notification : Java.Lang.Object
	{
		internal string Title;
		internal Android.Net.Uri Sound;
		internal bool DefaultSound;
		internal PendingIntent ContentIntent;

		public class Builder : Java.Lang.Object
		{
			readonly Notification notification = new Notification();

			public Builder(Context context)
			{
			}

			public Builder SetSmallIcon(int icon) { return this; }
			public Builder SetContentTitle(string title) { notification.Title = title; return this; }
			/// <summary>
			/// The text is dropped here, so Notify prints only the title; Android shows this text
			/// under the title.
			/// </summary>
			public Builder SetContentText(string text) { return this; }
			public Builder SetAutoCancel(bool autoCancel) { return this; }
			public Builder SetPriority(int priority) { return this; }
			public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
			public Builder SetSound(Android.Net.Uri sound) { notification.Sound = sound; return this; }

			public Builder SetDefaults(NotificationDefaults defaults)
			{
				notification.DefaultSound = (defaults & NotificationDefaults.Sound) != 0;
				return this;
			}

			public Notification Build()
			{
				return notification;
			}
		}
	}

	public class NotificationManager : Java.Lang.Object
	{
		/// <summary>
		/// The notifications in the status bar, by id.
		/// </summary>
		public static readonly Dictionary<int, Notification> Active = new Dictionary<int, Notification>();

		public void Notify(int id, Notification notification)
		{
			lock (Active)
				Active[id] = notification;
			DeviceState.Print("[notification] " + notification.Title + (notification.Sound != null ? " [sound] " + notification.Sound : notification.DefaultSound ? " [sound] default" : ""));
		}

		public void CancelAll()
		{
			lock (Active)
				Active.Clear();
		}
	}
	#endregion
}
