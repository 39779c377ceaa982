/*
 * Collects a new traveler's signup details, checks them locally and then runs a chain of
 * asynchronous steps once the server accepts them. On the first press Submit calls Signup, and a
 * successful RequestSignup sets SignedUp and logs in with the stored credentials. It then waits
 * for the traveler profile sync, uploads the picture held by UserAvatarFragment and opens
 * TravelerMainActivity. Once SignedUp is set, Submit opens phone number validation instead:
 * success updates the profile and uploads the picture, and failure locks the form except for the
 * phone field. Picker dialogs write the Selected* fields, which Signup reads instead of those
 * fields' text.
 */
using System;

using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text.Format;

using VTCMobile_Core;
using static VTCMobile_Core.CoreUtils;
using static VTCMobile_Core.VtcApp;

namespace VTCMobile_Android
{
    /// <summary>
    /// Keyboard configuration changes are handled by the activity itself instead of recreating it,
    /// so the form state held in fields survives the keyboard appearing; AdjustResize shrinks the
    /// layout around the soft keyboard.
    /// </summary>
    [Activity(Label = "@string/activityLabelSignup",
              Icon = "@mipmap/icon",
              Theme = "@style/ThemeNoActionBar",
              WindowSoftInputMode = SoftInput.AdjustResize,
              ConfigurationChanges = ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden)]
    public class SignupActivity : VtcActivity, UserPhoneNumberChangeFragment.IDelegate
    {
        private LinearLayout llaySignupHeader;
        private UserAvatarFragment fragUserAvatar;
        private EditText etTitle;
        private EditText etFirstName;
        private EditText etLastName;
        private EditText etEmail;
        private EditText etPassword;
        private EditText etPasswordRepeat;
        private EditText etPhone;
        private EditText etBirthdate;
        private EditText etNationality;
        private EditText etCountry;
        private EditText etTCompanyCode;
        private CheckBox cbAcceptConditions;
        private Button btnSignup;
        private Button btnSignupDriver;

        /// <summary>
        /// Kept so HideProgressDialog can dismiss the dialog shown at Submit; it stays null until
        /// the first Submit.
        /// </summary>
        private ProgressDialog ProgressDialog;

        /// <summary>
        /// Values chosen through the picker dialogs; the matching EditTexts only display them, and
        /// Signup validates and sends these rather than the text.
        /// </summary>
        private VtcUser.UserTitleEnum? SelectedTitle;
        private string SelectedPhoneNumber;
        private string SelectedPhoneNumberCountryCode;
        private DateTime? SelectedBirthdate;
        private string SelectedNationalityCode;
        private string SelectedCountryCode;

        /// <summary>
        /// Set once RequestSignup succeeds; from then on Submit runs phone validation instead of
        /// Signup, and the picture, title, birthdate, nationality and country pickers return at
        /// once.
        /// </summary>
        private bool SignedUp = false;
        /// <summary>
        /// Guards the upload after login so it runs once, even when the profile is already present
        /// and a sync event also fires.
        /// </summary>
        private bool PictureUploadStarted = false;
        /// <summary>
        /// Credentials captured after validation passes, reused by Login once the account exists.
        /// </summary>
        private string SignupEmail;
        private string SignupPassword;
        private string SignupPhoneNumber;
        private string SignupTCompanyCode;

        public SignupActivity() : base()
        {

        }

        /// <summary>
        /// Callback from the UserPhoneNumberChangeFragment opened by PickPhoneNumber: the raw
        /// number and its country code are kept for validation and sending, while the field shows
        /// the formatted form.
        /// </summary>
        public void DidSelectPhoneNumber(UserPhoneNumberChangeFragment sender, string phoneNumber, string phoneNumberCountryCode)
        {
            SelectedPhoneNumber = phoneNumber;
            SelectedPhoneNumberCountryCode = phoneNumberCountryCode;
            etPhone.Text = PhoneNumber.Formatted(SelectedPhoneNumber, SelectedPhoneNumberCountryCode);
        }

