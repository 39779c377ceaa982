/*
 * Login screen: it reads the email, password and remember-me choice and passes them to
 * VtcApp.Session.LoginWithCredentials with three callbacks (success, ambiguous company, error).
 * Each callback switches to the UI thread and closes the progress dialog before it acts. Success
 * opens the traveler or driver main screen, and an ambiguous login lists companies and retries
 * with the chosen company's code. The driver signup button is shown or hidden from
 * VtcApp.ShouldShowDriverSignup and refreshed whenever DataManager raises
 * TransporteurParametersChanged; UnsubscribeEvents removes that subscription.
 */
namespace VTCMobile_Android
{
    using Android.App;
    using Android.Content;
    using Android.Locations;
    using Android.OS;
    using Android.Runtime;
    using Android.Views;
    using Android.Widget;
    using VTCMobile_Core;
    using static VTCMobile_Core.VtcApp;



    /// <summary>
    /// Orientation and screen-size changes are declared as handled, so Android does not recreate
    /// the activity on rotation, and typed text and an open dialog stay in place.
    /// </summary>
    [Activity(
        Label = "@string/activityLabelLogin",
        Icon = "@mipmap/icon",
        Theme = "@style/ThemeNoActionBar",
        WindowSoftInputMode = SoftInput.StateHidden,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation |
                               Android.Content.PM.ConfigChanges.ScreenSize)]
    public class LoginActivity : VtcActivity
    {
        /// <summary>
        /// View references are filled by LoadViews and stay null until it has run.
        /// </summary>
        Button btnLogin;
        Button btnSignup;
        Button btnSignupDriver;

        EditText etEmail;
        EditText etPassword;
        CheckBox cbRememberMe;

        public LoginActivity() : base()
        {
        }



        protected override void LoadViews()
        {
            btnLogin = FindViewById<Button>(Resource.Id.login_button_login);
            btnSignup = FindViewById<Button>(Resource.Id.login_button_signup);
            btnSignupDriver = FindViewById<Button>(Resource.Id.login_button_signup_driver);
            etEmail = FindViewById<EditText>(Resource.Id.login_et_email);
            etPassword = FindViewById<EditText>(Resource.Id.login_et_password);
            cbRememberMe = FindViewById<CheckBox>(Resource.Id.login_cb_rememberme);
        }



        protected override void OnCreate(Bundle bundle)
        {
            // Assigned before base.OnCreate, so the layout id is already set during that call.
            Layout = Resource.Layout.Login;
            base.OnCreate(bundle);
        }



        protected override void InitUI()
        {
            base.InitUI();

            RefreshDriverSignupButton();

            // The handler keeps a reference to this activity until UnsubscribeEvents removes it.
            DataManager.TransporteurParametersChanged += OnTransporteurParametersChanged;

            btnLogin.Click += (sender, e) => Login();
            btnSignup.Click += (sender, e) => Signup();
            btnSignupDriver.Click += (sender, e) => ActionDriverSignup();
        }



        void OnTransporteurParametersChanged(object sender, System.EventArgs e)
        {
            // The event may be raised off the UI thread, so the visibility change is posted to it.
            RunOnUiThread(() => RefreshDriverSignupButton());
        }

        protected override void UnsubscribeEvents()
        {
            base.UnsubscribeEvents();
            DataManager.TransporteurParametersChanged -= OnTransporteurParametersChanged;
        }



        void RefreshDriverSignupButton()
        {
            // mettre à jour l'UI
            if (VtcApp.ShouldShowDriverSignup)
            {
                btnSignupDriver.Visibility = ViewStates.Visible;
            }
            else
            {
                btnSignupDriver.Visibility = ViewStates.Gone;
            }
        }



