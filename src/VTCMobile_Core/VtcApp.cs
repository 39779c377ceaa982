/*
 * Entry point of the shared core. Init wires the platform services (reachability, location, sound,
 * credential storage) and initialises DataManager before the nested Session, User, UserDriver and
 * TripOrders parts, which subscribe to its events. Push notifications enter through
 * ReceivedRemoteNotification, which raises specific events and then usually asks for a full sync.
 * OnUpdateGeneralComplete turns each sync's UpdateReport into TripOrders pending slots and UI
 * events. The rest wraps search, routing, estimates, places, reservation dates and the proposition
 * sound.
 */
using System;
using System.Net;
using System.Json;
using System.Collections.Generic;
using System.Timers;

namespace VTCMobile_Core
{
	public static partial class VtcApp
	{
		#region Internal

		/// <summary>
		/// Set by Init. Every network check in the nested parts goes through it, so Init must run
		/// first.
		/// </summary>
		private static IReachability Reachability = null;

		/// <summary>
		/// Used by address search and traveler validation; UserDriver keeps its own copy.
		/// </summary>
		private static IVtcLocationProvider LocationProvider = null;

		/// <summary>
		/// Id of the newest address search. Replies carrying another id are dropped, so only the
		/// latest query reaches its callback.
		/// </summary>
		private static int? AddressSearchLastSentRequestId = null;

		private static int? PlaceDetailsLastSentRequestId = null;

		private static Action PlayNotificationSoundAction = null;

		/// <summary>
		/// Created on the first StartRepeatingDriverOrderPropositionSound and reused afterwards.
		/// </summary>
		private static Timer DriverOrderPropositionSoundRepeatTimer = null;

		/// <summary>
		/// Checked by the timer's Elapsed handler to decide whether to start another cycle.
		/// </summary>
		private static bool DriverOrderPropositionSoundRepeating = false;

		private static Action PlayDriverOrderPropositionSoundAction = null;

		private static Action StopDriverOrderPropositionSoundAction = null;


		public enum UserTypeEnum { Traveler, Driver, Undefined }


		/// <summary>
		/// Order matters: DataManager is initialised before the parts that subscribe to its events.
		/// reachability must not be null, because its ReachabilityChanged event is subscribed here.
		/// </summary>
		public static void Init(IReachability reachability, IVtcLocationProvider locationProvider, Action playNotificationSoundAction, CredentialsStorage credentialsStorage, string localStorageBaseFolder, string cacheDirectory)
		{
			Reachability = reachability;
			LocationProvider = locationProvider;

			DataManager.Init(Reachability, localStorageBaseFolder);

			Session.Init(credentialsStorage, cacheDirectory);
			User.Init();
			UserDriver.Init(LocationProvider);
			TripOrders.Init();

			Reachability.ReachabilityChanged += delegate(object sender, EventArgs e)
			{
				OnReachabilityChanged();
			};
			DataManager.UpdateGeneralComplete += OnUpdateGeneralComplete;

			SetPlayNotificationSoundAction(playNotificationSoundAction);
		}


		/// <summary>
		/// Only loads the company parameters for the app's company code.
		/// </summary>
		public static void Start()
		{
			Console.WriteLine("VtcApp.Start()");

			LoadTransporteurParameters();
		}


		/// <summary>
		/// Any other API user type maps to Undefined.
		/// </summary>
		private static UserTypeEnum ConvertUserType(VtcAPI.UserType userType)
		{
			if (userType == VtcAPI.UserType.Traveler) return UserTypeEnum.Traveler;
			if (userType == VtcAPI.UserType.Driver) return UserTypeEnum.Driver;
			return UserTypeEnum.Undefined;
		}


		/// <summary>
		/// The result is stored in DataManager. A failure is only logged, so ShouldShowDriverSignup
		/// stays false and DriverSignupUrl stays null until a later call succeeds.
		/// </summary>
		public static void LoadTransporteurParameters()
		{
			Console.WriteLine("VtcApp.LoadTransporteurParameters()");

			// The app's own company code, the one signup and login fall back to.
			VtcAPI.GetTransporteurParameters(Settings.TransportationCompanyCode, delegate(TransporteurParameters transporteurParameters)
			{
				DataManager.TransporteurParameters = transporteurParameters;

				Console.WriteLine("VtcApp.LoadTransporteurParameters() parameters loaded successfully");
			}, 
			delegate(int requestId, HttpStatusCode? statusCode, int appCode)
			{
				Console.WriteLine("VtcApp.LoadTransporteurParameters() failed to load parameters {0} {1}", statusCode, appCode);
			}
			);
		}

		/// <summary>
		/// False until the parameters load, and afterwards unless IsPlateform is true.
		/// </summary>
		public static bool ShouldShowDriverSignup {
			get {
				return DataManager.TransporteurParameters?.IsPlateform == true;
			}
		}

		public static string DriverSignupUrl {
			get {
				return DataManager.TransporteurParameters?.DriverSignupUrl;
			}
		}


		#endregion
		#region Events -> Push Notifications

		public delegate void DriverOrderPropositionOrderCancelledEvent();

		public static event DriverOrderPropositionOrderCancelledEvent DriverOrderPropositionOrderCancelled;


		public delegate void DriverOrderPropositionOrderConfirmedEvent();

		public static event DriverOrderPropositionOrderConfirmedEvent DriverOrderPropositionOrderConfirmed;


		public delegate void DriverImminnentReservationEventHandler(TripOrder order);

		public static event DriverImminnentReservationEventHandler DriverImminnentReservationEvent;


		public delegate void TravelerOrderClosedPaymentSuccessEventHandler();