        protected override void LoadViews()
        {
            llaySignupHeader = FindViewById<LinearLayout>(Resource.Id.llaySignupHeader);
            fragUserAvatar = FragmentManager.FindFragmentById<UserAvatarFragment>(Resource.Id.fragUserAvatar);
            etTitle = FindViewById<EditText>(Resource.Id.etTitle);
            etFirstName = FindViewById<EditText>(Resource.Id.etFirstName);
            etLastName = FindViewById<EditText>(Resource.Id.etLastName);
            etEmail = FindViewById<EditText>(Resource.Id.etEmail);
            etPassword = FindViewById<EditText>(Resource.Id.etPassword);
            etPasswordRepeat = FindViewById<EditText>(Resource.Id.etPasswordRepeat);
            etPhone = FindViewById<EditText>(Resource.Id.etPhone);
            etBirthdate = FindViewById<EditText>(Resource.Id.etBirthdate);
            etNationality = FindViewById<EditText>(Resource.Id.etNationality);
            etCountry = FindViewById<EditText>(Resource.Id.etCountry);
            etTCompanyCode = FindViewById<EditText>(Resource.Id.etTCompanyCode);
            cbAcceptConditions = FindViewById<CheckBox>(Resource.Id.cbAcceptConditions);
            btnSignup = FindViewById<Button>(Resource.Id.btnSignup);
            btnSignupDriver = FindViewById<Button>(Resource.Id.btnSignupDriver);
        }

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            Layout = Resource.Layout.Signup;
            base.OnCreate(bundle);
        }

        protected override void InitUI()
        {
            base.InitUI();

            // Visibility is set before subscribing; OnTransporteurParametersChanged refreshes it
            // when the parameters change later.
            RefreshDriverSignupButton();

            // Detached again in UnsubscribeEvents.
            DataManager.TransporteurParametersChanged += OnTransporteurParametersChanged;

            // Each handler is attached only when its view exists in the layout; tapping the header
            // opens the camera through the avatar fragment.
            if (llaySignupHeader != null)
                llaySignupHeader.Click += delegate(object sender, EventArgs e) { SelectProfilePicture(); };
            
            if (etTitle != null)
                etTitle.Click += delegate(object sender, EventArgs e) { ChangeUserTitle(); };
            
            if (etPhone != null)
                etPhone.Click += delegate(object sender, EventArgs e) { PickPhoneNumber(); };

            if (etBirthdate != null)
                etBirthdate.Click += delegate(object sender, EventArgs e) { PickBirthdate(); };

            if (etNationality != null)
                etNationality.Click += delegate(object sender, EventArgs e) { PickNationality(); };

            if (etCountry != null)
                etCountry.Click += delegate(object sender, EventArgs e) { PickCountry(); };

            // The same button serves both signup and, once SignedUp is set, phone validation;
            // Submit chooses between them.
            if (btnSignup != null)
                btnSignup.Click += delegate(object sender, EventArgs e) { Submit(); };

            if (btnSignupDriver != null)
                btnSignupDriver.Click += delegate(object sender, EventArgs e) { ActionDriverSignup(); };

            
            // The company code field is always hidden here. Signup still reads it, and an empty
            // code sends the app's own company code.
            if (etTCompanyCode != null)
                etTCompanyCode.Visibility = ViewStates.Gone;

            if (cbAcceptConditions != null)
                cbAcceptConditions.Text = base.GetString(Resource.String.labelSignupAcceptConditions, new Java.Lang.Object[] { "CYSANIA" });
        }

        private void OnTransporteurParametersChanged(object sender, EventArgs e)
        {
            // The visibility change is posted to the UI thread before it touches the button.
            RunOnUiThread(delegate() {  RefreshDriverSignupButton(); });
        }

        protected override void UnsubscribeEvents()
        {
            base.UnsubscribeEvents();
            DataManager.TransporteurParametersChanged -= OnTransporteurParametersChanged;
        }

        private void RefreshDriverSignupButton()
        {
            // Gone rather than Invisible, so the button takes no space when driver signup is not
            // offered.
            var shouldShowDriverSignupButton = VtcApp.ShouldShowDriverSignup;
            btnSignupDriver.Visibility = shouldShowDriverSignupButton ? ViewStates.Visible : ViewStates.Gone;
        }

        private void ShowProgressDialog()
        {
            ProgressDialog = AndroidUtils.ShowProgressDialog(this, null, Resource.String.labelSignupLoading);
        }

