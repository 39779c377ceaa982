// Stand-in for Android.Views (and .InputMethods): views keep their state and raise their events; layouts are inflated from the app's Resources/layout XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.StandIn;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8
	}

	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0,
		Top = 48,
		Bottom = 80,
		Left = 3,
		Right = 5,
		CenterVertical = 16,
		CenterHorizontal = 1,
		Center = 17,
		Start = 8388611,
		End = 8388613
	}

	public enum TextAlignment
	{
		Inherit = 0,
		Gravity = 1,
		TextStart = 2,
		TextEnd = 3,
		Center = 4
	}

	public static class WindowManagerLayoutParams
	{
		public const int MatchParent = -1;
		public const int WrapContent = -2;
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 128
	}

	[Flags]
	public enum SoftInput
	{
		StateUnspecified = 0,
		StateHidden = 2,
		StateVisible = 4,
		AdjustResize = 16,
		AdjustPan = 32
	}

	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		Move = 2,
		Cancel = 3
	}

	public class MotionEvent : Java.Lang.Object
	{
		public MotionEventActions Action { get; set; }
		public float RawX { get; set; }
		public float RawY { get; set; }
	}

	public interface IViewParent
	{
	}

	public class ViewPropertyAnimator : Java.Lang.Object
	{
		readonly View view;

		internal ViewPropertyAnimator(View view)
		{
			this.view = view;
		}

		/// <summary>
		/// Each call sets the property at once, and SetDuration and Start do nothing, where Android
		/// animates the change over the duration once started.
		/// </summary>
		public ViewPropertyAnimator TranslationY(float value) { view.TranslationY = value; return this; }
		public ViewPropertyAnimator TranslationX(float value) { view.TranslationX = value; return this; }
		public ViewPropertyAnimator Alpha(float value) { view.Alpha = value; return this; }
		public ViewPropertyAnimator Y(float value) { view.SetY(value); return this; }
		public ViewPropertyAnimator SetDuration(long duration) { return this; }
		public void Start() { }
	}

	public class View : Java.Lang.Object
	{
		public interface IOnClickListener
		{
			void OnClick(View v);
		}

		public interface IOnTouchListener
		{
			bool OnTouch(View v, MotionEvent e);
		}

		internal class ClickListener : Java.Lang.Object, IOnClickListener
		{
			readonly Action<View> action;

			public ClickListener(Action<View> action)
			{
				this.action = action;
			}

			public void OnClick(View v)
			{
				action(v);
			}
		}

		public class FocusChangeEventArgs : EventArgs
		{
			public bool HasFocus { get; private set; }

			public FocusChangeEventArgs(bool hasFocus)
			{
				HasFocus = hasFocus;
			}
		}

		public class TouchEventArgs : EventArgs
		{
			public MotionEvent Event { get; private set; }
			public bool Handled { get; set; }

			public TouchEventArgs(bool handled, MotionEvent e)
			{
				Handled = handled;
				Event = e;
			}
		}

		IOnClickListener clickListener;
		ClickListener clickEvents;
		EventHandler click;
		ViewStates visibility;
		bool focused;

		public Context Context { get; private set; }
		public int Id { get; set; }
		public Java.Lang.Object Tag { get; set; }
		public IViewParent Parent { get; internal set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Clickable { get; set; }
		public bool Focusable { get; set; }
		public bool FocusableInTouchMode { get; set; }
		public bool Selected { get; set; }
		public float Alpha { get; set; } = 1;
		public float TranslationX { get; set; }
		public float TranslationY { get; set; }
		/// <summary>
		/// A view is laid out once it is in a window: it then has the screen's size (there is no
		/// layout engine here).
		/// </summary>
		public int Width
		{
			get { return IsAttachedToWindow ? Resources.DisplayMetrics.WidthPixels : 0; }
		}

		public int Height
		{
			get { return IsAttachedToWindow ? Resources.DisplayMetrics.HeightPixels : 0; }
		}
		public int BackgroundResource { get; private set; }
		public Android.Graphics.Drawables.Drawable Background { get; set; }
		public float Y { get; private set; }

		public event EventHandler<FocusChangeEventArgs> FocusChange;
		public event EventHandler<TouchEventArgs> Touch;

		public View(Context context)
		{
			Context = context;
		}

		public View(Context context, IAttributeSet attrs) : this(context)
		{
			if (attrs == null)
				return;
			string id = Attribute(attrs, "id");
			if (id != null)
				Id = AppResources.ResolveReference(id);
			string visibilityValue = Attribute(attrs, "visibility");
			if (visibilityValue == "gone")
				visibility = ViewStates.Gone;
			else if (visibilityValue == "invisible")
				visibility = ViewStates.Invisible;
			if (Attribute(attrs, "enabled") == "false")
				Enabled = false;
			if (Attribute(attrs, "clickable") == "true")
				Clickable = true;
			if (Attribute(attrs, "focusable") == "false")
				Focusable = false;
		}

		public View(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs)
		{
		}

		protected static string Attribute(IAttributeSet attrs, string name)
		{
			return attrs?.GetAttributeValue("http://schemas.android.com/apk/res/android", name);
		}

		public virtual ViewStates Visibility
		{
			get { return visibility; }
			set { visibility = value; }
		}

		public Android.Content.Res.Resources Resources
		{
			get { return Context.Resources; }
		}

		public IBinderToken WindowToken
		{
			// Gives a new token object on each call, where Android gives the same window token for
			// as long as the view stays attached.
			get { return IsAttachedToWindow ? new IBinderToken() : null; }
		}

		public class IBinderToken : Java.Lang.Object, Android.OS.IBinder
		{
		}

		public bool IsAttachedToWindow
		{
			get { return RootView is Window.DecorViewGroup; }
		}

		public View RootView
		{
			get
			{
				View view = this;
				while (view.Parent is View parent)
					view = parent;
				return view;
			}
		}

		/// <summary>
		/// True when this view and all its parents are visible.
		/// </summary>
		public bool IsShown
		{
			get
			{
				// A view whose top parent is not a window still counts as shown here when all are
				// visible, whereas Android returns false for a view that is not attached.
				for (View view = this; view != null; view = view.Parent as View)
					if (view.Visibility != ViewStates.Visible || (view.Parent is ViewGroup parent && !parent.ShowsChild(view)))
						return false;
				return true;
			}
		}

		public bool IsFocused
		{
			get { return focused; }
		}

		public virtual bool HasFocus
		{
			get { return focused; }
		}

		#region Click
		public event EventHandler Click
		{
			add
			{
				if (clickEvents == null)
					clickEvents = new ClickListener(v => click?.Invoke(v, EventArgs.Empty));
				click += value;
				clickListener = clickEvents;
				Clickable = true;
			}
			remove
			{
				click -= value;
			}
		}

		public void SetOnClickListener(IOnClickListener listener)
		{
			clickListener = listener;
			if (listener != null)
				Clickable = true;
		}

		public void SetOnTouchListener(IOnTouchListener listener)
		{
			// Each call adds one more handler, so earlier listeners keep running, where Android
			// replaces the previous touch listener.
			Touch += (s, e) => e.Handled = listener.OnTouch(this, e.Event);
		}

		public bool HasOnClickListeners
		{
			get { return clickListener != null; }
		}

		public virtual bool PerformClick()
		{
			return CallClickListener();
		}

		protected bool CallClickListener()
		{
			if (clickListener == null)
				return false;
			clickListener.OnClick(this);
			return true;
		}

		public bool CallOnClick()
		{
			return PerformClick();
		}

		public virtual bool OnTouchEvent(MotionEvent e)
		{
			// Android's default returns true for a clickable view and performs the click when the
			// finger lifts; here touches never click, so a click comes only from PerformClick.
			return false;
		}

		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			// Touch handlers run even when the view is disabled, whereas Android calls the touch
			// listener only for an enabled view.
			if (Touch != null)
			{
				var args = new TouchEventArgs(false, e);
				Touch(this, args);
				if (args.Handled)
					return true;
			}
			return OnTouchEvent(e);
		}
		#endregion

		#region Focus
		public bool RequestFocus()
		{
			// Focus is taken whatever the view's focusability, visibility or enabled state, and
			// the result is always true; Android refuses and returns false for a view that cannot
			// take focus.
			var old = RootView.FindFocus();
			if (old == this)
				return true;
			old?.SetFocused(false);
			SetFocused(true);
			return true;
		}

		public bool RequestFocusFromTouch()
		{
			return RequestFocus();
		}

		public void ClearFocus()
		{
			if (focused)
				SetFocused(false);
		}

		internal void SetFocused(bool value)
		{
			focused = value;
			FocusChange?.Invoke(this, new FocusChangeEventArgs(value));
		}

		public virtual View FindFocus()
		{
			return focused ? this : null;
		}
		#endregion

		public virtual View FindViewById(int id)
		{
			return Id == id && id != 0 ? this : null;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public bool Post(Action action)
		{
			UiThread.Post(action);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			UiThread.PostDelayed(action, delayMillis);
			return true;
		}

		public void SetBackgroundColor(Android.Graphics.Color color)
		{
		}

		public void SetBackgroundResource(int resid)
		{
			BackgroundResource = resid;
		}

		public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable background)
		{
			Background = background;
		}

		public void SetPadding(int left, int top, int right, int bottom)
		{
		}

		/// <summary>
		/// Stores Y apart from the translation, and GetY adds both, where Android's setY sets
		/// TranslationY to y minus the view's top.
		/// </summary>
		public void SetY(float y)
		{
			Y = y;
		}

		public float GetX()
		{
			return TranslationX;
		}

		public float GetY()
		{
			return Y + TranslationY;
		}

		public TextAlignment TextAlignment { get; set; }

		public void SetMinimumHeight(int minHeight)
		{
		}

		public ViewPropertyAnimator Animate()
		{
			return new ViewPropertyAnimator(this);
		}

		public void Invalidate()
		{
		}

		public void RequestLayout()
		{
		}

		protected virtual void OnFinishInflate()
		{
		}

		internal void FinishInflate()
		{
			OnFinishInflate();
		}
	}

	public class ViewGroup : View, IViewParent
	{
		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public int Width;
			public int Height;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}
		}

		public class MarginLayoutParams : LayoutParams
		{
			public int LeftMargin;
			public int TopMargin;
			public int RightMargin;
			public int BottomMargin;

			public MarginLayoutParams(int width, int height) : base(width, height)
			{
			}

			public void SetMargins(int left, int top, int right, int bottom)
			{
				LeftMargin = left;
				TopMargin = top;
				RightMargin = right;
				BottomMargin = bottom;
			}
		}

		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context)
		{
		}

		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ViewGroup(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public int ChildCount
		{
			get { return children.Count; }
		}

		public View GetChildAt(int index)
		{
			return index >= 0 && index < children.Count ? children[index] : null;
		}

		public int IndexOfChild(View child)
		{
			return children.IndexOf(child);
		}

		public virtual void AddView(View child)
		{
			AddView(child, -1);
		}

		public virtual void AddView(View child, int index)
		{
			if (child.Parent != null)
				throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			child.Parent = this;
			if (index < 0 || index > children.Count)
				children.Add(child);
			else
				children.Insert(index, child);
		}

		public void AddView(View child, LayoutParams layoutParams)
		{
			child.LayoutParameters = layoutParams;
			AddView(child);
		}

		public void AddView(View child, int width, int height)
		{
			child.LayoutParameters = new LayoutParams(width, height);
			AddView(child);
		}

		public virtual void RemoveView(View view)
		{
			if (children.Remove(view))
				view.Parent = null;
		}

		public void RemoveViewAt(int index)
		{
			RemoveView(children[index]);
		}

		public virtual void RemoveAllViews()
		{
			foreach (var child in children.ToList())
				RemoveView(child);
		}

		public override View FindViewById(int id)
		{
			if (id != 0 && Id == id)
				return this;
			foreach (var child in children.ToList())
			{
				var found = child.FindViewById(id);
				if (found != null)
					return found;
			}
			return null;
		}

		public override View FindFocus()
		{
			if (IsFocused)
				return this;
			foreach (var child in children.ToList())
			{
				var found = child.FindFocus();
				if (found != null)
					return found;
			}
			return null;
		}

		public virtual bool OnInterceptTouchEvent(MotionEvent ev)
		{
			return false;
		}

		/// <summary>
		/// Whether a child is on screen: a layout that slides some children away (a closed
		/// drawer) says no for them.
		/// </summary>
		public virtual bool ShowsChild(View child)
		{
			return true;
		}
	}

	public class Window : Java.Lang.Object
	{
		/// <summary>
		/// The root of an activity's views: what SetContentView puts on screen.
		/// </summary>
		public class DecorViewGroup : Android.Widget.FrameLayout
		{
			internal DecorViewGroup(Context context) : base(context)
			{
			}
		}

		public View DecorView { get; private set; }
		internal ViewGroup Content { get; private set; }
		public WindowManagerFlags Flags { get; private set; }
		public SoftInput SoftInputMode { get; private set; }

		internal Window(Android.App.Activity activity)
		{
			Content = new DecorViewGroup(activity) { Id = Android.Resource.Id.Content };
			// The content frame is also the decor view, whereas on Android the content frame sits
			// inside a larger decor view.
			DecorView = Content;
		}

		internal void SetContentView(View view)
		{
			Content.RemoveAllViews();
			Content.AddView(view);
		}

		public void AddFlags(WindowManagerFlags flags)
		{
			Flags |= flags;
		}

		public void ClearFlags(WindowManagerFlags flags)
		{
			Flags &= ~flags;
		}

		public void SetSoftInputMode(SoftInput mode)
		{
			SoftInputMode = mode;
		}
	}

	#region Menus
	public interface IMenuItem
	{
		int ItemId { get; }
		string TitleFormatted { get; }
		bool IsVisible { get; }
		IMenuItem SetVisible(bool visible);
		IMenuItem SetEnabled(bool enabled);
		IMenuItem SetTitle(string title);
	}

	public interface IMenu
	{
		int Size();
		IMenuItem GetItem(int index);
		IMenuItem FindItem(int id);
		IMenuItem Add(int groupId, int itemId, int order, string title);
		void Clear();
	}

	public class MenuItem : Java.Lang.Object, IMenuItem
	{
		public int ItemId { get; internal set; }
		public string TitleFormatted { get; internal set; }
		public bool IsVisible { get; private set; } = true;
		public bool IsEnabled { get; private set; } = true;

		public IMenuItem SetVisible(bool visible)
		{
			IsVisible = visible;
			return this;
		}

		public IMenuItem SetEnabled(bool enabled)
		{
			IsEnabled = enabled;
			return this;
		}

		public IMenuItem SetTitle(string title)
		{
			TitleFormatted = title;
			return this;
		}
	}

	public class Menu : Java.Lang.Object, IMenu
	{
		readonly List<MenuItem> items = new List<MenuItem>();

		internal Menu(Context context)
		{
		}

		public int Size()
		{
			return items.Count;
		}

		public IMenuItem GetItem(int index)
		{
			return items[index];
		}

		public IMenuItem FindItem(int id)
		{
			return items.FirstOrDefault(i => i.ItemId == id);
		}

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			// Group and order are ignored and items keep the order they were added, where Android
			// sorts items by their order.
			var item = new MenuItem { ItemId = itemId, TitleFormatted = title };
			items.Add(item);
			return item;
		}

		public void Clear()
		{
			items.Clear();
		}
	}

	public class MenuInflater : Java.Lang.Object
	{
		readonly Context context;

		public MenuInflater(Context context)
		{
			this.context = context;
		}

		public void Inflate(int menuRes, IMenu menu)
		{
			var ns = XNamespace.Get("http://schemas.android.com/apk/res/android");
			// Only id, title and visible are read, and items of nested menus land in the same flat
			// menu, where Android builds submenus and reads icons, show-as-action and other item
			// attributes.
			foreach (var element in AppResources.LoadXml("menu", menuRes).Descendants("item"))
			{
				int id = AppResources.ResolveReference((string)element.Attribute(ns + "id"));
				var item = menu.Add(0, id, 0, AppResources.ResolveText((string)element.Attribute(ns + "title")));
				if ((string)element.Attribute(ns + "visible") == "false")
					item.SetVisible(false);
			}
		}
	}
	#endregion

	#region Inflation
	/// <summary>
	/// The attributes of one layout element, as written in the XML.
	/// </summary>
	internal class XmlAttributeSet : IAttributeSet
	{
		readonly List<XAttribute> attributes;
		readonly XElement element;

		public XmlAttributeSet(XElement element)
		{
			this.element = element;
			attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();
		}

		public int AttributeCount
		{
			get { return attributes.Count; }
		}

		public string GetAttributeName(int index)
		{
			var attribute = attributes[index];
			string prefix = attribute.Name.Namespace == XNamespace.None ? null : element.GetPrefixOfNamespace(attribute.Name.Namespace);
			return prefix == null ? attribute.Name.LocalName : prefix + ":" + attribute.Name.LocalName;
		}

		public string GetAttributeValue(int index)
		{
			return attributes[index].Value;
		}

		public string GetAttributeValue(string namespaceUri, string name)
		{
			var attribute = attributes.FirstOrDefault(a => a.Name.LocalName == name && (namespaceUri == null || a.Name.NamespaceName == namespaceUri));
			return attribute?.Value;
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		static Dictionary<string, Type> types;
		const string AndroidNs = "http://schemas.android.com/apk/res/android";

		public Context Context { get; private set; }

		/// <summary>
		/// The fragment whose view this inflater makes: a &lt;fragment&gt; tag then becomes
		/// one of its child fragments.
		/// </summary>
		internal Android.App.Fragment Owner;

		public LayoutInflater(Context context)
		{
			Context = context;
		}

		public static LayoutInflater From(Context context)
		{
			return new LayoutInflater(context);
		}

		public View Inflate(int resource, ViewGroup root)
		{
			return Inflate(resource, root, root != null);
		}

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var element = AppResources.LoadXml("layout", resource).Root;
			if (element.Name.LocalName == "merge")
			{
				if (root == null || !attachToRoot)
					throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
				InflateChildren(element, root);
				return root;
			}
			var view = CreateView(element, root);
			if (view is ViewGroup group)
				InflateChildren(element, group);
			view.FinishInflate();
			if (root != null && attachToRoot)
			{
				root.AddView(view);
				return root;
			}
			return view;
		}

		void InflateChildren(XElement parent, ViewGroup group)
		{
			// An include tag fails here as an unknown class, unlike Android's inflater, which
			// inserts the named layout in its place.
			foreach (var element in parent.Elements())
			{
				var view = CreateView(element, group);
				if (view == null)
					continue;
				if (view is ViewGroup childGroup && element.Name.LocalName != "fragment")
					InflateChildren(element, childGroup);
				if (element.Name.LocalName != "fragment")
					view.FinishInflate();
				if (view.Parent == null)
					group.AddView(view);
			}
		}

		View CreateView(XElement element, ViewGroup parent)
		{
			var attrs = new XmlAttributeSet(element);
			string name = element.Name.LocalName;
			if (name == "fragment")
			{
				string className = (string)element.Attribute("class") ?? attrs.GetAttributeValue(AndroidNs, "name");
				var type = ResolveType(className) ?? throw new InflateException("Binary XML file: Error inflating class fragment " + className);
				int id = AppResources.ResolveReference(attrs.GetAttributeValue(AndroidNs, "id"));
				var manager = Owner != null ? Owner.ChildFragmentManager : (Context as Android.App.Activity)?.FragmentManager;
				var fragment = (Android.App.Fragment)Activator.CreateInstance(type);
				var view = manager.AddFromLayout(fragment, id, attrs.GetAttributeValue(AndroidNs, "tag"), attrs, parent);
				if (view == null)
					throw new InvalidOperationException("Fragment " + className + " did not create a view.");
				if (id != 0)
					view.Id = id;
				return view;
			}
			var viewType = ResolveType(name.Contains('.') ? name : "android.widget." + name) ?? ResolveType("android.views." + name)
				?? throw new InflateException("Binary XML file: Error inflating class " + name);
			try
			{
				var withAttrs = viewType.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
				if (withAttrs != null)
					return (View)withAttrs.Invoke(new object[] { Context, attrs });
				// Android's inflater requires the constructor taking attributes; here a view
				// without it is made from the context alone and given only its id.
				var view = (View)Activator.CreateInstance(viewType, Context);
				view.Id = AppResources.ResolveReference(attrs.GetAttributeValue(AndroidNs, "id"));
				return view;
			}
			catch (TargetInvocationException e)
			{
				throw new InflateException("Binary XML file: Error inflating class " + name + ": " + e.InnerException.Message, e.InnerException);
			}
		}

		static Type ResolveType(string name)
		{
			if (types == null)
			{
				var map = new Dictionary<string, Type>();
				foreach (var assembly in new[] { typeof(View).Assembly, AppResources.AppAssembly })
				{
					if (assembly == null)
						continue;
					foreach (var type in assembly.GetTypes())
						if (type.FullName != null && (typeof(View).IsAssignableFrom(type) || typeof(Android.App.Fragment).IsAssignableFrom(type)))
							map[type.FullName.ToLowerInvariant()] = type;
				}
				types = map;
			}
			return name != null && types.TryGetValue(name.ToLowerInvariant(), out Type found) ? found : null;
		}
	}

	public class InflateException : Exception
	{
		public InflateException(string message) : base(message)
		{
		}

		public InflateException(string message, Exception inner) : base(message, inner)
		{
		}
	}
	#endregion
}

namespace Android.Views.InputMethods
{
	public enum ShowFlags
	{
		Implicit = 1,
		Forced = 2
	}

	public enum HideSoftInputFlags
	{
		None = 0,
		ImplicitOnly = 1
	}

	/// <summary>
	/// The soft keyboard: whether it is up, as the app asks for it.
	/// </summary>
	public class InputMethodManager : Java.Lang.Object
	{
		public bool KeyboardShown { get; private set; }

		public bool ShowSoftInput(View view, ShowFlags flags)
		{
			KeyboardShown = true;
			return true;
		}

		public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
		{
			// The token and flags are ignored and the keyboard always counts as hidden, whereas
			// ImplicitOnly on Android leaves up a keyboard that was shown explicitly.
			KeyboardShown = false;
			return true;
		}

		public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, int flags)
		{
			return HideSoftInputFromWindow(windowToken, (HideSoftInputFlags)flags);
		}
	}
}
