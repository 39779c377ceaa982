/*
 * Shows and edits the current user's account. LoadViews finds the header, avatar fragment, text
 * fields and buttons, and InitUI wires taps to the picture, title, phone, password and logout
 * actions. Init subscribes to User.CurrentUserChanged and fills the fields right away, and every
 * later user change refills them on the UI thread through Hydrate. On pause, the trimmed first and
 * last names are written back and a profile update is requested. Subclasses supply the header
 * text, and logout only raises OnLogout for whoever listens.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

using VTCMobile_Core;
using static VTCMobile_Core.VtcApp;
using Fragment = Android.Support.V4.App.Fragment;

namespace VTCMobile_Android
{
    public abstract class UserMyAccountFragment : VtcFragment
    {
        private LinearLayout llayHeader;
        private UserAvatarFragment fragUserAvatar;
        private TextView tvHeaderText;
        private EditText etUserTitle;
        private EditText etUserFirstName;
        private EditText etUserLastName;
        private EditText etUserEmail;
        private EditText etUserPhone;
        private Button btnPasswordChange;
        private Button btnLogout;
        
        /// <summary>
        /// Raised by Logout with no arguments; this fragment does nothing else itself to end the
        /// session.
        /// </summary>
        public delegate void LogoutEvent();
        public event LogoutEvent OnLogout;
        
        protected UserMyAccountFragment() : base()
        {
        }

        protected abstract string GetHeaderText();

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            // Set before the base call, so the base OnCreateView already sees this layout.
            Layout = Resource.Layout.user_my_account_fragment;

            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        public override void OnPause()
        {
            base.OnPause();

            // update infos on back press

            SyncAndUploadUserProfile();
        }

        protected override void LoadViews()
        {
            // Every lookup goes through View?, so with no view each field stays null; most later
            // steps check for that.
            llayHeader = View?.FindViewById<LinearLayout>(Resource.Id.user_my_account_header_llay);
            fragUserAvatar = FindFragmentById<UserAvatarFragment>(Resource.Id.user_my_account_user_avatar_frag);
            tvHeaderText = View?.FindViewById<TextView>(Resource.Id.user_my_account_header_text_tview);
            etUserTitle = View?.FindViewById<EditText>(Resource.Id.user_my_account_title_etview);
            etUserFirstName = View?.FindViewById<EditText>(Resource.Id.user_my_account_first_name_etview);
            etUserLastName = View?.FindViewById<EditText>(Resource.Id.user_my_account_last_name_etview);
            etUserEmail = View?.FindViewById<EditText>(Resource.Id.user_my_account_email_etview);
            etUserPhone = View?.FindViewById<EditText>(Resource.Id.user_my_account_phone_etview);
            btnPasswordChange = View?.FindViewById<Button>(Resource.Id.user_my_account_password_change_btn);
            btnLogout = View?.FindViewById<Button>(Resource.Id.user_my_account_logout_btn);
        }

        protected override void InitUI()
        {
            tvHeaderText.Text = GetHeaderText();

            if (llayHeader != null)
            {
                // Tapping the header starts picture selection through the avatar fragment.
                llayHeader.Click += delegate
                {
                    ChangeProfilePicture();
                };
            }

            if (etUserTitle != null)
            {
                // Taps on the title and phone fields open a title list and a phone-change dialog
                // respectively.
                etUserTitle.Click += delegate
                {
                    ChangeUserTitle();
                };
            }

            if (etUserPhone != null)
            {
                etUserPhone.Click += delegate
                {
                    ChangePhoneNumber();
                };
            }

            if (btnPasswordChange != null)
            {
                btnPasswordChange.Click += delegate
                {
                    ChangePassword();
                };
            }

            if (btnLogout != null)
            {
                btnLogout.Click += delegate
                {
                    Logout();
                };
            }
        }



        protected override void Init()
        {
            // Removed and then added, so repeated Init calls keep a single subscription; the
            // direct call fills the fields without waiting for a change event.
            User.CurrentUserChanged -= OnCurrentUserChanged;
            User.CurrentUserChanged += OnCurrentUserChanged;
            OnCurrentUserChanged();
        }

        private void OnCurrentUserChanged()
        {
            // Change events may arrive off the UI thread, so hydration is posted to it; with no
            // attached activity nothing is refreshed.
            Activity?.RunOnUiThread(() =>
            {
                Hydrate();
            });
        }
        
        protected virtual void Hydrate()
        {
            // Each getter is called through user?, so with no current user every field gets null
            // input.
            var user = User.GetCurrentUser();

            if (fragUserAvatar != null)
                fragUserAvatar.SetPicture(user);

            if (etUserTitle != null)
                etUserTitle.Text = AndroidUtils.GetUserDisplayableTitle(user, Activity);

            if (etUserFirstName != null)
                etUserFirstName.Text = CoreUtils.Strings.UcFirst(user?.GetFirstName());

            if (etUserLastName != null)
                etUserLastName.Text = CoreUtils.Strings.UcFirst(user?.GetLastName());

            if (etUserEmail != null)
                etUserEmail.Text = user?.GetEmail();

            if (etUserPhone != null)
                etUserPhone.Text = CoreUtils.PhoneNumber.Formatted(user?.GetPhoneNumber(), user?.GetPhoneNumberCountryCode());
        }

        private void SyncAndUploadUserProfile()
        {
            // Only first and last name are read back from the fields; title, email and phone are
            // not copied from the text boxes here. Both callbacks of the upload are empty, so
            // nothing happens on either outcome.
            User.UpdateCurrentUserFirstName(etUserFirstName?.Text?.Trim(), false);
            User.UpdateCurrentUserLastName(etUserLastName?.Text?.Trim(), false);
            User.RequestCurrentUserProfileUpdate((int requestId) =>
            {

            },
            (int requestId, OperationError error) =>
            {
                
            });
        }

        private void UpdateProfilePicture(byte[] pictureData)
        {
            if (pictureData == null)
                return;

            // The old picture is kept so that a failed upload can restore it; the new one is
            // applied locally first and the loading flag stays set while the request runs.
            var previousPictureData = User.GetCurrentUser()?.GetProfilePicture();
            User.UpdateCurrentUserProfilePicture(pictureData, false);
            User.SetCurrentUserProfilePictureIsLoading(true, true);
            User.RequestCurrentUserProfilePictureUpdate(requestId =>
            {
                Activity?.RunOnUiThread(() =>
                {
                    User.SetCurrentUserProfilePictureIsLoading(false, true);
                });
            },
            (requestId, error) =>
            {
                Activity?.RunOnUiThread(() =>
                {
                    // On failure the local picture rolls back to the saved one and loading ends; a
                    // missing network adds its own body text to the alert, while other errors show
                    // the alert without it.
                    User.UpdateCurrentUserProfilePicture(previousPictureData, false);
                    User.SetCurrentUserProfilePictureIsLoading(false, true);
                    if (error == OperationError.NoNetwork)
                        AndroidUtils.Alert(Activity, Resource.String.error_no_network_body, Resource.String.alert_account_profile_could_not_save, null);
                    else
                        AndroidUtils.Alert(Activity, null, Resource.String.alert_account_profile_could_not_save, null);
                });
            });
        }

        private void ChangeProfilePicture()
        {
            if (fragUserAvatar == null)
                return;

            // The first callback gets the chosen picture data, which UpdateProfilePicture ignores
            // if null; the second shows the permission-required message.
            fragUserAvatar.SelectPicture(
                (pictureData) =>
                {
                    UpdateProfilePicture(pictureData);
                },
                () =>
                {
                    AndroidUtils.Alert(Activity, null, Resource.String.permission_required_msg, null);
                });
        }

        private void ChangeUserTitle()
        {
            AndroidUtils.UserTitleListAlert(Activity, Resource.String.user_my_account_title, (title) =>
            {
                Activity?.RunOnUiThread(() =>
                {
                    // A null title leaves the current title unchanged.
                    if (title.HasValue)
                        User.UpdateCurrentUserTitle(title.Value, true);
                });
            });
        }

        private void ChangePhoneNumber()
        {
            // The dialog gets the number in canonical form plus its country code, while this
            // screen shows the formatted version.
            var phoneNumber = CoreUtils.PhoneNumber.Canonical(User.GetCurrentUser()?.GetPhoneNumber(), User.GetCurrentUser()?.GetPhoneNumberCountryCode());
            var phoneNumberCountryCode = User.GetCurrentUser()?.GetPhoneNumberCountryCode();
            var frag = new UserPhoneNumberChangeFragment(phoneNumber, phoneNumberCountryCode, true);
            frag.Show(FragmentManager, String.Empty);
        }

        private void ChangePassword()
        {
            var frag = new UserPasswordChangeFragment();
            frag.Show(FragmentManager, String.Empty);
        }

        protected void Logout()
        {
            // With no listeners, the logout tap does nothing.
            if (OnLogout != null)
            {
                OnLogout();
            }
        }
    }
}