		public static event TravelerOrderClosedPaymentSuccessEventHandler TravelerOrderClosedPaymentSuccessEvent;


		public delegate void TravelerOrderClosedPaymentErrorEventHandler();

		public static event TravelerOrderClosedPaymentErrorEventHandler TravelerOrderClosedPaymentErrorEvent;


		/// <summary>
		/// Each type is tested independently, and most fall through to RequestFullRemoteSync at the
		/// end. Only driver_position_update and a successfully parsed
		/// trip_traveler_confirmation_timeout return early without a sync. A malformed proposition
		/// id is swallowed and still leads to a sync.
		/// </summary>
		public static void ReceivedRemoteNotification(string type, JsonValue data = null)
		{
			if (type == "traveler_order_closed_payment_success") 
			{
				if (TravelerOrderClosedPaymentSuccessEvent != null) TravelerOrderClosedPaymentSuccessEvent();
			}

			if (type == "traveler_order_closed_payment_error") 
			{
				if (TravelerOrderClosedPaymentErrorEvent != null) TravelerOrderClosedPaymentErrorEvent();
			}

			if (type == "trip_proposition_aborted" || type == "trip_proposition_cancelled") 
			{
				if (DriverOrderPropositionOrderCancelled != null) DriverOrderPropositionOrderCancelled();
			}

			if (type == "trip_proposition_timeout") 
			{
				try 
				{
					// The cast throws if data or the key is missing or not a number, and the empty
					// catch absorbs it.
					var propositionId = (int)data ["proposition_id"];
					TripOrders.DriverPendingResponseRemoteTimeout(propositionId);
				}
				catch(Exception) {}
			}

			if (type == "trip_traveler_confirmation_timeout") 
			{
				try 
				{
					var propositionId = (int)data ["proposition_id"];
					TripOrders.TravelerPendingResponseRemoteTimeout(propositionId);
					return;
				}
				catch(Exception) {}
			}

			if (type == "trip_proposition_confirmed") 
			{
				if (DriverOrderPropositionOrderConfirmed != null) DriverOrderPropositionOrderConfirmed();
			}

			if (type == "driver_position_update") 
			{
				ProcessDriverPositionUpdateNotification(data);
				return;
			}

			if (type == "imminent_reservation") {
				// The number check comes first, so a malformed order_id is ignored; unknown orders
				// raise no event.
				if (data.ContainsKey ("order_id") && data["order_id"] != null && data["order_id"].JsonType == JsonType.Number) {
					var orderId = (int)data ["order_id"];
					TripOrder order = DataManager.FindOrder(orderId);
					if (order != null) {
						if (DriverImminnentReservationEvent != null) DriverImminnentReservationEvent(order);
					}
				}
			}

			// Request full remote sync on notifications for now
			RequestFullRemoteSync();
		}


		/// <summary>
		/// Expects order_id, latitude, longitude and a date timestamp, converted by
		/// CoreUtils.Date.DateTimeOffsetFromTimestamp. Any missing or mistyped field is logged and
		/// the update is dropped.
		/// </summary>
		public static void ProcessDriverPositionUpdateNotification(JsonValue data = null) 
		{
			try 
			{
				var orderId = (int)data ["order_id"];
				var latitude = (double)data ["latitude"];
				var longitude = (double)data ["longitude"];
				var date = CoreUtils.Date.DateTimeOffsetFromTimestamp((int)data ["date"], 0);
				UserTraveler.ReceiveDriverPositionUpdate(orderId, latitude, longitude, date);
			}
			catch (Exception ex) 
			{
				Console.WriteLine ("VtcApp.ProcessDriverPositionUpdateNotification ERROR : " + ex?.Message, ex?.StackTrace);
			}
		}

		#endregion
		#region Events -> Remote synchronization

		public delegate void FullRemoteSyncCompleteEvent();

		public static event FullRemoteSyncCompleteEvent FullRemoteSyncComplete;


		public delegate void DriverRunningOrderCancelledEvent();

		public static event DriverRunningOrderCancelledEvent DriverRunningOrderCancelled;


		public delegate void DriverOrderValidatedByTravelerEvent(TripOrder order);

		public static event DriverOrderValidatedByTravelerEvent DriverOrderValidatedByTraveler;


		public delegate void DriverOrderContestedByTravelerEvent(TripOrder order);

		public static event DriverOrderContestedByTravelerEvent DriverOrderContestedByTraveler;


		public delegate void TravelerRunningOrderDispatchFailedEvent();

		public static event TravelerRunningOrderDispatchFailedEvent TravelerRunningOrderDispatchFailed;


		public delegate void TravelerRunningOrderDriverIsWaitingEvent();

		public static event TravelerRunningOrderDriverIsWaitingEvent TravelerRunningOrderDriverIsWaiting;


		public delegate void TravelerRunningOrderCancelledByDriverEvent();

		public static event TravelerRunningOrderCancelledByDriverEvent TravelerRunningOrderCancelledByDriver;

		public delegate void TravelerRunningOrderCancelledEvent();

		public static event TravelerRunningOrderCancelledEvent TravelerRunningOrderCancelled;


		public delegate void DriverNewReservationEventHandler(TripOrder order);

		public static event DriverNewReservationEventHandler DriverNewReservationEvent;


		public delegate void DriverUnassignedReservationsEventHandler(List<TripOrder> orders);

		public static event DriverUnassignedReservationsEventHandler DriverUnassignedReservationsEvent;


		public delegate void DriverCancelledReservationsEventHandler(List<TripOrder> orders);

		public static event DriverCancelledReservationsEventHandler DriverCancelledReservationsEvent;


