/*
 * Builds a form fragment for creating or editing a traveler address. The form has a name field, a
 * read-only address field that opens a search screen, an embedded map, and a delete button when
 * the address has a RemoteId. Init finds the table view, SetupView builds its sections, and
 * FillFields copies travelerAddress into the fields; the TravelerAddress setter repeats that copy
 * whenever an address is assigned. A chosen search result returns through OnActivityResult, which
 * fetches place details into travelerAddress, and panning the map writes the map centre into its
 * coordinates. Save and delete call VtcAPI, raise ClickOnSavePersonalAddress or
 * ClickOnDeletePersonalAddress with the address as sender, then pop the back stack.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using VTCMobile_Core;
using Android.Gms.Maps.Model;

namespace VTCMobile_Android
{
	public class CreateUpdatePersonalAddressFragment : VtcFragment
	{
		/// <summary>
		/// The address being edited, or null while creating a new one. Its fields are written
		/// directly (name, place details, coordinates), so anything else holding the same instance
		/// sees the edits.
		/// </summary>
		TravelerAddress travelerAddress;
		/// <summary>
		/// Supplied by the host through the constructor and used to build every view and alert
		/// here.
		/// </summary>
		Context context;

		public CreateUpdatePersonalAddressFragment(Context context) : base()
		{
			this.context = context;
		}

		/// <summary>
		/// Write-only, and it can be set before or after the view exists. Before Init it only
		/// stores the value, because FillFields skips fields not yet built. The delete section and
		/// the initial map focus are decided in SetupView, so setting it afterwards does not add
		/// them.
		/// </summary>
		public TravelerAddress TravelerAddress
		{
			set
			{
				travelerAddress = value;
				if (tableviewPersonalAddresses != null) {
					tableviewPersonalAddresses.ReloadData ();
				}
				FillFields ();
			}
		}

		public event EventHandler ClickOnSavePersonalAddress;
		public event EventHandler ClickOnDeletePersonalAddress;

		TableView tableviewPersonalAddresses;
		EditText etAddressName;
		EditText etAddressChoice;
		/// <summary>
		/// Holds the map fragment and reports touches so the surrounding scroll view can be paused
		/// while the map is dragged.
		/// </summary>
		TouchableWrapper twMap;
		VtcMapFragment vtcMapFragment;
		public Action TouchDown;
		public Action TouchUp;
		private ImageView ivCursor;

		/// <summary>
		/// Matched in OnActivityResult to recognise the address search result.
		/// </summary>
		private const int ADDRESS_SEARCH_REQUEST_CODE = 100;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			Layout = Resource.Layout.create_update_personal_address_fragment;
			return base.OnCreateView(inflater, container, savedInstanceState);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			// Makes Android call OnCreateOptionsMenu for this fragment, which is how the save item
			// appears.
			SetHasOptionsMenu(true);
			base.OnActivityCreated(savedInstanceState);
		}

		protected override void Init()
		{
			RegisterFragment(this);
			base.Init();

			// When View is null the table stays null, and every AddSection and ReloadData below is
			// skipped, although the field views are still created.
			tableviewPersonalAddresses = View == null ? null : View.FindViewById<TableView>(Resource.Id.tableviewPersonalAddress);
			SetupView ();
		}

		protected override void InitUI()
		{
			base.InitUI();
		}

		/// <summary>
		/// Centres the map on the stored coordinates; a missing latitude or longitude becomes 0
		/// through GetValueOrDefault. The cursor image sits fixed over the middle of the map,
		/// offset by an 18 dp bottom margin, so the point under it is the centre that CenterChanged
		/// later records.
		/// </summary>
		void FocusOnTheAddress()
		{
			vtcMapFragment.FocusOnPosition (travelerAddress.Latitude.GetValueOrDefault(), travelerAddress.Longitude.GetValueOrDefault());
			// Creates the cursor only once, so repeated searches do not stack extra images on the
			// map.
			if (ivCursor == null) {
				ivCursor = new ImageView (context);
				ivCursor.SetImageResource (Resource.Drawable.cursor_map_location);
				ivCursor.SetScaleType (ImageView.ScaleType.FitCenter);
				var ivCursorLayoutParams = new FrameLayout.LayoutParams (WindowManagerLayoutParams.WrapContent, WindowManagerLayoutParams.WrapContent);
				ivCursorLayoutParams.Gravity = GravityFlags.Center;
				ivCursorLayoutParams.BottomMargin = 18.DpToPx ();
				ivCursor.LayoutParameters = ivCursorLayoutParams;
				twMap.AddView (ivCursor);
			}
		}

		/// <summary>
		/// Builds the sections in a fixed order: name, then address field with the map, then an
		/// optional delete button. It ends by reloading the table and filling the fields.
		/// </summary>
		void SetupView()
		{
			var newAddressSection = new TableView.TableViewSectionSource () {
				TitleForHeader = GetString (Resource.String.textCreateUpdatePersonalAddressHeaderName),
			};
			etAddressName = new EditText (context);
			etAddressName.LayoutParameters = new LinearLayout.LayoutParams (WindowManagerLayoutParams.MatchParent, 50.DpToPx ());
			etAddressName.SetPadding (20.DpToPx (), 0, 20.DpToPx (), 0);
			etAddressName.SetSingleLine (true);
			newAddressSection.AddRow (new TableView.TableViewRowSource () {
				View = etAddressName,
			});
			if (tableviewPersonalAddresses != null) {
				tableviewPersonalAddresses.Source.AddSection (newAddressSection);
			}

			var newAddressSearchSection = new TableView.TableViewSectionSource () {
				TitleForHeader = GetString (Resource.String.textCreateUpdatePersonalAddressHeaderAddress)
			};
			etAddressChoice = new EditText (context);
			etAddressChoice.LayoutParameters = new LinearLayout.LayoutParams (WindowManagerLayoutParams.MatchParent, 50.DpToPx ());
			etAddressChoice.SetPadding (20.DpToPx (), 0, 20.DpToPx (), 0);
			// Not focusable and not long-clickable, so no keyboard or text editing starts; a tap
			// opens the search screen instead.
			etAddressChoice.Focusable = false;
			etAddressChoice.LongClickable = false;
			etAddressChoice.Click += (sender, e) => {
				Activity.RunOnUiThread(() => {
					ActionAddressSearch ();
				});
			};
			newAddressSearchSection.AddRow (new TableView.TableViewRowSource () {
				View = etAddressChoice,
			});
			vtcMapFragment = new VtcMapFragment ();
			vtcMapFragment.Init ();
			// Each map centre change overwrites the address coordinates in place. This is ignored
			// while travelerAddress is null, and it does not change the address text shown.
			vtcMapFragment.CenterChanged += new VtcMapFragment.CenterChangedEvent (() => {
				Activity?.RunOnUiThread(() => {
					if (travelerAddress != null) {
						var center = vtcMapFragment.GetCenterPosition();
						System.Console.WriteLine("CENTER CHANGED! {0} {1}", center.Latitude, center.Longitude);
						travelerAddress.Latitude = center.Latitude;
						travelerAddress.Longitude = center.Longitude;
					}
				});
			});
			// If the address already exist, focus on the marker
			if (travelerAddress != null && travelerAddress.ContainAddress) {
				// Defers the focus until the map fragment reports that it is ready.
				vtcMapFragment.WhenReady (() => {
					FocusOnTheAddress ();
				});
			}
			// 200 dp tall. The Id is needed because the transaction below places the map fragment
			// into the container by this id.
			twMap = new TouchableWrapper (context) 
			{ 
				LayoutParameters = new FrameLayout.LayoutParams (WindowManagerLayoutParams.MatchParent, 200.DpToPx ()),
				Id = Resource.Id.mapLandingView,
			};
			// While a finger is on the map, scrolling of the fragment's CustomScrollView root is
			// switched off so drags pan the map. TouchUp, fired on both up and cancel, switches it
			// back on.
			twMap.TouchDown = () => {
				((View as CustomScrollView)).EnableScrolling = false;
			};
			twMap.TouchUp = () => {
				((View as CustomScrollView)).EnableScrolling = true;
			};
			var mapSearchTableViewRow = new TableView.TableViewRowSource () {
				View = twMap,
			};
			FragmentManager fragmentManager = FragmentManager;
			FragmentTransaction fragmentTransaction = fragmentManager.BeginTransaction();
			fragmentTransaction.Add(twMap.Id, vtcMapFragment);
			fragmentTransaction.Commit();
			newAddressSearchSection.AddRow (mapSearchTableViewRow);
			if (tableviewPersonalAddresses != null) {
				tableviewPersonalAddresses.Source.AddSection (newAddressSearchSection);
			} 
			if (travelerAddress != null) {
				// Deletion is offered only for addresses whose RemoteId has a value.
				if (travelerAddress.RemoteId.HasValue) {
					var deleteTravelerAddressSection = new TableView.TableViewSectionSource ();
					var deleteAddressButton = new Button (context) {
						Text = GetString (Resource.String.textCreateUpdatePersonalAddressDeleteAddress),
						LayoutParameters = new LinearLayout.LayoutParams (WindowManagerLayoutParams.MatchParent, WindowManagerLayoutParams.MatchParent),
						TextAlignment = TextAlignment.Center,
						Gravity = GravityFlags.Center,
						Background = null
					};
					deleteAddressButton.SetTextColor (Resources.GetColor (Resource.Color.secondColor));
					deleteAddressButton.SetAllCaps (false);
					deleteAddressButton.Click += (sender, e) => {
						// Asks for confirmation, with the full readable address in the message.
						// Only the Ok action calls DeleteTravelerAddress.
						AndroidUtils.OkCancelAlert(context, null, string.Format(GetString(Resource.String.textCreateUpdatePersonalAddressDeleteMessage), travelerAddress.ToReadableString(TravelerAddress.AddressFormat.Full)), GetString(Resource.String.textCreateUpdatePersonalAddressDeleteOk), GetString(Resource.String.textCreateUpdatePersonalAddressDeleteCancel), () => {
							VtcAPI.DeleteTravelerAddress(travelerAddress, (requestId) => {
								Console.WriteLine("Delete traveler address with success!");
								// On success the deleted address is passed as the event sender
								// before the fragment pops itself off the back stack.
								if (ClickOnDeletePersonalAddress != null) {
									ClickOnDeletePersonalAddress(travelerAddress, null);
								}
								FragmentManager.PopBackStack();
							}, (requestId, arg1, arg2) => {
								Console.WriteLine("Delete traveler address error");
								Activity.RunOnUiThread(() => {
									AndroidUtils.Alert(context, null, GetString(Resource.String.error_api_generic), null);
								});
							});
						}, null);
					};
					deleteTravelerAddressSection.AddRow(new TableView.TableViewRowSource () {
						View = deleteAddressButton
					});
					if (tableviewPersonalAddresses != null) {
						tableviewPersonalAddresses.Source.AddSection (deleteTravelerAddressSection);
					}
				}
			}
			if (tableviewPersonalAddresses != null) {
				tableviewPersonalAddresses.ReloadData();
			}
			FillFields ();
		}

		/// <summary>
		/// With an address, copies its name and readable text into the fields and shows the map.
		/// Without one, focuses the name field and shows the keyboard, and keeps the map hidden
		/// until OnActivityResult makes it visible.
		/// </summary>
		void FillFields()
		{
			if (travelerAddress != null) {
				if (etAddressName != null) {
					etAddressName.Text = travelerAddress.Name;
				}
				if (etAddressChoice != null) {
					etAddressChoice.Text = travelerAddress.ToReadableString(TravelerAddress.AddressFormat.Full);
				}
				if (twMap != null) {
					twMap.Visibility = ViewStates.Visible;
				}
			} else {
				if (etAddressName != null) {
					etAddressName.RequestFocus();
					AndroidUtils.ShowKeyboard(Activity);
				}
				if (twMap != null) {
					twMap.Visibility = ViewStates.Gone;
				}
			}
		}

		void ActionAddressSearch()
		{
			Intent intent = new Intent(Activity, typeof(AddressSearchActivity));
			intent.SetAction(Intent.ActionGetContent);
			// For a new address the extra is null; otherwise it carries the current full readable
			// address.
			intent.PutExtra("preTypedAddress", travelerAddress == null ? null : travelerAddress.ToReadableString(TravelerAddress.AddressFormat.Full));
			StartActivityForResult(intent, ADDRESS_SEARCH_REQUEST_CODE);
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			// Clearing first removes items added earlier, such as the activity's add item, so only
			// the check menu is shown.
			menu.Clear();
			inflater.Inflate(Resource.Menu.menu_with_check, menu);
			base.OnCreateOptionsMenu(menu, inflater);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId) {
			case Resource.Id.menu_save:
				SaveButtonAction ();
				break;
			}
			return true;
		}

		/// <summary>
		/// Validates in order: an empty trimmed name shows the name error; otherwise a blank
		/// address text shows the address error. For example, a name of "  " trims to "" and stops
		/// at the first alert. Only after both checks pass does it store the trimmed name and send
		/// the address.
		/// </summary>
		private void SaveButtonAction()
		{
			AndroidUtils.HideKeyboard (Activity);
			if (string.IsNullOrEmpty(etAddressName.Text.Trim())) {
				AndroidUtils.Alert(context, null, GetString(Resource.String.textCreateUpdatePersonalAddressErrorName), null);
			} else if (string.IsNullOrWhiteSpace(etAddressChoice.Text.Trim())) {
				AndroidUtils.Alert(context, null, GetString(Resource.String.textCreateUpdatePersonalAddressErrorAddress), null);
			} else {
				travelerAddress.Name = etAddressName.Text.Trim();
				VtcAPI.AddOrUpdateTravelerAddress (travelerAddress, (requestId) => {
					Console.WriteLine ("Personal address saved !");
					if (ClickOnSavePersonalAddress != null) {
						ClickOnSavePersonalAddress (travelerAddress, null);
					}
					FragmentManager.PopBackStack ();
				}, (requestId, arg1, arg2) => {
					Activity.RunOnUiThread (() => {
						AndroidUtils.Alert(context, null, GetString(Resource.String.error_api_generic), null);
					});
				});
			}
		}

		public override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Results for other request codes, or with a non-Ok result, are ignored, as is a
			// missing or blank "placemark" extra.
			if (requestCode == ADDRESS_SEARCH_REQUEST_CODE && resultCode == Result.Ok) {
				var placemarkRawJson = data == null ? null : data.GetStringExtra ("placemark");
				if (!string.IsNullOrWhiteSpace (placemarkRawJson)) {
					// The parsed result is used only for its PlaceId; every stored field comes
					// from the PlaceDetails response.
					var partialTravelerAddress = TravelerAddress.FromGoogleResultRawJson (placemarkRawJson);
					if (travelerAddress == null) {
						travelerAddress = new TravelerAddress ();
					}
					GoogleAPI.PlaceDetails (partialTravelerAddress.PlaceId, (requestId, placemark) => {
						// The name is read from the field when the response arrives, so text typed
						// before the search is kept.
						travelerAddress.Name = etAddressName.Text.Trim();
						travelerAddress.Street = placemark.Road;
						travelerAddress.StreetNumber = placemark.Number;
						travelerAddress.City = placemark.City;
						travelerAddress.PostalCode = placemark.PostCode;
						travelerAddress.Country = placemark.Country;
						travelerAddress.Latitude = placemark.Latitude;
						travelerAddress.Longitude = placemark.Longitude;
						travelerAddress.PlaceId = placemark.PlaceId;
						travelerAddress.FullAddress = placemark.FullAddress;
						// View updates run on the UI thread: the field shows the full address, the
						// map is shown, and the map recentres on the new coordinates.
						Activity.RunOnUiThread (() => {
							etAddressChoice.Text = travelerAddress.FullAddress;
							twMap.Visibility = ViewStates.Visible;
							FocusOnTheAddress ();
						});
					}, (requestId, statusCode) => {
						Activity.RunOnUiThread (() => {
							AndroidUtils.Alert (context, null, GetString (Resource.String.error_api_generic), null);
						});
					});
				}
			}
		}

		/// <summary>
		/// A FrameLayout that reports touch down, and up or cancel, before passing each event on to
		/// its children.
		/// </summary>
		class TouchableWrapper : FrameLayout
		{
			public Action TouchDown;
			public Action TouchUp;

			public TouchableWrapper(Context context) : base(context) {
				
			}

			public override bool DispatchTouchEvent(MotionEvent e)
			{
				switch (e.Action) {
				case MotionEventActions.Down:
					if (TouchDown != null) {
						TouchDown ();
					}
					break;
				case MotionEventActions.Up:
				// Cancel is treated like Up so scrolling is restored even when the gesture is
				// taken away from the map.
				case MotionEventActions.Cancel:
					if (TouchUp != null) {
						TouchUp ();
					}
					break;
				default:
					break;
				}
				// Returning the base result lets the map inside still receive every touch.
				return base.DispatchTouchEvent (e);
			}
		}
	}
}
