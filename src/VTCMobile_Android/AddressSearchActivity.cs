/*
 * A dialog for typing an address. Query edits are debounced by 500 ms before an autocomplete
 * lookup, and the predictions fill a list through the results adapter. Tapping one fetches its
 * place details, labels the placemark with the prediction's primary text and returns it as raw
 * JSON under "placemark" with an OK result, then closes. CurrentPendingRequestId discards lookups
 * overtaken by newer typing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Locations;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Runtime;
using Timer = System.Timers.Timer;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	[Activity(Label = "@string/activityLabelAddressSearch", Theme = "@style/ThemeDialog", WindowSoftInputMode = SoftInput.StateVisible)]
	public class AddressSearchActivity : VtcActivity
	{
		SearchView 					etSearchView;
		ProgressBar 				pbSearchProgress;
		TextView 					tvHintNoResult;
		ListView 					lvSearchResults;

		Timer 						SearchQueryTypeThrottleTimer;
		const Int32 				SearchQueryTypeThrottleInterval = 500;
		/// <summary>
		/// Set to a new Guid for each lookup. A response is applied only if this still matches when
		/// it arrives.
		/// </summary>
		Guid 						CurrentPendingRequestId;
		AddressAutoCompleteResultAdapter	ResultsAdapter;

		protected override void OnCreate(Bundle bundle)
		{
			Layout = Resource.Layout.activity_address_search;

			base.OnCreate(bundle);
		}

		protected override void LoadViews()
		{
			base.LoadViews();
			etSearchView = FindViewById<SearchView>(Resource.Id.etSearch);
			pbSearchProgress = FindViewById<ProgressBar>(Resource.Id.pbSearch);
			tvHintNoResult = FindViewById<TextView>(Resource.Id.tvHintNoResult);
			lvSearchResults = FindViewById<ListView>(Resource.Id.lvSearchResults);
		}
		protected override void InitUI()
		{
			base.InitUI();

			// Manage text search input
			if (etSearchView != null) {
				etSearchView.QueryTextChange += (sender, e) => {
					OnQueryTextChange();
				};
				// The change handler is attached first, so pre-filling the text with an
				// "preTypedAddress" extra also starts a search. submit is false, so the query is
				// not submitted.
				etSearchView.SetQuery(Intent?.Extras?.GetString("preTypedAddress"), false);
			}

			// Manage results list
			if (lvSearchResults != null) {
				lvSearchResults.ItemClick += (sender, e) => {
					OnItemClicked(e?.Position);
				};
			}

			// Manage UI
			SetLoading(false);
			if (tvHintNoResult != null) {
				tvHintNoResult.Visibility = ViewStates.Gone;
			}
		}

		private void SetLoading(Boolean loading = true)
		{
			this.RunOnUiThread(() => {
				if (pbSearchProgress != null) {
					pbSearchProgress.Visibility = loading ? ViewStates.Visible : ViewStates.Gone;
				}
			});
		}


		/// <summary>
		/// The timer is created lazily once and reused. Stop then Start restarts the 500 ms window,
		/// so keys typed 200 ms apart lead to a single lookup 500 ms after the last key.
		/// </summary>
		private void OnQueryTextChange()
		{
			// Timer is used to throttle requests (do not request for each key stroke)
			if (SearchQueryTypeThrottleTimer == null) {
				SearchQueryTypeThrottleTimer = new Timer();
				SearchQueryTypeThrottleTimer.Interval = SearchQueryTypeThrottleInterval;
				SearchQueryTypeThrottleTimer.AutoReset = false;
				SearchQueryTypeThrottleTimer.Elapsed += (sender, e) => {
					// Elapsed runs on a timer thread, and the returned task is not awaited.
					OnQueryTextChangeThrottled();
				};
			}
			SearchQueryTypeThrottleTimer.Stop();
			SearchQueryTypeThrottleTimer.Start();
		}

		/// <summary>
		/// Runs on a timer thread, which is why all UI updates below go through RunOnUiThread. An
		/// empty or blank query clears the list without a network call. A failed response leaves
		/// the previous results shown, and a response overtaken by a later lookup is dropped.
		/// </summary>
		private async Task OnQueryTextChangeThrottled()
		{
			var query = etSearchView.Query;
			if (String.IsNullOrWhiteSpace(query)) {
				ClearResults();
			} else {
				// The id is taken before awaiting. If another lookup starts meanwhile, this
				// response fails the check below and neither hides the spinner nor replaces the
				// list.
				var requestId = CurrentPendingRequestId = Guid.NewGuid();
				SetLoading();
				var response = await VtcApp.PlaceAutoComplete(query);
				if (requestId != CurrentPendingRequestId) { return; }
				SetLoading(false);
				if (response.Success) {
					ShowAutoCompleteResults(response.PlaceAutoCompleteResponse.Predictions);
				}
			}
		}

		/// <summary>
		/// The tap is resolved through the adapter currently shown. If the details lookup fails,
		/// only the spinner is hidden and the dialog stays open for another choice.
		/// </summary>
		private void OnItemClicked(Int32? position)
		{
			if (position == null) { return; }
			var prediction = ResultsAdapter.GetItemAtPosition((int)position);
			SetLoading();
			VtcApp.PlaceDetails(prediction.PlaceId, (placemark) => {
				SetLoading(false);
				placemark.Label = prediction.LabelPrimary;
				var data = new Intent();
				data.PutExtra("placemark", placemark.RawJson);
				SetResult(Result.Ok, data);
				this.Finish();
			}, (err) => {
				SetLoading(false);
			});
		}

		/// <summary>
		/// Each result set gets a new adapter. The "no result" hint appears only for an empty
		/// successful response, while ClearResults keeps it hidden.
		/// </summary>
		private void ShowAutoCompleteResults(List<GoogleWebServicesClient.PlaceAutoCompletePrediction> results)
		{
			this.RunOnUiThread(() => {
				ResultsAdapter = new AddressAutoCompleteResultAdapter(this, list: results);
				if (lvSearchResults != null) {
					lvSearchResults.Adapter = ResultsAdapter;
				}
				if (tvHintNoResult != null) {
					tvHintNoResult.Visibility = (results.Count > 0) ? ViewStates.Gone : ViewStates.Visible;
				}
			});
			
		}

		private void ClearResults()
		{
			this.RunOnUiThread(() => {
				ResultsAdapter = new AddressAutoCompleteResultAdapter(this, list: new List<GoogleWebServicesClient.PlaceAutoCompletePrediction>());
				if (lvSearchResults != null) {
					lvSearchResults.Adapter = ResultsAdapter;
				}
				if (tvHintNoResult != null) {
					tvHintNoResult.Visibility = ViewStates.Gone;
				}
			});
			
		}
	}
}