		public delegate void TravelerCancelledReservationsEventHandler(List<TripOrder> orders);

		public static event TravelerCancelledReservationsEventHandler TravelerCancelledReservationsEvent;


		/// <summary>
		/// Requests made while a sync is running or while logged out are dropped, not queued.
		/// </summary>
		public static void RequestFullRemoteSync() 
		{
			if (!DataManager.UpdateInProgress && Session.IsConnected()) 
			{
				DataManager.UpdateGeneral();
			}
		}


		/// <summary>
		/// FullRemoteSyncComplete fires first, even for a null report. The pending slots are then
		/// set or cleared to match the report, so a proposition, confirmation or validation that is
		/// no longer reported is withdrawn with its cancelled event.
		/// </summary>
		private static void OnUpdateGeneralComplete(UpdateReport updateReport = null)
		{
			if (FullRemoteSyncComplete != null) FullRemoteSyncComplete();
			if (updateReport == null) return;

			#region Driver pending response

			if (updateReport.DriverHasPendingResponse ?? false) {
				TripOrders.SetDriverPendingResponse(
					updateReport.DriverPendingResponsePropositionId,
					updateReport.DriverPendingResponseTripOrder,
					updateReport.DriverPendingResponsePickupTime,
					updateReport.DriverPendingResponsePrice,
					updateReport.DriverPendingResponsePromoCodeApplied,
					updateReport.DriverPendingResponsePromoCodeTotalBeforeDiscount
				);
			} else {
				TripOrders.ClearDriverPendingResponse (dispatchUpdate: true);
			}

			#endregion

			#region Driver running order changes

			if ((updateReport.DriverRunningOrderCancelledByTraveler ?? false) || (updateReport.DriverRunningOrderCancelled ?? false)) if (DriverRunningOrderCancelled != null) DriverRunningOrderCancelled();

			// At most one validated-by-traveler event fires per sync: the first non-null of the
			// three variants, in this order.
			if (updateReport.DriverPassedOrderValidatedByTraveler != null) { if (DriverOrderValidatedByTraveler != null) DriverOrderValidatedByTraveler(updateReport.DriverPassedOrderValidatedByTraveler); }
			else if (updateReport.DriverPassedOrderValidatedByTravelerWithPaymentError != null) { if (DriverOrderValidatedByTraveler != null) DriverOrderValidatedByTraveler(updateReport.DriverPassedOrderValidatedByTravelerWithPaymentError); }
			else if (updateReport.DriverPassedOrderValidatedByTravelerWithPaymentSuccess != null) { if (DriverOrderValidatedByTraveler != null) DriverOrderValidatedByTraveler(updateReport.DriverPassedOrderValidatedByTravelerWithPaymentSuccess); }

			if (updateReport.DriverPassedOrderContestedByTraveler != null) if (DriverOrderContestedByTraveler != null) DriverOrderContestedByTraveler(updateReport.DriverPassedOrderContestedByTraveler);

			// Not an else because it might be in a travelerConfirmed + CancelledByTraveler
			if (updateReport.DriverNewReservation != null) if (DriverNewReservationEvent != null) DriverNewReservationEvent(updateReport.DriverNewReservation);

			#endregion

			// These list events fire only for non-empty lists.
			if ((updateReport.DriverUnassignedReservations?.Count ?? 0) > 0) if (DriverUnassignedReservationsEvent != null) DriverUnassignedReservationsEvent(updateReport.DriverUnassignedReservations);
			if ((updateReport.DriverCancelledReservations?.Count ?? 0) > 0) if (DriverCancelledReservationsEvent != null) DriverCancelledReservationsEvent(updateReport.DriverCancelledReservations);

			#region Traveler running order changes
			if (updateReport.TravelerRunningOrderDispatchFailed ?? false) if (TravelerRunningOrderDispatchFailed != null) TravelerRunningOrderDispatchFailed();

			if (updateReport.TravelerHasPendingConfirmation ?? false) {
				TripOrders.SetTravelerPendingConfirmation(
					updateReport.TravelerPendingConfirmationPropositionId,
					updateReport.TravelerPendingConfirmationTripOrder,
					updateReport.TravelerPendingConfirmationPickupTime,
					updateReport.TravelerPendingConfirmationVehicle,
					updateReport.TravelerPendingConfirmationEstimatedPrice,
					updateReport.TravelerPendingConfirmationPromoCodeApplied,
					updateReport.TravelerPendingConfirmationPromoCodeTotalBeforeDiscount
				);
			} else {
				TripOrders.ClearTravelerPendingConfirmation (dispatchUpdate: true);
			}

			if (updateReport.TravelerRunningOrderDriverIsWaiting ?? false) if (TravelerRunningOrderDriverIsWaiting != null) TravelerRunningOrderDriverIsWaiting();

			if (updateReport.TravelerRunningOrderCancelled ?? false) if (TravelerRunningOrderCancelled != null) TravelerRunningOrderCancelled();

			if (updateReport.TravelerRunningOrderCancelledByDriver ?? false) if (TravelerRunningOrderCancelledByDriver != null) TravelerRunningOrderCancelledByDriver();

			if (updateReport.TravelerHasPendingValidation ?? false) {
				TripOrders.SetTravelerPendingValidation(
					updateReport.TravelerPendingValidationTripOrder
				);
			} else {
				TripOrders.ClearTravelerPendingValidation (dispatchUpdate: true);
			}
			#endregion

			#region Traveler future reservation changes
			if ((updateReport.TravelerCancelledReservations?.Count ?? 0) > 0) if (TravelerCancelledReservationsEvent != null) TravelerCancelledReservationsEvent(updateReport.TravelerCancelledReservations);
			#endregion
		}


