/*
 * Trip-order logic for both roles: translation between the server's string status codes and
 * TripOrderStatusEnum, access to the current user's orders held in DataManager, and requests that
 * cancel orders, change trip status and answer propositions. Static single-slot state holds the
 * driver's pending proposition, the traveler's pending confirmation and the traveler's pending
 * validation; VtcApp.OnUpdateGeneralComplete fills or clears these after each sync, and one-shot
 * timers or remote timeouts end them. Server replies are merged into local orders through
 * UpdateCurrentUserRunningOrder or FindAndUpdateOrderFromRemoteOrder, which raise the DataManager
 * events relayed here. Validation figures and the estimated price breakdown are computed here too.
 */
using System;
using System.Net;
using System.Json;
using System.Timers;
using System.Collections.Generic;

namespace VTCMobile_Core
{
	public static partial class VtcApp
	{
		public static class TripOrders
		{
			/// <summary>
			/// Declaration order does not follow the server codes, so a code cannot be derived from
			/// the enum's numeric value. For example, DispatchPending has numeric value 1 but code
			/// "0", and CancelledPaymentPending has numeric value 12 but code "8". Use
			/// OrderStatusRawValue and ParseOrderStatus instead.
			/// </summary>
			public enum TripOrderStatusEnum {
				Undefined,
				DispatchPending,
				DriverAffected,
				DriverComing,
				DriverWaiting,
				TripStarted,
				TripFinished,
				ValidatedByDriver,
				ValidatedByTraveler,
				ContestedByTraveler,
				CompletedPaymentSuccess,
				CompletedPaymentError,
				CancelledPaymentPending,
				CancelledPaymentSuccess,
				CancelledPaymentError
			}


			public delegate void CurrentUserOrdersChangedEvent();

			public static event CurrentUserOrdersChangedEvent CurrentUserOrdersChanged = null;


			public delegate void CurrentUserRunningOrderChangedEvent();

			public static event CurrentUserRunningOrderChangedEvent CurrentUserRunningOrderChanged = null;


			#region Init

			/// <summary>
			/// VtcApp.Init calls this once; calling it again would attach every handler twice. On
			/// each order change, the counterpart's picture is requested for each running order
			/// (the driver picture for the traveler's order, the traveler picture for the driver's)
			/// before CurrentUserOrdersChanged fires. Both DataManager running-order events feed
			/// the single CurrentUserRunningOrderChanged.
			/// </summary>
			public static void Init() 
			{
				DataManager.OrdersChanged += delegate() {
					DataManager.FetchDriverPictureForOrder(DataManager.TravelerRunningOrder);
					DataManager.FetchTravelerPictureForOrder(DataManager.DriverRunningOrder);
					CurrentUserOrdersChanged?.Invoke();
				};
				DataManager.TravelerRunningOrderChanged += delegate() {
					CurrentUserRunningOrderChanged?.Invoke();
				};
				DataManager.DriverRunningOrNextOrderChanged += delegate() {
					CurrentUserRunningOrderChanged?.Invoke();
				};
			}

			#endregion

			#region Order status

			/// <summary>
			/// A null order, a null status and any unknown string all give Undefined. For example,
			/// "8" yields CancelledPaymentPending and "9" yields ContestedByTraveler.
			/// </summary>
			public static TripOrderStatusEnum ParseOrderStatus(TripOrder order)
			{
				switch (order?.Status) {
					case "0": return TripOrderStatusEnum.DispatchPending;
					case "1": return TripOrderStatusEnum.DriverAffected;
					case "2": return TripOrderStatusEnum.DriverComing;
					case "3": return TripOrderStatusEnum.DriverWaiting;
					case "4": return TripOrderStatusEnum.TripStarted;
					case "5": return TripOrderStatusEnum.TripFinished;
					case "6": return TripOrderStatusEnum.ValidatedByDriver;
					case "7": return TripOrderStatusEnum.ValidatedByTraveler;
					case "8": return TripOrderStatusEnum.CancelledPaymentPending;
					case "9": return TripOrderStatusEnum.ContestedByTraveler;
					case "10": return TripOrderStatusEnum.CompletedPaymentSuccess;
					case "11": return TripOrderStatusEnum.CancelledPaymentSuccess;
					case "12": return TripOrderStatusEnum.CompletedPaymentError;
					case "13": return TripOrderStatusEnum.CancelledPaymentError;
				}
				return TripOrderStatusEnum.Undefined;
			}


			/// <summary>
			/// Inverse of ParseOrderStatus. Undefined is the only status without a code and returns
			/// null; RequestRunningOrderStatusChange stores the result as-is, so passing Undefined
			/// offline leaves Status null.
			/// </summary>
			public static string OrderStatusRawValue(TripOrderStatusEnum status)
			{
				switch (status) {
					case TripOrderStatusEnum.DispatchPending: return "0";
					case TripOrderStatusEnum.DriverAffected: return "1";
					case TripOrderStatusEnum.DriverComing: return "2";
					case TripOrderStatusEnum.DriverWaiting: return "3";
					case TripOrderStatusEnum.TripStarted: return "4";
					case TripOrderStatusEnum.TripFinished: return "5";
					case TripOrderStatusEnum.ValidatedByDriver: return "6";
					case TripOrderStatusEnum.ValidatedByTraveler: return "7";
					case TripOrderStatusEnum.CancelledPaymentPending: return "8";
					case TripOrderStatusEnum.ContestedByTraveler: return "9";
					case TripOrderStatusEnum.CompletedPaymentSuccess: return "10";
					case TripOrderStatusEnum.CancelledPaymentSuccess: return "11";
					case TripOrderStatusEnum.CompletedPaymentError: return "12";
					case TripOrderStatusEnum.CancelledPaymentError: return "13";
					default: return null;
				}
			}


			/// <summary>
			/// Six statuses have a TripState. Every other status, including the validation and
			/// payment ones, maps to TripState.Undefined before RequestRunningOrderStatusChange
			/// sends it.
			/// </summary>
			private static TripState MapOrderStatusToLowerLevelEnum(TripOrderStatusEnum status)
			{
				switch (status) {
					case TripOrderStatusEnum.DriverAffected: return TripState.NotStarted;
					case TripOrderStatusEnum.DriverComing: return TripState.Coming;
					case TripOrderStatusEnum.DriverWaiting: return TripState.Waiting;
					case TripOrderStatusEnum.TripStarted: return TripState.Running;
					case TripOrderStatusEnum.TripFinished: return TripState.Finished;
					case TripOrderStatusEnum.CancelledPaymentPending: return TripState.Cancelled;
					default: return TripState.Undefined;
				}
			}
			#endregion

			#region Order management

			/// <summary>
			/// The role is read from User on each call. With no logged-in traveler or driver the
			/// result is null, and every running-order request below reports that as having no
			/// running order.
			/// </summary>
			public static TripOrder GetCurrentUserRunningOrder()
			{
				if (User.CurrentUserIsTraveler()) return DataManager.TravelerRunningOrder;
				if (User.CurrentUserIsDriver()) return DataManager.DriverRunningOrder;
				return null;
			}


			/// <summary>
			/// A null id short-circuits to null; otherwise the lookup is DataManager.FindOrder.
			/// </summary>
			public static TripOrder GetOrderWithId(int? id)
			{
				if (id == null) return null;
				return DataManager.FindOrder(id.Value);
			}


			/// <summary>
			/// Null when nobody with a role is logged in, here and in GetCurrentUserPassedOrders.
			/// </summary>
			public static List<TripOrder> GetCurrentUserUpcomingReservations()
			{
				if (User.CurrentUserIsTraveler()) return DataManager.TravelerUpcomingReservations;
				if (User.CurrentUserIsDriver()) return DataManager.DriverUpcomingReservations;
				return null;
			}


			public static List<TripOrder> GetCurrentUserPassedOrders()
			{
				if (User.CurrentUserIsTraveler()) return DataManager.TravelerPassedOrders;
				if (User.CurrentUserIsDriver()) return DataManager.DriverPassedOrders;
				return null;
			}


