/*
 * Acts as the traveler's version of the user main screen, supplying traveler fragments for the
 * home, account and orders screens that the base class swaps into its container. It adds a
 * personal addresses entry to the drawer, which opens an address picker for result; an OK result
 * with the matching request code is passed on to the home fragment. SubscribeEvents and
 * UnsubscribeEvents attach and detach handlers on VtcApp trip, dispatch and payment events. Most
 * handlers post to the UI thread and show an alert over the currently started VtcActivity, or over
 * this activity when there is none; order confirmation and validation events open dedicated
 * activities instead.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	/// <summary>
	/// Declaring orientation and screen size changes means rotation does not recreate the activity;
	/// Android calls OnConfigurationChanged instead, which the base class forwards to the home
	/// fragment.
	/// </summary>
	[Activity(Label = "@string/activityLabelTravelerHome"
		, Icon = "@mipmap/icon"
        , ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize )]
	public class TravelerMainActivity : UserMainActivity
    {
		protected PersonalAddressesActivity personalAddressesActivity;

		#region create


		/// <summary>
		/// The base class calls this only while UserHomeScreen is null and caches the result, so
		/// the ShowMyOrders handler is attached once per fragment instance.
		/// </summary>
		protected override UserHomeFragment GetUserHomeScreen()
		{
            TravelerHomeFragment homeFragment = new TravelerHomeFragment();
            homeFragment.ShowMyOrders += () =>
            {
                this.SetMainScreen(UserMainScreensEnum.MyOrders);
            };
			return homeFragment;
		}

        protected override UserMyAccountFragment GetUserMyAccountScreen()
        {
            return new TravelerMyAccountFragment();
        }

        protected override UserMyOrdersFragment GetUserMyOrdersScreen()
        {
            return new TravelerMyOrdersFragment();
        }

        #endregion

        #region menu navigation

        /// <summary>
        /// After launching the picker, control still falls through to the base handler, which
        /// matches none of its own items for this entry and only closes the drawer.
        /// </summary>
        protected override void OnNavigationItemSelected(object sender, AdapterView.ItemClickEventArgs e)
        {
			if(this.NavigationListAdapter.GetItemAtPosition (e?.Position) == NavigationItemsEnum.MyPersonalAddresses)
            {
                this.ShowMyPersonalAddresses();
            }
            base.OnNavigationItemSelected(sender, e);
        }

		/// <summary>
		/// The base class calls this between adding MyOrders and Logout, so the drawer reads
		/// MyAccount, MyOrders, MyPersonalAddresses, Logout.
		/// </summary>
		protected override void AddCustomNavigationItems(List<NavigationItemsEnum> NavigationItems)
		{
			NavigationItems.Add(NavigationItemsEnum.MyPersonalAddresses);
		}

        #endregion


        #region My Addresses

		private void ShowMyPersonalAddresses()
        {
			Intent intent = new Intent(this, typeof(PersonalAddressesActivity));
			intent.SetAction(Intent.ActionGetContent);
			// The result comes back through OnActivityResult below, tagged with request code 200.
			this.StartActivityForResult(intent, TRAVELER_ADDRESS_SELECT_REQUEST_CODE);
        }

		/// <summary>
		/// Ties the picker launch to its result; both places must use this same value or the result
		/// is ignored.
		/// </summary>
		private const int TRAVELER_ADDRESS_SELECT_REQUEST_CODE = 200;
		/// <summary>
		/// Only an OK result for request code 200 is handled; cancelled results and any other
		/// request codes are dropped, and base.OnActivityResult is not called. If the home fragment
		/// has not been created yet, nothing happens.
		/// </summary>
		protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
			if (requestCode == TRAVELER_ADDRESS_SELECT_REQUEST_CODE && resultCode == Result.Ok) {
                this.UserHomeScreen?.OnActivityResult(requestCode, resultCode, data);
			}
		}

        #endregion

        /// <summary>
        /// Each handler is removed before it is added, so repeated calls leave a single
        /// subscription per event instead of stacking duplicate alerts. Removing a handler that was
        /// never added is a no-op for C# events.
        /// </summary>
        protected override void SubscribeEvents()
        {
            VtcApp.TripOrders.TravelerOrderConfirmation -= OnOrderConfirmationEvent;
            VtcApp.TripOrders.TravelerOrderConfirmation += OnOrderConfirmationEvent;

            VtcApp.TravelerRunningOrderDispatchFailed -= OnDispatchingFailed;
            VtcApp.TravelerRunningOrderDispatchFailed += OnDispatchingFailed;

            VtcApp.TravelerRunningOrderCancelled -= OnTravelerRunningOrderCancelled;
            VtcApp.TravelerRunningOrderCancelled += OnTravelerRunningOrderCancelled;

            VtcApp.TravelerRunningOrderCancelledByDriver -= OnTravelerRunningOrderCancelledByDriver;
            VtcApp.TravelerRunningOrderCancelledByDriver += OnTravelerRunningOrderCancelledByDriver;

            VtcApp.TravelerRunningOrderDriverIsWaiting -= OnTravelerRunningOrderDriverIsWaiting;
            VtcApp.TravelerRunningOrderDriverIsWaiting += OnTravelerRunningOrderDriverIsWaiting;

			VtcApp.TravelerCancelledReservationsEvent -= OnCancelledReservations;
			VtcApp.TravelerCancelledReservationsEvent += OnCancelledReservations;

            VtcApp.TripOrders.TravelerOrderValidation -= this.OnOrderValidationEvent;
            VtcApp.TripOrders.TravelerOrderValidation += this.OnOrderValidationEvent;

            VtcApp.TravelerOrderClosedPaymentSuccessEvent -= this.OnOrderClosedPaymentSuccess;
            VtcApp.TravelerOrderClosedPaymentSuccessEvent += this.OnOrderClosedPaymentSuccess;

			VtcApp.TravelerOrderClosedPaymentErrorEvent -= this.OnOrderClosedPaymentError;
			VtcApp.TravelerOrderClosedPaymentErrorEvent += this.OnOrderClosedPaymentError;
        }

        /// <summary>
        /// Detaches exactly the nine handlers that SubscribeEvents attaches; any handler added
        /// there must also be removed here.
        /// </summary>
        protected override void UnsubscribeEvents()
        {
            VtcApp.TripOrders.TravelerOrderConfirmation -= OnOrderConfirmationEvent;

            VtcApp.TravelerRunningOrderDispatchFailed -= OnDispatchingFailed;

            VtcApp.TravelerRunningOrderCancelled -= OnTravelerRunningOrderCancelled;

            VtcApp.TravelerRunningOrderCancelledByDriver -= OnTravelerRunningOrderCancelledByDriver;

            VtcApp.TravelerRunningOrderDriverIsWaiting -= OnTravelerRunningOrderDriverIsWaiting;

			VtcApp.TravelerCancelledReservationsEvent -= OnCancelledReservations;

			VtcApp.TripOrders.TravelerOrderValidation -= this.OnOrderValidationEvent;
			VtcApp.TravelerOrderClosedPaymentSuccessEvent -= this.OnOrderClosedPaymentSuccess;
			VtcApp.TravelerOrderClosedPaymentErrorEvent -= this.OnOrderClosedPaymentError;
        }

        #region Trips

        /// <summary>
        /// Dialogs must be shown on the UI thread, so the alert is posted with RunOnUiThread.
        /// Targeting StartedActivity makes the dialog appear over whichever VtcActivity is started,
        /// not only over this one.
        /// </summary>
        private void OnDispatchingFailed()
        {
            RunOnUiThread(() =>
            {
                AndroidUtils.Alert(VtcActivity.StartedActivity ?? this, Resource.String.traveler_est_arrive_dispatch_fail_title, Resource.String.traveler_est_arrive_dispatch_fail_body);
            });
        }

        /// <summary>
        /// Starts the confirmation activity directly from the event callback, without posting to
        /// the UI thread.
        /// </summary>
        private void OnOrderConfirmationEvent()
        {
            ShowOrderConfirmationScreen();
        }

        private void ShowOrderConfirmationScreen()
        {
            StartActivity(typeof(TravelerOrderConfirmationActivity));
        }

        private void OnTravelerRunningOrderDriverIsWaiting()
        {
            RunOnUiThread(() =>
            {
                AndroidUtils.Alert(VtcActivity.StartedActivity ?? this, Resource.String.os_driver_complete_title, Resource.String.os_driver_complete_body);
            });
        }

        /// <summary>
        /// No alert is shown while the order confirmation activity is the started activity; every
        /// other case shows the cancellation alert.
        /// </summary>
        private void OnTravelerRunningOrderCancelled()
        {

            if (VtcActivity.StartedActivity is TravelerOrderConfirmationActivity)
            {
                return;
            }
            RunOnUiThread(() =>
            {
                AndroidUtils.Alert(VtcActivity.StartedActivity ?? this, Resource.String.os_traveler_cancelled_title, Resource.String.os_traveler_cancelled_body);
            });
        }

        private void OnTravelerRunningOrderCancelledByDriver()
        {
            RunOnUiThread(() =>
            {
                AndroidUtils.Alert(VtcActivity.StartedActivity ?? this, Resource.String.os_driver_cancelled_title, Resource.String.os_driver_cancelled_body);
            });
        }

        /// <summary>
        /// Opens the validation activity the same way the confirmation event opens its screen.
        /// </summary>
        private void OnOrderValidationEvent()
        {
            ShowOrderValidationScreen();
        }

        private void ShowOrderValidationScreen()
        {
            StartActivity(typeof(TravelerValidationActivity));
        }


        private void OnOrderClosedPaymentSuccess()
		{
			RunOnUiThread(() =>
											   {
                 AndroidUtils.Alert(VtcActivity.StartedActivity ?? this, Resource.String.payment_closing_success_title, Resource.String.payment_closing_success_message);
											   });
		}

        private void OnOrderClosedPaymentError()
		{
			RunOnUiThread(() =>
											   {
                 AndroidUtils.Alert(VtcActivity.StartedActivity ?? this, Resource.String.payment_closing_error_title, Resource.String.payment_closing_error_message);
											   });
		}

		/// <summary>
		/// Only the positive button has a callback here: tapping it switches the main screen to
		/// MyOrders. The order list passed in is not read.
		/// </summary>
		private void OnCancelledReservations(List<TripOrder> orders)
		{
            RunOnUiThread(() =>
            {
                AndroidUtils.OkCancelAlert(VtcActivity.StartedActivity ?? this, Resource.String.os_cancelled_order_title, Resource.String.os_cancelled_order_body, Resource.String.os_see_orders_btn, Resource.String.dialog_no_btn, () =>
                     {
                         this.SetMainScreen(UserMainScreensEnum.MyOrders);
                     });
            });
        }

        #endregion

    }
}
