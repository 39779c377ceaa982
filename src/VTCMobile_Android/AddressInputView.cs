/*
 * A tappable widget for one trip end point, start or end, shown in one of two modes: a hint mode
 * with a prompt, or a main mode with a title, the resolved address and a progress bar. A tap opens
 * the place picker through the host fragment, and the picker's answer must be forwarded to
 * OnActivityResult. While Active and in main mode, moving the map clears the address, and once the
 * center has stayed still for 250 ms it is reverse-geocoded. Choosing a place instead animates the
 * map to it and looks up address details, falling back to geocoding. Every state setter re-runs
 * Refresh, request ids discard replies that arrive late, and PlacemarkAvailabilityChanged tells
 * the host when a usable address exists or not.
 */
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Runtime;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Locations;
using Timer = System.Timers.Timer;
using VTCMobile_Core;

namespace VTCMobile_Android
{
	public class AddressInputView : Android.Widget.FrameLayout
	{
		/// <summary>
		/// Hint shows only the prompt text. Main shows the title, the address line and the progress
		/// bar.
		/// </summary>
		enum WorkingModeEnum {
			Hint = 0,
			Main
		};

		// Shared views
		Android.Widget.ImageView 	ivPicto;
		LinearLayout 				llayMain;
		TextView 					tvHint;
		// Main drawn views
		TextView 					tvLabel;
		TextView 					tvAddress;
		ProgressBar 				pbProgress;

		// UI management
		TripEndPointTypeEnum 	 	_EndPointType = TripEndPointTypeEnum.None;
		bool 						_Loading;
		bool 						_Error;
		Place 						_Place;
		Placemark 					_Placemark;
		WorkingModeEnum 			_WorkingMode;

		// Map management
		bool 						MapSetOnTarget;
		bool 						MapTargetReached;
		double 						MapTargetLatitude;
		double 						MapTargetLongitude;
		Timer 						MapTimer;
		VtcMapFragment 				_Map;

		// Current selection
		public bool					PlacemarkAvailable;

		// Utility stuff
		public Android.App.Fragment Fragment;
		/// <summary>
		/// Matched against the incoming request code in OnActivityResult, so results from other
		/// activities of the host are ignored.
		/// </summary>
		const int 					PLACE_SELECT_REQUEST_CODE = 200;

		public AddressInputView(Android.Content.Context context) : base(context) {
			Initialize();
		}
		public AddressInputView(Android.Content.Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) {
			Initialize();
		}
		public AddressInputView(Android.Content.Context context, Android.Util.IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			Initialize();
		}

		/// <summary>
		/// Each assignment re-renders at once, so a sequence such as Clear() triggers one Refresh
		/// per field it sets.
		/// </summary>
		WorkingModeEnum WorkingMode {
			get {
				return _WorkingMode;
			}
			set {
				_WorkingMode = value;
				Refresh();
			}
		}

		public bool Loading {
			get { return _Loading; }
			set {
				_Loading = value;
				Refresh();
			}
		}

		public bool Error {
			get { return _Error; }
			set {
				_Error = value;
				Refresh();
			}
		}

		public TripEndPointTypeEnum EndPointType {
			get { return _EndPointType; }
			set {
				_EndPointType = value;
				Refresh();
			}
		}

		public Place Place {
			get { return _Place; }
			set {
				_Place = value;
				Refresh();
			}
		}

		public Placemark Placemark {
			get { return _Placemark; }
			set {
				_Placemark = value;
				Refresh();
			}
		}

		/// <summary>
		/// The layout is inflated straight into this frame, and the child views must be looked up
		/// before Refresh reads them, hence this order.
		/// </summary>
		void Initialize()
		{
			var inflater = Context.GetSystemService(Android.Content.Context.LayoutInflaterService) as Android.Views.LayoutInflater;
			inflater.Inflate(Resource.Layout.view_address_input, this, true);
			LoadViews();
			InitUI();
			Refresh();
		}

		private void LoadViews()
		{
			ivPicto = FindViewById<Android.Widget.ImageView>(Resource.Id.ivPicto);
			llayMain = FindViewById<Android.Widget.LinearLayout>(Resource.Id.llayMain);
			tvHint = FindViewById<Android.Widget.TextView>(Resource.Id.tvHint);
			tvLabel = FindViewById<Android.Widget.TextView>(Resource.Id.tvName);
			tvAddress = FindViewById<Android.Widget.TextView>(Resource.Id.tvAddress);
			pbProgress = FindViewById<Android.Widget.ProgressBar>(Resource.Id.pbProgress);
		}

