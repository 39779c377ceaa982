/*
 * Shows one trip order to a driver and offers the actions that fit its state. The order is looked
 * up by the integer "order_id" extra of the launching intent. LoadViews caches the widgets and
 * InitUI wires their clicks to the driver actions. SetupOrder runs from Init and again whenever
 * the shared order list reports a change; it fetches the order again and then sets the visibility
 * flags, the card visibility and the validated distance, duration and price texts. The Order field
 * and the Show flags are shared state: SetupOrder writes them, and the click handlers read Order
 * or fetch it again before they act.
 */
using System;
using VTCMobile_Core;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Locations;
using Android.Text;

namespace VTCMobile_Android
{
	/// <summary>
	/// ConfigurationChanges keeps the activity alive across rotation and screen size changes, so
	/// the fields below survive them without a rebuild. ParentActivity gives the toolbar an up
	/// target.
	/// </summary>
	[Activity (Label = "@string/activityLabelDriverOrderDetail", Icon="@mipmap/icon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(DriverMainActivity))]			
	public class DriverOrderDetailActivity : VtcActivity
	{
		// Layout
		private TripOrderView tovTripOrderView;
		/// <summary>
		/// These widgets hold the validated figures. They are filled only when
		/// ShowOrderValidationDetails is true.
		/// </summary>
		private TextView tvValidatedPromoCodeDiscount;
		private TextView tvValidatedPriceForfaitBase;
		private TextView tvValidatedPriceForfaitExtra;
		private TextView tvValidatedDistanceDay;
		private TextView tvValidatedDistanceNight;
		private TextView tvValidatedDurationDayHours;
		private TextView tvValidatedDurationDayMinutes;
		private TextView tvValidatedDurationNightHours;
		private TextView tvValidatedDurationNightMinutes;
		private TextView tvValidatedWaitDuration;
		private TextView tvValidatedPriceDistanceDay;
		private TextView tvValidatedPriceDistanceNight;
		private TextView tvValidatedPriceDurationDay;
		private TextView tvValidatedPriceDurationNight;
		private TextView tvValidatedPriceWait;
		private TextView tvValidatedPriceToll;
		private TextView tvValidatedPriceSurcharge;
		private TextView tvValidatedPriceDiscount;
		private TextView tvValidatedPriceTotal;
		private TripOrderPaymentModeView topmvPaymentModeView;
		private TextView tvValidationPaymentCaption;
		/// <summary>
		/// Each card wraps one validated figure or one driver action. SetupOrder switches them
		/// between Visible and Gone, and the three action cards also take clicks.
		/// </summary>
		private Android.Support.V7.Widget.CardView cardValidatedPriceForfaitBase;
		private Android.Support.V7.Widget.CardView cardValidatedPriceForfaitExtra;
		private Android.Support.V7.Widget.CardView cardValidatedDistanceDay;
		private Android.Support.V7.Widget.CardView cardValidatedDistanceNight;
		private Android.Support.V7.Widget.CardView cardValidatedDurationDay;
		private Android.Support.V7.Widget.CardView cardValidatedDurationNight;
		private Android.Support.V7.Widget.CardView cardValidatedWait;
		private Android.Support.V7.Widget.CardView cardValidatedPromoCode;
		private Android.Support.V7.Widget.CardView cardValidatedToll;
		private Android.Support.V7.Widget.CardView cardValidatedSurcharge;
		private Android.Support.V7.Widget.CardView cardValidatedDiscount;
		private Android.Support.V7.Widget.CardView cardValidatedTotal;
		private Android.Support.V7.Widget.CardView cardValidationManual;
		private Android.Support.V7.Widget.CardView cardRevalidation;
		private Android.Support.V7.Widget.CardView cardAlternativePayment;

		/// <summary>
		/// Widgets for starting an upcoming reservation and calling its traveler. While a start
		/// request runs, the button and the progress bar swap visibility.
		/// </summary>
		private Button btnReservationStart;
		private Button btnReservationTravelerCall;
		private ProgressBar pbReservationStartProgressBar;
		private RelativeLayout rlayReservationStartButtonStart;
		private TextView tvReservationStartHint;
		private LinearLayout llayReservationStart;
		private LinearLayout llayReservationTraveler;

		// Local state
		private TripOrder Order;
		/// <summary>
		/// These flags are derived from the order's Status and PaymentStatus on each SetupOrder
		/// call. They only drive visibility.
		/// </summary>
		private bool ShowOrderValidationDetails;
		private bool ShowRevalidation;
		private bool ShowManualValidation;
		private bool ShowAlternativePayment;
		/// <summary>
		/// Set from CoreUtils.TripOrders.OrderIsUpcomingReservationForDriver. It controls both
		/// reservation blocks.
		/// </summary>
		private bool OrderIsUpcomingReservation;
		/// <summary>
		/// True when the current user has any running order, which hides the start button in favour
		/// of a hint.
		/// </summary>
		private bool DriverHasRunningOrder;

		protected override void OnCreate (Bundle bundle)
		{
			// Both are assigned before base.OnCreate, so they are already set while the base
			// method runs.
			UsesVtcActionBar = true;
			Layout = Resource.Layout.DriverOrderDetailActivity;

			base.OnCreate (bundle);
		}

		// ===============================================================================

		protected override void LoadViews()
		{
			base.LoadViews ();

			// FindViewById returns null when the inflated layout lacks an id. That is why every
			// later use of these fields is guarded by a null check.
			tovTripOrderView = FindViewById<TripOrderView>(Resource.Id.TripOrderView);
			tvValidatedPromoCodeDiscount = FindViewById<TextView> (Resource.Id.tvValidatedPromoCodeDiscount);
			tvValidatedPriceForfaitBase = FindViewById<TextView>(Resource.Id.tvValidatedPriceForfaitBase);
			tvValidatedPriceForfaitExtra = FindViewById<TextView>(Resource.Id.tvValidatedPriceForfaitExtra);
			tvValidatedDistanceDay = FindViewById<TextView>(Resource.Id.tvValidatedDistanceDay);
			tvValidatedDistanceNight = FindViewById<TextView>(Resource.Id.tvValidatedDistanceNight);
			tvValidatedDurationDayHours = FindViewById<TextView>(Resource.Id.tvValidatedDurationDayHours);
			tvValidatedDurationDayMinutes = FindViewById<TextView>(Resource.Id.tvValidatedDurationDayMinutes);
			tvValidatedDurationNightHours = FindViewById<TextView>(Resource.Id.tvValidatedDurationNightHours);
			tvValidatedDurationNightMinutes = FindViewById<TextView>(Resource.Id.tvValidatedDurationNightMinutes);
			tvValidatedWaitDuration = FindViewById<TextView>(Resource.Id.tvValidatedWaitDuration);
			tvValidatedPriceDistanceDay = FindViewById<TextView>(Resource.Id.tvValidatedPriceDistanceDay);
			tvValidatedPriceDistanceNight = FindViewById<TextView>(Resource.Id.tvValidatedPriceDistanceNight);
			tvValidatedPriceDurationDay= FindViewById<TextView>(Resource.Id.tvValidatedPriceDurationDay);
			tvValidatedPriceDurationNight = FindViewById<TextView>(Resource.Id.tvValidatedPriceDurationNight);
			tvValidatedPriceWait = FindViewById<TextView>(Resource.Id.tvValidatedPriceWait);
			tvValidatedPriceToll = FindViewById<TextView>(Resource.Id.tvValidatedPriceToll);
			tvValidatedPriceSurcharge = FindViewById<TextView>(Resource.Id.tvValidatedPriceSurcharge);
			tvValidatedPriceDiscount = FindViewById<TextView>(Resource.Id.tvValidatedPriceDiscount);
			tvValidatedPriceTotal = FindViewById<TextView>(Resource.Id.tvValidatedPriceTotal);
			topmvPaymentModeView = FindViewById<TripOrderPaymentModeView>(Resource.Id.TripOrderPaymentModeView);

			tvValidationPaymentCaption = FindViewById<TextView>(Resource.Id.tvValidationPaymentCaption);
			cardValidatedPriceForfaitBase = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.ValidatedPriceForfaitBaseCard);
			cardValidatedPriceForfaitExtra = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.ValidatedPriceForfaitExtraCard);
			cardValidatedDistanceDay = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedDistance);
			cardValidatedDistanceNight = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedDistanceNight);
			cardValidatedDurationDay = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedDurationDay);
			cardValidatedDurationNight = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedDurationNight);
			cardValidatedWait = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedWait);
			cardValidatedPromoCode = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedPromoCode);
			cardValidatedToll = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedToll);
			cardValidatedSurcharge = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedSurcharge);
			cardValidatedDiscount = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedDiscount);
			cardValidatedTotal = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidatedTotal);

			cardValidationManual = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flValidationManual);
			cardRevalidation = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flRevalidation);
			cardAlternativePayment = FindViewById<Android.Support.V7.Widget.CardView>(Resource.Id.flAlternativePayment);

			rlayReservationStartButtonStart = FindViewById<RelativeLayout>(Resource.Id.rlayReservationStartButtonStart);
			tvReservationStartHint = FindViewById<TextView>(Resource.Id.tvReservationStartHint);
			btnReservationStart = FindViewById<Button>(Resource.Id.btnReservationStart);
			btnReservationTravelerCall = FindViewById<Button>(Resource.Id.btnReservationTravelerCall);
			pbReservationStartProgressBar = FindViewById<ProgressBar>(Resource.Id.pbReservationStartProgressBar);
			llayReservationStart = FindViewById<LinearLayout>(Resource.Id.llayReservationStart);
			llayReservationTraveler = FindViewById<LinearLayout>(Resource.Id.llayReservationTraveler);
		}

		// --------------------------------------------------------------------------------
		// UI

		protected override void InitUI ()
		{
			// Handlers are attached once here. Each click handler reads the order at click time,
			// not at wiring time.
			base.InitUI ();

			// Driver
			if (cardValidationManual != null)
				cardValidationManual.Click += (object sender, EventArgs e) => { ValidationManual (); };

			if (cardRevalidation != null)
				cardRevalidation.Click += (object sender, EventArgs e) => { Revalidation (); };

			if (cardAlternativePayment != null)
				cardAlternativePayment.Click += (object sender, EventArgs e) => { AlternativePayment(); };

			if (btnReservationStart != null)
				btnReservationStart.Click += (object sender, EventArgs e) => { StartOrder (); };

			if (btnReservationTravelerCall != null)
				btnReservationTravelerCall.Click += (object sender, EventArgs e) => { CallTraveler (); };
			
			// Starts with the start button shown and the progress bar hidden.
			SetOrderStartProgressState (false);
		}

		// ---

		private void SetOrderStartProgressState(bool progress = true)
		{
			// With progress true the button becomes Invisible, which keeps its layout space, and
			// the bar becomes Visible. With false the two swap back.
			if(btnReservationStart != null)
				btnReservationStart.Visibility = progress ? ViewStates.Invisible : ViewStates.Visible;

			if (pbReservationStartProgressBar != null)
				pbReservationStartProgressBar.Visibility = progress ? ViewStates.Visible: ViewStates.Invisible;
		}

		// --------------------------------------------------------------------------------

		protected override void Init()
		{
			// SetupOrder runs after base.Init, when the views are already cached.
			base.Init();

			// -
			SetupOrder();
		}

		/// <summary>
		/// Order change events may arrive off the UI thread, so the view update is marshalled with
		/// RunOnUiThread.
		/// </summary>
		private void OnCurrentUserOrdersChanged()
		{
			RunOnUiThread(() => { SetupOrder(); });// WARNING use new getCurrentOrder() here !! (never use old shared objects)
		}

		protected override void SubscribeEvents ()
		{
			// Removing a handler that is not attached does nothing in C#. Removing before adding
			// therefore keeps exactly one subscription, however often this runs.
			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
			VtcApp.TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;
		}

		protected override void UnsubscribeEvents ()
		{
			// Detaching stops SetupOrder from running on an activity that is no longer subscribed.
			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
		}

		// ---------------------------------------------------------------------------------

		/// <summary>
		/// When click on upper left toolbar button, here precisely
		/// </summary>
		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			// Every menu item is handled as back navigation and reported as consumed.
			OnBackPressed ();
			return true;
		}

		// --------------------------------------------------------------------------------
		// Driver

		private void ValidationManual()
		{
			// Fetches the order again so the check and the id below use the current copy rather
			// than the one read at the last SetupOrder.
			GetOrder ();

			// Nothing happens when the order is missing or has no RemoteId. This is the same guard
			// as in Revalidation and AlternativePayment.
			if (Order != null && Order.RemoteId != null) 
			{
				// The next screen receives RemoteId.Value under the same "order_id" key that this
				// activity reads.
				var intent = new Intent(this, typeof(DriverValidationManualActivity));
				intent.PutExtra ("order_id", Order.RemoteId.Value);
				StartActivity (intent);
			}
		}

		private void Revalidation()
		{
			// Same flow as ValidationManual: fetch the order again, check it, and pass its
			// RemoteId to DriverValidationActivity.
			GetOrder ();

			if(Order != null && Order.RemoteId != null)
			{
				var intent = new Intent(this, typeof(DriverValidationActivity));
				intent.PutExtra ("order_id", Order.RemoteId.Value);
				StartActivity (intent);
			}
		}

		private void AlternativePayment()
		{
			// Same flow again, opening DriverAlternativePaymentActivity for the current order.
			GetOrder ();

			if(Order != null && Order.RemoteId != null)
			{
				var intent = new Intent(this, typeof(DriverAlternativePaymentActivity));
				intent.PutExtra ("order_id", Order.RemoteId.Value);
				StartActivity(intent);
			}
		}

		/// <summary>
		/// Uses the Order field as last set by SetupOrder or a click handler, without fetching it
		/// again.
		/// </summary>
		private void StartOrder()
		{
			// The progress bar replaces the button until one of the two callbacks below resets it.
			SetOrderStartProgressState (true);

			// The success callback only ends the progress state. Any change in how the order is
			// shown is left to the order change event.
			VtcApp.TripOrders.StartOrderReservation (Order, () => 
			{
				RunOnUiThread (() => 
				{
					SetOrderStartProgressState (false);
				});	
				
			}, 
			(VtcApp.OperationError err) =>  
			{
				// The failure callback resets progress on the UI thread and then picks an alert
				// from the error.
				RunOnUiThread (() => 
				{
					SetOrderStartProgressState (false);

					// NoNetwork gets the generic network alert and HasRunningOrder gets its own
					// message. Every other error falls through to the generic start failure alert.
					if  (err == VtcApp.OperationError.NoNetwork)
						AndroidUtils.Alert (this, Resource.String.alertNoNetworkTitle, Resource.String.alertNoNetworkMessage);
					else if (err == VtcApp.OperationError.HasRunningOrder)
						AndroidUtils.Alert (this, Resource.String.reservation_driver_start_current_existing_alert_title, Resource.String.reservation_driver_start_current_existing_alert_msg);
					else
						AndroidUtils.Alert (this, Resource.String.reservation_driver_start_couldnt_start_alert_title, Resource.String.reservation_driver_start_couldnt_start_alert_msg);
				});
			});
		}

		/// <summary>
		/// The call intent is launched only when PrepareForCallToMyTravelerForOrder reports
		/// success. A failure shows an alert on the UI thread.
		/// </summary>
		private void CallTraveler()
		{
			VtcApp.PrepareForCallToMyTravelerForOrder (Order, () => 
			{
				// Intent.ActionCall places the call directly instead of opening the dialer.
				// Android allows this only when the app holds the call phone permission.
				var intent = new Intent (Intent.ActionCall);

				intent.SetData (Android.Net.Uri.Parse ("tel:+33100000000"));
				StartActivity (intent);
			},
			(VtcApp.OperationError err) =>  
			{
				RunOnUiThread (() =>  
				{
					// The same alert is shown whatever error is reported.
					AndroidUtils.Alert (this, Resource.String.driver_call_traveler_couldnt_call_alert_title, Resource.String.driver_call_traveler_couldnt_call_alert_msg);
				});
			});
		}

		// -----------------------------------------------------------------------------------

		public DisplayController DisplayController { get { return DisplayController.Instance; } }

		// -----------------------------------------------------------------------------------

		private void GetOrder()
		{
			// Without extras the null-conditional chain passes null as the id. If extras exist but
			// lack the key, Bundle.GetInt returns 0.
			this.Order = VtcApp.TripOrders.GetOrderWithId (Intent?.Extras?.GetInt("order_id"));
		}

		private void SetupOrder()
		{
			// The order is fetched again on every call, so values shown always come from the
			// current lookup.
			GetOrder ();

			// With no matching order, every view keeps whatever state it had before.
			if (this.Order == null)
				return;

			// TripOrderView
			if(tovTripOrderView != null) {
				// The summary view also shows the promo code when one was applied.
				tovTripOrderView.SetTripOrder (this.Order);
				tovTripOrderView.SetPromoCodeVisibleIfApplied (true);
			}

			// Status is compared as a string. Validated details appear for exactly the five codes
			// listed.
			ShowOrderValidationDetails = Order.Status == "6" || Order.Status == "7" || Order.Status == "9" || Order.Status == "10" || Order.Status == "12";
			// Revalidation is offered for one status only.
			ShowRevalidation = Order.Status == "9";
			// Manual validation needs status "6" or "7" and a payment status other than Pending.
			// For example, status "7" with Pending hides the card.
			ShowManualValidation = (Order.Status == "6" || Order.Status == "7") && ! Order.PaymentStatus.Equals (PaymentStatusEnum.Pending);
			ShowAlternativePayment = (Order.Status == "6" || Order.Status == "7" || Order.Status == "12"
				&& Order.PaymentStatus != PaymentStatusEnum.NoPayment
				&& Order.PaymentStatus != PaymentStatusEnum.Success
				&& Order.PaymentStatus != PaymentStatusEnum.AlternativePayment
				&& Order.PaymentStatus != PaymentStatusEnum.SecureModePending
				&& Order.PaymentStatus != PaymentStatusEnum.InProgress
				&& Order.PaymentStatus != PaymentStatusEnum.Pending)
				&& ! Order.PaymentStatus.Equals (PaymentStatusEnum.Pending);

			// Booking
			OrderIsUpcomingReservation = CoreUtils.TripOrders.OrderIsUpcomingReservationForDriver (Order);
			// Any running order of the current user counts here, whether or not it is this one.
			DriverHasRunningOrder = VtcApp.TripOrders.GetCurrentUserRunningOrder () != null;

			// All twelve validated-figure cards share one flag, so they appear and disappear
			// together.
			if(cardValidatedPriceForfaitBase != null)
				cardValidatedPriceForfaitBase.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedPriceForfaitExtra != null)
				cardValidatedPriceForfaitExtra.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedDistanceDay != null)
				cardValidatedDistanceDay.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedDistanceNight != null)
				cardValidatedDistanceNight.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedDurationDay != null)
				cardValidatedDurationDay.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedDurationNight != null)
				cardValidatedDurationNight.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedWait != null)
				cardValidatedWait.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedPromoCode != null)
				cardValidatedPromoCode.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedToll != null)
				cardValidatedToll.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedSurcharge != null)
				cardValidatedSurcharge.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			if(cardValidatedDiscount != null)
				cardValidatedDiscount.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;
			
			if(cardValidatedTotal != null)
				cardValidatedTotal.Visibility = ShowOrderValidationDetails ? ViewStates.Visible : ViewStates.Gone;

			// The payment caption shows when at least one of the three action cards below is
			// visible.
			if(tvValidationPaymentCaption != null)
				tvValidationPaymentCaption.Visibility = (ShowManualValidation || ShowRevalidation || ShowAlternativePayment) ? ViewStates.Visible : ViewStates.Gone;
			
			if(cardValidationManual != null)
				cardValidationManual.Visibility = ShowManualValidation ? ViewStates.Visible : ViewStates.Gone;

			if(cardRevalidation != null)
				cardRevalidation.Visibility = ShowRevalidation ? ViewStates.Visible : ViewStates.Gone;

			if(cardAlternativePayment != null)
				cardAlternativePayment.Visibility = ShowAlternativePayment ? ViewStates.Visible : ViewStates.Gone;

			// The start block and the traveler block follow the same flag. The start button inside
			// is further gated by DriverHasRunningOrder.
			if (llayReservationStart != null)
				llayReservationStart.Visibility = OrderIsUpcomingReservation ? ViewStates.Visible : ViewStates.Gone;

			if (llayReservationTraveler != null)
				llayReservationTraveler.Visibility = OrderIsUpcomingReservation ? ViewStates.Visible : ViewStates.Gone;

			// The start button and its hint are exclusive. With a running order the button is Gone
			// and the hint explains why.
			if (rlayReservationStartButtonStart != null)
				rlayReservationStartButtonStart.Visibility = DriverHasRunningOrder ? ViewStates.Gone : ViewStates.Visible;

			if(tvReservationStartHint != null)
				tvReservationStartHint.Visibility = DriverHasRunningOrder ? ViewStates.Visible : ViewStates.Gone;

			// Range, Price
			if(ShowOrderValidationDetails) 
			{
				// Texts are written only when the cards are shown. A missing price is formatted as
				// 0.
				if (tvValidatedPriceForfaitBase != null)
					tvValidatedPriceForfaitBase.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceForfaitBase ?? 0);

				if (tvValidatedPriceForfaitExtra != null)
					tvValidatedPriceForfaitExtra.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceForfaitExtra ?? 0);

				// The raw value is divided by 1000 as a double, so 12345 becomes 12.345 before it
				// reaches FormattedNumber with argument 1. A missing value gives 0.
				if (tvValidatedDistanceDay != null)
					tvValidatedDistanceDay.Text = VTCMobile_Core.CoreUtils.FormattedNumber (Order.DistanceRealDay.HasValue ? Order.DistanceRealDay.Value / 1000D : 0, 1);

				if (tvValidatedDistanceNight != null)
					tvValidatedDistanceNight.Text = VTCMobile_Core.CoreUtils.FormattedNumber (Order.DistanceRealNight.HasValue ? Order.DistanceRealNight.Value / 1000D : 0, 1);

				// Hours and Minutes are components of a TimeSpan, not totals. A span of 1 h 30 min
				// shows "1" here and "30" in the minutes view.
				if (tvValidatedDurationDayHours != null)
					tvValidatedDurationDayHours.Text = (Order.DurationRealDay.HasValue ? Order.DurationRealDay.Value.Hours : 0).ToString ();

				// A span of 45 minutes shows 0 hours and 45 minutes. A missing duration shows 0 in
				// both.
				if (tvValidatedDurationDayMinutes != null)
					tvValidatedDurationDayMinutes.Text = (Order.DurationRealDay.HasValue ? Order.DurationRealDay.Value.Minutes : 0).ToString ();

				// Night duration is split into hours and minutes the same way as the day duration
				// above.
				if (tvValidatedDurationNightHours != null)
					tvValidatedDurationNightHours.Text = (Order.DurationRealNight.HasValue ? Order.DurationRealNight.Value.Hours : 0).ToString ();

				if (tvValidatedDurationNightMinutes != null)
					tvValidatedDurationNightMinutes.Text = (Order.DurationRealNight.HasValue ? Order.DurationRealNight.Value.Minutes : 0).ToString ();

				// Wait time is shown as whole minutes, rounded down. A wait of 4.75 minutes shows
				// "4".
				if (tvValidatedWaitDuration != null)
					tvValidatedWaitDuration.Text = Math.Floor ((Order.WaitTimeReal.HasValue ? Order.WaitTimeReal.Value.TotalMinutes : 0)).ToString ();
				
				// Per-component prices follow, each defaulting to 0 when the order has no value.
				if(tvValidatedPriceDistanceDay != null)
					tvValidatedPriceDistanceDay.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceDistanceDay ?? 0);

				if(tvValidatedPriceDistanceNight != null)
					tvValidatedPriceDistanceNight.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceDistanceNight ?? 0);

				if(tvValidatedPriceDurationDay != null)
					tvValidatedPriceDurationDay.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceDurationDay ?? 0);

				if(tvValidatedPriceDurationNight != null)
					tvValidatedPriceDurationNight.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceDurationNight ?? 0);

				if(tvValidatedPriceWait != null)
					tvValidatedPriceWait.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceWaiting ?? 0);

				// The promo code discount goes into the text view declared first among the
				// validated fields. Its card is toggled by the same flag as the others.
				if(tvValidatedPromoCodeDiscount != null)
					tvValidatedPromoCodeDiscount.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceDiscountPromoCode ?? 0);
				
				if(tvValidatedPriceToll != null)
					tvValidatedPriceToll.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceToll ?? 0);

				if(tvValidatedPriceSurcharge != null)
					tvValidatedPriceSurcharge.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceSurcharge ?? 0);

				if(tvValidatedPriceDiscount != null)
					tvValidatedPriceDiscount.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceDiscount ?? 0);

				// The total is formatted from PriceTotal as stored. It is not recomputed from the
				// parts shown above.
				if(tvValidatedPriceTotal != null)
					tvValidatedPriceTotal.Text = VTCMobile_Core.CoreUtils.FormattedPrice (Order.PriceTotal ?? 0);
				
			}

			// Payment mode
			if(topmvPaymentModeView != null)
				topmvPaymentModeView.SetTripOrder (Order);
		}
	}
}
