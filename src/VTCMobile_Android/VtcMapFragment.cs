/*
 * Wraps a Google Maps fragment to show a trip: start and end markers, a route decoded from an
 * encoded polyline, the driver's position and the user's location. Init requests the map
 * asynchronously; until OnMapReady runs, actions passed to WhenReady are queued and then replayed
 * in order. Every camera move made here goes through UpdateCamera, which defers moves while the
 * view has no size and remembers the last applied move as a lock point to re-apply after padding
 * changes. A visibility lock records which elements the camera should keep framed and re-fits them
 * whenever markers or the route change, until the user moves the map by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;

using VTCMobile_Core;

namespace VTCMobile_Android
{
    /// <summary>
    /// The fragment is its own map-ready callback, so GetMapAsync delivers the map to OnMapReady
    /// below.
    /// </summary>
    public class VtcMapFragment : MapFragment, IOnMapReadyCallback
    {
        #region Initialization

        /// <summary>
        /// Must be called for OnMapReady ever to run; until then GoogleMap stays null and most
        /// methods return early.
        /// </summary>
        public void Init()
        {
            GetMapAsync(this);
        }

        /// <summary>
        /// Called when the current map is finished loading by the system.
        /// Either triggered at the first time configuration when the view is initialized,
        /// or every time we get back focus on this component as the map was unloaded while
        /// this component was removed from the focus.
        /// </summary>
        /// <param name="googleMap">Google map.</param>
        public void OnMapReady(GoogleMap googleMap)
        {
            // The map is stored before ConfigureMap, which needs it. Queued commands run before
            // MapIsReady is set, so a WhenReady call made from inside one of them is queued too
            // and still run by the same loop, since the loop re-reads the queue count on each
            // pass.
            GoogleMap = googleMap;

            ConfigureMap();

            // Some commands may have been queued prior to the fragment activity creation.
            // We are now ready to process them and run them.
            DequeueCommands();

            // Confirms the map is ready
            MapIsReady = true;
        }

        /// <summary>
        /// Gates WhenReady: while false, actions are queued instead of run.
        /// </summary>
        bool MapIsReady = false;
        /// <summary>
        /// Null until OnMapReady; methods called directly rather than through WhenReady before then
        /// return without effect and are not replayed.
        /// </summary>
        GoogleMap GoogleMap = null;

        void ConfigureMap()
        {
            if (GoogleMap == null) { return; }

            // Turns on the device location layer but hides its own recenter button.
            GoogleMap.MyLocationEnabled = true;
            GoogleMap.UiSettings.MyLocationButtonEnabled = false;

            // Camera changes drive the replay of deferred moves and the detection of user moves;
            // marker clicks are turned into the trip start and end events.
            GoogleMap.CameraChange += (sender, e) => OnCameraChange();
            GoogleMap.MarkerClick += (sender, e) => OnMarkerClicked(e?.Marker);

            InitCamera();
        }

        /// <summary>
        /// Jumps without animation to the given point at zoom 6, then tries to frame everything; if
        /// no element exists yet MakeElementsVisible returns early and this first view stays.
        /// </summary>
        void InitCamera()
        {
            FocusOnPosition(48.856578, 2.351828, 6, false); // Paris
            MakeEverythingVisible(false);
        }

        #endregion

        #region Execution

        /// <summary>
        /// Runs the action right away if the map is ready, otherwise queues it
        /// until the map is ready.
        /// </summary>
        /// <param name="action">Action.</param>
        public void WhenReady(Action action)
        {
            // A null action goes to EnqueueCommand, which drops it, so null is ignored whether or
            // not the map is ready.
            if (MapIsReady && action != null)
            {
                action();
            }
            else
            {
                EnqueueCommand(action);
            }
        }

        void EnqueueCommand(Action cmd)
        {
            if (cmd == null) { return; }

            QueuedCommands.Enqueue(cmd);
        }

        /// <summary>
        /// Runs queued actions first in, first out, skipping null entries, until the queue is
        /// empty.
        /// </summary>
        void DequeueCommands()
        {
            while (QueuedCommands.Count > 0)
            {
                Action cmd = QueuedCommands.Dequeue();
                if (cmd == null) { continue; }

                cmd();
            }
        }

        Queue<Action> QueuedCommands = new Queue<Action>();

        #endregion

        #region Trip display

        /// <summary>
        /// Display the origin (start) or destination (end) of the current trip
        /// with a customized marker.
        /// </summary>
        /// <param name="endPoint">The type of end point we are showing: start or end.</param>
        /// <param name="latitude">Latitude.</param>
        /// <param name="longitude">Longitude.</param>
        public void ShowTripEndPoint(TripEndPoint endPoint,
                                     double? latitude,
                                     double? longitude)
        {
            // Missing map or coordinates change nothing, and an existing marker stays where it
            // was.
            if (GoogleMap == null) { return; }
            if (latitude == null || longitude == null) { return; }

            // Moving an existing marker returns before MapElementsChanged, so the camera is
            // re-fitted only when a marker is created, not when it moves.
            if (endPoint == TripEndPoint.Start && TripStartMarker != null)
            {
                // Just move the marker
                TripStartMarker.Position = new LatLng(latitude.Value, longitude.Value);
                return;
            }
            if (endPoint == TripEndPoint.End && TripEndMarker != null)
            {
                // Just move the marker
                TripEndMarker.Position = new LatLng(latitude.Value, longitude.Value);
                return;
            }

            // Marker creation

            MarkerOptions markerOptions = new MarkerOptions();
            if (endPoint == TripEndPoint.Start)
            {
                markerOptions.SetTitle(GetString(Resource.String.MarkerTripStart));
                markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.customer_address));
            }
            else if (endPoint == TripEndPoint.End)
            {
                markerOptions.SetTitle(GetString(Resource.String.MarkerTripEnd));
                markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.customer_destination));
            }
            // Anchor fractions of the icon: horizontally centred and 90% down, so a point near the
            // icon's bottom sits on the coordinate.
            markerOptions.Anchor(0.5f, 0.9f);
            markerOptions.SetPosition(new LatLng(latitude.Value, longitude.Value));

            // Adding marker
            Android.Gms.Maps.Model.Marker newMarker = GoogleMap.AddMarker(markerOptions);
            // The marker is kept so later calls move it instead of adding a second one, and so
            // OnMarkerClicked can match it by Id.
            if (endPoint == TripEndPoint.Start)
            {
                TripStartMarker = newMarker;
            }
            else if (endPoint == TripEndPoint.End)
            {
                TripEndMarker = newMarker;
            }

            // Adjust camera
            MapElementsChanged();
        }

        /// <summary>
        /// Show the position of the driver currently executing the current trip
        /// with a customized marker.
        /// </summary>
        /// <param name="latitude">Latitude.</param>
        /// <param name="longitude">Longitude.</param>
        public void ShowDriverPosition(double? latitude, double? longitude)
        {
            // Same create-once, move-afterwards pattern as the trip end points; only creation
            // re-fits the camera.
            if (GoogleMap == null) { return; }
            if (latitude == null || longitude == null) { return; }

            // Move marker instead of re-adding it if it has already been added once
            if (DriverPositionMarker != null)
            {
                DriverPositionMarker.Position = new LatLng(latitude.Value, longitude.Value);
                return;
            }

            // Instance a marker
            MarkerOptions markerOptions = new MarkerOptions();
            markerOptions.SetTitle(GetString(Resource.String.MarkerDriverPositionTitle));
            markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.montrer_trackorderview_vtcicon));
            // Centred anchor, so the middle of the vehicle icon sits on the driver's coordinate.
            markerOptions.Anchor(0.5f, 0.5f);
            markerOptions.SetPosition(new LatLng(latitude.Value, longitude.Value));

            // Add the marker
            Android.Gms.Maps.Model.Marker newMarker = GoogleMap.AddMarker(markerOptions);
            DriverPositionMarker = newMarker;

            // Adjust camera
            MapElementsChanged();
        }

        /// <summary>
        /// Hides the driver position marker.
        /// </summary>
        public void HideDriverPosition()
        {
            // Remove driver marker
            if (DriverPositionMarker != null)
            {
                // Clearing the reference makes the next ShowDriverPosition create a new marker and
                // re-fit the camera; nothing is re-fitted when there was no marker to remove.
                DriverPositionMarker.Remove();
                DriverPositionMarker = null;

                // Adjust camera
                MapElementsChanged();
            }
        }

        /// <summary>
        /// The old polyline is removed before decoding, so an empty or undecodable geometry leaves
        /// no route line drawn. The same points build both the line and its bounding box, which
        /// MakeElementsVisible later uses to frame the route.
        /// </summary>
        public void ShowTripRoute(string geometry)
        {
            if (GoogleMap == null) { return; }

            if (TripRoutePolyline != null)
            {
                TripRoutePolyline.Remove();
            }

            List<LatLng> routePositions = DecodeEncodedPolyline(geometry);
            if (routePositions == null || routePositions.Count == 0) { return; }

            PolylineOptions polylineOptions = new PolylineOptions();
            LatLngBounds.Builder boundsBuilder = new LatLngBounds.Builder();
            foreach (LatLng position in routePositions)
            {
                polylineOptions.Add(position);
                boundsBuilder.Include(position);
            }

            TripRoutePolyline = GoogleMap.AddPolyline(polylineOptions);
            // Line width in screen pixels.
            TripRoutePolyline.Width = 8;

            TripRouteBounds = boundsBuilder.Build();

            // Adjust camera
            MapElementsChanged();
        }

        /// <summary>
        /// Removes every item off the map.
        /// </summary>
        public void Clear()
        {
            // GoogleMap.Clear removes every drawn object; the references are still nulled so later
            // Show calls create new markers and a new line instead of moving removed ones. After
            // this, MapElementsChanged can only frame the user's location.
            if (GoogleMap == null) { return; }

            GoogleMap.Clear();

            if (TripStartMarker != null) { TripStartMarker.Remove(); }
            TripStartMarker = null;
            if (TripEndMarker != null) { TripEndMarker.Remove(); }
            TripEndMarker = null;
            if (DriverPositionMarker != null) { DriverPositionMarker.Remove(); }
            DriverPositionMarker = null;
            if (TripRoutePolyline != null) { TripRoutePolyline.Remove(); }
            TripRoutePolyline = null;

            TripRouteBounds = null;
            MapElementsChanged();
        }

        Marker TripStartMarker = null;
        Marker TripEndMarker = null;
        Marker DriverPositionMarker = null;
        Polyline TripRoutePolyline = null;

        /// <summary>
        /// Bounding box of the current route; framing uses its two corners instead of every route
        /// point.
        /// </summary>
        LatLngBounds TripRouteBounds = null;

        /// <summary>
        /// The single hook called after markers or the route change, so the camera follows the
        /// elements held in the visibility lock.
        /// </summary>
        void MapElementsChanged()
        {
            ApplyVisibilityLock();
        }

        /// <summary>
        /// Matched by Id against the stored markers; clicks on the driver marker or any other
        /// marker raise no event.
        /// </summary>
        void OnMarkerClicked(Marker marker)
        {
            if (marker == null) { return; }

            if (TripStartMarker != null && marker.Id == TripStartMarker.Id)
            {
                TripStartMarkerClicked?.Invoke();
            }
            else if (TripEndMarker != null && marker.Id == TripEndMarker.Id)
            {
                TripEndMarkerClicked?.Invoke();
            }
        }

        public delegate void TripStartMarkerClickedEvent();
        public event TripStartMarkerClickedEvent TripStartMarkerClicked;

        public delegate void TripEndMarkerClickedEvent();
        public event TripEndMarkerClickedEvent TripEndMarkerClicked;

        /// <summary>
        /// Shows the full trip, combining the display of the start and end
        /// marker along with the trip route.
        /// </summary>
        /// <param name="order">Order.</param>
        public void ShowTrip(TripOrder order)
        {
            if (order == null) { return; }

            ShowTripEndPoint(TripEndPoint.Start, order.StartLatitude, order.StartLongitude);
            ShowTripEndPoint(TripEndPoint.End, order.EndLatitude, order.EndLongitude);
            ShowTripRoute(order.Geometry);
        }

        /// <summary>
        /// Shows the driver marker.
        /// </summary>
        /// <param name="driver">Driver.</param>
        public void ShowDriver(Driver driver)
        {
            if (driver == null) { return; }

            ShowDriverPosition(driver.PositionLatitude, driver.PositionLongitude);
        }

        /// <summary>
        /// Hides the driver marker.
        /// </summary>
        public void HideDriver()
        {
            HideDriverPosition();
        }

        #endregion

        #region Center & Zoom

        public delegate void CenterChangedEvent();
        public event CenterChangedEvent CenterChanged;

        /// <summary>
        /// Only the latest deferred move is kept: a second move deferred before layout replaces the
        /// first.
        /// </summary>
        CameraUpdate PendingCameraUpdate = null;
        bool PendingCameraUpdateAnimate = false;

        /// <summary>
        /// Set after each move made here so the camera change it causes is not taken as a user
        /// move.
        /// </summary>
        bool CameraUpdatedProgrammatically = false;

        /// <summary>
        /// Example: before layout the view's Width is 0, so the move is stored and the method
        /// returns without setting the lock point or the flag. If View is null, both comparisons
        /// are false and the move goes ahead.
        /// </summary>
        void UpdateCamera(CameraUpdate cameraUpdate, bool animate = true)
        {
            if (GoogleMap == null) { return; }
            if (cameraUpdate == null) { return; }

            // Most of the things we can do on the map need the view dimensions to be resolved before updating,
            // as moving the camera relies on it. Some camera animation will not happen if the dimensions are not resolved.
            // Until then, save the pending update
            if (this.View?.Width <= 0 || this.View?.Height <= 0)
            {
                PendingCameraUpdate = cameraUpdate;
                PendingCameraUpdateAnimate = animate;
                return;
            }

            if (animate)
            {
                GoogleMap.AnimateCamera(cameraUpdate);
            }
            else
            {
                GoogleMap.MoveCamera(cameraUpdate);
            }

            // Save the lock point in case the view padding is updated
            SetCameraLockPoint(cameraUpdate);

            CameraUpdatedProgrammatically = true;
        }

        /// <summary>
        /// A deferred move is replayed first, once the map reports a camera change. CenterChanged
        /// is raised on every change, whether made here or by the user.
        /// </summary>
        void OnCameraChange()
        {
            if (PendingCameraUpdate != null)
            {
                CameraUpdate pendingUpdate = PendingCameraUpdate;
                bool animate = PendingCameraUpdateAnimate;
                PendingCameraUpdate = null;
                UpdateCamera(pendingUpdate, animate);
            }

            if (CameraUpdatedProgrammatically)
            {
                CameraUpdatedProgrammatically = false;
            }
            else
            {
                CameraMovedByUser();
            }

            CenterChanged?.Invoke();
        }

        /// <summary>
        /// A user move drops both the lock point and the visibility lock, so later marker updates
        /// or padding changes no longer pull the camera back.
        /// </summary>
        void CameraMovedByUser()
        {
            ClearCameraLockPoint();
            ClearVisibilityLock();
        } 

        /// <summary>
        /// Changing the padding shifts the usable area of the map; re-applying the lock point,
        /// animated, puts the last programmatic target back in that area. If the user has moved the
        /// map since, nothing moves.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
            if (GoogleMap == null) { return; }

            GoogleMap.SetPadding(left, top, right, bottom);

            // Re-apply the camera position
            ApplyCameraLockPoint();
        }

        /// <summary>
        /// Null while the map is not ready.
        /// </summary>
        public LatLng GetCenterPosition()
        {
            return GoogleMap?.CameraPosition?.Target;
        }

        /// <summary>
        /// The last camera move actually applied (deferred moves are not recorded until replayed).
        /// </summary>
        CameraUpdate CameraLockPoint = null;
        void SetCameraLockPoint(CameraUpdate cameraUpdate)
        {
            CameraLockPoint = cameraUpdate;
        }

        void ApplyCameraLockPoint()
        {
            if (CameraLockPoint != null)
            {
                UpdateCamera(CameraLockPoint);
            }
        }

        void ClearCameraLockPoint()
        {
            CameraLockPoint = null;
        }

        /// <summary>
        /// Centers the view on the specified position with the specified zoom level.
        /// </summary>
        /// <param name="latitude">Latitude.</param>
        /// <param name="longitude">Longitude.</param>
        /// <param name="zoom">Zoom.</param>
        /// <param name="animate">If set to <c>true</c> animate.</param>
        public void FocusOnPosition(double latitude, double longitude, float zoom = 16, bool animate = true)
        {
            LatLng pos = new LatLng(latitude, longitude);
            FocusOnPosition(pos, zoom, animate);
        }

        /// <summary>
        /// Centers the view on the specified position with the specified zoom level.
        /// Does not do anything if GoogleMap is null.
        /// </summary>
        /// <param name="position">Lat lng.</param>
        /// <param name="zoom">Zoom.</param>
        /// <param name="animate">If set to <c>true</c> animate.</param>
        public void FocusOnPosition(LatLng position, float zoom = 16, bool animate = true)
        {
            CameraUpdate update = CameraUpdateFactory.NewLatLngZoom(position, zoom);
            UpdateCamera(update, animate);
        }

        /// <summary>
        /// Centers the view on the specified bounds and zooms the view in so the
        /// bounds fit in the view exactly.
        /// </summary>
        /// <param name="bounds">Bounds.</param>
        /// <param name="padding">Padding in px.</param>
        /// <param name="animate">If set to <c>true</c> animate.</param>
        public void FocusOnRegion(LatLngBounds bounds, int padding = 75, bool animate = true)
        {
            // Padding is in pixels between the bounds and the edges of the map view.
            CameraUpdate update = CameraUpdateFactory.NewLatLngBounds(bounds, padding);
            UpdateCamera(update, animate);
        }

        #endregion

        #region Visibility 

        /// <summary>
        /// Names the elements that framing can include; used both for a single request and for the
        /// stored visibility lock.
        /// </summary>
        enum MapElementEnum
        {
            MyLocation = 0,
            TripStartMarker, TripEndMarker, TripRoute,
            DriverPosition
        }

        public void MakeTripRouteVisible(bool animate = true)
        {
            MakeElementsVisible(animate, new MapElementEnum[] {
                MapElementEnum.TripRoute });
        }

        public void MakeTripEndPointsVisible(bool animate = true)
        {
            MakeElementsVisible(animate, new MapElementEnum[] {
                MapElementEnum.TripStartMarker,
                MapElementEnum.TripEndMarker });
        }

        public void MakeTripVisible(bool animate = true)
        {
            MakeElementsVisible(animate, new MapElementEnum[] {
                MapElementEnum.TripRoute,
                MapElementEnum.TripStartMarker,
                MapElementEnum.TripEndMarker });
        }

        void MakeDriverVisible(bool animate = true)
        {
            MakeElementsVisible(animate, new MapElementEnum[] {
                MapElementEnum.DriverPosition });
        }

        public void MakeMyLocationVisible(bool animate = true)
        {
            MakeElementsVisible(animate, new MapElementEnum[] {
                MapElementEnum.MyLocation });
        }

        public void MakeEverythingVisible(bool animate = true)
        {
            MakeElementsVisible(animate, new MapElementEnum[] {
                MapElementEnum.TripRoute,
                MapElementEnum.TripStartMarker, MapElementEnum.TripEndMarker,
                MapElementEnum.DriverPosition,
                MapElementEnum.MyLocation
            });
        }

        void MakeElementsVisible(List<MapElementEnum> elements, bool animate = true)
        {
            if (elements == null) { return; }
            MakeElementsVisible(animate, elements.ToArray());
        }

        /// <summary>
        /// Only requested elements that exist add to the bounds; if none exist the camera and lock
        /// are left as they are. The lock stores the requested list, not only the existing
        /// elements, so an element created later joins the next re-fit. Example: asking for start,
        /// end and driver with only a start marker gives one point and a zoom 16 focus on it; once
        /// the end marker is added, MapElementsChanged frames both with 75 px padding.
        /// </summary>
        void MakeElementsVisible(bool animate = true, params MapElementEnum[] elements)
        {
            List<MapElementEnum> visibleElements = new List<MapElementEnum>(elements);

            LatLngBounds.Builder boundsBuilder = new LatLngBounds.Builder();
            List<MapElementEnum> actuallyVisibleElements = new List<MapElementEnum>();

            if (visibleElements.Contains(MapElementEnum.TripRoute) && TripRouteBounds != null)
            {
                boundsBuilder.Include(TripRouteBounds.Northeast);
                boundsBuilder.Include(TripRouteBounds.Southwest);
                actuallyVisibleElements.Add(MapElementEnum.TripRoute);
            }
            if (visibleElements.Contains(MapElementEnum.TripStartMarker))
            {
                if (TripStartMarker?.Position != null)
                {
                    boundsBuilder.Include(TripStartMarker.Position);
                    actuallyVisibleElements.Add(MapElementEnum.TripStartMarker);
                }
            }
            if (visibleElements.Contains(MapElementEnum.TripEndMarker))
            {
                if (TripEndMarker?.Position != null)
                {
                    boundsBuilder.Include(TripEndMarker.Position);
                    actuallyVisibleElements.Add(MapElementEnum.TripEndMarker);
                }
            }
            if (visibleElements.Contains(MapElementEnum.DriverPosition))
            {
                if (DriverPositionMarker?.Position != null)
                {
                    boundsBuilder.Include(DriverPositionMarker.Position);
                    actuallyVisibleElements.Add(MapElementEnum.DriverPosition);
                }
            }
            // The user location comes from the last location known to the main activity; when it
            // is null that element is skipped.
            LatLng myLocation = GetMyLocation();
            if (visibleElements.Contains(MapElementEnum.MyLocation) && myLocation != null)
            {
                boundsBuilder.Include(myLocation);
                actuallyVisibleElements.Add(MapElementEnum.MyLocation);
            }

            if (actuallyVisibleElements.Count == 0) { return; }

            LatLngBounds bounds = boundsBuilder.Build();

            // Example: only the driver marker at one coordinate gives equal northeast and
            // southwest corners, a box with no size, so the camera centres on it at zoom 16
            // instead of fitting a region.
            if (bounds.Northeast.Latitude == bounds.Southwest.Latitude &&
                bounds.Northeast.Longitude == bounds.Southwest.Longitude)
            {
                // Not really a "region", zoom 16 instead
                FocusOnPosition(bounds.Center, 16, animate);
            }
            else
            {
                FocusOnRegion(bounds, 75, animate);
            }

            // Recorded after the move so MapElementsChanged can repeat the same framing later.
            SetVisibilityLock(visibleElements, animate);
        }

        /// <summary>
        /// The lock takes the caller's list by reference, so ClearVisibilityLock empties that same
        /// list in place.
        /// </summary>
        void SetVisibilityLock(List<MapElementEnum> elements, bool animate)
        {
            if (VisibilityLock == null) { return; }

            VisibilityLock.Elements = elements;
            VisibilityLock.Animate = animate;
        }

        /// <summary>
        /// After a user move the list is empty, so MakeElementsVisible finds nothing and leaves the
        /// camera alone.
        /// </summary>
        void ApplyVisibilityLock()
        {
            if (VisibilityLock == null) { return; }

            MakeElementsVisible(VisibilityLock.Elements, VisibilityLock.Animate);
        }

        void ClearVisibilityLock()
        {
            if (VisibilityLock == null) { return; }

            VisibilityLock.Elements?.Clear();
            VisibilityLock.Animate = false;
        }

        CameraVisibilityLock VisibilityLock = new CameraVisibilityLock();

        /// <summary>
        /// Holds the elements and the animation choice to reuse when the framing is repeated.
        /// </summary>
        class CameraVisibilityLock
        {
            public List<MapElementEnum> Elements = new List<MapElementEnum>();
            public bool Animate = false;
        }

        #endregion

        #region Coordinates calculation

        LatLng GetMyLocation()
        {
            VtcLocation myLocation = MainActivity.Instance.GetLastUserLocation();
            if (myLocation == null) { return null; }

            return new LatLng(myLocation.Latitude, myLocation.Longitude);
        }

        /// <summary>
        /// Decodes Google's Encoded Polyline Algorithm Format: each coordinate is a signed delta in
        /// units of 1e-5 degrees, split into 5-bit chunks offset by 63 with bit 0x20 marking
        /// continuation. Subtracting 64 and starting result at 1 lets the continuation bits cancel
        /// out as carries. Example: a last chunk of 10 gives b = 9, the loop stops because 9 &lt;
        /// 31, and result = 1 + 9 = 10. An empty or whitespace string gives an empty list.
        /// </summary>
        List<LatLng> DecodeEncodedPolyline(string encodedPath)
        {
            List<LatLng> positions = new List<LatLng>();

            if (string.IsNullOrWhiteSpace(encodedPath))
            {
                return positions;
            }

            try
            {
                int len = encodedPath.Length;

                int index = 0;
                int lat = 0;
                int lng = 0;

                while (index < len)
                {
                    int result = 1;
                    int shift = 0;

                    int b;
                    do
                    {
                        b = encodedPath[index++] - 63 - 1;
                        result += b << shift;
                        shift += 5;
                    } while (b >= 0x1f);

                    // Low bit set means negative: result 10 adds 10 >> 1 = 5, while result 11 adds
                    // ~5 = -6.
                    lat += (result & 1) != 0 ? ~(result >> 1) : result >> 1;

                    result = 1;
                    shift = 0;

                    do
                    {
                        b = encodedPath[index++] - 63 - 1;
                        result += b << shift;
                        shift += 5;
                    } while (b >= 0x1f);

                    lng += (result & 1) != 0 ? ~(result >> 1) : result >> 1;

                    // lat and lng are running sums of the deltas, so each point is absolute once
                    // scaled by 1e-5.
                    positions.Add(new LatLng(lat * 1e-5, lng * 1e-5));
                }
            }
            catch (IndexOutOfRangeException e)
            {
                // A truncated string runs the index past the end in the middle of a value; the
                // points completed so far are returned and the partial one is dropped.
                System.Console.WriteLine("VtcMapFragment.DecodeEncodedPolyline ERROR : " + e.Message);
            }

            return positions;
        }

        #endregion
    }
}
