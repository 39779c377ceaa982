/*
 * Shows one trip order, picked by the "order_id" intent extra, and offers cancellation, a call to
 * the driver and manual validation. SetupOrder reloads the order from VtcApp.TripOrders and
 * decides from its state which sections show and what they say. It runs from Init, on every
 * OnStart and whenever CurrentUserOrdersChanged fires, always on the UI thread for the last two.
 * The Order field it fills is what the cancel and call actions work on. Cancelling takes two
 * requests: fetch the fees, ask the user to confirm, then request the cancellation.
 */
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using VTCMobile_Core;
using SupportFragment = Android.Support.V4.App.Fragment;

namespace VTCMobile_Android
{
    [Activity (Label = "@string/activityLabelTravelerOrderDetail", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(TravelerMainActivity))]
    public class TravelerOrderDetailActivity : VtcActivity
    {
        TextView tvTotalPrice;
        TextView tvCancellationFees;
        TripOrderPaymentModeView topmvPaymentModeView;
        TextView tvTripData;
        TextView tvWaitDuration;
        TextView tvPriceForfaitBase;
        TextView tvPriceForfaitExtra;
        TextView tvPriceBase;
        TextView tvPriceWait;
        TextView tvPricePromoCodeDiscount;
        TextView tvPriceToll;
        TextView tvPriceSurcharge;
        TextView tvPriceDiscount;
        TextView tvDriverName;

        CardView cardPromoCode;
        CardView cardTotalPrice;
        CardView cardCancellationFees;
        CardView cardValidationManual;

        ImageView ivCancellationByTraveler;
        ImageView ivCancellationByDriver;

        LinearLayout llayCancellationCause;
        LinearLayout llayPriceDetails;     
        LinearLayout llaylDriver;
        LinearLayout llayValidationManual;

        TripOrderView tovTripOrderView;
        PromoCodeView pcvPromoCodeView;

        Button btnCancel;
        ProgressBar pbCancelProgressBar;
        RelativeLayout rlayCancelLayout;
        Button btnDriverCall;

        /// <summary>
        /// Reloaded from "order_id" by each GetOrder call; null when no order matches, in which
        /// case SetupOrder leaves all views unchanged.
        /// </summary>
        TripOrder Order = null;

        protected override void OnCreate(Bundle bundle)
        {
            this.UsesVtcActionBar = true;
            this.Layout = Resource.Layout.TravelerOrderDetail;

            base.OnCreate(bundle);
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Refreshes on every return to the foreground, so changes made while the screen was
            // stopped show up.
            OnCurrentUserOrdersChanged();
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            this.tvTotalPrice               = this.FindViewById<TextView>(Resource.Id.tvTotalPrice);
            this.tvCancellationFees         = this.FindViewById<TextView>(Resource.Id.tvCancellationFees);
            this.topmvPaymentModeView       = this.FindViewById<TripOrderPaymentModeView>(Resource.Id.topmvPaymentModeView);
            this.tvTripData                 = this.FindViewById<TextView>(Resource.Id.tvTripData);
            this.tvWaitDuration             = this.FindViewById<TextView>(Resource.Id.tvWaitDuration);
            this.tvPriceForfaitBase         = this.FindViewById<TextView>(Resource.Id.tvPriceForfaitBase);
            this.tvPriceForfaitExtra        = this.FindViewById<TextView>(Resource.Id.tvPriceForfaitExtra);
            this.tvPriceBase                = this.FindViewById<TextView>(Resource.Id.tvPriceBase);
            this.tvPriceWait                = this.FindViewById<TextView>(Resource.Id.tvPriceWait);
            this.tvPricePromoCodeDiscount   = this.FindViewById<TextView>(Resource.Id.tvPricePromoCodeDiscount);
            this.tvPriceToll                = this.FindViewById<TextView>(Resource.Id.tvPriceToll);
            this.tvPriceSurcharge           = this.FindViewById<TextView>(Resource.Id.tvPriceSurcharge);
            this.tvPriceDiscount            = this.FindViewById<TextView>(Resource.Id.tvPriceDiscount);
            this.tvDriverName               = this.FindViewById<TextView>(Resource.Id.tvDriverName);

            this.cardPromoCode              = this.FindViewById<CardView>(Resource.Id.cardPromoCode);
            this.cardTotalPrice             = this.FindViewById<CardView>(Resource.Id.cardTotalPrice);
            this.cardCancellationFees       = this.FindViewById<CardView>(Resource.Id.cardCancellationFees);
            this.cardValidationManual       = this.FindViewById<CardView>(Resource.Id.cardValidationManual);
            
            this.ivCancellationByTraveler   = this.FindViewById<ImageView>(Resource.Id.ivCancellationByTraveler);
            this.ivCancellationByDriver     = this.FindViewById<ImageView>(Resource.Id.ivCancellationByDriver);

            this.llayCancellationCause      = this.FindViewById<LinearLayout>(Resource.Id.llayCancellationCause);
            this.llayPriceDetails           = this.FindViewById<LinearLayout>(Resource.Id.llayPriceDetails);
            this.llaylDriver                = this.FindViewById<LinearLayout>(Resource.Id.llaylDriver);
            this.llayValidationManual       = this.FindViewById<LinearLayout>(Resource.Id.llayValidationManual);

            this.tovTripOrderView           = this.FindViewById<TripOrderView>(Resource.Id.tovTripOrderView);
            this.pcvPromoCodeView           = this.FindViewById<PromoCodeView>(Resource.Id.pcvPromoCodeView);

            this.btnCancel                  = this.FindViewById<Button>(Resource.Id.btnCancel);
            this.pbCancelProgressBar        = this.FindViewById<ProgressBar>(Resource.Id.pbCancelProgressBar);
            this.rlayCancelLayout           = this.FindViewById<RelativeLayout>(Resource.Id.rlayCancelLayout);

            this.btnDriverCall              = this.FindViewById<Button>(Resource.Id.btnDriverCall);
        }

