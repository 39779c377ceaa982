// Stand-in for Android.Widget: each widget keeps its state (text, checked, adapter, listeners) and raises its events when the device acts on it.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.StandIn;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public enum ToastLength
	{
		Short = 0,
		Long = 1
	}

	public class Toast : Java.Lang.Object
	{
		/// <summary>
		/// The toasts shown so far, oldest first.
		/// </summary>
		public static readonly List<string> Shown = new List<string>();

		readonly string text;

		Toast(string text)
		{
			this.text = text;
		}

		public static Toast MakeText(Context context, string text, ToastLength duration)
		{
			return new Toast(text);
		}

		public static Toast MakeText(Context context, int resId, ToastLength duration)
		{
			return new Toast(context.GetString(resId));
		}

		public void Show()
		{
			// Unlike Android, which draws the toast on screen for a set time, this stub only
			// records the text in Shown and prints it; the duration given to MakeText is ignored.
			lock (Shown)
				Shown.Add(text);
			DeviceState.Print("[toast] " + text);
		}
	}

	#region Layouts
	public class FrameLayout : ViewGroup
	{
		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public GravityFlags Gravity;

			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height)
			{
				Gravity = gravity;
			}
		}

		public FrameLayout(Context context) : base(context)
		{
		}

		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public FrameLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public enum Orientation
	{
		Horizontal = 0,
		Vertical = 1
	}

	public class LinearLayout : ViewGroup
	{
		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public GravityFlags Gravity;
			public float Weight;

			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			public LayoutParams(int width, int height, float weight) : base(width, height)
			{
				Weight = weight;
			}
		}

		public Orientation Orientation { get; set; }

		public LinearLayout(Context context) : base(context)
		{
		}

		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Orientation = Attribute(attrs, "orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
		}

		public LinearLayout(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs)
		{
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			/// <summary>
			/// Both AddRule overloads are empty here, so no rule is stored and children keep no
			/// relative position, unlike Android, where the rules decide placement.
			/// </summary>
			public void AddRule(LayoutRules verb)
			{
			}

			public void AddRule(LayoutRules verb, int anchor)
			{
			}
		}

		public RelativeLayout(Context context) : base(context)
		{
		}

		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public RelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public enum LayoutRules
	{
		AlignParentBottom = 12,
		AlignParentTop = 10,
		CenterInParent = 13,
		Below = 3,
		Above = 2
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context)
		{
		}

		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ScrollView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			// This stub never intercepts touches, claims every touch in OnTouchEvent, ignores
			// ScrollTo, and has FullScroll report true without scrolling, where Android moves the
			// content.
			return false;
		}

		public override bool OnTouchEvent(MotionEvent e)
		{
			return true;
		}

		public void ScrollTo(int x, int y)
		{
		}

		public bool FullScroll(FocusSearchDirection direction)
		{
			return true;
		}
	}

	public enum FocusSearchDirection
	{
		Up = 33,
		Down = 130
	}
	#endregion

	#region Text
	public class TextView : View
	{
		string text;
		public Android.Graphics.Color? TextColor { get; private set; }
		public Android.Graphics.TypefaceStyle TypefaceStyle { get; private set; }
		public Android.Graphics.PaintFlags PaintFlags { get; set; }
		public GravityFlags Gravity { get; set; }
		public string Hint { get; set; }
		public InputTypes InputType { get; set; }
		public int CompoundDrawableLeft { get; private set; }

		public event EventHandler<TextChangedEventArgs> TextChanged;
		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

		public TextView(Context context) : base(context)
		{
		}

		public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			text = AppResources.ResolveText(Attribute(attrs, "text"));
			Hint = AppResources.ResolveText(Attribute(attrs, "hint"));
		}

		public TextView(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs)
		{
		}

		public virtual string Text
		{
			get { return text ?? ""; }
			set
			{
				// As on Android, setting the text tells the watchers even when it is the same.
				string before = Text;
				text = value;
				TextChanged?.Invoke(this, new TextChangedEventArgs(Text, 0, before.Length, Text.Length));
				AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
			}
		}

		public ICharSequence TextFormatted
		{
			get { return Java.Lang.CharSequenceExtensions.AsCharSequence(new Java.Lang.String(Text)); }
			set { Text = value?.ToString(); }
		}

		public void SetText(string value, BufferType type)
		{
			Text = value;
		}

		public void SetText(int resId)
		{
			Text = Context.GetString(resId);
		}

		public int Length()
		{
			return Text.Length;
		}

		public void SetTextColor(Android.Graphics.Color color)
		{
			TextColor = color;
		}

		public void SetTypeface(Android.Graphics.Typeface typeface, Android.Graphics.TypefaceStyle style)
		{
			// Only the style is kept; the typeface argument is ignored, unlike Android, which
			// applies it.
			TypefaceStyle = style;
		}

		/// <summary>
		/// SetSingleLine and SetAllCaps are empty here, so the text and its display do not change,
		/// unlike on Android.
		/// </summary>
		public void SetSingleLine(bool singleLine)
		{
		}

		public void SetAllCaps(bool allCaps)
		{
		}

		public void SetCompoundDrawablesWithIntrinsicBounds(int left, int top, int right, int bottom)
		{
			// Only the left drawable is kept; top, right and bottom are dropped.
			CompoundDrawableLeft = left;
		}

		public enum BufferType
		{
			Normal = 0,
			Spannable = 1
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context)
		{
			Focusable = true;
		}

		public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Focusable = Attribute(attrs, "focusable") != "false";
		}

		public EditText(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs)
		{
		}

		public int SelectionStart { get; private set; }

		public void SetSelection(int index)
		{
			// Any index is stored, with no range check, unlike Android, which throws
			// IndexOutOfBoundsException when the index is beyond the text.
			SelectionStart = index;
		}

		public bool LongClickable { get; set; } = true;
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context)
		{
		}

		public Button(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public Button(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public class CompoundButton : Button
	{
		bool isChecked;

		public class CheckedChangeEventArgs : EventArgs
		{
			public bool IsChecked { get; private set; }

			public CheckedChangeEventArgs(bool isChecked)
			{
				IsChecked = isChecked;
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public CompoundButton(Context context) : base(context)
		{
		}

		public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			isChecked = Attribute(attrs, "checked") == "true";
		}

		public CompoundButton(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs)
		{
		}

		public bool Checked
		{
			get { return isChecked; }
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public void Toggle()
		{
			Checked = !Checked;
		}

		/// <summary>
		/// A tap toggles the button, then runs its click listener, as on Android.
		/// </summary>
		public override bool PerformClick()
		{
			Toggle();
			CallClickListener();
			return true;
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context)
		{
		}

		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	/// <summary>
	/// Keeps one of its radio buttons checked: checking one unchecks the others.
	/// </summary>
	public class RadioGroup : LinearLayout
	{
		public RadioGroup(Context context) : base(context)
		{
		}

		public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public override void AddView(View child, int index)
		{
			base.AddView(child, index);
			if (child is RadioButton radio)
				radio.CheckedChange += (s, e) =>
				{
					if (!e.IsChecked)
						return;
					for (int i = 0; i < ChildCount; i++)
						if (GetChildAt(i) is RadioButton other && other != radio)
							other.Checked = false;
				};
		}
	}

	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context) : base(context)
		{
		}

		public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		/// <summary>
		/// A tap checks a radio button; it never unchecks it.
		/// </summary>
		public override bool PerformClick()
		{
			Checked = true;
			CallClickListener();
			return true;
		}
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context)
		{
		}

		public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
	#endregion

	#region Images and progress
	public class ImageView : View
	{
		public enum ScaleType
		{
			FitCenter,
			CenterCrop,
			CenterInside,
			FitXy
		}

		public int ImageResource { get; private set; }
		public Android.Graphics.Bitmap ImageBitmap { get; private set; }

		public ImageView(Context context) : base(context)
		{
		}

		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			ImageResource = AppResources.ResolveReference(Attribute(attrs, "src"));
		}

		public ImageView(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs)
		{
		}

		public void SetImageResource(int resId)
		{
			ImageResource = resId;
			ImageBitmap = null;
		}

		public void SetImageBitmap(Android.Graphics.Bitmap bitmap)
		{
			ImageBitmap = bitmap;
			ImageResource = 0;
		}

		public void SetImageDrawable(Android.Graphics.Drawables.Drawable drawable)
		{
			// The drawable is ignored; only the resource is cleared. SetScaleType below is empty.
			ImageResource = 0;
		}

		public void SetScaleType(ScaleType scaleType)
		{
		}
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context)
		{
		}

		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class ProgressBar : View
	{
		public bool Indeterminate { get; set; } = true;

		public ProgressBar(Context context) : base(context)
		{
		}

		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ProgressBar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}
	#endregion

	#region Lists and adapters
	public interface IAdapter
	{
		int Count { get; }
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter
	{
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		internal event Action DataSetChanged;

		public abstract int Count { get; }

		public abstract View GetView(int position, View convertView, ViewGroup parent);

		/// <summary>
		/// Android's BaseAdapter leaves GetItemId abstract; this stub gives the position by
		/// default.
		/// </summary>
		public virtual long GetItemId(int position)
		{
			return position;
		}

		public void NotifyDataSetChanged()
		{
			DataSetChanged?.Invoke();
		}
	}

	public class ArrayAdapter<T> : BaseAdapter
	{
		readonly IList<T> objects;

		public Context Context { get; private set; }

		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
		{
			Context = context;
			this.objects = objects;
		}

		public override int Count
		{
			get { return objects?.Count ?? 0; }
		}

		public T GetItem(int position)
		{
			return objects[position];
		}

		public void Clear()
		{
			objects.Clear();
			NotifyDataSetChanged();
		}

		public void AddAll(ICollection<T> collection)
		{
			foreach (var item in collection)
				objects.Add(item);
			NotifyDataSetChanged();
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			// The resource id given to the constructor is ignored and convertView is never reused:
			// each call builds a new TextView, where Android inflates that resource.
			return new TextView(Context) { Text = objects[position]?.ToString() };
		}
	}

	public class AdapterView : ViewGroup
	{
		public class ItemClickEventArgs : EventArgs
		{
			public AdapterView Parent { get; private set; }
			public View View { get; private set; }
			public int Position { get; private set; }
			public long Id { get; private set; }

			public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;

		public AdapterView(Context context) : base(context)
		{
		}

		public AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public bool PerformItemClick(View view, int position, long id)
		{
			if (ItemClick == null)
				return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}
	}

	/// <summary>
	/// A list that asks its adapter for a row view for each position (headers first), as the
	/// device shows or taps them.
	/// </summary>
	public class ListView : AdapterView
	{
		readonly List<View> headers = new List<View>();
		IListAdapter adapter;

		public ListView(Context context) : base(context)
		{
		}

		public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ListView(Context context, IAttributeSet attrs, int defStyle) : this(context, attrs)
		{
		}

		public IListAdapter Adapter
		{
			get { return adapter; }
			set { adapter = value; }
		}

		public int HeaderViewsCount
		{
			get { return headers.Count; }
		}

		/// <summary>
		/// A header still held by another list fails as the phone's first layout of this one
		/// does.
		/// </summary>
		public void AddHeaderView(View v, Java.Lang.Object data, bool isSelectable)
		{
			if (v.Parent != null && v.Parent != this)
				throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			headers.Add(v);
			v.Parent = this;
		}

		/// <summary>
		/// The rows as a phone would show them now: the headers, then a fresh view from the
		/// adapter for each position.
		/// </summary>
		public IList<View> GetRows()
		{
			var rows = new List<View>(headers);
			int count = adapter?.Count ?? 0;
			for (int i = 0; i < count; i++)
				rows.Add(adapter.GetView(i, null, this));
			return rows;
		}

		public override View FindViewById(int id)
		{
			var found = base.FindViewById(id);
			if (found != null)
				return found;
			foreach (var header in headers)
			{
				found = header.FindViewById(id);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Empty here; the list does not scroll.
		/// </summary>
		public void SmoothScrollToPosition(int position)
		{
		}
	}
	#endregion

	#region Pickers and search
	public class DatePicker : FrameLayout
	{
		public DatePicker(Context context) : base(context)
		{
		}

		public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public DateTime DateTime { get; set; } = DateTime.Today;

		/// <summary>
		/// MinDate is stored but never checked, so UpdateDate accepts dates before it, where
		/// Android keeps the date within the bounds.
		/// </summary>
		public long MinDate { get; set; }

		/// <summary>
		/// month runs from 0 to 11.
		/// </summary>
		public void UpdateDate(int year, int month, int dayOfMonth)
		{
			DateTime = new DateTime(year, month + 1, dayOfMonth);
		}
	}

	public class TimePicker : FrameLayout
	{
		Java.Lang.Integer hour = new Java.Lang.Integer(DateTime.Now.Hour);
		Java.Lang.Integer minute = new Java.Lang.Integer(DateTime.Now.Minute);

		public class TimeChangedEventArgs : EventArgs
		{
			public int HourOfDay { get; private set; }
			public int Minute { get; private set; }

			public TimeChangedEventArgs(int hourOfDay, int minute)
			{
				HourOfDay = hourOfDay;
				Minute = minute;
			}
		}

		public event EventHandler<TimeChangedEventArgs> TimeChanged;

		public TimePicker(Context context) : base(context)
		{
		}

		public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public Java.Lang.Integer CurrentHour
		{
			get { return hour; }
			set
			{
				hour = value;
				TimeChanged?.Invoke(this, new TimeChangedEventArgs(hour, minute));
			}
		}

		public Java.Lang.Integer CurrentMinute
		{
			get { return minute; }
			set
			{
				minute = value;
				TimeChanged?.Invoke(this, new TimeChangedEventArgs(hour, minute));
			}
		}

		public bool Is24HourView { get; private set; }

		public void SetIs24HourView(Java.Lang.Boolean is24HourView)
		{
			Is24HourView = is24HourView;
		}
	}

	public class SearchView : LinearLayout
	{
		public class QueryTextChangeEventArgs : EventArgs
		{
			public string NewText { get; private set; }
			public bool Handled { get; set; }

			public QueryTextChangeEventArgs(bool handled, string newText)
			{
				Handled = handled;
				NewText = newText;
			}
		}

		public class QueryTextSubmitEventArgs : EventArgs
		{
			public string Query { get; private set; }
			public bool Handled { get; set; }

			public QueryTextSubmitEventArgs(bool handled, string query)
			{
				Handled = handled;
				Query = query;
			}
		}

		string query = "";

		public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
		public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

		public SearchView(Context context) : base(context)
		{
		}

		public SearchView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public string Query
		{
			get { return query; }
		}

		public string QueryHint { get; set; }

		public void SetQuery(string value, bool submit)
		{
			query = value ?? "";
			QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(false, query));
			if (submit)
				QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(false, query));
		}

		/// <summary>
		/// Empty here; the view's iconified state does not change.
		/// </summary>
		public void SetIconifiedByDefault(bool iconified)
		{
		}
	}
	#endregion
}
