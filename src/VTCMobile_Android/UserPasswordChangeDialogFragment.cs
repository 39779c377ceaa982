/*
 * Four account-editing dialogs built on VtcDialogFragment: password change, payment card change,
 * phone number validation and phone number change. Each one sets Layout and TitleResId in
 * OnCreateDialog before calling the base, then binds its EditTexts in LoadViews from vDialogView.
 * The positive button reads the fields, checks them, and calls a VtcApp.User method. Where that
 * call takes callbacks, they hide a progress dialog and show alerts through
 * Activity.RunOnUiThread. Results reach callers through an event or the IDelegate interface,
 * raised in OnDismiss.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using System.Text.RegularExpressions;

using PhoneNumbers;

using VTCMobile_Core;
using static VTCMobile_Core.CoreUtils;

namespace VTCMobile_Android
{
	/// <summary>
	/// Password change dialog. The only local check is that the two new-password entries are equal;
	/// the server decides whether the current password is right.
	/// </summary>
	public class UserPasswordChangeFragment : VtcDialogFragment
	{
		private EditText etCurrentPassword;
		private EditText etNewPassword;
		private EditText etNewPasswordRepeat;

		public UserPasswordChangeFragment()
		{
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			Layout = Resource.Layout.DialogFragment_UserPasswordChange;
			TitleResId = Resource.String.Session_Signup_PasswordChangeFragment_Title;

			return base.OnCreateDialog(savedInstanceState);
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			// FindViewById returns null when the layout lacks the id, which is why the fields are
			// read with ?. later.
			etCurrentPassword = vDialogView.FindViewById<EditText>(Resource.Id.CurrentPassword);
			etNewPassword = vDialogView.FindViewById<EditText>(Resource.Id.NewPassword);
			etNewPasswordRepeat = vDialogView.FindViewById<EditText>(Resource.Id.NewPasswordRepeat);
		}

		protected override void OnPositiveButtonClicked()
		{
			// A missing field gives a null string. If both new-password fields are missing, null
			// equals null and the match check passes.
			string currentPassword = etCurrentPassword?.Text;
			string newPassword = etNewPassword?.Text;
			string newPasswordRepeat = etNewPasswordRepeat?.Text;

			// The comparison is exact and ordinal, so "abc" and "abc " differ. On a mismatch no
			// request is sent and the dialog stays open.
			if (newPassword != newPasswordRepeat)
			{
				AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PasswordChangeFragment_Error_NewPasswords_Dont_Match);

				return;
			}

			// Both callbacks capture this progress dialog and hide it once the request ends.
			ProgressDialog progressDialog = AndroidUtils.ShowProgressDialog(this.Activity, null, Resource.String.Session_Signup_PasswordChangeFragment_Progress);

			VtcApp.User.RequestPasswordChange(
				 currentPassword
				,newPassword
				,requestId =>
				{
					// The callbacks are marshalled to the UI thread. When Activity is null the
					// whole block is skipped, including Hide and Dismiss.
					Activity?.RunOnUiThread(() =>
					{
						progressDialog.Hide();

						AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PasswordChangeFragment_Success);
						Dismiss();
					});
				}
				,(requestId, error) =>
				{
					Activity?.RunOnUiThread(() =>
					{
						progressDialog.Hide();

						// NoNetwork gets a titled error alert, WrongPassword its own message, and
						// any other error the generic message. The dialog stays open on failure.
						if (error == VtcApp.OperationError.NoNetwork)
						{
							AndroidUtils.Alert(Activity, Resource.String.Dialog_Error_Title, Resource.String.Session_Signup_PasswordChangeFragment_Error_NoNetwork);
						}
						else if (error == VtcApp.OperationError.WrongPassword)
						{
							AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PasswordChangeFragment_Error_WrongPassword);
						}
						else
						{
							AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PasswordChangeFragment_Error_Unkown);
						}
					});
				}
			);
		}
	}//End of class: UserPasswordChangeFragment

	/// <summary>
	/// Payment card change dialog. PaymentChangeComplete is raised from OnDismiss.
	/// </summary>
	public class TravelerPaymentChangeFragment : VtcDialogFragment
	{
		public delegate void PaymentChangeCompleteEvent();
		public event PaymentChangeCompleteEvent PaymentChangeComplete;

		private EditText etCardNumber;
		private EditText etCardExpiration;
		private EditText etCardSecurity;

		public TravelerPaymentChangeFragment()
		{
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			Layout = Resource.Layout.DialogFragment_TravelerPaymentChange;
			TitleResId = Resource.String.Session_Signup_PaymentChangeFragment_Title;

			return base.OnCreateDialog(savedInstanceState);
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			etCardNumber = vDialogView.FindViewById<EditText>(Resource.Id.CardNumber);
			etCardExpiration = vDialogView.FindViewById<EditText>(Resource.Id.CardExpiration);
			etCardSecurity = vDialogView.FindViewById<EditText>(Resource.Id.CardSecurity);
		}

		protected override void OnPositiveButtonClicked()
		{
			string cardNumber = etCardNumber?.Text;
			string cardExpiry = etCardExpiration?.Text;
			string cardCVV    = etCardSecurity?.Text;

			// Only digits and '+' are kept, and null becomes empty. For example, "4000 0000-0000
			// 0000" becomes "4000000000000000".
			cardNumber = Regex.Replace(cardNumber ?? string.Empty, @"[^0-9+]", string.Empty);
			cardExpiry = Regex.Replace(cardExpiry ?? string.Empty, @"[^0-9+]", string.Empty);
			cardCVV    = Regex.Replace(cardCVV    ?? string.Empty, @"[^0-9+]", string.Empty);

			//Date auto pad 0
			if (cardExpiry?.Length == 3)
			{
				// A three-character expiry gets one leading zero, so "123" becomes "0123".
				cardExpiry = cardExpiry.PadLeft(4, '0');
			}

			// Only an expiry of exactly four characters goes on; empty input also stops here. The
			// card number and CVV are not length-checked before the request.
			if (cardExpiry?.Length != 4)
			{
				AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_DateExpirationIncomplete);

				return;
			}

			ProgressDialog progressDialog = AndroidUtils.ShowProgressDialog(this.Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_Progress);

			VtcApp.User.RequestPaymentChange(
				 cardNumber
				,cardExpiry
				,cardCVV
				,requestId =>
				{
					Activity?.RunOnUiThread(() =>
					{
						progressDialog.Hide();

						AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_Success);
						Dismiss();
					});
				}
				,(requestId, error) =>
				{
					Activity?.RunOnUiThread(() =>
					{
						progressDialog.Hide();

						// Each card error value maps to its own message; anything unlisted gets
						// the generic message.
						if (error == VtcApp.OperationError.NoNetwork)
						{
							AndroidUtils.Alert(Activity, Resource.String.Dialog_Error_Title, Resource.String.Session_Signup_PaymentChangeFragment_Error_NoNetwork);
						}
						else if (error == VtcApp.OperationError.PaymentCardRejected)
						{
							AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_Error_PaymentCardRefused);
						}
						else if (error == VtcApp.OperationError.PaymentCardInvalidNumber)
						{
							AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_Error_PaymentCardInvalidNumber);
						}
						else if (error == VtcApp.OperationError.PaymentCardInvalidExpiry)
						{
							AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_Error_PaymentCardInvalidExpiry);
						}
						else if (error == VtcApp.OperationError.PaymentCardInvalidCVV)
						{
							AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_Error_PaymentCardInvalidCVV);
						}
						else
						{
							AndroidUtils.Alert(Activity, null, Resource.String.Session_Signup_PaymentChangeFragment_Error_Unkown);
						}
					});
				}
			);
		}

		/// <summary>
		/// DialogFragment.OnDismiss runs on every dismissal, whether after success or after a
		/// cancel. The event therefore carries no result, and it fires after base.OnDismiss.
		/// </summary>
		public override void OnDismiss(IDialogInterface dialog)
		{
			base.OnDismiss(dialog);

			if (PaymentChangeComplete != null)
			{
				PaymentChangeComplete();
			}
		}
	}//End of class: TravelerPaymentChangeFragment

	/// <summary>
	/// Phone validation dialog. It asks the server to send a code when the dialog is created, then
	/// submits the code the user types.
	/// </summary>
	public class UserPhoneNumberValidationFragment : VtcDialogFragment
	{
		private EditText etValidationCode;
		private string   PhoneNumber;
		private string   PhoneNumberCountryCode;
		/// <summary>
		/// Only the submit success callback sets this to true, so any other dismissal reports false
		/// to PhoneNumberValidationEnded.
		/// </summary>
		private bool     ValidationSuccess = false;
		/// <summary>
		/// Set while a submission is in flight, so repeated taps are ignored until a callback
		/// resets it.
		/// </summary>
		private bool     SubmittingCode = false;

		public delegate void PhoneNumberValiadationEndedEvent(bool validationSuccess);
		public event PhoneNumberValiadationEndedEvent PhoneNumberValidationEnded;

		public UserPhoneNumberValidationFragment(string phonenumber, string phoneNumberCountryCode)
		{
			// Canonical gets the raw country code, which may be null, while the stored code falls
			// back to "FR".
			PhoneNumber = CoreUtils.PhoneNumber.Canonical(phonenumber, phoneNumberCountryCode);
			PhoneNumberCountryCode = phoneNumberCountryCode ?? "FR";//Use the FR code by default
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			Layout = Resource.Layout.DialogFragment_UserPhoneNumberValidation;
			TitleResId = Resource.String.Session_Signup_PhoneValidationFragment_Title;

			// The code request is sent whenever OnCreateDialog runs, before the base builds the
			// dialog.
			RequestValidationCode();

			return base.OnCreateDialog(savedInstanceState);
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			etValidationCode = vDialogView.FindViewById<EditText>(Resource.Id.ValidationCode);
		}

		protected override void ConfigureDialogBuilder(AlertDialog.Builder builder)
		{
			builder.SetMessage(GetString(Resource.String.Session_Signup_PhoneValidationFragment_Details, CoreUtils.PhoneNumber.Formatted(PhoneNumber, PhoneNumberCountryCode)));
		}

		protected override void OnPositiveButtonClicked()
		{
			SubmitValidationCode();
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			// The event is raised before base.OnDismiss, the reverse of the payment dialog's
			// order.
			if (PhoneNumberValidationEnded != null)
			{
				PhoneNumberValidationEnded(ValidationSuccess);
			}

			base.OnDismiss(dialog);
		}

		private void RequestValidationCode()
		{
			// Covers the case where Canonical produced null in the constructor: an alert is shown
			// and the dialog closes without a request.
			if (PhoneNumber == null || PhoneNumberCountryCode == null)
			{
				AndroidUtils.Alert(Activity, null, Resource.String.PhoneNumberValidation_Error_Unknown);
				this.Dismiss();
				return;
			}

			// The success callback is empty, so the dialog simply stays open for the user to enter
			// the code.
			VtcApp.User.RequestPhoneNumberValidationCode(
			CoreUtils.PhoneNumber.Canonical(PhoneNumber, PhoneNumberCountryCode),
			PhoneNumberCountryCode
			, requestId =>
			{
			}, (requestId, error) =>
			{
				// On failure the dialog is dismissed, which reports ValidationSuccess as false.
				this.Activity?.RunOnUiThread(() =>
				{
					if (error == VtcApp.OperationError.NoNetwork)
					{
						AndroidUtils.Alert(Activity, Resource.String.Dialog_Error_Title, Resource.String.PhoneNumberValidation_Error_NoNetwork);
					}
					else
					{
						AndroidUtils.Alert(Activity, null, Resource.String.PhoneNumberValidation_Error_Unknown);
					}
					
					this.Dismiss();
				});
			}
			);
		}

		private void SubmitValidationCode()
		{
			//Not flooding the server
			if (SubmittingCode)
			{
				return;
			}
			SubmittingCode = true;

			// Spaces are removed, so "12 34 56" becomes "123456". If the field is missing, null is
			// passed on as the code.
			string code = etValidationCode?.Text?.Replace(" ", string.Empty)?.Trim();

			ProgressDialog progressDialog = AndroidUtils.ShowProgressDialog(this.Activity, null, Resource.String.PhoneNumberValidation_Submitting);
			VtcApp.User.SubmitPhoneNumberValidationCode(code, 
			requestId =>
			{
				Activity?.RunOnUiThread(() =>
				{
					SubmittingCode = false;
					progressDialog.Hide();
					ValidationSuccess = true;
					// ValidationSuccess is set before Dismiss, so OnDismiss reports true.
					Dismiss();
				});
			},
			(requestId, error) =>
			{
				Activity?.RunOnUiThread(() =>
				{
					SubmittingCode = false;
					progressDialog.Hide();

					if (error == VtcApp.OperationError.NoNetwork)
					{
						AndroidUtils.Alert(Activity, Resource.String.Dialog_Error_Title, Resource.String.PhoneNumberValidation_Error_NoNetwork);
					}
					else
					{
						// Every error other than NoNetwork is shown as a wrong or expired code.
						// The dialog stays open so the user can retry.
						AndroidUtils.Alert(Activity, null, Resource.String.PhoneNumberValidation_Error_WrongOrExpired);
					}
				});
			}
			);
		}
	}

	/// <summary>
	/// Phone number change dialog, with a country picker. The chosen number and country go to
	/// Delegate when the dialog closes.
	/// </summary>
	public class UserPhoneNumberChangeFragment : VtcDialogFragment
	{
		private EditText etPhoneNumber;
		private EditText etCountry;
		private string OriginalPhoneNumber;
		private string OriginalCountryCode;
		private string SelectedCountryCode;
		/// <summary>
		/// When false, the positive button only dismisses, with no comparison and no update.
		/// </summary>
		private bool   ValidateNumberIfChanged;

		public interface IDelegate
		{
			void DidSelectPhoneNumber(UserPhoneNumberChangeFragment sender, string phoneNumber, string phoneNumberCountryCode);
		}
		public IDelegate Delegate;

		public UserPhoneNumberChangeFragment(string phonenumber, string phoneNumberCountryCode, bool validateNumberIfChanged = true)
		{
			OriginalPhoneNumber = CoreUtils.PhoneNumber.Canonical(phonenumber, phoneNumberCountryCode);
			OriginalCountryCode = phoneNumberCountryCode ?? "FR";//Use the FR code by default
		
			// SelectedCountryCode starts as the original country, and only PickCountry changes it.
			SelectedCountryCode = OriginalCountryCode;
			ValidateNumberIfChanged = validateNumberIfChanged;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			Layout = Resource.Layout.DialogFragment_UserPhoneNumberChange;
			TitleResId = Resource.String.Session_Signup_PhoneChangeFragment_Title;

			return base.OnCreateDialog(savedInstanceState);
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			etPhoneNumber = vDialogView.FindViewById<EditText>(Resource.Id.PhoneNumber);
			etCountry     = vDialogView.FindViewById<EditText>(Resource.Id.Country);
		}

		protected override void InitUI()
		{
			if (etPhoneNumber != null)
			{
				etPhoneNumber.Text = CoreUtils.PhoneNumber.Formatted(OriginalPhoneNumber, OriginalCountryCode);
			}

			if (etCountry != null)
			{
				// The handler is attached each time InitUI runs.
				etCountry.Click += (sender, e) =>
				{
					PickCountry();
				};
			}

			if (etCountry != null)
			{
				etCountry.Text = AndroidUtils.CountryList.GetNameForCode(OriginalCountryCode);
			}
		}

		protected override void OnPositiveButtonClicked()
		{
			bool shouldOpenValidator = false;

			if (ValidateNumberIfChanged)//Only validate phone number if field value has changed
			{
				string newPhoneNumber       = CoreUtils.PhoneNumber.Canonical(etPhoneNumber?.Text, SelectedCountryCode);
				string newPhoneNumberCntyID = SelectedCountryCode;

				// Both sides are in canonical form, so a number typed with different spacing still
				// counts as unchanged. A change of country alone also counts as a change.
				if (newPhoneNumber != CoreUtils.PhoneNumber.Canonical(OriginalPhoneNumber, OriginalCountryCode)
				|| newPhoneNumberCntyID != OriginalCountryCode)
				{
					shouldOpenValidator = true;
				}
			}

			if (shouldOpenValidator)
			{
				ShowPhoneNumberValidation();
			}
			else
			{
				Dismiss();
			}
		}

		/// <summary>
		/// This goes straight to OnPhoneNumberValidated, so the new number is saved with no code
		/// step in between.
		/// </summary>
		private void ShowPhoneNumberValidation()
		{
			OnPhoneNumberValidated();
		}

		private void OnPhoneNumberValidated()
		{
			string phonenumber = CoreUtils.PhoneNumber.Canonical(etPhoneNumber?.Text, SelectedCountryCode);
			string cntyID = SelectedCountryCode;

			// The number is read again from the field and canonicalised with the selected country
			// before the update.
			VtcApp.User.UpdateCurrentUserPhoneNumber(phonenumber, cntyID, true, true);

			Dismiss();
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			base.OnDismiss(dialog);

			//Send result ASAP
			if (Delegate != null)
			{
				// The delegate gets the raw field text, not the canonical form. It is notified on
				// every dismissal, including when nothing changed.
				Delegate.DidSelectPhoneNumber(this, etPhoneNumber?.Text, SelectedCountryCode);
			}
		}

		private void PickCountry()
		{
			AndroidUtils.CountryListAlert
			(
				Activity,
				Resource.String.Session_Signup_PrefStep_Step3_Payment_Country_List_Title,
				(countryCode, countryName) =>
				{
					this.SelectedCountryCode = countryCode;
					etCountry.Text = countryName;

					if (etPhoneNumber != null)
					{
						// The current text is reformatted for the newly chosen country.
						etPhoneNumber.Text = CoreUtils.PhoneNumber.Formatted(etPhoneNumber?.Text, SelectedCountryCode);
					}
				}
			);
		}
	}

}//End of namespace: VTCMobile_Android