		private void InitUI()
		{
			Click += (sender, e) => {
				ActionSelectPlace();
			};
		}

		/// <summary>
		/// Active is never assigned inside this class, so tracking depends on the host setting it
		/// and on main mode.
		/// </summary>
		private Boolean MapTrackingEnabled {
			get {
				return Active && WorkingMode == WorkingModeEnum.Main;
			}
		}

		/// <summary>
		/// A null map skips all wiring. Each non-null assignment creates a fresh one-shot 250 ms
		/// timer and subscribes the handlers below.
		/// </summary>
		public VtcMapFragment Map
		{
			get { return _Map; }
			set {
				_Map = value;

				if (Map == null) { return; }

				MapTimer = new Timer(250);
				MapTimer.AutoReset = false;

				var activity = Context as Activity;

				// On every center change the pending timer is stopped. During a move to a target,
				// a center within 0.00001 degrees of it on both axes (for example 48.856610
				// against a target of 48.856614, a difference of 0.000004) counts as arrival and
				// keeps the chosen address. Once arrived, the next differing center means the user
				// moved away, so the target flags reset. Every change that is not an arrival
				// clears the address and restarts the timer.
				Map.CenterChanged += () => {
					activity?.RunOnUiThread(() => {
						MapTimer.Stop();
						if (MapTrackingEnabled) {
							if (MapSetOnTarget) {
								var camPosition = Map?.GetCenterPosition();
								if (Math.Abs(MapTargetLatitude - camPosition.Latitude) < 0.00001
									&& Math.Abs(MapTargetLongitude - camPosition.Longitude) < 0.00001
								) {
									MapTargetReached = true;
									return;
								} else if (MapTargetReached) {
									MapTargetLatitude = 0;
									MapTargetLongitude = 0;
									MapSetOnTarget = false;
									MapTargetReached = false;
								}
							}
							Clear();
							// Restarting on each change debounces geocoding. A drag reporting
							// every 50 ms keeps resetting the timer, so the lookup runs 250 ms
							// after the last move.
							MapTimer.Start();
							// Dropping the pending details and geocoding request ids makes any late
							// reply fail its id check, so it cannot overwrite the newly chosen
							// position.
							AddressDetailsLastSentRequestId = null;
							LastGeocodingRequestId = Guid.Empty;
							Place = null;
						}
					});
				};

				// Elapsed fires on a timer thread, so the work is posted to the UI thread.
				// Tracking is checked again because the mode may have changed in the meantime.
				MapTimer.Elapsed += (sender, e) => {
					activity?.RunOnUiThread(() => {
						if (MapTrackingEnabled) {
							UpdatePositionFromMap();
						}
					});
				};
			}
		}

		// Map or Text or not interaction with that widget
		// Has a meaning only when View is Main or Hint, not when it is Loading or has an Error state !
		public Boolean Active
		{
			get;
			set;
		}

		public void SetActiveModeEnabled(Boolean enabled=true)
		{
			WorkingMode = enabled ? WorkingModeEnum.Main : WorkingModeEnum.Hint;
		}

		/// <summary>
		/// Returns to the prompt and also wipes the place, placemark and error or loading flags.
		/// </summary>
		public void DisableActiveMode()
		{
			WorkingMode = WorkingModeEnum.Hint;
			Clear();
		}

		public delegate void PlacemarkAvailabilityChangedEvent(Boolean available);
		public event PlacemarkAvailabilityChangedEvent PlacemarkAvailabilityChanged;

