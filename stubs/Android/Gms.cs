// Stand-in for Google Play services (Maps, Location, Common, Analytics) and Android.Locations: a map that keeps its markers, polylines and camera, and positions set on the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.Locations
{
	public class Location : Java.Lang.Object
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public string Provider { get; private set; }

		public Location(string provider)
		{
			Provider = provider;
		}
	}

	public class Address : Java.Lang.Object
	{
		public string SubThoroughfare { get; set; }
		public string Thoroughfare { get; set; }
		public string PostalCode { get; set; }
		public string Locality { get; set; }
		public string CountryName { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	/// <summary>
	/// Reverse geocoding without a geocoding service: the address is the position itself,
	/// written as its coordinates.
	/// </summary>
	public class Geocoder : Java.Lang.Object
	{
		public Geocoder(Context context)
		{
		}

		/// <summary>
		/// maxResults is ignored, and exactly one address comes back, with no locality, postal code
		/// or country, whereas Android's Geocoder can return none or several.
		/// </summary>
		public Task<IList<Address>> GetFromLocationAsync(double latitude, double longitude, int maxResults)
		{
			IList<Address> addresses = new List<Address>
			{
				new Address
				{
					Latitude = latitude,
					Longitude = longitude,
					Thoroughfare = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F5}, {1:F5}", latitude, longitude)
				}
			};
			return Task.FromResult(addresses);
		}
	}
}

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		public const int Success = 0;
		public const int ServiceMissing = 1;
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		public int IsGooglePlayServicesAvailable(Context context)
		{
			// This always returns Success here, whereas Play services reports a missing, disabled
			// or outdated install.
			return ConnectionResult.Success;
		}

		public bool IsUserResolvableError(int errorCode)
		{
			return errorCode != ConnectionResult.Success;
		}

		public Android.App.Dialog GetErrorDialog(Android.App.Activity activity, int errorCode, int requestCode)
		{
			// This always returns null here, whereas Play services gives a dialog for a resolvable
			// error code.
			return null;
		}
	}
}

namespace Android.Gms.Common.Apis
{
	public class Api : Java.Lang.Object
	{
	}

	/// <summary>
	/// Connects at once (Play services are there): OnConnected is posted to the UI thread.
	/// </summary>
	public class GoogleApiClient : Java.Lang.Object
	{
		public interface IConnectionCallbacks
		{
			void OnConnected(Bundle connectionHint);
			void OnConnectionSuspended(int cause);
		}

		public interface IOnConnectionFailedListener
		{
			void OnConnectionFailed(Android.Gms.Common.ConnectionResult result);
		}

		readonly List<IConnectionCallbacks> callbacks = new List<IConnectionCallbacks>();

		public bool IsConnected { get; private set; }

		public void Connect()
		{
			// The connection never fails here, because failure listeners are neither kept nor
			// called, and each distinct callback gets OnConnected once per Connect.
			UiThread.Post(() =>
			{
				IsConnected = true;
				foreach (var callback in callbacks.Distinct().ToList())
					callback.OnConnected(null);
			});
		}

		public void Disconnect()
		{
			IsConnected = false;
		}

		public class Builder : Java.Lang.Object
		{
			readonly GoogleApiClient client = new GoogleApiClient();

			public Builder(Context context)
			{
			}

			public Builder(Context context, IConnectionCallbacks connectedListener, IOnConnectionFailedListener connectionFailedListener)
			{
				client.callbacks.Add(connectedListener);
			}

			public Builder AddConnectionCallbacks(IConnectionCallbacks listener)
			{
				client.callbacks.Add(listener);
				return this;
			}

			public Builder AddOnConnectionFailedListener(IOnConnectionFailedListener listener)
			{
				return this;
			}

			public Builder AddApi(Api api)
			{
				return this;
			}

			public GoogleApiClient Build()
			{
				return client;
			}
		}
	}
}

namespace Android.Gms.Location
{
	public interface ILocationListener
	{
		void OnLocationChanged(Android.Locations.Location location);
	}

	public class LocationRequest : Java.Lang.Object
	{
		public const int PriorityHighAccuracy = 100;

