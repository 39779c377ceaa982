/*
 * Presents a pending order proposition to a driver and sends the driver's accept or decline. All
 * data comes from the driver-pending-response getters on VtcApp.TripOrders, and SetupOrder fills
 * the trip view, duration, distance, price and a struck-through price before discount. A
 * proposition counts as live while DriverHasPendingProposition is true; this is checked on resume,
 * before each response and on back. RespondToProposition raises DriverResponseRequestRunning and
 * shows a spinner until its callbacks clear it on the UI thread. Timeout and cancellation events
 * from TripOrders show alerts unless a response is in flight, and TimeoutPopupPresented keeps a
 * cancellation from stacking a second dialog over the timeout alert.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.CoreUtils;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
	/// <summary>
	/// Declaring ScreenSize and Orientation changes means Android does not recreate the activity on
	/// rotation, so the flags and open dialogs survive it.
	/// </summary>
	[Activity (Label = "@string/activityLabelDriverOrderProposition", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
	public class DriverOrderPropositionActivity : VtcActivity
	{
		private TripOrderView tovTripOrderView;
		private TextView tvOrderDuration;
		private TextView tvOrderDistance;
		private TextView tvOrderPrice;
		private TextView tvOrderPriceBeforeDiscount;
		private LinearLayout llayButtons;
		private Button btnDecline;
		private Button btnAccept;
		private ProgressBar pbProgressBar;

		/// <summary>
		/// True from sending a response until its callback runs; while set, the timeout and
		/// cancellation handlers do nothing.
		/// </summary>
		private bool DriverResponseRequestRunning;
		/// <summary>
		/// True while the timeout alert is showing; cleared when that alert is dismissed.
		/// </summary>
		private bool TimeoutPopupPresented;

		public DriverOrderPropositionActivity () : base ()
		{
		}

		#region Activity lifecycle
		protected override void OnCreate (Bundle bundle)
		{
			// Both settings are assigned before base.OnCreate so the base call sees them.
			this.UsesVtcActionBar = true;
			this.Layout = Resource.Layout.driver_order_proposition;

			base.OnCreate (bundle);
		}

		protected override void OnStop ()
		{
			base.OnStop ();

			// Paired with DidStartPresentingOrderPropositionToUser in OnResume, so TripOrders
			// knows when the proposition leaves the screen.
			VtcApp.TripOrders.DidFinishPresentingOrderPropositionToUser ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();

			// If the proposition ended while the activity was in the background, it closes without
			// reporting that presentation started.
			if (!this.PopupStillValid ()) {
				this.Finish ();
				return;
			}

			VtcApp.TripOrders.DidStartPresentingOrderPropositionToUser ();
		}
		#endregion

		#region VtcActivity delegates
		protected override void LoadViews ()
		{
			base.LoadViews ();

			this.tovTripOrderView = this.FindViewById<TripOrderView> (Resource.Id.tovTripOrderView);
			this.tvOrderDuration = this.FindViewById <TextView> (Resource.Id.tvOrderDuration);
			this.tvOrderDistance = this.FindViewById <TextView> (Resource.Id.tvOrderDistance);
			this.tvOrderPrice = this.FindViewById <TextView> (Resource.Id.tvOrderPrice);
			this.tvOrderPriceBeforeDiscount = this.FindViewById <TextView> (Resource.Id.tvOrderPriceBeforeDiscount);
			this.llayButtons = this.FindViewById <LinearLayout> (Resource.Id.llayButtons);
			this.btnDecline = this.FindViewById<Button> (Resource.Id.btnDecline);
			this.btnAccept = this.FindViewById<Button> (Resource.Id.btnAccept);
			this.pbProgressBar = this.FindViewById<ProgressBar> (Resource.Id.pbProgressBar);
		}

		protected override void InitUI ()
		{
			base.InitUI ();

			// TextView strike
			AndroidUtils.StrikeThroughTextView (this.tvOrderPriceBeforeDiscount);

			// Buttons click
			if (this.btnDecline != null) {
				this.btnDecline.Click += (sender, e) => {
					this.DeclineOrder ();
				};
			}

			if (this.btnAccept != null) {
				this.btnAccept.Click += (sender, e) => {
					this.AcceptOrder ();
				};
			}

			// No loading indicator
			this.SetProgressState (false);
		}

		protected override void Init ()
		{
			base.Init ();

			// Setup the UI
			this.SetupOrder ();
		}

		/// <summary>
		/// Removing before adding keeps one handler per event if subscription happens more than
		/// once.
		/// </summary>
		protected override void SubscribeEvents ()
		{
			// Driver proposition events
			VtcApp.TripOrders.DriverOrderPropositionTimeout -= OnResponseTimeout;
			VtcApp.TripOrders.DriverOrderPropositionTimeout += OnResponseTimeout;

			VtcApp.TripOrders.DriverOrderPropositionCancelled -= OnPropositionCancelled;
			VtcApp.TripOrders.DriverOrderPropositionCancelled += OnPropositionCancelled;
		}

		protected override void UnsubscribeEvents ()
		{
			// Driver proposition events
			VtcApp.TripOrders.DriverOrderPropositionTimeout -= OnResponseTimeout;
			VtcApp.TripOrders.DriverOrderPropositionCancelled -= OnPropositionCancelled;
		}
		#endregion

		#region Buttons logic
		private void DeclineOrder ()
		{
			// Check if action still valid
			if (!this.PopupStillValid ()) {
				this.Finish ();
				return;
			}

			// Send response
			this.RespondToProposition (false);
		}

		private void AcceptOrder ()
		{
			// Check if action still valid
			if (!this.PopupStillValid ()) {
				this.Finish ();
				return;
			}

			// Send response
			this.RespondToProposition (true);
		}
		#endregion

		public override void OnBackPressed ()
		{
			// While the proposition is live, back is swallowed so the driver must accept or
			// decline; once it has ended, back behaves normally.
			if (!this.PopupStillValid ()) {
				base.OnBackPressed ();
			}
		}

		#region Friendly properties
		public DisplayController DisplayController {
			get {
				return DisplayController.Instance;
			}
		}

		/// <summary>
		/// Queried from TripOrders on every access, so it reflects the current pending order rather
		/// than a cached one.
		/// </summary>
		private TripOrder Order {
			get {
				return VtcApp.TripOrders.GetDriverPendingResponseOrder ();
			}
		}

		private bool OrderHasPromoCode {
			get {
				return this.Order?.HasPromoCode ?? false;
			}
		}

		private bool PromoCodeApplied {
			get {
				return VtcApp.TripOrders.GetDriverPendingResponsePromoCodeApplied ();
			}
		}

		/// <summary>
		/// The promo marker and pre-discount price appear only when the order has a promo code and
		/// TripOrders also reports it as applied.
		/// </summary>
		private bool PromoCodeVisible {
			get {
				return this.OrderHasPromoCode && this.PromoCodeApplied;
			}
		}
		#endregion

		#region Utils
		private void SetupOrder ()
		{
			// Get data
			TripOrder order = VtcApp.TripOrders.GetDriverPendingResponseOrder ();
			if (order == null) {
				// Error!
				return;
			}

			// Each value is nullable; a missing one leaves its text field empty instead of
			// failing.
			DateTimeOffset? orderPickupTime = VtcApp.TripOrders.GetDriverPendingResponsePickupTime ();
			double? orderPrice = VtcApp.TripOrders.GetDriverPendingResponsePrice ();
			double? orderPriceBeforeDiscount = VtcApp.TripOrders.GetDriverPendingResponsePromoCodeTotalBeforeDiscount ();

			// Trip view
			if (this.tovTripOrderView != null) {
				this.tovTripOrderView.SetTripOrder (order);
				this.tovTripOrderView.SetOrderHours (orderPickupTime);
				this.tovTripOrderView.SetDate (this.GetString (Resource.String.driverOrderPropositionDateLabel));
				this.tovTripOrderView.SetTagVisible (false);
				this.tovTripOrderView.SetPromoCodeVisible (this.PromoCodeVisible);
			}

			// Duration
			if (this.tvOrderDuration != null) {
				if (order.DurationEstimated.HasValue) {
					this.tvOrderDuration.Text = CoreUtils.FormattedDuration (order.DurationEstimated.Value, CoreUtils.DurationFormatEnum.Default);
				} else {
					this.tvOrderDuration.Text = String.Empty;
				}
			}

			// Distance
			if (this.tvOrderDistance != null) {
				if (order.DistanceEstimated.HasValue) {
					// The estimated distance is cast to double before formatting.
					this.tvOrderDistance.Text = CoreUtils.FormattedDistance ((double)order.DistanceEstimated.Value);
				} else {
					this.tvOrderDistance.Text = String.Empty;
				}
			}

			// Price
			if (this.tvOrderPrice != null) {
				if (orderPrice.HasValue) {
					this.tvOrderPrice.Text = CoreUtils.FormattedPrice (orderPrice.Value);
				} else {
					this.tvOrderPrice.Text = String.Empty;
				}
			}

			// Price before discount
			if (this.tvOrderPriceBeforeDiscount != null) {
				// Promo code
				bool promoCodeVisible = this.PromoCodeVisible;
				this.tvOrderPriceBeforeDiscount.Visibility = promoCodeVisible ? ViewStates.Visible : ViewStates.Gone;
				if (promoCodeVisible) {
					// The nullable pre-discount total is passed as is, so a promo with no stored
					// total still reaches FormattedPrice.
					this.tvOrderPriceBeforeDiscount.Text = CoreUtils.FormattedPrice (orderPriceBeforeDiscount);
				} else {
					this.tvOrderPriceBeforeDiscount.Text = String.Empty;
				}
			}
		}

		/// <summary>
		/// Calling it with no argument means in progress: buttons Gone and spinner Visible; passing
		/// false reverses both.
		/// </summary>
		private void SetProgressState (bool inProgress = true)
		{
			if (this.llayButtons != null) {
				this.llayButtons.Visibility = inProgress ? ViewStates.Gone : ViewStates.Visible;
			}

			if (this.pbProgressBar != null) {
				this.pbProgressBar.Visibility = inProgress ? ViewStates.Visible : ViewStates.Gone;
			}
		}

		private void RespondToProposition (bool accept)
		{
			// This is an important action
			// Lock popup, set progress state
			this.DriverResponseRequestRunning = true;
			this.SetProgressState ();

			// Send the proposition
			VtcApp.TripOrders.RequestDriverPendingResponseResponse (
				accept,
				onSuccess: requestId => {
					// All good!

					// Go back to the main UI
					this.RunOnUiThread (() => {
						// No more loading
						this.DriverResponseRequestRunning = false;

						// Finish
						this.Finish ();
					});
				},
				onError: (requestId, error) => {
					// Sadly, that doesn't work

					// Update the view
					this.RunOnUiThread (() => {
						// No more loading
						this.DriverResponseRequestRunning = false;
						// Buttons come back so the driver can try again after an error.
						this.SetProgressState (false);

						// Check the error
						if (error == OperationError.NoNetwork) {
							// User has no network...
							AndroidUtils.Alert (this, Resource.String.driverOrderPropositionErrorTitle, Resource.String.driverOrderPropositionErrorMessage);
						} else if (error == OperationError.DriverPendingResponseResponseNoPendingResponse) {
							// Server could not find the pending response for driver
							// Popup is no longer valid
							// Ignore this and go back
							this.Finish ();
						} else {
							// Generic error
							AndroidUtils.Alert (this, null, textId: Resource.String.driverOrderPropositionGenericErrorMessage);

							// Force a full sync
							VtcApp.RequestFullRemoteSync ();
						}
					});
				}
			);
		}
		#endregion

		#region Response Timeout
		private void OnResponseTimeout ()
		{
			// If driver responded, do nonthing ...
			if (this.DriverResponseRequestRunning) {
				return;
			}

			// Show popup for timeout
			this.TimeoutPopupPresented = true;
			this.RunOnUiThread (() => {
				AndroidUtils.Alert (this, Resource.String.driverOrderPropositionResponseTimeoutTitle, Resource.String.driverOrderPropositionResponseTimeoutMessage,
				                    onDismissed: () => {
					// Clears the flag before closing once the driver dismisses the timeout alert.
					this.TimeoutPopupPresented = false;
					this.Finish ();
				});
			});
		}
		#endregion

		#region Proposition cancelled
		private void OnPropositionCancelled ()
		{
			// If driver responded or an alert is displayed, do nothing
			if (this.DriverResponseRequestRunning || this.TimeoutPopupPresented) {
				// Do not hide the popup if we already responded...
				return;
			}

			// Display information to user
			this.RunOnUiThread (() => new AlertDialog.Builder(this)
				.SetTitle (Resource.String.driverOrderPropositionCancelledTitle)
				.SetMessage (Resource.String.driverOrderPropositionCancelledMessage)
				.SetPositiveButton(Resource.String.okButtonTitle, (object sender, DialogClickEventArgs ev) => {
					// Leave the activity
					this.Finish ();
				})
				.SetOnCancelListener(new VtcDialogCanceledListener(() => {
					// Leave the activity
					this.Finish ();
				}))
				.Show ()
			);
		}
		#endregion

		#region Privates
		/// <summary>
		/// The single validity test shared by resume, both buttons and back handling.
		/// </summary>
		private bool PopupStillValid ()
		{
			return VtcApp.TripOrders.DriverHasPendingProposition ();
		}
		#endregion
	}
}
