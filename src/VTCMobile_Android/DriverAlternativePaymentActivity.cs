/*
 * Lets a driver record, for one order, that an alternative payment was taken or that no payment
 * was made, sending the choice through VtcApp.UserDriver. The order is looked up again by the
 * "order_id" intent extra before each use. The screen finishes whenever the current user's orders
 * change and that order is gone, has status "10", or has status "12" with no payment. Opened with
 * the "modal" extra, it hides the up button, ignores back and the action-bar item, and shows a
 * warning card whose tap starts a full remote sync; otherwise a hint is shown instead.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	[Activity(Label = "@string/activityLabelDriverAlternativePayment", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(DriverMainActivity))]
	public class DriverAlternativePaymentActivity : VtcActivity
	{
		CardView cardWarning = null;
		TextView tvHintMain = null;
		Button btnAlternativePayment = null;
		Button btnNoPayment = null;

		ProgressBar pbWarning = null;
		ProgressBar pbAlternativePayment = null;
		ProgressBar pbNoPayment = null;

		private TripOrder Order;

		protected override void OnCreate(Bundle bundle)
		{
			// These are set before the base call so they are in place when VtcActivity.OnCreate
			// runs.
			UsesVtcActionBar = true;
			Layout = Resource.Layout.DriverAlternativePaymentActivity;
			base.OnCreate(bundle);
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			cardWarning = FindViewById<CardView>(Resource.Id.cardWarning);
			tvHintMain = FindViewById<TextView>(Resource.Id.tvHintMain);
			btnAlternativePayment = FindViewById<Button>(Resource.Id.btnAlternativePayment);
			btnNoPayment = FindViewById<Button>(Resource.Id.btnNoPayment);

			pbWarning = FindViewById<ProgressBar>(Resource.Id.pbWarning);
			pbAlternativePayment = FindViewById<ProgressBar>(Resource.Id.pbAlternativePayment);
			pbNoPayment = FindViewById<ProgressBar>(Resource.Id.pbNoPayment);
		}

		protected override void InitUI()
		{
			base.InitUI();

			// In modal mode the user cannot navigate up; the screen leaves only when
			// OnOrderChanged finishes it.
			if (IsModal())
				SupportActionBar.SetDisplayHomeAsUpEnabled(false);

			if (cardWarning != null)
				cardWarning.Click += delegate
				{
					Refresh();
				};

			if (btnAlternativePayment != null)
				btnAlternativePayment.Click += delegate
				{
					AlternativePayment();
				};

			if (btnNoPayment != null)
				btnNoPayment.Click += delegate
				{
					NoPayment();
				};

			// Starting state: no spinner visible and both buttons enabled.
			SetProgressState(ProgressStateEnum.None);

			if (cardWarning != null)
				cardWarning.Visibility = IsModal() ? ViewStates.Visible : ViewStates.Gone;

			if (tvHintMain != null)
				tvHintMain.Visibility = !IsModal() ? ViewStates.Visible : ViewStates.Gone;
		}

		/// <summary>
		/// One state drives every spinner and both buttons: for AlternativePayment only
		/// pbAlternativePayment shows and both buttons are disabled, and only None re-enables them.
		/// Invisible rather than Gone keeps the spinners' layout space.
		/// </summary>
		private void SetProgressState(ProgressStateEnum state)
		{
			if (pbWarning != null)
				pbWarning.Visibility = state == ProgressStateEnum.Warning ? ViewStates.Visible : ViewStates.Invisible;

			if (pbAlternativePayment != null)
				pbAlternativePayment.Visibility = state == ProgressStateEnum.AlternativePayment ? ViewStates.Visible : ViewStates.Invisible;

			if (pbNoPayment != null)
				pbNoPayment.Visibility = state == ProgressStateEnum.NoPayment ? ViewStates.Visible : ViewStates.Invisible;

			if (btnAlternativePayment != null)
				btnAlternativePayment.Enabled = state == ProgressStateEnum.None;

			if (btnNoPayment != null)
				btnNoPayment.Enabled = state == ProgressStateEnum.None;
		}

		public override void OnBackPressed()
		{
			// Swallowing back keeps a modal screen open until the order itself settles.
			if (IsModal())
				return;

			base.OnBackPressed();
		}

		protected override void Init()
		{
			// Checking at once closes the screen straight away if the order is already missing or
			// settled.
			OnCurrentUserOrdersChanged();
		}

		private bool IsModal()
		{
			// With no intent or no extras, the screen is not modal.
			if (Intent != null && Intent.Extras != null)
				return Intent.Extras.GetBoolean("modal");

			return false;
		}

		void OnCurrentUserOrdersChanged()
		{
			// The order check and any Finish it triggers run on the UI thread, whichever thread
			// raises the event.
			this.RunOnUiThread(new Action(delegate
			{
				OnOrderChanged();
			}));
		}

		void OnRefreshComplete()
		{
			this.RunOnUiThread(new Action(delegate
			{
				// Only the refresh's own wait ends here; a payment request still running keeps the
				// buttons disabled.
				if (pbWarning?.Visibility == ViewStates.Visible)
					SetProgressState(ProgressStateEnum.None);
			}));
		}

		protected override void SubscribeEvents()
		{
			// Removing before adding leaves exactly one subscription if SubscribeEvents runs more
			// than once.
			VtcApp.FullRemoteSyncComplete -= OnRefreshComplete;
			VtcApp.FullRemoteSyncComplete += OnRefreshComplete;

			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
			VtcApp.TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;
		}

		protected override void UnsubscribeEvents()
		{
			VtcApp.FullRemoteSyncComplete -= OnRefreshComplete;

			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// In modal mode the item does nothing, but it is still reported as handled.
			if (!IsModal())
				OnBackPressed();

			return true;
		}

		void Refresh()
		{
			// The warning spinner shows and both buttons stay disabled until OnRefreshComplete
			// resets the state.
			SetProgressState(ProgressStateEnum.Warning);
			VtcApp.RequestFullRemoteSync();
		}

		void AlternativePayment()
		{
			RegisterPayment(true);
		}

		void NoPayment()
		{
			RegisterPayment(false);
		}

		private void GetOrder()
		{
			// With no intent or extras a null id is passed; a missing key makes GetInt return 0.
			this.Order = VtcApp.TripOrders.GetOrderWithId(this.Intent?.Extras?.GetInt("order_id"));
		}

		private void RegisterPayment(bool payment)
		{
			// Re-reading the order sends the RemoteId of the latest stored copy.
			GetOrder();
			if (Order == null)
				return;

			SetProgressState(payment ? ProgressStateEnum.AlternativePayment : ProgressStateEnum.NoPayment);

			var request = new AlternativePaymentRequest()
			{
				OrderRemoteId = Order.RemoteId,
				Payment = payment,
			};

			// On success only the progress state is reset; the screen stays open until an order
			// change makes OnOrderChanged finish it.
			VtcApp.UserDriver.RequestAlternativePayment(request, delegate (bool posted)
			{
				this.RunOnUiThread(delegate
				{
					SetProgressState(ProgressStateEnum.None);

					if (!posted)
					{
						return;
					}
				});
			}, delegate (int requestId, VtcApp.OperationError error)
			{
				this.RunOnUiThread(delegate
				{
					SetProgressState(ProgressStateEnum.None);

					// The error is turned into a string-resource name and resolved by name for the
					// alert message.
					var stringKey = VtcApp.OperationError.GetMessageStringKey(error);
					AndroidUtils.Alert(this, Resource.String.Dialog_Error_Title, Resources.GetIdentifier(stringKey, "string", PackageName));
				});
			});
		}

		private enum ProgressStateEnum
		{
			None,
			Warning,
			AlternativePayment,
			NoPayment,
		}

		private void OnOrderChanged()
		{
			GetOrder();
			// Example: status "12" with PaymentStatus NoPayment closes the screen, while "12" with
			// any other payment status keeps it open.
			if (Order == null || Order.Status == "10" || (Order.Status == "12" && Order.PaymentStatus == PaymentStatusEnum.NoPayment))
			{
				this.Finish();
			}
		}
	}
}