		public long Interval { get; private set; }
		public long FastestInterval { get; private set; }
		public int Priority { get; private set; }

		public LocationRequest SetInterval(long millis) { Interval = millis; return this; }
		public LocationRequest SetFastestInterval(long millis) { FastestInterval = millis; return this; }
		public LocationRequest SetPriority(int priority) { Priority = priority; return this; }
	}

	/// <summary>
	/// The fused location provider: the position set on the device, handed to each listener
	/// when it changes.
	/// </summary>
	public class FusedLocationProviderApi : Java.Lang.Object
	{
		readonly List<ILocationListener> listeners = new List<ILocationListener>();

		internal FusedLocationProviderApi()
		{
			DeviceState.LocationChanged += () =>
			{
				var location = Current();
				foreach (var listener in listeners.ToList())
					UiThread.Post(() => listener.OnLocationChanged(location));
			};
		}

		static Android.Locations.Location Current()
		{
			if (DeviceState.Latitude == null || DeviceState.Longitude == null)
				return null;
			return new Android.Locations.Location("fused") { Latitude = DeviceState.Latitude.Value, Longitude = DeviceState.Longitude.Value };
		}

		/// <summary>
		/// The client need not be connected here, unlike in Play services, which throws when it is
		/// not, and null comes back until a position is set on the device.
		/// </summary>
		public Android.Locations.Location GetLastLocation(Android.Gms.Common.Apis.GoogleApiClient client)
		{
			return Current();
		}

		/// <summary>
		/// The request's interval and priority are ignored, so a listener hears only when the
		/// device position changes, whereas Play services delivers updates at the requested
		/// interval.
		/// </summary>
		public void RequestLocationUpdates(Android.Gms.Common.Apis.GoogleApiClient client, LocationRequest request, ILocationListener listener)
		{
			if (!listeners.Contains(listener))
				listeners.Add(listener);
		}

		public void RemoveLocationUpdates(Android.Gms.Common.Apis.GoogleApiClient client, ILocationListener listener)
		{
			listeners.Remove(listener);
		}
	}

	public static class LocationServices
	{
		public static Android.Gms.Common.Apis.Api API { get; } = new Android.Gms.Common.Apis.Api();
		public static FusedLocationProviderApi FusedLocationApi { get; } = new FusedLocationProviderApi();
	}
}

namespace Android.Gms.Analytics
{
	public class GoogleAnalytics : Java.Lang.Object
	{
		/// <summary>
		/// This returns a new instance on each call, whereas Android hands back one shared
		/// instance.
		/// </summary>
		public static GoogleAnalytics GetInstance(Context context)
		{
			return new GoogleAnalytics();
		}

		public Tracker NewTracker(string trackingId)
		{
			return new Tracker();
		}
	}

	/// <summary>
	/// An analytics tracker that sends nothing anywhere (no analytics service here).
	/// </summary>
	public class Tracker : Java.Lang.Object
	{
		public string ScreenName { get; private set; }

		public void SetScreenName(string screenName)
		{
			ScreenName = screenName;
		}

		public void Send(IDictionary<string, string> hit)
		{
		}
	}

	public static class HitBuilders
	{
		public class ScreenViewBuilder : Java.Lang.Object
		{
			public IDictionary<string, string> Build()
			{
				return new Dictionary<string, string> { { "&t", "screenview" } };
			}
		}
	}
}

namespace Android.Gms.Maps
{
	using Android.Gms.Maps.Model;

	public interface IOnMapReadyCallback
	{
		void OnMapReady(GoogleMap googleMap);
	}

	/// <summary>
	/// The map fragment: no tiles, a view that holds the map, and a GoogleMap handed over when
	/// it is ready.
	/// </summary>
	public class MapFragment : Android.App.Fragment
	{
		GoogleMap map;

		public GoogleMap Map
		{
			get { return map; }
		}

		public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			map = map ?? new GoogleMap();
			return new MapView(Activity, map);
		}

