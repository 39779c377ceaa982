/*
 * Shows place autocomplete predictions in a list, one inflated row per prediction with its primary
 * label on top and its secondary label below. GetItemAtPosition returns null for positions outside
 * the list, and the search activity uses it to map a tapped row back to its prediction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Locations;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class AddressAutoCompleteResultAdapter : ArrayAdapter<GoogleWebServicesClient.PlaceAutoCompletePrediction>
	{
		List<GoogleWebServicesClient.PlaceAutoCompletePrediction> Items;
		public AddressAutoCompleteResultAdapter(Context context, List<GoogleWebServicesClient.PlaceAutoCompletePrediction> list) : base(context, -1, list)
		{
			Items = list;
		}

		/// <summary>
		/// A new row layout is inflated on every call. A position outside the list yields a blank
		/// View rather than an exception. Either label view may be missing from the layout and is
		/// then skipped.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			if (position < 0 || position >= Items.Count) {
				return new View(this.Context);
			}
			var prediction = GetItemAtPosition(position);
			View view = AndroidUtils.InflateView(Context, Resource.Layout.row_address_predict, parent, attachToRoot: false);
			TextView tvLabel = view.FindViewById<TextView>(Resource.Id.tvPredictLabel);
			TextView tvDetails = view.FindViewById<TextView>(Resource.Id.tvPredictDetails);
			if (tvLabel != null) {
				tvLabel.Text = prediction.LabelPrimary;
			}
			if (tvDetails != null) {
				tvDetails.Text = prediction.LabelSecondary;
			}
			return view;
		}
		/// <summary>
		/// Valid positions run from 0 to Count - 1. For example, with 3 items, position 3 gives
		/// null, as does any position when the list is null.
		/// </summary>
		public GoogleWebServicesClient.PlaceAutoCompletePrediction GetItemAtPosition(int position)
		{
			if (Items == null) { return null; }
			if (position < 0 || position >= Items.Count) { return null; }
			return Items[position];
		}
	}
}
