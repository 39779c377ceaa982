/*
 * Callbacks that receive an OrderDateSelectDialogFragment: SelectedNow passes only the dialog,
 * while SelectedDate also passes a DateTime value.
 */
using System;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Locations;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace VTCMobile_Android
{
	public interface IOrderDateSelectDialogFragment {

		void SelectedNow (OrderDateSelectDialogFragment dialog);

		void SelectedDate (OrderDateSelectDialogFragment dialog, DateTime date);

	}
}