        protected override void InitUI()
        {
            base.InitUI();

            if (cardValidationManual != null) {
                cardValidationManual.Click += delegate
                {
                    ValidationManual();
                };
            }

            if (btnCancel != null)
            {
                btnCancel.Click += (sender, e) => ActionCancelOrder();
            }

            if (btnDriverCall != null)
            {
                btnDriverCall.Click += (sender, e) => ActionCallDriver();
            }

            // Start with the cancel button shown and its spinner hidden.
            SetOrderCancelProgressState(false);
        }

        /// <summary>
        /// Invisible rather than Gone keeps the button's space while the spinner shows; no argument
        /// means in progress.
        /// </summary>
        void SetOrderCancelProgressState(bool progress = true)
        {
            if (btnCancel != null)
                btnCancel.Visibility = progress ? ViewStates.Invisible : ViewStates.Visible;
            if (pbCancelProgressBar != null)
                pbCancelProgressBar.Visibility = progress ? ViewStates.Visible : ViewStates.Invisible;
        }

        protected override void Init()
        {
            base.Init();
            // First fill of the screen once the views are loaded.
            SetupOrder();
        }

        void OnCurrentUserOrdersChanged()
        {
            // SetupOrder touches views, so the change is handled on the UI thread whatever thread
            // raises it.
            this.RunOnUiThread(() =>
            {
                SetupOrder();
            });
        }

        protected override void SubscribeEvents()
        {
            // Removing first keeps a repeated subscribe from adding a second handler, which would
            // run SetupOrder twice per change.
            VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
            VtcApp.TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;
        }

        protected override void UnsubscribeEvents()
        {
            // Detached so the shared order source stops calling into this activity.
            VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            OnBackPressed();
            return true;
        }

        void ValidationManual()
        {
            // Reloads the order so the current RemoteId is used; an order without a RemoteId makes
            // the tap do nothing.
            GetOrder();

            if ((Order != null) && Order.RemoteId.HasValue)
            {
                var intent = new Intent(this, typeof(TravelerValidationManualActivity));
                // The manual validation screen reads the id back under the same "order_id" key.
                intent.PutExtra("order_id", Order.RemoteId.Value);
                this.StartActivity(intent);
            }
        }

        #region Call Driver

