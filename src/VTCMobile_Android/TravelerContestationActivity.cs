/*
 * Lets a traveler dispute a pending order validation by sending a comment. Submit wraps the
 * comment in a ValidationTraveler marked as a problem and passes it to VtcApp.TripOrders. The
 * callbacks post their work to the UI thread. On success the static OperationComplete event is
 * raised and the screen closes; on failure an alert explains why and the screen stays open. While
 * the request runs, the submit button is swapped for a progress bar.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using VTCMobile_Core;

namespace VTCMobile_Android
{
    [Activity (Label = "@string/activityLabelTravelerOrderContestation", Icon = "@mipmap/icon", WindowSoftInputMode = SoftInput.StateHidden, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(TravelerValidationActivity))]
    public class TravelerContestationActivity : VtcActivity
    {
        public delegate void OperationCompleteEvent();
        /// <summary>
        /// Static, so listeners subscribe without holding this activity, and they stay attached
        /// until they remove themselves.
        /// </summary>
        public static event OperationCompleteEvent OperationComplete;

        EditText etComment;
        TextView tvHint;
        Button btnSubmit;
        ProgressBar pbProgressBar;

	    protected override void OnCreate (Bundle bundle)
	    {
		    UsesVtcActionBar = true;
            Layout = Resource.Layout.TravelerContestation;
		    base.OnCreate(bundle);
	    }

	    protected override void LoadViews()
	    {
		    base.LoadViews();

            etComment       = FindViewById<EditText>(Resource.Id.etComment);
            tvHint          = FindViewById<TextView>(Resource.Id.tvHint);
            btnSubmit       = FindViewById<Button>(Resource.Id.btnSubmit);
            pbProgressBar   = FindViewById<ProgressBar>(Resource.Id.pbProgressBar);
	    }

	    protected override void InitUI()
	    {
		    base.InitUI();

            // Every view may be missing from the layout, so each use is null-checked; the hint
            // puts the company name into a format string.
            if (tvHint != null)
                tvHint.Text = GetString(Resource.String.appContestActivityHintFormat, VtcApp.GetTCompanyName());

            if (btnSubmit != null)
            {
                btnSubmit.Click += delegate
                {
                    Submit();
                };
            }

            // Start with the button visible and the spinner hidden.
            SetProgressState(false);
	    }

        /// <summary>
        /// Button and spinner swap visibility; Invisible rather than Gone keeps their space so the
        /// layout does not jump. Called with no argument it shows the in-progress state.
        /// </summary>
        void SetProgressState(bool inProgress = true)
        {
            if (btnSubmit != null)
                btnSubmit.Visibility = inProgress ? ViewStates.Invisible : ViewStates.Visible;
            if (pbProgressBar != null)
                pbProgressBar.Visibility = inProgress ? ViewStates.Visible : ViewStates.Invisible;
        }

        /// <summary>
        /// Any action-bar item, including Up, behaves like Back.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
	    {
		    OnBackPressed();
		    return true;
	    }

        void Submit()
        {
            // Hiding the button during the request keeps a second tap from sending the
            // contestation twice.
            SetProgressState();

            var validation = new ValidationTraveler {
                Problem = true,
                Comment = etComment?.Text
            };

            VtcApp.TripOrders.RequestTravelerPendingValidationResponse(validation,
                onSuccess: delegate (int requestId, bool payment_failed, string payment_secure_mode_url)
                {
                    // UI work from the callback is posted to the UI thread because it touches
                    // views.
                    this.RunOnUiThread(() =>
                    {
                        SetProgressState(false);
                        Done();
                    });
                },
                onError: delegate (int requestId, VtcApp.OperationError error)
                {
                    this.RunOnUiThread(() =>
                    {
                        SetProgressState(false);

                        // A failure keeps the screen open and tells why, so the traveler can send
                        // the contestation again.
                        VtcApp.OperationError.ShowAlert(this, error);
                    });
                }
            );
        }

        void Done()
        {
            // Listeners are told before the screen closes.
            OperationComplete?.Invoke();
            Finish();
        }
    }
}
