/*
 * Screen where the traveler picks a trip end point. It either returns at once with a my-position
 * flag or a chosen place id, or opens the address search or personal addresses screen and passes
 * that result back as its own. The place list is built from VtcApp's choosable places grouped by
 * type, one table section per non-empty type, and marks the place whose id came in the launching
 * intent. The end point type, also read from that intent, chooses the pictogram for every row.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using VTCMobile_Core;

namespace VTCMobile_Android
{
	[Activity(Label = "@string/activityLabelPlaceSelect", ParentActivity=typeof(TravelerMainActivity))]
	public class PlaceSelectActivity : VtcActivity
	{
		#region Constructors

		public PlaceSelectActivity ()
		{
		}

		#endregion

		#region Lifecycle

		protected override void OnCreate (Bundle bundle)
		{
			UsesVtcActionBar = true;
			Layout = Resource.Layout.A_V_place_select;

			base.OnCreate (bundle);
		}

		#endregion

		#region Outlets

		FrameLayout flayMyPosition;
		FrameLayout flayAddressSearch;
		FrameLayout flayAddressMyAddresses;

		ImageView ivMyPositionPicto;
		ImageView ivAddressSearchPicto;
		ImageView ivAddressMyAddressesPicto;

		TableView tableviewPlaces;

		protected override void LoadViews ()
		{
			base.LoadViews ();

			flayMyPosition = FindViewById<FrameLayout> (Resource.Id.flayMyPosition);
			flayAddressSearch = FindViewById<FrameLayout> (Resource.Id.flayAddressSearch);
			flayAddressMyAddresses = FindViewById<FrameLayout> (Resource.Id.flayAddressMyAddresses);

			ivMyPositionPicto = FindViewById<ImageView>(Resource.Id.ivMyPositionPicto);
			ivAddressSearchPicto = FindViewById<ImageView> (Resource.Id.ivAddressSearchPicto);
			ivAddressMyAddressesPicto = FindViewById<ImageView> (Resource.Id.ivAddressMyAddressesPicto);

			tableviewPlaces = FindViewById<TableView> (Resource.Id.tableviewPlaces);
		}

		#endregion

		#region InitUI

		/// <summary>
		/// OnActivityResult uses these codes to tell which child screen answered, so they must
		/// differ.
		/// </summary>
		const int ADDRESS_SEARCH_REQUEST_CODE = 100;
		const int TRAVELER_ADDRESS_SELECT_REQUEST_CODE = 200;

		protected override void InitUI ()
		{
			base.InitUI ();

			if (flayMyPosition != null)
			{
				flayMyPosition.Click += (sender, e) => ActionMyPosition();
			}
			if (flayAddressSearch != null)
			{
				flayAddressSearch.Click += (sender, e) => ActionAddressSearch();
			}
			if (flayAddressMyAddresses != null)
			{
				flayAddressMyAddresses.Click += (sender, e) => ActionAddressMyAddresses();
			}
		}

		#endregion

		#region Init

		/// <summary>
		/// Read from the intent on each access. Bundle.GetInt returns 0 for a missing key, so null
		/// only comes from a missing intent or extras; otherwise 0 is cast to the enum.
		/// </summary>
		public TripEndPointTypeEnum TripEndPoint
		{
			get{
				var endPointType = Intent?.Extras?.GetInt("end_point_type");
				if(endPointType == null){
					return TripEndPointTypeEnum.Start;
				}
				else{
					return (TripEndPointTypeEnum)endPointType;
				}
			}
		}

		protected override void Init ()
		{
			base.Init ();

			Render ();
		}

		#endregion

		#region UI Events

		#region Action bar

		/// <summary>
		/// Every menu item, the action bar's up button included, acts as back.
		/// </summary>
		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			OnBackPressed ();
			return true;

		}

		#endregion

		/// <summary>
		/// The result carries only the my_position flag and no place data.
		/// </summary>
		void ActionMyPosition(){
			var intent = new Intent ();
			intent.PutExtra ("my_position", true);
			SetResult (Result.Ok, intent);
			Finish ();
		}

		void ActionAddressSearch(){
			var intent = new Intent (this, typeof(AddressSearchActivity));
			intent.SetAction (Intent.ActionGetContent);
			StartActivityForResult(intent, ADDRESS_SEARCH_REQUEST_CODE);
		}

		/// <summary>
		/// A place without RemoteId cannot be returned, so clicking it is ignored and the screen
		/// stays open.
		/// </summary>
		void ActionPlaceClicked(Place place){
			
			var remoteId = place?.RemoteId;
			if(remoteId == null){
				return;
			}
			var intent = new Intent ();
			intent.PutExtra ("selected_place_id", place.RemoteId.Value);
			SetResult (Result.Ok, intent);
			Finish ();

		}

		void ActionAddressMyAddresses(){
			var intent = new Intent (this, typeof(PersonalAddressesActivity));
			intent.SetAction (Intent.ActionGetContent);
			StartActivityForResult(intent, TRAVELER_ADDRESS_SELECT_REQUEST_CODE);
		}

		#endregion

		#region Render

		void Render(){
			RenderStaticItems ();
			SetupPlaces ();
		}

		void RenderStaticItems(){

			// The static rows pass a null place, so their pictogram depends only on the end point
			// type, and all three share one drawable.
			var drawableId = AndroidUtils.GetDrawableResourceForPlacePicto (null, AndroidUtils.PlacePictoTypeEnum.List, TripEndPoint);

			if(ivMyPositionPicto != null){
				ivMyPositionPicto.SetImageResource (drawableId);
			}
			if(ivAddressSearchPicto != null){
				ivAddressSearchPicto.SetImageResource (drawableId);
			}
			if(ivAddressMyAddressesPicto != null){
				ivAddressMyAddressesPicto.SetImageResource (drawableId);
			}
		}

		void SetupPlaces(){

			// As with end_point_type, a missing key gives 0 here, and null only when there are no
			// extras.
			var selectedPlaceId = Intent?.Extras?.GetInt("selected_place_id");

			var places = VtcApp.GetAllPlacesChoosableByUserByType ();
			if (places != null) {
				foreach(var placesByType in places){
					var placeType = placesByType.Key;
					var placeList = placesByType.Value;
					if(placeType != null){
						var count = placeList?.Count;
						if(count != null && count > 0){
							// Only types with a non-null key and at least one place get a section,
							// so empty types show no header.
							var section = new TableView.TableViewSectionSource(){
								TitleForHeader = placeType.Name
							};

							foreach(var place in placeList){
								if(place != null){
									// A row is checked when its RemoteId equals the incoming id;
									// the HasValue test stops null from matching 0. E.g. incoming
									// null and place id null gives 0 == 0 and false == false, so
									// that row is checked.
									var placeView = new PlaceSelectItemView(this){
										Place = place,
										TripEndPoint = TripEndPoint,

										CheckMark = (selectedPlaceId ?? 0) == (place?.RemoteId ?? 0) && selectedPlaceId.HasValue == place.RemoteId.HasValue,
									};
									// The lambda captures this iteration's place, so each row
									// reports its own place.
									placeView.Click += (sender, e) => ActionPlaceClicked(place);

									var row = new TableView.TableViewRowSource (){
										View = placeView
									};

									section.AddRow (row);
								}
							}
							tableviewPlaces.Source.AddSection (section);
						}
					}
				}
				// Reloaded once, after all sections are added, so the table is rebuilt a single
				// time.
				tableviewPlaces.ReloadData ();
			}
		}

		#endregion

		#region Activity protocol

		/// <summary>
		/// A child's Ok result is forwarded as this screen's result and closes it; a cancel, or a
		/// blank placemark, leaves the screen open.
		/// </summary>
		protected override void OnActivityResult (int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			if (requestCode == ADDRESS_SEARCH_REQUEST_CODE) {

				if (resultCode == Result.Ok) {
					var placemark = data?.GetStringExtra ("placemark");
					if(!string.IsNullOrWhiteSpace(placemark)){
						var intent = new Intent();
						intent.PutExtra ("placemark", placemark);
						SetResult (Result.Ok, intent);
						Finish ();
					}
				}
			} else if (requestCode == TRAVELER_ADDRESS_SELECT_REQUEST_CODE) {

				if(resultCode == Result.Ok){
					// The personal address screen's intent is passed on unchanged, so the caller
					// gets its extras as they are.
					SetResult (resultCode, data);
					Finish ();
				}
			} 
		}
		#endregion
	}
}
