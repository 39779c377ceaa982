/*
 * Shows the driver's own validation code for an order and lets the driver type the traveler's code
 * into a dialog fragment. A correct code opens DriverValidationTravelerActivity for the same order
 * and subscribes to its static OperationComplete event, so this screen finishes when that one
 * closes through its Close method. The order is reloaded from VtcApp.TripOrders by the "order_id"
 * extra each time it is needed.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	[Activity(Label = "@string/activityLabelDriverOrderValidationManual", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(DriverMainActivity))]
	public class DriverValidationManualActivity : VtcActivity
	{
		Button btnTravelerCode = null;
		TextView tvDriverCode = null;

		private TripOrder Order;

		protected override void OnCreate(Bundle bundle)
		{
			UsesVtcActionBar = true;
			Layout = Resource.Layout.DriverValidationManualActivity;
			base.OnCreate(bundle);
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			btnTravelerCode = FindViewById<Button>(Resource.Id.btnTravelerCode);
			tvDriverCode = FindViewById<TextView>(Resource.Id.tvDriverCode);
		}

		protected override void InitUI()
		{
			base.InitUI();

			if (btnTravelerCode != null)
				btnTravelerCode.Click += delegate
				{
					InputTravelerCode();
				};
		}

		protected override void Init()
		{
			base.Init();
			SetupOrder();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			OnBackPressed();
			return true;
		}

		void InputTravelerCode()
		{
			// Without an order there is no code to check against, so the tap does nothing.
			if (Order == null)
				return;
			// The fragment receives the expected code, and only a true result from CodeInputEnded
			// moves on to the traveler step; false leaves this screen as it is.
			var fragment = new ValidationCodeInputFragment(Order.ValidationCode);
			fragment.CodeInputEnded += delegate (bool codeCorrect)
			{
				if (codeCorrect)
					ShowValidationTraveler();
			};
			fragment.Show(this.FragmentManager, string.Empty);
		}

		private void GetOrder()
		{
			this.Order = VtcApp.TripOrders.GetOrderWithId(this.Intent?.Extras?.GetInt("order_id"));
		}

		private void SetupOrder()
		{
			GetOrder();
			if (Order == null)
				return;

			if (tvDriverCode != null)
				tvDriverCode.Text = Order.ValidationCodeDriver;
		}

		private void ShowValidationTraveler()
		{
			GetOrder();
			// RemoteId is required because it becomes the next screen's "order_id" extra.
			if (Order == null || !Order.RemoteId.HasValue)
				return;

			var intent = new Intent(this, typeof(DriverValidationTravelerActivity));
			intent.PutExtra("order_id", Order.RemoteId.Value);
			this.StartActivity(intent);

			// The event is static, so -= then += keeps one handler, and UnsubscribeEvents removes
			// it so a finished screen is no longer called.
			DriverValidationTravelerActivity.OperationComplete -= OnValidationTravelerComplete;
			DriverValidationTravelerActivity.OperationComplete += OnValidationTravelerComplete;
		}

		void OnValidationTravelerComplete()
		{
			Finish();
		}

		protected override void UnsubscribeEvents()
		{
			base.UnsubscribeEvents();
			DriverValidationTravelerActivity.OperationComplete -= OnValidationTravelerComplete;
		}
	}
}