		/// <summary>
		/// Reverse-geocodes the current map center. A new Guid marks this as the latest lookup, and
		/// replies carrying an older id are ignored. The placemark is reported unavailable while
		/// loading. Without an Activity context no reply could reach the UI thread, so the view
		/// goes straight to the error state.
		/// </summary>
		public void UpdatePositionFromMap()
		{
			var pos = Map?.GetCenterPosition();
			if (pos == null) {return;}
			double latitude = pos.Latitude;
			double longitude = pos.Longitude;
			var activity = Context as Activity;
			if (activity == null) {
				Error = true;
				return;
			}

			var requestId = Guid.NewGuid();
			LastGeocodingRequestId = requestId;

			Loading = true;
			ChangePlacemarkAvailable(false);
			GeocodePosition(latitude, longitude, placemark => {
				activity?.RunOnUiThread(() => {
					if (requestId != LastGeocodingRequestId) { return; }
					Loading = false;
					Error = false;
					// While the map sits on a chosen target, the geocoded result keeps that
					// placemark's label and exact coordinates instead of replacing them.
					SetPlacemark(placemark, updateCurrent: MapSetOnTarget);
					ChangePlacemarkAvailable(true);
				});
			}, () => {
				activity?.RunOnUiThread(() => {
					if (requestId != LastGeocodingRequestId) { return; }
					Loading = false;
					Error = true;
				});
			});
		}
		/// <summary>
		/// With updateCurrent, the current placemark's label and coordinates are copied onto the
		/// incoming one, so refined address parts keep the user's chosen name and point. The
		/// incoming object itself is modified, then stored.
		/// </summary>
		public void SetPlacemark(Placemark placemark, Boolean updateCurrent = false)
		{
			if (placemark == null) {return;}

			if (updateCurrent && Placemark != null) {
				placemark.Label = Placemark.Label;
				placemark.Latitude = Placemark.Latitude;
				placemark.Longitude = Placemark.Longitude;
			}

			// If label does not provide additionnal info, forget it !
			if ((placemark.Number + " " + placemark.Road).Trim() == placemark.Label?.Trim()) {
				placemark.Label = null;
			}

			Placemark = placemark;
			Error = false;
		}

		public void Clear()
		{
			Place = null;
			Placemark = null;
			Error = false;
			Loading = false;
		}

		/// <summary>
		/// Placemarks lacking either coordinate are ignored and the map stays put.
		/// </summary>
		public void SetOnTarget(Placemark placemark)
		{
			if (placemark == null || !placemark.Latitude.HasValue || !placemark.Longitude.HasValue) {
				return;
			}
			SetOnTarget(placemark.Latitude.Value, placemark.Longitude.Value);
		}

		/// <summary>
		/// The target is recorded before the camera moves so that the CenterChanged callbacks
		/// caused by this animated zoom-16 move can be compared against it.
		/// </summary>
		public void SetOnTarget(double latitude, double longitude)
		{
			MapTargetLatitude = latitude;
			MapTargetLongitude = longitude;
			MapSetOnTarget = true;
			Map?.FocusOnPosition(latitude, longitude, zoom: 16, animate: true);
		}

		/// <summary>
		/// The call waits until the map is ready before showing the device location.
		/// </summary>
		private void GotoMyPosition()
		{
			Map?.WhenReady(() => {
				Map?.MakeMyLocationVisible(animate: true);
			});
		}

		/// <summary>
		/// Passes the end point type as an int, plus the current place's remote id when there is
		/// one, so the picker can preselect it. With no Fragment set, nothing is launched.
		/// </summary>
		private void ActionSelectPlace()
		{
			Intent intent = new Intent(Context, typeof(PlaceSelectActivity));
			intent.SetAction(Intent.ActionGetContent);
			intent.PutExtra("end_point_type", (int)EndPointType);
			if (Place?.RemoteId != null) {
				intent.PutExtra("selected_place_id", (int)Place?.RemoteId);
			}
			Fragment?.StartActivityForResult(intent, PLACE_SELECT_REQUEST_CODE);
		}