        public void ActionCallDriver()
        {
            // The call is only placed once the preparation step reports success; ActionCall dials
            // directly rather than opening the dialer.
            VtcApp.PrepareForCallToMyDriverForOrder(Order,
                onSuccess: delegate
                {
                    //the Data defines the Action to be performed on the Intent
                    var callDriverIntent = new Intent(Intent.ActionCall);
                    callDriverIntent.SetData(Android.Net.Uri.Parse("tel:+33100000000"));

                    this.StartActivity(callDriverIntent);
                },
                onError: delegate (VtcApp.OperationError err)
                {
                    this.RunOnUiThread(() =>
                    {
                        // Every error kind gets the same alert.
                        AndroidUtils.Alert(this, Resource.String.appContactDriverErrorTitle, Resource.String.appContactDriverErrorMessage);
                    });
                }
            );
        }


        #endregion

        #region Cancel

        public void ActionCancelOrder()
        {
            // Shows the spinner while the fees are fetched, so the user cannot start a second
            // cancellation.
            SetOrderCancelProgressState();

            // Fees are asked for first so the user sees the cost before confirming.
            VtcApp.TripOrders.RequestCancellationFeesForOrder(Order,
                onSuccess: delegate (int requestId, double? fees)
                {
                    this.RunOnUiThread(() =>
                    {
                        SetOrderCancelProgressState(false);
                        ConfirmCancellation(fees);
                    });
                },
                onError: delegate (int requestId, VtcApp.OperationError error)
                {
                    this.RunOnUiThread(() =>
                    {
                        SetOrderCancelProgressState(false);

                        // Three known errors stop the flow with their own alert; any other error
                        // still offers cancellation, with the message that names no fee.
                        if (error == VtcApp.OperationError.NoNetwork)
                            AndroidUtils.Alert(this, Resource.String.appOrderNoNetworkErrorTitle, Resource.String.appOrderCancellationFeesNoNetworkErrorMessage);
                        else if (error == VtcApp.OperationError.InvalidOrder)
                            AndroidUtils.Alert(this, Resource.String.appOrderPriceUnavailableErrorTitle, Resource.String.appOrderInvalidErrorMessage);
                        else if (error == VtcApp.OperationError.OrderCancellationOrderCannotBeCancelled)
                            AndroidUtils.Alert(this, null, Resource.String.appOrderCancellationFeesCannotBeCancelled);
                        else
                        {
                            ConfirmCancellation(null);
                        }
                    });
                }
            );
        }

        /// <summary>
        /// Picks the confirmation text from the fees: 0 gives the free-cancellation message, a
        /// value such as 12.5 gives the fee message with FormattedPrice(12.5), and null gives a
        /// generic message. Only the OK button goes on to CancelOrder.
        /// </summary>
        void ConfirmCancellation(double? fees)
        {
            var message = string.Empty;

            if (fees.HasValue)
            {
                if ((fees == 0) && fees.HasValue)
                    message = GetString(Resource.String.appOrderCancellationFreeConfirmMessage);    
                else
                    message = GetString(Resource.String.appOrderCancellationFeesConfirmMessageFormat, CoreUtils.FormattedPrice(fees));
            }
            else
            {
                message = GetString(Resource.String.appOrderCancellationConfirmMessage);    
            }
 
            this.RunOnUiThread(() =>
            {
                AndroidUtils.OkCancelAlert(this, this.GetString(Resource.String.appOrderCancellationConfirmTitle), message,
                this.GetString(Resource.String.appOrderCancellationConfirmOkButtonTitle), this.GetString(Resource.String.appOrderCancellationConfirmCancelButtonTitle),
                onOK: CancelOrder);
            });
        }

