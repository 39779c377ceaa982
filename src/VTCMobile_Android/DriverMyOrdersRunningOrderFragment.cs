/*
 * Shows the current user's running order in a card and hides the whole fragment when there is
 * none. Init subscribes to the trip-order store's change event and refreshes at once. Each change
 * is moved onto the UI thread, where the order view is rebound. Tapping the card raises the base
 * class's detail-request event, so the host decides what opens.
 */
using System;
using System.Text;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class DriverMyOrdersRunningOrderFragment : UserMyOrdersRunningOrderFragment
	{
		TripOrderView tovTripOrderView;
		CardView cardOrderInfo;

		public DriverMyOrdersRunningOrderFragment()
		{
		}

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Layout = Resource.Layout.fragment_driver_my_orders_running_order;
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        protected override void LoadViews()
        {
            tovTripOrderView = View.FindViewById<TripOrderView>(Resource.Id.tovTripOrderView);
            cardOrderInfo = View.FindViewById<CardView>(Resource.Id.cardOrderInfo);
        }

        protected override void InitUI()
        {
            base.InitUI();
            // The card is null when the layout has no view with that id, and taps then do nothing.
            if (cardOrderInfo != null)
            {
                cardOrderInfo.Click += (sender, e) =>
                {
                    OpenRunningOrderDetail();
                };
            }
        }

        protected override void Init()
        {
            // Removing the handler first keeps repeated Init calls from attaching it twice, which
            // would refresh twice per change.
            VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
            VtcApp.TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;
            // Refresh now so the view shows an order that already exists before any change event
            // fires.
            OnCurrentUserOrdersChanged();
        }

        public override void OnDestroy()
        {
            // Init subscribes again when the fragment is shown anew.
            VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
            base.OnDestroy();
        }

		void OnCurrentUserOrdersChanged()
		{
			// Views may only be touched on the UI thread, so the refresh is posted there; if the
			// fragment has no activity, the update is skipped.
			Activity?.RunOnUiThread(() =>
			{
				SetupRunningOrder();
			});
		}

        void SetupRunningOrder()
        {
            TripOrder runningOrder = VtcApp.TripOrders.GetCurrentUserRunningOrder();
            // With no running order, the fragment's root view is collapsed rather than shown
            // empty.
            if (runningOrder == null)
            {
                if (View != null)
                {
                    View.Visibility = ViewStates.Gone;
                }
                return;
            }

            if (View != null)
            {
                View.Visibility = ViewStates.Visible;
            }

            if (tovTripOrderView != null)
            {
                tovTripOrderView.SetTripOrder(runningOrder);
                // The date line is a fixed approximate-date label, not a value taken from the
                // order.
                tovTripOrderView.SetDate(Activity.GetString(Resource.String.my_orders_approximate_date));
            }
        }
    }
}
