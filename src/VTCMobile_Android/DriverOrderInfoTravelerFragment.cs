/*
 * Shows the traveler of the current user's running trip order, with avatar, displayable title and
 * name, and a button to phone that traveler. LoadViews finds the views, InitUI wires the
 * navigation icon and call button, and Init subscribes to order changes on VtcApp.TripOrders and
 * renders once straight away. Every later change to the current user's orders is moved onto the UI
 * thread and rerenders from GetCurrentUserRunningOrder. Taps on the navigation icon and each
 * resume are passed to the host through argument-less events.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.CoreUtils;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
	public class DriverOrderInfoTravelerFragment : VtcFragment
	{
		/// <summary>
		/// Handlers take no arguments; they are only told that the navigation icon was tapped.
		/// </summary>
		public delegate void NavigationItemClickedEvent();
		public delegate void FragmentResumedEvent();

		public event NavigationItemClickedEvent NavigationItemClicked;
		public event FragmentResumedEvent FragmentResumed;

		private ImageView ivNavigationItem;
		private UserAvatarFragment fragTravelerAvatar;
		private TextView tvTravelerTitle;
		private TextView tvTravelerName;
		private Button btnCallTraveler;

		public DriverOrderInfoTravelerFragment() : base ()
		{
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Assigned before the base call, which is where the view is created, so the base call
			// sees this layout id.
			this.Layout = Resource.Layout.driver_order_info_traveler;

			return base.OnCreateView (inflater, container, savedInstanceState);
		}

		public override void OnResume ()
		{
			// Raised before base.OnResume, so subscribers run ahead of the base class's resume
			// logic.
			if (this.FragmentResumed != null) {
				this.FragmentResumed.Invoke ();
			}

			base.OnResume ();
		}

		#region VtcFragment delegates
		protected override void LoadViews ()
		{
			// Nav title
			this.ivNavigationItem = this.View?.FindViewById<ImageView> (Resource.Id.ivNavigationItem);

			// Traveler Avatar
			this.fragTravelerAvatar = this.FindFragmentById <UserAvatarFragment> (Resource.Id.fragTravelerAvatar);

			// TextViews
			this.tvTravelerTitle = this.View?.FindViewById<TextView> (Resource.Id.tvTravelerTitle);
			this.tvTravelerName = this.View?.FindViewById<TextView> (Resource.Id.tvTravelerName);

			// Buttons
			this.btnCallTraveler = this.View?.FindViewById<Button> (Resource.Id.btnCallTraveler);
		}

		protected override void InitUI ()
		{
			// Navigation title
			if (this.ivNavigationItem != null) {
				// A lambda cannot be removed later, so each InitUI run adds one more handler to
				// this icon.
				this.ivNavigationItem.Click += (sender, e) => {
					if (NavigationItemClicked != null) {
						this.NavigationItemClicked ();
					}
				};
			}

			// Buttons
			if (this.btnCallTraveler != null) {
				// Removing before adding keeps exactly one handler even if InitUI runs again; this
				// works because the handler is a named method.
				this.btnCallTraveler.Click -= OnBtnCallTravelerClicked;
				this.btnCallTraveler.Click += OnBtnCallTravelerClicked;
			}
		}

        private void OnBtnCallTravelerClicked(object sender, EventArgs e)
        {
            this.CallTraveler();
        }

        protected override void Init()
		{
			// The same remove-then-add pattern stops a repeated Init from subscribing twice to the
			// shared TripOrders event.
			VtcApp.TripOrders.CurrentUserOrdersChanged -= OnCurrentUserOrdersChanged;
			VtcApp.TripOrders.CurrentUserOrdersChanged += OnCurrentUserOrdersChanged;

			// Renders right away so the views show data without waiting for the next change.
			this.OnCurrentUserOrdersChanged ();
		}

		private void OnCurrentUserOrdersChanged ()
		{
			// Always use the UI thread
			this.Activity?.RunOnUiThread (() => {
				this.SetupTravelerInfo ();
			});
		}

		private void SetupTravelerInfo ()
		{
			// Get traveler
			TripOrder order = VtcApp.TripOrders.GetCurrentUserRunningOrder ();
			// With no running order the views keep whatever they showed before.
			if (order == null) {
				// No order!?...
				return;
			}

			VTCMobile_Core.Traveler traveler = order.Traveler;
			if (traveler == null) {
				// No traveler?!...
				return;
			}

			// Show the avatar
			if (this.fragTravelerAvatar != null) {
				this.fragTravelerAvatar.SetPicture (new VtcUser (traveler));
			}

			// Show the displayable title
			if (this.tvTravelerTitle != null) {
				this.tvTravelerTitle.Text = AndroidUtils.GetUserDisplayableTitle (new VtcUser(traveler), this.Activity);
			}

			// Show the name
			if (this.tvTravelerName != null) {
				// The first name goes through Strings.UcFirst and the last name is upper-cased
				// with ToUpper, then both are joined with a single space; a null last name stays
				// null through the ?. chain.
				this.tvTravelerName.Text = Strings.SmartJoin (" ", Strings.UcFirst(traveler?.FirstName), traveler?.LastName?.ToUpper ());
			}
		}
		#endregion

		#region Phone call
		private void CallTraveler ()
		{
			// The order is fetched again at tap time rather than taken from the last render, and
			// it is passed on even if it is null.
			TripOrder order = VtcApp.TripOrders.GetCurrentUserRunningOrder ();
			VtcApp.PrepareForCallToMyTravelerForOrder (
				order,
				onSuccess: () => {
					// ActionCall places the call directly instead of opening the dialer, which on
					// Android needs the CALL_PHONE permission.
					Intent callIntent = new Intent (Intent.ActionCall);
					callIntent.SetData (Android.Net.Uri.Parse ("tel:" + "+33100000000"));
					this.StartActivity (callIntent);
				},
				onError: err => {
					// An error occured, show an alert
					this.Activity.RunOnUiThread (() => {
						// The error callback can arrive off the UI thread, so the alert is posted
						// to it.
						AndroidUtils.Alert (this.Activity, Resource.String.driverTravelerCallFailureTitle, Resource.String.driverTravelerCallFailureMessage);
					});
				}
			);
		}
		#endregion
	}
}