			/// <summary>
			/// The first order for a role is stored as given. Later ones are merged into the
			/// existing instance with UpdateFromOther, so the stored TripOrder stays the same
			/// object. Pass dispatchUpdate false to batch several changes and raise the event
			/// yourself. With no role, nothing happens.
			/// </summary>
			public static void UpdateCurrentUserRunningOrder(TripOrder order, bool dispatchUpdate = true)
			{
				if (User.CurrentUserIsTraveler())
				{
					if (DataManager.TravelerRunningOrder == null)
					{
						DataManager.TravelerRunningOrder = order;
					}
					else
					{
						DataManager.TravelerRunningOrder.UpdateFromOther(order);
					}
					if (dispatchUpdate) DataManager.TravelerRunningOrderHasChanged();
				}
				else if (User.CurrentUserIsDriver())
				{
					if (DataManager.DriverRunningOrder == null)
					{
						DataManager.DriverRunningOrder = order;
					}
					else
					{
						DataManager.DriverRunningOrder.UpdateFromOther(order);
					}
					if (dispatchUpdate) DataManager.DriverRunningOrNextOrderHasChanged();
				}
			}


			/// <summary>
			/// Looks the order up by remoteOrder.RemoteId. Only an existing local order is updated
			/// and announced through DataManager.OrderHasChanged; an unknown order is not added,
			/// and null is returned.
			/// </summary>
			public static TripOrder FindAndUpdateOrderFromRemoteOrder(TripOrder remoteOrder)
			{
				var localOrder = GetOrderWithId(remoteOrder.RemoteId);
				if (localOrder != null) 
				{
					localOrder.UpdateFromOther(remoteOrder);
					DataManager.OrderHasChanged(localOrder);
				}
				else
				{
					// No-need to add it at the moment since only
					// getting cancellation fees and cancelling a order
					// (and for which the event handlers will reload the list)
				}

				return localOrder;
			}

			#endregion

			#region Order cancellation

			/// <summary>
			/// Local failures (offline, or an order without RemoteId) are reported with request id
			/// -1 and send nothing; both callbacks are optional. A Forbidden reply with application
			/// code 302 becomes OrderCancellationOrderCannotBeCancelled, and any other failure is
			/// Unspecified.
			/// </summary>
			public static void RequestCancellationFeesForOrder(
				TripOrder order,
				Action<int, double?> onSuccess = null, 
				Action<int, OperationError> onError = null
			)
			{				
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError?.Invoke(-1, OperationError.NoNetwork);
					return;
				}
				if (order?.RemoteId == null)
				{
					onError?.Invoke(-1, OperationError.InvalidOrder);
					return;
				}

				VtcAPI.GetCancellationFees(
					order.RemoteId.Value,
					// Called on success
					delegate (int requestId, double fees)
					{
						onSuccess?.Invoke(requestId, fees);
					},
					// Called on failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						var operationError = OperationError.Unspecified;
						if (statusCode == HttpStatusCode.Forbidden && code == 302) operationError = OperationError.OrderCancellationOrderCannotBeCancelled;
						onError?.Invoke(requestId, operationError);
					}
				);
			}


