/*
 * Dialog for choosing when an order runs, either now or at a picked date and time. LoadViews finds
 * the radio buttons and pickers, InitUI hides the options block when the company takes no
 * real-time orders and makes a time change select the date option, and Init pushes
 * SelectedDateTime into the controls. On confirm, the choice goes to Delegate: a picked date is
 * first read back from the pickers, checked against the reservation window and passed on in UTC.
 */
using System;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class OrderDateSelectDialogFragment : VtcDialogFragment
	{
		public OrderDateSelectDialogFragment () : base (){}

		LinearLayout llayOptions;
		DatePicker dpDatePicker;
		TimePicker tpTimePicker;
		RadioButton rbNow;
		RadioButton rbDate;

		/// <summary>
		/// May be null; confirming then still dismisses the dialog without telling anyone.
		/// </summary>
		public IOrderDateSelectDialogFragment Delegate;

		public override Dialog OnCreateDialog (Bundle savedInstanceState)
		{
			Layout = Resource.Layout.V_F_OrderDateSelectDialog;
			TitleResId = Resource.String.title_schedule;

			return base.OnCreateDialog (savedInstanceState);
		}

		protected override void LoadViews ()
		{
			base.LoadViews ();

			llayOptions = vDialogView.FindViewById<LinearLayout> (Resource.Id.llayOptions);
			dpDatePicker = vDialogView.FindViewById<DatePicker> (Resource.Id.tpDatePicker);
			tpTimePicker = vDialogView.FindViewById<TimePicker> (Resource.Id.tpTimePicker);
			rbNow = vDialogView.FindViewById<RadioButton>(Resource.Id.rbNow);
			rbDate= vDialogView.FindViewById<RadioButton>(Resource.Id.rbDate);
		}

		protected override void InitUI ()
		{
			base.InitUI ();

			if(llayOptions != null){
				llayOptions.Visibility = VtcApp.GetTCompanyAcceptsRealTimeOrders () ? ViewStates.Visible : ViewStates.Gone;
			}

			// The 24-hour display matches the HH:mm format used in the invalid-date message.
			tpTimePicker.SetIs24HourView (new Java.Lang.Boolean (true));

			// Only the time picker is wired, so changing the time checks rbDate and the pick
			// counts as a scheduled date.
			tpTimePicker.TimeChanged += (sender, e) => ActionDateTimeChanged ();
		}

		protected override void Init ()
		{
			base.Init ();

			ApplySelectedDateTime ();
		}

		protected override void OnPositiveButtonClicked ()
		{
			// If neither button is checked, or both are missing, no branch runs and the dialog
			// stays open.
			if (rbNow != null && rbNow.Checked) {
				Delegate?.SelectedNow (this);
				Dismiss ();
			} 

			if (rbDate != null && rbDate.Checked) {

				ReadSelectedDateTime ();

				// When a picker value could not be read, SelectedDateTime keeps its earlier value,
				// and if that is null nothing happens.
				if (SelectedDateTime != null) {
					// Check validity
					var minDate = VtcApp.GetMinimumReservationDate ();
					var maxDate = VtcApp.GetMaximumReservationDate ();
					// Picker values are local, so both bounds are converted to local time first; a
					// value equal to either bound is accepted.
					if (SelectedDateTime < minDate.ToLocalTime()
						|| SelectedDateTime > maxDate.ToLocalTime()) {
						AndroidUtils.Alert (Activity, GetString(Resource.String.title_schedule_invalid_date), GetString(Resource.String.message_schedule_invalid_date, FormattedDateTime(minDate.ToLocalTime()), FormattedDateTime(maxDate.ToLocalTime())), null);
					}
					else{
						
						// The dialog works in local time, but the delegate always receives UTC.
						Delegate?.SelectedDate (this, SelectedDateTime.Value.ToUniversalTime());

						Dismiss ();
					}
				}

			}
		}

		DateTime? _SelectedDateTime;
		/// <summary>
		/// The setter writes straight into the controls; before LoadViews the fields are null and
		/// skipped, and Init applies the value again later.
		/// </summary>
		public DateTime? SelectedDateTime{
			get{ return _SelectedDateTime; }
			set{ 
				_SelectedDateTime = value;
				ApplySelectedDateTime ();
			}
		}

		void ActionDateTimeChanged(){
			if (rbDate != null) {
				rbDate.Checked = true;
			}
		}

		void ReadSelectedDateTime(){

			var date = dpDatePicker?.DateTime;
			var hour = tpTimePicker?.CurrentHour?.IntValue ();
			var minute = tpTimePicker?.CurrentMinute?.IntValue ();

			if (date == null || hour == null || minute == null) {
				return;
			}
			
			// The date is moved by the difference to the picked time, e.g. a date value at 09:15
			// with 14:30 picked moves +5 h, then +15 min; seconds are left as they were.
			date = date?.AddHours (hour.Value - date.Value.Hour);
			date = date?.AddMinutes (minute.Value - date.Value.Minute);
			// Assigning through the property also writes the value back into the pickers and
			// checks rbDate.
			SelectedDateTime = date;
		}

		void ApplySelectedDateTime(){
			
			// A null value checks "now", or "date" when the company takes no real-time orders and
			// "now" is hidden, and leaves the pickers at their current values.
			if(SelectedDateTime == null){
				if (rbNow != null && VtcApp.GetTCompanyAcceptsRealTimeOrders ()) {
					rbNow.Checked = true;
				} else if (rbDate != null) {
					rbDate.Checked = true;
				}
			}

			if (SelectedDateTime != null) {
				if (rbDate != null) {
					rbDate.Checked = true;
				}
				if (dpDatePicker != null) {
					dpDatePicker.DateTime = SelectedDateTime.Value;
				}
				if (tpTimePicker != null) {
					tpTimePicker.CurrentHour = new Java.Lang.Integer (SelectedDateTime.Value.Hour);
					tpTimePicker.CurrentMinute = new Java.Lang.Integer (SelectedDateTime.Value.Minute);
				}
			}
		}

		string FormattedDateTime(DateTimeOffset? date)
		{
			return VTCMobile_Core.CoreUtils.Date.FormattedDateTime (date, "dd.MM.yyyy HH:mm");
		}
	}
}