        /// <summary>
        /// Does nothing before the first Submit; the field keeps the last dialog after dismissal,
        /// so repeated calls dismiss that same dialog again.
        /// </summary>
        private void HideProgressDialog()
        {
            if (ProgressDialog == null)
                return;

            ProgressDialog.Dismiss();
        }

        /// <summary>
        /// Resets the form and closes any dialog left from a previous Submit.
        /// </summary>
        protected override void Init()
        {
            InitFormContent();

            HideProgressDialog();
        }

        /// <summary>
        /// Nationality and country start at code FR, with display names looked up from the country
        /// list; title and phone start unset and the text fields start empty.
        /// </summary>
        private void InitFormContent()
        {
            SelectedTitle = null;
            etTitle.Text = string.Empty;

            etFirstName.Text = string.Empty;
            etLastName.Text = string.Empty;
            etEmail.Text = string.Empty;

            etPassword.Text = string.Empty;
            etPasswordRepeat.Text = string.Empty;

            SelectedPhoneNumber = null;
            SelectedCountryCode = null;
            etPhone.Text = PhoneNumber.Formatted(SelectedPhoneNumber, SelectedPhoneNumberCountryCode); ;

            etBirthdate.Text = string.Empty;

            SelectedNationalityCode = "FR";
            etNationality.Text = AndroidUtils.CountryList.GetNameForCode(SelectedNationalityCode);

            SelectedCountryCode = "FR";
            etCountry.Text = AndroidUtils.CountryList.GetNameForCode(SelectedNationalityCode);

            etTCompanyCode.Text = string.Empty;
        }

        /// <summary>
        /// Locked after signup. On a successful capture the picture is shown, and the fragment also
        /// keeps it for UploadPicture to read through GetSelectedPicture.
        /// </summary>
        private void SelectProfilePicture()
        {
            if (SignedUp)
                return;

            fragUserAvatar.SelectPicture(
                pictureData =>
                {
                    fragUserAvatar.SetPicture(pictureData);
                },
                () =>
                {
                    AndroidUtils.Alert(this, null, Resource.String.messageTakePictureError, null);
                }
            );
        }

        /// <summary>
        /// The callback takes a nullable title; a null one is stored as is, and Signup then rejects
        /// it with messageSignupWrongTitle.
        /// </summary>
        private void ChangeUserTitle()
        {
            if (SignedUp)
                return;
            
            AndroidUtils.UserTitleListAlert(
                this, 
                Resource.String.labelUserTitleListAlertTitle,
                delegate(VtcUser.UserTitleEnum? title)
                {
                    RunOnUiThread(
                        delegate()
                        {
                            SelectedTitle = title;
                            etTitle.Text = AndroidUtils.GetUserDisplayableTitle(SelectedTitle, this);
                        }
                    );
                }
            );
        }

        /// <summary>
        /// Not locked by SignedUp, because the phone field stays enabled after signup so a
        /// different number can be chosen before validation is retried. The current number and code
        /// seed the dialog, and the result comes back through DidSelectPhoneNumber.
        /// </summary>
        private void PickPhoneNumber()
        {
            var frag = new UserPhoneNumberChangeFragment(SelectedPhoneNumber, SelectedPhoneNumberCountryCode, false);
            frag.Delegate = this;
            frag.Show(FragmentManager, string.Empty);
        }

        private void PickBirthdate()
        {
            if (SignedUp)
                return;

            // The picker receives a zero-based month: with nothing chosen it opens at 1 January
            // 1980 (1980, 0, 1), and a stored 15 May 1990 opens as (1990, 4, 15).
            var year = 1980;
            var month = 0;
            var day = 1;
            if (SelectedBirthdate != null)
            {
                year = SelectedBirthdate.Value.Year;
                month = SelectedBirthdate.Value.Month - 1;
                day = SelectedBirthdate.Value.Day;
            }

            AndroidUtils.DatePickerAlert(
                this,
                year, month, day,
                delegate(DateTime date)
                {
                    SelectedBirthdate = date;
                    // The text uses the device's locale date format, while SelectedBirthdate keeps
                    // the value that is sent.
                    etBirthdate.Text = DateFormat.GetDateFormat(this).Format(AndroidUtils.Date.ToJavaDate(date));
                }
            );
        }