		#endregion
		#region Events -> Connection

		public delegate void InternetConnectionLostEvent();

		public static event InternetConnectionLostEvent InternetConnectionLost;


		public delegate void StartBookingEvent();

		public static event StartBookingEvent OnStartBooking;


		public delegate void StopBookingEvent();

		public static event StopBookingEvent OnStopBooking;
		
		
		/// <summary>
		/// Only loss of connectivity raises an event; regaining it raises nothing here.
		/// </summary>
		private static void OnReachabilityChanged()
		{
			if (!InternetConnectionIsAvailable()) {
				if (InternetConnectionLost != null) InternetConnectionLost();
			}
		}

		#endregion

		/// <summary>
		/// Members after Unspecified = 0 are numbered in declaration order, so inserting one shifts
		/// every later value.
		/// </summary>
		public enum OperationError
		{
			// Generic errors
			Unspecified = 0x00,

			// Network
			NoNetwork,

			// VtcAPI
			OperationNotAllowed,

			// VTCMobile
			SignupWrongTCompanycode,
			SignupInvalidEmail,
			SignupEmailAlreadyExists,
			LoginWrongEmail,
			LoginWrongPassword,
			LoginNoSavedCredentials,
			LoginMultipleAccounts,
			WrongPassword,
			WrongCode,

			RunningOrderCancellationFeesGetNoRunningOrder,
			RunningOrderCancellationNoRunningOrder,
			OrderCancellationOrderCannotBeCancelled,

			RunningOrderStatusChangeNoRunningOrder,
			DriverPendingResponseResponseNoPendingResponse,
			NoPendingConfirmation,
			NoPendingValidation,

			PaymentCardRejected,
			PaymentCardInvalidNumber,
			PaymentCardInvalidExpiry,
			PaymentCardInvalidCVV,

			InvalidOrder,
			HasRunningOrder,

			DelayMinimumReservationViolation
		}

		#region General information

		/// <summary>
		/// Requires Init to have set Reachability.
		/// </summary>
		public static bool InternetConnectionIsAvailable()
		{
			return Reachability.InternetConnectionIsAvailable();
		}


		public static byte[] GetTCompanyLogo()
		{
			return DataManager.TCompanyLogo;
		}


		public static string GetTCompanyName()
		{
			return DataManager.TCompanyName;
		}


		public static bool GetTCompanyAcceptsRealTimeOrders()
		{
			return DataManager.TCompanyAcceptsRealTimeOrders;
		}


		public static TimeSpan? GetTCompanyDelayMinimumReservation()
		{
			return DataManager.TCompanyDelayMinimumReservation;
		}


		/// <summary>
		/// Now in UTC, plus the company's minimum delay, plus
		/// Settings.ReservationMinimumDelayExtraMargin seconds; no configured delay counts as zero.
		/// </summary>
		public static DateTime GetMinimumReservationDate()
		{
			return DateTime.UtcNow.Add(GetTCompanyDelayMinimumReservation() ?? TimeSpan.Zero).AddSeconds (Settings.ReservationMinimumDelayExtraMargin);
		}


		/// <summary>
		/// Midnight of December 31 of next year, in local time.
		/// </summary>
		public static DateTime GetMaximumReservationDate()
		{
			return new DateTime (DateTime.Now.Year + 1, 12, 31);
		}


		/// <summary>
		/// The delay is counted in whole hours and rounded up: a 1.5-hour delay moves the date 2
		/// hours ahead.
		/// </summary>
		public static DateTime GetDefaultReservationDate()
		{
			// Round up to next hour based on TCompany delay minimum reservation
			TimeSpan delayMin = GetTCompanyDelayMinimumReservation() ?? TimeSpan.Zero;
			double delayMinHoursDouble = delayMin.TotalHours;
			double delayMinHoursInt = Math.Floor(delayMinHoursDouble);
			// For example, now 14:20 with a 1.5 h delay gives 15:20, +1 h for the fraction gives
			// 16:20, then +40 min gives 17:00. At exactly 14:00 with no delay, 60 minutes are
			// added, giving 15:00.
			DateTime defaultDate = DateTime.Now.AddHours(delayMinHoursInt);
			if (delayMinHoursDouble > delayMinHoursInt) {
				defaultDate = defaultDate.AddHours(1);
			}
			defaultDate = defaultDate.AddMinutes(60 - defaultDate.Minute);
			return defaultDate;
		}


		public static List<string> GetTCompanyRoutingAvoid()
		{
			return DataManager.TCompanyRoutingAvoid;
		}
		#endregion

		#region Google

		public static System.Threading.Tasks.Task<GoogleWebServicesClient.ClientResponse> PlaceAutoComplete(string searchString)
		{
			return GoogleWebServicesClient.Instance.PlaceAutoComplete(searchString);
		}


		/// <summary>
		/// Offline, NoNetwork is returned synchronously. LocationProvider must be set; the last
		/// known location, null if there is none, is passed along with the query. An error reply
		/// does not clear the pending id.
		/// </summary>
		public static void SearchAddress(string query, Action<List<Placemark>> onSuccess, Action<OperationError> onError)
		{
			if (!Reachability.InternetConnectionIsAvailable())
			{
				onError(OperationError.NoNetwork);
				return;
			}

			VtcLocation lastLocation = LocationProvider.GetLastUserLocation ();

			var request = GoogleAPI.Search(query, lastLocation?.Latitude, lastLocation?.Longitude, onSuccess: delegate (int requestId, List<Placemark> results)
			{
					if (requestId == AddressSearchLastSentRequestId)
					{
						AddressSearchLastSentRequestId = null;
						if (onSuccess != null) onSuccess (results);
					}
			},
				onError: delegate (int requestId, HttpStatusCode? status)
				{
					if (requestId == AddressSearchLastSentRequestId)
					{
						if (onError != null) onError(OperationError.Unspecified);
					}
				});

			// The request will be null if it is limited by the throttling mecanism
			AddressSearchLastSentRequestId = request?.Id;
		}


