/*
 * Shows a traveler the trip order waiting for their confirmation and sends their accept or decline
 * back through VtcApp.TripOrders. LoadViews finds the views, InitUI wires the two buttons, and
 * SetupOrder fills the views from the TripOrders getters for the pending order. Confirm checks
 * payment information before RespondToConfirmation sends the answer. On success the activity
 * closes, or it opens a returned URL; on failure it brings the buttons back and shows an alert.
 * Core events for timeout, cancellation and user change close the screen or show alerts.
 * PopupStillValid, which asks whether a confirmation is still pending, gates the buttons, back
 * navigation and resume.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    /// <summary>
    /// An Android activity that shows the a confirmation screen to a traveler requesting their confirmation
    /// of a trip
    /// </summary>
    [Activity(Label = "@string/activityLabelTravelerOrderConfirmation", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class TravelerOrderConfirmationActivity : VtcActivity
    {
        /// <summary>
        /// View references filled by LoadViews; FindViewById gives null when the layout lacks the
        /// id, so every later use checks them first.
        /// </summary>
        private TripOrderView tovTripOrderView;
        private PromoCodeView pcvPromoCodeView;
        private ImageView ivVehicle;
        private TextView tvVehicle;
        private TextView tvPrice;
        private TextView tvPriceBeforeDiscount;
        private PaymentView pvPayment;
        private LinearLayout llayButtons;
        private Button btnCancel;
        private Button btnConfirm;
        private ProgressBar pbProgressBar;
        private CardView cardDispatchingNotice;
        private CardView cardPromoCode;
        private TextView tvDispatchingNotice;
        /// <summary>
        /// True while the timeout alert is on screen; OnOrderCancelled reads it so that a
        /// cancellation arriving at the same moment does not stack a second alert over the one that
        /// already closes the screen.
        /// </summary>
        private bool TimeoutPopupPresented = false;

        ////////////////
        #region Properties

        public DisplayController DisplayController {get { return DisplayController.Instance; } }
        /// <summary>
        /// Re-read from TripOrders on every access rather than cached, so the promo properties
        /// below always reflect the current pending order; null when nothing is pending.
        /// </summary>
        private TripOrder Order {get { return VtcApp.TripOrders.GetTravelerPendingConfirmationOrder(); } }
        private bool OrderHasPromoCode{get { return Order?.HasPromoCode ?? false; } }
        private PromoCode OrderPromoCode{get { return Order?.PromoCode; } }
        private bool PromoCodeApplied{get { return VtcApp.TripOrders.GetTravelerPendingConfirmationPromoCodeApplied(); } }
        /// <summary>
        /// The promo card and the struck-through old price need both conditions: a code on the
        /// order that TripOrders reports as not applied hides both, and so does a missing order.
        /// </summary>
        private bool PromoCodeVisible { get { return OrderHasPromoCode && PromoCodeApplied; } }

        #endregion

        //////////////
        #region Constructor

        public TravelerOrderConfirmationActivity ()
        {
        }

        #endregion

        //////////////
        #region Events 

        protected override void OnCreate(Bundle bundle)
        {
            this.UsesVtcActionBar = true;
            this.Layout = Resource.Layout.TravelerOrderConfirmationView;
            base.OnCreate(bundle);
        }

        protected override void OnStop()
        {
            // Tells TripOrders the confirmation is no longer on screen, pairing with the start
            // call in OnResume.
            base.OnStop();
            VtcApp.TripOrders.DidFinishPresentingOrderConfirmationToTraveler();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The confirmation may have been answered, cancelled or timed out while the activity
            // was in the background, which leaves nothing to confirm. Finish does not return
            // early, so the start notification below is still sent.
            if(!PopupStillValid()) {
                Finish();
            }

            VtcApp.TripOrders.DidStartPresentingOrderConfirmationToTraveler();
        }

        #endregion

        /////////////
        #region View Init

        protected override void LoadViews()
        {
            base.LoadViews();

            tovTripOrderView = FindViewById<TripOrderView>(Resource.Id.TravelerOrderConfirmationView_TripOrderView);
            pcvPromoCodeView = FindViewById<PromoCodeView>(Resource.Id.TravelerOrderConfirmationView_PromoCode);
            ivVehicle = FindViewById<ImageView>(Resource.Id.TravelerOrderConfirmationView_Vehicle_Picto);
            tvVehicle = FindViewById<TextView>(Resource.Id.TravelerOrderConfirmationView_Vehicle_Name);
            tvPrice = FindViewById<TextView>(Resource.Id.TravelerOrderConfirmationView_Price);
            tvPriceBeforeDiscount = FindViewById<TextView>(Resource.Id.TravelerOrderConfirmationView_PriceBeforeDiscount);
            pvPayment = FindViewById<PaymentView>(Resource.Id.TravelerOrderConfirmationView_PaymentInfo);
            llayButtons = FindViewById<LinearLayout>(Resource.Id.TravelerOrderConfirmationView_Buttons);
            btnCancel = FindViewById<Button>(Resource.Id.TravelerOrderConfirmationView_CancelButton);
            btnConfirm = FindViewById<Button>(Resource.Id.TravelerOrderConfirmationView_ConfirmButton);
            pbProgressBar = FindViewById<ProgressBar>(Resource.Id.TravelerOrderConfirmationView_Progress);
            cardDispatchingNotice = FindViewById<CardView>(Resource.Id.TravelerOrderConfirmationView_DispatchingNotice_Card);
            cardPromoCode = FindViewById<CardView>(Resource.Id.TravelerOrderConfirmationView_PromoCode_Card);
            tvDispatchingNotice = FindViewById<TextView>(Resource.Id.TravelerOrderConfirmationView_DispatchingNotice);
            pvPayment.HostActivity = this;
        }

        protected override void InitUI()
        {
            base.InitUI();
            // The pre-discount price is drawn struck through beside the discounted price.
            AndroidUtils.StrikeThroughTextView(tvPriceBeforeDiscount);
            if(btnCancel != null) {
                btnCancel.Click += (object sender, EventArgs e) => {
                    Cancel();
                };
            }

            if(btnConfirm != null) {
                btnConfirm.Click += (object sender, EventArgs e) => {
                    Confirm();
                };
            }

            // Starts with the buttons shown and the spinner hidden.
            SetProgressState(false);
        }

        /// <summary>
        /// Buttons and spinner are never visible together. While in progress the buttons are gone,
        /// so a second response cannot be sent while the first is outstanding. The argument
        /// defaults to true.
        /// </summary>
        private void SetProgressState(bool inProgress = true)
        {
            if(llayButtons != null) {
                llayButtons.Visibility = inProgress ? ViewStates.Gone : ViewStates.Visible;
            }

            if(pbProgressBar != null) {
                pbProgressBar.Visibility = inProgress ? ViewStates.Visible : ViewStates.Gone;
            }
        }
        #endregion

        //////////////
        #region Actions

        protected override void Init()
        {
            base.Init();
            SetupOrder();

            // Called directly once so the payment view is filled for the current user on first
            // display, not only after a user change.
            OnCurrentUserChanged();
        }

        private void OnCurrentUserChanged()
        {
            // Posted through RunOnUiThread so the view update runs on the UI thread whichever
            // thread raises CurrentUserChanged.
            RunOnUiThread(() => {
                if(pvPayment != null) {
                    pvPayment.Hydrate();
                }
            });
        }

        protected override void SubscribeEvents()
        {
            // Each handler is removed before it is added, so repeated calls to this method leave
            // exactly one subscription per event.
            VtcApp.TravelerRunningOrderCancelled -= OnOrderCancelled;
            VtcApp.TravelerRunningOrderCancelled += OnOrderCancelled;
            VtcApp.TripOrders.TravelerOrderConfirmationTimeout -= OnConfirmTimeout;
            VtcApp.TripOrders.TravelerOrderConfirmationTimeout += OnConfirmTimeout;
            VtcApp.TripOrders.TravelerOrderConfirmationCancelled -= OnConfirmationCancelled;
            VtcApp.TripOrders.TravelerOrderConfirmationCancelled += OnConfirmationCancelled;
            VtcApp.User.CurrentUserChanged -= OnCurrentUserChanged;
            VtcApp.User.CurrentUserChanged += OnCurrentUserChanged;
        }

        protected override void UnsubscribeEvents()
        {
            // Removes every handler that SubscribeEvents adds.
            VtcApp.TravelerRunningOrderCancelled -= OnOrderCancelled;
            VtcApp.TripOrders.TravelerOrderConfirmationTimeout -= OnConfirmTimeout;
            VtcApp.TripOrders.TravelerOrderConfirmationCancelled -= OnConfirmationCancelled;
            VtcApp.User.CurrentUserChanged -= OnCurrentUserChanged;
        }

        private void Cancel()
        {
            // Nothing is left to answer, so the screen closes instead of asking.
            if(!PopupStillValid()) {
                Finish();
                return;
            }

            // Only the alert's confirm choice declines the order; the null action leaves the
            // screen as it is.
            AndroidUtils.OkCancelAlert(this, Resource.String.order_confirmation_cancel_title,
                                       Resource.String.order_confirmation_cancel_message,
                                       Resource.String.order_confirmation_cancel_confirm,
                                       Resource.String.order_confirmation_cancel_cancel, () => {
                RespondToConfirmation(false);
            }, null);
        }

        private void Confirm()
        {
            if(!PopupStillValid()) {
                Finish();
                return;
            }

            // next sends the acceptance. addCard opens the payment fragment and calls next only if
            // the user has payment information once the fragment reports completion. Completing
            // without a card leaves the order unanswered and the screen open.
            Action next = () => RespondToConfirmation(true);
            Action addCard = () => {
                var fragment = new TravelerPaymentChangeFragment();
                fragment.PaymentChangeComplete += () => {
                    if(VtcApp.User.GetCurrentUser()?.GetPaymentInformation() != null) {
                        next();
                    }
                };
                fragment.Show(FragmentManager, string.Empty);
            };

            // The user already has payment information, so acceptance goes out at once. If the
            // company requires a card, the card form opens with no alternative. Otherwise an alert
            // offers to add a card now or to accept without one.
            if(VtcApp.User.GetCurrentUser()?.GetPaymentInformation() != null) {
                next();
            } else if(DataManager.TCompanyRequiresCreditCard) {
                addCard();
            } else {
                AndroidUtils.OkCancelAlert(this, GetString(Resource.String.order_confirmation_creditcard_title),
                                           GetString(Resource.String.order_confirmation_creditcard_message),
                                           GetString(Resource.String.order_confirmation_creditcard_add),
                                           GetString(Resource.String.order_confirmation_creditcard_later), addCard, next);
            }
        }

        /// <summary>
        /// Back does nothing while a confirmation is pending, so the traveler must confirm or
        /// cancel. It behaves normally once nothing is pending.
        /// </summary>
        public override void OnBackPressed()
        {
            if(!PopupStillValid()) {
                base.OnBackPressed();
            }
        }

        #endregion

        ///////////////
        #region Data

        private void SetupOrder()
        {
            TripOrder order = VtcApp.TripOrders.GetTravelerPendingConfirmationOrder();
            // With no pending order the views keep their layout defaults.
            if (order == null)
            {
                return;
            }

            DateTimeOffset? pickupTime = VtcApp.TripOrders.GetTravelerPendingConfirmationPickupTime();
            VehicleCategory vehicle = VtcApp.TripOrders.GetTravelerPendingConfirmationVehicle();
            double? price = VtcApp.TripOrders.GetTravelerPendingConfirmationPrice();
            bool transfer = VtcApp.TripOrders.GetTravelerPendingConfirmationIsTransfert();
            bool transferPartnership = VtcApp.TripOrders.GetTravelerPendingConfirmationIsTransfertPartnership();
            double? priceBeforeDiscount = VtcApp.TripOrders.GetTravelerPendingConfirmationPromoCodeTotalBeforeDiscount();

            if(tovTripOrderView != null) {
                tovTripOrderView.SetTripOrder(order);
                tovTripOrderView.SetOrderHours(pickupTime);
                tovTripOrderView.SetDate(GetString(Resource.String.order_confirmation_today_at));
                // The order view's own tag and promo display are switched off; the promo code
                // appears in the separate card below instead.
                tovTripOrderView.SetTagVisible(false);
                tovTripOrderView.SetPromoCodeVisible(false);
            }

            if(cardPromoCode != null) {
                cardPromoCode.Visibility = PromoCodeVisible ? ViewStates.Visible : ViewStates.Gone;
            }

            if(PromoCodeVisible && pcvPromoCodeView != null) {
                pcvPromoCodeView.PromoCode = OrderPromoCode;
            }

            if(ivVehicle != null) {
                AndroidUtils.SetVehicleCategoryPicto(vehicle, ivVehicle);
            }

            if(tvVehicle != null) {
                if(vehicle != null) {
                    tvVehicle.Text = vehicle.Name;
                } else {
                    tvVehicle.Text = string.Empty;       
                }
            }

            if(tvPrice != null) {
                if(price != null) {
                    tvPrice.Text = CoreUtils.FormattedPrice(price.Value, true);
                } else {
                    tvPrice.Text = string.Empty;
                }
            }

            if(tvPriceBeforeDiscount != null) {
                bool priceVisible = PromoCodeVisible;
                tvPriceBeforeDiscount.Visibility = priceVisible ? ViewStates.Visible : ViewStates.Gone;
                if(priceVisible) {
                    tvPriceBeforeDiscount.Text = CoreUtils.FormattedPrice(priceBeforeDiscount, true);
                } else {
                    tvPriceBeforeDiscount.Text = string.Empty;
                }
            }

            if(tvDispatchingNotice != null) {
                // Partnership takes precedence over a plain transfer when the notice text is
                // chosen. When neither flag is set, the text is left as it was.
                if(transferPartnership) {
                    tvDispatchingNotice.Text = GetString(Resource.String.order_confirmation_transfert_partner, 
                                                         vehicle?.TCompanyName);
                } else if(transfer) {
                    tvDispatchingNotice.Text = GetString(Resource.String.order_confirmation_transfert, 
                                                         order.RequestedVehicleCategory?.Name, vehicle?.Name);
                }
            }

            if(cardDispatchingNotice != null) {
                // Card visibility follows transfer alone, independent of the partnership flag.
                cardDispatchingNotice.Visibility = transfer ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        #endregion

        //////////////////
        #region Responses

        private void RespondToConfirmation(bool confirm)
        {
            // The buttons stay hidden until the request answers. The error path restores them, and
            // the success path closes the screen or leaves it for the browser.
            SetProgressState();
            VtcApp.TripOrders.RequestTravelerPendingConfirmationResponse(confirm,
                                                                         (int requestId, string payment_secure_mode_url) => {
                RunOnUiThread(() => {
                    bool returnedToPage = false;
                    // When the response carries a URL, it is opened with a view intent. The
                    // activity stays open only if some installed app can handle that intent;
                    // otherwise it closes, as it does on a plain success.
                    if(payment_secure_mode_url != null) {
                        Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(payment_secure_mode_url));
                        if(browserIntent.ResolveActivity(PackageManager) != null) {
                            returnedToPage = true;
                            StartActivity(browserIntent);
                        }
                    } 

                    if(!returnedToPage) {
                        Finish();
                    }
                });
            }, (int requestId, OperationError error) => {
                RunOnUiThread(() => {
                    SetProgressState(false);
                    // No network brings the buttons back so the traveler can retry.
                    // NoPendingConfirmation means nothing is left to answer, so the screen closes.
                    // Any other error shows an alert, asks for a full sync and stays on screen.
                    if(error == OperationError.NoNetwork) {
                        AndroidUtils.Alert(this, Resource.String.generic_connectivity_issue, 
                                           Resource.String.order_confirmation_no_network, null);
                    } else if(error == OperationError.NoPendingConfirmation) {
                        Finish();
                    } else {
                        AndroidUtils.Alert(this, null, Resource.String.error_refreshing_data, null);
                        VtcApp.RequestFullRemoteSync();
                    }
                });
            });
        }

        #endregion

        ///////////////
        #region Notifications

        private void OnConfirmationCancelled(TripOrder order)
        {
            // A confirmation cancelled because its order was cancelled gets the dispatch-cancel
            // alert; any other cancellation just closes the screen.
            if(CoreUtils.TripOrders.OrderIsCancelled(order)) {
                OnOrderCancelled();
            } else {
                Finish();
            }
        }

        private void OnConfirmTimeout()
        {
            // Sync is requested before the alert is posted. Dismissing the alert clears the flag
            // and closes the screen.
            VtcApp.RequestFullRemoteSync();
            RunOnUiThread(() => {
                TimeoutPopupPresented = true;
                AndroidUtils.Alert(this,
                                   Resource.String.order_confirmation_timeout_title,
                                   Resource.String.order_confirmation_timeout_message,
                () => {
                    TimeoutPopupPresented = false;
                    Finish();
                });
            });
        }

        private void OnOrderCancelled()
        {
            // Skipped while the timeout alert, which closes the screen itself, is showing.
            if(TimeoutPopupPresented) {
                return;
            }

            RunOnUiThread(() => {
                AndroidUtils.Alert(this,
                                   Resource.String.generic_request_cancelled_by_dispatch_error_title,
                                   Resource.String.generic_request_cancelled_by_dispatch_error_message,
                () => {    
                    // After the alert, the screen closes once no confirmation is pending any more.
                    if(!PopupStillValid()) {
                        Finish();
                    }
                });
            });
        }

        private bool PopupStillValid()
        {
            // The single test behind every gate in this activity: whether TripOrders still holds a
            // confirmation pending for the traveler.
            return VtcApp.TripOrders.TravelerHasPendingConfirmation();
        }

        #endregion
    }
}
