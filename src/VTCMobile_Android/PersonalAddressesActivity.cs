/*
 * Lists the traveler's saved addresses sorted by name. Tapping a row returns that address as a
 * serialized placemark result, and the row's icon opens CreateUpdatePersonalAddressFragment to
 * edit it. Init calls SetupAddresses, which clears the table, fetches the addresses through
 * SessionManager, stores them in DataManager and rebuilds a single section. The fragment's save
 * and delete events call SetupAddresses again so the list is refreshed. Back presses close an open
 * fragment before leaving the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Util;
using Android.Widget;
using Android.Views;

using Newtonsoft.Json;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	/// <summary>
	/// Declaring ScreenSize and Orientation changes means rotation calls OnConfigurationChanged
	/// instead of recreating the activity.
	/// </summary>
	[Activity(Label = "@string/activityLabelAddressMyAddresses", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ParentActivity = typeof(PlaceSelectActivity))]			
	public class PersonalAddressesActivity : VtcActivity
	{
		TableView tableviewPersonalAddresses;
		static Action<TableView.TableViewSectionSource> tb;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			UsesVtcActionBar = true;
			Layout = Resource.Layout.personal_addresses;
			base.OnCreate(savedInstanceState);
		}

		public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);
		}

		protected override void LoadViews()
		{
			base.LoadViews();
			tableviewPersonalAddresses = FindViewById<TableView>(Resource.Id.tableviewPersonalAddresses);
		}

		protected override void InitUI()
		{
			base.InitUI();
		}

		protected override void Init()
		{
			base.Init();
			SetupAddresses();
		}

		private void SetupAddresses()
		{
			// Empties every section and then the section list before refetching, so the rebuild
			// below never appends to stale rows.
			if (tableviewPersonalAddresses.Source.Sections.Count > 0) {
				RunOnUiThread(() => 
					{
						tableviewPersonalAddresses.Source.Sections.ForEach ((TableView.TableViewSectionSource section) => {
							section.Rows.Clear();
						});
						tableviewPersonalAddresses.Source.Sections.Clear ();
					});
			}
			SessionManager.GetTravelerAddresses ((requestId, _travelerAddresses) => {
				RunOnUiThread (() => {
					// Sorted by Name and stored in DataManager before the list is built from it.
					DataManager.TravelerAddresses = _travelerAddresses.OrderBy(x => x.Name).ToList();
					List<TravelerAddress> travelerAddresses = DataManager.TravelerAddresses;

					// An empty or null list adds no section, and the table reloads empty.
					if (travelerAddresses != null && travelerAddresses.Count > 0) {
						// New section
						var tableViewSectionSource = new TableView.TableViewSectionSource () {
							TitleForHeader = this.GetString (Resource.String.textMyAddress)
						};
						travelerAddresses.ForEach ((travelerAddress) => {
							var travelerAddressItemView = new TravelerAddressItemView (this) {
								TravelerAddress = travelerAddress,
							};
							// A row tap returns the address to the caller; the row's icon opens
							// the editor for it instead.
							travelerAddressItemView.Click += new EventHandler((sender, e) => {
								ShowPlacemark(travelerAddress);
							});
							travelerAddressItemView.OnClickCreateOrUpdateImageButton += () => {
								ShowCreateUpdateActivity(travelerAddress);
							};
							var tableViewRowSource = new TableView.TableViewRowSource () {
								View = travelerAddressItemView
							};
							tableViewSectionSource.AddRow (tableViewRowSource);
						});
						tableviewPersonalAddresses.Source.AddSection (tableViewSectionSource);
					}
					tableviewPersonalAddresses.ReloadData ();
				});
			}, (requestId, statusCode, errorCode) => {
				RunOnUiThread (() => {
					AndroidUtils.Alert (this, null, GetString (Resource.String.error_api_generic), null);
				});
			});
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.menu_with_plus, menu);
			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			AndroidUtils.HideKeyboard (this);
			switch (item.ItemId) {
			case Resource.Id.menu_add:
				ShowCreateUpdateActivity ();
				break;
			// An explicit case keeps the save item out of the default branch, which would call
			// OnBackPressed; the fragment's own OnOptionsItemSelected handles saving.
			case Resource.Id.menu_save:
				break;
			default:
				OnBackPressed ();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		public override void OnBackPressed()
		{
			// An open add or edit fragment is closed first; only with an empty back stack does the
			// activity itself go back.
			if (FragmentManager.BackStackEntryCount > 0) {
				FragmentManager.PopBackStack();
			} else {
				base.OnBackPressed();
			}
		}

		/// <summary>
		/// Copies the address into a Placemark and returns it serialized under
		/// "placemark_serialized" with an Ok result, then finishes the activity.
		/// </summary>
		void ShowPlacemark(TravelerAddress travelerAddress)
		{
			Placemark placemark = new Placemark ()
			{
				City = travelerAddress.City,
				Country = travelerAddress.Country,
				Latitude = travelerAddress.Latitude,
				Longitude = travelerAddress.Longitude,
				PlaceId = travelerAddress.PlaceId,
				PostCode = travelerAddress.PostalCode,
				Road = travelerAddress.Street,
				Number = travelerAddress.StreetNumber,
				FullAddress = travelerAddress.FullAddress,
				RawJson = travelerAddress.RawJson
			};
			var placemarkSerialized = placemark.ToSerialized();

			var data = new Intent();
			data.PutExtra("placemark_serialized", placemarkSerialized);

			SetResult(Result.Ok, data);
			Finish();
		}

		/// <summary>
		/// Called with no address to create one, or with an address to edit it. The delete handler
		/// is attached only when editing, since only then can the fragment show a delete button.
		/// </summary>
		void ShowCreateUpdateActivity(TravelerAddress travelerAddress = null)
		{
			CreateUpdatePersonalAddressFragment createOrUpdatePersonalAddressFragment = new CreateUpdatePersonalAddressFragment (this);
			createOrUpdatePersonalAddressFragment.ClickOnSavePersonalAddress += (sender, e) => {
				RunOnUiThread(() => {
					SetupAddresses();
				});
			};
			// Added to the back stack, so the fragment's PopBackStack after save or delete, and
			// OnBackPressed here, remove it.
			FragmentManager.BeginTransaction()
				.Add(Resource.Id.fragmentAddPersonalAddress, createOrUpdatePersonalAddressFragment)
				.AddToBackStack(null)
				.Commit();
			if (travelerAddress != null) {
				createOrUpdatePersonalAddressFragment.TravelerAddress = travelerAddress;
				createOrUpdatePersonalAddressFragment.ClickOnDeletePersonalAddress += (sender, e) => {
					RunOnUiThread(() => {
						SetupAddresses();
					});
				};
			}
		}
	}
}