        /// <summary>
        /// companyCode is null on the first attempt. OnAmbiguousLogin calls this again with the
        /// chosen company's code, and the text boxes are read again at that point.
        /// </summary>
        void Login(string companyCode = null)
        {
            // récupérer les informations saisies dans les zones de texte
            string email = etEmail.Text.Trim();
            // Trimming also strips leading and trailing spaces from the password before it is
            // sent.
            string password = etPassword.Text.Trim();
            bool rememberMe = cbRememberMe.Checked;

            // afficher la boîte de dialogue
            var loginDialog = AndroidUtils.ShowProgressDialog(this, null, Resource.String.tLogiging);

            // Exactly one of the three callbacks is expected per attempt. Each one dismisses the
            // same dialog, so the dialog is closed whichever way the attempt ends.
            VtcApp.Session.LoginWithCredentials(email, password, companyCode, rememberMe,
                (userType) =>
                {
                    RunOnUiThread(() =>
                    {
                        // fermer la boîte de dialogue de login
                        loginDialog.Dismiss();
                        OnLoginSuccess(userType);
                    });
                },
                (companies) =>
                {
                    RunOnUiThread(() =>
                    {
                        // fermer la boîte de dialogue de login
                        loginDialog.Dismiss();
                        OnAmbiguousLogin(companies);
                    });
                },
                (error) =>
                {
                    RunOnUiThread(() =>
                    {
                        // fermer la boîte de dialogue de login
                        loginDialog.Dismiss();

                        // NoNetwork gets a titled alert, and the two credential errors get
                        // specific untitled messages. Any other error, including new enum values,
                        // falls through to the generic try-later message.
                        if (error == OperationError.NoNetwork)
                        {
                            // afficher un message invitant à vérifier la connexion
                            AndroidUtils.Alert(this, Resource.String.eErrorTitle, Resource.String.eNetworkNotAvailable);
                        }
                        else if (error == OperationError.LoginWrongEmail)
                        {
                            AndroidUtils.Alert(this, null, Resource.String.eNoSuchEmail);
                        }
                        else if (error == OperationError.LoginWrongPassword)
                        {
                            AndroidUtils.Alert(this, null, Resource.String.eWrongPassword);
                        }
                        else
                        {
                            // afficher un message invitant à réessayer plus tard
                            AndroidUtils.Alert(this, null, Resource.String.eTryLater);
                        }
                    });
                });
        }



        /// <summary>
        /// Finishing removes the login screen from the back stack, so Back from signup does not
        /// return here.
        /// </summary>
        void Signup()
        {
            // appeler l'écran d'inscription
            StartActivity(typeof(SignupActivity));

            // plus la peine de rester affiché
            Finish();
        }



        public void ActionDriverSignup()
        {
            AndroidUtils.OpenUrl(this, VtcApp.DriverSignupUrl);
        }



        void OnAmbiguousLogin(System.Collections.Generic.List<TCompany> companies)
        {
            // With a null list no choice is shown, and the progress dialog is already closed.
            if (companies == null)
            {
                return;
            }

            // Null entries are dropped first, so a tapped row's index is that of its company.
            companies = companies.FindAll(company => company != null);
            System.Collections.Generic.List<string> companiesNames = new System.Collections.Generic.List<string>();

            foreach (var company in companies)
            {
                if (company == null)
                {
                    continue;
                }

                companiesNames.Add(company.Name);
            }

            // which is the index of the tapped row in companiesNames. That list was built in the
            // same order as the filtered companies, so the index selects the matching company.
            AndroidUtils.ListAlert(this, Resource.String.tMultipleLogin, companiesNames, (which) => RunOnUiThread(() =>
            {
                // An index outside the list, for example -1, starts no new login.
                if (which >= 0 && which < companies.Count && companies[which] != null)
                {
                    Login(companies[which].Code);
                }
            }));
        }



        /// <summary>
        /// For a user type other than Traveler or Driver, no activity is started, but Finish still
        /// closes this screen.
        /// </summary>
        void OnLoginSuccess(UserTypeEnum userType)
        {
            // selon le type d'utilisateur renvoyé par le serveur, afficher une activité différente

            if (userType == UserTypeEnum.Traveler)
            {
                StartActivity(typeof(TravelerMainActivity));
            }
            else if (userType == UserTypeEnum.Driver)
            {
                StartActivity(typeof(DriverMainActivity));
            }

            // plus la peine de rester affiché
            Finish();
        }
    }
}