		public void GetMapAsync(IOnMapReadyCallback callback)
		{
			map = map ?? new GoogleMap();
			UiThread.Post(() => callback.OnMapReady(map));
		}
	}

	public class MapView : Android.Widget.FrameLayout
	{
		public GoogleMap Map { get; private set; }

		internal MapView(Context context, GoogleMap map) : base(context)
		{
			Map = map;
		}
	}

	public class UiSettings : Java.Lang.Object
	{
		public bool MyLocationButtonEnabled { get; set; } = true;
		public bool ZoomControlsEnabled { get; set; }
		public bool RotateGesturesEnabled { get; set; } = true;
	}

	public class CameraUpdate : Java.Lang.Object
	{
		internal LatLng Target;
		internal float? Zoom;
		internal LatLngBounds Bounds;
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom)
		{
			return new CameraUpdate { Target = latLng, Zoom = zoom };
		}

		public static CameraUpdate NewLatLng(LatLng latLng)
		{
			return new CameraUpdate { Target = latLng };
		}

		/// <summary>
		/// padding is ignored, unlike in the Maps API, which keeps that margin around the bounds,
		/// and the zoom comes later from FittingZoom in MoveCamera.
		/// </summary>
		public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding)
		{
			return new CameraUpdate { Bounds = bounds, Target = bounds.Center };
		}
	}

	public class GoogleMap : Java.Lang.Object
	{
		public class CameraChangeEventArgs : EventArgs
		{
			public CameraPosition Position { get; private set; }

			public CameraChangeEventArgs(CameraPosition position)
			{
				Position = position;
			}
		}

		public class MarkerClickEventArgs : EventArgs
		{
			public Marker Marker { get; private set; }
			public bool Handled { get; set; }

			public MarkerClickEventArgs(bool handled, Marker marker)
			{
				Handled = handled;
				Marker = marker;
			}
		}

		readonly List<Marker> markers = new List<Marker>();
		readonly List<Polyline> polylines = new List<Polyline>();
		int nextId;

		public event EventHandler<CameraChangeEventArgs> CameraChange;
		public event EventHandler<MarkerClickEventArgs> MarkerClick;

		public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2);
		public bool MyLocationEnabled { get; set; }
		public UiSettings UiSettings { get; } = new UiSettings();

		public IList<Marker> Markers
		{
			get { return markers.Where(m => !m.Removed).ToList(); }
		}

		public IList<Polyline> Polylines
		{
			get { return polylines.Where(p => !p.Removed).ToList(); }
		}

		public Marker AddMarker(MarkerOptions options)
		{
			var marker = new Marker("m" + nextId++, options);
			markers.Add(marker);
			return marker;
		}

		public Polyline AddPolyline(PolylineOptions options)
		{
			var polyline = new Polyline("pl" + nextId++, options.Points);
			polylines.Add(polyline);
			return polyline;
		}

		public void Clear()
		{
			foreach (var marker in markers)
				marker.Remove();
			foreach (var polyline in polylines)
				polyline.Remove();
			markers.Clear();
			polylines.Clear();
		}

		/// <summary>
		/// This is empty here, whereas in the Maps API padding moves the controls and the camera's
		/// centre.
		/// </summary>
		public void SetPadding(int left, int top, int right, int bottom)
		{
		}

		public void MoveCamera(CameraUpdate update)
		{
			CameraPosition = new CameraPosition(update.Target, update.Zoom ?? (update.Bounds != null ? update.Bounds.FittingZoom() : CameraPosition.Zoom));
			UiThread.Post(() => CameraChange?.Invoke(this, new CameraChangeEventArgs(CameraPosition)));
		}

		/// <summary>
		/// The camera jumps at once, as in MoveCamera, whereas the Maps API animates the move over
		/// time.
		/// </summary>
		public void AnimateCamera(CameraUpdate update)
		{
			MoveCamera(update);
		}

		/// <summary>
		/// The person drags the map until its centre is at the given point.
		/// </summary>
		public void DragTo(LatLng target)
		{
			MoveCamera(CameraUpdateFactory.NewLatLng(target));
		}

		/// <summary>
		/// The person taps a marker.
		/// </summary>
		public void ClickMarker(Marker marker)
		{
			MarkerClick?.Invoke(this, new MarkerClickEventArgs(false, marker));
		}
	}
}

