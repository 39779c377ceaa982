// Stand-in for the Android support libraries (v4 fragments, ViewPager, DrawerLayout; v7 AppCompatActivity, CardView, ActionBarDrawerToggle).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.App
{
	/// <summary>
	/// A support fragment: here only the pages of a FragmentStatePagerAdapter, created with
	/// their view by the ViewPager.
	/// </summary>
	public class Fragment : Java.Lang.Object
	{
		public Android.App.Activity Activity { get; internal set; }
		public Android.Views.View View { get; internal set; }

		public virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return null;
		}

		public virtual void OnDestroyView()
		{
		}

		public string GetString(int resId)
		{
			return Activity.GetString(resId);
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal readonly Android.App.Activity Host;

		internal FragmentManager(Android.App.Activity host)
		{
			Host = host;
		}
	}

	public class FragmentActivity : Android.App.Activity
	{
		FragmentManager supportFragmentManager;

		public FragmentManager SupportFragmentManager
		{
			get { return supportFragmentManager ?? (supportFragmentManager = new FragmentManager(this)); }
		}
	}

	public abstract class FragmentStatePagerAdapter : Android.Support.V4.View.PagerAdapter
	{
		internal readonly FragmentManager Manager;

		protected FragmentStatePagerAdapter(FragmentManager fm)
		{
			Manager = fm;
		}

		public abstract Fragment GetItem(int position);

		internal override Android.Views.View CreatePage(ViewGroup container, int position)
		{
			// Every page is made at once, its fragment given a null bundle and its view kept,
			// where the support ViewPager builds only the pages near the current one through
			// fragment transactions and restores their saved state.
			var fragment = GetItem(position);
			fragment.Activity = Manager.Host;
			fragment.OnCreate(null);
			fragment.View = fragment.OnCreateView(new LayoutInflater(Manager.Host), container, null);
			return fragment.View;
		}
	}
}

namespace Android.Support.V4.View
{
	public abstract class PagerAdapter : Java.Lang.Object
	{
		internal event Action DataSetChanged;

		public abstract int Count { get; }

		internal abstract Android.Views.View CreatePage(ViewGroup container, int position);

		public void NotifyDataSetChanged()
		{
			DataSetChanged?.Invoke();
		}
	}

	/// <summary>
	/// Pages side by side, one shown at a time: each page's view comes from the adapter when
	/// the adapter is set or changes.
	/// </summary>
	public class ViewPager : ViewGroup
	{
		public class PageSelectedEventArgs : EventArgs
		{
			public int Position { get; private set; }

			public PageSelectedEventArgs(int position)
			{
				Position = position;
			}
		}

		PagerAdapter adapter;
		int currentItem;

		public event EventHandler<PageSelectedEventArgs> PageSelected;

		public ViewPager(Context context) : base(context)
		{
		}

		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public PagerAdapter Adapter
		{
			get { return adapter; }
			set
			{
				if (adapter != null)
					adapter.DataSetChanged -= Populate;
				adapter = value;
				currentItem = 0;
				if (adapter != null)
					adapter.DataSetChanged += Populate;
				Populate();
			}
		}

		void Populate()
		{
			RemoveAllViews();
			int count = adapter?.Count ?? 0;
			for (int i = 0; i < count; i++)
				AddView(adapter.CreatePage(this, i) ?? new Android.Views.View(Context));
			if (currentItem >= count)
				currentItem = Math.Max(0, count - 1);
			ShowCurrent();
		}

		void ShowCurrent()
		{
			for (int i = 0; i < ChildCount; i++)
				GetChildAt(i).Visibility = i == currentItem ? ViewStates.Visible : ViewStates.Gone;
		}

		public int CurrentItem
		{
			get { return currentItem; }
			set
			{
				int count = adapter?.Count ?? 0;
				int position = Math.Max(0, Math.Min(value, count - 1));
				if (count == 0 || position == currentItem)
					return;
				currentItem = position;
				ShowCurrent();
				PageSelected?.Invoke(this, new PageSelectedEventArgs(position));
			}
		}
	}
}

namespace Android.Support.V4.Widget
{
	public class DrawerLayout : ViewGroup
	{
		bool open;

		public DrawerLayout(Context context) : base(context)
		{
		}

		public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public bool IsDrawerOpen(Android.Views.View drawerView)
		{
			// One flag serves every drawer and the argument is ignored, unlike DrawerLayout, which
			// tracks each drawer on its own.
			return open;
		}

		public void OpenDrawer(Android.Views.View drawerView)
		{
			open = true;
		}

		public void CloseDrawers()
		{
			open = false;
		}

		internal void Toggle()
		{
			open = !open;
		}

		/// <summary>
		/// The first child is the content; the others are drawers, on screen only when open.
		/// </summary>
		public override bool ShowsChild(Android.Views.View child)
		{
			return open || IndexOfChild(child) == 0;
		}
	}
}

namespace Android.Support.V7.App
{
	public class ActionBar : Java.Lang.Object
	{
		public class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams(int gravity) : base(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
			{
			}
		}

		public Android.Views.View CustomView { get; private set; }
		public bool DisplayHomeAsUp { get; private set; }

		/// <summary>
		/// This and the other empty switches below change nothing here, where the real action bar
		/// shows or hides the title, custom view and home indicator.
		/// </summary>
		public void SetDisplayShowTitleEnabled(bool showTitle)
		{
		}

		public void SetDisplayShowCustomEnabled(bool showCustom)
		{
		}

		public void SetCustomView(Android.Views.View view, LayoutParams layoutParams)
		{
			CustomView = view;
		}

		public void SetDefaultDisplayHomeAsUpEnabled(bool enabled)
		{
		}

		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
		{
			DisplayHomeAsUp = showHomeAsUp;
		}

		public void SetHomeAsUpIndicator(int resId)
		{
		}
	}

	public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
	{
		ActionBar supportActionBar;

		public ActionBar SupportActionBar
		{
			get { return supportActionBar ?? (supportActionBar = new ActionBar()); }
		}
	}

	/// <summary>
	/// Opens and closes the drawer when the action bar's home button is pressed.
	/// </summary>
	public class ActionBarDrawerToggle : Java.Lang.Object
	{
		readonly Android.Support.V4.Widget.DrawerLayout drawerLayout;

		public ActionBarDrawerToggle(Android.App.Activity activity, Android.Support.V4.Widget.DrawerLayout drawerLayout, int openDrawerContentDescRes, int closeDrawerContentDescRes)
		{
			this.drawerLayout = drawerLayout;
		}

		public bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item?.ItemId != Android.Resource.Id.Home)
				return false;
			drawerLayout?.Toggle();
			return true;
		}

		/// <summary>
		/// Does nothing, where the support toggle updates the drawer indicator to match the
		/// drawer's state.
		/// </summary>
		public void SyncState()
		{
		}
	}
}

namespace Android.Support.V7.Widget
{
	public class CardView : FrameLayout
	{
		public CardView(Context context) : base(context)
		{
		}

		public CardView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		public static Android.Graphics.Color GetColor(Context context, int id)
		{
			return context.Resources.GetColor(id);
		}
	}
}