		/// <summary>
		/// Same newest-request-only rule as SearchAddress, with its own id.
		/// </summary>
		public static void PlaceDetails(string placeId, Action<Placemark> onSuccess, Action<OperationError> onError)
		{
			if (!Reachability.InternetConnectionIsAvailable())
			{
				onError(OperationError.NoNetwork);
				return;
			}

			var request = GoogleAPI.PlaceDetails(placeId, onSuccess: delegate (int requestId, Placemark placemark)
				{
					if (requestId == PlaceDetailsLastSentRequestId)
					{
						PlaceDetailsLastSentRequestId = null;
						if (onSuccess != null) onSuccess (placemark);
					}
				},
				onError: delegate (int requestId, HttpStatusCode? status)
				{
					if (requestId == PlaceDetailsLastSentRequestId)
					{
						if (onError != null) onError(OperationError.Unspecified);
					}
				});

			// The request will be null if it is limited by the throttling mecanism
			PlaceDetailsLastSentRequestId = request?.Id;
		}


		/// <summary>
		/// Passes the company's avoid list to routing. A reply without geometry, distance or
		/// duration is reported as Unspecified.
		/// </summary>
		public static void GetRouting(
			double latitude1, 
			double longitude1, 
			double latitude2, 
			double longitude2, 
			Action<string, int, TimeSpan, double?> onSuccess, 
			Action<OperationError> onError
		)
		{
			if (!Reachability.InternetConnectionIsAvailable()) 
			{
				onError (OperationError.NoNetwork);
				return;
			}

			List<string> avoid = GetTCompanyRoutingAvoid ();

			GoogleAPI.GetRouting(latitude1, longitude1, latitude2, longitude2, avoid, onSuccess: delegate (string geometry, int? distance, TimeSpan? duration, double? fare)
			{
				if (String.IsNullOrWhiteSpace(geometry) || distance == null || duration == null) 
				{
					onError?.Invoke (OperationError.Unspecified);
				}
				else 
				{
					onSuccess?.Invoke(geometry, distance ?? 0, duration ?? TimeSpan.Zero, fare);
				}
			},
			onError: delegate (System.Net.HttpStatusCode? status)
			{
				onError (OperationError.Unspecified);
			});
		}


		#endregion

		#region Trip estimated data

		/// <summary>
		/// Estimate results per vehicle category, plus the largest passenger and luggage capacities
		/// across them.
		/// </summary>
		public class TripEstimatedDataResult
		{
			public List<ResultItem> ResultItems { get; set; }
			public int PassengersMax { get; set; }
			public int LuggageMax { get; set; }

			/// <summary>
			/// Read from the first item only; null when there are no items.
			/// </summary>
			public bool? PromoCodeValid {
				get {
					if (ResultItems == null || ResultItems.Count == 0) return null;
					return ResultItems[0]?.PromoCodeDetails?.Valid;
				}
			}

			public PromoCode PromoCode {
				get {
					if (ResultItems == null || ResultItems.Count == 0) return null;
					return ResultItems[0]?.PromoCodeDetails?.PromoCode;
				}
			}

			/// <summary>
			/// Maxima start at 0, so an empty or null array gives 0, 0 and an empty list. For
			/// example, categories with 4 and 7 passengers give PassengersMax 7.
			/// </summary>
			public static TripEstimatedDataResult FromJsonArray(JsonArray jsonArray)
			{				
				var result = new TripEstimatedDataResult();
				result.ResultItems = ResultItem.FromJsonArray(jsonArray);
				result.PassengersMax = 0;
				result.LuggageMax = 0;
				foreach (var item in result.ResultItems)
				{
					if ((item?.VehicleCategory?.MaximumPassengers ?? 0) > result.PassengersMax) result.PassengersMax = item.VehicleCategory.MaximumPassengers;
					if ((item?.VehicleCategory?.MaximumLuggage ?? 0) > result.LuggageMax) result.LuggageMax = item.VehicleCategory.MaximumLuggage;
				}
				return result;
			}

			public class PriceForfaitClass
			{
				public double? PriceTotal { get; set; }
				public double? PriceBase { get; set; }
				public double? PriceExtra { get; set; }
				public int? DistanceExtra { get; set; }

				/// <summary>
				/// Each value is taken only when its key exists and holds a number; otherwise the
				/// property stays null.
				/// </summary>
				public static PriceForfaitClass FromJsonObject(JsonObject jsonObject)
				{
					var result = new PriceForfaitClass();
					if (jsonObject.ContainsKey("total") && jsonObject["total"] != null && jsonObject["total"].JsonType == JsonType.Number) result.PriceTotal = (double)jsonObject["total"];
					if (jsonObject.ContainsKey("base") && jsonObject["base"] != null && jsonObject["base"].JsonType == JsonType.Number) result.PriceBase = (double)jsonObject["base"];
					if (jsonObject.ContainsKey("extra_price") && jsonObject["extra_price"] != null && jsonObject["extra_price"].JsonType == JsonType.Number) result.PriceExtra = (double)jsonObject["extra_price"];
					if (jsonObject.ContainsKey("extra_distance") && jsonObject["extra_distance"] != null && jsonObject["extra_distance"].JsonType == JsonType.Number) result.DistanceExtra = (int)jsonObject["extra_distance"];
					return result;
				}
			}

