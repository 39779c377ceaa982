/*
 * Start screen that tries to sign in with saved credentials and sends the user to the traveler or
 * driver main screen, showing only a progress bar while it waits. If sign-in fails, the login and
 * signup buttons come back. Any error other than having no saved credentials also raises an alert
 * that leads to the login screen. The outcome callbacks are marshalled to the UI thread before
 * they touch views.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    /// <summary>
    /// Handling orientation and screen-size changes here means rotation does not recreate the
    /// activity, so OnCreate, and with it the auto sign-in, does not run again.
    /// </summary>
    [Activity(Label = "@string/activityLabelHome", Icon = "@mipmap/icon", Theme = "@style/ThemeSplash", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class HomeActivity: VtcActivity
    {
        private enum UIModeEnum
        {
            Busy,
            Idle
        }
        
        public HomeActivity ()
            : base()
        {
        }

        private Button btnLogin;
        private Button btnSignup;
        private ProgressBar pbProgressBar;

        protected override void LoadViews()
        {
            btnLogin = FindViewById<Button>(Resource.Id.btnLogin);
            btnSignup = FindViewById<Button>(Resource.Id.btnSignup);
            pbProgressBar = FindViewById<ProgressBar>(Resource.Id.pbLoading);
        }

        /// <summary>
        /// Layout is assigned before base.OnCreate is called.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            this.Layout = Resource.Layout.aHome;
            base.OnCreate(bundle);

            ApplicationStart();
        }

        /// <summary>
        /// Leaving for another screen stops this activity, so returning shows the buttons rather
        /// than a progress bar left over from before.
        /// </summary>
        protected override void OnStop ()
        {
            base.OnStop ();
            ConfigureUI (UIModeEnum.Idle);
        }

        protected override void InitUI()
        {
            base.InitUI ();
            this.btnLogin.Click += (object sender, System.EventArgs e) => {
                Login();
            };
            this.btnSignup.Click += (object sender, System.EventArgs e) => {
                Signup();
            };
            // The activity starts busy, so the buttons stay hidden until the auto sign-in outcome
            // is known.
            ConfigureUI(UIModeEnum.Busy);
        }

        /// <summary>
        /// The two modes are exclusive: the buttons and the progress bar are never visible
        /// together.
        /// </summary>
        private void ConfigureUI(UIModeEnum mode)
        {
            switch (mode) {
            case UIModeEnum.Idle:
                this.btnLogin.Visibility = ViewStates.Visible;
                this.btnSignup.Visibility = ViewStates.Visible;
                this.pbProgressBar.Visibility = ViewStates.Invisible;
                break;
            case UIModeEnum.Busy:
                this.btnLogin.Visibility = ViewStates.Invisible;
                this.btnSignup.Visibility = ViewStates.Invisible;
                this.pbProgressBar.Visibility = ViewStates.Visible;
                break;
            }
        }

        private void ShowLoginScreen()
        {
            StartActivity(typeof(LoginActivity));
        }

        private void ShowSignupScreen()
        {
            StartActivity(typeof(SignupActivity));
        }

        /// <summary>
        /// A user type other than Traveler or Driver starts nothing and leaves the busy UI in
        /// place.
        /// </summary>
        private void ShowUserHomeScreen(UserTypeEnum userType)
        {
            switch (userType) {
            case UserTypeEnum.Traveler:
                ShowTravelerHomeScreen ();
                break;
            case UserTypeEnum.Driver:
                ShowDriverHomeScreen ();
                break;
            }
        }

        private void ShowTravelerHomeScreen()
        {
            StartActivity (typeof(TravelerMainActivity));
        }

        private void ShowDriverHomeScreen()
        {
            StartActivity (typeof(DriverMainActivity));
        }

        private void ApplicationStart()
        {
            ConfigureUI (UIModeEnum.Busy);
            // Either callback may run off the UI thread, so each goes through RunOnUiThread before
            // it changes views or starts activities.
            VtcApp.Session.TryLoginWithSavedCredentials(
                (userType) => {
                    RunOnUiThread(() => {
                        OnAutoConnectSuccess(userType);
                    });
                },
                (error) => {
                    RunOnUiThread(() => {
                        OnAutoConnectFailed(error);
                    });
                }
            );
        }

        void OnAutoConnectSuccess(UserTypeEnum userType)
        {
            ShowUserHomeScreen (userType);
        }

        void OnAutoConnectFailed(OperationError error)
        {
            ConfigureUI (UIModeEnum.Idle);
            // With no saved credentials the buttons simply reappear; any other error also shows an
            // alert whose action opens the login screen.
            if (error != OperationError.LoginNoSavedCredentials) {
                AndroidUtils.Alert (
                    this, 
                    Resource.String.unexpectedError, 
                    Resource.String.tryLoginAgain, 
                    () => {
                        ShowLoginScreen ();
                    }
                );
            }
        }

        void Login()
        {
            ShowLoginScreen ();
        }

        void Signup()
        {
            ShowSignupScreen ();
        }
    }
}
