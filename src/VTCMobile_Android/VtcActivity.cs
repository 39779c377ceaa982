/*
 * Base activity that runs fixed hooks in order on create (SubscribeEvents, LoadViews, InitUI,
 * Init) and runs UnsubscribeEvents on destroy. It tracks, per activity type, whether an instance
 * is started, so AppIsActive can tell whether any screen of the app is started. Each resume
 * requests a full remote sync, sends a screen-view hit and clears all notifications.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text.Method;
using Android.Text;
using Android.Support.V7.App;
using GAIAnalytics = Android.Gms.Analytics;

using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    public class VtcActivity : AppCompatActivity
    {
        /// <summary>
        /// Maps each activity type to whether one of its instances is started; it is static, so
        /// every activity shares it.
        /// </summary>
        private static Dictionary<System.Type, bool> StartedActivities = new Dictionary<System.Type, bool>();

        /// <summary>
        /// The most recently started activity, or null once that activity stops.
        /// </summary>
        protected static VtcActivity StartedActivity = null;

        /// <summary>
        /// True until OnCreate runs, and true again after OnDestroy.
        /// </summary>
        public bool IsDestroyed = true;
        protected int? Layout;
        protected string GAIScreenName = "test";
        /// <summary>
        /// Set once state is saved and cleared again on resume, so callers can tell whether the
        /// activity has saved its state.
        /// </summary>
        public bool OnSaveInstanceStateCalled = false;

        protected bool UsesVtcActionBar = false;
        protected bool ActionBarShowsDrawerIcon = false;
        
        public VtcActivity() : base()
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            IsDestroyed = false;
            
            if (Layout != null)
                SetContentView(Layout.Value);
            
            // Events are subscribed before the views load, and LoadViews finds the views before
            // InitUI and Init use them.
            SubscribeEvents();

            LoadViews();

            InitUI();

            Init();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            IsDestroyed = true;

            UnsubscribeEvents();
        }

        public static bool AppIsActive()
        {
            // True if at least one activity type is marked started.
            return StartedActivities.ContainsValue(true);
        }

        protected override void OnStart()
        {
            base.OnStart();
            
            StartedActivities[GetType()] = true;
            StartedActivity = this;
        }

        protected override void OnStop()
        {
            base.OnStop();

            // Another activity of this type started since keeps the type started.
            StartedActivities[GetType()] = StartedActivity != this && StartedActivity?.GetType() == GetType();
            if (StartedActivity == this)
                StartedActivity = null;
        }

        protected override void OnResume()
        {
            base.OnResume();

            OnSaveInstanceStateCalled = false;

            VtcApp.RequestFullRemoteSync();

            SendGoogleAnalyticsScreenViewHit();

            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            // Every notification from this app is cleared whenever any screen resumes.
            notificationManager.CancelAll();
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            try
            {
                // An exception from the base save is logged and swallowed, and the flag is still
                // set.
                base.OnSaveInstanceState(outState);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("VtcActivity.OnSaveInstanceState ERROR : " + ex.Message);
            }

            OnSaveInstanceStateCalled = true;
        }
        
        protected virtual void LoadViews()
        {
            // To override
        }

        protected virtual void InitUI()
        {
            // The custom bar with the logo is built only for subclasses that set UsesVtcActionBar.
            if (UsesVtcActionBar)
            {
                InitActionBar();
            }
        }

        private void InitActionBar()
        {
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetDisplayShowCustomEnabled(true);

            var ivHead = new ImageView(this);
            var tcompanyLogo = VtcApp.GetTCompanyLogo();
            // A logo from VtcApp takes priority; without one, the bundled default is shown,
            // centred.
            if (tcompanyLogo != null)
            {
                var decodedBitmap = AndroidUtils.GetDecodedBitmapInSampleSizeForContainer(tcompanyLogo, 0, 0);
                ivHead.SetImageBitmap(decodedBitmap);
            }
            else
            {
                ivHead.SetImageResource(Resource.Drawable.default_t_logo);
            }
            SupportActionBar.SetCustomView(ivHead, new Android.Support.V7.App.ActionBar.LayoutParams((int)GravityFlags.Center));

            if (ActionBarShowsDrawerIcon)
            {
                SupportActionBar.SetDefaultDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetHomeAsUpIndicator(
                    Resource.Drawable.drawer_toggle_drawable);
            }
        }

        protected virtual void Init()
        {
        }

        protected virtual void SubscribeEvents()
        {
        }

        protected virtual void UnsubscribeEvents()
        {
        }

        //needs to be public to be used outside the class hierarchy
        public void SendGoogleAnalyticsScreenViewHit()
        {
            // No analytics hit is sent without a main activity instance; the hit is named after
            // the concrete type, not GAIScreenName.
            if (MainActivity.Instance == null)
                return;

            MainActivity.Instance.SendGoogleAnalyticsScreenViewHit(GetType().ToString());
        }
    }
}
