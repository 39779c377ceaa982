using Android.App;
using Android.OS;
using Android.Widget;
using System;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Support.V7.Widget;
using VTCMobile_Core;

namespace VTCMobile_Android
{
    /// <summary>
    /// ConfigurationChanges lists orientation and screen size, so rotating the device does not
    /// recreate the activity and the loaded order and bound views stay in place. StateHidden keeps
    /// the soft keyboard closed when the screen opens.
    /// </summary>
    [Activity(Label = "@string/activityLabelTravelerOrderValidation", Icon = "@mipmap/icon", WindowSoftInputMode = SoftInput.StateHidden, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class TravelerValidationActivity : VtcActivity
    {
        /// <summary>
        /// The view fields stay null until LoadViews looks them up, and every later use checks for
        /// null, so a layout without one of these views still works.
        /// </summary>
        private TripOrderView tovTripOrderView = null;
        private CardView cardBase = null;
        private CardView cardWait = null;
        private CardView cardToll = null;
        private CardView cardSurcharge = null;
        private CardView cardDiscount = null;
        private TextView tvPriceForfaitBase = null;
        private TextView tvPriceForfaitExtra = null;
        private TextView tvPriceBase = null;
        private TextView tvPriceWait = null;
        private TextView tvPricePromoCodeDiscount = null;
        private TextView tvPriceToll = null;
        private TextView tvPriceSurcharge = null;
        private TextView tvPriceDiscount = null;
        private TextView tvPriceTotal = null;
        private TripOrderPaymentModeView topmvPaymentModeView = null;
        private Button btnSubmit = null;
        private ProgressBar pbProgressBar = null;
        private CardView cardValidationManual = null;
        private CardView cardContestation = null;

        /// <summary>
        /// Cached copy of the pending validation order, which GetOrder refreshes; it is null
        /// whenever TripOrders reports no such order.
        /// </summary>
        private TripOrder Order = null;

        protected override void OnCreate(Bundle bundle)
        {
            // Both settings are assigned before base.OnCreate, so anything the base class does
            // with them during creation sees these values.
            UsesVtcActionBar = true;
            Layout = Resource.Layout.TravelerValidation;

            base.OnCreate(bundle);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The pending validation can disappear while the screen is in the background, for
            // instance after the payment page cleared it, so the screen closes itself on return.
            if (!PopupStillValid())
            {
                Finish();
            }
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            tovTripOrderView = FindViewById<TripOrderView>(Resource.Id.viewTripOrder);

            cardBase = FindViewById<CardView>(Resource.Id.viewPriceBase);
            cardWait = FindViewById<CardView>(Resource.Id.viewPriceWait);
            cardToll = FindViewById<CardView>(Resource.Id.viewPriceToll);
            cardSurcharge = FindViewById<CardView>(Resource.Id.viewPriceSurcharge);
            cardDiscount = FindViewById<CardView>(Resource.Id.viewPriceDiscount);

            tvPriceForfaitBase = FindViewById<TextView>(Resource.Id.tvForfaitBase);
            tvPriceForfaitExtra = FindViewById<TextView>(Resource.Id.tvForfaitExtra);
            tvPriceBase = FindViewById<TextView>(Resource.Id.tvBasePrice);
            tvPriceWait = FindViewById<TextView>(Resource.Id.tvWaitPrice);
            tvPricePromoCodeDiscount = FindViewById<TextView>(Resource.Id.tvPromoCodeDiscountPrice);
            tvPriceToll = FindViewById<TextView>(Resource.Id.tvTollPrice);
            tvPriceSurcharge = FindViewById<TextView>(Resource.Id.tvSurchargePrice);
            tvPriceDiscount = FindViewById<TextView>(Resource.Id.tvDiscountPrice);
            tvPriceTotal = FindViewById<TextView>(Resource.Id.tvTotalPrice);
            topmvPaymentModeView = FindViewById<TripOrderPaymentModeView>(Resource.Id.viewPaymentMode);
            btnSubmit = FindViewById<Button>(Resource.Id.btnSubmit);
            pbProgressBar = FindViewById<ProgressBar>(Resource.Id.pbProgressBar);
            cardValidationManual = FindViewById<CardView>(Resource.Id.viewValidationManual);
            cardContestation = FindViewById<CardView>(Resource.Id.viewContestation);
        }

        protected override void InitUI()
        {
            base.InitUI();

            // Each handler is attached only when its view exists in the layout.
            if (btnSubmit != null)
            {
                btnSubmit.Click += (object sender, EventArgs e) =>
                {
                    Submit();
                };
            }
            if (cardContestation != null)
            {
                cardContestation.Click += (object sender, EventArgs e) =>
                {
                    Contest();
                };
            }
            if (cardValidationManual != null)
            {
                cardValidationManual.Click += (object sender, EventArgs e) =>
                {
                    ValidationManual();
                };
            }

            // The screen starts idle, with the submit button shown and the spinner hidden.
            SetProgressState(false);
        }

        /// <summary>
        /// Shows exactly one of the button and the spinner. Invisible rather than Gone keeps their
        /// layout space, so nothing shifts when they swap. The default argument means a bare call
        /// enters the busy state.
        /// </summary>
        private void SetProgressState(bool inProgress = true)
        {
            if (btnSubmit != null)
            {
                btnSubmit.Visibility = inProgress ? ViewStates.Invisible : ViewStates.Visible;
            }

            if (pbProgressBar != null)
            {
                pbProgressBar.Visibility = inProgress ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        protected override void Init()
        {
            base.Init();

            // Fills the views from the pending order once the base initialisation has finished.
            SetupOrder();
        }

        protected override void SubscribeEvents()
        {
            // Removing before adding keeps a second call from subscribing twice. A new delegate
            // for the same method on the same instance compares equal, so the removal finds the
            // earlier one.
            VtcApp.TripOrders.TravelerOrderValidationCancelled -= new VtcApp.TripOrders.OrderValidationCancelledEvent(OnValidationCancelled);
            VtcApp.TripOrders.TravelerOrderValidationCancelled += new VtcApp.TripOrders.OrderValidationCancelledEvent(OnValidationCancelled);
        }

        protected override void UnsubscribeEvents()
        {
            VtcApp.TripOrders.TravelerOrderValidationCancelled -= new VtcApp.TripOrders.OrderValidationCancelledEvent(OnValidationCancelled);
            // The two static completion events are subscribed only in ValidationManual and
            // Contest. Removing a handler that was never added does nothing, so this is fine
            // whichever of them ran.
            TravelerValidationManualActivity.OperationComplete -= new TravelerValidationManualActivity.OperationCompleteEvent(OnValidationManualComplete);
            TravelerContestationActivity.OperationComplete -= new TravelerContestationActivity.OperationCompleteEvent(OnContestationComplete);
        }

        public override void OnBackPressed()
        {
            // While a validation is pending, the back press is swallowed, so the passenger cannot
            // leave without answering.
            if (!PopupStillValid())
            {
                base.OnBackPressed();
            }            
        }

        private void ValidationManual()
        {
            // Every action first re-checks that a validation is still pending and closes the
            // screen if not.
            if (!PopupStillValid())
            {
                Finish();
                return;
            }

            // Re-reads the order so the id sent is that of the currently pending order, not the
            // one cached at startup.
            GetOrder();

            if (Order != null && Order.RemoteId != null)
            {
                Intent intent = new Intent(this, typeof(TravelerValidationManualActivity));
                // RemoteId is nullable; Value is read only after the null check above and is
                // passed under the key order_id.
                intent.PutExtra("order_id", Order.RemoteId.Value);
                StartActivity(intent);

                // These are static events on the other activity. Removing before adding stops
                // repeated taps from stacking handlers; UnsubscribeEvents removes them when this
                // screen is destroyed.
                TravelerValidationManualActivity.OperationComplete -= new TravelerValidationManualActivity.OperationCompleteEvent(OnValidationManualComplete);
                TravelerValidationManualActivity.OperationComplete += new TravelerValidationManualActivity.OperationCompleteEvent(OnValidationManualComplete);
            }
        }

        private void Contest()
        {
            if (!PopupStillValid())
            {
                Finish();
                return;
            }

            GetOrder();

            if (Order != null && Order.RemoteId != null)
            {
                Intent intent = new Intent(this, typeof(TravelerContestationActivity));
                intent.PutExtra("order_id", Order.RemoteId.Value);
                StartActivity(intent);

                TravelerContestationActivity.OperationComplete -= new TravelerContestationActivity.OperationCompleteEvent(OnContestationComplete);
                TravelerContestationActivity.OperationComplete += new TravelerContestationActivity.OperationCompleteEvent(OnContestationComplete);
            }
        }

        private void Submit()
        {
            if (!PopupStillValid())
            {
                Finish();
                return;
            }

            // Hiding the button while the request runs prevents a second submission from repeated
            // taps.
            SetProgressState(true);

            // Sends an approval: no problem flagged and no comment.
            ValidationTraveler validation = new ValidationTraveler() { Problem = false, Comment = null };
            VtcApp.TripOrders.RequestTravelerPendingValidationResponse(validation, (requestId, payment_failed, payment_secure_mode_url) =>
            {
                // The callbacks update views, which must happen on the UI thread.
                RunOnUiThread(() =>
                {

                    // Core hands a payment URL only when the card payment needs its secure
                    // mode; it is opened in the browser as the other screens do.
                    if (payment_secure_mode_url != null)
                    {
                        // Clear the pending validation before opening online payment. This
                        // screen's validation state then no longer holds the order.
                        VtcApp.TripOrders.ClearTravelerPendingValidation();
                        // In this branch neither the progress state is reset nor the screen
                        // finished. When the passenger comes back from the browser, OnResume
                        // closes the screen if clearing has left no pending validation.
                        Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(payment_secure_mode_url + "?success_url=tp://success"));
                        StartActivity(intent);
                    }
                    else
                    {
                        // Reloads the views from the pending order before closing; if no order
                        // remains, SetupOrder returns without touching them.
                        SetupOrder();
                        Finish();
                    }
                    // The orders and the profile are refreshed on both outcomes.
                    VtcApp.RequestFullRemoteSync();                    
                });
            },
            (requestId, error) =>
            {                
                RunOnUiThread(() =>
                {
                    // Every error restores the submit button first, whatever its kind.
                    SetProgressState(false);
                    // Only a refusal (HTTP 403) leads away from this screen, to the login. Other
                    // errors just bring the submit button back so the passenger can try again.
                    if (error == VtcApp.OperationError.OperationNotAllowed)
                    {
                        VtcApp.TripOrders.ClearTravelerPendingValidation();
                        VtcApp.RequestFullRemoteSync();
                        StartActivity(typeof(LoginActivity));
                    }
                });
            });
        }

        /// <summary>
        /// Inside the getter, DisplayController names the type, so this returns the shared static
        /// instance rather than recursing into the property.
        /// </summary>
        public DisplayController DisplayController
        {
            get
            {
                return DisplayController.Instance;
            }
        }

        private void GetOrder()
        {
            // Overwrites the cache on every call, including with null when nothing is pending.
            Order = VtcApp.TripOrders.GetTravelerPendingValidationOrder();
        }

        private void SetupOrder()
        {
            GetOrder();

            // With no pending order the views keep whatever they showed before.
            if (Order == null)
            {
                return;
            }

            if (tovTripOrderView != null)
            {
                tovTripOrderView.SetTripOrder(Order);
                tovTripOrderView.SetDate(GetString(Resource.String.validation_passenger_date));
                tovTripOrderView.SetTagVisible(false);
                tovTripOrderView.SetPromoCodeVisibleIfApplied(true);
            }

            if (tvPriceForfaitBase != null)
            {
                tvPriceForfaitBase.Text = GetPriceString(Order.PriceForfaitBase);
            }

            if (tvPriceForfaitExtra != null)
            {
                tvPriceForfaitExtra.Text = GetPriceString(Order.PriceForfaitExtra);
            }

            if (tvPriceBase != null)
            {
                tvPriceBase.Text = GetPriceString(Order.PriceBase);
            }

            if (tvPriceWait != null)
            {
                tvPriceWait.Text = GetPriceString(Order.PriceWaiting);
            }

            // Pricing may be null. The null-conditional then yields a null bool?, and comparing
            // with true turns that into false. For example, Pricing null gives false, and
            // PromoCodeApplied true gives true.
            bool promoCodeApplied = Order.Pricing?.PromoCodeApplied == true;

            if (tvPricePromoCodeDiscount != null)
            {
                // When no promo code applies, null is passed, so the line shows "-" even if
                // PriceDiscountPromoCode holds a value.
                tvPricePromoCodeDiscount.Text = GetPriceString(promoCodeApplied ? Order.PriceDiscountPromoCode : null);
            }

            if (tvPriceToll != null)
            {
                tvPriceToll.Text = GetPriceString(Order.PriceToll);
            }

            if (tvPriceSurcharge != null)
            {
                tvPriceSurcharge.Text = GetPriceString(Order.PriceSurcharge);
            }

            if (tvPriceDiscount != null)
            {
                tvPriceDiscount.Text = GetPriceString(Order.PriceDiscount);
            }

            if (tvPriceTotal != null)
            {
                tvPriceTotal.Text = GetPriceString(Order.PriceTotal);
            }

            if (topmvPaymentModeView != null)
            {
                // The payment mode view receives the same order object as the trip view.
                topmvPaymentModeView.SetTripOrder(Order);
            }
        }

        private string GetPriceString(double? price)
        {
            // Null and zero both render as "-": null gives GetValueOrDefault(0) = 0, which fails
            // the test. Any other value, negative ones included, goes to CoreUtils.FormattedPrice;
            // for 12.5, that is FormattedPrice(12.5, true).
            return (price.GetValueOrDefault(0) != 0.0d) ? CoreUtils.FormattedPrice(price, true) : "-";
        }

        /// <summary>
        /// The contestation, manual validation and cancellation outcomes all end by closing this
        /// screen. Each one is reached through an event raised elsewhere.
        /// </summary>
        private void OnContestationComplete()
        {
            Finish();
        }

        private void OnValidationManualComplete()
        {
            Finish();
        }

        private void OnValidationCancelled()
        {
            Finish();
        }
        /// <summary>
        /// Serves as the gate for OnResume, OnBackPressed and each action on this screen.
        /// </summary>
        private bool PopupStillValid()
        {
            // Popup affiché que s'il y a effectivement une course à valider.
            return VtcApp.TripOrders.TravelerHasPendingValidation();
        }
    }
}