        private void PickNationality()
        {
            if (SignedUp)
                return;

            // The country code is stored for sending, and the name is only displayed.
            AndroidUtils.CountryListAlert(
                this,
                Resource.String.labelPickNationalityTitle,
                delegate(string countryCode, string countryName)
                {
                    SelectedNationalityCode = countryCode;
                    etNationality.Text = countryName;
                }
            );
        }

        private void PickCountry()
        {
            if (SignedUp)
                return;

            AndroidUtils.CountryListAlert(
                this,
                Resource.String.labelPickCountryTitle,
                delegate(string countryCode, string countryName)
                {
                    SelectedCountryCode = countryCode;
                    etCountry.Text = countryName;
                }
            );
        }

        /// <summary>
        /// The dialog is shown before any check; validation failures and request errors hide it
        /// again, and the successful chain hides it before leaving the activity.
        /// </summary>
        private void Submit()
        {
            ShowProgressDialog();
            
            if (!SignedUp)
                Signup();
            else
                ValidatePhoneNumber();
        }

        public void ActionDriverSignup()
        {
            AndroidUtils.OpenUrl(this, VtcApp.DriverSignupUrl);
        }

        private void Signup()
        {
            // Text fields are trimmed, so a password "abc " and a repeat "abc" compare equal here.
            // A missing view reads as null, which the name and password checks reject.
            var title = SelectedTitle;
            var firstname = etFirstName?.Text?.Trim();
            var lastname = etLastName?.Text?.Trim();
            var email = etEmail?.Text?.Trim();
            var password = etPassword?.Text?.Trim();
            var passwordRepeat = etPasswordRepeat?.Text?.Trim();
            var phonenumber = SelectedPhoneNumber;
            var phoneNumberCountryCode = SelectedPhoneNumberCountryCode;
            var birthday = SelectedBirthdate;
            var nationality = SelectedNationalityCode;
            var country = SelectedCountryCode;
            var tCompanyCode = etTCompanyCode?.Text?.Trim();
            var acceptConditions = cbAcceptConditions?.Checked;

            // Checks run in form order and stop at the first failure, hiding the dialog and
            // showing a single message, so each Submit reports one field.
            if (title == null)
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongTitle, null);
                return;
            }
            if (String.IsNullOrWhiteSpace(firstname) || String.IsNullOrWhiteSpace(lastname))
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongName, null);
                return;
            }
            if (!CoreUtils.IsEmailValid(email))
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongEmail, null);
                return;
            }
            if (String.IsNullOrWhiteSpace(password))
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongPassword, null);
                return;
            }
            if (password != passwordRepeat)
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupDifferentPassword, null);
                return;
            }
            // The country code must be present, and the number must also pass PhoneNumber.IsValid
            // for that code.
            if (!CoreUtils.PhoneNumber.IsValid(phonenumber, phoneNumberCountryCode) || String.IsNullOrWhiteSpace(phoneNumberCountryCode))
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongPhoneNumber, null);
                return;
            }
            if (birthday == null)
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongBirthday, null);
                return;
            }
            if (String.IsNullOrWhiteSpace(nationality))
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongNationality, null);
                return;
            }
            if (String.IsNullOrWhiteSpace(country))
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongCountry, null);
                return;
            }
            // acceptConditions is null when the checkbox is missing from the layout, and that
            // counts as not accepted.
            if (acceptConditions == null || !acceptConditions.Value)
            {
                HideProgressDialog();
                AndroidUtils.Alert(this, null, Resource.String.messageSignupDontAcceptConditions, null);
                return;
            }

            SignupEmail = email;
            SignupPassword = password;
            SignupPhoneNumber = phonenumber;
            SignupTCompanyCode = tCompanyCode;

            // The birthdate passes through CoreUtils.Date's local timestamp helpers before it is
            // sent. Success continues on the UI thread to OnSignupSuccess.
            VtcApp.User.RequestSignup(
                title.Value, firstname, lastname, email, password, phonenumber, phoneNumberCountryCode, 
                CoreUtils.Date.DateTimeFromTimestamp(CoreUtils.Date.ToLocalTimestamp(birthday.Value)), 
                nationality, country, tCompanyCode,
                delegate
                {
                    RunOnUiThread(OnSignupSuccess);
                }, 
                delegate(int requestId, OperationError error)
                {
                    RunOnUiThread(
                        delegate()
                        {
                            HideProgressDialog();
                            // Known server errors map to specific messages; any other error shows
                            // the generic messageSignupError.
                            if (error == OperationError.NoNetwork)
                                AndroidUtils.Alert(this, Resource.String.messageNoNetworkTitle, Resource.String.messageNoNetworkBody, null);
                            else if (error == OperationError.SignupWrongTCompanycode)
                                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongTCompanycode, null);
                            else if (error == OperationError.SignupEmailAlreadyExists)
                                AndroidUtils.Alert(this, null, Resource.String.messageSignupEmailAlreadyExists, null);
                            else if (error == OperationError.SignupInvalidEmail)
                                AndroidUtils.Alert(this, null, Resource.String.messageSignupWrongEmail, null);
                            else
                                AndroidUtils.Alert(this, null, Resource.String.messageSignupError, null);
                        }
                    );
                }
            );
        }

        /// <summary>
        /// The callback that returns a company list is handled like a failure, so only the plain
        /// success path continues to OnLoginSuccess.
        /// </summary>
        private void Login()
        {
            VtcApp.Session.LoginWithCredentials(
                SignupEmail, 
                SignupPassword,
                SignupTCompanyCode,
                true,
                delegate (UserTypeEnum userType)
                {
                    RunOnUiThread(OnLoginSuccess);
                },
                delegate(System.Collections.Generic.List<TCompany> companies)
                {
                    RunOnUiThread(OnLoginError);
                },
                delegate (OperationError error)
                {
                    RunOnUiThread(OnLoginError);
                }
            );
        }

        /// <summary>
        /// The validation fragment gets the canonical form of the stored number. On success the
        /// number is saved as validated and the profile update and picture upload follow. On
        /// failure the form is locked except for the phone and the button is relabelled, so the
        /// user can pick another number and press again.
        /// </summary>
        private void ValidatePhoneNumber()
        {
            var phonenumber = SelectedPhoneNumber;
            var phoneNumberCountryCode = SelectedPhoneNumberCountryCode;

            var frag = new UserPhoneNumberValidationFragment(PhoneNumber.Canonical(phonenumber, phoneNumberCountryCode), phoneNumberCountryCode);
            frag.PhoneNumberValidationEnded +=
                (validationSuccess) =>
                {
                    if (validationSuccess)
                    {
                        VtcApp.User.UpdateCurrentUserPhoneNumber(phonenumber, phoneNumberCountryCode, validated: true, dispatchUpdate: true);
                        OnPhoneNumberValidated();
                    }
                    else
                    {
                        ConfigureFormForPostSignup();
                        HideProgressDialog();
                    }
                };
            frag.Show(FragmentManager, string.Empty);
        }

        /// <summary>
        /// Both outcomes continue to the picture upload, so a failed profile update does not stop
        /// the flow into the main screen.
        /// </summary>
        private void UpdateProfile()
        {
            VtcApp.User.RequestCurrentUserProfileUpdate(
                delegate(int requestId)
                {
                    OnProfileUpdateComplete();
                },
                delegate(int requestId, OperationError error)
                {
                    OnProfileUpdateComplete();
                }
            );
        }

        /// <summary>
        /// With no picture taken, the chain moves on at once. Otherwise the picture is stored
        /// locally and flagged as loading before the request. Success clears the flag. Failure also
        /// drops the local picture and shows an alert. Both outcomes reach OnPictureUploadComplete,
        /// the error case only after the alert is closed.
        /// </summary>
        private void UploadPicture()
        {
            var pictureData = fragUserAvatar.GetSelectedPicture();
            if (pictureData == null)
                OnPictureUploadComplete();
            else
            {
                VtcApp.User.UpdateCurrentUserProfilePicture(pictureData, false);

                VtcApp.User.SetCurrentUserProfilePictureIsLoading(true, dispatchUpdate: true);
                VtcApp.User.RequestCurrentUserProfilePictureUpdate(
                    requestId =>
                    {
                        RunOnUiThread(delegate
                        {
                            VtcApp.User.SetCurrentUserProfilePictureIsLoading(false, dispatchUpdate: true);
                            OnPictureUploadComplete();
                        });
                    },
                    (requestId, error) =>
                    {
                        RunOnUiThread(delegate
                        {
                            VtcApp.User.UpdateCurrentUserProfilePicture(null, false);
                            VtcApp.User.SetCurrentUserProfilePictureIsLoading(false, dispatchUpdate: true);
                            Action onAlertClosed = OnPictureUploadComplete;
                            if (error == OperationError.NoNetwork)
                                AndroidUtils.Alert(this, Resource.String.messageNoNetworkTitle, Resource.String.messageSignupPictureUploadNoNetwork, onAlertClosed);
                            else
                                AndroidUtils.Alert(this, null, Resource.String.messageSignupPictureUploadError, onAlertClosed);
                        });
                    }
                );
            }
        }

        /// <summary>
        /// Only the phone field stays enabled; the signup button becomes the validate-phone action,
        /// which Submit routes to ValidatePhoneNumber because SignedUp is set.
        /// </summary>
        private void ConfigureFormForPostSignup()
        {
            etTitle.Enabled = false;
            etFirstName.Enabled = false;
            etLastName.Enabled = false;
            etEmail.Enabled = false;
            etPhone.Enabled = true;

            etPassword.Enabled = false;
            etPasswordRepeat.Enabled = false;

            etBirthdate.Enabled = false;
            etNationality.Enabled = false;
            etCountry.Enabled = false;

            etTCompanyCode.Enabled = false;

            cbAcceptConditions.Enabled = false;

            btnSignup.Text = GetString(Resource.String.actionProfileValidateNewPhoneNumber);
        }
    
        /// <summary>
        /// SignedUp is set before logging in, so any later Submit goes to phone validation and the
        /// pickers stay locked.
        /// </summary>
        private void OnSignupSuccess()
        {
            SignedUp = true;

            Login();
        }

        /// <summary>
        /// The picture is stored on the traveler profile, which the sync started by the login
        /// brings. The upload waits for that profile, or for the sync to fail.
        /// </summary>
        private void OnLoginSuccess()
        {
            // If the traveler is already loaded, the handler runs at once instead of waiting for
            // an event.
            DataManager.TravelerProfileChanged += OnLoginSyncEnded;
            DataManager.UpdateGeneralFailed += OnLoginSyncEnded;
            if (DataManager.Traveler != null)
                OnLoginSyncEnded();
        }

        /// <summary>
        /// The handler unsubscribes itself first, so later profile changes or failures do not
        /// restart the upload. PictureUploadStarted is checked on the UI thread, which stops a
        /// second run when both the immediate call and an event arrive.
        /// </summary>
        private void OnLoginSyncEnded()
        {
            DataManager.TravelerProfileChanged -= OnLoginSyncEnded;
            DataManager.UpdateGeneralFailed -= OnLoginSyncEnded;
            RunOnUiThread(delegate
            {
                if (PictureUploadStarted)
                    return;
                PictureUploadStarted = true;
                UploadPicture();
            });
        }

        /// <summary>
        /// The account already exists at this point, so once the alert is closed the user is sent
        /// to LoginActivity and this activity closes.
        /// </summary>
        private void OnLoginError()
        {
            HideProgressDialog();
            VtcApp.Session.Logout();
            AndroidUtils.Alert(
                this, 
                null, 
                Resource.String.messageLoginError,
                delegate {
                    StartActivity(typeof(LoginActivity));
                    Finish();
                }
            );
        }

        /// <summary>
        /// Post-validation chain: profile update, then picture upload, then the main screen.
        /// </summary>
        private void OnPhoneNumberValidated()
        {
            UpdateProfile();
        }

        private void OnProfileUpdateComplete()
        {
            UploadPicture();
        }

        private void OnPictureUploadComplete()
        {
            OnAllPostSignupOperationsComplete();
        }

        /// <summary>
        /// Final step of the post-signup chain: the dialog shown at Submit is closed and the main
        /// traveler screen replaces this activity.
        /// </summary>
        private void OnAllPostSignupOperationsComplete()
        {
            HideProgressDialog();
            StartActivity(typeof(TravelerMainActivity));
            Finish();
        }
    }
}