namespace Android.Gms.Maps.Model
{
	public class LatLng : Java.Lang.Object
	{
		public double Latitude { get; private set; }
		public double Longitude { get; private set; }

		/// <summary>
		/// Values are kept as given, unlike in the Maps API, which clamps latitude to -90..90 and
		/// wraps longitude.
		/// </summary>
		public LatLng(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F5},{1:F5})", Latitude, Longitude);
		}
	}

	public class LatLngBounds : Java.Lang.Object
	{
		public LatLng Northeast { get; private set; }
		public LatLng Southwest { get; private set; }

		public LatLngBounds(LatLng southwest, LatLng northeast)
		{
			Southwest = southwest;
			Northeast = northeast;
		}

		public LatLng Center
		{
			get { return new LatLng((Northeast.Latitude + Southwest.Latitude) / 2, (Northeast.Longitude + Southwest.Longitude) / 2); }
		}

		/// <summary>
		/// The zoom at which the bounds fill a phone screen's width.
		/// </summary>
		internal float FittingZoom()
		{
			double span = Math.Max(Northeast.Latitude - Southwest.Latitude, Northeast.Longitude - Southwest.Longitude);
			// The Maps API works the zoom out from the view's size, whereas here it comes from the
			// span alone: a span of 0.1 degrees gives log2(3600), about 11.8, and a single point
			// gives 16.
			return span <= 0 ? 16f : (float)Math.Max(2, Math.Min(16, Math.Log(360 / span, 2)));
		}

		public class Builder : Java.Lang.Object
		{
			readonly List<LatLng> points = new List<LatLng>();

			public Builder Include(LatLng point)
			{
				points.Add(point);
				return this;
			}

			public LatLngBounds Build()
			{
				if (points.Count == 0)
					throw new InvalidOperationException("no included points");
				return new LatLngBounds(
					new LatLng(points.Min(p => p.Latitude), points.Min(p => p.Longitude)),
					new LatLng(points.Max(p => p.Latitude), points.Max(p => p.Longitude)));
			}
		}
	}

	public class CameraPosition : Java.Lang.Object
	{
		public LatLng Target { get; private set; }
		public float Zoom { get; private set; }

		public CameraPosition(LatLng target, float zoom)
		{
			Target = target;
			Zoom = zoom;
		}
	}

	public class BitmapDescriptor : Java.Lang.Object
	{
		public int ResourceId { get; internal set; }
	}

	public static class BitmapDescriptorFactory
	{
		public static BitmapDescriptor FromResource(int resourceId)
		{
			return new BitmapDescriptor { ResourceId = resourceId };
		}
	}

	public class MarkerOptions : Java.Lang.Object
	{
		internal LatLng PositionValue;
		internal string TitleValue;
		internal BitmapDescriptor IconValue;

		public MarkerOptions SetPosition(LatLng position) { PositionValue = position; return this; }
		public MarkerOptions SetTitle(string title) { TitleValue = title; return this; }
		public MarkerOptions SetIcon(BitmapDescriptor icon) { IconValue = icon; return this; }
		public MarkerOptions Anchor(float u, float v) { return this; }
	}

	public class Marker : Java.Lang.Object
	{
		internal bool Removed;

		public string Id { get; private set; }
		public LatLng Position { get; set; }
		public string Title { get; set; }

		internal Marker(string id, MarkerOptions options)
		{
			Id = id;
			Position = options.PositionValue;
			Title = options.TitleValue;
		}

		public void Remove()
		{
			Removed = true;
		}
	}

	public class PolylineOptions : Java.Lang.Object
	{
		internal readonly List<LatLng> Points = new List<LatLng>();

		public PolylineOptions Add(LatLng point)
		{
			Points.Add(point);
			return this;
		}
	}

	public class Polyline : Java.Lang.Object
	{
		internal bool Removed;

		public string Id { get; private set; }
		public IList<LatLng> Points { get; private set; }
		public float Width { get; set; } = 10;

		internal Polyline(string id, IList<LatLng> points)
		{
			Id = id;
			Points = points;
		}

		public void Remove()
		{
			Removed = true;
		}
	}
}