		/// <summary>
		/// Only the current mode's views are updated. In main mode the address line follows this
		/// order: loading shows blank, an error shows the failure text in italic error color, a
		/// placemark shows its formatted address, and otherwise it stays blank. The title changes
		/// only for Start or End.
		/// </summary>
		private void Refresh()
		{
			if (WorkingMode == WorkingModeEnum.Hint) {

				ivPicto?.SetImageResource(EndPointType == TripEndPointTypeEnum.Start ? Resource.Drawable.ic_start_hint_32dp : Resource.Drawable.ic_end_hint_32dp);

				if (llayMain != null) {
					llayMain.Visibility = ViewStates.Gone;
				}

				if (tvHint != null) {
					tvHint.Visibility = ViewStates.Visible;
				}
				tvHint.Text = EndPointType == TripEndPointTypeEnum.Start ? Context?.GetString(Resource.String.panelStartPointHint) : Context?.GetString(Resource.String.panelEndPointHint);

			}
			if (WorkingMode == WorkingModeEnum.Main) {
				
				ivPicto?.SetImageResource(AndroidUtils.GetDrawableResourceForPlacePicto(Place, AndroidUtils.PlacePictoTypeEnum.Input, EndPointType));

				if (llayMain != null) {
					llayMain.Visibility = ViewStates.Visible;
				}

				if (tvHint != null) {
					tvHint.Visibility = ViewStates.Gone;
				}

				if (tvLabel != null) {
					if (EndPointType == TripEndPointTypeEnum.Start) {
						tvLabel.SetTextColor(this.Resources.GetColor(Resource.Color.panelStartTitle));
						tvLabel.Text = Context?.GetString(Resource.String.panelStartPointTitle);
					} else if (EndPointType == TripEndPointTypeEnum.End) {
						tvLabel.SetTextColor(this.Resources.GetColor(Resource.Color.panelEndTitle));
						tvLabel.Text = Context?.GetString(Resource.String.panelEndPointTitle);
					}
				}

				if (tvAddress != null) {
					// Cleared first so that a state with no loading, error or placemark shows an
					// empty line.
					tvAddress.Text = "";
					if (Loading) {
						tvAddress.Text = "";
					} else if (Error) {
						tvAddress.Text = Context?.GetString(Resource.String.geolocation_request_fail);
						tvAddress.SetTextColor(this.Resources.GetColor(Resource.Color.panelTextError));
						tvAddress.SetTypeface(Typeface.Default, TypefaceStyle.Italic);
					} else if (Placemark != null) {
						tvAddress.Text = CoreUtils.TripOrders.GetDisplayableOrderAddress(Placemark);
						tvAddress.SetTextColor(this.Resources.GetColor(Android.Resource.Color.Black));
						tvAddress.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
					}
				}

				if (pbProgress != null) {
					// Invisible rather than Gone keeps the bar's space, so the row does not shift
					// when loading toggles.
					pbProgress.Visibility = Loading ? ViewStates.Visible : ViewStates.Invisible;
				}

			}
		}
		/// <summary>
		/// Fires only on a real change. Reporting false while already false raises no event.
		/// </summary>
		private void ChangePlacemarkAvailable(Boolean available)
		{
			if (available != PlacemarkAvailable) {
				PlacemarkAvailable = available;
				PlacemarkAvailabilityChanged?.Invoke(PlacemarkAvailable);
			}
		}
		/// <summary>
		/// Guid.Empty means no geocode is pending. The map handler also resets it so that any reply
		/// in flight is dropped.
		/// </summary>
		private Guid LastGeocodingRequestId = Guid.Empty;
		/// <summary>
		/// Fails immediately without internet or coordinates. Otherwise it asks the Android
		/// Geocoder for one result. A faulted task, an empty list or a null first address calls
		/// onError. Otherwise it builds a placemark from the street number, road, postcode,
		/// locality and country, using the requested coordinates. Callbacks run on the
		/// continuation's thread, so callers post to the UI thread.
		/// </summary>
		private void GeocodePosition(double? latitude, double? longitude, Action<Placemark> onSuccess, Action onError)
		{
			if (!VtcApp.InternetConnectionIsAvailable()) {
				onError?.Invoke();
				return;
			}
			if (!latitude.HasValue || !longitude.HasValue) {
				onError?.Invoke();
				return;
			}
			var geocoder = new Android.Locations.Geocoder(Context);
			geocoder.GetFromLocationAsync(latitude.Value, longitude.Value, 1).ContinueWith(
				(task) => {
					var addresses = task.IsFaulted ? null : task.Result;
					if (addresses == null || addresses.Count <= 0) {
						onError?.Invoke();
						return;
					}
					Address address = addresses[0];
					if (address == null) {
						onError?.Invoke();
						return;
					}
					onSuccess?.Invoke(new Placemark() {
						Latitude = latitude,
						Longitude = longitude,
						Number =  address.SubThoroughfare,
						Road = address.Thoroughfare,
						PostCode = address.PostalCode,
						City = address.Locality,
						Country = address.CountryName
					});
				}
			);
		}

