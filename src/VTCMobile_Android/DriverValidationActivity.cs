/*
 * Lets a driver review and correct a trip's distances, durations, wait time and extra prices, then
 * submit them as the order's validation. During Init the order named by the intent's "order_id"
 * extra is loaded, its real values are rounded into fields, prices are computed by the shared
 * pricing bundle, and labels and input fields are filled. Every later edit re-reads all inputs,
 * recomputes prices and refreshes the price labels. The input fields themselves are rewritten only
 * when one of them loses focus, so the text being typed is never replaced. Submit checks a minimum
 * total distance and then sends a ValidationDriver built from the fields.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;
using Android.Support.V7.App;
using Android.Support.V4.App;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Analytics;
using VTCMobile_Core;
using System.Json;
using Android.Graphics;
using System.Threading.Tasks;
using Android.Media;
using Android.Text.Style;
using Android.Text;
using Android.Support.V4.Widget;

namespace VTCMobile_Android
{
	/// <summary>
	/// With Orientation and ScreenSize listed in ConfigurationChanges, rotating the device does not
	/// recreate the activity, so the entered values held in the fields below survive it.
	/// </summary>
	[Activity (
		Label = "@string/activityLabelDriverOrderValidation",
		Icon = "@mipmap/icon",
		WindowSoftInputMode = SoftInput.AdjustResize,
		ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, 
		ParentActivity = typeof (DriverMainActivity)
	)]			
	public class DriverValidationActivity : VtcActivity
	{
		#region Data

		/// <summary>
		/// Every view field is looked up by id in LoadViews and may be null if the layout lacks
		/// that id, which is why each use below checks for null first.
		/// </summary>
		TripOrderView tovTripOrderView;

		// Views

		TextView tvEstimatedData;
		TextView tvForfaitHint;
		TripOrderPaymentModeView topmvPaymentModeView;

		CardView cardDistanceDay;
		CardView cardDistanceNight;
		CardView cardDurationDay;
		CardView cardDurationNight;
		CardView cardWait;
		CardView cardToll;
		CardView cardSurcharge;
		CardView cardDiscount;

		EditText etDistanceDay;
		EditText etDistanceNight;

		EditText etDurationDayHours;
		EditText etDurationDayMinutes;
		EditText etDurationNightHours;
		EditText etDurationNightMinutes;
		EditText etWaitDuration;
		EditText etTollPrice;
		EditText etSurchargePrice;
		EditText etDiscountPrice;

		TextView tvPriceForfaitBase;
		TextView tvPriceForfaitExtra;
		TextView tvPriceDistanceDay;
		TextView tvPriceDistanceNight;
		TextView tvPriceDurationDay;
		TextView tvPriceDurationNight;
		TextView tvPriceWait;
		TextView tvPriceTotal;
		TextView tvPriceDiscountPromoCode;

		Button btnSubmit;
		ProgressBar pbProgressBar;

		// Data
		double? PriceToll = 0;
		/// <summary>
		/// Surcharge and discount, like the toll above, start at 0. They are seeded from the order,
		/// then re-read from the inputs, and each pricing pass replaces them with whatever the
		/// price bundle returns.
		/// </summary>
		double? PriceSurcharge = 0;
		double? PriceDiscount = 0;

		TripOrder Order;

		/// <summary>
		/// Forfait base and range values come only from the price bundle and are used only to build
		/// the forfait hint text.
		/// </summary>
		double? ForfaitPriceBase;
		int? ForfaitDistanceBase;
		int? ForfaitDistanceMin;
		int? ForfaitDistanceMax;

		/// <summary>
		/// Distances are held in metres as multiples of 100, so the inputs show them as kilometres
		/// with one decimal; durations are held as whole minutes.
		/// </summary>
		int? DistanceDay;
		int? DistanceNight;
		int? DistanceForfaitExtra;
		TimeSpan? DurationDay;
		TimeSpan? DurationNight;
		TimeSpan? WaitTime;

		/// <summary>
		/// Computed prices copied from the price bundle; they are all null when no bundle is
		/// returned, and Submit sends 0 in place of null.
		/// </summary>
		double? PriceForfaitBase;
		double? PriceForfaitExtra;
		double? PriceDistanceDay;
		double? PriceDistanceNight;
		double? PriceDurationDay;
		double? PriceDurationNight;
		double? PriceWaitTime;
		double? PriceTotal;

		/// <summary>
		/// The Order* promo fields come from the order's pricing and decide whether a promo code is
		/// passed into pricing; the Price* fields are what the bundle reports back, and these are
		/// what is displayed and submitted.
		/// </summary>
		bool OrderPromoCodeApplied = false;
		PromoCode OrderPromoCode;
			
		bool PricePromoCodeApplied = false;
		double? PricePromoCodeDiscount;

		#endregion

		#region Android

		/// <summary>
		/// UsesVtcActionBar and Layout are assigned before base.OnCreate runs; keep them ahead of
		/// that call.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
			UsesVtcActionBar = true;
			Layout = Resource.Layout.DriverValidationActivityLayout;
			base.OnCreate (bundle);
		}
			
		#endregion

		#region LoadViews

		/// <summary>
		/// Calls the base implementation first, then resolves every view used by this screen.
		/// </summary>
		protected override void LoadViews ()
		{
			base.LoadViews ();
			tovTripOrderView = FindViewById<TripOrderView> (Resource.Id.driverValidationTripOrderView);
			tvEstimatedData = FindViewById<TextView> (Resource.Id.driverValidationTvEstimatedData);
			tvForfaitHint = FindViewById<TextView> (Resource.Id.driverValidationTvForfaitHint);
			topmvPaymentModeView = FindViewById<TripOrderPaymentModeView> (Resource.Id.driverValidationPaymentModeView);

			cardDistanceDay = FindViewById<CardView> (Resource.Id.driverValidationCardDistanceDay);
			cardDistanceNight = FindViewById<CardView> (Resource.Id.driverValidationCardDistanceNight);
			cardDurationDay = FindViewById<CardView> (Resource.Id.driverValidationCardDurationDay);
			cardDurationNight = FindViewById<CardView> (Resource.Id.driverValidationCardDurationNight);
			cardWait = FindViewById<CardView> (Resource.Id.driverValidationCardWait);
			cardToll = FindViewById<CardView> (Resource.Id.driverValidationCardToll);
			cardSurcharge = FindViewById<CardView> (Resource.Id.driverValidationCardSurcharge);
			cardDiscount = FindViewById<CardView> (Resource.Id.driverValidationCardDiscount);

			etDistanceDay = FindViewById<EditText> (Resource.Id.driverValidationEtDistanceDay);
			etDistanceNight = FindViewById<EditText> (Resource.Id.driverValidationEtDistanceNight);

			etDurationDayHours = FindViewById<EditText> (Resource.Id.driverValidationEtDurationDayHours);
			etDurationDayMinutes = FindViewById<EditText> (Resource.Id.driverValidationEtDurationDayMinutes);
			etDurationNightHours = FindViewById<EditText> (Resource.Id.driverValidationEtDurationNightHours);
			etDurationNightMinutes = FindViewById<EditText> (Resource.Id.driverValidationEtDurationNightMinutes);
			etWaitDuration = FindViewById<EditText> (Resource.Id.driverValidationEtWaitDuration);
			etTollPrice = FindViewById<EditText> (Resource.Id.driverValidationEtTollPrice);
			etSurchargePrice = FindViewById<EditText> (Resource.Id.driverValidationEtSurchargePrice);
			etDiscountPrice = FindViewById<EditText> (Resource.Id.driverValidationEtDiscountPrice);

			tvPriceForfaitBase = FindViewById<TextView> (Resource.Id.driverValidationTvPriceForfaitBase);
			tvPriceForfaitExtra = FindViewById<TextView> (Resource.Id.driverValidationTvPriceForfaitExtra);
			tvPriceDistanceDay = FindViewById<TextView> (Resource.Id.driverValidationTvPriceDistanceDay);
			tvPriceDistanceNight = FindViewById<TextView> (Resource.Id.driverValidationTvPriceDistanceNight);
			tvPriceDurationDay = FindViewById<TextView> (Resource.Id.driverValidationTvPriceDurationDay);
			tvPriceDurationNight = FindViewById<TextView> (Resource.Id.driverValidationTvPriceDurationNight);
			tvPriceWait = FindViewById<TextView> (Resource.Id.driverValidationTvPriceWait);
			tvPriceTotal = FindViewById<TextView> (Resource.Id.driverValidationTvPriceTotal);
			tvPriceDiscountPromoCode = FindViewById<TextView> (Resource.Id.driverValidationTvPriceDiscountPromoCode);

			btnSubmit = FindViewById<Button> (Resource.Id.driverValidationBtnSubmit);
			pbProgressBar = FindViewById<ProgressBar> (Resource.Id.driverValidationPbProgressBar);
		}

		#endregion

		#region InitUI

		/// <summary>
		/// Wires the submit button and starts in the idle state, with the button visible and the
		/// progress bar gone.
		/// </summary>
		protected override void InitUI ()
		{
			base.InitUI ();
			if (btnSubmit != null) {
				btnSubmit.Click += (sender, e) => {
					Submit ();
				};
			}
			SetProgressState (inProgress: false);
		}

		#endregion

		#region BindInputs

		/// <summary>
		/// Tapping a card moves focus to its field. Each text change triggers Refresh, which
		/// recomputes prices and labels but does not rewrite the fields. Each focus change goes to
		/// OnInputFocusChange, which normalises the fields once editing leaves one. Init calls this
		/// only after ApplyInitialData, so filling the fields the first time raises no Refresh.
		/// </summary>
		void BindInputs()
		{
			if (cardDistanceDay != null) {
				cardDistanceDay.Click += (sender, e) => {
					FocusInput(etDistanceDay);
				};
			}
			if (cardDistanceNight != null) {
				cardDistanceNight.Click += (sender, e) => {
					FocusInput(etDistanceNight);
				};
			}
			if (cardDurationDay != null) {
				cardDurationDay.Click += (sender, e) => {
					// The duration cards toggle between their two fields: the first tap focuses
					// minutes, and a tap while minutes has focus moves to hours.
					if(etDurationDayMinutes.IsFocused)
						FocusInput(etDurationDayHours);
					else
						FocusInput(etDurationDayMinutes);
				};
			}
			if (cardDurationNight != null) {
				cardDurationNight.Click += (sender, e) => {
					if(etDurationNightMinutes.IsFocused)
						FocusInput(etDurationNightHours);
					else
						FocusInput(etDurationNightMinutes);
				};
			}
			if (cardWait != null) {
				cardWait.Click += (sender, e) => {
					FocusInput(etWaitDuration);
				};
			}
			if (cardToll != null) {
				cardToll.Click += (sender, e) => {
					FocusInput(etTollPrice);
				};
			}
			if (cardSurcharge != null) {
				cardSurcharge.Click += (sender, e) => {
					FocusInput(etSurchargePrice);
				};
			}
			if (cardDiscount != null) {
				cardDiscount.Click += (sender, e) => {
					FocusInput(etDiscountPrice);
				};
			}

			if (etDistanceDay != null) {
				etDistanceDay.TextChanged += (sender, e) => {
					Refresh();
				};
				etDistanceDay.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etDistanceNight != null) {
				etDistanceNight.TextChanged += (sender, e) => {
					Refresh();
				};
				etDistanceNight.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etDurationDayHours != null) {
				etDurationDayHours.TextChanged += (sender, e) => {
					Refresh();
				};
				etDurationDayHours.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etDurationDayMinutes != null) {
				etDurationDayMinutes.TextChanged += (sender, e) => {
					Refresh();
				};
				etDurationDayMinutes.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etDurationNightHours != null) {
				etDurationNightHours.TextChanged += (sender, e) => {
					Refresh();
				};
				etDurationNightHours.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etDurationNightMinutes != null) {
				etDurationNightMinutes.TextChanged += (sender, e) => {
					Refresh();
				};
				etDurationNightMinutes.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etWaitDuration != null) {
				etWaitDuration.TextChanged += (sender, e) => {
					Refresh();
				};
				etWaitDuration.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etTollPrice != null) {
				etTollPrice.TextChanged += (sender, e) => {
					Refresh();
				};
				etTollPrice.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etSurchargePrice != null) {
				etSurchargePrice.TextChanged += (sender, e) => {
					Refresh();
				};
				etSurchargePrice.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
			if (etDiscountPrice != null) {
				etDiscountPrice.TextChanged += (sender, e) => {
					Refresh();
				};
				etDiscountPrice.FocusChange += (sender, e) => {
					this.OnInputFocusChange(sender as EditText);
				};
			}
		}

		/// <summary>
		/// When a field loses focus, all fields that are not focused are rewritten from the parsed
		/// values. For example, typing 12.34 km is shown again as 12.3. When a field gains focus,
		/// the cursor is moved to the end of its text.
		/// </summary>
		void OnInputFocusChange(EditText input)
		{
			if (input == null)
				return;

			if (!input.IsFocused) {
				this.UpdateInputs ();
				return;
			}

			// The selection is set after a 100 ms delay and posted back with RunOnUiThread,
			// because the ContinueWith continuation is not guaranteed to run on the UI thread.
			Task.Delay (100).ContinueWith (task => {
				this.RunOnUiThread (() => {
					input.SetSelection(input.Length());
				});
			});

		}

		void FocusInput(EditText input)
		{
			if (input != null) {
				AndroidUtils.FocusInput (this, input);
			}
		}

		#endregion

		#region Init

		/// <summary>
		/// SetupOrder loads the order and fills the header views, and ApplyInitialData seeds the
		/// fields and prices from it. BindInputs comes last so that those first writes to the
		/// inputs do not raise Refresh.
		/// </summary>
		protected override void Init ()
		{
			base.Init ();
			SetupOrder ();
			ApplyInitialData ();
			BindInputs ();
		}

		#endregion

		#region OnOptionsItemSelected

		/// <summary>
		/// Every menu item, including the up arrow, acts as back, and the event is always reported
		/// as handled.
		/// </summary>
		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			OnBackPressed ();

			return true;
		}

		#endregion

		#region Actions

		void Submit()
		{
			if(this.Order == null)
				return;

			// The check uses the driver's entered distances, not the measured ones. For example,
			// 3000 m of day plus 1500 m of night gives 4500 m; against a minimum of 5000 m this
			// shows the alert and nothing is sent.
			int totalDistanceReal = (DistanceDay ?? 0) + (DistanceNight ?? 0);
			int totalDistanceMin = VtcApp.TripOrders.GetMinTotalDistDriverCanValidate(Order);
			if (totalDistanceReal < totalDistanceMin) {
				AndroidUtils.Alert (
					this, 
					GetString(Resource.String.alertWarningTitle), 
					GetString(Resource.String.alertTripValidationTotalDistanceTooShort, CoreUtils.FormattedDistance((double)totalDistanceMin)), 
					null);
				return;
			}

			// Hides the submit button and shows the progress bar until one of the request
			// callbacks restores them.
			SetProgressState ();


			// Each corrected value is paired with its measured counterpart from the order. Prices
			// are the last ones computed by UpdatePrices, and any null among them is sent as 0.
			ValidationDriver validation = new ValidationDriver () {
				OrderRemoteId = Order.RemoteId,

				DistanceDay = this.DistanceDay,
				DistanceDayMeasured = this.Order == null ? null : this.Order.DistanceMeasuredDay,
				DistanceNight = this.DistanceNight,
				DistanceNightMeasured = this.Order == null ? null : this.Order.DistanceMeasuredNight,
				DurationDay = this.DurationDay,
				DurationDayMeasured = this.Order == null ? null : this.Order.DurationMeasuredDay,
				DurationNight = this.DurationNight,
				DurationNightMeasured = this.Order == null ? null : this.Order.DurationMeasuredNight,

				WaitTime = this.WaitTime,
				WaitTimeMeasured = this.Order == null ? null : this.Order.WaitTimeMeasured,

				OrderStartDate = Order.StartDateReal,
				OrderEndDate = Order.EndDateReal,

				PriceDistanceDay = this.PriceDistanceDay ?? 0,
				PriceDistanceNight = this.PriceDistanceNight ?? 0,
				PriceDurationDay = this.PriceDurationDay ?? 0,
				PriceDurationNight = this.PriceDurationNight ?? 0,
				PriceToll = this.PriceToll ?? 0,
				PriceWaiting = this.PriceWaitTime ?? 0,
				PriceSurcharge = this.PriceSurcharge ?? 0,
				PriceDiscount = this.PriceDiscount ?? 0,
				PriceDiscountPromoCode = this.PricePromoCodeDiscount ?? 0,
				PriceTotal = this.PriceTotal ?? 0,

				PriceForfaitBase = this.PriceForfaitBase ?? 0,
				PriceForfaitExtra = this.PriceForfaitExtra ?? 0,
				DistanceForfaitExtra = this.DistanceForfaitExtra ?? 0,

				PromoCodeApplied = this.PricePromoCodeApplied
			};

			// Both callbacks switch back to the UI thread. On success the activity finishes; on
			// error the button comes back and the error is shown, with the entered values kept for
			// another try.
			VtcApp.UserDriver.RequestOrderValidation (validation, 
				(posted) => { 
					RunOnUiThread (() => { SetProgressState (inProgress: false); Finish (); });
				},
				(requestId, error)=>{
					RunOnUiThread (() => { SetProgressState (inProgress: false); VtcApp.OperationError.ShowAlert(this, error); });
				});
		}

		#endregion

		#region Data

		/// <summary>
		/// Exposes the shared DisplayController.Instance.
		/// </summary>
		public DisplayController DisplayController {
			get {
				return DisplayController.Instance;
			}
		}

		/// <summary>
		/// If Intent or Extras is null, orderId is null; if Extras exists without the key,
		/// Android's GetInt yields 0. Either value goes to GetOrderWithId as it is.
		/// </summary>
		void GetOrder()
		{
			int? orderId = Intent?.Extras?.GetInt ("order_id");
			this.Order = VtcApp.TripOrders.GetOrderWithId (orderId);

			// Only for status "5": the trip durations are recomputed, and the measured duration,
			// distance and wait values plus the estimated toll are copied into the real fields.
			// The form then starts from those values.
			if (this.Order?.Status == "5") {
				VtcApp.UserDriver.ComputeTripDuration (this.Order);

				this.Order.WaitTimeReal = this.Order.WaitTimeMeasured;
				this.Order.DurationRealDay = this.Order.DurationMeasuredDay;
				this.Order.DurationRealNight = this.Order.DurationMeasuredNight;
				this.Order.DistanceRealDay = this.Order.DistanceMeasuredDay;
				this.Order.DistanceRealNight = this.Order.DistanceMeasuredNight;
				this.Order.PriceToll = this.Order.PriceTollEstimated;
			}
		}

		#endregion

		#region UI Utils

		/// <summary>
		/// If no order is found, the header views keep their layout content and nothing else is
		/// filled.
		/// </summary>
		void SetupOrder()
		{
			GetOrder ();

			if (this.Order == null) {
				return;
			}

			if (tovTripOrderView != null) {
				tovTripOrderView.SetTripOrder (this.Order);
				tovTripOrderView.SetDate (GetString (Resource.String.labelPickUpDate));
				tovTripOrderView.SetTagVisible (visible: false);
				tovTripOrderView.SetPromoCodeVisibleIfApplied (visible: true);
			}
			if (tvEstimatedData != null) {
				// The estimated distance and duration are passed to SmartJoin with a " - "
				// separator, and the result is inserted into the estimated-data string resource.
				tvEstimatedData.Text = GetString (
					Resource.String.tripEstimatedDataLabel, 
					new Java.Lang.Object[] { 
						CoreUtils.Strings.SmartJoin(
							" - ",
							CoreUtils.FormattedDistance(Order.DistanceEstimated == null ? (double?)null : Order.DistanceEstimated.Value),
							CoreUtils.FormattedDuration (Order.DurationEstimated, CoreUtils.DurationFormatEnum.Default)
						)
					});
			}
			if (topmvPaymentModeView != null) {
				topmvPaymentModeView.SetTripOrder (this.Order);
			}
		}

		/// <summary>
		/// Defaults to the busy state. The button and the progress bar are always in opposite
		/// visibility states.
		/// </summary>
		void SetProgressState(bool inProgress = true)
		{
			if (btnSubmit != null) {
				btnSubmit.Visibility = inProgress ? ViewStates.Gone : ViewStates.Visible;
			}
			if (pbProgressBar != null) {
				pbProgressBar.Visibility = inProgress ? ViewStates.Visible : ViewStates.Gone;
			}
		}

		#endregion

		#region Update

		/// <summary>
		/// Reloads the order through GetOrder and rounds its real values down; null values become
		/// 0. Durations drop to whole minutes (12 min 50 s becomes 12 min), distances drop to a
		/// multiple of 100 (12345 becomes 12300), and prices drop to the cent (4.567 becomes 4.56).
		/// </summary>
		void ReadFromOrder()
		{
			GetOrder ();

			if (this.Order == null)
				return;
			
			this.WaitTime = TimeSpan.FromMinutes (Math.Floor (Order.WaitTimeReal == null ? 0 : Order.WaitTimeReal.Value.TotalMinutes));
			this.DurationDay = TimeSpan.FromMinutes (Math.Floor (Order.DurationRealDay == null ? 0 : Order.DurationRealDay.Value.TotalMinutes));
			this.DurationNight = TimeSpan.FromMinutes (Math.Floor (Order.DurationRealNight == null ? 0 : Order.DurationRealNight.Value.TotalMinutes));

			this.DistanceDay = Order.DistanceRealDay == null ? 0 : (int)(Math.Floor(Order.DistanceRealDay.Value / 100D) * 100);
			this.DistanceNight = Order.DistanceRealNight == null ? 0 : (int)(Math.Floor(Order.DistanceRealNight.Value / 100D) * 100);

			this.PriceToll = Order.PriceToll == null ? 0 : (Math.Floor(Order.PriceToll.Value * 100) / 100);
			this.PriceSurcharge = Order.PriceSurcharge == null ? 0 : (Math.Floor(Order.PriceSurcharge.Value * 100) / 100);
			this.PriceDiscount = Order.PriceDiscount == null ? 0 : (Math.Floor(Order.PriceDiscount.Value * 100) / 100);

			// The promo state comes from the order's Pricing; if Pricing is null, no promo code is
			// considered applied.
			this.OrderPromoCodeApplied = this.Order.Pricing?.PromoCodeApplied ?? false;
			this.OrderPromoCode = this.Order.Pricing?.PromoCode;
			this.PricePromoCodeDiscount = Order.PriceDiscountPromoCode == null ? 0 : (Math.Floor(Order.PriceDiscountPromoCode.Value * 100) / 100);
		}

		/// <summary>
		/// Parses every input into the fields. An empty or unparsable field gives 0 from
		/// int.TryParse; for CoreUtils.TryParseDouble, the result depends on that helper.
		/// </summary>
		void ReadFromUI()
		{
			double _DistanceDayKm;
			CoreUtils.TryParseDouble (etDistanceDay?.Text, out _DistanceDayKm);
			// Kilometres are rounded to one decimal, away from zero, and stored as metres. For
			// example, 12.34 becomes 123.4, then 123, then 12300; 12.35 becomes 123.5, then 124,
			// then 12400.
			this.DistanceDay = (int)(Math.Round (_DistanceDayKm * 10, MidpointRounding.AwayFromZero)) * 100;

			double _DistanceNightKm;
			CoreUtils.TryParseDouble (etDistanceNight?.Text, out _DistanceNightKm);
			this.DistanceNight = (int)(Math.Round (_DistanceNightKm * 10, MidpointRounding.AwayFromZero)) * 100;

			int _DurationDayHours;
			int.TryParse (etDurationDayHours?.Text, out _DurationDayHours);

			int _DurationDayMinutes;
			int.TryParse (etDurationDayMinutes?.Text, out _DurationDayMinutes);

			// Minutes are not capped at 59, so 1 hour and 75 minutes is read as 135 minutes.
			this.DurationDay = TimeSpan.FromMinutes (_DurationDayHours * 60 + _DurationDayMinutes);

			int _DurationNightHours;
			int.TryParse (etDurationNightHours?.Text, out _DurationNightHours);

			int _DurationNightMinutes;
			int.TryParse (etDurationNightMinutes?.Text, out _DurationNightMinutes);

			this.DurationNight = TimeSpan.FromMinutes (_DurationNightHours * 60 + _DurationNightMinutes);

			int _WaitDurationMinutes;
			int.TryParse (etWaitDuration?.Text, out _WaitDurationMinutes);
			this.WaitTime = TimeSpan.FromMinutes (_WaitDurationMinutes);

			// Prices

			double _PriceToll;
			CoreUtils.TryParseDouble (etTollPrice?.Text, out _PriceToll);
			// Prices are rounded to the cent, away from zero; for example, 3.125 becomes 3.13.
			this.PriceToll = Math.Round (_PriceToll, 2, MidpointRounding.AwayFromZero);

			double _PriceSurcharge;
			CoreUtils.TryParseDouble (etSurchargePrice?.Text, out _PriceSurcharge);
			this.PriceSurcharge = Math.Round (_PriceSurcharge, 2, MidpointRounding.AwayFromZero);

			double _PriceDiscount;
			CoreUtils.TryParseDouble (etDiscountPrice?.Text, out _PriceDiscount);
			this.PriceDiscount = Math.Round (_PriceDiscount, 2, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Passes the current values to the shared price computation, and includes the order's
		/// promo code only if the order had it applied. Every derived field is then overwritten
		/// from the bundle, including toll, surcharge and discount, so the inputs can later show
		/// the bundle's values rather than the typed ones. When the bundle is null, every field
		/// becomes null and the promo flag becomes false.
		/// </summary>
		void UpdatePrices()
		{
			VtcApp.TripOrders.OrderPriceBundle bundle = VtcApp.TripOrders.GetPriceBundle (
				this.Order,
				this.DistanceDay,
				this.DistanceNight,
				this.DurationDay,
				this.DurationNight,
				this.WaitTime,
				this.PriceToll,
				this.PriceSurcharge,
				this.PriceDiscount,
				this.OrderPromoCodeApplied ? this.OrderPromoCode : null
			);

			this.ForfaitDistanceBase = bundle?.ForfaitDistanceBase;
			this.ForfaitDistanceMin = bundle?.ForfaitDistanceMin;
			this.ForfaitDistanceMax = bundle?.ForfaitDistanceMax;
			this.ForfaitPriceBase = bundle?.ForfaitPriceBase;
			this.PriceForfaitBase = bundle?.PriceForfaitBase;
			this.PriceForfaitExtra = bundle?.PriceForfaitExtra;
			this.PriceDistanceDay = bundle?.PriceDistanceDay;
			this.PriceDistanceNight = bundle?.PriceDistanceNight;
			this.PriceDurationDay = bundle?.PriceDurationDay;
			this.PriceDurationNight = bundle?.PriceDurationNight;
			this.PriceWaitTime = bundle?.PriceWaitTime;
			this.PriceTotal = bundle?.PriceTotal;		
			this.PriceToll = bundle?.PriceToll;
			this.PriceSurcharge = bundle?.PriceSurcharge;
			this.PriceDiscount = bundle?.PriceDiscount;
			this.DistanceForfaitExtra = bundle?.DistanceForfaitExtra;
			this.PricePromoCodeApplied = bundle?.PromoCodeApplied ?? false;
			this.PricePromoCodeDiscount = bundle?.PriceDiscountPromoCode;
		}

		/// <summary>
		/// Builds the forfait hint from the base price, the base distance and an analysis part
		/// listing the minimum and maximum distances. Each missing piece is passed to SmartJoin as
		/// null. When the combined text is blank, the hint view is hidden.
		/// </summary>
		void UpdateHintForfait()
		{
			string priceForfait = CoreUtils.FormattedPrice (this.ForfaitPriceBase, withCurrencySymbol: false);
			string labelForfaitPrice = priceForfait;

			string distanceForfait = CoreUtils.FormattedDistance (this.ForfaitDistanceBase == null ? (double?)null : (double)this.ForfaitDistanceBase.Value);

			string analyzeDistanceMin = CoreUtils.FormattedDistance (this.ForfaitDistanceMin == null ? (double?)null : (double)this.ForfaitDistanceMin.Value);
			string analyzeDistanceMax = CoreUtils.FormattedDistance (this.ForfaitDistanceMax == null ? (double?)null : (double)this.ForfaitDistanceMax.Value);
			string analyze = CoreUtils.Strings.SmartJoin (
				" - ", 
				string.IsNullOrWhiteSpace (analyzeDistanceMin) ? null : GetString (Resource.String.tripForfaitHintMin, analyzeDistanceMin), 
				string.IsNullOrWhiteSpace (analyzeDistanceMax) ? null : GetString (Resource.String.tripForfaitHintMax, analyzeDistanceMax)
			);
			string labelForfaitAnalyze = string.IsNullOrWhiteSpace (analyze) ? null : GetString (Resource.String.tripForfaitHintAnalysis, analyze);

			string labelForfaitDistance = CoreUtils.Strings.SmartJoin (
				" ",
				distanceForfait,
				labelForfaitAnalyze);
			
			string labelForfaitBoth = CoreUtils.Strings.SmartJoin (" - ", labelForfaitPrice, labelForfaitDistance);

			string labelForfait = string.IsNullOrWhiteSpace (labelForfaitBoth) ? null : GetString (Resource.String.labelForfait, labelForfaitBoth);

			if (tvForfaitHint != null) {
				tvForfaitHint.Visibility = string.IsNullOrWhiteSpace(labelForfait) ? ViewStates.Gone : ViewStates.Visible;
				tvForfaitHint.Text = labelForfait;
			}
		}

		/// <summary>
		/// A null price is displayed as 0. The promo discount is displayed only when the bundle
		/// reports the code as applied; otherwise it shows 0.
		/// </summary>
		void UpdateLabels()
		{
			this.UpdateHintForfait ();

			if (tvPriceForfaitBase != null) {
				tvPriceForfaitBase.Text = CoreUtils.FormattedPrice (this.PriceForfaitBase ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceForfaitExtra != null) {
				tvPriceForfaitExtra.Text = CoreUtils.FormattedPrice (this.PriceForfaitExtra ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceDistanceDay != null) {
				tvPriceDistanceDay.Text = CoreUtils.FormattedPrice (this.PriceDistanceDay ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceDistanceNight != null) {
				tvPriceDistanceNight.Text = CoreUtils.FormattedPrice (this.PriceDistanceNight ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceDurationDay != null) {
				tvPriceDurationDay.Text = CoreUtils.FormattedPrice (this.PriceDurationDay ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceDurationNight != null) {
				tvPriceDurationNight.Text = CoreUtils.FormattedPrice (this.PriceDurationNight ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceWait != null) {
				tvPriceWait.Text = CoreUtils.FormattedPrice (this.PriceWaitTime ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceTotal != null) {
				tvPriceTotal.Text = CoreUtils.FormattedPrice (this.PriceTotal ?? 0, withCurrencySymbol: false);
			}
			if (tvPriceDiscountPromoCode != null) {
				double discount = 0.0;
				if (this.PricePromoCodeApplied) {
					discount = this.PricePromoCodeDiscount ?? 0.0;
				}
				tvPriceDiscountPromoCode.Text = CoreUtils.FormattedPrice (discount, withCurrencySymbol: false);
			}
		}

		/// <summary>
		/// A focused field is never rewritten, so the text being typed is left alone. A null value
		/// is treated as 0. A zero value is shown as the field's hint with empty text, so the field
		/// looks blank but shows a formatted 0. Writing Text raises TextChanged, so once BindInputs
		/// has run, each rewrite also triggers Refresh.
		/// </summary>
		void UpdateInput(EditText editText, double? value, string format = "", Func<double, string> formatter = null)
		{
			if (editText != null && !editText.IsFocused) {
				if (formatter == null) {
					formatter = (v) => v.ToString (format);
				}
				value = value ?? 0;

				string valueText = formatter?.Invoke (value.Value);

				if (value == 0 && value != null) {
					editText.Hint = valueText;
					editText.Text = string.Empty;
				} else {
					editText.Text = valueText;
				}
			}
		}

		/// <summary>
		/// Converts the fields back into display units. Distances are divided by 1000 and formatted
		/// with one decimal, so 12300 is shown as 12.3. Durations are split into whole hours and
		/// the minute component: 135 minutes gives Floor(2.25), which is 2, and 15.
		/// </summary>
		void UpdateInputs()
		{
			var formatterDistance = new Func<double, string>((value) => CoreUtils.FormattedNumber (value, 1));
			this.UpdateInput (etDistanceDay, this.DistanceDay == null ? 0 : this.DistanceDay.Value / 1000D, formatter: formatterDistance);
			this.UpdateInput (etDistanceNight, this.DistanceNight == null ? 0 : this.DistanceNight.Value / 1000D, formatter: formatterDistance);

			this.UpdateInput (etDurationDayHours, this.DurationDay == null ? 0 : Math.Floor(this.DurationDay.Value.TotalHours));
			this.UpdateInput (etDurationDayMinutes, this.DurationDay == null ? 0 : this.DurationDay.Value.Minutes);

			this.UpdateInput (etDurationNightHours, this.DurationNight == null ? 0 : Math.Floor(this.DurationNight.Value.TotalHours));
			this.UpdateInput (etDurationNightMinutes, this.DurationNight == null ? 0 : this.DurationNight.Value.Minutes);

			this.UpdateInput (etWaitDuration, this.WaitTime == null ? 0 : Math.Floor(this.WaitTime.Value.TotalMinutes));

			// Toll, surcharge and discount use the price formatter without a currency symbol,
			// which is the same format the price labels use.
			var formatterPrice = new Func<double, string>((value) => CoreUtils.FormattedPrice (value, withCurrencySymbol: false));
			this.UpdateInput (etTollPrice, this.PriceToll, formatter: formatterPrice);
			this.UpdateInput (etSurchargePrice, this.PriceSurcharge, formatter: formatterPrice);
			this.UpdateInput (etDiscountPrice, this.PriceDiscount, formatter: formatterPrice);
		}

		/// <summary>
		/// The initial pass starts from the order's values and is the only path besides focus loss
		/// that fills the input fields.
		/// </summary>
		void ApplyInitialData()
		{
			this.ReadFromOrder ();
			this.UpdatePrices ();
			this.UpdateLabels ();
			this.UpdateInputs ();
		}

		/// <summary>
		/// Runs on every text change: it reads the inputs, recomputes prices and updates the
		/// labels, and leaves the fields for OnInputFocusChange to rewrite.
		/// </summary>
		void Refresh()
		{
			this.ReadFromUI ();
			this.UpdatePrices ();
			this.UpdateLabels ();
		}

		#endregion
	}
}
