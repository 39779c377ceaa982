/*
 * Shows one PromoCode's code and value in two text views inflated from promo_code_view. Every
 * constructor inflates the layout and looks up the views. Setting PromoCode re-renders them with
 * text formatted by the shared DisplayController instance.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Views;
using Android.Runtime;

using Newtonsoft.Json;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class PromoCodeView : RelativeLayout
	{
		TextView tvCode;
		TextView tvValue;

		public PromoCodeView(Context context) : base(context)
		{
			Initialize();
		}

		public PromoCodeView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Initialize();
		}

		public PromoCodeView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			Initialize();
		}

		void Initialize()
		{
			LayoutInflater inflater = (LayoutInflater)Context.GetSystemService (Context.LayoutInflaterService);
			inflater.Inflate(Resource.Layout.promo_code_view, this, true);
			LoadViews ();
		}

		void LoadViews()
		{
			tvCode = FindViewById<TextView>(Resource.Id.promoCodeCode);
			tvValue = FindViewById<TextView>(Resource.Id.promoCodeValue);
		}

		PromoCode _PromoCode;
		public PromoCode PromoCode
		{
			get
			{
				return _PromoCode;
			}
			set
			{
				_PromoCode = value;
				Render ();
			}
		}

		/// <summary>
		/// Returns the shared DisplayController.Instance on each access; this view holds no
		/// controller of its own.
		/// </summary>
		public DisplayController DisplayController {
			get {
				return DisplayController.Instance;
			}
		}

		/// <summary>
		/// Also safe to call before the views are found, because a missing text view is skipped.
		/// </summary>
		public void Render()
		{
			if (tvCode != null) {
				tvCode.Text = DisplayController.PromoCodeCode (PromoCode);
			}
			if (tvValue != null) {
				tvValue.Text = DisplayController.PromoCodeValue (PromoCode);
			}
		}
	}
}