			public class PricePromoCodeClass
			{
				public bool? Applied { get; set; }
				public double? PriceBase { get; set; }
				public double? PriceDiscount { get; set; }

				public static PricePromoCodeClass FromJsonObject(JsonObject jsonObject)
				{
					var result = new PricePromoCodeClass ();
					JsonValue jsonValue = null;
					jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "applied", JsonType.Boolean);
					if (jsonValue != null) result.Applied = (bool)jsonValue;
					jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "base", JsonType.Number);
					if (jsonValue != null) result.PriceBase = (double)jsonValue;
					jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "discount", JsonType.Number);
					if (jsonValue != null) result.PriceDiscount = (double)jsonValue;
					return result;
				}
			}

			public class PriceDetailsClass
			{
				public double? PriceTotal { get; set; }
				public double? PriceFare { get; set; }
				public PriceForfaitClass PriceForfait { get; set; }
				public PricePromoCodeClass PricePromoCode { get; set; }

				/// <summary>
				/// Sub-objects are parsed only when present as JSON objects.
				/// </summary>
				public static PriceDetailsClass FromJsonObject(JsonObject jsonObject)
				{
					var result = new PriceDetailsClass();
					if (jsonObject.ContainsKey("total") && jsonObject["total"] != null && jsonObject["total"].JsonType == JsonType.Number) result.PriceTotal = (double)jsonObject["total"];
					if (jsonObject.ContainsKey("extra_fare") && jsonObject["extra_fare"] != null && jsonObject["extra_fare"].JsonType == JsonType.Number) result.PriceFare = (double)jsonObject["extra_fare"];
					if (jsonObject.ContainsKey("forfait") && jsonObject["forfait"] != null && jsonObject["forfait"].JsonType == JsonType.Object) result.PriceForfait = PriceForfaitClass.FromJsonObject((JsonObject)jsonObject["forfait"]);
					var subObject = CoreUtils.TryGetJsonValue(jsonObject, "promo_code", JsonType.Object) as JsonObject;
					if (subObject != null) result.PricePromoCode = PricePromoCodeClass.FromJsonObject (subObject);
					return result;
				}
			}

			public class PromoCodeDetailsClass
			{
				public PromoCode PromoCode { get; set; }
				public bool? Valid { get; set; }

				public static PromoCodeDetailsClass FromJsonObject(JsonObject jsonObject)
				{
					var result = new PromoCodeDetailsClass();
					result.PromoCode = VTCMobile_Core.PromoCode.FromJsonObject(jsonObject);
					JsonValue jsonValue = null;
					jsonValue = CoreUtils.TryGetJsonValue(jsonObject, "valid", JsonType.Boolean);
					if (jsonValue != null) result.Valid = (bool)jsonValue;
					return result;
				}
			}

			public class ResultItem
			{
				public VehicleCategory VehicleCategory { get; set; }
				public PriceDetailsClass PriceDetails { get; set; }
				public PromoCodeDetailsClass PromoCodeDetails { get; set; }

				public static ResultItem FromJsonObject(JsonObject jsonObject)
				{
					var result = new ResultItem();
					if (jsonObject.ContainsKey("price_details") && jsonObject["price_details"] != null && jsonObject["price_details"].JsonType == JsonType.Object) result.PriceDetails = PriceDetailsClass.FromJsonObject((JsonObject)jsonObject["price_details"]);
					if (jsonObject.ContainsKey("promo_code") && jsonObject["promo_code"] != null && jsonObject["promo_code"].JsonType == JsonType.Object) result.PromoCodeDetails = PromoCodeDetailsClass.FromJsonObject((JsonObject)jsonObject["promo_code"]);
					if (jsonObject.ContainsKey("vehicle") && jsonObject["vehicle"] != null && jsonObject["vehicle"].JsonType == JsonType.Object) result.VehicleCategory = VTCMobile_Core.VehicleCategory.FromJsonObject((JsonObject)jsonObject["vehicle"]);
					return result;
				}

				/// <summary>
				/// A null array gives an empty list, and entries that are not JSON objects are
				/// skipped.
				/// </summary>
				public static List<ResultItem> FromJsonArray(JsonArray jsonArray)
				{
					var result = new List<ResultItem>();
					if (jsonArray != null)
					{
						foreach (var jsonValue in jsonArray)
						{
							if (jsonValue != null && jsonValue.JsonType == JsonType.Object)
							{
								var item = FromJsonObject((JsonObject)jsonValue);
								if (item != null) result.Add(item);
							}
						}
					}
					return result;
				}
			}
		}


		/// <summary>
		/// Offline, the call fails synchronously, and every server error becomes Unspecified. Note
		/// that VtcAPI takes the places before the placemarks.
		/// </summary>
		public static void GetTripEstimatedInfos(
			int distance, 
			TimeSpan duration,
			double? fare,
			Placemark startPlacemark,
			Placemark endPlacemark,
			Place startPlace, 
			Place endPlace,
			DateTime? startDate,
			string promoCode,
			Action<TripEstimatedDataResult> onSuccess,
			Action<OperationError> onError
		)
		{
			if (!Reachability.InternetConnectionIsAvailable())
			{
				onError(OperationError.NoNetwork);
				return;
			}

			VtcAPI.GetTripEstimatedInfos(
				distance,
				duration,
				fare,
				startPlace,
				endPlace,
				startPlacemark,
				endPlacemark,
				startDate,
				promoCode,
				// Called on success
				delegate (int requestId, JsonArray results)
				{
					onSuccess?.Invoke(TripEstimatedDataResult.FromJsonArray(results));
				},
				// Called on failure
				delegate (int requestId, HttpStatusCode? status, int code)
				{
					onError?.Invoke(OperationError.Unspecified);
				});
		}

		#endregion

		#region App lifecycle

		/// <summary>
		/// A driver is asked to go unavailable, and the thread then blocks, polling every 100 ms
		/// for up to 5000 ms until either callback fires. Offline, RequestAvailabilityChange calls
		/// onError synchronously, so the loop ends at once. Travelers return immediately.
		/// </summary>
		public static void OnAppExit()
		{
			// Ask driver to become unavailable upon application exit
			if (Session.IsDriver())
			{
				var driverAvailabilityRequestRunning = true;
				UserDriver.RequestAvailabilityChange(
					UserDriver.AvailabilityEnum.Unavailable,
					delegate (int requestId, UserDriver.AvailabilityEnum newAvailability)
					{
						driverAvailabilityRequestRunning = false;
					},
					delegate (int requestId, OperationError operationError)
					{
						driverAvailabilityRequestRunning = false;
					});

				var timeOut = 5000; // miliseconds
				var interval = 100; // milliseconds
				var time = 0;
				while (driverAvailabilityRequestRunning && time < timeOut)
				{
					System.Threading.Thread.Sleep(interval);
					time += interval;
				}
			}
		}
		#endregion

		#region General functions

		/// <summary>
		/// Only stored; a null action makes PlayNotificationSound do nothing.
		/// </summary>
		public static void SetPlayNotificationSoundAction(Action action)
		{
			PlayNotificationSoundAction = action;
		}


		public static void PlayNotificationSound()
		{
			if (PlayNotificationSoundAction != null) PlayNotificationSoundAction();
		}

		public static void SetPlayDriverOrderPropositionSoundAction(Action action)
		{
			PlayDriverOrderPropositionSoundAction = action;
		}


		public static void SetStopDriverOrderPropositionSoundAction(Action action)
		{
			StopDriverOrderPropositionSoundAction = action;
		}


		public static void PlayDriverOrderPropositionSound()
		{
			if (PlayDriverOrderPropositionSoundAction != null) PlayDriverOrderPropositionSoundAction();
		}


		public static void StopDriverOrderPropositionSound()
		{
			if (StopDriverOrderPropositionSoundAction != null) StopDriverOrderPropositionSoundAction();
		}


		/// <summary>
		/// Each timer cycle stops and replays the sound, then restarts the one-shot timer while
		/// DriverOrderPropositionSoundRepeating is true, giving one replay per
		/// Settings.DriverPropositionSoundRepeatInterval. With startImmediately, the first play
		/// happens now rather than after one interval. The interval is read only when the timer is
		/// created.
		/// </summary>
		public static void StartRepeatingDriverOrderPropositionSound(bool startImmediately = true)
		{
			if (DriverOrderPropositionSoundRepeatTimer == null)
			{
				DriverOrderPropositionSoundRepeatTimer = new Timer(Settings.DriverPropositionSoundRepeatInterval);
				DriverOrderPropositionSoundRepeatTimer.AutoReset = false;
				DriverOrderPropositionSoundRepeatTimer.Elapsed += delegate (object sender, ElapsedEventArgs e)
				{
					StopDriverOrderPropositionSound();
					PlayDriverOrderPropositionSound();

					if (DriverOrderPropositionSoundRepeating)
					{
						DriverOrderPropositionSoundRepeatTimer.Start();
					}
				};
			}

			DriverOrderPropositionSoundRepeating = true;
			DriverOrderPropositionSoundRepeatTimer.Start();

			if (startImmediately)
			{
				StopDriverOrderPropositionSound();
				PlayDriverOrderPropositionSound();
			}
		}


		/// <summary>
		/// Clears the repeating flag before stopping, so a cycle in progress does not start
		/// another.
		/// </summary>
		public static void StopRepeatingDriverOrderPropositionSound()
		{
			StopDriverOrderPropositionSound();
			DriverOrderPropositionSoundRepeating = false;
			DriverOrderPropositionSoundRepeatTimer.Stop();
		}


		/// <summary>
		/// Both call-preparation methods fail fast offline or for an order without a RemoteId, and
		/// report any server error as Unspecified.
		/// </summary>
		public static void PrepareForCallToMyDriverForOrder(
			TripOrder order,
			Action onSuccess = null,
			Action<OperationError> onError = null
		)
		{
			if (!Reachability.InternetConnectionIsAvailable())
			{
				onError?.Invoke(OperationError.NoNetwork);
				return;
			}
			if (order?.RemoteId == null)
			{
				onError?.Invoke(OperationError.InvalidOrder);
				return;
			}

			VtcAPI.PrepareForCallToMyDriverForOrder(
				order,
				delegate (int requestId)
				{
					onSuccess?.Invoke();
				},
				delegate (int requestId, HttpStatusCode? statusCode, int code)
				{
					onError?.Invoke(OperationError.Unspecified);
				}
			);
		}


		public static void PrepareForCallToMyTravelerForOrder(
			TripOrder order,
			Action onSuccess = null,
			Action<OperationError> onError = null
		)
		{
			if (!Reachability.InternetConnectionIsAvailable())
			{
				onError?.Invoke(OperationError.NoNetwork);
				return;
			}
			if (order?.RemoteId == null)
			{
				onError?.Invoke(OperationError.InvalidOrder);
				return;
			}

			VtcAPI.PrepareForCallToMyTravelerForOrder(
				order,
				delegate (int requestId)
				{
					onSuccess?.Invoke();
				},
				delegate (int requestId, HttpStatusCode? statusCode, int code)
				{
					onError?.Invoke(OperationError.Unspecified);
				}
			);
		}

		#endregion

		#region Places

		/// <summary>
		/// Returns all places without filtering but will ensure you
		/// never get "null" as a result
		/// </summary>
		/// <returns>List of places, eventually empty but never null</returns>
		public static List<Place> GetAllPlaces()
		{
			// Sorting happens in place on DataManager's list when it exists, so every caller
			// shares that order.
			List<Place> places = DataManager.Places ?? new List<Place>();
			SortPlacesByName(places);
			return places;
		}


		public static List<Place> GetAllPlacesChoosableByUser()
		{
			return GetAllPlaces().FindAll(p => p.IsChoosableByUser) ?? new List<Place>();
		}


		/// <summary>
		/// Linear search by RemoteId; null if absent.
		/// </summary>
		public static Place GetPlaceFromRemoteId(int remoteId)
		{
			return GetAllPlaces().Find(p => p?.RemoteId == remoteId);
		}

		#endregion

		#region Place types

		/// <summary>
		/// Returns all types without filtering but will ensure you
		/// never get "null" as a result.
		/// The order of elements is fixed and will output the
		/// well-known place types first (airport, train station)
		/// </summary>
		/// <returns>List of place types, eventually empty but never null</returns>
		public static List<PlaceType> GetAllPlaceTypes()
		{
			var types = DataManager.PlaceTypes ?? new List<PlaceType>();
			SortPlaceTypes(types);
			return types;
		}


		public static PlaceType GetPlaceTypeFromRemoteId(int remoteId)
		{
			return GetAllPlaceTypes().Find(t => t?.RemoteId == remoteId);
		}


		/// <summary>
		/// Null when the place or its type id is missing.
		/// </summary>
		public static PlaceType GetPlaceTypeForPlace(Place place)
		{
			if (place?.TypeRemoteId == null) return null;
			return GetPlaceTypeFromRemoteId(place.TypeRemoteId.Value);
		}


		public static Dictionary<PlaceType, List<Place>> GetAllPlacesByType()
		{
			return PlacesByType(GetAllPlaces());
		}


		public static Dictionary<PlaceType, List<Place>> GetAllPlacesChoosableByUserByType()
		{
			return PlacesByType(GetAllPlacesChoosableByUser());
		}


		/// <summary>
		/// Each type with a RemoteId gets a bucket, even if it stays empty. Places whose type is
		/// unknown or missing are left out, and each bucket is then sorted by name.
		/// </summary>
		public static Dictionary<PlaceType, List<Place>> PlacesByType(List<Place> places)
		{
			var types = GetAllPlaceTypes();
			SortPlaceTypes(types);

			var dict = new Dictionary<PlaceType, List<Place>>();
			foreach (var pt in types)
			{
				if (pt?.RemoteId != null)
				{
					dict[pt] = new List<Place> ();
				}
			}

			foreach (var p in places)
			{
				if (p?.TypeRemoteId != null)
				{
					PlaceType pt = GetPlaceTypeFromRemoteId(p.TypeRemoteId.Value);
					if (pt?.RemoteId != null)
					{
						dict[pt].Add(p);
					}
				}
			}

			foreach (var kvPair in dict)
			{
				SortPlacesByName(kvPair.Value);
			}

			return dict;
		}


		/// <summary>
		/// Places with null names sort first; the rest sort by string.CompareTo, which follows the
		/// current culture.
		/// </summary>
		public static void SortPlacesByName(List<Place> places)
		{
			places.Sort(delegate(Place a, Place b)
				{
					if (a?.Name == null && b?.Name == null) return 0;
					if (a?.Name == null) return -1;
					if (b?.Name == null) return  1;
					return a.Name.CompareTo(b.Name);
				});
		}


		/// <summary>
		/// Train stations sort first, then airports, then the rest. Equal kinds compare as 0 and
		/// List.Sort is not stable, so their relative order may change.
		/// </summary>
		public static void SortPlaceTypes(List<PlaceType> placeTypes)
		{
			placeTypes.Sort(delegate(PlaceType a, PlaceType b)
			{
				var knownA = GetKnownPlaceTypeForType(a);
				var knownB = GetKnownPlaceTypeForType(b);
				if (knownA == knownB) return 0;
				if (knownA == KnownPlaceTypesEnum.TrainStation) return -1;
				if (knownB == KnownPlaceTypesEnum.TrainStation) return  1;
				if (knownA == KnownPlaceTypesEnum.Airport) return -1;
				if (knownB == KnownPlaceTypesEnum.Airport) return  1;
				return 0;
			});
		}


		public enum KnownPlaceTypesEnum { Address, Airport, TrainStation, Unknown }


		/// <summary>
		/// Remote type 1 is Airport and 2 is TrainStation; anything else, or null, is Unknown.
		/// </summary>
		public static KnownPlaceTypesEnum GetKnownPlaceTypeForType(PlaceType placeType)
		{
			switch (placeType?.RemoteId)
			{
				case 1: return KnownPlaceTypesEnum.Airport;
				case 2: return KnownPlaceTypesEnum.TrainStation;
				default: return KnownPlaceTypesEnum.Unknown;
			}
		}


		public static KnownPlaceTypesEnum GetKnownPlaceTypeForPlace(Place place)
		{
			return GetKnownPlaceTypeForType(GetPlaceTypeForPlace(place));
		}

		#endregion
	}
}