			/// <summary>
			/// Same request as RequestCancellationFeesForOrder but for the running order, with
			/// required callbacks and the RestRequest returned. onSuccess is handed straight to
			/// VtcAPI, so the fees arrive as a plain double.
			/// </summary>
			public static RestRequest RequestCancellationFeesForRunningOrder(
				Action<int, double> onSuccess,
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				TripOrder runningOrder = GetCurrentUserRunningOrder();
				if (runningOrder?.RemoteId == null)
				{
					onError(-1, OperationError.RunningOrderCancellationFeesGetNoRunningOrder);
					return null;
				}

				return VtcAPI.GetCancellationFees(
					runningOrder.RemoteId.Value,
					onSuccess,
					// Called on failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(requestId, ExplainCancellationFeesRequestApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// On success, the server's copy is merged into the matching local order through
			/// FindAndUpdateOrderFromRemoteOrder before onSuccess runs, so DataManager's order
			/// event has already fired. The paymentError flag is not read.
			/// </summary>
			public static void RequestOrderCancellation(
				TripOrder order,
				Action onSuccess = null,
				Action<OperationError> onError =null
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

				VtcAPI.CancelOrder(
					order.RemoteId.Value,
					// On success
					delegate (int requestId, TripOrder updatedOrder, bool paymentError) 
					{
						FindAndUpdateOrderFromRemoteOrder(updatedOrder);
						onSuccess?.Invoke();
					},
					// On failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						var operationError = OperationError.Unspecified;
						if (statusCode == HttpStatusCode.Forbidden && code == 302) operationError = OperationError.OrderCancellationOrderCannotBeCancelled;
						onError?.Invoke(operationError);
					}
				);	
			}


			/// <summary>
			/// Here the reply is merged into the running-order slot and raises the running-order
			/// event, whereas RequestOrderCancellation goes through the generic order lookup.
			/// </summary>
			public static RestRequest RequestRunningOrderCancellation(
				Action onSuccess,
				Action<OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(OperationError.NoNetwork);
					return null;
				}

				TripOrder runningOrder = GetCurrentUserRunningOrder();
				if (runningOrder?.RemoteId == null)
				{
					onError(OperationError.RunningOrderCancellationNoRunningOrder);
					return null;
				}

				return VtcAPI.CancelOrder(
					runningOrder.RemoteId.Value,
					// On success
					delegate (int requestId, TripOrder updated_order, bool payment_error) 
					{
						UpdateCurrentUserRunningOrder(updated_order);
						onSuccess();
					},
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(ExplainCancellationRequestApiError(statusCode, code));
					}
				);	
			}

			#endregion

			#region Driver -> Order businesslogic (state machine)

			/// <summary>
			/// Offline, only the status and real timestamps are changed locally and onSuccess runs;
			/// the server's value comes back with the next sync.
			/// </summary>
			public static RestRequest RequestRunningOrderStatusChange(
				TripOrderStatusEnum status,
				Action onSuccess,
				Action<OperationError> onError
			)
			{
				// The running order is checked before connectivity, so without one the error is
				// RunningOrderStatusChangeNoRunningOrder even offline. Only offline calls take the
				// local branch below.
				TripOrder runningOrder = GetCurrentUserRunningOrder();
				if (runningOrder?.RemoteId == null)
				{
					onError(OperationError.RunningOrderStatusChangeNoRunningOrder);
					return null;
				}

				if (!Reachability.InternetConnectionIsAvailable())
				{
					// VAPP-660 : Local update only, in case the user doesn't have internet
					// (makes the app respond properly), the real value
					// will be fetched from the server
					// after a regular remote sync. Timestamps are also updated...
					runningOrder.Status = TripOrders.OrderStatusRawValue(status);
					// Each real timestamp is set only while it is empty, so repeating a status
					// keeps the first time, and moving back to an earlier status clears the later
					// timestamps. For example, going back to DriverComing clears
					// WaitStartDateReal, StartDateReal and EndDateReal, while TripStarted sets
					// StartDateReal if it is empty and clears EndDateReal.
					if (status == TripOrderStatusEnum.DriverWaiting) {
						if (runningOrder.WaitStartDateReal == null) runningOrder.WaitStartDateReal = DateTimeOffset.Now;
					}
					if (status == TripOrderStatusEnum.TripStarted) {
						if (runningOrder.StartDateReal == null) {
							runningOrder.StartDateReal = DateTimeOffset.Now;
						}
					}
					if (status == TripOrderStatusEnum.TripFinished) {
						if (runningOrder.EndDateReal == null) {
							runningOrder.EndDateReal = DateTimeOffset.Now;
						}
					}
					if (status == TripOrderStatusEnum.DriverAffected || status == TripOrderStatusEnum.DriverComing) {
						runningOrder.WaitStartDateReal = null;
					}
					if (status == TripOrderStatusEnum.DriverAffected || status == TripOrderStatusEnum.DriverComing || 
					    status == TripOrderStatusEnum.DriverWaiting || status == TripOrderStatusEnum.CancelledPaymentPending) {
						runningOrder.StartDateReal = null;
					}
					if (status == TripOrderStatusEnum.DriverAffected || status == TripOrderStatusEnum.DriverComing || 
					    status == TripOrderStatusEnum.DriverWaiting || status == TripOrderStatusEnum.TripStarted ||
					    status == TripOrderStatusEnum.CancelledPaymentPending) {
						runningOrder.EndDateReal = null;
					}
					// The driver-side event is raised. onSuccess then runs synchronously, and null
					// is returned because no request exists.
					DataManager.DriverRunningOrNextOrderHasChanged();
					onSuccess();
					return null;
				}

				// Online, the status goes out as a TripState (see MapOrderStatusToLowerLevelEnum),
				// and the server's updated order is merged through UpdateCurrentUserRunningOrder.
				// Local timestamps are not touched on this path.
				return VtcAPI.UpdateTripStatus(
					runningOrder.RemoteId.Value,
					MapOrderStatusToLowerLevelEnum(status),
					delegate (int requestId, TripOrder updated_order, DateTimeOffset? date, bool payment_error)
					{
						UpdateCurrentUserRunningOrder(updated_order);
						onSuccess();
					},
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError(ExplainStatusChangeRequestApiError(statusCode, code));
					}
				);
			}


			/// <summary>
			/// The connectivity check comes first, so offline this returns NoNetwork and the
			/// local-only branch of RequestRunningOrderStatusChange is not reached. Online, it is a
			/// status change to CancelledPaymentPending, sent as TripState.Cancelled.
			/// </summary>
			public static RestRequest RequestRunningOrderTravelerMissing(
				Action onSuccess,
				Action<OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(OperationError.NoNetwork);
					return null;
				}

				return RequestRunningOrderStatusChange(TripOrderStatusEnum.CancelledPaymentPending, onSuccess, onError);
			}
		
		
			/// <summary>
			/// Both cancellation helpers return OrderCancellationOrderCannotBeCancelled only for
			/// Forbidden together with code 302; Forbidden with any other code is Unspecified.
			/// </summary>
			private static OperationError ExplainCancellationFeesRequestApiError(HttpStatusCode? statusCode, int code)
			{
				if (statusCode == HttpStatusCode.Forbidden && code == 302) return OperationError.OrderCancellationOrderCannotBeCancelled;
				return OperationError.Unspecified;
			}
			

			private static OperationError ExplainCancellationRequestApiError(HttpStatusCode? statusCode, int code)
			{
				if (statusCode == HttpStatusCode.Forbidden && code == 302) return OperationError.OrderCancellationOrderCannotBeCancelled;
				return OperationError.Unspecified;
			}

			/// <summary>
			/// Every status-change failure is Unspecified.
			/// </summary>
			private static OperationError ExplainStatusChangeRequestApiError(HttpStatusCode? statusCode, int code)
			{
				return OperationError.Unspecified;
			}
			#endregion

			#region Traveler -> Order businesslogic (state machine)

			/// <summary>
			/// A traveler with a running order cannot start another.
			/// </summary>
			public static void StartOrderReservation(
				TripOrder order,
				Action onSuccess = null,
				Action<OperationError> onError = null
			)
			{
				// The checks run in this order: an existing running order (HasRunningOrder), a
				// missing RemoteId (InvalidOrder), then the network. The first rule that fails
				// decides the error.
				if (GetCurrentUserRunningOrder() != null)
				{
					onError?.Invoke(OperationError.HasRunningOrder);
					return;
				}
				if (order?.RemoteId == null)
				{
					onError?.Invoke(OperationError.InvalidOrder);
					return;
				}
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError?.Invoke(OperationError.NoNetwork);
					return;
				}

				// Starting a reservation is sent as TripState.Coming for that order. On success
				// the local copy is merged, onSuccess runs, and then VtcApp's OnStartBooking event
				// fires. Every failure is Unspecified.
				VtcAPI.UpdateTripStatus(
					order.RemoteId.Value,
					TripState.Coming,
					// Called on success
					delegate (int requestId, TripOrder updatedOrder, DateTimeOffset? date, bool payment_error)
					{
						FindAndUpdateOrderFromRemoteOrder(updatedOrder);
						onSuccess?.Invoke();
						OnStartBooking?.Invoke();
					},
					// Called on failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						onError?.Invoke(OperationError.Unspecified);
					}
				);
			}
			#endregion

			#region Driver pending response

			/// <summary>
			/// The driver-proposition fields below form one slot. SetDriverPendingResponse writes
			/// them all together and ClearDriverPendingResponse clears them together; a non-null
			/// DriverPendingResponsePropositionId is what marks the slot as filled.
			/// </summary>
			private static int? DriverPendingResponsePropositionId = null;

			private static TripOrder DriverPendingResponseOrder = null;

			private static DateTimeOffset? DriverPendingResponsePickupTime = null;

			private static double? DriverPendingResponsePrice = null;

			private static bool? DriverPendingResponsePromoCodeApplied = null;

			private static double? DriverPendingResponsePromoCodeTotalBeforeDiscount = null;

			/// <summary>
			/// Every proposition id ever accepted into the slot. Nothing removes ids from it, so an
			/// id is presented at most once while the app runs, even if later syncs report it
			/// again.
			/// </summary>
			private static List<int> DriverPastPendingResponsePropositionIds = new List<int>();


			public delegate void OrderPropositionEvent();

			public static event OrderPropositionEvent DriverOrderProposition = null;


			public delegate void OrderPropositionCancelledEvent();

			public static event OrderPropositionCancelledEvent DriverOrderPropositionCancelled = null;


			public delegate void DriverOrderPropositionTimeoutEvent();

			/// <summary>
			/// Raised both by the local response timer and by a remote timeout notification for the
			/// current proposition.
			/// </summary>
			public static event DriverOrderPropositionTimeoutEvent DriverOrderPropositionTimeout = null;


			/// <summary>
			/// Null ids and already-seen ids are ignored without raising any event. For example, a
			/// sync reports proposition 42: it is stored and DriverOrderProposition fires. The next
			/// sync reports 42 again and nothing happens; even after 42 is cleared, a new report of
			/// 42 is still ignored. A new id overwrites whatever proposition is pending.
			/// </summary>
			public static void SetDriverPendingResponse(
				int? propositionId,
				TripOrder order,
				DateTimeOffset? pickupTime,
				double? price,
				bool? promoCodeApplied,
				double? promoCodeTotalBeforeDiscount
			)
			{
				if (propositionId == null) return;
				if (DriverPastPendingResponsePropositionIds.Contains(propositionId.Value)) return;
				DriverPastPendingResponsePropositionIds.Add(propositionId.Value);
				DriverPendingResponsePropositionId = propositionId;
				DriverPendingResponseOrder = order;
				DriverPendingResponsePickupTime = pickupTime;
				DriverPendingResponsePrice = price;
				DriverPendingResponsePromoCodeApplied = promoCodeApplied;
				DriverPendingResponsePromoCodeTotalBeforeDiscount = promoCodeTotalBeforeDiscount;
				DriverOrderProposition?.Invoke();
			}


			/// <summary>
			/// The fields are wiped unconditionally, but DriverOrderPropositionCancelled fires only
			/// if a proposition was actually pending and dispatchUpdate is true.
			/// OnUpdateGeneralComplete calls this after every sync without a pending response, so
			/// the event fires only when a proposition disappears.
			/// </summary>
			public static void ClearDriverPendingResponse(bool dispatchUpdate = true)
			{
				var changed = DriverPendingResponsePropositionId != null;
				DriverPendingResponsePropositionId = null;
				DriverPendingResponseOrder = null;
				DriverPendingResponsePickupTime = null;
				DriverPendingResponsePrice = null;
				DriverPendingResponsePromoCodeApplied = null;
				DriverPendingResponsePromoCodeTotalBeforeDiscount = null;

				// Dispatch update notification if needed
				if (changed && dispatchUpdate) 
				{
					DriverOrderPropositionCancelled?.Invoke();
				}
			}

			/// <summary>
			/// Timeouts for any proposition other than the current one are ignored. The slot is
			/// cleared silently, and DriverOrderPropositionTimeout fires in place of the
			/// cancellation event, so the two outcomes reach listeners as different events.
			/// </summary>
			public static void DriverPendingResponseRemoteTimeout(int propositionId)
			{
				if (propositionId != DriverPendingResponsePropositionId) return;
				ClearDriverPendingResponse(dispatchUpdate: false);
				DriverOrderPropositionTimeout?.Invoke();
			}


			/// <returns><c>true</c> if there is a pending order, <c>false</c> otherwise</returns>
			public static bool DriverHasPendingProposition() 
			{
				return DriverPendingResponsePropositionId != null;
			}


			public static int? GetDriverPendingResponsePropositionId()
			{
				return DriverPendingResponsePropositionId;
			}


			public static TripOrder GetDriverPendingResponseOrder()
			{
				return DriverPendingResponseOrder;
			}


			public static DateTimeOffset? GetDriverPendingResponsePickupTime()
			{
				return DriverPendingResponsePickupTime;
			}


			public static double? GetDriverPendingResponsePrice()
			{
				return DriverPendingResponsePrice;
			}


			/// <summary>
			/// A null flag, or no proposition at all, reads as false.
			/// </summary>
			public static bool GetDriverPendingResponsePromoCodeApplied()
			{
				return DriverPendingResponsePromoCodeApplied ?? false;
			}


			public static double? GetDriverPendingResponsePromoCodeTotalBeforeDiscount()
			{
				return DriverPendingResponsePromoCodeTotalBeforeDiscount;
			}

			#endregion

			#region Driver pending response timer

			/// <summary>
			/// Created on first use and then reused. Interval is read from
			/// Settings.DriverResponseDelay only at creation, so later changes to that setting do
			/// not affect it. AutoReset false makes each Start a single countdown.
			/// </summary>
			private static Timer DriverOrderPropositionTimer = null;

			private static void StartDriverOrderPropositionTimer()
			{
				if (DriverOrderPropositionTimer == null) 
				{
					DriverOrderPropositionTimer = new Timer ();
					DriverOrderPropositionTimer.Interval = Settings.DriverResponseDelay;
					DriverOrderPropositionTimer.AutoReset = false;
					DriverOrderPropositionTimer.Elapsed += delegate(object sender, ElapsedEventArgs e) {
						OnDriverResponseTimerElapsed ();
					};
				}
				DriverOrderPropositionTimer.Start ();
			}


			/// <summary>
			/// Only stops the countdown; the timer object is kept for the next Start.
			/// </summary>
			private static void StopDriverOrderPropositionTimer()
			{
				if (DriverOrderPropositionTimer != null) 
				{
					DriverOrderPropositionTimer.Stop ();
				}
			}


			/// <summary>
			/// Runs on a thread-pool thread, as System.Timers.Timer raises Elapsed there. A refusal
			/// is sent, and DriverOrderPropositionTimeout fires right away without waiting for the
			/// refusal's reply. When offline, or with no pending proposition, the refusal is not
			/// sent but the event still fires.
			/// </summary>
			private static void OnDriverResponseTimerElapsed()
			{
				RequestDriverPendingResponseResponse (false);				
				DriverOrderPropositionTimeout?.Invoke();
			}

			#endregion

			#region Traveler pending confirmation timer

			/// <summary>
			/// Same lazy, one-shot pattern as DriverOrderPropositionTimer, using
			/// Settings.TravelerConfirmationDelay.
			/// </summary>
			private static Timer TravelerOrderConfirmationTimer = null;

			private static void StartTravelerOrderConfirmationTimer()
			{
				if (TravelerOrderConfirmationTimer == null) 
				{
					TravelerOrderConfirmationTimer = new Timer ();
					TravelerOrderConfirmationTimer.Interval = Settings.TravelerConfirmationDelay;
					TravelerOrderConfirmationTimer.AutoReset = false;
					TravelerOrderConfirmationTimer.Elapsed += delegate(object sender, ElapsedEventArgs e) {
						OnTravelerConfirmationTimerElapsed ();
					};
				}
				TravelerOrderConfirmationTimer.Start ();
			}


			private static void StopTravelerOrderConfirmationTimer()
			{
				if (TravelerOrderConfirmationTimer != null) 
				{
					TravelerOrderConfirmationTimer.Stop ();
				}
			}


			/// <summary>
			/// A decline is sent, and TravelerOrderConfirmationTimeout fires once the request ends,
			/// whether it succeeded or failed. Offline, or with no pending confirmation, onError is
			/// called synchronously, so the event fires at once.
			/// </summary>
			private static void OnTravelerConfirmationTimerElapsed()
			{
				RequestTravelerPendingConfirmationResponse (
					false, 
					(int requestId, string paymentUrl) => 
					{
						TravelerOrderConfirmationTimeout?.Invoke();
					},
					(int requestId, OperationError operationError) => 
					{
						TravelerOrderConfirmationTimeout?.Invoke();
					});
			}


			public delegate void TravelerOrderConfirmationTimeoutEvent();

			/// <summary>
			/// Raised by the local confirmation timer after its decline ends, and by a remote
			/// timeout for the current proposition.
			/// </summary>
			public static event TravelerOrderConfirmationTimeoutEvent TravelerOrderConfirmationTimeout = null;
			#endregion

			#region Propositions features

			/// <summary>
			/// Pair with DidFinishPresentingOrderPropositionToUser. This starts both the response
			/// countdown and the repeating proposition sound, and that method stops both.
			/// </summary>
			public static void DidStartPresentingOrderPropositionToUser()
			{
				StartDriverOrderPropositionTimer();
				VtcApp.StartRepeatingDriverOrderPropositionSound();
			}


			public static void DidFinishPresentingOrderPropositionToUser()
			{
				StopDriverOrderPropositionTimer ();
				VtcApp.StopRepeatingDriverOrderPropositionSound ();
			}

			/// <summary>
			/// Only the countdown is started; no sound is played for travelers.
			/// </summary>
			public static void DidStartPresentingOrderConfirmationToTraveler()
			{
				StartTravelerOrderConfirmationTimer ();
			}


			public static void DidFinishPresentingOrderConfirmationToTraveler()
			{
				StopTravelerOrderConfirmationTimer ();
			}

			#endregion

			#region Driver response to a order proposition

			/// <summary>
			/// Local failures use request id -1 and leave the proposition pending. On success, the
			/// countdown stops and the slot is cleared with DriverOrderPropositionCancelled raised.
			/// On a server failure, the slot and the timer are left as they were.
			/// </summary>
			public static RestRequest RequestDriverPendingResponseResponse(
				bool accept,
				Action<int> onSuccess =null,
				Action<int, OperationError> onError =null
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError?.Invoke(-1, OperationError.NoNetwork);
					return null;
				}
				int? pdrId = VtcApp.TripOrders.GetDriverPendingResponsePropositionId();
				if (pdrId == null)
				{
					onError?.Invoke(-1, OperationError.DriverPendingResponseResponseNoPendingResponse);
					return null;
				}

				return VtcAPI.RespondToOrderPropositionDriver(
					pdrId.Value,
					accept,
					delegate (int requestId)
					{
						StopDriverOrderPropositionTimer();
						ClearDriverPendingResponse(dispatchUpdate: true);
						onSuccess?.Invoke(requestId);
					},
					delegate (int requestId, HttpStatusCode? statusCode, int code) 
					{
						onError?.Invoke(requestId, ExplainPendingResponseResponseRequestApiError(statusCode, code));
					}
				);
			}


			private static OperationError ExplainPendingResponseResponseRequestApiError(HttpStatusCode? statusCode, int code)
			{
				return OperationError.Unspecified;
			}

			#endregion

			#region Traveler response to a order confirmation

			/// <summary>
			/// Traveler confirmation slot, mirroring the driver slot:
			/// SetTravelerPendingConfirmation writes it, ClearTravelerPendingConfirmation clears
			/// it, and it counts as filled while the proposition id is non-null.
			/// </summary>
			private static int? TravelerPendingConfirmationPropositionId = null;

			private static TripOrder TravelerPendingConfirmationOrder = null;

			private static DateTimeOffset? TravelerPendingConfirmationPickupTime = null;

			private static VehicleCategory TravelerPendingConfirmationVehicle = null;

			private static double? TravelerPendingConfirmationPrice = null;

			private static bool? TravelerPendingConfirmationPromoCodeApplied = null;

			private static double? TravelerPendingConfirmationPromoCodeTotalBeforeDiscount = null;

			/// <summary>
			/// Seen-ids list, with the same at-most-once rule as
			/// DriverPastPendingResponsePropositionIds.
			/// </summary>
			private static List<int> TravelerPastPendingConfirmationPropositionIds = new List<int>();


			public delegate void OrderConfirmationEvent();

			public static event OrderConfirmationEvent TravelerOrderConfirmation = null;


			public delegate void OrderConfirmationCancelledEvent(TripOrder order);

			public static event OrderConfirmationCancelledEvent TravelerOrderConfirmationCancelled = null;


			/// <summary>
			/// Same filtering as SetDriverPendingResponse: null or already-seen ids change nothing
			/// and raise no event.
			/// </summary>
			public static void SetTravelerPendingConfirmation(
				int? propositionId,
				TripOrder order,
				DateTimeOffset? pickupTime,
				VehicleCategory vehicle,
				double? price,
				bool? promoCodeApplied,
				double? promoCodeTotalBeforeDiscount
			)
			{
				if (propositionId == null) return;
				if (TravelerPastPendingConfirmationPropositionIds.Contains(propositionId.Value)) return;
				TravelerPastPendingConfirmationPropositionIds.Add(propositionId.Value);
				TravelerPendingConfirmationPropositionId = propositionId;
				TravelerPendingConfirmationOrder = order;
				TravelerPendingConfirmationPickupTime = pickupTime;
				TravelerPendingConfirmationVehicle = vehicle;
				TravelerPendingConfirmationPrice = price;
				TravelerPendingConfirmationPromoCodeApplied = promoCodeApplied;
				TravelerPendingConfirmationPromoCodeTotalBeforeDiscount = promoCodeTotalBeforeDiscount;
				TravelerOrderConfirmation?.Invoke();
			}


			/// <summary>
			/// Only TravelerOrderConfirmationTimeout fires, and only for the current proposition.
			/// The slot is not cleared here; clearing is left to ClearTravelerPendingConfirmation.
			/// </summary>
			public static void TravelerPendingResponseRemoteTimeout(int propositionId)
			{
				if (propositionId != TravelerPendingConfirmationPropositionId) return;
				TravelerOrderConfirmationTimeout?.Invoke();
			}


			/// <summary>
			/// The order is captured before the fields are nulled, so
			/// TravelerOrderConfirmationCancelled can still receive it.
			/// </summary>
			public static void ClearTravelerPendingConfirmation(bool dispatchUpdate = true)
			{
				var changed = TravelerPendingConfirmationPropositionId != null;
				var order = TravelerPendingConfirmationOrder;

				TravelerPendingConfirmationPropositionId = null;
				TravelerPendingConfirmationOrder = null;
				TravelerPendingConfirmationPickupTime = null;
				TravelerPendingConfirmationVehicle = null;
				TravelerPendingConfirmationPrice = null;
				TravelerPendingConfirmationPromoCodeApplied = null;
				TravelerPendingConfirmationPromoCodeTotalBeforeDiscount = null;

				// Dispatch update notification if needed
				if (changed && dispatchUpdate) 
				{
					TravelerOrderConfirmationCancelled?.Invoke(order);
				}
			}


			public static bool TravelerHasPendingConfirmation() 
			{
				return TravelerPendingConfirmationPropositionId != null;
			}


			public static int? GetTravelerPendingConfirmationPropositionId()
			{
				return TravelerPendingConfirmationPropositionId;
			}


			public static TripOrder GetTravelerPendingConfirmationOrder()
			{
				return TravelerPendingConfirmationOrder;
			}


			public static DateTimeOffset? GetTravelerPendingConfirmationPickupTime()
			{
				return TravelerPendingConfirmationPickupTime;
			}


			public static VehicleCategory GetTravelerPendingConfirmationVehicle()
			{
				return TravelerPendingConfirmationVehicle;
			}


			public static double? GetTravelerPendingConfirmationPrice()
			{
				return TravelerPendingConfirmationPrice;
			}


			public static bool GetTravelerPendingConfirmationPromoCodeApplied()
			{
				return TravelerPendingConfirmationPromoCodeApplied ?? false;
			}


			public static double? GetTravelerPendingConfirmationPromoCodeTotalBeforeDiscount()
			{
				return TravelerPendingConfirmationPromoCodeTotalBeforeDiscount;
			}


			/// <summary>
			/// True only when both category ids are known and differ. For example, requested
			/// category 3 with proposed category 5 gives true; a missing id on either side gives
			/// false.
			/// </summary>
			public static bool GetTravelerPendingConfirmationIsTransfert()
			{
				var vehicle = TravelerPendingConfirmationVehicle;
				var order = TravelerPendingConfirmationOrder;
				return vehicle?.RemoteId != null && order?.RequestedVehicleCategory?.RemoteId != null && vehicle?.RemoteId != order?.RequestedVehicleCategory?.RemoteId;
			}


			/// <summary>
			/// A vehicle without a company name is treated as belonging to the app's own company.
			/// The result is true for a category change within that same company, and false
			/// whenever GetTCompanyName() is null.
			/// </summary>
			public static bool GetTravelerPendingConfirmationIsTransfertInternal()
			{
				var vehicle = TravelerPendingConfirmationVehicle;
				var vehicleCompanyName = String.IsNullOrWhiteSpace(vehicle?.TCompanyName) ? VtcApp.GetTCompanyName() : vehicle.TCompanyName;
				return VtcApp.TripOrders.GetTravelerPendingConfirmationIsTransfert() && vehicleCompanyName != null && VtcApp.GetTCompanyName() != null && vehicleCompanyName == VtcApp.GetTCompanyName();
			}


			/// <summary>
			/// Independent of IsTransfert: true whenever the vehicle names a company other than the
			/// app's own, even for the requested category.
			/// </summary>
			public static bool GetTravelerPendingConfirmationIsTransfertPartnership()
			{
				var vehicle = TravelerPendingConfirmationVehicle;
				return vehicle?.TCompanyName != null && VtcApp.GetTCompanyName() != null && vehicle.TCompanyName != VtcApp.GetTCompanyName();
			}


			/// <returns>A URL string (payment_preauth_secure_mode_url) or null. Handles the payment alternative.</returns>
			public static RestRequest RequestTravelerPendingConfirmationResponse(
				bool confirm,
				Action<int, string> onSuccess,
				Action<int, OperationError> onError
			)
			{
				// Local failures are reported with request id -1 and send nothing.
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}
				int? ptcId = VtcApp.TripOrders.GetTravelerPendingConfirmationPropositionId();
				if (ptcId == null)
				{
					onError(-1, OperationError.NoPendingConfirmation);
					return null;
				}

				return VtcAPI.RespondToOrderPropositionTraveler (
					ptcId.Value,
					confirm,
					delegate(int requestId, TripOrder updatedOrder, Driver driver, DateTimeOffset? arrival, string payment_preauth_secure_mode_url)
					{
						// The slot is cleared without raising TravelerOrderConfirmationCancelled.
						// Without a pre-authorization URL, the returned order becomes the running
						// order. With one, the running order is left alone and the URL goes to
						// onSuccess. A server failure gives Unspecified and keeps the slot.
						ClearTravelerPendingConfirmation(dispatchUpdate: false);
						string paymentUrl = null;
						if (String.IsNullOrWhiteSpace(payment_preauth_secure_mode_url)) 
						{
							UpdateCurrentUserRunningOrder(updatedOrder);
						} 
						else
						{
							paymentUrl = payment_preauth_secure_mode_url;
						}
						onSuccess?.Invoke(requestId, paymentUrl);
					},
					delegate (int requestId, HttpStatusCode? statusCode, int code, TripOrder updatedOrder) 
					{
						onError?.Invoke (requestId, OperationError.Unspecified);
					}
				);
			}
			#endregion

			#region Validation

			/// <summary>
			/// Single pending-validation slot; it holds only the order.
			/// </summary>
			private static TripOrder TravelerPendingValidationOrder = null;

			/// <summary>
			/// Maps an order's RemoteId to the ValidationDriverNumber last presented for it.
			/// Entries are never removed.
			/// </summary>
			private static Dictionary<int, int?> TravelerPastPendingValidations = new Dictionary<int, int?>();


			public delegate void OrderValidationEvent();
			
			public static event OrderValidationEvent TravelerOrderValidation = null;


			public delegate void OrderValidationCancelledEvent();
			
			public static event OrderValidationCancelledEvent TravelerOrderValidationCancelled = null;


			/// <summary>
			/// For example, order 12 first arrives with number 1: it is stored and
			/// TravelerOrderValidation fires. A later sync with number 1 is ignored, while number 2
			/// is presented again. Orders without a RemoteId are ignored.
			/// </summary>
			public static void SetTravelerPendingValidation(
				TripOrder order
			)
			{
				if (order == null) return;
				if (order.RemoteId == null) return;
				if (TravelerPastPendingValidations.ContainsKey(order.RemoteId.Value)) {
					int? pastValidationNumber = TravelerPastPendingValidations[order.RemoteId.Value];
					if (pastValidationNumber == order.ValidationDriverNumber) {
						// Do not set again the same validation because it would
						// reopen the validation dialog when when the user goes to background
						// and to foreground again before validating (without killing the app)
						return;
					}
				}
				TravelerPastPendingValidations[order.RemoteId.Value] = order.ValidationDriverNumber;
				TravelerPendingValidationOrder = order;
				TravelerOrderValidation?.Invoke();
			}


			/// <summary>
			/// TravelerOrderValidationCancelled fires only if an order was pending and
			/// dispatchUpdate is true.
			/// </summary>
			public static void ClearTravelerPendingValidation(bool dispatchUpdate = true)
			{
				var changed = TravelerPendingValidationOrder != null;
				TravelerPendingValidationOrder = null;

				// Dispatch update notification if needed
				if (changed && dispatchUpdate) 
				{
					TravelerOrderValidationCancelled?.Invoke();
				}
			}


			public static TripOrder GetTravelerPendingValidationOrder()
			{
				return TravelerPendingValidationOrder;
			}


			/// <summary>
			/// Also requires a RemoteId, which RequestTravelerPendingValidationResponse needs to
			/// send its request.
			/// </summary>
			public static bool TravelerHasPendingValidation() 
			{
				return TravelerPendingValidationOrder != null && TravelerPendingValidationOrder.RemoteId != null;
			}


			/// <returns>A URL string (payment_secure_mode_url) or null. Handles the payment-alternatives</returns>
			public static RestRequest RequestTravelerPendingValidationResponse(
				ValidationTraveler validation,
				Action<int, bool, string> onSuccess, 
				Action<int, OperationError> onError
			)
			{
				if (!Reachability.InternetConnectionIsAvailable())
				{
					onError(-1, OperationError.NoNetwork);
					return null;
				}

				TripOrder orderPtv = VtcApp.TripOrders.GetTravelerPendingValidationOrder();
				int? orderPtvId = orderPtv?.RemoteId;
				if (orderPtvId == null)
				{
					onError(-1, OperationError.NoPendingValidation);
					return null;
				}

				// Uses VtcApp's location provider. With no provider or no fix, latitude and
				// longitude stay null. The caller's validation object is filled in place.
				VtcLocation location = LocationProvider == null ? null : LocationProvider.GetLastUserLocation();

				validation.OrderRemoteId = orderPtvId;
				validation.Date = DateTimeOffset.Now;
				validation.Latitude = location?.Latitude;
				validation.Longitude = location?.Longitude;
				validation.ViaDriver = false; // This is where drivers and traveler errors differ

				return VtcAPI.SetTravelerValidation(
					validation,
					// Called on success
					delegate (int requestId, TripOrder updatedOrder, DateTimeOffset? validationDate, bool payment_success, string payment_secure_mode_url)
					{
						// The slot is cleared silently, then the returned order is merged as the
						// running order. When validation.Problem is not true, closeRunningOrder
						// becomes true for any payment status other than Success,
						// AlternativePayment, NoPayment and SecureModePending, and a null order
						// counts as such. A non-blank secure-mode URL is passed on only with
						// SecureModePending. When Problem is true, the flag stays false and the
						// URL null.
						ClearTravelerPendingValidation(dispatchUpdate: false);
						UpdateCurrentUserRunningOrder(updatedOrder);

						var closeRunningOrder = false;
						string paymentUrl = null;
						if (validation.Problem != true) {
							if (updatedOrder?.PaymentStatus != PaymentStatusEnum.Success &&
							    updatedOrder?.PaymentStatus != PaymentStatusEnum.AlternativePayment &&
							    updatedOrder?.PaymentStatus != PaymentStatusEnum.NoPayment &&
							    updatedOrder?.PaymentStatus != PaymentStatusEnum.SecureModePending) {
								closeRunningOrder = true;
							}
							if (updatedOrder?.PaymentStatus == PaymentStatusEnum.SecureModePending && !String.IsNullOrWhiteSpace(payment_secure_mode_url)) {
								paymentUrl = payment_secure_mode_url;
							}
						}
						onSuccess?.Invoke(requestId, closeRunningOrder, paymentUrl);
					},
					// Called on failure
					delegate (int requestId, HttpStatusCode? statusCode, int code)
					{
						// Forbidden with any application code becomes OperationNotAllowed.
						var operationError = OperationError.Unspecified;
						if (statusCode == HttpStatusCode.Forbidden) operationError = OperationError.OperationNotAllowed;
						onError?.Invoke(requestId, operationError);
					}
				);
			}


			public static void RequestTravelerManualValidation(
				TripOrder order
			)
			{
				// Registers the manual validation request locally => in the DataManager data path it will
				// trigger the sending of the manual validation request immediately after the situation is
				// updated
				order.RegisteredManualValidation = true;
				// order must not be null, since it is dereferenced directly.
				DataManager.OrderHasChanged(order);
			}


			/// <summary>
			/// Numeric values paired with their text form for the validation screen, converted both
			/// ways by the Read and Format methods below. Distances are in meters and shown in
			/// kilometers. Durations are TimeSpans split into hour and minute strings. Prices are
			/// in currency units.
			/// </summary>
			public class OrderValidationDataBundle
			{
				public int? DistanceDay { get; set; }
				public string DistanceDayString { get; set; }

				public int? DistanceNight { get; set; }
				public string DistanceNightString { get; set; }

				public TimeSpan? DurationDay { get; set; }
				public string DurationHoursDayString { get; set; }
				public string DurationMinutesDayString { get; set; }

				public TimeSpan? DurationNight { get; set; }
				public string DurationHoursNightString { get; set; }
				public string DurationMinutesNightString { get; set; }

				public TimeSpan? WaitTime { get; set; }
				public string WaitTimeString { get; set; }

				public double? PriceToll { get; set; }
				public string PriceTollString { get; set; }

				public double? PriceSurcharge { get; set; }
				public string PriceSurchargeString { get; set; }

				public double? PriceDiscount { get; set; }
				public string PriceDiscountString { get; set; }
			}


			/// <summary>
			/// With no order, every value is null. Otherwise each missing value becomes 0 and
			/// values are truncated, not rounded: minutes are floored, distances drop to a multiple
			/// of 100, and prices drop to the cent. For example, 12345 gives 12300, 7 min 50 s
			/// gives 7 min, and 3.459 gives 3.45.
			/// </summary>
			public static OrderValidationDataBundle ReadValidationDataFromOrder(TripOrder order)
			{
				var dataBundle = new OrderValidationDataBundle();
				if (order != null)
				{
					dataBundle.WaitTime = TimeSpan.FromMinutes(order.WaitTimeReal == null ? 0 : Math.Floor(order.WaitTimeReal.Value.TotalMinutes));
					dataBundle.DurationDay = TimeSpan.FromMinutes(order.DurationRealDay == null ? 0 : Math.Floor(order.DurationRealDay.Value.TotalMinutes));
					dataBundle.DurationNight = TimeSpan.FromMinutes(order.DurationRealNight == null ? 0 : Math.Floor(order.DurationRealNight.Value.TotalMinutes));
					dataBundle.DistanceDay = order.DistanceRealDay == null ? 0 : (int)Math.Floor(order.DistanceRealDay.Value / 100.0) * 100;
					dataBundle.DistanceNight = order.DistanceRealNight == null ? 0 : (int)Math.Floor(order.DistanceRealNight.Value / 100.0) * 100;
					dataBundle.PriceToll = order.PriceToll == null ? 0 : Math.Floor(order.PriceToll.Value * 100) / 100;
					dataBundle.PriceSurcharge = order.PriceSurcharge == null ? 0 : Math.Floor(order.PriceSurcharge.Value * 100) / 100;
					dataBundle.PriceDiscount = order.PriceDiscount == null ? 0 : Math.Floor(order.PriceDiscount.Value * 100) / 100;
				}
				return dataBundle;
			}


			/// <summary>
			/// Reads the string fields back into numbers. Distances are kilometers with one
			/// decimal, stored as meters in steps of 100: "12.34" rounds 123.4 to 123, giving
			/// 12300. Durations are hours * 60 + minutes, so "2" and "30" give 150 min. Prices are
			/// rounded half away from zero to the cent, so "3.456" gives 3.46. int.TryParse leaves
			/// 0 for unparseable text.
			/// </summary>
			public static void ReadValidationDataFromUserInput(OrderValidationDataBundle dataBundle)
			{
				double number = 0;
				CoreUtils.TryParseDouble(dataBundle.DistanceDayString, out number);
				dataBundle.DistanceDay = (int)(Math.Round(number * 10, MidpointRounding.AwayFromZero) * 100);

				number = 0;
				CoreUtils.TryParseDouble(dataBundle.DistanceNightString, out number);
				dataBundle.DistanceNight = (int)(Math.Round(number * 10, MidpointRounding.AwayFromZero) * 100);

				int hours = 0;
				int.TryParse(dataBundle.DurationHoursDayString, out hours);
				int minutes = 0;
				int.TryParse(dataBundle.DurationMinutesDayString, out minutes);
				dataBundle.DurationDay = TimeSpan.FromMinutes(hours * 60 + minutes);

				hours = 0;
				int.TryParse(dataBundle.DurationHoursNightString, out hours);
				minutes = 0;
				int.TryParse(dataBundle.DurationMinutesNightString, out minutes);
				dataBundle.DurationNight = TimeSpan.FromMinutes(hours * 60 + minutes);

				minutes = 0;
				int.TryParse(dataBundle.WaitTimeString, out minutes);
				dataBundle.WaitTime = TimeSpan.FromMinutes(minutes);

				number = 0;
				CoreUtils.TryParseDouble(dataBundle.PriceTollString, out number);
				dataBundle.PriceToll = Math.Round(number, 2, MidpointRounding.AwayFromZero);

				number = 0;
				CoreUtils.TryParseDouble(dataBundle.PriceSurchargeString, out number);
				dataBundle.PriceSurcharge = Math.Round(number, 2, MidpointRounding.AwayFromZero);

				number = 0;
				CoreUtils.TryParseDouble(dataBundle.PriceDiscountString, out number);
				dataBundle.PriceDiscount = Math.Round(number, 2, MidpointRounding.AwayFromZero);
			}


			/// <summary>
			/// The inverse direction. 12300 becomes 12.3 formatted with one decimal, and 150 min
			/// becomes "2" hours and "30" minutes (floored TotalHours plus the Minutes component).
			/// Null distances and durations show as zero.
			/// </summary>
			public static void FormatValidationDataForUserDisplay(OrderValidationDataBundle dataBundle)
			{
				dataBundle.DistanceDayString = CoreUtils.FormattedNumber((double)(dataBundle.DistanceDay ?? 0) / 1000, 1, null);
				dataBundle.DistanceNightString = CoreUtils.FormattedNumber((double)(dataBundle.DistanceNight ?? 0) / 1000, 1, null);
				dataBundle.DurationHoursDayString = Math.Floor((dataBundle.DurationDay ?? TimeSpan.Zero).TotalHours).ToString();
				dataBundle.DurationMinutesDayString = (dataBundle.DurationDay ?? TimeSpan.Zero).Minutes.ToString();
				dataBundle.DurationHoursNightString = Math.Floor((dataBundle.DurationNight ?? TimeSpan.Zero).TotalHours).ToString();
				dataBundle.DurationMinutesNightString = (dataBundle.DurationNight ?? TimeSpan.Zero).Minutes.ToString();
				dataBundle.WaitTimeString = Math.Floor((dataBundle.WaitTime ?? TimeSpan.Zero).TotalMinutes).ToString();
				dataBundle.PriceTollString = CoreUtils.FormattedPrice(dataBundle.PriceToll, false);
				dataBundle.PriceSurchargeString = CoreUtils.FormattedPrice(dataBundle.PriceSurcharge, false);
				dataBundle.PriceDiscountString = CoreUtils.FormattedPrice(dataBundle.PriceDiscount, false);
			}


			/// <summary>
			/// Price breakdown filled by GetPriceBundle. PriceForfaitBase, PriceForfaitExtra and
			/// DistanceForfaitExtra are set only for a forfait price, the distance and duration
			/// prices only otherwise, and PriceTotal holds the final amount.
			/// </summary>
			public class OrderPriceBundle
			{
				public double? ForfaitPriceBase { get; set; }
				public int? ForfaitDistanceBase { get; set; }
				public int? ForfaitDistanceMin { get; set; }
				public int? ForfaitDistanceMax { get; set; }

				public double? PriceForfaitBase { get; set; }
				public double? PriceForfaitExtra { get; set; }
				public double? PriceDistanceDay { get; set; }
				public double? PriceDistanceNight { get; set; }
				public double? PriceDurationDay { get; set; }
				public double? PriceDurationNight { get; set; }
				public double? PriceWaitTime { get; set; }
				public double? PriceTotal { get; set; }
				public double? PriceToll { get; set; }
				public double? PriceSurcharge { get; set; }
				public double? PriceDiscount { get; set; }
				public int? DistanceForfaitExtra { get; set; }

				public bool? PromoCodeApplied { get; set; }
				public double? PriceDiscountPromoCode { get; set; }
			}


			/// <summary>
			/// Used on terminal to display the estimated price
			/// </summary>
			/// <returns>Price breakdown</returns>
			public static OrderPriceBundle GetPriceBundle(
				TripOrder order,
				int? distanceDay, int? distanceNight, TimeSpan? durationDay, TimeSpan? durationNight, TimeSpan? waitTime,
				double? priceToll, double? priceSurcharge, double? priceDiscount,
				PromoCode promoCode
			)
			{
				// With no pricing, the result is null.
				var pricing = order?.Pricing;
				if (pricing == null) return null;

				var result = new OrderPriceBundle();

				double? price = 0;

				// Null only when both distances are null; a single null part counts as 0.
				int? distance = null;
				if (distanceDay != null) distance = (distance ?? 0) + distanceDay;
				if (distanceNight != null) distance = (distance ?? 0) + distanceNight;

				int? distanceForfaitBase = pricing.ForfaitDistance;
				int? distanceForfaitMin = pricing.ForfaitDistanceMin;
				int? distanceForfaitMax = pricing.ForfaitDistanceMax;
				result.ForfaitDistanceBase = distanceForfaitBase;
				result.ForfaitDistanceMin = distanceForfaitMin;
				result.ForfaitDistanceMax = distanceForfaitMax;

				// The forfait parameter set follows the day/night split of the real trip times. A
				// ratio under 0.5 selects the night parameters. Anything else, including a null
				// ratio (the comparison is then false), selects the day parameters.
				double? dayNightRatio = pricing.GetDayNightRatio(order?.StartDateReal, order?.EndDateReal);
				PricingParameters.PricingParametersSet parameterSetForfaitPrix;
				if (dayNightRatio < 0.5) {
					parameterSetForfaitPrix = pricing.getParametersForNight ();
				} else {
					parameterSetForfaitPrix = pricing.getParametersForDay ();
				}

				// ForfaitPriceBase is reported even when the price ends up metered.
				double? forfaitPrice = parameterSetForfaitPrix.ForfaitBasePrice;
				if (forfaitPrice != null) result.ForfaitPriceBase = CoreUtils.GetPriceRounded(parameterSetForfaitPrix.ForfaitBasePrice.Value);

				// A forfait needs HasForfait and a distance inside [min, max]. A null bound is
				// open, but a null distance fails any bound that is set. For example, with min
				// 5000 and max 30000, distance 12000 is a forfait and 40000 is metered.
				bool isForfait = false;
				bool hasForfaitConfigured = pricing.HasForfait;
				if (hasForfaitConfigured) {
					if (distanceForfaitMin == null || (distance != null && ((distance.Value) >= (distanceForfaitMin.Value)))) {
						if (distanceForfaitMax == null || (distance != null && ((distance.Value) <= (distanceForfaitMax.Value)))) {
							isForfait = true;
						}
					}
				}

				PricingParameters.PricingParametersSet parameterSet;

				// Waiting can be free for Forfait prix
				if (isForfait) {
					parameterSet = parameterSetForfaitPrix;
				} else  {
					// Metered waiting uses the parameters in force when waiting began, or the day
					// parameters if that time is unknown.
					if (order?.WaitStartDateReal != null) {
						parameterSet = pricing.getParametersForTime (order.WaitStartDateReal.Value);
					} else {
						parameterSet = pricing.getParametersForDay ();
					}
				}

				int? freeMinutes = null;
				if (parameterSet != null) {
					freeMinutes = parameterSet.WaitingMinutesFree;
				}
				// Waiting price = (minutes − free minutes, never below 0) × minute price, floored
				// to the cent; any missing input gives 0. For example, 12 min with 5 free at 0.50
				// gives 3.50.
				if (waitTime != null && parameterSet.WaitingMinutePrice != null && freeMinutes != null) {
					result.PriceWaitTime = (Math.Max(waitTime.Value.TotalMinutes - freeMinutes.Value, 0) * parameterSet.WaitingMinutePrice.Value);
				} else {
					result.PriceWaitTime = null;
				}
				result.PriceWaitTime = Math.Floor((result.PriceWaitTime ?? 0) * 100) / 100;

				if (isForfait) 
				{
					if (parameterSetForfaitPrix.ForfaitBasePrice != null) result.PriceForfaitBase = CoreUtils.GetPriceRounded(parameterSetForfaitPrix.ForfaitBasePrice.Value);

					// The extra distance is the distance beyond ForfaitDistance, never negative,
					// priced per kilometer. For example, 12000 with a base of 10000 at 1.80/km
					// gives 2 km, so 3.60 before GetPriceRounded. Base, extra and waiting add up
					// to the price.
					int? distanceForfaitExtra = null;
					if (distanceForfaitBase != null && distance != null) distanceForfaitExtra = Math.Max(0, (distance.Value) - (distanceForfaitBase.Value));
					if (distanceForfaitExtra != null) result.DistanceForfaitExtra = distanceForfaitExtra;
					if (distanceForfaitExtra != null && parameterSetForfaitPrix.ForfaitKilometerPrice != null) result.PriceForfaitExtra = CoreUtils.GetPriceRounded(distanceForfaitExtra.Value / 1000.0 * parameterSetForfaitPrix.ForfaitKilometerPrice.Value);

					if (result.PriceForfaitBase != null && price != null) price += result.PriceForfaitBase;
					if (result.PriceForfaitExtra != null && price != null) price += result.PriceForfaitExtra;
					if (result.PriceWaitTime != null && price != null) price += result.PriceWaitTime;
				} 
				else 
				{
					// The metered minimum fare comes from the parameters at the real start time,
					// or from the day parameters if that time is unknown.
					PricingParameters.PricingParametersSet parameterSetStart;
					if (order?.StartDateReal != null) {
						parameterSetStart = pricing.getParametersForTime (order.StartDateReal.Value);
					} else {
						parameterSetStart = pricing.getParametersForDay ();
					}
					double? tripMinimumPrice = null;
					double? dayKilometers = null;
					double? nightKilometers = null;
					if (parameterSetStart != null) {
						tripMinimumPrice = parameterSetStart.TripMinimumPrice;
					}
					// Kilometers are null when the distance is null, and meters / 1000 otherwise
					// (0 stays 0).
					dayKilometers = distanceDay != null ? (distanceDay.GetValueOrDefault () != 0 || distanceDay == null ? distanceDay.Value / 1000.0 : 0) : (double?)null;
					nightKilometers = distanceNight != null ? (distanceNight.GetValueOrDefault () != 0 || distanceNight == null ? distanceNight.Value / 1000.0 : 0) : (double?)null;

					if (dayKilometers != null && pricing.KilometerPriceDay != null)
					{
						result.PriceDistanceDay = (dayKilometers.GetValueOrDefault () * pricing.KilometerPriceDay.Value);
					}
					else
					{
						result.PriceDistanceDay = null;
					}

					if (nightKilometers != null && pricing.KilometerPriceNight != null)
					{
						result.PriceDistanceNight = (nightKilometers.GetValueOrDefault () * pricing.KilometerPriceNight.Value);
					}
					else
					{
						result.PriceDistanceNight = null;
					}

					// Duration is charged only for minutes beyond an allowance of
					// MinutesPerKilometer per kilometer. For example, 30 min over 10 km at 2
					// min/km allows 20 min, leaving 10 extra min × 0.40 = 4.00.
					if (durationDay != null && dayKilometers != null) 
					{
						if (pricing.MinutesPerKilometerDay != null) 
						{
							if (pricing.OvertimeMinutePriceDay != null) 
							{
								result.PriceDurationDay = (Math.Max(durationDay.Value.TotalMinutes - (dayKilometers.Value * pricing.MinutesPerKilometerDay.Value), 0) * pricing.OvertimeMinutePriceDay.Value);
							} 
							else
							{
								result.PriceDurationDay = null;
							}
						}
						else
						{
							result.PriceDurationDay = null;
						}
					}
					else
					{
						result.PriceDurationDay = null;
					}
					if (durationNight != null && nightKilometers != null)
					{
						if (pricing.MinutesPerKilometerNight != null) 
						{
							if (pricing.OvertimeMinutePriceNight != null) 
							{
								result.PriceDurationNight = (Math.Max(durationNight.Value.TotalMinutes - (nightKilometers.Value * pricing.MinutesPerKilometerNight.Value), 0) * pricing.OvertimeMinutePriceNight.Value);
							} 
							else
							{
								result.PriceDurationNight = null;
							}
						}
						else
						{
							result.PriceDurationNight = null;
						}
					}
					else
					{
						result.PriceDurationNight = null;
					}

					// Each part is floored to the cent, with missing parts counted as 0. The sum
					// of distance, duration and waiting is raised to TripMinimumPrice when lower.
					// For example, 20.00 + 4.00 + 0 = 24.00 with a minimum of 30 gives 30.00.
					result.PriceDistanceDay = Math.Floor((result.PriceDistanceDay ?? 0) * 100) / 100;
					result.PriceDistanceNight = Math.Floor((result.PriceDistanceNight ?? 0) * 100) / 100;
					result.PriceDurationDay = Math.Floor((result.PriceDurationDay ?? 0) * 100) / 100;
					result.PriceDurationNight = Math.Floor((result.PriceDurationNight ?? 0) * 100) / 100;
					price = Math.Max((result.PriceDistanceDay ?? 0) + (result.PriceDistanceNight ?? 0) + (result.PriceDurationDay ?? 0) + (result.PriceDurationNight ?? 0) + (result.PriceWaitTime ?? 0), tripMinimumPrice ?? 0);
				}				



				bool promoCodeApplied = false;
				double promoCodeDiscount = 0;

				// A promo code applies to a forfait price, or to a metered one only when
				// ApplicableWhenNotForfait is true. Its discount is computed on the price before
				// tolls and surcharge.
				bool hasPromoCode = (promoCode != null);
				if (hasPromoCode) {
					bool isValidPromoCode = true;
					bool promoPriceIsForfait = isForfait;
					bool promoCodeIsApplicableWhenNotForfait = (promoCode.ApplicableWhenNotForfait ?? false);
					bool applicable = promoPriceIsForfait || promoCodeIsApplicableWhenNotForfait;
					isValidPromoCode = applicable;
					promoCodeApplied = isValidPromoCode;
					if (promoCodeApplied) {
						promoCodeDiscount = promoCode.DiscountAmountForPrice(price) ?? 0;
					}
				}
				result.PromoCodeApplied = promoCodeApplied;
				result.PriceDiscountPromoCode = promoCodeDiscount;
				if (price != null) price -= promoCodeDiscount;

				// Tolls and surcharge are floored to the cent and added. The manual discount is
				// floored and capped at the price after the promo code; for example, a price of
				// 25.00 with a discount of 30 subtracts 25.00.
				result.PriceToll = Math.Floor((priceToll ?? 0) * 100) / 100;
				result.PriceSurcharge = Math.Floor((priceSurcharge ?? 0) * 100) / 100;
				result.PriceDiscount = Math.Min(Math.Floor((priceDiscount ?? 0) * 100) / 100, (price ?? 0));

				if (price != null) price += result.PriceToll ?? 0;
				if (price != null) price += result.PriceSurcharge ?? 0;
				if (price != null) price -= result.PriceDiscount ?? 0;

				result.PriceTotal = price;

				return result;
			}


			public static int GetMinTotalDistDriverCanValidate(TripOrder order)
			{
				// Driver can validate no less than 90% of the measured distance
				var distDay = order?.DistanceMeasuredDay ?? 0;
				var distNight = order?.DistanceMeasuredNight ?? 0; 
				var totalDist = distDay + distNight;
				// Missing values count as 0. For example, 10000 day + 555 night = 10555, and 90%
				// of that is 9499.5, floored to 9499.
				return (int)Math.Floor (totalDist * 0.9);
			}
			#endregion
		}
	}
}
