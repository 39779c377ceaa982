/*
 * Shows the current user's running trip order in a TripOrderView, with its date and tag hidden.
 * LoadViews finds the order view and navigation icon, InitUI sets their display, and Init
 * subscribes to order changes on VtcApp.TripOrders and renders once straight away. Each change is
 * moved onto the UI thread before the view is refreshed. Taps on the navigation icon and each
 * resume are passed to the host through events.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class DriverOrderInfoTripFragment : VtcFragment
	{
		public delegate void NavigationItemClickedEvent();
		public delegate void FragmentResumedEvent();

		public event NavigationItemClickedEvent NavigationItemClicked;
		public event FragmentResumedEvent FragmentResumed;

		private ImageView ivNavigationItem;
		private TripOrderView tovTripOrderView;

		public DriverOrderInfoTripFragment() : base ()
		{
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Set before the base call, which creates the view from this layout id.
			this.Layout = Resource.Layout.driver_order_info_trip;

			return base.OnCreateView (inflater, container, savedInstanceState);
		}

		public override void OnResume ()
		{
			// Raised before base.OnResume, so subscribers run ahead of the base resume logic.
			if (this.FragmentResumed != null) {
				this.FragmentResumed.Invoke ();
			}

			base.OnResume ();
		}

		#region VtcFragment delegates
		protected override void LoadViews ()
		{
			// Both fields stay null if View is null or the ids are not in the layout.
			this.tovTripOrderView = this.View?.FindViewById<TripOrderView> (Resource.Id.tovTripOrderView);
			this.ivNavigationItem = this.View?.FindViewById<ImageView> (Resource.Id.ivNavigationItem);
		}

		protected override void InitUI ()
		{
			// Navigation item
			if (this.ivNavigationItem != null) {
				this.ivNavigationItem.Click += (sender, e) => {
					if (NavigationItemClicked != null) {
						this.NavigationItemClicked ();
					}
				};
			}

			// Order view
			if (this.tovTripOrderView != null) {
				// Date and tag are turned off once here and are not set again when the order
				// changes.
				this.tovTripOrderView.SetDateVisible (false);
				this.tovTripOrderView.SetTagVisible (false);
			}
		}

		protected override void Init ()
		{
			// Remove-then-add keeps a single subscription to the shared event if Init runs more
			// than once.
			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
			VtcApp.TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;

			// Renders immediately instead of waiting for the next change event.
			this.OnCurrentUserOrdersChanged ();
		}

		private void OnCurrentUserOrdersChanged ()
		{
			// Always use the UI thread
			this.Activity?.RunOnUiThread (() => {
				this.SetupOrderInfo ();
			});
		}

		private void SetupOrderInfo ()
		{
			// Get order to display
			TripOrder toDisplay = VtcApp.TripOrders.GetCurrentUserRunningOrder ();
			// With no running order the view keeps its previous contents.
			if (toDisplay == null) {
				// No order ?!..
				return;
			}

			// Order not null
			this.tovTripOrderView.SetTripOrder (toDisplay);
		}
		#endregion
	}
}
