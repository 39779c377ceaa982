/*
 * Abstract base for a user's main screen: a navigation drawer plus one container that holds the
 * home, account or orders fragment. Subclasses provide those fragments through factory methods and
 * may insert extra drawer entries. OnCreate sets the layout and action bar flags; LoadViews finds
 * the views, and InitUI builds the drawer, shows Home and may show a promo alert. Fragments are
 * created lazily and cached in fields, so switching screens reuses the same instances.
 * CurrentMainScreen records the displayed screen and drives the back button.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Android.Support.V7.App;
using Android.Support.V4.Widget;
using VTCMobile_Core;

namespace VTCMobile_Android
{
    [Activity]
    public abstract class UserMainActivity : VtcActivity
    {

        /// <summary>
        /// The drawer panel itself, which OnBackPressed passes to IsDrawerOpen.
        /// </summary>
        View vNavigationDrawer;
        UserAvatarFragment fragUserAvatar;
        TextView tvUserEmail;

        DrawerLayout DrawerLayout;
        ActionBarDrawerToggle DrawerToggle;

        ListView ListView;
		/// <summary>
		/// Rebuilt each time the navigation list is hydrated; click handlers use it to map a
		/// clicked position to its navigation item.
		/// </summary>
		protected NavigationListAdapter NavigationListAdapter;

        /// <summary>
        /// Undefined is the starting value of CurrentMainScreen until the first successful
        /// SetMainScreen; GetUserMainScreen returns null for it.
        /// </summary>
        protected enum UserMainScreensEnum { Home, MyAccount, MyOrders, Undefined }

		/// <summary>
		/// These three fragments are null until first requested through GetUserMainScreen, then
		/// kept for the life of the activity.
		/// </summary>
		protected UserHomeFragment UserHomeScreen;
        protected UserMyAccountFragment UserMyAccountScreen;
        protected UserMyOrdersFragment UserMyOrdersScreen;

        #region Create

        /// <summary>
        /// The flags and layout are assigned before base.OnCreate so they are already set when the
        /// base class's creation step runs.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            this.UsesVtcActionBar = true;
            this.ActionBarShowsDrawerIcon = true;

            this.Layout = Resource.Layout.activity_home_user;

            base.OnCreate(bundle);
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Only the home fragment is notified, and only if it has already been created; the
            // account and orders fragments receive nothing.
            this.UserHomeScreen?.OnConfigurationChanged();
        }

        protected override void LoadViews()
        {
            base.LoadViews();
            vNavigationDrawer = FindViewById<View>(Resource.Id.home_navigation);
            // May be null if the layout has no such fragment; HydrateDrawerHeader checks for this.
            fragUserAvatar = this.FragmentManager.FindFragmentById<UserAvatarFragment>(Resource.Id.frag_avatar);
            tvUserEmail = FindViewById<TextView>(Resource.Id.home_navigation_header_subtitle);
        }

        /// <summary>
        /// The drawer is initialised first, which fills the header and list for the current user;
        /// then the Home fragment is shown and any promo alert appears over it.
        /// </summary>
        protected override void InitUI()
        {
            base.InitUI();
            Console.WriteLine("UserMainActivity.InitUI");
            InitNavigationDrawer();
            SetMainScreen(UserMainScreensEnum.Home);

            this.ShowPromoMessage();

        }

        /// <summary>
        /// Traveler settings are checked before driver settings. A user who is neither, missing
        /// message parameters, or a disabled flag all leave enabled null or false, and nothing is
        /// shown.
        /// </summary>
        public void ShowPromoMessage()
        {
            bool showMessage = true;
            bool? enabled = null;
            string title = null;
            string message = null;

            if (VtcApp.User.CurrentUserIsTraveler())
            {
				enabled = DataManager.MessageParameters?.TravelerEnabled;
				title = DataManager.MessageParameters?.TravelerTitle;
				message = DataManager.MessageParameters?.TravelerText;
            }
            else if (VtcApp.User.CurrentUserIsDriver())
			{
				enabled = DataManager.MessageParameters?.DriverEnabled;
                title = DataManager.MessageParameters?.DriverTitle;
				message = DataManager.MessageParameters?.DriverText;
            }

            // Comparing the nullable bool to true holds only when enabled has the value true; null
            // and false both skip the alert.
            if (enabled == showMessage)
            {
                AndroidUtils.Alert(this, title, message);
            }
        }

        #endregion

        #region Navigation drawer

        /// <summary>
        /// The user-changed handler is removed before being added to avoid duplicate subscriptions,
        /// then called once directly so the header and list reflect the user who is already signed
        /// in.
        /// </summary>
        protected void InitNavigationDrawer()
        {
            Console.WriteLine("UserMainActivity.InitNavigationDrawer");
            DrawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            InitDrawerToggle();
            InitNavigationList();
            VtcApp.User.CurrentUserChanged -= OnCurrentUserChanged;
            VtcApp.User.CurrentUserChanged += OnCurrentUserChanged;
            OnCurrentUserChanged();
        }

        void InitDrawerToggle()
        {
            DrawerToggle = new ActionBarDrawerToggle(this, DrawerLayout, 0, 0);
        }

        void InitNavigationList()
        {
            ListView = FindViewById<ListView>(Resource.Id.home_navigation_list);
            // Clicks are routed to the virtual OnNavigationItemSelected, so subclass overrides
            // receive every item click.
            ListView.ItemClick += OnNavigationItemSelected;
        }

        

        /// <summary>
        /// The user-changed event can be raised from any thread, so both UI updates are posted to
        /// the UI thread.
        /// </summary>
        void OnCurrentUserChanged()
        {
            Console.WriteLine("UserMainActivity.OnCurrentUserChanged");
            RunOnUiThread(() =>
            {
                HydrateDrawerHeader();
                HydrateNavigationList();
            });
        }

        void HydrateDrawerHeader()
        {
            Console.WriteLine("UserMainActivity.HydrateDrawerHeader");
            VtcApp.VtcUser currentUser = VtcApp.User.GetCurrentUser();
            Console.WriteLine("UserMainActivity.HydrateDrawerHeader user : " + currentUser);
            // With no current user, the email text becomes null.
            tvUserEmail.Text = currentUser?.GetEmail();

            if (fragUserAvatar != null)
            {
                fragUserAvatar.SetPicture(currentUser);
            }
            else
            {
                Console.WriteLine("UserMainActivity.HydrateDrawerHeader fragUserAvatar is null !");
            }


        }

        /// <summary>
        /// The same list instance is cleared and refilled on every hydrate, and a new adapter is
        /// built over it each time.
        /// </summary>
        List<NavigationItemsEnum> NavigationItems = new List<NavigationItemsEnum>();
        void HydrateNavigationList()
        {

            NavigationItems.Clear();

            NavigationItems.Add(NavigationItemsEnum.MyAccount);
            NavigationItems.Add(NavigationItemsEnum.MyOrders);


            // Subclass items are added after the fixed entries and before Logout, so Logout always
            // stays last.
            AddCustomNavigationItems(NavigationItems);
            NavigationItems.Add(NavigationItemsEnum.Logout);


            NavigationListAdapter = new NavigationListAdapter(this, NavigationItems);
            // The adapter is stored even if the list view has not been found yet, so position
            // lookups still work.
            if (ListView != null)
                ListView.Adapter = NavigationListAdapter;
        }

        protected abstract void AddCustomNavigationItems(List<NavigationItemsEnum> NavigationItems);

        /// <summary>
        /// The drawer toggle consumes taps on the drawer icon; for any other menu item the drawers
        /// are closed before the base handling runs.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (DrawerToggle.OnOptionsItemSelected(item))
            {
                return true;
            }
            DrawerLayout.CloseDrawers();
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Items not matched here, such as subclass entries, only close the drawer; subclasses
        /// handle their own items before calling this.
        /// </summary>
        protected virtual void OnNavigationItemSelected(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (NavigationListAdapter.GetItemAtPosition(e?.Position) == NavigationItemsEnum.MyAccount)
            {
                SetMainScreen(UserMainScreensEnum.MyAccount);
            }
            else if (NavigationListAdapter.GetItemAtPosition(e?.Position) == NavigationItemsEnum.MyOrders)
            {
                SetMainScreen(UserMainScreensEnum.MyOrders);
            }
            else if (NavigationListAdapter.GetItemAtPosition(e?.Position) == NavigationItemsEnum.Logout)
            {
                Logout();
            }
            DrawerLayout.CloseDrawers();
        }

        #endregion

		protected abstract UserHomeFragment GetUserHomeScreen();
        protected abstract UserMyAccountFragment GetUserMyAccountScreen();
		protected abstract UserMyOrdersFragment GetUserMyOrdersScreen();




        /// <summary>
        /// For example, the first MyAccount request builds the fragment and subscribes Logout to
        /// its OnLogout event; later requests return the cached fragment without subscribing again,
        /// so one logout event triggers one Logout call. Undefined yields null.
        /// </summary>
        protected Fragment GetUserMainScreen(UserMainScreensEnum screen)
        {
            if (screen == UserMainScreensEnum.Home)
            {
                if (this.UserHomeScreen == null)
                {
                    this.UserHomeScreen = this.GetUserHomeScreen();
                }
                return this.UserHomeScreen;
            }
            else if (screen == UserMainScreensEnum.MyAccount)
            {
                if (this.UserMyAccountScreen == null)
                {
                    this.UserMyAccountScreen = this.GetUserMyAccountScreen();
                    this.UserMyAccountScreen.OnLogout += this.Logout;
                }

                return this.UserMyAccountScreen;
            }
            else if (screen == UserMainScreensEnum.MyOrders)
            {
                if (this.UserMyOrdersScreen == null)
                {
                    this.UserMyOrdersScreen = this.GetUserMyOrdersScreen();
				}
                return this.UserMyOrdersScreen;
            }

            return null;
        }

        UserMainScreensEnum CurrentMainScreen = UserMainScreensEnum.Undefined;

        /// <summary>
        /// A null fragment (the Undefined case) leaves both the container and CurrentMainScreen
        /// unchanged. Otherwise the fragment replaces whatever the container held, and the screen
        /// is recorded once the transaction is committed.
        /// </summary>
        protected void SetMainScreen(UserMainScreensEnum screen)
        {

            var screenFrag = GetUserMainScreen(screen);

            if (screenFrag != null)
            {
                FragmentManager fragmentManager = this.FragmentManager;
                FragmentTransaction fragmentTransaction = fragmentManager.BeginTransaction();

                fragmentTransaction.Replace(Resource.Id.frag_user_screens, screenFrag);

                fragmentTransaction.SetTransition(FragmentTransit.FragmentOpen);
                fragmentTransaction.Commit();
                CurrentMainScreen = screen;

            }
        }

        /// <summary>
        /// Ends the session first, then finishes this activity.
        /// </summary>
        void Logout()
        {
            VtcApp.Session.Logout();
            Finish();
        }

		#region Back pressed

		/// <summary>
		/// Back is handled in this order: an open drawer is closed; otherwise a non-Home screen
		/// returns to Home; on Home the press goes to the home fragment. For example, on MyOrders
		/// with the drawer open, the first press closes the drawer, the second shows Home and the
		/// third reaches the fragment. base.OnBackPressed is never called.
		/// </summary>
		public override void OnBackPressed()
		{
			if (this.DrawerLayout.IsDrawerOpen(vNavigationDrawer))
			{
				this.DrawerLayout.CloseDrawers();
			}
			else
			{
				if (this.CurrentMainScreen != UserMainScreensEnum.Home)
				{
					this.SetMainScreen(UserMainScreensEnum.Home);
				}
				else
				{
					if (this.CurrentMainScreen == UserMainScreensEnum.Home)
					{
						this.UserHomeScreen?.BackPressed();
					}
				}
			}
		}

		#endregion
    }
}
