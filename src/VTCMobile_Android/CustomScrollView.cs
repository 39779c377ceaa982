/*
 * Lets its holder switch off a ScrollView's scrolling. When EnableScrolling is false, both
 * interception and its own touch handling return false, so the gesture reaches children such as an
 * embedded map.
 */
using Android.Content;
using Android.Util;
using Android.Widget;
using Android.Views;

namespace VTCMobile_Android
{
	// Scrollview whose scrolling can be turned off
	public class CustomScrollView : ScrollView
	{
		/// <summary>
		/// Scrolling starts enabled.
		/// </summary>
		bool enableScrolling = true;

		public CustomScrollView (Context context) : base (context)
		{
			Initialize ();
		}

		public CustomScrollView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Initialize ();
		}

		public CustomScrollView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Initialize ();
		}

		public bool IsEnableScrolling()
		{
			return enableScrolling;
		}

		public bool EnableScrolling
		{
			set
			{
				enableScrolling = value;
			}
		}

		void Initialize()
		{

		}

		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			// Returning false means the scroll view never takes the gesture from the child under
			// the finger.
			if (IsEnableScrolling ()) {
				return base.OnInterceptTouchEvent(ev);
			} else {
				return false;
			}
		}

		public override bool OnTouchEvent(MotionEvent e)
		{
			if (IsEnableScrolling ()) {
				return base.OnTouchEvent (e);
			} else {
				return false;
			}
		}
	}
}