		// Manage selection results from PlaceSelectActivity
		public void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			// Only request code 200 with an OK result is handled. The "my_position" flag wins and
			// centers the map on the device. Otherwise a placemark is read from "placemark" as raw
			// JSON, or failing that from "placemark_serialized". A "selected_place_id" that
			// resolves to a stored place is then applied and overrides it.
			if (requestCode == PLACE_SELECT_REQUEST_CODE && resultCode == Result.Ok) {

				// Comparing to true also covers null data, where the expression is null.
				if (data?.GetBooleanExtra("my_position", false) == true) {
					Place = null;
					SetActiveModeEnabled();
					GotoMyPosition();
					return;
				}

				var serializedPlacemark = data?.GetStringExtra("placemark");
				if (!String.IsNullOrWhiteSpace(serializedPlacemark)) {
					var placemark = Placemark.FromRawJson(serializedPlacemark);
					ShowPlacemarkSelected(placemark);
				} else {
					serializedPlacemark = data?.GetStringExtra("placemark_serialized");
					if (!String.IsNullOrWhiteSpace(serializedPlacemark)) {
						var placemark = Placemark.FromSerialized(serializedPlacemark);
						ShowPlacemarkSelected(placemark);
					}
				}

				// -1 is the default when the extra is absent, so it means no place was chosen.
				var placeId = data?.GetIntExtra("selected_place_id", -1);
				if (placeId.HasValue && placeId != -1) {
					var place = VtcApp.GetPlaceFromRemoteId((int)placeId);
					if (place != null) {
						SetActiveModeEnabled();
						OnPlaceSelected(place);
						return;
					}
				}
			}
		}
		/// <summary>
		/// Place is cleared so the icon and the next picker launch do not refer to an earlier saved
		/// place.
		/// </summary>
		private void ShowPlacemarkSelected(Placemark placemark)
		{
			if (placemark != null) {
				Place = null;
				SetActiveModeEnabled();
				OnPlacemarkSelected(placemark);
			}
		}


		/// <summary>
		/// Places without a location are ignored. Place is kept so Refresh picks its icon and the
		/// picker can preselect it later.
		/// </summary>
		private void OnPlaceSelected(Place place)
		{
			if (!place.HasLocation) {return;}
			Place = place;
			var placemark = Placemark.FromPlace(place);
			if (placemark == null) { return; }
			OnPlacemarkSelected(placemark);
		}

		/// <summary>
		/// The chosen placemark is shown and the map moved at once, but it stays unavailable until
		/// refined. A details reply counts only if it has a non-blank Road. Otherwise, or on
		/// failure, the coordinates are geocoded. If that also fails, Error is set and availability
		/// stays false.
		/// </summary>
		private void OnPlacemarkSelected(Placemark placemark)
		{
			if (placemark == null) { return; }
			if (!placemark.Latitude.HasValue || !placemark.Longitude.HasValue) {
				return;
			}
			SetPlacemark(placemark);
			SetOnTarget(placemark);
			var activity = Context as Activity;

			// while address is not available, UI is disabled
			ChangePlacemarkAvailable(false);
			
			// fallback mechanism if place details can not be read (network failure or google quotas)
			// use geocoding to use what we can get
			Action OnPlaceDetailsFails = () => {
				// updateCurrent keeps the chosen label and coordinates, taking only the address
				// parts from geocoding.
				GeocodePosition(placemark.Latitude.Value, placemark.Longitude.Value, geocodedPlacemark => {
					activity.RunOnUiThread(() => {
						SetPlacemark(geocodedPlacemark, updateCurrent: true);
						ChangePlacemarkAvailable(true);
					});
				}, () => {
					activity.RunOnUiThread(() => {
						Error = true;
					});
				});
			};

			// try to get place details
			GetAddressDetails(placemark, detailedPlacemark => {
				activity?.RunOnUiThread(() => {
					if (!String.IsNullOrWhiteSpace(detailedPlacemark.Road)) {
						SetPlacemark(detailedPlacemark, updateCurrent: true);
						ChangePlacemarkAvailable(true);
					} else {
						OnPlaceDetailsFails();
					}
				});
			}, () => {
				// No UI posting is needed here, because the fallback only starts a geocode whose
				// callbacks post themselves.
				OnPlaceDetailsFails();
			});
		}

		/// <summary>
		/// Id of the latest place-details request. Set to null when the map is moved by hand, so
		/// any reply still in flight is ignored.
		/// </summary>
		private Int32? AddressDetailsLastSentRequestId;
		/// <summary>
		/// A placemark without a PlaceId, such as one built by GeocodePosition, goes straight to
		/// onError. A reply is forwarded only if its id equals the latest request id.
		/// </summary>
		private void GetAddressDetails(Placemark placemark, Action<Placemark> onSuccess, Action onError)
		{
			if (placemark == null || String.IsNullOrWhiteSpace(placemark.PlaceId)) {
				onError?.Invoke();
				return;
			}
			var restRequest = GoogleAPI.PlaceDetails(placemark.PlaceId, (requestId, detailedPlacemark) => {
				if (requestId == AddressDetailsLastSentRequestId) {
					onSuccess?.Invoke(detailedPlacemark);
				}
			}, (requestId, statusCode) => {
				if (requestId == AddressDetailsLastSentRequestId) {
					onError?.Invoke();
				}
			});
			AddressDetailsLastSentRequestId = restRequest?.Id;
		}
	}
}