        /// <summary>
        /// Sends the cancellation itself after the user confirmed. Success shows a confirmation
        /// alert but keeps the screen open. No network and cannot-be-cancelled get their own
        /// alerts, and every other error gets the invalid-order alert.
        /// </summary>
        void CancelOrder()
        {
            SetOrderCancelProgressState();

            VtcApp.TripOrders.RequestOrderCancellation(Order,
                onSuccess: delegate
                {
                    this.RunOnUiThread(() =>
                    {
                        SetOrderCancelProgressState(false);
                        AndroidUtils.Alert(this, null, Resource.String.appCancelConfirmationSuccessMessage);
                    });
                },
                onError: delegate (VtcApp.OperationError error)
                {
                    this.RunOnUiThread(() =>
                    {
                        SetOrderCancelProgressState(false);

                        if (error == VtcApp.OperationError.NoNetwork)
                            AndroidUtils.Alert(this, Resource.String.appOrderNoNetworkErrorTitle, Resource.String.appOrderCancellationFeesNoNetworkErrorMessage);
                        else if (error == VtcApp.OperationError.OrderCancellationOrderCannotBeCancelled)
                            AndroidUtils.Alert(this, null, Resource.String.appOrderCancellationFeesCannotBeCancelled);
                        else
                            AndroidUtils.Alert(this, Resource.String.appOrderPriceUnavailableErrorTitle, Resource.String.appOrderInvalidErrorMessage);
                    });
                }
            );
        }

        #endregion

        #region Setup data

        public DisplayController DisplayController { get { return DisplayController.Instance; } }

        void GetOrder()
        {
            // With no intent or no extras the id passed is null; with extras but no "order_id"
            // key, Bundle.GetInt gives 0.
            this.Order = VtcApp.TripOrders.GetOrderWithId(this.Intent?.Extras?.GetInt("order_id"));
        }

