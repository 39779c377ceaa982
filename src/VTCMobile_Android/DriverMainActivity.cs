/*
 * Driver-side main screen: supplies the driver versions of the home, account and orders screens to
 * the UserMainActivity base, and reacts to trip order, reservation and timer events raised through
 * VtcApp. SubscribeEvents and UnsubscribeEvents attach and detach the same twelve handlers, so a
 * handler added in one must also be removed in the other. Most handlers post an alert to the UI
 * thread, shown over StartedActivity when it is not null and over this activity otherwise. Some
 * alerts carry a confirm action that either opens DriverOrderDetailActivity with the order's
 * RemoteId as "order_id" or switches the main screen to MyOrders.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;

using VTCMobile_Core;

namespace VTCMobile_Android
{
    /// <summary>
    /// Listing screen size and orientation in ConfigurationChanges means a rotation is delivered to
    /// this running activity instead of destroying and recreating it.
    /// </summary>
    [Activity(Label = "@string/activityLabelDriverHome", Icon = "@mipmap/icon", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class DriverMainActivity : UserMainActivity
    {
        #region Right management methods
        public DriverMainActivity() : base()
        {
        }
        #endregion

        #region Override methods
        /// <summary>
        /// Overrides of the base screen factories; each call returns a new driver fragment instance
        /// rather than a shared one.
        /// </summary>
        protected override UserHomeFragment GetUserHomeScreen()
        {
            return new DriverHomeFragment();
        }

        protected override UserMyAccountFragment GetUserMyAccountScreen()
        {
            return new DriverMyAccountFragment();
        }

        protected override UserMyOrdersFragment GetUserMyOrdersScreen()
        {
            return new DriverMyOrdersFragment();
        }

        /// <summary>
        /// Adds nothing to NavigationItems, so the driver menu holds only what the caller already
        /// put in the list.
        /// </summary>
        protected override void AddCustomNavigationItems(List<NavigationItemsEnum> NavigationItems)
        {
        }

        protected override void SubscribeEvents()
        {
            // Order proposition event is required at this state
            VtcApp.TripOrders.DriverOrderProposition -= OnOrderPropositionEvent;
            VtcApp.TripOrders.DriverOrderProposition += OnOrderPropositionEvent;            
            // Each handler is removed before it is added. Removing a delegate that is not attached
            // does nothing, so running SubscribeEvents twice still leaves one subscription per
            // event instead of duplicate alerts.
            VtcApp.DriverOrderPropositionOrderCancelled -= OnOrderPropositionOrderCancelled;
            VtcApp.DriverOrderPropositionOrderCancelled += OnOrderPropositionOrderCancelled;
            VtcApp.DriverOrderPropositionOrderConfirmed -= OnOrderPropositionOrderConfirmed;
            VtcApp.DriverOrderPropositionOrderConfirmed += OnOrderPropositionOrderConfirmed;
            VtcApp.DriverRunningOrderCancelled -= OnDriverRunningOrderCancelled;
            VtcApp.DriverRunningOrderCancelled += OnDriverRunningOrderCancelled;
            VtcApp.DriverOrderValidatedByTraveler -= OnOrderValidatedByTraveler;
            VtcApp.DriverOrderValidatedByTraveler += OnOrderValidatedByTraveler;
            VtcApp.DriverOrderContestedByTraveler -= OnOrderContestedByTraveler;
            VtcApp.DriverOrderContestedByTraveler += OnOrderContestedByTraveler;
            VtcApp.DriverNewReservationEvent -= OnNewReservation;
            VtcApp.DriverNewReservationEvent += OnNewReservation;
            VtcApp.DriverUnassignedReservationsEvent -= OnUnassignedReservations;
            VtcApp.DriverUnassignedReservationsEvent += OnUnassignedReservations;
            VtcApp.DriverCancelledReservationsEvent -= OnCancelledReservations;
            VtcApp.DriverCancelledReservationsEvent += OnCancelledReservations;
            VtcApp.DriverImminnentReservationEvent -= OnImminentReservation;
            VtcApp.DriverImminnentReservationEvent += OnImminentReservation;            

            // The two timer events come from VtcApp.UserDriver and hand over the TripOrder whose
            // timer elapsed.
            VtcApp.UserDriver.ValidationTimerElapsedWithActionNeeded -= OnValidationTimerElapsedWithActionNeeded;
            VtcApp.UserDriver.ValidationTimerElapsedWithActionNeeded += OnValidationTimerElapsedWithActionNeeded;
            VtcApp.UserDriver.PaymentTimerElapsedWithActionNeeded -= OnPaymentTimerElapsedWithActionNeeded;
            VtcApp.UserDriver.PaymentTimerElapsedWithActionNeeded += OnPaymentTimerElapsedWithActionNeeded;
        }

        protected override void UnsubscribeEvents()
        {
            // Detaches every handler attached in SubscribeEvents; an event left attached would
            // keep a reference to this activity and keep raising its alerts.
            VtcApp.TripOrders.DriverOrderProposition -= OnOrderPropositionEvent;
            VtcApp.DriverOrderPropositionOrderCancelled -= OnOrderPropositionOrderCancelled;
            VtcApp.DriverOrderPropositionOrderConfirmed -= OnOrderPropositionOrderConfirmed;
            VtcApp.DriverRunningOrderCancelled -= OnDriverRunningOrderCancelled;
            VtcApp.DriverOrderValidatedByTraveler -= OnOrderValidatedByTraveler;
            VtcApp.DriverOrderContestedByTraveler -= OnOrderContestedByTraveler;
            VtcApp.DriverNewReservationEvent -= OnNewReservation;
            VtcApp.DriverUnassignedReservationsEvent -= OnUnassignedReservations;
            VtcApp.DriverCancelledReservationsEvent -= OnCancelledReservations;
            VtcApp.DriverImminnentReservationEvent -= OnImminentReservation;

            VtcApp.UserDriver.ValidationTimerElapsedWithActionNeeded -= OnValidationTimerElapsedWithActionNeeded;
            VtcApp.UserDriver.PaymentTimerElapsedWithActionNeeded -= OnPaymentTimerElapsedWithActionNeeded;
        }
        #endregion

        #region Events
        void OnOrderPropositionEvent()            
        {
            ShowOrderPropositionScreen();
        }

        void ShowOrderPropositionScreen()
        {
            // Opens the order proposition screen as a new activity on top of this one.
            StartActivity(typeof(DriverOrderPropositionActivity));
        }

        void OnOrderPropositionOrderCancelled()
        {
            // RunOnUiThread moves the alert onto the UI thread, because the event can be raised
            // from another thread. StartedActivity ?? this shows it over StartedActivity when it
            // is set and over this activity otherwise.
            this.RunOnUiThread(() => AndroidUtils.Alert(StartedActivity ?? this, Resource.String.alert_title_order_cancelled, Resource.String.alert_message_order_cancelled));
        }

        void OnOrderPropositionOrderConfirmed()
        {
            this.RunOnUiThread(() => AndroidUtils.Alert(StartedActivity ?? this, Resource.String.alert_title_order_confimed, Resource.String.alert_message_order_confimed));
        }

        void OnValidationTimerElapsedWithActionNeeded(TripOrder order)
        {
            this.RunOnUiThread(() => AndroidUtils.Alert(StartedActivity ?? this, Resource.String.alert_title_order_validation_timer_out, Resource.String.alert_message_order_validation_timer_out));
        }
                
        void OnPaymentTimerElapsedWithActionNeeded(TripOrder order)
        {
            PresentAlternativePaymentScreen(order);
        }

        void PresentAlternativePaymentScreen(TripOrder order)
        {
            // An order that is null or has no RemoteId cannot be identified to the payment screen,
            // so nothing opens.
            if (order == null)
                return;

            if (!order.RemoteId.HasValue)
                return;

            Intent i = new Intent(this, typeof(DriverAlternativePaymentActivity));
            // The payment activity receives the order by its RemoteId under "order_id", along with
            // "modal" set to true.
            i.PutExtra("order_id", order.RemoteId.Value);
            i.PutExtra("modal", true);
            StartActivity(i);
        }

        void OnDriverRunningOrderCancelled()
        {
            this.RunOnUiThread(() => AndroidUtils.Alert(StartedActivity ?? this, Resource.String.alert_title_driver_trip_running_cancelled, Resource.String.alert_message_driver_trip_running_cancelled));
        }

        void OnOrderValidatedByTraveler(TripOrder order)            
        {
            if (order == null)
                return;

            // Status is compared as a string. A status of "7" starts the payment timer for this
            // order and shows no alert, since it matches neither branch below. "10" and "12" each
            // pick one alert, and any other status does nothing.
            if (order.Status == "7")
            {
                VtcApp.UserDriver.StartPaymentTimer(order.RemoteId);
            }                    

            if (order.Status == "10")
            {
                this.RunOnUiThread(() => AndroidUtils.Alert(StartedActivity ?? this, Resource.String.alert_title_order_validated, Resource.String.alert_message_order_validated));
            }
            else if (order.Status == "12")
            {
                this.RunOnUiThread(() => AndroidUtils.Alert(StartedActivity ?? this, Resource.String.alert_title_order_contested, Resource.String.alert_message_order_contested));
            }
        }

        void OnOrderContestedByTraveler(TripOrder order)
        {
            // Both checks are needed because the confirm action later reads RemoteId.Value, which
            // throws on a null RemoteId.
            if (order == null || order.RemoteId == null)
                return;

            // The last lambda is the action for the validate button. It opens the order detail
            // screen with the contested order's RemoteId as "order_id".
            this.RunOnUiThread(() => AndroidUtils.OkCancelAlert(StartedActivity ?? this, Resource.String.alert_title_order_contested_again, Resource.String.alert_message_order_contested_again, Resource.String.alert_validate, Resource.String.alert_cancel, () =>
            {
                Intent i = new Intent(this, typeof(DriverOrderDetailActivity));
                i.PutExtra("order_id", order.RemoteId.Value);
                StartActivity(i);
            }));
        }

        void OnNewReservation(TripOrder order)
        {
            // order?.RemoteId is null both when order is null and when it has no RemoteId, so one
            // test covers both cases.
            if (order?.RemoteId == null)
                return;

            this.RunOnUiThread(() => AndroidUtils.OkCancelAlert(StartedActivity ?? this, Resource.String.alert_title_reservation_assigned, Resource.String.alert_message_reservation_assigned, Resource.String.alert_check_detail, Resource.String.alert_cancel, () =>
            {
                Intent i = new Intent(this, typeof(DriverOrderDetailActivity));
                i.PutExtra("order_id", order.RemoteId.Value);
                StartActivity(i);
            }));

        }

        void OnUnassignedReservations(List<TripOrder> orders)
        {
            // The event can carry several orders, so confirming switches this activity's main
            // screen to MyOrders instead of opening a single order.
            this.RunOnUiThread(() => AndroidUtils.OkCancelAlert(StartedActivity ?? this, Resource.String.alert_title_reservation_unassigned, Resource.String.alert_message_reservation_unassigned, Resource.String.alert_check_detail, Resource.String.alert_cancel, () =>
            {
                SetMainScreen(UserMainScreensEnum.MyOrders);
            }));
        }

        void OnCancelledReservations(List<TripOrder> orders)
        {
            this.RunOnUiThread(() => AndroidUtils.OkCancelAlert(StartedActivity ?? this, Resource.String.alert_title_reservation_globally_cancelled, Resource.String.alert_message_reservation_globally_cancelled, Resource.String.alert_check_detail, Resource.String.alert_cancel, () =>
            {
                SetMainScreen(UserMainScreensEnum.MyOrders);
            }));
        }

        void OnImminentReservation(TripOrder order)
        {
            if (order?.RemoteId == null)
                return;

            // Same flow as OnNewReservation, using the imminent reservation texts.
            this.RunOnUiThread(() => AndroidUtils.OkCancelAlert(StartedActivity ?? this, Resource.String.alert_title_reservation_imminent, Resource.String.alert_message_reservation_imminent, Resource.String.alert_check_detail, Resource.String.alert_cancel, () =>
            {
                Intent i = new Intent(this, typeof(DriverOrderDetailActivity));
                i.PutExtra("order_id", order.RemoteId.Value);
                StartActivity(i);
            }));
        }
        #endregion                
    }
}
