/*
 * Holds the session's profiles, trip orders and company settings in static memory, persists them
 * through LocalStorage and keeps them in step with the server through VtcAPI. The role that
 * SessionManager reports (traveler or driver) is read on each call and decides which set of
 * containers is read, rebuilt, written and announced. A refresh runs UpdateGeneral, which posts
 * queued validations; Init wires the queue's completion to StartUpdateGeneral. That method builds
 * a request from the local orders, and ProcessUpdateResponse merges the reply into profiles and
 * orders, reclassifies the orders, deletes unassigned reservations, writes storage and raises the
 * change events. Init must run before anything that checks Reachability, and the role must be
 * known before orders are loaded or classified.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace VTCMobile_Core
{
	public static class DataManager
	{
		/// <summary>
		/// Subscribers receive the report that ProcessUpdateResponse built for the latest update
		/// request; replies to older requests are dropped before this is raised.
		/// </summary>
		public delegate void UpdateCompleteEvent (UpdateReport updateReport);
		public static event UpdateCompleteEvent UpdateGeneralComplete;
		/// <summary>
		/// Raised when StartUpdateGeneral finds no connection, when the latest update request
		/// fails, and when the reachability handler sees the connection drop.
		/// </summary>
		public delegate void UpdateFailedEvent ();
		public static event UpdateFailedEvent UpdateGeneralFailed;
		public delegate void TravelerProfileChangedEvent ();
		public static event TravelerProfileChangedEvent TravelerProfileChanged;
		public delegate void DriverProfileChangedEvent ();
		public static event DriverProfileChangedEvent DriverProfileChanged;
		/// <summary>
		/// Set to true when an update starts for the matching role and cleared by either callback
		/// of that request, so a UI can show a loading state for the profile.
		/// </summary>
		public static bool TravelerProfileIsLoading;
		public static bool DriverProfileIsLoading;
		public delegate void TravelerRunningOrderChangedEvent ();
		public static event TravelerRunningOrderChangedEvent TravelerRunningOrderChanged;
		public delegate void TravelerPassedOrdersChangedEvent ();
		public static event TravelerPassedOrdersChangedEvent TravelerPassedOrdersChanged;
		public delegate void TravelerUpcomingReservationsChangedEvent ();
		public static event TravelerUpcomingReservationsChangedEvent TravelerUpcomingReservationsChanged;
		public delegate void DriverRunningOrNextOrderChangedEvent ();
		public static event DriverRunningOrNextOrderChangedEvent DriverRunningOrNextOrderChanged;
		public delegate void DriverPassedOrdersChangedEvent ();
		public static event DriverPassedOrdersChangedEvent DriverPassedOrdersChanged;
		public delegate void DriverUpcomingReservationsChangedEvent ();
		public static event DriverUpcomingReservationsChangedEvent DriverUpcomingReservationsChanged;
		public delegate void OrdersChangedEvent ();
		/// <summary>
		/// Raised through OnOrdersChanged after the order containers have been rebuilt, whatever
		/// the role.
		/// </summary>
		public static event OrdersChangedEvent OrdersChanged;


		/// <summary>
		/// Assigned in Init; the picture fetches, StartUpdateGeneral and the reachability handlers
		/// call it, so Init has to run before any of them.
		/// </summary>
		static IReachability Reachability;
		/// <summary>
		/// Id of the latest update request, starting at 1; callbacks compare against it so that
		/// only the newest request changes state.
		/// </summary>
		static int? VtcApiUpdateUID = null;
		/// <summary>
		/// Cleared by either callback of the latest request or by OnInternetConnectionLost; a
		/// dropped stale reply leaves it untouched.
		/// </summary>
		public static bool UpdateInProgress = false;


		static TransporteurParameters _transporteurParameters;
		public static TransporteurParameters TransporteurParameters
		{
			get { return _transporteurParameters; }
			// Raises the event only when the assigned value differs under the != operator, so
			// assigning the same instance again notifies nobody; handlers receive a null sender
			// and null args.
			set {
				if (value != _transporteurParameters)
				{
					Console.WriteLine ("DataManager.TransporteurParameters changed");
					_transporteurParameters = value;
					if (TransporteurParametersChanged != null) {
						TransporteurParametersChanged (null, null);
					}
				}
			}
		}
		public static event EventHandler TransporteurParametersChanged;

		static MessageParameters _messageParameters;
		public static MessageParameters MessageParameters
		{
			get { return _messageParameters; }
			// Same pattern as TransporteurParameters: the event fires only on a change, with a
			// null sender and null args.
			set {
				if (value != _messageParameters)
				{
					Console.WriteLine ("DataManager.MessageParameters changed");
					_messageParameters = value;
					if (MessageParametersChanged != null) {
						MessageParametersChanged (null, null);
					}
				}
			}
		}
		public static event EventHandler MessageParametersChanged;


		/// <summary>
		/// These company values are set outside this class; ClearAll resets TCompanyName and
		/// TCompanyLogo and leaves the other TCompany values as they are.
		/// </summary>
		public static string TCompanyName { get; set; }

		public static byte[] TCompanyLogo { get; set; }

		public static bool TCompanyRequiresCreditCard { get; set; }

		public static bool TCompanyAcceptsRealTimeOrders { get; set; }

		public static TimeSpan? TCompanyDelayMinimumReservation { get; set; }

		public static int TCompanyTimeZoneOffset { get; set; }

		public static List<string> TCompanyRoutingAvoid { get; set; }

		public static List<PlaceType> PlaceTypes { get; set; }

		public static List<Place> Places { get; set; }

		public static Driver Driver { get; set; }

		public static Traveler Traveler { get; set; }

		/// <summary>
		/// The four order lists are replaced with new instances whenever SetLocalOrders runs, so a
		/// caller holding an earlier list reference will not see later changes.
		/// </summary>
		public static List<TripOrder> TravelerUpcomingReservations { get; set; }

		public static List<TripOrder> DriverUpcomingReservations { get; set; }

		public static List<TripOrder> TravelerPassedOrders { get; set; }

		public static List<TripOrder> DriverPassedOrders { get; set; }

		/// <summary>
		/// Running and next orders are picked out of the order set by SetLocalOrders;
		/// OrderHasChanged and UpdateOrders compare against them by reference.
		/// </summary>
		public static TripOrder TravelerRunningOrder { get; set; }

		public static TripOrder DriverRunningOrder { get; set; }

		public static TripOrder DriverNextOrder { get; set; }

		public static List<TravelerAddress> TravelerAddresses { get; set; }

		/// <summary>
		/// Routes to the traveler or driver reservation list according to the session role; with
		/// neither role the getter returns null and the setter does nothing.
		/// </summary>
		static List<TripOrder> CurrentUserUpcomingReservations
		{
			get {
				if (SessionManager.IsTraveler ()) {
					return TravelerUpcomingReservations;
				} else if (SessionManager.IsDriver ()) {
					return DriverUpcomingReservations;
				}
				return null;
			}
			set {
				if (SessionManager.IsTraveler ()) {
					TravelerUpcomingReservations = value;
				} else if (SessionManager.IsDriver ()) {
					DriverUpcomingReservations = value;
				}
			}
		}

		/// <summary>
		/// Storage and the validation queue are initialised before the containers are reset, and
		/// the reachability handler is attached last, so a connection change can only trigger an
		/// update once everything exists.
		/// </summary>
		public static void Init(IReachability reachability, string localStorageBaseFolder)
		{
			Reachability = reachability;
			LocalStorage.Init (localStorageBaseFolder);
			ValidationQueue.Init (reachability);
			// Hooks the end of a queue post to StartUpdateGeneral, which is how UpdateGeneral
			// turns into a server update once queued data has been sent.
			ValidationQueue.TryPostComplete += StartUpdateGeneral;

			InitDataContainers ();

			// Removing before adding keeps a single subscription if Init is called again.
			Reachability.ReachabilityChanged -= OnInternetConnectionStatusChanged;
			Reachability.ReachabilityChanged += OnInternetConnectionStatusChanged;
		}

		/// <summary>
		/// Lists are reset to empty instances rather than null, so the loops and sorts elsewhere
		/// can run on them before any data is loaded; profiles and single orders go back to null.
		/// </summary>
		static void InitDataContainers()
		{
			Driver = null;
			Traveler = null;

			TravelerUpcomingReservations = new List<TripOrder> ();
			DriverUpcomingReservations = new List<TripOrder> ();
			TravelerPassedOrders = new List<TripOrder> ();
			DriverPassedOrders = new List<TripOrder> ();

			TravelerRunningOrder = null;
			DriverRunningOrder = null;
			DriverNextOrder = null;

			PlaceTypes = new List<PlaceType> ();
			Places = new List<Place> ();
		}

		/// <summary>
		/// SetLocalOrders splits by the current session role, so the role must be set before this
		/// runs or the stored orders are read but not placed anywhere.
		/// </summary>
		public static void LoadFromLocalStorage()
		{
			List<TripOrder> orders = ReadLocalOrders();
			SetLocalOrders (orders);

			Traveler = ReadTravelerProfile ();
			Driver = ReadDriverProfile ();

			// The three pending queues are handed back to ValidationQueue so that the next
			// UpdateGeneral can post them.
			ValidationQueue.LoadQueuedValidationsDriver (ReadQueuedValidationsDriver ());
			ValidationQueue.LoadQueuedValidationsTraveler (ReadQueuedValidationsTraveler ());
			ValidationQueue.LoadQueuedAlternativePayment (ReadQueuedPaymentRequests ());
		}

		public static Traveler ReadTravelerProfile()
		{
			return LocalStorage.FetchTraveler ();
		}

		public static Driver ReadDriverProfile()
		{
			return LocalStorage.FetchDriver ();
		}

		public static List<TripOrder> ReadLocalOrders()
		{
			return LocalStorage.FetchTripOrders ();
		}

		public static List<ValidationDriver> ReadQueuedValidationsDriver()
		{
			return LocalStorage.FetchValidationsDriver ();
		}

		public static List<ValidationTraveler> ReadQueuedValidationsTraveler()
		{
			return LocalStorage.FetchValidationsTraveler ();
		}

		public static List<AlternativePaymentRequest> ReadQueuedPaymentRequests()
		{
			return LocalStorage.FetchPaymentRequests ();
		}

		/// <summary>
		/// Writes each order in the current role's containers, de-duplicated by RemoteId, by
		/// insert-or-replace; orders removed from memory are not deleted here, which is why
		/// unassigned reservations go through DeleteOrder separately.
		/// </summary>
		public static void WriteLocalOrders()
		{
			List<TripOrder> orders = GetAllLocalOrders ();

			for (int i = 0; i < orders.Count; ++i) {
				WriteOrder (orders [i]);
			}
		}

		public static void WriteTravelerRunningOrder()
		{
			WriteOrder (TravelerRunningOrder);
		}

		/// <summary>
		/// A null running or next order is skipped inside WriteOrder, so this can run whether or
		/// not the driver has either.
		/// </summary>
		public static void WriteDriverRunningAndNextOrder()
		{
			WriteOrder (DriverRunningOrder);
			WriteOrder (DriverNextOrder);
		}

		public static void WriteTravelerProfile()
		{
			if (Traveler != null) {
				LocalStorage.InsertOrReplace (Traveler);
			}
		}

		public static void WriteDriverProfile()
		{
			if (Driver != null) {
				LocalStorage.InsertOrReplace (Driver);
			}
		}

		/// <summary>
		/// The write helpers below ignore null so callers can pass optional orders, profiles or
		/// queued items without checking.
		/// </summary>
		public static void WriteOrder(TripOrder order)
		{
			if (order != null) {
				LocalStorage.InsertOrReplace (order);
			}
		}

		public static void WriteValidationDriver(ValidationDriver validation)
		{
			if (validation != null) {
				LocalStorage.InsertOrReplace (validation);
			}
		}

		public static void WriteValidationTraveler(ValidationTraveler validation)
		{
			if (validation != null) {
				LocalStorage.InsertOrReplace (validation);
			}
		}

		public static void WriteAlternativePaymentRequest(AlternativePaymentRequest request)
		{
			if (request != null) {
				LocalStorage.InsertOrReplace (request);
			}
		}

		public static void DeleteOrder(TripOrder order)
		{
			if (order != null) {
				LocalStorage.Delete (order);
			}
		}

		public static void DeleteValidationDriver(ValidationDriver validation)
		{
			if (validation != null) {
				LocalStorage.Delete (validation);
			}
		}

		public static void DeleteValidationTraveler(ValidationTraveler validation)
		{
			if (validation != null) {
				LocalStorage.Delete (validation);
			}
		}

		public static void DeleteAlternativePaymentRequest(AlternativePaymentRequest request)
		{
			if (request != null) {
				LocalStorage.Delete (request);
			}
		}

		/// <summary>
		/// Storage is wiped before the containers are reset. Parameter objects, TravelerAddresses
		/// and the TCompany values other than name and logo keep their values.
		/// </summary>
		public static void ClearAll()
		{
			LocalStorage.DeleteEverything ();
			InitDataContainers ();
			TCompanyName = null;
			TCompanyLogo = null;
		}

		/// <summary>
		/// Skips when there is no traveler, a fetch is already running, the picture was already
		/// fetched, or there is no connection. The loading flag is set and announced before the
		/// request, so the profile is written and listeners can show progress.
		/// </summary>
		public static void FetchTravelerPicture()
		{
			Console.WriteLine ("DataManager.FetchTravelerPicture");
			Console.WriteLine ("DataManager.FetchTravelerPicture Traveler : " + Traveler);
			Console.WriteLine ("DataManager.FetchTravelerPicture Traveler?.PictureIsLoading : " + Traveler?.PictureIsLoading);
			Console.WriteLine ("DataManager.FetchTravelerPicture Traveler?.PictureHasBeenFetched : " + Traveler?.PictureHasBeenFetched);
			// PictureHasBeenFetched is compared with true, so a null value counts as not fetched
			// and allows a fetch.
			if (Traveler == null || Traveler.PictureIsLoading || Traveler.PictureHasBeenFetched == true || !Reachability.InternetConnectionIsAvailable ())
				return;

			Console.WriteLine ("DataManager.FetchTravelerPicture.VtcAPI.GetPicture");
			Traveler.PictureIsLoading = true;
			TravelerProfileHasChanged ();

			// The callbacks read the static Traveler when they run, not the instance checked
			// above. A success marks the picture fetched and keeps the old bytes when the data is
			// null.
			VtcAPI.GetPicture (
				(int requestId, byte[] data) => {
					Console.WriteLine ("DataManager.FetchTravelerPicture.VtcAPI.GetPicture result");
					Traveler.PictureIsLoading = false;
					Traveler.PictureHasBeenFetched = true;
					if (data != null) {
						Traveler.PictureData = data;
					}
					TravelerProfileHasChanged ();
				}, 
				(int requestId, HttpStatusCode? statusCode) => {
					Console.WriteLine ("DataManager.FetchTravelerPicture.VtcAPI.GetPicture ERROR : " + statusCode);
					Traveler.PictureIsLoading = false;
					// A 404 is treated as a final answer and marked as fetched, so no retry
					// follows; any other error resets the flag so the next call tries again.
					if (statusCode == HttpStatusCode.NotFound) {
						Traveler.PictureHasBeenFetched = true;
					}
					else {
						Traveler.PictureHasBeenFetched = false;
						Console.WriteLine ("DataManager.FetchTravelerPicture.VtcAPI.GetPicture ERROR : " + statusCode);
					}
					TravelerProfileHasChanged ();
				}
			);
		}

		/// <summary>
		/// Same flow as FetchTravelerPicture applied to the driver profile, announced through
		/// DriverProfileHasChanged.
		/// </summary>
		public static void FetchDriverPicture()
		{
			if (Driver == null || Driver.PictureIsLoading || Driver.PictureHasBeenFetched == true || !Reachability.InternetConnectionIsAvailable ())
				return;

			Driver.PictureIsLoading = true;
			DriverProfileHasChanged ();

			VtcAPI.GetPicture (
				(int requestId, byte[] data) => {
					Driver.PictureIsLoading = false;
					Driver.PictureHasBeenFetched = true;
					if (data != null) {
						Driver.PictureData = data;
					}
					DriverProfileHasChanged ();
				}, 
				(int requestId, HttpStatusCode? statusCode) => {
					Driver.PictureIsLoading = false;
					if (statusCode == HttpStatusCode.NotFound) {
						Driver.PictureHasBeenFetched = true;
					} else {
						Driver.PictureHasBeenFetched = false;
						Console.WriteLine ("DataManager.FetchTravelerPicture.VtcAPI.GetPicture ERROR : " + statusCode);
					}
					DriverProfileHasChanged ();
				}
			);
		}

		/// <summary>
		/// Fetches the picture of the driver attached to an order and needs that driver's RemoteId.
		/// Progress and results are announced through OrderHasChanged, which writes the order and
		/// reclassifies the containers for the current role.
		/// </summary>
		public static void FetchDriverPictureForOrder(TripOrder order)
		{
			if (order == null || order.Driver == null || order.Driver.RemoteId == null || order.Driver.PictureIsLoading || order.Driver.PictureHasBeenFetched == true || !Reachability.InternetConnectionIsAvailable ())
				return;

			order.Driver.PictureIsLoading = true;
			OrderHasChanged (order);

			// The order parameter is captured, so the callbacks update the same instance even if
			// the containers have been rebuilt in the meantime.
			VtcAPI.GetPictureForDriver (
				order.Driver.RemoteId.Value,
				(int requestId, byte[] data) => {
					order.Driver.PictureIsLoading = false;
					order.Driver.PictureHasBeenFetched = true;
					if (data != null) {
						order.Driver.PictureData = data;
					}
					OrderHasChanged (order);
				}, 
				(int requestId, HttpStatusCode? statusCode) => {
					order.Driver.PictureIsLoading = false;
					if (statusCode == HttpStatusCode.NotFound) {
						order.Driver.PictureHasBeenFetched = true;
					} else {
						order.Driver.PictureHasBeenFetched = false;
						Console.WriteLine ("DataManager.FetchDriverPictureForOrder.VtcAPI.GetPictureForDriver ERROR : " + statusCode);
					}
					OrderHasChanged (order);
				}
			);
		}

		/// <summary>
		/// Mirror of FetchDriverPictureForOrder for the traveler attached to an order, with the
		/// same guards, 404 handling and notifications.
		/// </summary>
		public static void FetchTravelerPictureForOrder(TripOrder order)
		{
			if (order == null || order.Traveler == null || order.Traveler.RemoteId == null || order.Traveler.PictureIsLoading || order.Traveler.PictureHasBeenFetched == true || !Reachability.InternetConnectionIsAvailable ())
				return;

			order.Traveler.PictureIsLoading = true;
			OrderHasChanged (order);

			VtcAPI.GetPictureForTraveler (
				order.Traveler.RemoteId.Value,
				(int requestId, byte[] data) => {
					order.Traveler.PictureIsLoading = false;
					order.Traveler.PictureHasBeenFetched = true;
					if (data != null) {
						order.Traveler.PictureData = data;
					}
					OrderHasChanged (order);
				}, 
				(int requestId, HttpStatusCode? statusCode) => {
					order.Traveler.PictureIsLoading = false;
					if (statusCode == HttpStatusCode.NotFound) {
						order.Traveler.PictureHasBeenFetched = true;
					} else {
						order.Traveler.PictureHasBeenFetched = false;
						Console.WriteLine ("DataManager.FetchTravelerPictureForOrder.VtcAPI.GetPictureForTraveler ERROR : " + statusCode);
					}
					OrderHasChanged (order);
				}
			);
		}

		/// <summary>
		/// Collects the current role's orders in the sequence upcoming, passed, running, next; with
		/// neither role the list comes back empty.
		/// </summary>
		static List<TripOrder> GetAllLocalOrders()
		{
			List<TripOrder> orders = new List<TripOrder> ();

			if (SessionManager.IsTraveler ()) {
				AddToList (orders, TravelerUpcomingReservations);
				AddToList (orders, TravelerPassedOrders);
				AddToList (orders, TravelerRunningOrder);
			} else if (SessionManager.IsDriver ()) {
				AddToList (orders, DriverUpcomingReservations);
				AddToList (orders, DriverPassedOrders);
				AddToList (orders, DriverRunningOrder);
				AddToList (orders, DriverNextOrder);
			}

			// RemoveDoubles keeps the first order seen for each RemoteId, so an order present in
			// both a list and a running slot is kept once, from the list.
			orders = RemoveDoubles (orders);

			return orders;
		}



		/// <summary>
		/// Rebuilds the role's containers from a flat set of orders. Null entries are skipped, the
		/// running test comes before the upcoming test, and anything else goes to passed; new list
		/// instances replace the old ones.
		/// </summary>
		public static void SetLocalOrders (List<TripOrder> orders)
		{
			if (SessionManager.IsTraveler ()) {
				List<TripOrder> upcomingReservations = new List<TripOrder> ();
				List<TripOrder> passedOrders = new List<TripOrder> ();
				TripOrder runningOrder = null;

				if (orders != null) {
					foreach (TripOrder order in orders) {
						if (order != null) {
							// For a traveler, when several orders pass the running test, each one
							// overwrites the last, so the last one in the input becomes the
							// running order.
							if (CoreUtils.TripOrders.OrderIsRuningOrderForTraveler (order)) {
								runningOrder = order;
							} else if (CoreUtils.TripOrders.OrderIsUpcomingReservationForTraveler (order)) {
								upcomingReservations.Add (order);
							} else {
								passedOrders.Add (order);
							}
						}
					}
				}

				SortOrdersByDisplayDateAsc(upcomingReservations);
				SortOrdersByDisplayDateAsc(passedOrders);
				TravelerUpcomingReservations = upcomingReservations;
				TravelerPassedOrders = passedOrders;
				TravelerRunningOrder = runningOrder;

			} else if (SessionManager.IsDriver ()) {
				List<TripOrder> upcomingReservations = new List<TripOrder> ();
				List<TripOrder> passedOrders = new List<TripOrder> ();
				TripOrder runningOrder = null;
				TripOrder nextOrder = null;

				if (orders != null) {
					foreach (TripOrder order in orders) {
						if (order != null) {
							// Example with two running orders A then B: A becomes running. If both
							// have a DriverAffectationDate and B's is later, B becomes next;
							// otherwise, including when either date is null, A moves to next and B
							// becomes running.
							if (CoreUtils.TripOrders.OrderIsRuningOrderForDriver (order)) {
								if (runningOrder == null)
									runningOrder = order;
								else if (order.DriverAffectationDate != null && runningOrder.DriverAffectationDate != null && order.DriverAffectationDate > runningOrder.DriverAffectationDate)
									nextOrder = order;
								else {
									nextOrder = runningOrder;
									runningOrder = order;
								}
							} else if (CoreUtils.TripOrders.OrderIsUpcomingReservationForDriver (order)) {
								upcomingReservations.Add (order);
							} else {
								passedOrders.Add (order);
							}
						}
					}
				}

				// Both lists are sorted by DisplayDate before being published, so the UI receives
				// them in date order.
				SortOrdersByDisplayDateAsc(upcomingReservations);
				SortOrdersByDisplayDateAsc(passedOrders);
				DriverUpcomingReservations = upcomingReservations;
				DriverPassedOrders = passedOrders;
				DriverRunningOrder = runningOrder;
				DriverNextOrder = nextOrder;
			}
		}

		/// <summary>
		/// Re-splits the current orders after an order's status changed in place, so an order can
		/// move from running to passed or from upcoming to running.
		/// </summary>
		public static void UpdateLocalOrders()
		{
			List<TripOrder> orders = GetAllLocalOrders ();
			SetLocalOrders (orders);
		}

		/// <summary>
		/// Searches both roles' containers whatever the session role: the running and next slots
		/// first, then the upcoming lists, then the passed lists; the first RemoteId match wins and
		/// a null id matches nothing.
		/// </summary>
		public static TripOrder FindOrder(int? remoteId)
		{
			if (remoteId == null)
				return null;
			if (TravelerRunningOrder?.RemoteId == remoteId)
				return TravelerRunningOrder;
			if (DriverRunningOrder?.RemoteId == remoteId)
				return DriverRunningOrder;
			if (DriverNextOrder?.RemoteId == remoteId)
				return DriverNextOrder;
			TripOrder foundOrder = FindOrderInList (TravelerUpcomingReservations, remoteId);
			if (foundOrder != null)
				return foundOrder;
			foundOrder = FindOrderInList (DriverUpcomingReservations, remoteId);
			if (foundOrder != null)
				return foundOrder;
			foundOrder = FindOrderInList (TravelerPassedOrders, remoteId);
			if (foundOrder != null)
				return foundOrder;
			foundOrder = FindOrderInList (DriverPassedOrders, remoteId);
			if (foundOrder != null)
				return foundOrder;

			return null;
		}

		/// <summary>
		/// An order without a RemoteId can never be found, so it counts as absent from every list.
		/// </summary>
		static TripOrder FindOrderInList(List<TripOrder> haystack, TripOrder needle)
		{
			if (needle?.RemoteId == null)
				return null;
			return FindOrderInList (haystack, needle.RemoteId.Value);
		}

		/// <summary>
		/// Linear search by RemoteId; null entries in the list are passed over through the
		/// null-conditional access.
		/// </summary>
		static TripOrder FindOrderInList(List<TripOrder> haystack, int? remoteId)
		{
			if (remoteId == null)
				return null;
			if (haystack == null)
				return null;
			foreach (TripOrder order in haystack)
			{
				if (order?.RemoteId == remoteId)
				{
					return order;
				}
			}
			return null;
		}

		/// <summary>
		/// Membership is by RemoteId, not by reference. A needle with no RemoteId gives false, so
		/// RemoveDoubles keeps every order without an id and OrdersNotInList reports each of them.
		/// </summary>
		public static bool OrdersListContainsOrder(List<TripOrder> haystack, TripOrder needle)
		{
			return (FindOrderInList (haystack, needle) != null);
		}

		/// <summary>
		/// Null lists and null orders are dropped here, which is why the merge code can feed it
		/// optional response fields directly.
		/// </summary>
		static void AddToList(List<TripOrder> list, List<TripOrder> orders)
		{
			if (orders == null)
				return;
			foreach (TripOrder order in orders) {
				AddToList (list, order);
			}
		}

		static void AddToList(List<TripOrder> list, TripOrder order)
		{
			if (list == null)
				return;
			if (order == null)
				return;
			list.Add (order);
		}

		/// <summary>
		/// Gathers the RemoteIds of the given orders, skipping null orders and orders without an
		/// id; a null input yields an empty list.
		/// </summary>
		static List<int> GetOrdersIds(List<TripOrder> orders)
		{
			List<int> ordersIds = new List<int>();
			if (orders != null)
			{
				foreach (TripOrder order in orders)
				{
					if (order?.RemoteId != null)
						ordersIds.Add(order.RemoteId.Value);
				}
			}
			return ordersIds;
		}

		/// <summary>
		/// Orders with no DisplayDate sort first. Example: dates 10:00, none, 09:00 become none,
		/// 09:00, 10:00. List.Sort is not stable, so orders with equal dates may swap places.
		/// </summary>
		static void SortOrdersByDisplayDateAsc(List<TripOrder> orders)
		{
			orders.Sort ((a, b) => {
				if (a?.DisplayDate == null && b?.DisplayDate == null) return 0;
				if (a?.DisplayDate == null) return -1;
				if (b?.DisplayDate == null) return +1;
				return a.DisplayDate.Value.CompareTo(b.DisplayDate.Value);
			});
		}

		/// <summary>
		/// Returns the orders whose RemoteId does not appear in the given list. A null list
		/// contains nothing, so every order is returned.
		/// </summary>
		static List<TripOrder> OrdersNotInList(List<TripOrder> orders, List<TripOrder> list)
		{
			List<TripOrder> ordersNotInList = new List<TripOrder>();

			if (orders != null)
			{
				foreach (TripOrder order in orders)
				{
					if (!OrdersListContainsOrder(list, order))
						ordersNotInList.Add(order);
				}
			}

			return ordersNotInList;
		}

		/// <summary>
		/// Keeps the first occurrence of each RemoteId in input order; orders without an id are all
		/// kept.
		/// </summary>
		static List<TripOrder> RemoveDoubles(List<TripOrder> orders)
		{
			List<TripOrder> ordersToReturn = new List<TripOrder> ();
			foreach (TripOrder order in orders) {
				if (!OrdersListContainsOrder (ordersToReturn, order)) {
					ordersToReturn.Add (order);
				}
			}
			return ordersToReturn;
		}
		/// <summary>
		/// Posts any queued validations and payment requests first; with the subscription made in
		/// Init, the end of that post starts the server update.
		/// </summary>
		public static void UpdateGeneral()
		{
			Console.WriteLine ("DataManager.UpdateGeneral");
			// PostQueue then Update when complete
			ValidationQueue.TryPostQueuedData ();
		}

		/// <summary>
		/// Without a connection, listeners get the failure event at once and no request or loading
		/// flags are set.
		/// </summary>
		public static void StartUpdateGeneral()
		{
			Console.WriteLine ("DataManager.StartUpdateGeneral");

			if (!Reachability.InternetConnectionIsAvailable ()) {
				Console.WriteLine ("DataManager.UpdateGeneral no internet connection");

				if (UpdateGeneralFailed != null) {
					UpdateGeneralFailed ();
				}
				return;
			}

			UpdateInProgress = true;
			// The id is stored before the request is sent, so even a reply that comes back at
			// once finds it.
			int updateUID = (VtcApiUpdateUID ?? 0) + 1;
			VtcApiUpdateUID = updateUID;

			// With neither role the request built here is null; with both, the driver request is
			// used.
			UpdateRequest updateData = BuildUpdateGeneralRequest ();

			if (SessionManager.IsTraveler ()) {
				TravelerProfileIsLoading = true;
			}
			if (SessionManager.IsDriver ()) {
				DriverProfileIsLoading = true;
			}

			VtcAPI.Update (updateData, 
				(int requestId, UpdateResponse updateResponse) => {
					// Example: update 1 starts, then update 2 starts before reply 1 arrives; when
					// reply 1 comes in, VtcApiUpdateUID is 2, so it is ignored and only reply 2
					// changes data, flags and events.
					if (VtcApiUpdateUID != updateUID)
						return;
					Console.WriteLine ("DataManager.UpdateGeneralVtcAPI.Update result");
					// The response is processed before the loading flags are cleared, so the
					// profile and order events raised during processing still see the loading
					// flags set.
					UpdateReport updateReport = ProcessUpdateResponse (updateResponse);
					UpdateInProgress = false;
					TravelerProfileIsLoading = false;
					DriverProfileIsLoading = false;
					if (UpdateGeneralComplete != null) {
						UpdateGeneralComplete (updateReport);
					}
				}, 
				(int requestId, HttpStatusCode? statusCode, int code) => {
					if (VtcApiUpdateUID != updateUID)
						return;
					Console.WriteLine ("DataManager.UpdateGeneralVtcAPI.Update ERROR : " + statusCode + " : " + code);
					UpdateInProgress = false;
					TravelerProfileIsLoading = false;
					DriverProfileIsLoading = false;
					if (UpdateGeneralFailed != null) {
						UpdateGeneralFailed ();
					}
				}
			);
		}

		/// <summary>
		/// The two checks are independent, so when both roles are reported the driver request
		/// replaces the traveler one.
		/// </summary>
		static UpdateRequest BuildUpdateGeneralRequest()
		{
			UpdateRequest updateData = null;

			if (SessionManager.IsTraveler ()) {
				updateData = BuildUpdateGeneralRequestForTraveler ();
			}

			if (SessionManager.IsDriver ()) {
				updateData = BuildUpdateGeneralRequestForDriver ();
			}

			return updateData;
		}

		/// <summary>
		/// Sends the ids of passed orders whose Status is "10" or "11" and that have a RemoteId,
		/// along with the running order id and the sections the traveler asks for.
		/// </summary>
		static UpdateRequest BuildUpdateGeneralRequestForTraveler()
		{
			UpdateRequest updateData = new UpdateRequest ();

			updateData.SetProfile ();

			List<int> orderIdsPassed = new List<int> ();
			if (TravelerPassedOrders != null) {
				foreach (TripOrder order in TravelerPassedOrders) {
					if (order != null) {
						if (order.Status == "10" || order.Status == "11") {
							if (order.RemoteId != null) {
								orderIdsPassed.Add ((int)order.RemoteId);
							}
						}
					}
				}
			}

			// Null when there is no running order, which SetRunningOrder receives as is.
			int? runningOrderId = TravelerRunningOrder?.RemoteId;

			updateData.SetReservations ();
			updateData.SetPassedOrders (orderIdsPassed);
			updateData.SetRunningOrder (runningOrderId);
			updateData.SetPendingConfirmation ();
			updateData.SetPendingValidation ();

			return updateData;
		}

		/// <summary>
		/// Same passed-order filter as the traveler request, plus the next order id; it asks for
		/// pending responses instead of pending confirmation and validation.
		/// </summary>
		static UpdateRequest BuildUpdateGeneralRequestForDriver()
		{
			UpdateRequest updateData = new UpdateRequest ();

			updateData.SetProfile ();

			List<int> orderIdsPassed = new List<int> ();
			if (DriverPassedOrders != null) {
				foreach (TripOrder order in DriverPassedOrders) {
					if (order != null) {
						if (order.Status == "10" || order.Status == "11") {
							if (order.RemoteId != null) {
								orderIdsPassed.Add ((int)order.RemoteId);
							}
						}
					}
				}
			}

			int? runningOrderId = DriverRunningOrder?.RemoteId;
			int? nextOrderId = DriverNextOrder?.RemoteId;

			updateData.SetReservations ();
			updateData.SetPassedOrders (orderIdsPassed);
			updateData.SetRunningOrder (runningOrderId);
			updateData.SetNextOrder (nextOrderId);
			updateData.SetPendingResponse ();

			return updateData;
		}

		/// <summary>
		/// A null response returns a report that has just been created, with no change to profiles
		/// or orders. Otherwise the profile is merged first, then orders, then the three pending
		/// sections.
		/// </summary>
		static UpdateReport ProcessUpdateResponse(UpdateResponse updateResponse)
		{
			UpdateReport updateReport = new UpdateReport();

			if (updateResponse == null) {
				return updateReport;
			}

			UpdateUserProfileFromUpdateResponse (updateResponse);

			UpdateLocalOrdersFromUpdateResponse (updateResponse, updateReport);

			ReadPendingConfirmationFromUpdateResponse (updateResponse, updateReport);

			ReadPendingResponseFromUpdateResponse (updateResponse, updateReport);

			ReadPendingValidationFromUpdateResponse (updateResponse, updateReport);

			return updateReport;
		}

		/// <summary>
		/// Missing orders, upcoming reservations, the running order and the next order are added
		/// without a duplicate check. The three submitted orders are added only when their RemoteId
		/// is not yet present, and a submitted order without an id is always added.
		/// </summary>
		static List<TripOrder> GetAllOrdersFromUpdateResponse(UpdateResponse updateResponse)
		{
			List<TripOrder> orders = new List<TripOrder> ();
			AddToList (orders, updateResponse.MissingTripOrders);
			AddToList (orders, updateResponse.ActualUpcomingReservations);
			AddToList(orders, updateResponse.ActualRunningOrder);
			AddToList(orders, updateResponse.ActualNextOrder);

			if (!OrdersListContainsOrder (orders, updateResponse.SubmittedRunningOrder)) {
				AddToList (orders, updateResponse.SubmittedRunningOrder);
			}
			if (!OrdersListContainsOrder (orders, updateResponse.SubmittedNextOrder)) {
				AddToList (orders, updateResponse.SubmittedNextOrder);
			}
			if (!OrdersListContainsOrder (orders, updateResponse.SubmittedOrder)) {
				AddToList (orders, updateResponse.SubmittedOrder);
			}

			return orders;
		}

		/// <summary>
		/// Each server order is matched to a local one by RemoteId. Unmatched ones are appended to
		/// ordersToUpdate, and the last of them that passes the driver upcoming test becomes
		/// DriverNewReservation. Matched ones are merged in place, and their status changes are
		/// mapped to report fields according to where the local order currently sits.
		/// </summary>
		static void UpdateOrders(List<TripOrder> ordersToUpdate, List<TripOrder> updatedOrders, UpdateReport updateReport)
		{
			foreach (TripOrder updatedOrder in updatedOrders) {
				TripOrder orderToUpdate = FindOrderInList (ordersToUpdate, updatedOrder);

				if (orderToUpdate == null) {
					AddToList (ordersToUpdate, updatedOrder);
					if (CoreUtils.TripOrders.OrderIsUpcomingReservationForDriver (updatedOrder)) {
						updateReport.DriverNewReservation = updatedOrder;
					}
				} else {
					OrderDiff diff = UpdateOrderFromOther (orderToUpdate, updatedOrder);
					if (diff != null) {
						// The containers have not yet been rebuilt at this point, so the placement
						// checked is the one from before this update. Running and next are
						// compared by reference, lists by RemoteId, and only the first branch that
						// matches is used.
						if (orderToUpdate == TravelerRunningOrder) {
							if (diff.DriverIsWaiting) {
								updateReport.TravelerRunningOrderDriverIsWaiting = true;
							}
							if (diff.DispatchingFailed) {
								updateReport.TravelerRunningOrderDispatchFailed = true;
							}
							if (diff.CancelledByDriver) {
								updateReport.TravelerRunningOrderCancelledByDriver = true;
							}
							// A plain cancellation is reported only when no more specific cause
							// was flagged; for example, cancellation cause 4 sets
							// TravelerRunningOrderCancelledByDriver alone.
							if (diff.Cancelled && !diff.DispatchingFailed && !diff.CancelledByDriver) {
								updateReport.TravelerRunningOrderCancelled = true;
							}
						} else if (orderToUpdate == DriverRunningOrder) {
							if (diff.ManuallyTerminated) {
								updateReport.DriverRunningOrderManuallyTerminated = true;
							}
							if (diff.CancelledByTraveler) {
								updateReport.DriverRunningOrderCancelledByTraveler = true;
							}
							if (diff.Cancelled && !diff.CancelledByTraveler) {
								updateReport.DriverRunningOrderCancelled = true;
							}
						} else if (OrdersListContainsOrder(TravelerUpcomingReservations, orderToUpdate)) {
							if (diff.Cancelled) {
								updateReport.TravelerCancelledReservations.Add (orderToUpdate);
							}
						} else if (OrdersListContainsOrder(DriverUpcomingReservations, orderToUpdate)) {
							if (diff.Cancelled || diff.CancelledByTraveler) {
								updateReport.DriverCancelledReservations.Add (orderToUpdate);
							}
						} else if (orderToUpdate == DriverNextOrder) {
							if (diff.ManuallyTerminated) {
								updateReport.DriverNextOrderManuallyTerminated = true;
							}
							if (diff.CancelledByTraveler) {
								updateReport.DriverNextOrderCancelledByTraveler = true;
							}
							if (diff.Cancelled && !diff.CancelledByTraveler) {
								updateReport.DriverNextOrderCancelled = true;
							}
						} else if (OrdersListContainsOrder(DriverPassedOrders, orderToUpdate)) {
							// Several fields can point at the same order in one update. For
							// example, a local status of "5" changing to "10" sets both
							// DriverPassedOrderValidatedByTraveler and
							// DriverPassedOrderValidatedByTravelerWithPaymentSuccess.
							if (diff.ValidatedByTraveler) {
								updateReport.DriverPassedOrderValidatedByTraveler = orderToUpdate;
							}
							if (diff.ValidatedByTravelerWithPaymentError) {
								updateReport.DriverPassedOrderValidatedByTravelerWithPaymentError = orderToUpdate;
							}
							if (diff.ValidatedByTravelerWithPaymentSuccess) {
								updateReport.DriverPassedOrderValidatedByTravelerWithPaymentSuccess = orderToUpdate;
							}
							if (diff.ContestedByTraveler) {
								updateReport.DriverPassedOrderContestedByTraveler = orderToUpdate;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The steps must run in this sequence. Merging and reclassifying first ensures the
		/// unassignment check sees the merged upcoming list, and writing after removal keeps
		/// deleted reservations out of storage.
		/// </summary>
		static void UpdateLocalOrdersFromUpdateResponse(UpdateResponse updateResponse, UpdateReport updateReport)
		{
			// update or add orders

			List<TripOrder> localOrders = GetAllLocalOrders ();
			List<TripOrder> updatedOrders = GetAllOrdersFromUpdateResponse(updateResponse);
			UpdateOrders(localOrders, updatedOrders, updateReport);

			// Rebuilds the containers from the merged set, so orders whose status changed move to
			// the right list or slot.
			SetLocalOrders (localOrders);

			// remove & notify unassignment

			List<TripOrder> unassignedReservations = OrdersNotInList(CurrentUserUpcomingReservations, updateResponse.ActualUpcomingReservations);
			foreach (TripOrder order in unassignedReservations) {
				// Removal is by reference from the same list instance that OrdersNotInList read,
				// so the instances match and each is removed from memory and storage.
				CurrentUserUpcomingReservations.Remove (order);
				DeleteOrder (order);
				updateReport.DriverUnassignedReservations.Add (order);
			}

			WriteLocalOrders ();

			// notify ui

			if (SessionManager.IsTraveler ()) {
				if (TravelerUpcomingReservationsChanged != null) {
					TravelerUpcomingReservationsChanged ();
				}
				if (TravelerPassedOrdersChanged != null) {
					TravelerPassedOrdersChanged ();
				}
				if (TravelerRunningOrderChanged != null) {
					TravelerRunningOrderChanged ();
				}
			} else if (SessionManager.IsDriver ()) {
				if (DriverUpcomingReservationsChanged != null) {
					DriverUpcomingReservationsChanged ();
				}
				if (DriverPassedOrdersChanged != null) {
					DriverPassedOrdersChanged ();
				}
				if (DriverRunningOrNextOrderChanged != null) {
					DriverRunningOrNextOrderChanged ();
				}
			}

			OnOrdersChanged ();
		}

		/// <summary>
		/// When the response carries a proposition id, the pending-confirmation details are copied
		/// into the report. The trip order comes from
		/// VtcApp.TripOrders.FindAndUpdateOrderFromRemoteOrder, or from the response's own order
		/// when that call returns null.
		/// </summary>
		static void ReadPendingConfirmationFromUpdateResponse(UpdateResponse updateResponse, UpdateReport updateReport)
		{
			if (updateResponse.ActualPendingConfirmationPropositionId != null) {
				updateReport.TravelerHasPendingConfirmation = true;
				updateReport.TravelerPendingConfirmationPropositionId = updateResponse.ActualPendingConfirmationPropositionId;
				updateReport.TravelerPendingConfirmationPickupDelay = updateResponse.ActualPendingConfirmationPickupDelay;
				updateReport.TravelerPendingConfirmationPickupTime = updateResponse.ActualPendingConfirmationPickupTime;
				updateReport.TravelerPendingConfirmationEstimatedPrice = updateResponse.ActualPendingConfirmationEstimatedPrice;
				updateReport.TravelerPendingConfirmationVehicle = updateResponse.ActualPendingConfirmationVehicle;
				updateReport.TravelerPendingConfirmationPromoCodeApplied = updateResponse.ActualPendingConfirmationPromoCodeApplied;
				updateReport.TravelerPendingConfirmationPromoCodeTotalBeforeDiscount = updateResponse.ActualPendingConfirmationPromoCodeTotalBeforeDiscount;
				TripOrder order = VtcApp.TripOrders.FindAndUpdateOrderFromRemoteOrder (updateResponse.ActualPendingConfirmationTripOrder) ?? updateResponse.ActualPendingConfirmationTripOrder;
				updateReport.TravelerPendingConfirmationTripOrder = order;
			} else {
				updateReport.TravelerHasPendingConfirmation = false;
			}
		}

		/// <summary>
		/// Driver counterpart of the pending confirmation: it is keyed on the pending response
		/// proposition id and resolves the trip order the same way.
		/// </summary>
		static void ReadPendingResponseFromUpdateResponse(UpdateResponse updateResponse, UpdateReport updateReport)
		{
			if (updateResponse.ActualPendingResponsePropositionId != null) {
				updateReport.DriverHasPendingResponse = true;
				updateReport.DriverPendingResponsePropositionId = updateResponse.ActualPendingResponsePropositionId;
				updateReport.DriverPendingResponsePickupDelay = updateResponse.ActualPendingResponsePickupDelay;
				updateReport.DriverPendingResponsePickupTime = updateResponse.ActualPendingResponsePickupTime;
				updateReport.DriverPendingResponsePrice = updateResponse.ActualPendingResponsePrice;
				updateReport.DriverPendingResponsePromoCodeApplied = updateResponse.ActualPendingResponsePromoCodeApplied;
				updateReport.DriverPendingResponsePromoCodeTotalBeforeDiscount = updateResponse.ActualPendingResponsePromoCodeTotalBeforeDiscount;
				TripOrder order = VtcApp.TripOrders.FindAndUpdateOrderFromRemoteOrder (updateResponse.ActualPendingResponseTripOrder) ?? updateResponse.ActualPendingResponseTripOrder;
				updateReport.DriverPendingResponseTripOrder = order;
			} else {
				updateReport.DriverHasPendingResponse = false;
			}
		}

		/// <summary>
		/// A pending validation whose resolved order already has RegisteredManualValidation is not
		/// reported, and in that case the report's flag is left unset.
		/// </summary>
		static void ReadPendingValidationFromUpdateResponse(UpdateResponse updateResponse, UpdateReport updateReport)
		{
			if (updateResponse.ActualPendingValidationTripOrder != null) {
				TripOrder order = VtcApp.TripOrders.FindAndUpdateOrderFromRemoteOrder (updateResponse.ActualPendingValidationTripOrder) ?? updateResponse.ActualPendingValidationTripOrder;
				if (!order.RegisteredManualValidation) {
					updateReport.TravelerHasPendingValidation = true;
					updateReport.TravelerPendingValidationTripOrder = order;
				}
			} else {
				updateReport.TravelerHasPendingValidation = false;
			}
		}

		/// <summary>
		/// An existing profile is updated in place, so references held elsewhere stay valid;
		/// otherwise the server instance is adopted. The picture fetch then runs, and it does
		/// nothing if the picture is already loading or fetched.
		/// </summary>
		static void UpdateUserProfileFromUpdateResponse(UpdateResponse updateResponse)
		{
			if (updateResponse.ActualTravelerProfile != null) {
				if (Traveler != null) {
					Traveler.UpdateFromOther (updateResponse.ActualTravelerProfile);
				} else {
					Traveler = updateResponse.ActualTravelerProfile;
				}

				FetchTravelerPicture ();
				WriteTravelerProfile ();
				if (TravelerProfileChanged != null) {
					TravelerProfileChanged ();
				}
			}

			if (updateResponse.ActualDriverProfile != null) {
				if (Driver != null) {
					Driver.UpdateFromOther (updateResponse.ActualDriverProfile);
				} else {
					Driver = updateResponse.ActualDriverProfile;
				}

				FetchDriverPicture ();
				WriteDriverProfile ();
				if (DriverProfileChanged != null) {
					DriverProfileChanged ();
				}
			}

		}

		/// <summary>
		/// Records the transitions seen between a local order and its server copy in one merge;
		/// each flag starts false.
		/// </summary>
		class OrderDiff
		{
			public bool DriverIsWaiting { get; set; }
			public bool Cancelled { get; set; }
			public bool CancelledByDriver { get; set; }
			public bool CancelledByTraveler { get; set; }
			public bool DispatchingFailed { get; set; }
			public bool ManuallyTerminated { get; set; }
			public bool ValidatedByTraveler { get; set; }
			public bool ValidatedByTravelerWithPaymentSuccess { get; set; }
			public bool ValidatedByTravelerWithPaymentError { get; set; }
			public bool ContestedByTraveler { get; set; }
		}

		/// <summary>
		/// Compares the local status with the server status before merging, because after
		/// UpdateFromOther the two would match and no transition would be reported. The server
		/// order must not be null; the callers only pass orders that went through AddToList, which
		/// drops nulls.
		/// </summary>
		static OrderDiff UpdateOrderFromOther(TripOrder order, TripOrder other)
		{
			if (order == null)
				return null;

			OrderDiff diff = new OrderDiff();

			// Each flag fires only when the server status enters a status the local order was not
			// already in. For example, local "2" to server "3" sets DriverIsWaiting, and a later
			// update still at "3" sets nothing.
			if (other.Status == "3" && order.Status != "3") {
				diff.DriverIsWaiting = true;
			}

			if (other.Status == "6" && order.Status != "6") {
				diff.ManuallyTerminated = true;
			}

			if (other.Status == "9" && order.Status != "9") {
				diff.ContestedByTraveler = true;
			}

			// Statuses "7", "10" and "12" form one group, so moving inside the group does not set
			// ValidatedByTraveler. For example, local "7" to server "10" sets only
			// ValidatedByTravelerWithPaymentSuccess.
			if (other.Status == "7" || other.Status == "10" || other.Status == "12") {
				if (order.Status != "7" && order.Status != "10" && order.Status != "12") {
					diff.ValidatedByTraveler = true;
				}
			}

			if (other.Status == "10" && order.Status != "10") {
				diff.ValidatedByTravelerWithPaymentSuccess = true;
			}

			if (other.Status == "12" && order.Status != "12") {
				diff.ValidatedByTravelerWithPaymentError = true;
			}

			// Entering the "8", "11" or "13" group sets Cancelled. Cause 1, 4 or 3 adds the
			// matching specific flag, and any other cause leaves Cancelled alone.
			if (other.Status == "8" || other.Status == "11" || other.Status == "13") {
				if (order.Status != "8" && order.Status != "11" && order.Status != "13") {
					diff.Cancelled = true;
					if (other.CancellationCause == 1) {
						diff.DispatchingFailed = true;
					} else if (other.CancellationCause == 4) {
						diff.CancelledByDriver = true;
					} else if (other.CancellationCause == 3) {
						diff.CancelledByTraveler = true;
					}
				}
			}

			order.UpdateFromOther (other);

			return diff;
		}

		/// <summary>
		/// Writes before notifying, so listeners that reload from storage see the new profile.
		/// </summary>
		public static void TravelerProfileHasChanged()
		{
			WriteTravelerProfile ();
			if (TravelerProfileChanged != null) {
				TravelerProfileChanged ();
			}
		}

		public static void DriverProfileHasChanged()
		{
			WriteDriverProfile ();
			if (DriverProfileChanged != null) {
				DriverProfileChanged ();
			}
		}

		/// <summary>
		/// The order is written and the containers are reclassified before any event, so listeners
		/// see the order in its new place, for example moved to passed.
		/// </summary>
		public static void TravelerRunningOrderHasChanged()
		{
			WriteTravelerRunningOrder ();
			UpdateLocalOrders ();
			OnOrdersChanged ();
			if (TravelerRunningOrderChanged != null) {
				TravelerRunningOrderChanged ();
			}
		}

		public static void DriverRunningOrNextOrderHasChanged()
		{
			WriteDriverRunningAndNextOrder ();
			UpdateLocalOrders ();
			OnOrdersChanged ();
			if (DriverRunningOrNextOrderChanged != null) {
				DriverRunningOrNextOrderChanged ();
			}
		}

		/// <summary>
		/// Routes by session role, then by reference identity with the running or next slots. Any
		/// other order is written and everything is reclassified before the list events fire. With
		/// neither role, nothing is written or raised.
		/// </summary>
		public static void OrderHasChanged(TripOrder order)
		{
			if (SessionManager.IsTraveler ()) {
				if (order == TravelerRunningOrder) {
					TravelerRunningOrderHasChanged ();
				} else {
					WriteOrder (order);
					UpdateLocalOrders ();
					if (TravelerUpcomingReservationsChanged != null) {
						TravelerUpcomingReservationsChanged ();
					}
					if (TravelerPassedOrdersChanged != null) {
						TravelerPassedOrdersChanged ();
					}
					OnOrdersChanged ();
				}
			}
			else if (SessionManager.IsDriver ()) {
				if (order == DriverRunningOrder || order == DriverNextOrder) {
					DriverRunningOrNextOrderHasChanged ();
				} else {
					WriteOrder (order);
					UpdateLocalOrders ();
					if (DriverUpcomingReservationsChanged != null) {
						DriverUpcomingReservationsChanged ();
					}
					if (DriverPassedOrdersChanged != null) {
						DriverPassedOrdersChanged ();
					}
					OnOrdersChanged ();
				}
			}
		}

		static void OnOrdersChanged()
		{
			if (OrdersChanged != null) {
				OrdersChanged ();
			}
		}

		/// <summary>
		/// When the connection is back, a full update starts through the queue post; when it is
		/// gone, listeners are told the update failed.
		/// </summary>
		static void OnInternetConnectionStatusChanged(object sender, EventArgs e)
		{
			if (!Reachability.InternetConnectionIsAvailable ()) {
				OnInternetConnectionLost ();
				return;
			}

			UpdateGeneral ();
		}

		/// <summary>
		/// VtcApiUpdateUID is not changed here, so a reply to the request in flight that still
		/// arrives is processed as the latest one.
		/// </summary>
		static void OnInternetConnectionLost()
		{
			UpdateInProgress = false;

			if (UpdateGeneralFailed != null) {
				UpdateGeneralFailed ();
			}
		}

	}
}