        void SetupOrder()
        {
            GetOrder();

            // Without an order nothing below runs, so views keep whatever they last showed.
            if (Order == null)
                return;

            #region TripOrderView

            if (tovTripOrderView != null)
            {
                tovTripOrderView.SetTripOrder(Order);
                // The promo code has its own card below, so the trip view does not show it.
                tovTripOrderView.SetPromoCodeVisible(false);
            }
            
            #endregion

            #region PromoCodeView

            // The promo card shows only when the code counts as applied, and is Gone otherwise.
            var promoCodeApplied = CoreUtils.TripOrders.PromoCodeConsideredApplied(Order);

            if (cardPromoCode != null)
                cardPromoCode.Visibility = promoCodeApplied ? ViewStates.Visible : ViewStates.Gone;

            if (promoCodeApplied && pcvPromoCodeView != null)
            {
                pcvPromoCodeView.PromoCode = (Order == null) ? null : Order.PromoCode;
            }         
         
            #endregion

            #region PaymentView

            if (topmvPaymentModeView != null)
                topmvPaymentModeView.SetTripOrder(Order);
            
            #endregion

            var isCancelled = CoreUtils.TripOrders.OrderIsCancelled(Order);
            // Status "6" is treated as running in addition to what OrderIsRunning reports.
            var isRunning = (CoreUtils.TripOrders.OrderIsRunning(Order) || (Order.Status == "6"));

            var showValidationManual = CoreUtils.TripOrders.OrderNeedsToShowManualValidation(Order);
            // A running order shows neither price nor cancellation details; a finished one shows
            // prices when not cancelled and cancellation details when cancelled. So at most one of
            // the two groups is visible.
            var showPriceDetails = (!isRunning && !isCancelled);
            var showCancelDetails = (!isRunning && isCancelled);
            // The driver shows once the order is no longer waiting for a dispatch result, or when
            // it is an upcoming reservation that already has a driver.
            var showDriver = !CoreUtils.TripOrders.OrderIsWaitingForDispatchResult(Order) || (CoreUtils.TripOrders.OrderIsUpcomingReservationForTraveler(Order) && CoreUtils.TripOrders.OrderHasDriver(Order));

            // The call button and the cancel area both depend on the order being an upcoming
            // reservation.
            var showCallDriver = CoreUtils.TripOrders.OrderIsUpcomingReservationForTraveler(Order);

            if (llayCancellationCause != null)
                llayCancellationCause.Visibility = showCancelDetails ? ViewStates.Visible : ViewStates.Gone;

            if (llayPriceDetails != null)
                llayPriceDetails.Visibility = showPriceDetails ? ViewStates.Visible : ViewStates.Gone;

            if (llaylDriver != null)
                llaylDriver.Visibility = showDriver ? ViewStates.Visible : ViewStates.Gone;

            // Invisible keeps the call button's space when it is hidden, unlike the sections set
            // to Gone.
            if (btnDriverCall != null)
                btnDriverCall.Visibility = showCallDriver ? ViewStates.Visible : ViewStates.Invisible;

            if (llayValidationManual != null)
                llayValidationManual.Visibility = showValidationManual ? ViewStates.Visible : ViewStates.Gone;

            if (cardTotalPrice != null)
                cardTotalPrice.Visibility = showPriceDetails ? ViewStates.Visible : ViewStates.Gone;
            
            if (cardCancellationFees != null)
                cardCancellationFees.Visibility = showCancelDetails ? ViewStates.Visible : ViewStates.Gone;

            if (rlayCancelLayout != null)
                rlayCancelLayout.Visibility = showCallDriver ? ViewStates.Visible : ViewStates.Gone;

            if (showPriceDetails)
            {

                if (tvTotalPrice != null)
                    tvTotalPrice.Text = GetPriceString(Order.PriceTotal);

                if (tvPriceForfaitBase != null)
                    tvPriceForfaitBase.Text = GetPriceString(Order.PriceForfaitBase);

                if (tvPriceForfaitExtra != null)
                    tvPriceForfaitExtra.Text = GetPriceString(Order.PriceForfaitExtra);

                if (tvPriceBase != null)
                    tvPriceBase.Text = GetPriceString(Order.PriceBase);

                if (tvPriceWait != null)
                    tvPriceWait.Text = GetPriceString(Order.PriceWaiting);                     

                if (tvPricePromoCodeDiscount != null)
                    tvPricePromoCodeDiscount.Text = GetPriceString(Order.PriceDiscountPromoCode);

                if (tvPriceToll != null)
                    tvPriceToll.Text = GetPriceString(Order.PriceToll);

                if (tvPriceSurcharge != null)
                    tvPriceSurcharge.Text = GetPriceString(Order.PriceSurcharge);

                if (tvPriceDiscount != null)
                    tvPriceDiscount.Text = GetPriceString(Order.PriceDiscount);

                // A total needs both its day and night parts; if either is missing, null is
                // formatted instead. For example, 3000 and 1500 give 4500, and the distance and
                // duration strings are joined with " - ".
                if (tvTripData != null)
                    tvTripData.Text = CoreUtils.Strings.SmartJoin(" - ", new string[] {
                        CoreUtils.FormattedDistance((Order.DistanceRealDay.HasValue && Order.DistanceRealNight.HasValue) ? (int?)(Order.DistanceRealDay.GetValueOrDefault() + Order.DistanceRealNight.GetValueOrDefault()) : (int?)null),
                        CoreUtils.FormattedDuration((Order.DurationRealDay.HasValue && Order.DurationRealNight.HasValue) ? (TimeSpan?)(Order.DurationRealDay.GetValueOrDefault() + Order.DurationRealNight.GetValueOrDefault()) : (TimeSpan?)null) });

                if (tvWaitDuration != null)
                    tvWaitDuration.Text = CoreUtils.FormattedDuration(Order.WaitTimeReal);
            }
            
            if (showCancelDetails)
            {
                if (tvCancellationFees != null)
                    tvCancellationFees.Text = GetPriceString(Order.PriceTotal);

                // At most one icon shows for the cause; any other cause hides both while keeping
                // their space.
                var cause = TripOrder.CancellationCauseForCode(Order.CancellationCause);

                if (ivCancellationByTraveler != null)
                    ivCancellationByTraveler.Visibility = (cause == TripCancellationCause.CancelledByTraveler) ? ViewStates.Visible : ViewStates.Invisible;

                if (ivCancellationByDriver != null)
                    ivCancellationByDriver.Visibility = (cause == TripCancellationCause.CancelledByDriver) ? ViewStates.Visible : ViewStates.Invisible;
            }

            if (tvDriverName != null)
                tvDriverName.Text = VtcApp.UserTraveler.GetDriverDisplayName((Order == null) ? null : Order.Driver);
        }
            
        /// <summary>
        /// Null and 0 both give "-", so a zero toll or discount reads as a dash; 12.5 gives
        /// FormattedPrice(12.5).
        /// </summary>
        string GetPriceString(double? price)
        {
            return ((price.GetValueOrDefault(0) != 0) ? CoreUtils.FormattedPrice(price) : "-");
        }

        #endregion
    }
}
