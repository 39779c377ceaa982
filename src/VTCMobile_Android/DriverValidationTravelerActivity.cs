/*
 * Lets the driver confirm an order's trip or contest it with a free-text comment, sending a
 * ValidationTraveler request through VtcApp.UserDriver. While the request runs, one progress state
 * shows the matching spinner and disables both buttons. The success callback resets that state and
 * picks one outcome: an alert when the request was not posted or the payment failed, opening a
 * returned secure-mode URL in another app, or closing at once; each alert is given Close as its
 * callback. Close raises the static OperationComplete event before finishing, which
 * DriverValidationManualActivity uses to finish as well.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	[Activity(Label = "@string/activityLabelDriverOrderValidationTraveler", Icon = "@mipmap/icon", WindowSoftInputMode = SoftInput.StateHidden, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(DriverMainActivity))]
	public class DriverValidationTravelerActivity : VtcActivity
	{
		Button btnValidation = null;
		Button btnContestation = null;
		EditText etContestationComment = null;

		ProgressBar pbValidation = null;
		ProgressBar pbContestation = null;

		private TripOrder Order;

		protected override void OnCreate(Bundle bundle)
		{
			UsesVtcActionBar = true;
			Layout = Resource.Layout.DriverValidationTravelerActivity;
			base.OnCreate(bundle);
		}

		protected override void LoadViews()
		{
			base.LoadViews();

			btnValidation = FindViewById<Button>(Resource.Id.btnValidation);
			btnContestation = FindViewById<Button>(Resource.Id.btnContestation);
			etContestationComment = FindViewById<EditText>(Resource.Id.etContestationComment);

			pbValidation = FindViewById<ProgressBar>(Resource.Id.pbValidation);
			pbContestation = FindViewById<ProgressBar>(Resource.Id.pbContestation);
		}

		protected override void InitUI()
		{
			base.InitUI();

			if (btnValidation != null)
				btnValidation.Click += delegate
				{
					Validation();
				};

			if (btnContestation != null)
				btnContestation.Click += delegate
				{
					Contestation();
				};

			SetProgressState(ProgressStateEnum.None);
		}

		/// <summary>
		/// Example: Contestation shows only pbContestation and disables both buttons; only None
		/// enables them again.
		/// </summary>
		private void SetProgressState(ProgressStateEnum state)
		{
			if (pbValidation != null)
				pbValidation.Visibility = state == ProgressStateEnum.Validation ? ViewStates.Visible : ViewStates.Invisible;

			if (pbContestation != null)
				pbContestation.Visibility = state == ProgressStateEnum.Contestation ? ViewStates.Visible : ViewStates.Invisible;

			if (btnValidation != null)
				btnValidation.Enabled = state == ProgressStateEnum.None;

			if (btnContestation != null)
				btnContestation.Enabled = state == ProgressStateEnum.None;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			OnBackPressed();
			return true;
		}

		void Validation()
		{
			// false sends Problem = false, so the request confirms the trip rather than contesting
			// it.
			ValidateOrder(false);
		}

		void Contestation()
		{
			ValidateOrder(true);
		}

		private void GetOrder()
		{
			this.Order = VtcApp.TripOrders.GetOrderWithId(this.Intent?.Extras?.GetInt("order_id"));
		}

		private void ValidateOrder(bool contestation)
		{
			GetOrder();
			if (Order == null)
				return;

			SetProgressState(contestation ? ProgressStateEnum.Contestation : ProgressStateEnum.Validation);

			var request = new ValidationTraveler()
			{
				OrderRemoteId = Order.RemoteId,
				Problem = contestation,
				Comment = contestation ? etContestationComment?.Text : null,
			};

			VtcApp.UserDriver.RequestOrderValidationTraveler(request, delegate (bool posted, bool payment_failed, string payment_secure_mode_url)
			{
				this.RunOnUiThread(delegate
				{
					SetProgressState(ProgressStateEnum.None);

					// The checks run in order: not posted, then payment failed, then a URL, so a
					// failed payment that also returned a URL shows only the alert.
					if (!posted)
					{
						// Both the title and the message resource are chosen by the contestation
						// flag.
						AndroidUtils.Alert(this,
						                   contestation ? Resource.String.dialog_validation_error_contestation : Resource.String.dialog_validation_error_validation,
						                   contestation ? Resource.String.dialog_validation_success_contestation : Resource.String.dialog_validation_success_validation,
						                   Close);
						return;
					}

					if (payment_failed)
					{
						AndroidUtils.Alert(this,
						                   Resource.String.dialog_validation_success_contestation_payment_failed_title,
						                   Resource.String.dialog_validation_success_contestation_payment_failed_message,
						                   Close);
						return;
					}

					if (payment_secure_mode_url != null)
					{
						// ResolveActivity returns null when no installed app can view the URL; the
						// screen closes either way.
						var secureModeIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(payment_secure_mode_url));
						if (secureModeIntent.ResolveActivity(this.PackageManager) != null)
							this.StartActivity(secureModeIntent);
						Close();
						return;
					}

					Close();
				});
			},
			delegate (int requestId, VtcApp.OperationError error)
			{
				this.RunOnUiThread(delegate
				{
					// On error the buttons are enabled again and the screen stays open, so the
					// driver can send the request again.
					SetProgressState(ProgressStateEnum.None);

					var stringKey = VtcApp.OperationError.GetMessageStringKey(error);
					AndroidUtils.Alert(this, Resource.String.Dialog_Error_Title, Resources.GetIdentifier(stringKey, "string", PackageName));
				});
			});
		}

		public delegate void OperationCompleteEvent();
		/// <summary>
		/// A static event keeps each subscriber attached until that subscriber removes itself.
		/// </summary>
		public static event OperationCompleteEvent OperationComplete;
		/// <summary>
		/// Subscribers are notified before Finish, so a screen listening on OperationComplete can
		/// close in the same step.
		/// </summary>
		private void Close()
		{
			if (OperationComplete != null)
				OperationComplete();

			this.Finish();
		}

		private enum ProgressStateEnum
		{
			None,
			Validation,
			Contestation,
		}
	}
}
